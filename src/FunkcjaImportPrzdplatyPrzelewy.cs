/*
 * Adds two menu actions on ledger entries. Each reads a transfer spreadsheet into a dataset and,
 * for each invoice number listed against a transfer, looks for two open ledger entries on a fixed
 * account, one matching the invoice and one matching the transfer title, then records a settlement
 * between them. UruchomImport and UruchomImportPR differ only in the reader, the account symbol
 * and whether the title search may fall back to looser matching. Rozlicz finds both entries
 * through ZnajdzZapisWgOpisu, which tries a Like query first and, when asked, compares Normalizuj
 * output by prefix and then by the first seven-digit number. Results and failures are reported
 * only through Trace output.
 */
using Soneta.Business;
using Soneta.CRM;
using Soneta.Core;
using Soneta.Ksiega;
using Soneta.Types;
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

[assembly: Worker(typeof(tordeNor.FunkcjaImportPrzdplatyPrzelewy), typeof(ZapisKsiegowy))]

namespace tordeNor
{
    class FunkcjaImportPrzdplatyPrzelewy
    {
        /// <summary>
        /// Holds the file chosen by the user; UruchomImport also takes the date range and sheet
        /// count from it.
        /// </summary>
        [Context]
        public WybierzPlikParms WybierzPlik { get; set; }

        [Context]
        public Context Cx { get; set; }

        [Action("Import Przelewów XLS", Target = ActionTarget.Menu)]
        public void UruchomImport()
        {
            dsImportPrzelewyPrzedplaty ds = new dsImportPrzelewyPrzedplaty();
            // Only this reader gets the date range and sheet count; the ProfitRoom reader receives
            // just the file.
            ds.readFile(WybierzPlik.Plik, WybierzPlik.ZakresDat, WybierzPlik.IloscArkuszy);

            foreach (dsImportPrzelewyPrzedplaty.PrzelewyRow przelew in ds.Przelewy)
            {
                //faktury mogą zawierać średnik czyli w tym samym przelewie jest kilka faktur
                string[] fv = przelew.NrFaktury.Split(new char[] { ';' });

                foreach (string nrFaktury in fv)
                {
                    // Exact matching is on for the title here, so if the Like query finds nothing,
                    // the transfer can still be found by normalized prefix or by seven-digit
                    // number.
                    Rozlicz(przelew.Tytulem, nrFaktury, "215", true);
                }
            }
        }

        [Action("Import ProfitRoom XLS", Target = ActionTarget.Menu)]
        public void UruchomImportPR()
        {
            dsImportPrzelewyPrzedplaty ds = new dsImportPrzelewyPrzedplaty();
            ds.readProfitRoomFile(WybierzPlik.Plik);

            foreach (dsImportPrzelewyPrzedplaty.PrzelewyRow przelew in ds.Przelewy)
            {
                //faktury mogą zawierać średnik czyli w tym samym przelewie jest kilka faktur
                string[] fv = przelew.NrFaktury.Split(new char[] { ';' });

                foreach (string nrFaktury in fv)
                {
                    // Exact matching is off, so the transfer is found only when the Like query on
                    // its title succeeds.
                    Rozlicz(przelew.Tytulem, nrFaktury, "210-Profitroom", false);
                }
            }
        }




        public void Rozlicz(string tytulPrzelewu, string fvNumer, string symbolKonta, bool OpisDokladnie)
        {
            // An empty title or invoice segment, such as the one left by a trailing ';', ends the
            // call without any trace output.
            if ((tytulPrzelewu == "") || (fvNumer == "")) return;
            KsiegaModule ksiegiMD = KsiegaModule.GetInstance(Cx);
            // The account is looked up by symbol within the accounting period taken from the
            // context.
            KontoBase konto = ksiegiMD.Konta.WgOkres[(OkresObrachunkowy)Cx[typeof(OkresObrachunkowy)], symbolKonta];
            // Both spellings of the prefix are removed before searching.
            tytulPrzelewu = tytulPrzelewu.Replace("TYT.:", "").Replace("tyt.:", "").Trim();
            // The leading % acts as a wildcard for the Like query, so invoice 123 becomes %123 and
            // matches a description such as "Faktura 123".
            fvNumer = "%" + fvNumer;

            ZapisKsiegowy zapisFV = ZnajdzZapisWgOpisu(fvNumer, konto, false);

            ZapisKsiegowy zapisZaplaty = ZnajdzZapisWgOpisu(tytulPrzelewu, konto, OpisDokladnie);

            if ((zapisFV != null) && (zapisZaplaty != null))
            {
                try  // try to rozlicz
                {
                    // The settlement row is added and committed inside an editing transaction. An
                    // exception here is only traced, so the caller's loop moves on to the next
                    // invoice.
                    using (ITransaction ts = Cx.Session.Logout(true))
                    {
                        RozliczenieKsiegowe rozliczKS = new RozliczenieKsiegowe(zapisFV, zapisZaplaty);
                        ksiegiMD.RozliczeniaKS.AddRow(rozliczKS);
                        ts.CommitUI();
                    }
                    Trace.WriteLine("Rozliczono  faktura:" + fvNumer + " przelew :" + tytulPrzelewu, "Rozliczone Przelewy 215");
                }
                catch (Exception e)
                {
                    Trace.WriteLine("błąd podczas rozliczania faktura:" + fvNumer + " przelew :" + tytulPrzelewu + ". Komunikat :" + e.Message, "Import PrzedpłatyPrzelewy");
                }
            }
            else // jest któryś z null'i
            {
                // Either lookup can fail, and each failure is logged separately.
                if (zapisFV == null)
                {
                    Trace.WriteLine("Nie znaleziono faktury do roliczenia " + fvNumer, "Import PrzedpłatyPrzelewy");
                }
                if (zapisZaplaty == null)
                {
                    Trace.WriteLine("Nie znaleziono zapłaty do roliczenia " + tytulPrzelewu, "Import PrzedpłatyPrzelewy");
                }
            }

            return;
        }

        public string getNrRezerwacji(string tekst, string pattern)
        {
            // Returns the first match or "". With the pattern [0-9]{7}, the text "nr 12345678"
            // yields "1234567".
            MatchCollection matches = Regex.Matches(tekst, pattern);
            foreach (Match match in matches)
            {
                return match.Value;
            }
            return "";
        }


        public ZapisKsiegowy ZnajdzZapisWgOpisu(string opis, KontoBase konto, bool dokladne)
        {
            try
            {

                KsiegaModule ksiegiMD = KsiegaModule.GetInstance(Cx.Session);
                View viewZapisy = ksiegiMD.ZapisyKsiegowe.WgKonto[konto].CreateView();
                // Only entries on the given account whose DataRozliczenia equals Date.MaxValue are
                // searched.
                viewZapisy.Condition &= new FieldCondition.Equal("DataRozliczenia", Soneta.Types.Date.MaxValue);
                viewZapisy.Condition &= new FieldCondition.Like("Opis", opis);
                // Only the first matching row is needed.
                viewZapisy.LoadingRowsCount = 1;
                ZapisKsiegowy res = null;
                try
                {
                    // A query error is swallowed and treated as no match.
                    res = (ZapisKsiegowy)viewZapisy.GetFirst();
                }
                catch { }
                if (res != null) return res;

                if (dokladne)
                {
                    // The % is removed so the text can be compared as a plain prefix.
                    opis = opis.Replace("%", "");

                    opis = Normalizuj(opis);

                    string patternSingle = @"[0-9]{7}";

                    // The number is taken from the normalized title.
                    string rezerwacja = getNrRezerwacji(opis, patternSingle);

                    // A fresh view without the Like condition is built, so every entry passing the
                    // date condition is scanned.
                    viewZapisy = ksiegiMD.ZapisyKsiegowe.WgKonto[konto].CreateView();
                    viewZapisy.Condition &= new FieldCondition.Equal("DataRozliczenia", Soneta.Types.Date.MaxValue);

                    foreach (ZapisKsiegowy zapis in viewZapisy)
                    {
                        string opisZapisuZnormalizowany = Normalizuj(zapis.Opis);
                        // Prefix match in either direction, so a transfer title that is truncated
                        // or extended relative to the entry description still pairs up. An entry
                        // whose normalized description is empty would be a prefix of every title,
                        // so it is skipped.
                        if (opisZapisuZnormalizowany != "" && (opisZapisuZnormalizowany.StartsWith(opis) || opis.StartsWith(opisZapisuZnormalizowany)))
                        {
                            return zapis;
                        }
                    }

                    if (rezerwacja != "")
                    {
                        // This second pass runs only when the title contains seven digits. It
                        // compares that number with the first seven-digit run in each raw
                        // description, so "PRZELEW 1234567" matches "Rez 1234567 pobyt".
                        foreach (ZapisKsiegowy zapis in viewZapisy)
                        {
                            string rez = getNrRezerwacji(zapis.Opis, patternSingle);
                            if (rezerwacja == rez) return zapis;
                        }
                    }

                }
            }
            catch (Exception)
            {
                // Any error gives null, which Rozlicz logs as not found.
                return null;
            }

            return null;

        }



        public static string Normalizuj(string accentedStr)
        {
            // Trimming and upper-casing make comparisons ignore case and surrounding spaces.
            accentedStr = accentedStr.Trim().ToUpper();
            byte[] tempBytes;
            // The text is encoded as ISO-8859-8 and the bytes are read back as UTF-8. Plain ASCII
            // passes through unchanged, and both sides of each comparison are transformed the same
            // way.
            tempBytes = Encoding.GetEncoding("ISO-8859-8").GetBytes(accentedStr);
            string asciiStr = Encoding.UTF8.GetString(tempBytes);
            return asciiStr;
        }

    }
}
