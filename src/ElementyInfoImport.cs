/*
 * Parses one line element of an XML document into typed fields. The constructor reads fixed child
 * tags: whole numbers with int.Parse under the current culture, amounts with decimal.Parse under
 * the invariant culture, and names as raw text. If a tag is missing, the XmlNode indexer returns
 * null and reading InnerText throws. A malformed number throws a FormatException, so no partly
 * filled object is returned.
 */
using System.Globalization;
using System.Xml;

namespace tordeNor
{
    internal class ElementyInfoImport
    {
        public int IdPoz;
        public int DepCode;
        public string NazwaDepCode;
        public string NazwaGrupownika;
        public decimal KodVAT;
        public decimal ilosc;
        public decimal cena;
        public decimal ElWartoscNetto;
        public decimal ElWartoscVAT;
        public decimal ElWartoscBrutto;

        public ElementyInfoImport(XmlNode elLine)
        {
            IdPoz = int.Parse(elLine["ID_POZ"].InnerText);
            DepCode = int.Parse(elLine["DEPARTMENTCODE"].InnerText);
            NazwaDepCode = elLine["NAZWA_DEPARTMENTCODE"].InnerText;
            NazwaGrupownika = elLine["NAZWA_GRUPOWNIKA"].InnerText;
            // The invariant culture makes a dot the decimal separator, so "23.00" parses as 23
            // whatever the machine's regional settings are.
            KodVAT = decimal.Parse(elLine["KOD_VAT"].InnerText, CultureInfo.InvariantCulture);
            ilosc = decimal.Parse(elLine["ILOSC"].InnerText, CultureInfo.InvariantCulture);
            cena = decimal.Parse(elLine["CENA_NETTO"].InnerText, CultureInfo.InvariantCulture);
            ElWartoscNetto = decimal.Parse(elLine["WARTOSC_NETTO"].InnerText, CultureInfo.InvariantCulture);
            ElWartoscVAT = decimal.Parse(elLine["WARTOSC_VAT"].InnerText, CultureInfo.InvariantCulture);
            ElWartoscBrutto = decimal.Parse(elLine["WARTOSC_BRUTTO"].InnerText, CultureInfo.InvariantCulture);
        }
    }
}
