using System.Collections.Generic;
using Soneta.Ksiega;

namespace tordeNor
{
    /// <summary>
    /// Settlements made by an action, in the pattern of ListaObiektowST.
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
    }
}
