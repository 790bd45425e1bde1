/*
 * Holds one sales-document entry read from an XML element, plus a second tax number and a linked
 * register document, and reports whether the tax numbers differ after normalisation.
 */
using System;
using System.Linq;
using System.Xml;
using Soneta.Business;
using Soneta.Handel;
using Soneta.Core;
using Soneta.Ksiega;
using Soneta.Types;

namespace tordeNor
{
    public class DoksToolsNumber  {
        public string Numer { get; set; }
        public string NIP { get; set; }
        public string NIP2 { get; set; }
        public bool NIPnieprawidlowy { get; set; }
        public string DataWystawienia { get; set; }
        public DokEwidencji  Ewidencja { get; set; }
        public int PHId { get; set; }

        public bool roznica
        {
            get
            {
                // With PHId zero there is nothing to compare. Otherwise both numbers ignore
                // hyphens, spaces and case, so "pl 123-45" and "PL12345" count as equal.
                if ( PHId == 0 ) { return false; }
                return NIP.Trim().Replace("-", "").Replace(" ", "").Trim().ToUpper() != NIP2.Trim().Replace("-", "").Replace(" ", "").Trim().ToUpper();
            }
        }

        public bool roznica2
        {
            get
            {
                // Uses the same normalisation, but compares against EuVAT of the document's
                // counterparty data.
                if (Ewidencja == null) { return false; }
                return ((CoreModule.DaneKontrahentaRow)Ewidencja.DaneKontrahenta).EuVAT.Trim().Replace("-", "").Replace(" ", "").Trim().ToUpper() != NIP2.Trim().Replace("-", "").Replace(" ", "").Trim().ToUpper();
            }
        }



        public DoksToolsNumber() : base() { }
        public DoksToolsNumber(XmlElement el)
        {
             Numer = el["DowodSprzedazy"].InnerText;
             string kodKraju  = "";
             // When the country-code element is missing, the indexer gives null and InnerText
             // throws, so NIP stays the bare number.
             try
             {
                 kodKraju = el["KodKrajuNadaniaTIN"].InnerText;
             }
             catch (System.Exception)
             { }
            
            NIP = kodKraju+el["NrKontrahenta"].InnerText;
             DataWystawienia = el["DataWystawienia"].InnerText;
            // A value containing "brak" in any case clears NIP, including any country prefix.
            if (NIP.ToLower().Contains("brak")) { NIP = ""; }
        }
    }
}
