/*
 * Loads hotel sales documents from SQL Server. Naglowki is filled for a period, by document
 * numbers or by reservation. GetNaglowekInfo then loads the lines and payments of one header,
 * which SortujElementy, MaPrzelew and SumaElementowBrutto work on. Init must run first, because it
 * reads the connection settings and the three queries from configuration. The tables have no
 * columns until filled, so each row property reads the query column of its own name. The static
 * NipPoprawny and ZnajdzKontrahenta check a tax number and match a header to a customer.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Soneta.Business;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Types;

namespace tordeNor
{
    /// <summary>
    /// Typed data set of the hotel system's sales documents: headers, their lines and payments,
    /// read from its SQL Server database with the queries stored in CfgTordeNorender.
    /// </summary>
    public class dsKsiegowosc : DataSet
    {
        public class NaglowkiRow : Wiersz
        {
            internal NaglowkiRow(DataRowBuilder b) : base(b) { }
            public int Id => G<int>();
            public string Numer => G<string>();
            public int KntId => G<int>();
            public int KorektaId => G<int>();
            public string OpisDok { get => G<string>(); set => S(value); }
            public string KorOpisDok => G<string>();
            public DateTime DataWystawienia => G<DateTime>();
            public DateTime DataSprzedazy => G<DateTime>();
            public DateTime DataParagonu => G<DateTime>();
            public string kasjer => G<string>();
            public string PunktSprzedazy => G<string>();
            public string SposobZaplaty => G<string>();
            public decimal RozliczonoZaliczke => G<decimal>();
            public decimal WartoscZaliczekWRezerwacji => G<decimal>();
            public string KorNrDokumentu => G<string>();
            public string Segment => G<string>();
            public string JpkKody => G<string>();
            public string Nazwisko => G<string>();
            public string NIP => G<string>();
            public decimal Razem => G<decimal>();
            public string KodKraju => G<string>();
            public string KodPocztowy => G<string>();
            public string Miejscowosc => G<string>();
            public string UlicaNumer => G<string>();
            public string NrRezerwacji => G<string>();
        }

        public class ElementyRow : Wiersz
        {
            internal ElementyRow(DataRowBuilder b) : base(b) { }
            public decimal Netto => G<decimal>();
            public decimal VAT => G<decimal>();
            public string Stawka => G<string>();
            public int JpkGtu => G<int>();
            public string Grupa => G<string>();
            public string Opis => G<string>();
            public int TwrId => G<int>();
            public string Konto => G<string>();
            public decimal ZaliczkaNetto => G<decimal>();
            public decimal ZaliczkaVAT => G<decimal>();
        }

        public class PlatnosciRow : Wiersz
        {
            internal PlatnosciRow(DataRowBuilder b) : base(b) { }
            public int TworzRozrachunek => G<int>();
            public decimal Kwota => G<decimal>();
            public string Sposob => G<string>();
            public DateTime Termin => G<DateTime>();
            public int Zaplacono => G<int>();
        }

        /// <summary>
        /// kolumny is false, so the schema is whatever columns the stored queries return.
        /// </summary>
        public Tabela<NaglowkiRow> Naglowki { get; } = new Tabela<NaglowkiRow>("Naglowki", b => new NaglowkiRow(b), false);
        public Tabela<ElementyRow> Elementy { get; } = new Tabela<ElementyRow>("Elementy", b => new ElementyRow(b), false);
        public Tabela<PlatnosciRow> Platnosci { get; } = new Tabela<PlatnosciRow>("Platnosci", b => new PlatnosciRow(b), false);

        public dsKsiegowosc()
        {
            Tables.Add(Naglowki);
            Tables.Add(Elementy);
            Tables.Add(Platnosci);
        }

        string polaczenie, nagQuery, elemQuery, platQuery;

        internal static string Polaczenie(Context cx)
        {
            // A missing setting reads as "". The connection uses a SQL login, no encryption and a
            // five-second connect timeout.
            Func<string, string> cfg = n => CfgTordeNorender.GetValue<string>(cx.Session, n, "");
            return new SqlConnectionStringBuilder
            {
                DataSource = cfg("SerwerSQL"),
                InitialCatalog = cfg("SerwerBaza"),
                UserID = cfg("SerwerUser"),
                Password = cfg("SerwerHaslo"),
                Encrypt = false,
                ConnectTimeout = 5
            }.ConnectionString;
        }

        public void Init(Context cx)
        {
            polaczenie = Polaczenie(cx);
            nagQuery = CfgTordeNorender.GetValue<string>(cx.Session, "NagQuery", "");
            elemQuery = CfgTordeNorender.GetValue<string>(cx.Session, "ElemQuery", "");
            platQuery = CfgTordeNorender.GetValue<string>(cx.Session, "PlatQuery", "");
        }

        /// <summary>
        /// Appends the rows of the query to the table; parametry are name/value pairs, and only
        /// those the query names are passed.
        /// </summary>
        internal static void Wczytaj(string polaczenie, DataTable t, string sql, params object[] parametry)
        {
            // Fill appends to t and keeps its existing rows, so callers that want a fresh table
            // clear it first.
            using (var da = new SqlDataAdapter(sql, polaczenie))
            {
                // parametry alternates names and values. A name is added only when the SQL text
                // contains it, so @DataOd and @DataDo can be offered to a query that uses neither.
                for (int i = 0; i < parametry.Length; i += 2)
                    if (sql.Contains((string)parametry[i]))
                        da.SelectCommand.Parameters.AddWithValue((string)parametry[i], parametry[i + 1]);
                da.Fill(t);
            }
        }

        /// <summary>
        /// Appends NagQuery's rows of the period; with a warunek NagQuery is wrapped as a derived
        /// table and its rows filtered by it.
        /// </summary>
        void WczytajNaglowki(FromTo okres, string warunek, params object[] parametry)
        {
            // The period bounds are always offered as @DataOd and @DataDo, ahead of the caller's
            // pairs. The wrapped query gets the alias n, which the conditions built below refer
            // to.
            Wczytaj(polaczenie, Naglowki, warunek == null ? nagQuery : "select * from (" + nagQuery + ") n where " + warunek,
                new object[] { "@DataOd", (DateTime)okres.From, "@DataDo", (DateTime)okres.To }.Concat(parametry).ToArray());
        }

        public void GetNaglowki(FromTo okres)
        {
            Naglowki.Clear();
            WczytajNaglowki(okres, null);
        }

        public void GetNaglowekInfo(NaglowkiRow nag)
        {
            Elementy.Clear();
            Platnosci.Clear();
            // Both queries take the header's Id as @Id. The previous header's lines and payments
            // are cleared first.
            Wczytaj(polaczenie, Elementy, elemQuery, "@Id", nag.Id);
            Wczytaj(polaczenie, Platnosci, platQuery, "@Id", nag.Id);
        }

        /// <summary>
        /// inList is a ready SQL list, e.g. ('A/1','B/2'); its values are passed as parameters.
        /// </summary>
        public void GetDoksByNumers(string inList)
        {
            Naglowki.Clear();
            // For example, "('A/1','O''B/2')" yields the numbers A/1 and O'B/2. These become
            // parameters @n0 and @n1 and the condition n.Numer in (@n0,@n1), read over FromTo.All.
            var numery = Regex.Matches(inList, "'((?:[^']|'')*)'").Cast<Match>().Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
            var nazwy = numery.Select((n, i) => "@n" + i).ToList();
            WczytajNaglowki(FromTo.All, "n.Numer in (" + string.Join(",", nazwy) + ")", nazwy.SelectMany((n, i) => new object[] { n, numery[i] }).ToArray());
        }

        /// <summary>
        /// Adds the reservation's headers of the month of data (of that total unless kwota is 0)
        /// to Naglowki and returns the first of them, or null. An empty reservation (the part after a
        /// list's trailing '|') finds none.
        /// </summary>
        public NaglowkiRow GetNaglowekRezerwacjaCM(string rezerwacja, decimal kwota, DateTime data)
        {
            if (string.IsNullOrEmpty(rezerwacja))
                return null;
            // Naglowki is not cleared here. ile marks where this call's rows begin, so earlier
            // rows stay and the returned row is the first one added by this call.
            int ile = Naglowki.Count;
            // With kwota 0 the condition names no @Razem, so Wczytaj leaves that pair out.
            WczytajNaglowki(FromTo.Month(data), "n.NrRezerwacji = @NrRezerwacji" + (kwota != 0 ? " and n.Razem = @Razem" : ""),
                "@NrRezerwacji", rezerwacja, "@Razem", kwota);
            return Naglowki.Count > ile ? Naglowki[ile] : null;
        }

        /// <summary>
        /// False when no payments are loaded. Otherwise true if any payment's Sposob, trimmed and
        /// lower-cased, equals "przelew".
        /// </summary>
        public bool MaPrzelew => Platnosci.Any(p => p.Sposob.Trim().ToLower() == "przelew");

        /// <summary>
        /// Adds Netto plus VAT over the loaded lines, giving 0 when none are loaded.
        /// </summary>
        public decimal SumaElementowBrutto => Elementy.Sum(e => e.Netto + e.VAT);

        /// <summary>
        /// Orders the lines by VAT rate; lines of one rate keep their order.
        /// </summary>
        public void SortujElementy()
        {
            // Stawka is a string, so rates sort as text and "23" comes before "8". Values are
            // copied out before Clear, then re-added as new rows in sorted order.
            var wiersze = Elementy.OrderBy(e => e.Stawka).Select(e => e.ItemArray).ToList();
            Elementy.Clear();
            foreach (object[] w in wiersze)
                Elementy.Rows.Add(w);
        }

        /// <summary>
        /// Polish tax numbers are checked by their check digit; foreign ones are not checked.
        /// </summary>
        internal static bool NipPoprawny(string nip, string kodKraju)
        {
            // Dashes and spaces are removed and the text is upper-cased. For example, "pl
            // 111-111-11-11" becomes PL1111111111, and the prefix is then stripped to 1111111111.
            string n = nip.Replace("-", "").Replace(" ", "").ToUpper();
            // After a PL prefix the number is always checked. Otherwise a foreign country code, or
            // a first character that is not a digit, returns true unchecked. An empty number with
            // no country code falls through and fails the length test.
            if (n.StartsWith("PL"))
                n = n.Substring(2);
            else if (kodKraju.Trim() != "" && kodKraju.Trim().ToUpper() != "PL" || n != "" && !char.IsDigit(n[0]))
                return true;
            if (n.Length != 10 || !n.All(char.IsDigit))
                return false;
            // The weighted sum of the first nine digits, taken mod 11, must equal the tenth digit.
            // For 1111111111 the weights add to 45, and 45 mod 11 is 1, which matches. For
            // 1234567890 the sum is 230 and 230 mod 11 is 10, which no digit can equal, so it
            // fails.
            int[] wagi = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
            int suma = 0;
            for (int i = 0; i < 9; i++)
                suma += wagi[i] * (n[i] - '0');
            return suma % 11 == n[9] - '0';
        }

        /// <summary>
        /// Resolves the hotel customer of a header: by the stored hotel ID (F_BSID), then by tax
        /// number, then by a code made from the name. A cash sale without a tax number gives null.
        /// With tylkoSzukaj only el is filled with the differences of an existing customer;
        /// otherwise a match gets the hotel ID stored and a miss creates a new customer.
        /// </summary>
        public static Kontrahent ZnajdzKontrahenta(NaglowkiRow nag, bool gotowka, Session ses, ref ElementImportyKnt el, bool tylkoSzukaj)
        {
            // Each header column read here must be non-null, because the getters throw
            // StrongTypingException on DBNull.
            int kntId = nag.KntId;
            string nazwa = nag.Nazwisko.Trim();
            string nip = nag.NIP.Trim();
            string kodKraju = nag.KodKraju.Trim();
            string kodPocztowy = nag.KodPocztowy.Trim();
            string miejscowosc = nag.Miejscowosc.Trim();
            string ulica = nag.UlicaNumer.Trim();
            // BRAK, in any case, means no tax number.
            if (nip.ToUpper() == "BRAK")
                nip = "";

            // This return comes before any lookup, so el is left untouched.
            if (gotowka && nip == "")
                return null;

            CRMModule crm = CRMModule.GetInstance(ses);
            Kontrahent knt = null;

            // ID 0 is skipped: replaced customers keep the feature set to 0.
            if (kntId != 0)
            {
                // Unlike the tax-number and code lookups, this one does not exclude blocked
                // customers. Only the first matching row is loaded.
                RowCondition rowWarunek = new FieldCondition.Equal("Features." + RezultatImportuBetasi.F_BSID, kntId);
                View view = crm.Kontrahenci.WgKodu[rowWarunek].CreateView();
                view.LoadingRowsCount = 1;
                if (view.Count > 0)
                    knt = (Kontrahent)view.GetFirst();
            }

            if (knt == null && nip != "")
            {
                RowCondition rw = new FieldCondition.Equal("Blokada", false);
                // The order is EU VAT number, then tax number, both among unblocked customers.
                // Last comes a scan of every customer comparing numbers without dashes, where a
                // customer whose fields throw is passed over.
                knt = (Kontrahent)crm.Kontrahenci.WgEuVAT[nip][rw].CreateView().GetFirst();
                if (knt == null)
                    knt = (Kontrahent)crm.Kontrahenci.WgNIP[nip][rw].CreateView().GetFirst();
                if (knt == null)
                    foreach (Kontrahent k in crm.Kontrahenci)
                    {
                        string kNIP = nip.Replace("-", "");
                        try
                        {
                            if (!k.Blokada && (kNIP == k.NIP.Replace("-", "").Trim() || kNIP == k.EuVAT.Replace("-", "").Trim()))
                            {
                                knt = k;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                // Only a customer found by tax number gets this header's hotel ID written, even
                // when that ID is 0. A customer found by the stored ID skips this block.
                if (knt != null && !tylkoSzukaj)
                    using (ITransaction t = ses.Logout(true))
                    {
                        knt.Features[RezultatImportuBetasi.F_BSID] = kntId;
                        t.CommitUI();
                    }
            }

            // Code candidates: the name cut to 20 characters, and the name cut to 12 followed by
            // "_" and the hotel ID.
            string kod = nazwa.Substring(0, Math.Min(nazwa.Length, 20));
            // For example, the 22-character name ABCDEFGHIJKLMNOPQRSTUV with hotel ID 57 gives kod
            // ABCDEFGHIJKLMNOPQRST and normKod ABCDEFGHIJKL_57.
            string normKod = kod.Substring(0, Math.Min(kod.Length, 12)) + "_" + kntId;

            if (knt == null)
            {
                // These are exact code lookups. If kod finds a blocked customer, that match is
                // dropped and normKod is not tried, so a new customer is created unless
                // tylkoSzukaj.
                knt = crm.Kontrahenci.WgKodu[kod];
                if (knt == null)
                    knt = crm.Kontrahenci.WgKodu[normKod];

                if (knt != null)
                {
                    if (knt.Blokada)
                        knt = null;
                    else if (!tylkoSzukaj)
                        using (ITransaction t = ses.Logout(true))
                        {
                            knt.Features[RezultatImportuBetasi.F_BSID] = kntId;
                            t.CommitUI();
                        }
                }
            }

            bool dodany = false;
            if (knt == null && !tylkoSzukaj)
            {
                using (ITransaction t = ses.Logout(true))
                {
                    knt = new Kontrahent();
                    crm.Kontrahenci.AddRow(knt);
                    // Underscores are appended until the code is free. For example, if
                    // ABCDEFGHIJKL_57 is taken the code becomes ABCDEFGHIJKL_57_.
                    while (crm.Kontrahenci.WgKodu[normKod] != null)
                        normKod += "_";
                    knt.Kod = normKod;
                    // The tax number goes to EuVAT when it has at most 13 characters, or fewer
                    // than 18 when a country code is present.
                    if (nip.Length <= 13 || (kodKraju != "" && nip.Length < 18))
                        knt.EuVAT = nip;
                    knt.Nazwa = nazwa;
                    // Each address field is set in its own try, so a value that throws is left out
                    // without stopping the creation.
                    try
                    {
                        knt.Adres.KodKraju = kodKraju;
                    }
                    catch { }
                    try
                    {
                        knt.Adres.KodPocztowyS = kodPocztowy;
                    }
                    catch { }
                    try
                    {
                        knt.Adres.Miejscowosc = miejscowosc;
                    }
                    catch { }

                    knt.Adres.ParseUlicaNumer(ulica);

                    knt.Features[RezultatImportuBetasi.F_BSID] = kntId;
                    if (nip == "")
                        knt.StatusPodmiotu = StatusPodmiotu.Finalny;
                    t.CommitUI();
                    // Marks the customer as new, so no differences are recorded for it below.
                    dodany = true;
                }
            }

            // Differences are recorded only for customers that already existed; the bits are read
            // back by RezultatImportuBetasi.ZapiszDecyzjeKnt.
            if (!dodany && knt != null && el != null)
            {
                // KodFidelio receives normKod, the code a new customer would start from before any
                // underscores.
                el.KntEnova = knt;
                el.IdFidelio = kntId;
                el.NazwaFidelio = nazwa;
                el.NipFidelio = nip;
                el.KodFidelio = normKod;
                el.KodKrajuFidelio = kodKraju;
                el.KodPocztowyFidelio = kodPocztowy;
                el.MiejscowoscFidelio = miejscowosc;
                el.UlicaNumer = ulica;
                el.NIPnieprawidlowy = nip != "" && !NipPoprawny(nip, kodKraju);

                // The tax numbers are compared without dashes. An empty header number against a
                // customer with any stored number counts as a difference.
                string normN = nip.Replace("-", "");
                if (normN != knt.NIP.Replace("-", "").Trim() && normN != knt.EuVAT.Replace("-", "").Trim())
                {
                    el.FlagaZmian |= 0x1000;
                    el.Różnice += "|NIP";
                }
                if (nazwa.ToUpper() != knt.Nazwa.Trim().ToUpper())
                {
                    el.FlagaZmian |= 0x100;
                    el.Różnice += "|Nazwa";
                }
                // Postcode and country compare exactly, and the town ignoring case. The street
                // text must contain the stored street or house number, and an empty stored value
                // always counts as contained.
                if (kodPocztowy != knt.Adres.KodPocztowyS ||
                    miejscowosc.ToUpper() != knt.Adres.Miejscowosc.ToUpper() ||
                    kodKraju != knt.Adres.KodKraju ||
                    !ulica.ToUpper().Contains(knt.Adres.Ulica.ToUpper()) && !ulica.ToUpper().Contains(knt.Adres.NrDomu.ToUpper()))
                {
                    el.FlagaZmian |= 0x10;
                    el.Różnice += "|Adres";
                }
            }
            return knt;
        }
    }
}
