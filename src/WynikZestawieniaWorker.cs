/*
 * Exposes a list-statement result to the host. PozycjeZestawienia copies the positions of Wynik
 * into a new list, and kwota12 reads one cell of the first position.
 */
using Soneta.Business;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Tools;
using System.Collections.Generic;

namespace tordeNor
{
    public class WynikZestawieniaWorker
    {

        [Context]
        public Context cx { get; set; }

        [Context]
        public ZestawienieKS.Wynik Wynik { get; set; }


        public IEnumerable<ZestawienieKS.Pozycja> PozycjeZestawienia
        {
            get
            {
                List<ZestawienieKS.Pozycja> lista = new List<ZestawienieKS.Pozycja>();
                foreach (var pozycja in Wynik.Pozycje)
                {
                    lista.Add(pozycja);
                }
                return lista;
            }
        }



        public decimal kwota12
        {
            get
            {
                // Returns on the first iteration, so only the cell at index 1 of the first
                // position counts. With no positions the amount is 0.
                foreach (ZestawienieKS.Pozycja item in Wynik.Pozycje)
                {
                    return item.Komorki[1].Wartosc;
                }
                return 0.0m;
            }
        }
    }
}
