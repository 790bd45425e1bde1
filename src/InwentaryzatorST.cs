/*
 * Imports a collector export file into a stocktaking document. InwentaryzatorParms holds the file
 * path, the separator and zero-based column positions. The action reads every line, resolves its
 * inventory number to a fixed asset and adds one stocktaking position per matched line, committing
 * each in its own transaction.
 */
using System;
using System.Text;
using System.IO;
using Soneta.Types;
using Soneta.Tools;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Business.UI;

[assembly: Worker(typeof(tordeNor.FunkcjaInwentaryzatorST), typeof(Inwentaryzacja))]

namespace tordeNor
{
    public class InwentaryzatorParms : ContextBase
    {
        string sciezka = null;

        [Priority(10)]
        char separator = ',';

        /// <summary>
        /// Indexes are used directly as array positions, so the defaults 1 and 2 select the second
        /// and third columns.
        /// </summary>
        int indxNumer = 1;
        int indxIlosc = 2;
        public InwentaryzatorParms(Context cx)
            : base(cx)
        {
        }

        [Caption("Ścieżka pliku")]
        [Priority(1)]
        public string Sciezka
        {
            get
            {
                return this.sciezka;
            }
            set
            {
                this.sciezka = value;
                // Raises OnChanged so listeners see the new path; the other setters here do not.
                this.OnChanged(EventArgs.Empty);
            }
        }
        public object GetListSciezka()
        {
            // Supplies the file-picker description for choosing Sciezka, with title and default
            // extension txt.
            return new FileDialogInfo() { Title = "Wybierz plik", DefaultExt = "txt" };
        }
        public char Separator
        {
            get
            {
                return this.separator;
            }
            set
            {
                this.separator = value;
            }
        }

        [Caption("Indeks numeru inwentarzowego")]
        [Priority(11)]
        public int IndeksNumer
        {
            get
            {
                return this.indxNumer;
            }
            set
            {
                this.indxNumer = value;
            }
        }

        [Caption("Indeks ilości")]
        [Priority(12)]
        public int IndeksIlosc
        {
            get
            {
                return this.indxIlosc;
            }
            set
            {
                this.indxIlosc = value;
            }

        }


    }

    public class FunkcjaInwentaryzatorST
    {
        [Context]
        public Soneta.SrodkiTrwale.Inwentaryzacja DokumentInwentaryzacja { get; set; }

        [Context]
        public InwentaryzatorParms Parms { get; set; }

        [Action("Zaczytaj z kolektora", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public void Zaczytaj()
        {
            SrodkiTrwaleModule stm = SrodkiTrwaleModule.GetInstance(Parms.Session);
            // Decodes with Encoding.Default and loads every line into memory at once.
            string[] wiersze = File.ReadAllLines(Parms.Sciezka, Encoding.Default);
            foreach (string wiersz in wiersze)
            {
                double ilosc = 0;
                string[] kolumny = wiersz.Split(Parms.Separator);
                string numer = "";
                // Lines too short to hold the number column, or with a blank number, are skipped.
                if (kolumny.Length > Parms.IndeksNumer)
                {
                    numer = kolumny[Parms.IndeksNumer].Trim();
                }
                if (numer != "")
                {
                    // A number starting with T gets the prefix Ś, so T12 becomes ŚT12.
                    if (numer.StartsWith("T")) numer = "Ś" + numer;
                    if (kolumny.Length > Parms.IndeksIlosc)
                    {
                        // Parsed with the invariant culture, so a dot is the decimal separator. A
                        // missing column leaves the quantity at 0, and unparseable text throws.
                        ilosc = double.Parse(kolumny[Parms.IndeksIlosc], System.Globalization.CultureInfo.InvariantCulture);
                    }

                    SrodekTrwalyBase srodek = stm.SrodkiTrwale.WgNumeruInwentarzowego[numer];
                    // Fallback lookup: every ŚT in the number is replaced by ST and the search is
                    // repeated, so T12 becomes ŚT12 and then ST12.
                    if (srodek == null && numer.StartsWith("ŚT"))
                    {
                        numer = numer.Replace("ŚT", "ST");
                        srodek = stm.SrodkiTrwale.WgNumeruInwentarzowego[numer];
                    }
                    // Numbers with no matching asset are ignored without notice.
                    if (srodek != null)
                    {
                        using (ITransaction t = Parms.Session.Logout(true))
                        {
                            PozycjaInwentaryzacji pozycja = new PozycjaInwentaryzacji(DokumentInwentaryzacja);
                            // The row is added to ObrotyST before its asset and quantity are set.
                            stm.ObrotyST.AddRow(pozycja);
                            pozycja.SrodekTrwaly = srodek;
                            pozycja.Ilosc = ilosc;
                            t.CommitUI();
                        }
                    }

                }

            }
        }

        public static bool IsVisibleZaczytaj(DokumentST dok)
        {
            // Takes a DokumentST and returns true in every case.
            return true;
        }
    }
}
