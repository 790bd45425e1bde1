/*
 * Adds a purchase-register action that creates fixed-asset records from the entry's analytic
 * description lines. FunkcjaDodajST walks every line of the entry and FunkcjaDodajStWgOpisu
 * creates an asset for each line with dimension "ST" or "ŚT". ListaST gathers the results for the
 * host. Each asset gets its class from the line symbol, an inventory number from numerKolejny and
 * a KRST category chosen by its type. IsVisibleFunkcjaDodajST returns true only when at least one
 * such line exists.
 */
using Soneta.Business;
using Soneta.Core;
using Soneta.EwidencjaVat;
using Soneta.Ksiega;
using Soneta.SrodkiTrwale;
using Soneta.Types;
using System;


[assembly: Worker(typeof(tordeNor.FunkcjaTworzŚT), typeof(ZakupEwidencja))]

namespace tordeNor
{
    public class FunkcjaTworzŚT
    {
        Context cx;
        // Kontekst aplikacji (uzupełniany automatycznie)
        [Context]
        public Context Context
        {
            get { return cx; }
            set { cx = value; }
        }
        [Context]
        DokEwidencji Dokument { get; set; }
        /// <summary>
        /// Creates one asset per cost-allocation line whose dimension is "ST" or "ŚT"; other lines
        /// add nothing to the list.
        /// </summary>
        [Action("Twórz ŚT", Target = ActionTarget.Menu | ActionTarget.ToolbarWithText, Icon = ActionIcon.Edit, Mode = ActionMode.SingleSession, Description = "Twórz ŚT lub WYP")]
        public Object FunkcjaDodajST()
        {
            ListaST listaSt = new ListaST();
            ZakupEwidencja ze = (ZakupEwidencja)Context[typeof(ZakupEwidencja)];
            foreach (ElementOpisuEwidencji eoe in ze.OpisAnalityczny)
            {
                // Each asset is created and committed in its own transaction inside
                // FunkcjaDodajStWgOpisu, so assets made for earlier lines stay saved even if a
                // later line fails.
                listaSt.Dodaj(FunkcjaDodajStWgOpisu(eoe, ze));
            }
            return listaSt.GetResult();
        }
        public static bool IsVisibleFunkcjaDodajST(Context cx)
        {
            // Any exception, such as a failed cast of the context object, is caught and leads to
            // false.
            try
            {
                ZakupEwidencja ze = (ZakupEwidencja)cx[typeof(ZakupEwidencja)];
                if (ze != null)
                {
                    foreach (ElementOpisuEwidencji eoe in ze.OpisAnalityczny)
                    {
                        if (eoe.Wymiar == "ST" || eoe.Wymiar == "ŚT")
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }
        public SrodekTrwalyBase FunkcjaDodajStWgOpisu(ElementOpisuEwidencji elementOpisu, ZakupEwidencja ze)
        {
            SrodekTrwalyBase stb = null;
            if (elementOpisu.Wymiar == "ŚT" || elementOpisu.Wymiar == "ST")
            {
                using (ITransaction t = elementOpisu.Session.Logout(true))
                {
                    SrodkiTrwaleModule stm = SrodkiTrwaleModule.GetInstance(elementOpisu.Session);
                    // "WMP" and "WYP" must match exactly, while "WMIP" is compared after
                    // upper-casing. Any other symbol becomes a plain fixed asset.
                    if (elementOpisu.Symbol == "WMP" || elementOpisu.Symbol.ToUpper() == "WMIP")
                    {
                        stb = new WartoscNiematerialnaIPrawna();
                    }
                    else if (elementOpisu.Symbol == "WYP")
                    {
                        stb = new SrodekWyposazenie();
                    }
                    else
                    {
                        stb = new SrodekTrwaly();
                    }
                    string opis = elementOpisu.Opis;
                    stb.Nazwa = "DODANY-" + opis;
                    // Typ is read only after the row is added, and that value drives both the
                    // numbering and the KRST choice below.
                    stm.SrodkiTrwale.AddRow(stb);
                    stb.NumerInwentarzowy = numerKolejny(stb.Typ, ze.DataDokumentu, elementOpisu.Session);
                    stb.PozyskanieDokument = ze;
                    // Default category symbol for plain fixed assets. The WNIP and low-value types
                    // replace it just below.
                    string symbolKRST = "669";
                    if (stb.Typ == TypSrodkaTrwalego.WNIP)
                    {
                        symbolKRST = "WNIP";
                    }
                    else if (stb.Typ == TypSrodkaTrwalego.Niskocenne)
                    {
                        symbolKRST = "NISKOCENNE";
                    }
                    // For plain fixed assets, every KRST row of that type and symbol whose basis
                    // is SrodkiTrwale is assigned in turn, so the last match wins. If none match,
                    // no KRST is assigned here.
                    if (stb.Typ == TypSrodkaTrwalego.SrodkiTrwaleIWartosciNiematerialneIPrawne)
                    {
                        foreach (RodzajST item in stm.KRST.WgTyp[stb.Typ, symbolKRST])
                        {

                            if (item.Podstawa == PodstawaKST.SrodkiTrwale)
                            {
                                stb.Last.KRST = item;
                            }
                        }
                    }
                    else
                    if (stb.Typ == TypSrodkaTrwalego.WNIP)
                    {
                        // Intangible assets scan the whole KRST table and keep the last row of the
                        // WNIP type. symbolKRST is not used in this branch.
                        foreach (RodzajST item in stm.KRST)
                        {
                            if (item.Typ == stb.Typ)
                            {
                                stb.Last.KRST = item;
                            }
                        }
                    }
                    else if (stb.Typ == TypSrodkaTrwalego.Niskocenne)
                    {
                        // Low-value items look up rows under the fixed-asset type with symbol
                        // "NISKOCENNE" and keep the last one returned.
                        foreach (RodzajST item in stm.KRST.WgTyp[TypSrodkaTrwalego.SrodkiTrwaleIWartosciNiematerialneIPrawne, symbolKRST])
                        {
                            stb.Last.KRST = item;
                        }
                    }

                    // A line whose dimension does not match never opens a transaction and yields
                    // null.
                    t.CommitUI();
                }
            }
            return stb;
        }
        public string numerKolejny(TypSrodkaTrwalego typ, Date data, Session sess)
        {
            SrodkiTrwaleModule instance = SrodkiTrwaleModule.GetInstance(sess);
            if (typ == TypSrodkaTrwalego.Niskocenne)
            {
                // miesiac is the month padded to two digits plus the last two year digits. For
                // example, month 7 of a year ending in 30 gives "0730".
                string miesiac = data.Month.ToString().PadLeft(2, '0') + data.Year.ToString().Substring(2, 2);
                string typString = "W%/" + miesiac;
                // The Like pattern "W%/" plus miesiac finds low-value numbers of that month. Each
                // match is expected to hold three digits right after the leading W, and those
                // digits are parsed as its sequence.
                RowCondition rc = new FieldCondition.Like("NumerInwentarzowy", typString);
                Int32 maxWartosc = 0;

                foreach (SrodekTrwalyBase stb in instance.SrodkiTrwale.WgNumeruInwentarzowego[rc].CreateView())
                {
                    Int32 liczba = Int32.Parse(stb.NumerInwentarzowy.Substring(1, 3));
                    if (liczba > maxWartosc) { maxWartosc = liczba; }
                }
                // Example: existing W004/0730 and W011/0730 give a maximum of 11, so the next
                // number is W012/0730. With no matches it is W001/0730. Past 999 the padded count
                // grows to four digits.
                maxWartosc = maxWartosc + 1;
                return "W" + maxWartosc.ToString().PadLeft(3, '0') + "/" + miesiac;
            }
            else
            {
                string rok =
                 data.Year.ToString().Substring(2, 2);
                // All other types share one yearly series of the form NNNN/S/YY, and the first
                // four characters are parsed as the count. For example, 0041/S/30 and 0007/S/30
                // yield 0042/S/30.
                string typString = "%/S/" + rok;
                RowCondition rc = new FieldCondition.Like("NumerInwentarzowy", typString);
                Int32 maxWartosc = 0;

                foreach (SrodekTrwalyBase stb in instance.SrodkiTrwale.WgNumeruInwentarzowego[rc].CreateView())
                {
                    Int32 liczba = Int32.Parse(stb.NumerInwentarzowy.Substring(0, 4));
                    if (liczba > maxWartosc) { maxWartosc = liczba; }
                }
                maxWartosc = maxWartosc + 1;
                return maxWartosc.ToString().PadLeft(4, '0') + "/S/" + rok;
            }
        }

    }
}
