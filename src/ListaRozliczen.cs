using System.Collections.Generic;
using Soneta.Ksiega;

namespace tordeNor
{
    /// <summary>
    /// Settlements made by an action, in the pattern of ListaObiektowST: GetResoult gives null
    /// for none, the settlement itself for one, or this list for several.
    /// </summary>
    public class ListaRozliczen
    {
        private List<RozliczenieKsiegowe> lista = new List<RozliczenieKsiegowe>();

        public List<RozliczenieKsiegowe> Lista
        {
            get
            {
                return lista;
            }
        }

        public void Dodaj(RozliczenieKsiegowe row)
        {
            if (!lista.Contains(row))
            {
                lista.Add(row);
            }
        }

        public object GetResoult()
        {
            if (lista.Count == 0)
                return null;
            if (lista.Count == 1)
                return lista[0];
            return this;
        }

        public object Pokaz()
        {
            return WybranyElement;
        }

        public RozliczenieKsiegowe WybranyElement { get; set; }
    }
}
