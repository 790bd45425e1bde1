/*
 * Collects distinct rows or fixed-asset documents in two parallel classes with the same logic.
 * Dodaj appends an item unless the list already holds one equal to it. GetResult turns the count
 * into a result. Pokaz hands back whatever a caller has put into WybranyElement.
 */
using System;
using System.Collections.Generic;
using Soneta.Business;
using Soneta.SrodkiTrwale;

namespace tordeNor
{
    /// <summary>
    /// Collects distinct rows; GetResult gives null for none, the row itself for one, or this list
    /// for several.
    /// </summary>
    public class ListaObiektowST
    {
        private List<GuidedRow> lista = new List<GuidedRow>();

        public List<GuidedRow> Lista
        {
            get
            {
                return lista;
            }
        }

        public void Dodaj(GuidedRow row)
        {
            // List.Contains compares by Equals, so adding the same row twice leaves one entry, and
            // GetResult's count reflects distinct rows only.
            if (!lista.Contains(row))
            {
                lista.Add(row);
            }
        }

        public object GetResult()
        {
            if (lista.Count == 0)
                return null;
            if (lista.Count == 1)
                return lista[0];
            return this;
        }

        /// <summary>
        /// Reads only WybranyElement, never lista, so it returns null until a caller assigns a
        /// selection.
        /// </summary>
        public object Pokaz()
        {
            return WybranyElement;
        }

        public IGuidedRow WybranyElement { get; set; }
    }

    /// <summary>
    /// Same collector for DokumentST: duplicates are skipped, and GetResult yields null, the single
    /// document, or this object.
    /// </summary>
    public class ListaObiektowDOKST
    {
        private List<DokumentST> lista = new List<DokumentST>();

        public List<DokumentST> Lista
        {
            get
            {
                return lista;
            }
        }

        public void Dodaj(DokumentST row)
        {
            if (!lista.Contains(row))
            {
                lista.Add(row);
            }
        }

        public object GetResult()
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

        public DokumentST WybranyElement { get; set; }
    }
}
