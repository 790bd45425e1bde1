/*
 * Builds sales VAT register entries for one period and one register definition from imported
 * accounting data, and records a status row for each document handled. Init loads the source
 * headers into the shared dsKsiegowosc object and compares their contractors with the database; if
 * no contractor needs a decision, TworzDokumenty runs at once, otherwise it waits until
 * ZapiszDecyzjeKnt has applied the user's decisions. For each header, TworzDokumenty opens its own
 * session, creates a new entry or refills an existing one, and adds VAT lines, payments, analytic
 * lines and procedure codes. It saves each entry separately, and for "faktura do paragonu"
 * documents it also writes a reversing copy. The per-header details in dsKsiegowosc and the ses
 * field are shared between methods, so each header's details must be loaded before they are read.
 * After the last header, gaps in document numbering are analysed and the contractor list is
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Soneta.Business;
using Soneta.Types;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Ksiega;
using Soneta.EwidencjaVat;
using Soneta.Kasa;

namespace tordeNor
{
    public class RezultatImportuBetasi
    {
        /// <summary>
        /// Feature name on Kontrahent that holds the contractor's source id. ZapiszDecyzjeKnt sets
        /// it on a newly added contractor and resets it to 0 on the one matched before, so the id
        /// stays on one contractor.
        /// </summary>
        public static string F_BSID = "KntBsId";
        /// <summary>
        /// Context whose session gets change notifications and whose login opens the separate
        /// sessions used for every write.
        /// </summary>
        public Context Cx;
        
        public FromTo Okres;

        /// <summary>
        /// Assigned to every new entry, and used by GetListaIdImport to find entries imported
        /// earlier.
        /// </summary>
        public DefinicjaDokumentu DefinicjaEwidencji;

        /// <summary>
        /// Working session. SprawdzKontrahentow sets it to the context session, and
        /// GetListaIdImport reads it. TworzDokumenty replaces it with a new session for each
        /// header, disposes that session and sets the field back to null.
        /// </summary>
        private Session ses;

        /// <summary>
        /// While false, transactions are committed, VAT lines and payments are written and entries
        /// are saved. Nothing in this class sets it to true.
        /// </summary>
        private bool trybTest = false;

        /// <summary>
        /// One row of the numbering gap report: a series key from getSeriaNumer and a
        /// comma-terminated list of missing numbers.
        /// </summary>
        public class BrakujaceNumery
        {
            public string Seria { get; set; }
            public string Numery { get; set; }
        }


        /// <summary>
        /// Source data: Naglowki is loaded by Init, while Elementy, Platnosci, MaPrzelew and the
        /// gross sum are filled per header by GetNaglowekInfo, so they describe the last header
        /// passed to it.
        /// </summary>
        private dsKsiegowosc dsKsiegowosc = new dsKsiegowosc();

        /// <summary>
        /// Only stores its arguments; Init must run before anything reads headers or contractors.
        /// </summary>
        public RezultatImportuBetasi(Context cx, FromTo okres, DefinicjaDokumentu def)
        {
            this.Cx = cx;
            this.Okres = okres;
            this.DefinicjaEwidencji = def;

        }

        /// <summary>
        /// Status rows in processing order, one per DodajDok call; DodajBlad and DodajOstrzezenie
        /// edit the last one.
        /// </summary>
        private List<ElementImportu> elementy = new List<ElementImportu>();
        public List<ElementImportu> ElementyImportu
        {
            get
            {
                return elementy;
            }
        }

           


        /// <summary>
        /// Filter switch for ElementyImportuKnt. The setter calls InvokeChanged so that views bound
        /// to the session refresh.
        /// </summary>
        private bool bledneNipy = false;
        public bool BledneNipy
        {
            get
            {
                return bledneNipy;
            }

            set
            {
                bledneNipy = value;
                Cx.Session.InvokeChanged();
            }

        }

        /// <summary>
        /// Counts over the full contractor list whatever the filter, so hidden rows still block
        /// ZapiszDecyzjeKnt.
        /// </summary>
        public int IleBlednychNipow
        {
            get
            {
                return elementyKnt.Where(el => el.NIPnieprawidlowy).Count();
            }

        }
        
        /// <summary>
        /// Must be true for ZapiszDecyzjeKnt to go ahead while any contractor row has an invalid
        /// tax number.
        /// </summary>
        public bool AkceptacjaBlednychNipow { get; set; }
 
 
 
 
        /// <summary>
        /// Contractor differences found by SprawdzKontrahentow, together with the user's decisions.
        /// The list is replaced on each check and cleared at the end of TworzDokumenty.
        /// </summary>
        private List<ElementImportyKnt> elementyKnt = new List<ElementImportyKnt>();
        public IEnumerable<ElementImportyKnt> ElementyImportuKnt
        {
            get
            {
                // With the filter off the list itself is returned; with it on, only rows whose tax
                // number is invalid.
                if (BledneNipy == false)
                    return elementyKnt;
                else
                    return elementyKnt.Where(el => el.NIPnieprawidlowy).AsEnumerable<ElementImportyKnt>(); 
                        
            }
        }

        /// <summary>
        /// Zwraca true jeśli istnieją elementy z bazy (nie testuje ich zawartości)
        /// </summary>
        public bool IsVisibleElementyKnt
        {
            get
            {
                return elementyKnt.Count > 0;
            }
        }

        private string getSeriaNumer(string Numer)
        {
            string seria = Numer;
            string[] numer = Numer.Split('/');
            if (Char.IsDigit(Numer[0]))
            {
                seria = "*";
                for (int i = 1; i < numer.Length; i++)
                {
                    seria += "/" + numer[i];
                }
            }
            else
            {
                seria = numer[0] + "/*";
                for (int i = 2; i < numer.Length; i++)
                {
                    seria += "/" + numer[i];
                }
            }

            return seria;
        }

        /// <summary>
        /// Takes the first part when the number starts with a digit, otherwise the second:
        /// "FV/12/X" gives 12. int.Parse throws on a non-numeric part, and a letter-first number
        /// without a slash throws IndexOutOfRangeException.
        /// </summary>
        private int getNumer(string Numer)
        {
            int num = 0;
            string[] numer = Numer.Split('/');
            if (Char.IsDigit(Numer[0]))
                num = int.Parse(numer[0]);
            else
                num = int.Parse(numer[1]);
            return num;
        }

        /// <summary>
        /// When true, TworzDokumenty refills existing entries found by number instead of creating
        /// new ones and skips the duplicate check against the database. Both SprawdzKontrahentow
        /// and ZapiszDecyzjeKnt pass it on.
        /// </summary>
        public bool Popraw { get; set; }
        /// <summary>
        /// Rebuilt from scratch on each PrzeanalizujNumeryDok call.
        /// </summary>
        public List<BrakujaceNumery> BrakiNumeracji { get; set; }

        /// <summary>
        /// Groups imported documents by series and lists the numbers missing between neighbours in
        /// numeric order. With numbers 3, 4, 7 the gap is "5,6,". A number of 0 is treated as "no
        /// previous number", and nothing before the first number is reported.
        /// </summary>
        public void PrzeanalizujNumeryDok()
        {
            BrakiNumeracji = new List<BrakujaceNumery>();
            Dictionary<string, List<int>> dokWg = new Dictionary<string, List<int>>();

            // Each status row adds one number to its series list; duplicates are kept.
            foreach (ElementImportu e in ElementyImportu)
            {
                string SeriaNumer = getSeriaNumer(e.NumerDokumentu);
                int Numer = getNumer(e.NumerDokumentu);

                if (!dokWg.ContainsKey(SeriaNumer))
                {
                    dokWg.Add(SeriaNumer, new List<int>());
                }
                dokWg[SeriaNumer].Add(Numer);

            }

            foreach (string k in dokWg.Keys)
            {
                string NumeryDoUzup = "";
                int numer = 0;
                // After sorting, a duplicate gives a difference of 0, so the inner loop runs zero
                // times: 1, 1, 3 reports only "2,".
                dokWg[k].Sort();
                foreach (int numerDok in dokWg[k])
                {
                    // A numer of 0 is the start state, so no gap is reported before the first
                    // number in a series.
                    if ((numer != 0) && (numerDok - numer != 1))
                    {
                        for (int i = numer + 1; i < numerDok; i++)
                        {
                            NumeryDoUzup = NumeryDoUzup + i.ToString() + ",";
                        }
                    }
                    numer = numerDok;

                }
                // Series with no gap are left out of the report.
                if (NumeryDoUzup != "")
                {
                    BrakiNumeracji.Add(new BrakujaceNumery { Seria = k, Numery = NumeryDoUzup });


                }
            }


        }
        /// <summary>
        /// Adds a status row for a document. DodajBlad and DodajOstrzezenie then change the last row
        /// added, so they must be called after the DodajDok for that document.
        /// </summary>
        public void DodajDok(string numer, bool korekta)
        {
            // New rows start as Informacja and keep that status unless DodajBlad or
            // DodajOstrzezenie later changes them.
            ElementImportu elm = new ElementImportu();
            elm.NumerDokumentu = numer;
            elm.Korekta = korekta;
            elm.Status = ElementImportu.StatusImport.Informacja;
            elementy.Add(elm);
        }

        public void DodajBlad(string komunikat)
        {
            // Last() throws InvalidOperationException when no DodajDok has been called yet.
            ElementImportu elm = ElementyImportu.Last();
            elm.Status = ElementImportu.StatusImport.Błąd;
            elm.Komunikat = komunikat;
        }

        public void DodajOstrzezenie(string komunikat)
        {
            ElementImportu elm = ElementyImportu.Last();
            elm.Status = ElementImportu.StatusImport.Ostrzeżenie;
            elm.Komunikat = komunikat;
        }


        public string BladOgolny { get; set; }


        /// <summary>
        /// The order matters: the context is set, then headers for Okres are loaded, then
        /// contractors are checked. That check may create the documents straight away.
        /// </summary>
        public void Init()
        {
            this.dsKsiegowosc.Init(Cx);
            this.dsKsiegowosc.GetNaglowki(Okres);
            SprawdzKontrahentow();
        }


        public void SprawdzKontrahentow()
        {
            // A fresh list on each check, so decisions from an earlier run are dropped.
            elementyKnt = new List<ElementImportyKnt>();
            ses = Cx.Session;
            // Each contractor id is checked once however many headers share it; headers with id 0
            // are skipped.
            List<int> sprawdzone = new List<int>();

            foreach (var s in this.dsKsiegowosc.Naglowki)
            {
                int kntId = s.KntId;
                if (kntId != 0 && ( !sprawdzone.Contains(kntId) ))
                {
                    ElementImportyKnt elm = new ElementImportyKnt();
                    elm.Decyzja = ElementImportyKnt.DecyzjaStany.Pozostaw;
                    bool tylkoFlaga = true;
                    // elm is passed by ref so the lookup can fill FlagaZmian and the other
                    // comparison fields; the returned contractor is not used here.
                    Kontrahent knt = tordeNor.dsKsiegowosc.ZnajdzKontrahenta(s, !tylkoFlaga, ses, ref elm, true);
                    // Only contractors with a non-zero change flag are offered for a decision.
                    if ((elm.FlagaZmian != 0))
                    {
                        this.elementyKnt.Add(elm);
                    }
                    sprawdzone.Add(kntId);
                }
            }

            // With nothing to decide, documents are created at once with the current Popraw;
            // otherwise creation waits for ZapiszDecyzjeKnt.
            if (!IsVisibleElementyKnt)
                TworzDokumenty(Popraw);

        }

        /// <summary>
        /// Uaktualnia kontrahentów w bazie danych
        /// </summary>
        /// <returns></returns>
        public string ZapiszDecyzjeKnt()
        {
            string wynik = "";
            // Blocks the whole save, without touching any contractor, until invalid tax numbers
            // are accepted.
            if (IleBlednychNipow > 0 && AkceptacjaBlednychNipow == false)
            {
                wynik = "Zaakceptuj import błędnych Nipów"; 
            }
            else
            {
                // Rows left at Pozostaw, the default set by SprawdzKontrahentow, change nothing.
                foreach (ElementImportyKnt elk in elementyKnt.Where(elk => elk.Decyzja != ElementImportyKnt.DecyzjaStany.Pozostaw))
                {
                    Kontrahent knt = null;
                    // Each decision uses its own session and transaction and is saved before the
                    // next row is handled.
                    using (var Session = Cx.Session.Login.CreateSession(false, false))
                    {
                        var moduleCRM = CRMModule.GetInstance(Session);
                        using (ITransaction t = Session.Logout(true))
                        {
                            if (elk.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta)
                            {
                                knt = new Kontrahent();
                                moduleCRM.Kontrahenci.AddRow(knt);

                                // While the code is taken, it is cut to 16 characters and two
                                // digits from the current tick count are appended, and this
                                // repeats until no contractor has that code. A 10-character code
                                // that is taken becomes 12 characters, then 14, and so on, never
                                // more than 18.
                                while (moduleCRM.Kontrahenci.WgKodu[elk.KodFidelio] != null)
                                {
                                    int flen = elk.KodFidelio.Length;
                                    if (flen > 16)
                                    {
                                        elk.KodFidelio = elk.KodFidelio.Substring(0, 16);
                                    }
                                    elk.KodFidelio = elk.KodFidelio + DateTime.Now.Ticks.ToString().Substring(13, 2);
                                }

                                // The tax number is copied only when it has at most 13 characters,
                                // or has fewer than 18 characters and a country code is given. A
                                // 15-character number with an empty country code leaves EuVAT
                                // unset.
                                if (elk.NipFidelio.Length <= 13 || (elk.KodKrajuFidelio != "" && elk.NipFidelio.Length < 18))
                                  knt.EuVAT = elk.NipFidelio;
                                knt.Kod = elk.KodFidelio;
                                knt.Nazwa = elk.NazwaFidelio;

                                // Each address field has its own empty catch, so a value the field
                                // rejects leaves that field unchanged and the remaining fields are
                                // still set.
                                try
                                {
                                    knt.Adres.KodKraju = elk.KodKrajuFidelio;
                                }
                                catch { }
                                try
                                {
                                    knt.Adres.KodPocztowyS = elk.KodPocztowyFidelio;
                                }
                                catch { }
                                try
                                {
                                    knt.Adres.Miejscowosc = elk.MiejscowoscFidelio;
                                }
                                catch { }

                                knt.Adres.ParseUlicaNumer(elk.UlicaNumer);

                                // Moves the source id from the contractor matched earlier to the
                                // new one.
                                knt.Features[F_BSID] = elk.IdFidelio;
                                moduleCRM.Kontrahenci[elk.KntEnova.ID].Features[F_BSID] = 0;
                            }
                            else if (elk.Decyzja == ElementImportyKnt.DecyzjaStany.ZmienDane)
                            {
                                // Only the parts whose bit is set in FlagaZmian are changed:
                                // 0x1000 the tax number, 0x100 the name, and 0x0010 the whole
                                // address.
                                knt = moduleCRM.Kontrahenci[elk.KntEnova.ID];
                                if ((elk.FlagaZmian & 0x1000) != 0)
                                {
                                    try
                                    {
                                        knt.EuVAT = elk.NipFidelio;
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                                if ((elk.FlagaZmian & 0x100) != 0)
                                    knt.Nazwa = elk.NazwaFidelio;
                                if ((elk.FlagaZmian & 0x0010) != 0)
                                {
                                    try
                                    {
                                        knt.Adres.KodKraju = elk.KodKrajuFidelio;
                                    }
                                    catch { }
                                    try
                                    {
                                        knt.Adres.KodPocztowyS = elk.KodPocztowyFidelio;
                                    }
                                    catch { }
                                    try
                                    {
                                        knt.Adres.Miejscowosc = elk.MiejscowoscFidelio;
                                    }
                                    catch { }

                                    knt.Adres.ParseUlicaNumer(elk.UlicaNumer);
                                }
                            }
                            // Committed before Save; Save then writes this one contractor change
                            // to the database.
                            t.CommitUI();
                        }
                        Session.Save();
                    }
                    // The id of the new contractor is kept so that TworzDokumenty can give it to
                    // documents of this source contractor.
                    if (elk.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta && knt!=null)
                    {
                        elk.NowyKntId = knt.ID;
                    }

                }
                // Documents are created only after every decision has been saved.
                TworzDokumenty(Popraw);

                wynik = "zakończono";
            }




            return wynik;
        }


       

        /// <summary>
        /// Finds an existing register entry by document number and prepares it to be filled again.
        /// Entries that were posted lose their postings, entered ones go back to the buffer, and
        /// payments, analytic lines and procedure codes are removed. Returns null when no sales
        /// entry has that number, and the caller then skips the document.
        /// </summary>
        public SprzedazEwidencja ZnajdzDoPoprawy(Session ses, string numer)
        {
            SprzedazEwidencja nowy = null;

            CoreModule coreModule = CoreModule.GetInstance(ses);
            // Takes the first sales entry with that number; entries of other register types with
            // the same number are ignored.
            foreach (SprzedazEwidencja v in coreModule.DokEwidencja.WgNumeruDokumentu[numer].OfType<SprzedazEwidencja>())
            {
                if (v != null)
                {
                    nowy = v;
                    break;
                }
            }

            if (nowy == null)
                return null;

            // All clearing happens in one transaction committed in the given session; the caller
            // saves it.
            using (ITransaction t = ses.Logout(true))
            {
                if (nowy.Stan == StanEwidencji.Zaksięgowany)
                {
                    foreach (var y in nowy.Dekrety)
                    {
                        y.Delete();
                    }

                }

                // An entered entry goes back to the buffer so it can be edited again.
                if (nowy.Stan == StanEwidencji.Wprowadzony)
                    nowy.Stan = StanEwidencji.Bufor;

                foreach (var p in nowy.Platnosci)
                {
                    p.Delete();
                }

                foreach (var y in nowy.OpisAnalityczny)
                {
                    y.Delete();
                }

                // GTU links stay: a correction does not build them again from the lines.
                foreach (var y in nowy.ProceduryVAT.Where(r => r.Procedura?.Typ != TypProceduryVAT.GTU))
                {
                    y.Delete();
                }


                t.CommitUI();
            }
            return nowy;

        }

       

        /// <summary>
        /// Zwraca listę id importowanych do ewidencji sprzedaży
        /// </summary>
        /// <returns></returns>
        public List<int> GetListaIdImport()
        {
            // Reads the ses field, so it needs the session that SprawdzKontrahentow set.
            // TworzDokumenty calls it before it replaces that field.
            List<int> lista = new List<int>();
            CoreModule coreModule = CoreModule.GetInstance(ses);

            // Entries of this definition whose register date is within Okres; SprFidelioId is the
            // source id that TworzDokumenty stores on each entry it creates.
            foreach (DokEwidencji dok in coreModule.DokEwidencja.WgDefinicja[this.DefinicjaEwidencji][new FieldCondition.Contain("DataEwidencji", this.Okres)])
            {

                lista.Add((int)dok.Features["SprFidelioId"]);
            }

            return lista;
        }

        public void TworzDokumenty(bool popraw)
        {
            // Source ids already handled in this run, so a header id repeated in Naglowki is
            // processed only once.
            List<int> sprzedazIdImport = new List<int>();
            List<int> idZaimportowanychWbazie = null;
            // In correction mode no database check is made, because refilling existing entries is
            // the aim.
            if (popraw == false)
                idZaimportowanychWbazie = GetListaIdImport();

            foreach (var nag in this.dsKsiegowosc.Naglowki)
            {
                // Each header gets its own session. Every branch below disposes it: at once for
                // skipped headers, otherwise after the save.
                ses = Cx.Session.Login.CreateSession(false, false);

                EwidencjaVatModule vat = EwidencjaVatModule.GetInstance(ses);
                CoreModule coreModule = CoreModule.GetInstance(ses);
                var moduleCRM = CRMModule.GetInstance(ses);

                int id = nag.Id;
                string numer = nag.Numer;



                Trace.WriteLine("Import Dokument  " + numer + "[" + id + "]", "Import Sprzedazy");

                if (popraw == false && idZaimportowanychWbazie != null && idZaimportowanychWbazie.Contains(id))
                {
                    Trace.WriteLine("Dokument juz istnieje w liście importowanych w bazie danych. idę dalej!  ", "Import Sprzedazy");
                    ses.Dispose();
                }
                else if (sprzedazIdImport.Contains(id))
                {
                    Trace.WriteLine("Dokument juz istnieje w liście importowanych. idę dalej!  ", "Import Sprzedazy");
                    ses.Dispose();
                }
                else
                {
                    sprzedazIdImport.Add(id);





                    int kntId = nag.KntId;
                    int korektaId = nag.KorektaId;
                    // Set from the description containing " kor" in any case and used only for the
                    // sign of advance lines. The status row's Korekta flag instead comes from a
                    // non-zero KorektaId.
                    bool korekta = nag.OpisDok.ToLower().Contains(" kor");

                    this.DodajDok(numer, korektaId != 0);

                    Date dataWystawienia = nag.DataWystawienia;
                    // The sale date falls back to the issue date when reading DataSprzedazy
                    // throws.
                    Date dataSprzedazy = dataWystawienia;

                    try
                    {
                        dataSprzedazy = nag.DataSprzedazy;
                    }
                    catch { }


                    SprzedazEwidencja ewidencja = null;

                    Kontrahent kontrahent = null;
                    // Loads this header's lines, payments and flags into dsKsiegowosc; everything
                    // below reads those values.
                    this.dsKsiegowosc.GetNaglowekInfo(nag);

                    bool faktura = this.dsKsiegowosc.MaPrzelew;
                    ElementImportyKnt elmKnt = null;
                    try
                    {
                        // Szukam wstępnie w tylko w tym co przygotowałem, wstępnie powinno być lepiej. Z drugiej strony w bazie nie będziemy szukać kontrahentów
                        elmKnt = elementyKnt.Where(ek => ek.IdFidelio == kntId && ek.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta && ek.NowyKntId != 0).First();
                        if (elmKnt != null)
                        {
                            kontrahent = moduleCRM.Kontrahenci[elmKnt.NowyKntId];
                        }
                    }
                    catch
                    {
                    }


                    if (kontrahent == null)
                    {
                        // The lookup is told whether the header has no transfer payment; a new
                        // elmKnt may be returned through ref.
                        kontrahent = tordeNor.dsKsiegowosc.ZnajdzKontrahenta(nag, !faktura, ses, ref elmKnt, false);
                    }

                    if (kontrahent == null)
                    {
                        Trace.WriteLine("Kontrahent jest pusty lub transakcja gotówkowa " + numer + "  knt id:" + kntId, "Import Sprzedazy");
                        // With no contractor found, a fixed fallback contractor found by code is
                        // used.
                        if (trybTest == false)
                            kontrahent = moduleCRM.Kontrahenci.WgKodu["OSOBA.FIZYCZNA"];

                    }

                    Trace.WriteLine("ustalono kotrahenta " + kontrahent + " dla dokumentu :" + numer, "Import Sprzedazy");


                    // Dodałem bo telekomunikacja wysyla paragony jako fv do paragonu
                    bool paragon = false;
                    try
                    {
                        // A receipt date with a year after 2000 marks the document as tied to a
                        // receipt; a failed read leaves it unmarked.
                        if (nag.DataParagonu.Year > 2000)
                        {
                            paragon = true;
                        }
                    }
                    catch { }

                    if (!paragon && nag.OpisDok.Trim().ToLower() == "faktura do paragonu")
                    { // OPL 
                        paragon = true;
                    }

                    // Tworzenie dokumentu
                    List<int> JpkGtu;

                    if (popraw == false)
                    {
                        using (ITransaction t = ses.Logout(true))
                        {
                            ewidencja = new SprzedazEwidencja();
                            // A new entry is added and numbered before the blocked check. A
                            // blocked contractor leaves the using block without CommitUI, records
                            // an error on this document's row, disposes the session and moves to
                            // the next header.
                            coreModule.DokEwidencja.AddRow(ewidencja);
                            ewidencja.Definicja = this.DefinicjaEwidencji;
                            ewidencja.NumerDokumentu = numer;

                            if (kontrahent.Blokada)
                            {
                                this.DodajBlad("Zablokowany kontrahent " + kontrahent.Kod);
                                ses.Dispose();
                                continue;
                            }

                            t.CommitUI();


                        }


                    }
                    else
                    {
                        // In correction mode a document whose number has no existing sales entry
                        // is skipped, and its status row stays at Informacja.
                        ewidencja = ZnajdzDoPoprawy(ses, numer);
                        if (ewidencja == null)
                        {
                            ses.Dispose();
                            continue;
                        }
                    }


                    JpkGtu = new List<int>();
                    // Header fields are written only for new entries; a refilled entry keeps its
                    // contractor, dates, description and features.
                    if (popraw == false)
                    {
                        using (ITransaction t = ses.Logout(true))
                        {

                            ewidencja.Podmiot = kontrahent;
                            ewidencja.DataWplywu = dataWystawienia;
                            ewidencja.DataEwidencji = dataWystawienia;
                            ewidencja.DataDokumentu = dataWystawienia;
                            ewidencja.DataOperacji = dataSprzedazy;

                            // An operation date earlier than the register date selects the
                            // obligation definition based on the operation date. The "faktura do
                            // paragonu" check below is applied later, so it wins when both match.
                            if (ewidencja.DataOperacji < ewidencja.DataEwidencji)
                            {
                                ewidencja.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku = vat.DefinicjePOVAT.WgKodu[TypTytułuObowiązkuVAT.Sprzedaż, "Standard - wg daty operacji"];
                            }


                            if (nag.OpisDok.Trim().ToLower() == "faktura do paragonu")
                            { // OPL 
                                ewidencja.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku = vat.DefinicjePOVAT.WgKodu[TypTytułuObowiązkuVAT.Sprzedaż, "Wystawienia"];
                            }

                            bool zaliczkowa = nag.OpisDok.ToUpper().Contains(" ZALICZKOW");
                            // An advance is detected from either this document's description or
                            // the corrected document's description. In the second case "
                            // zaliczkowa" is appended so that the entry description shows it.
                            if (zaliczkowa == false && nag.KorOpisDok.ToUpper().Contains(" ZALICZKOW"))
                            {
                                zaliczkowa = true;
                                nag.OpisDok += " zaliczkowa";
                            }

                            ewidencja.Opis = "Sprzedaż Hotel " + nag.OpisDok;


                            ewidencja.Features["kasjer"] = nag.kasjer;

                            ewidencja.Features["PunktSprzedazy"] = nag.PunktSprzedazy;
                            // Stored so that GetListaIdImport can skip this source document on a
                            // later non-correcting run.
                            ewidencja.Features["SprFidelioId"] = id;

                            
                            ewidencja.Features["BSFormaPlatnosci"] = nag.SposobZaplaty;
                            ewidencja.Features["BSRozliczonoZaliczke"] = nag.RozliczonoZaliczke;
                            ewidencja.Features["BSZaliczkiRezerwacji"] = nag.WartoscZaliczekWRezerwacji;



                            ewidencja.Features["BSKorektaDoNumer"] = nag.KorNrDokumentu;
                            ewidencja.Features["BSSegment"] = nag.Segment;


                            if (trybTest == false)
                                t.CommitUI();

                        }


                    }


                    // szukam elementy

                    bool skip = true;
                    // skip stays true when every line with a non-zero net amount has rate "NP", or
                    // when there are no lines. Lines NP 100 and 23 with net 0 still give true.
                    foreach (dsKsiegowosc.ElementyRow e in this.dsKsiegowosc.Elementy)
                    {
                        if (e.Netto == 0)
                            continue;
                        if (e.Stawka.ToUpper() != "NP")
                        {
                            skip = false;
                            break;
                        }
                    }

                    // OPL documents and all-NP documents get no VAT lines. They are marked as not
                    // subject to VAT and take the gross sum as their value. The procedure
                    // generator further down is also skipped for them.
                    if (nag.OpisDok == "OPL" || skip == true)
                    {

                        using (ITransaction t = ses.Logout(true))
                        {
                            ewidencja.PodlegaVAT = false;
                            ewidencja.Wartosc = this.dsKsiegowosc.SumaElementowBrutto;
                            t.CommitUI();
                        }


                    }
                    else if (ewidencja != null && this.dsKsiegowosc.Elementy.Count > 0 && (popraw == false))
                    {
                        // Pogrupowany jest po grupach art, trzeba posortować po Grupach Vat znalezionych w Enovie

                        this.dsKsiegowosc.SortujElementy();

                        if (trybTest == false)
                            foreach (dsKsiegowosc.ElementyRow e in this.dsKsiegowosc.Elementy)
                            {

                                // Collects each distinct non-zero GTU number from the lines, to be
                                // linked after the payments.
                                if (e.JpkGtu != 0)
                                {
                                    if (!JpkGtu.Contains(e.JpkGtu))
                                        JpkGtu.Add(e.JpkGtu);
                                }


                                ElemEwidencjiVATSprzedaz sp = null;


                                using (ITransaction t = ses.Logout(true))
                                {

                                    // continue inside the using block leaves without CommitUI, so
                                    // a zero-net line adds nothing.
                                    if (e.Netto == 0)
                                        continue;

                                    sp = new ElemEwidencjiVATSprzedaz(ewidencja);

                                    vat.EleEwidencjiVATT.AddRow(sp);


                                    Trace.WriteLine("KodVAT :" + e.Stawka, "Import Sprzedazy");
                                    // Numeric rates are looked up as active percentage
                                    // definitions: "8" becomes 8/100, which is 8%. NP and ZW map
                                    // to the special definitions, and any other code leaves the
                                    // line's rate unset.
                                    if (e.Stawka == "23" || e.Stawka == "8" || e.Stawka == "5" || e.Stawka=="0")
                                    {
                                        decimal k = decimal.Parse(e.Stawka);

                                        sp.DefinicjaStawki = coreModule.DefStawekVat[StatusStawkiVat.Aktywna, new Percent(k / 100m), false];
                                    }
                                    else if (e.Stawka.ToUpper() == "NP")
                                    {
                                        sp.DefinicjaStawki = coreModule.DefStawekVat.NiePodlega;
                                    }
                                    else if (e.Stawka.ToUpper() == "ZW")
                                    {
                                        sp.DefinicjaStawki = coreModule.DefStawekVat.Zwolniona;

                                    }


                                    sp.Rodzaj = RodzajZakupuVAT.Inny;

                                    sp.Netto = e.Netto;
                                    sp.VAT = e.VAT;
                                    sp.OpisDodatkowy = e.Grupa + " " + e.Opis;


                                    sp.Features["BSTwrId"] = e.TwrId;
                                    sp.Features["BSKonto"] = e.Konto;



                                    t.CommitUI();


                                }

                                // An advance becomes a second line with the same rate. Its net and
                                // VAT are negated for a normal document and kept as given for a
                                // correction, and its account feature is a fixed value.
                                if (e.ZaliczkaNetto != 0)
                                {

                                    using (ITransaction t = ses.Logout(true))
                                    {
                                        ElemEwidencjiVATSprzedaz sp3 = null;


                                        sp3 = new ElemEwidencjiVATSprzedaz(ewidencja);

                                        vat.EleEwidencjiVATT.AddRow(sp3);



                                        sp3.DefinicjaStawki = sp.DefinicjaStawki;
                                        sp3.Rodzaj = sp.Rodzaj;
                                        if (korekta == false)
                                        {
                                            sp3.Netto = -e.ZaliczkaNetto;
                                            sp3.VAT = -e.ZaliczkaVAT;
                                        }
                                        else
                                        {
                                            sp3.Netto = e.ZaliczkaNetto;
                                            sp3.VAT = e.ZaliczkaVAT;
                                        }
                                        sp3.OpisDodatkowy = e.Grupa + " " + e.Opis;


                                        sp3.Features["BSTwrId"] = e.TwrId;
                                        sp3.Features["BSKonto"] = "845";



                                        t.CommitUI();


                                    }

                                }

                            }

                    }


                    // Opracowywanie płatności
                    if (trybTest == false)
                    {
                        using (ITransaction t = ses.Logout(true))
                        {
                            // The first payment already on the entry is deleted before payments
                            // from the source are added.
                            Soneta.Kasa.Platnosc platnosc = (Soneta.Kasa.Platnosc)ewidencja.Platnosci.CreateView().GetFirst();

                            if (platnosc != null)
                            {
                                platnosc.Delete();
                            }


                            KasaModule kasa = KasaModule.GetInstance(ses);

                            foreach (dsKsiegowosc.PlatnosciRow p in this.dsKsiegowosc.Platnosci)
                            {



                                // Only rows with TworzRozrachunek equal to 1 become payments. A
                                // positive amount gives a receivable, and anything else gives a
                                // liability holding the absolute value: -50 gives a liability of
                                // 50.
                                if (p.TworzRozrachunek == 1)
                                {
                                    if (p.Kwota > 0)
                                    {
                                        platnosc = new Naleznosc(ewidencja);
                                    }
                                    else
                                    {
                                        platnosc = new Zobowiazanie(ewidencja);
                                    }
                                    kasa.Platnosci.AddRow(platnosc);

                                    if (p.Sposob.ToUpper() == "SENDIT")
                                    {
                                        // For payment method "SENDIT" the payment's party is
                                        // switched to a contractor found by a fixed code.
                                        platnosc.Podmiot = Soneta.CRM.CRMModule.GetInstance(platnosc.Session).Kontrahenci.WgKodu["SENDIT S.A."];
                                    }

                                    // Every payment uses the transfer method and one fixed cash
                                    // register found by symbol; First() throws if that register is
                                    // missing.
                                    platnosc.SposobZaplaty = platnosc.Module.SposobyZaplaty[SposobZaplaty.Przelew];
                                    platnosc.EwidencjaSP =
                                        kasa.EwidencjeSP.WgSymbolu["08 mBank"].First();
                                    if (p.Kwota > 0)
                                    {
                                        platnosc.Kwota = p.Kwota;
                                    }
                                    else
                                    {
                                        platnosc.Kwota = -p.Kwota;
                                    }

                                    try
                                    {
                                        // The due date is set only when it is not before the
                                        // document date. A value that Date cannot take is ignored
                                        // and the default due date stays.
                                        if (new Date(p.Termin) >= ewidencja.DataDokumentu)
                                        {
                                            platnosc.Termin = p.Termin;
                                        }
                                    }
                                    catch (Exception) { }
                                }

                            }

                            t.CommitUI();
                        }


                        using (ITransaction t = ses.Logout(true))
                        {
                            foreach (dsKsiegowosc.PlatnosciRow p in this.dsKsiegowosc.Platnosci)
                            {


                                // Each non-zero payment becomes an analytic line in dimension "FP"
                                // with the method as its symbol. Paid transfers are relabelled
                                // "zapłacono", except on OPL documents where they keep "przelew".
                                if (p.Kwota != 0)
                                {

                                    KsiegaModule coreKsiega = KsiegaModule.GetInstance(ses);

                                    var elemOpisu = new ElementOpisuEwidencji(ewidencja);
                                    coreKsiega.OpisAnalityczny.AddRow(elemOpisu);
                                    elemOpisu.Kwota = p.Kwota;

                                    elemOpisu.Wymiar = "FP"; // Forma płatności
                                    elemOpisu.Symbol = p.Sposob.ToString();
                                    elemOpisu.Kwota = p.Kwota;

                                    if ((p.Sposob == "przelew") && (nag.OpisDok == "OPL") && (p.Zaplacono == 1))
                                    {

                                    }
                                    else if (p.Zaplacono == 1 && elemOpisu.Symbol == "przelew")
                                        elemOpisu.Symbol = "zapłacono";

                                }

                            }

                            // In correction mode this also rebuilds the analytic lines that
                            // ZnajdzDoPoprawy removed.
                            if (trybTest == false)
                                t.CommitUI();
                        }


                        // użyty do dodania kodów procedury generowania VAT
                        // pominięty dla OPL i dla rachunków ryczałtowych
                        if (nag.OpisDok != "OPL" && skip == false)
                        {
                            var worker = new Soneta.Ksiega.JPK.Procedury.GenerujProceduryVATWorker();
                            worker.Dokument = ewidencja;
                            worker.Generuj();
                        }


                        // Obsługa JPK Kodów w procedurach
                        Trace.WriteLine("JPK Kody Test " + nag.Numer, "PH Import");

                        if (nag.JpkKody.Trim() != "")
                        {
                            // Codes are separated by semicolons; empty parts and "TP" are skipped.
                            // "A;TP;" links only the procedure with code "A".
                            string[] kody = nag.JpkKody.Trim().Split(';');
                            if (kody.Length > 0)
                            {
                                using (ITransaction t = ses.Logout(true))
                                {
                                    foreach (string k in kody)
                                    {
                                        Trace.WriteLine("pr:" + k, "PH Import");

                                        if (String.IsNullOrEmpty(k))
                                            continue;

                                        if (k == "TP")
                                        {
                                            continue;
                                        }

                                        RelProceduraVAT pr = new RelProceduraVAT(ewidencja);
                                        coreModule.RelProceduryVAT.AddRow(pr);
                                        pr.Procedura = coreModule.ProceduryVAT.WgTypu[TypProceduryVAT.Kod, k.Trim()];

                                        Trace.WriteLine("pr:" + pr.Procedura, "PH Import");
                                    }
                                    t.CommitUI();
                                }

                            }

                        }

                        if (JpkGtu.Count > 0)
                        {
                            using (ITransaction t = ses.Logout(true))
                            {

                                // GTU numbers are padded to two digits before the lookup: 1
                                // becomes "01" and 12 stays "12".
                                foreach (int gt in JpkGtu)
                                {
                                    if (gt == 0)
                                        continue;
                                    RelProceduraVAT pr = new RelProceduraVAT(ewidencja);
                                    coreModule.RelProceduryVAT.AddRow(pr);
                                    string kod = gt.ToString().Trim();
                                    if (kod.Length < 2) kod = kod.PadLeft(2, '0').Trim();
                                    pr.Procedura = coreModule.ProceduryVAT.WgTypu[TypProceduryVAT.GTU, kod];
                                }

                                t.CommitUI();

                            }
                        }


                        // Receipt-tied documents get JPK type "FP". Numbers starting "PK/" get
                        // "RO" afterwards, so "RO" wins when both apply.
                        if (paragon == true)
                        {
                            using (ITransaction t = ses.Logout(true))
                            {
                                if (ewidencja != null)
                                {
                                    ewidencja.TypDokumentuJPK = coreModule.ProceduryVAT.WgTypu[TypProceduryVAT.JPK, "FP"];
                                }

                                t.CommitUI();

                            }
                        }

                        if (numer.StartsWith("PK/"))
                        {
                            using (ITransaction t = ses.Logout(true))
                            {
                                if (ewidencja != null)
                                {
                                    ewidencja.TypDokumentuJPK = coreModule.ProceduryVAT.WgTypu[TypProceduryVAT.JPK, "RO"];
                                }

                                t.CommitUI();

                            }
                        }

                    }

                    // A failed save is recorded as an error on this document's row, with message
                    // and stack trace, and the loop goes on to the next header.
                    if (trybTest == false)
                    {
                        try
                        {
                            ses.Save();
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(" Wystąpił błąd :" + e, "Import Sprzedazy");
                            this.DodajBlad(e.Message + "|" + e.StackTrace);
                        }
                    }


                    // Tworze fakturę do paragonu
                    if (nag.OpisDok.ToLower().StartsWith("faktura do paragonu") && ewidencja.ID > 0)
                    {

                        ses = null;
                        // utworzenie storno paragonu
                        Soneta.Ksiega.KopiowanieSprzedazWorker worker = new Soneta.Ksiega.KopiowanieSprzedazWorker();
                        // The copy is made in a new session. The invoice is reloaded there by Guid
                        // and put into a cloned context, which the copy worker receives through
                        // its Params.
                        ses = Cx.Session.Login.CreateSession(false, false);


                        Context cx = Cx.Clone(ses);
                        SprzedazEwidencja paragon2 = (CoreModule.GetInstance(ses).DokEwidencja[ewidencja.Guid] as SprzedazEwidencja);
                        cx.Set(paragon2);
                        worker.Param = new Soneta.Ksiega.KopiowanieSprzedazWorker.Params(cx);

                        SprzedazEwidencja sp2 = null;
                        if (popraw == false)
                        {
                            sp2 = worker.Kopiuj();

                        }
                        else
                        {
                            // When correcting, the earlier reversing copy is found by its marked
                            // number and refilled; without one the copy is skipped. Its analytic
                            // lines are built again from the invoice with their signs reversed.
                            sp2 = ZnajdzDoPoprawy(ses, "[storno]" + paragon2.NumerDokumentu);
                            if (sp2 == null)
                            {
                                ewidencja.Session.Dispose();
                                ses.Dispose();
                                // Both the invoice's session and the new one are disposed before
                                // moving to the next header.
                                continue;
                            }
                        }

                        using (ITransaction t = ses.Logout(true))
                        {
                            if (popraw == false)
                            {
                                // The copy is prefixed "[storno]", takes the invoice's dates and
                                // obligation definition, and has its net, VAT and analytic amounts
                                // negated: net 100 and VAT 23 become -100 and -23.
                                sp2.NumerDokumentu = "[storno]" + sp2.NumerDokumentu;
                                sp2.Opis = "[storno]" + sp2.Opis;
                                sp2.DataEwidencji = ewidencja.DataEwidencji;
                                sp2.DataWplywu = ewidencja.DataWplywu;
                                sp2.DataDokumentu = ewidencja.DataDokumentu;
                                sp2.DataOperacji = ewidencja.DataOperacji;

                                sp2.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku = ewidencja.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku;

                                foreach (var e in sp2.NagEwidencjiVATSprzedaz.Elementy)
                                {
                                    Currency vatElementu = e.VAT;
                                    e.Netto = e.Netto * -1;
                                    e.VAT = -1 * vatElementu;
                                }

                                foreach (var oa in sp2.OpisAnalityczny)
                                {
                                    oa.Kwota = oa.Kwota * -1;
                                }
                            }
                            else
                            {
                                foreach (var oa in paragon2.OpisAnalityczny)
                                {
                                    KsiegaModule coreKsiega = KsiegaModule.GetInstance(ses);

                                    var elemOpisu = new ElementOpisuEwidencji(sp2);
                                    coreKsiega.OpisAnalityczny.AddRow(elemOpisu);
                                    elemOpisu.Kwota = oa.Kwota * -1;

                                    elemOpisu.Wymiar = oa.Wymiar;
                                    elemOpisu.Symbol = oa.Symbol;
                                    elemOpisu.Kwota = oa.Kwota * -1;

                                }

                            }
                            Currency platnoscKwota = Currency.Zero;
                            Soneta.Kasa.Platnosc platnosci;
                            // The copy's first payment is deleted. One liability is then added for
                            // each invoice payment, with the same amount.
                            platnosci = (Soneta.Kasa.Platnosc)sp2.Platnosci.CreateView().GetFirst();

                            if (platnosci != null)
                            {
                                platnoscKwota = platnosci.Kwota;
                                platnosci.Delete();
                            }

                            foreach (var p in ewidencja.Platnosci)
                            {
                                platnosci = new Soneta.Kasa.Zobowiazanie(sp2);

                                KasaModule kasa = KasaModule.GetInstance(ses);
                                kasa.Platnosci.AddRow(platnosci);
                                platnosci.Kwota = p.Kwota;

                            }
                            t.CommitUI();

                        }

                        CoreModule coreEwi = CoreModule.GetInstance(ses);

                        using (ITransaction t = ses.Logout(true))
                        {
                            if (sp2 != null)
                            {
                                // Sets "FP" first. The worker then generates procedures, and the
                                // invoice's own JPK type, when present, overrides "FP" further
                                // down.
                                sp2.TypDokumentuJPK = coreEwi.ProceduryVAT.WgTypu[TypProceduryVAT.JPK, "FP"];
                            }

                            t.CommitUI();

                        }

                        try
                        {
                            // A failure of the generator is only traced, so the copy is still
                            // saved.
                            var worker2 = new Soneta.Ksiega.JPK.Procedury.GenerujProceduryVATWorker();
                            worker2.Dokument = sp2;
                            worker2.Generuj();
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(" ustalanie kodów VAT błąd :" + e, "Import Sprzedazy");

                        }

                        try
                        {
                            // Each procedure link of the invoice is copied to the reversal in its
                            // own transaction, so one failed link does not stop the others.
                            foreach (var proc in paragon2.ProceduryVAT)
                            {
                                try
                                {
                                    using (ITransaction t = ses.Logout(true))
                                    {
                                        RelProceduraVAT pr = new RelProceduraVAT(sp2);
                                        coreEwi.RelProceduryVAT.AddRow(pr);
                                        pr.Procedura = proc.Procedura;
                                        t.CommitUI();

                                    }

                                }
                                catch (Exception e)
                                {
                                    Trace.WriteLine(" Błąd podczas kopiowania procedur: " + proc.Procedura + " błąd " + e, "Import Sprzedazy");
                                }


                            }

                            if (paragon2.TypDokumentuJPK != null)
                            {
                                using (ITransaction t = ses.Logout(true))
                                {
                                    sp2.TypDokumentuJPK = paragon2.TypDokumentuJPK;

                                    t.CommitUI();

                                }

                            }

                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(" Błąd podczas kopiowania procedur 2" + e, "Import Sprzedazy");
                        }


                        try
                        {
                            // Saving the copy is handled like the invoice save: a failure becomes
                            // an error on this document's row.
                            ses.Save();
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(" Wystąpił błąd :" + e, "Import Sprzedazy");
                            this.DodajBlad(e.Message + "|" + e.StackTrace);
                        }
                        // Disposes the session the invoice was built in, since the copy used a
                        // separate one.
                        ewidencja.Session.Dispose();
                    }

                    ses.Dispose();
                    ses = null;
                }
            }


            // The gap report runs after all headers and covers every status row, including skipped
            // and failed documents.
            PrzeanalizujNumeryDok();

            // Emptying the list makes IsVisibleElementyKnt false until the next check.
            elementyKnt.Clear();

            // Notifies views bound to the context session that the status rows and gap report have
            // changed.
            Cx.Session.InvokeChanged();

        }

    }


}
