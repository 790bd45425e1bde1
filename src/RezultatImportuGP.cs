/*
 * Imports external sales, purchase or payment documents for a period into Soneta VAT registers,
 * and matches each document's customer to a CRM contractor. Init fetches the documents and calls
 * SprawdzKontrahentow. That step compares every distinct customer with the contractor it would
 * match, writes nothing, and keeps only customers whose data differ; if none differ it calls
 * TworzDokumenty at once. Otherwise the differences wait in ElementyImportuKnt until
 * ZapiszDecyzjeKnt applies the chosen decisions and then calls TworzDokumenty. TworzDokumenty
 * builds one register document per source document in its own session, logs each in
 * ElementyImportu, and finally looks for gaps in the document numbering.
 */
using baniGPOS;
using Soneta.Business;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Ksiega;
using Soneta.Ksiega.JPK.Procedury;
using Soneta.Types;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Soneta.Core;
using Soneta.Kasa;
using static Soneta.EwidencjaVat.EwidencjaVatModule;

namespace tordeNor
{
    public class RezultatImportuGP
    {
        /// <summary>
        /// Name of the contractor feature holding the external customer id. The id lookup, the
        /// creation paths and ZapiszDecyzjeKnt read or write it, so a contractor carrying the id is
        /// found again on later imports.
        /// </summary>
        public static string F_KNTGPID = "KntGPId";

        public Soneta.Business.Context Cx;
        public FromTo Okres;
        public Soneta.Core.DefinicjaDokumentu DefinicjaEwidencji;
        public CommonDocument.DocType Typ;
        public List<OrgInfo> ImportOrgs;
        /// <summary>
        /// When false, every customer without a tax number is booked to the contractor with code
        /// OSOBA.FIZYCZNA. When true, such customers are looked up or created one by one.
        /// </summary>
        public bool KontrahenciDlaOsFizycznej;

        /// <summary>
        /// Holds one entry per imported document, in processing order. DodajBlad and
        /// DodajOstrzezenie always modify the last entry, so they must follow the matching
        /// DodajDok.
        /// </summary>
        private List<ElementImportu> elementy = new List<ElementImportu>();
        /// <summary>
        /// Customers whose matched contractor differs from the source data. SprawdzKontrahentow
        /// replaces this list object and TworzDokumenty clears it, so a reference taken earlier
        /// through ElementyImportuKnt can go stale.
        /// </summary>
        private List<ElementImportyKnt> elementyKnt = new List<ElementImportyKnt>();
        /// <summary>
        /// When true, TworzDokumenty skips commits, VAT rows, payments and the save, and does not
        /// fall back to the OSOBA.FIZYCZNA contractor.
        /// </summary>
        private bool trybTest = false;
        /// <summary>
        /// Session used by the current step. SprawdzKontrahentow points it at the context session,
        /// while TworzDokumenty replaces it with a fresh session per document and clears it after
        /// disposing.
        /// </summary>
        private Session ses;

        /// <summary>
        /// Only stores the arguments; nothing is loaded until Init runs.
        /// </summary>
        public RezultatImportuGP(Soneta.Business.Context cx, FromTo okres, Soneta.Core.DefinicjaDokumentu def, CommonDocument.DocType typ, List<OrgInfo> importOrgs, bool KntDlaFiz)
        {
            Cx = cx; Okres = okres; DefinicjaEwidencji = def; Typ = typ; ImportOrgs = importOrgs; KontrahenciDlaOsFizycznej = KntDlaFiz;
        }

        /// <summary>
        /// Filled by Init from the period, type and organisations. SprawdzKontrahentow and
        /// TworzDokumenty both iterate it, so Init must run first.
        /// </summary>
        public List<CommonDocument> Dokumenty { get; set; }
        public List<StockInfo> Stocks { get; set; }
        /// <summary>
        /// Returns the live list, so entries added later by DodajDok show up through it.
        /// </summary>
        public List<ElementImportu> ElementyImportu
        {
            get
            {
                return elementy;
            }
        }

        public List<ElementImportyKnt> ElementyImportuKnt
        {
            get
            {
                return elementyKnt;
            }
        }
        /// <summary>
        /// True while customer differences are waiting for a decision. It turns false after
        /// TworzDokumenty clears the list.
        /// </summary>
        public bool IsVisibleElementyKnt
        {
            get
            {
                return ElementyImportuKnt.Count > 0;
            }
        }

        private string getSeriaNumer(string Numer)
        {
            string s = Numer;
            string[] sa = Numer.Split('/');
            if (Char.IsDigit(Numer[0])) //pierwsza w wzorcu jest cyfra
            {
                s = "*";
                for (int i = 1; i < sa.Length; i++)
                {
                    s += "/" + sa[i];
                }
            }
            else //pierwsza w wzorcu jest napisom
            {
                s = sa[0] + "/*";
                for (int i = 2; i < sa.Length; i++)
                {
                    s += "/" + sa[i];
                }
            }

            return s;
        }

        /// <summary>
        /// Extracts the counter segment chosen by the same rule as getSeriaNumer, e.g. 12 from both
        /// 12/2024/A and FV/12/2024. In the letter-first case, a missing or non-numeric second
        /// segment yields 0. The digit-first parse has no catch, so a first segment such as 12a
        /// raises FormatException to the caller.
        /// </summary>
        private int getNumer(string Numer)
        {
            int i = 0;
            string[] sa = Numer.Split('/');

            if (Char.IsDigit(Numer[0])) //pierwsza w wzorcu jest cyfra
            {
                i = int.Parse(sa[0]);
            }
            else
            {
                try
                {
                    i = int.Parse(sa[1]);
                }
                catch { }
            }
            return i;
        }

        /// <summary>
        /// One series pattern with the counters missing from it, as a comma-terminated list such as
        /// 4,5,.
        /// </summary>
        public class BrakujaceNumery
        {
            public string Seria { get; set; }
            public string Numery { get; set; }
        }

        public List<BrakujaceNumery> BrakiNumeracji { get; set; }

        /// <summary>
        /// Rebuilds BrakiNumeracji from ElementyImportu. Numbers are grouped by series pattern,
        /// each group's counters are sorted, and the values between neighbouring counters are
        /// reported. Duplicates give a difference of zero and add nothing, and series without gaps
        /// are not listed. Documents skipped before DodajDok never reach ElementyImportu, so their
        /// numbers count as missing.
        /// </summary>
        public void PrzeanalizujNumeryDok()
        {
            BrakiNumeracji = new List<BrakujaceNumery>();
            Dictionary<string, List<int>> slownik = new Dictionary<string, List<int>>();
            foreach (ElementImportu ei in ElementyImportu)
            {
                //sprawdzanie braków w numeracji
                string s = getSeriaNumer(ei.NumerDokumentu);
                int i = getNumer(ei.NumerDokumentu);

                if (!slownik.ContainsKey(s))
                {
                    slownik.Add(s, new List<int>());
                }
                slownik[s].Add(i);
            }

            foreach (string ser in slownik.Keys)
            {
                string brak = "";
                int poprzedni = 0;
                slownik[ser].Sort();
                foreach (int nr in slownik[ser])
                {
                    // A parsed number of 0 (unparseable part) sorts first and starts no gap.
                    if (poprzedni != 0)
                    {
                        // Gaps are detected between neighbours of the sorted list. Example: 3
                        // then 6 yields "4,5,".
                        if (nr - poprzedni != 1)
                        {
                            for (int i = poprzedni + 1; i < nr; i++)
                            {
                                brak += i.ToString() + ",";
                            }
                        }
                    }
                    poprzedni = nr;
                }
                if (brak != "")
                {
                    BrakiNumeracji.Add(new BrakujaceNumery() { Seria = ser, Numery = brak });
                }
            }
        }
        /// <summary>
        /// Appends the log entry for one document with status Informacja. A later error or warning
        /// for the same document overwrites this status.
        /// </summary>
        public void DodajDok(string numer, bool korekta)
        {
            ElementImportu ei = new ElementImportu();
            ei.NumerDokumentu = numer;
            ei.Korekta = korekta;
            ei.Status = ElementImportu.StatusImport.Informacja;
            elementy.Add(ei);

        }

        /// <summary>
        /// Marks the most recent entry as an error with the given message, replacing any earlier
        /// message. With no entries, Last throws InvalidOperationException.
        /// </summary>
        public void DodajBlad(string komunikat)
        {
            ElementImportu ei = ElementyImportu.Last();
            ei.Status = ElementImportu.StatusImport.Błąd;
            ei.Komunikat = komunikat;
        }

        /// <summary>
        /// Same as DodajBlad but with a warning status; a later DodajBlad on the same entry
        /// replaces it.
        /// </summary>
        public void DodajOstrzezenie(string komunikat)
        {
            ElementImportu ei = ElementyImportu.Last();
            ei.Status = ElementImportu.StatusImport.Ostrzeżenie;
            ei.Komunikat = komunikat;
        }

        public string BladOgolny { get; set; }

        /// <summary>
        /// Must be called before the other steps. It initialises the external API with the context,
        /// loads Dokumenty for the period bounds, type and organisations, and runs the customer
        /// check, which may already create the documents.
        /// </summary>
        public void Init()
        {
            CfgGPTordeNorender.InitApi(Cx);

            Dokumenty = CommonDocument.GetDocuments(Typ, (DateTime)Okres.From, (DateTime)Okres.To, ImportOrgs);

            SprawdzKontrahentow();

        }

        /// <summary>
        /// Checks each distinct non-empty customer id once, in document order, against the
        /// contractor ZnajdzKontrahenta would pick. The lookup runs with tylkoSzukaj true, so no
        /// feature is written and no contractor is created; only the comparison data in the new
        /// entry is filled.
        /// </summary>
        public void SprawdzKontrahentow()
        {
            elementyKnt = new List<ElementImportyKnt>();
            ses = Cx.Session;
            List<string> listaIdKnt = new List<string>();

            foreach (CommonDocument doc in Dokumenty)
            {
                string knt = "";
                if (doc.Customer != null)
                    knt = doc.Customer.Id;

                if (!string.IsNullOrEmpty(knt) && !listaIdKnt.Contains(knt))
                {
                    ElementImportyKnt ka = new ElementImportyKnt();
                    // Every entry starts as Pozostaw, which ZapiszDecyzjeKnt skips. DecyzjaRO is
                    // true only for purchase imports.
                    ka.Decyzja = ElementImportyKnt.DecyzjaStany.Pozostaw;
                    ka.DecyzjaRO = Typ == CommonDocument.DocType.ZAKUP;

                    // Because gotowka is true, a customer without a tax number while
                    // KontrahenciDlaOsFizycznej is off returns the OSOBA.FIZYCZNA contractor at
                    // once, and the entry's comparison fields are not filled.
                    Soneta.CRM.Kontrahent kont = ZnajdzKontrahenta(doc.Customer, true, ses, ref ka, true, KontrahenciDlaOsFizycznej);
                    // Only entries with at least one difference flag (NIP, name or address) wait
                    // for a decision.
                    if (ka.FlagaZmian != 0)
                    {
                        elementyKnt.Add(ka);
                    }

                    listaIdKnt.Add(knt);
                }
            }

            //Gdy brak niezgodności kontrahentów, to odrazu generuj dokumenty
            if (!IsVisibleElementyKnt)
            {
                TworzDokumenty();
            }
        }

        /// <summary>
        /// Finds the CRM contractor for an external customer, trying in order: the tax number (EU
        /// VAT index, NIP index, then a scan ignoring hyphens), the stored customer id feature, the
        /// codes built from the name, and finally name plus address. Unless tylkoSzukaj is set, a
        /// contractor found by tax number, code or name gets the customer id feature, and a missing
        /// one is created; each write uses its own committed transaction on ses. For an existing
        /// match and a non-null el, el receives the source data and bit flags for the fields that
        /// differ.
        /// </summary>
        public static Soneta.CRM.Kontrahent ZnajdzKontrahenta(Customer contact, bool gotowka, Session ses, ref ElementImportyKnt el, bool tylkoSzukaj, bool KontrahenciDlaOsobyFizycznej)
        {
            string knt = "";
            string nip = "";
            string nazwa = "";
            string kop = "";
            string mi = "";
            if (contact != null)
            {
                knt = contact.Id;
                nip = contact.taxIdNo;
                nazwa = contact.name;
                kop = contact.address.zipCode;
                mi = contact.address.city;
            }

            // A tax number written as BRAK, in any letter case and with surrounding spaces, counts
            // as no tax number.
            if (nip.ToUpper().Trim() == "BRAK")
                nip = "";

            var kontModu = Soneta.CRM.CRMModule.GetInstance(ses);

            // Short-circuit for cash customers without a tax number: they all share the
            // OSOBA.FIZYCZNA contractor, and el is not filled.
            if (gotowka && nip == "" && !KontrahenciDlaOsobyFizycznej)
            {
                return kontModu.Kontrahenci.WgKodu["OSOBA.FIZYCZNA"];
            }



            Soneta.CRM.Kontrahent ret = null;

            if (ret == null)
            {
                // Blocked contractors are excluded from both index lookups.
                RowCondition rc = new Soneta.Business.FieldCondition.Equal("Blokada", false);
                
                //wg nip
                if (nip != "")
                {
                    ret = (Soneta.CRM.Kontrahent)kontModu.Kontrahenci.WgEuVAT[nip][rc].CreateView().GetFirst();
                    if (ret == null)
                    {
                        ret = (Soneta.CRM.Kontrahent)kontModu.Kontrahenci.WgNIP[nip][rc].CreateView().GetFirst();
                    }

                    if (ret == null)
                    {
                        // Fallback scan over all contractors comparing hyphen-free values, so
                        // 123-456-78-90 in the source matches 1234567890 stored as NIP or EU VAT.
                        // A contractor whose NIP or EuVAT access throws is passed over, and the
                        // first unblocked match wins.
                        foreach (Soneta.CRM.Kontrahent kont in kontModu.Kontrahenci) 
                        {
                            string szzn = nip.Replace("-", "");
                            try
                            {
                                if (!kont.Blokada && (szzn == kont.NIP.Replace("-", "").Trim() || szzn == kont.EuVAT.Replace("-", "").Trim()))
                                {
                                    ret = kont;
                                    break;
                                }
                            }
                            catch 
                            { 
                            }
                        }
                    }

                    if(ret != null && !tylkoSzukaj)
                    {
                        // Records the customer id on the match so the id lookup finds it next
                        // time. The change is committed into ses and persisted with that session's
                        // save.
                        using (ITransaction tran = ses.Logout(true))
                        {
                            ret.Features[F_KNTGPID] =knt;
                            
                            tran.CommitUI();
                        }

                    }
                }
            }

            //szukanie wg kodu tekstowego jako fidealio_numerzFidelio

            string skod = nazwa.Substring(0, Math.Min(nazwa.Length, 20));
            // Builds two candidate codes: skod is the first 20 characters of the name, and ckod is
            // the first 12 characters, then an underscore, then the first 6 characters of the
            // customer id. Example: name Restauracja Pod Lipami with id A1B2C3D4 gives Restauracja
            // Pod Lipa and Restauracja _A1B2C3.
            string ckod = nazwa.Substring(0, Math.Min(skod.Length, 12))+"_"+knt.Substring(0, Math.Min(knt.Length, 6));



            //wg IDGP
            if (ret == null && nip == "")
            {
                // The stored-id lookup runs only for customers without a tax number. It filters
                // unblocked contractors by the feature value and loads at most one row; any error
                // while counting leaves ret null.
                RowCondition rc = new Soneta.Business.FieldCondition.Equal("Blokada", false);

                View kv = kontModu.Kontrahenci.WgKodu[rc].CreateView();
                kv.Condition &= new Soneta.Business.FieldCondition.Equal("Features."+F_KNTGPID,knt);
                kv.LoadingRowsCount = 1;
                try
                {
                    if (kv.Count > 0)
                        ret = (Soneta.CRM.Kontrahent)kv.First();
                }
                catch { }
            }


            //wg kodu
            if (ret == null)
            {
                // Code lookups do not filter blocked contractors, so a blocked hit is discarded
                // below and both codes get the customer id appended. For example, Restauracja
                // _A1B2C3 becomes Restauracja _A1B2C3A1B2C3D4, and that longer ckod is what el
                // carries if a later step matches.
                ret = kontModu.Kontrahenci.WgKodu[skod];
                if (ret == null)
                {
                    ret = kontModu.Kontrahenci.WgKodu[ckod];
                }

                if (ret != null)
                {
                    if (ret.Blokada)
                    {
                        ret = null;
                        skod = skod + contact.Id;
                        ckod = ckod + contact.Id;
                    }
                    else
                    {
                        if (!tylkoSzukaj)
                        {
                            using (ITransaction tran = ses.Logout(true))
                            {
                                ret.Features[F_KNTGPID] = knt;
                                tran.CommitUI();
                            }
                        }
                    }
                }
            }

            //wg nazwy (tylko dla podmiotów bez NIP i klientów gotówkowych)
            if (ret == null && string.IsNullOrEmpty(nip))
            {
                // Only contractors with this exact name, an empty NIP, and the same postal code
                // and city qualify. When a contact is given, its address must exist and its street
                // must match too. The loop has no break, so the last qualifying contractor wins.
                foreach (Soneta.CRM.Kontrahent kont in kontModu.Kontrahenci.WgNazwy[nazwa])
                {
                    if (kont.NIP == ""
                            && kont.Adres.KodPocztowyS == kop
                            && kont.Adres.Miejscowosc == mi
                            && (contact == null || (contact != null && contact.address != null && contact.address.street == kont.Adres.Ulica)))
                    {
                        ret = kont;
                    }
                }

                if (!tylkoSzukaj && ret != null)
                {
                    using (ITransaction tran = ses.Logout(true))
                    {
                        ret.Features[F_KNTGPID] = knt;
                        tran.CommitUI();
                    }
                }
            }

            bool dodany = false;
            if (ret == null && !tylkoSzukaj)
            {
                // Creation path, reached only when every lookup failed and writing is allowed. A
                // tax number longer than 13 characters is not stored, and a failing postal code or
                // city assignment is ignored so the contractor is still added.
                using (ITransaction tran = ses.Logout(true))
                {
                    ret = new Soneta.CRM.Kontrahent();
                    kontModu.Kontrahenci.AddRow(ret);
                    if (nip.Length <= 13)
                    {
                        ret.NIP = nip;
                    }
                    ret.Nazwa = nazwa;
                    try
                    {
                        ret.Adres.KodPocztowyS = kop;
                    }
                    catch { }
                    try
                    {
                        ret.Adres.Miejscowosc = mi;
                    }
                    catch { }

                    if(contact != null && contact.address != null)
                    {
                        if (contact.address.street != null) ret.Adres.Ulica = contact.address.street;
                        if (contact.address.buildNr != null) ret.Adres.NrDomu = contact.address.buildNr;
                        if (!string.IsNullOrEmpty(contact.address.flatNr)) ret.Adres.NrLokalu = contact.address.flatNr;
                    }

                    // ustaw id knt gp
                    ret.Features[F_KNTGPID] = knt;

                    // Without a tax number, the new contractor is marked as a natural person.
                    if (nip == "")
                    {
                        ret.StatusPodmiotu = Soneta.Core.StatusPodmiotu.OsobaFizyczna;
                    }
                    tran.CommitUI();

                    // dodany keeps a freshly created contractor out of the comparison below, since
                    // it already holds the source data.
                    dodany = true;
                }
            }

            // Fills el only for a pre-existing match. UlicaNumer joins street, house number and
            // flat as "street nr/flat", which ZapiszDecyzjeKnt later splits with ParseUlicaNumer.
            if (!dodany && ret != null && el != null)
            {
                el.KntEnova = ret;
                el.IdGP = contact.Id;
                el.NazwaFidelio = nazwa;
                el.NipFidelio = nip;
                el.KodFidelio = ckod;
                el.KodPocztowyFidelio = kop;
                el.MiejscowoscFidelio = mi;
                el.UlicaNumer = contact.address.street + " "+contact.address.buildNr+"/"+contact.address.flatNr;

                string szzn = nip.Replace("-", "");
                // Bit 4096 marks a NIP difference. The hyphen-free source value must equal the
                // stored NIP or EU VAT, so an empty source number against a contractor that has a
                // NIP is flagged.
                if (szzn != ret.NIP.Replace("-", "").Trim() && szzn != ret.EuVAT.Replace("-", "").Trim())
                {
                    el.FlagaZmian |= 4096;
                    el.Różnice += "|NIP";
                }

                // Bit 256 marks a name difference, ignoring letter case and outer spaces.
                if (nazwa.Trim().ToUpper() != ret.Nazwa.Trim().ToUpper())
                {
                    el.FlagaZmian |= 256;
                    el.Różnice += "|Nazwa";
                }

                try
                {
                    // Bit 16 marks an address difference in two cases: postal code or city differ,
                    // or the source street does not contain the stored street and the source house
                    // number does not contain the stored one. If any part is null, the exception
                    // skips this check and the flag stays clear.
                    if (!(kop.Trim() == ret.Adres.KodPocztowyS
                        && mi.ToUpper().Trim() == ret.Adres.Miejscowosc.ToUpper())
                        || (!contact.address.street.ToUpper().Contains(ret.Adres.Ulica.ToUpper())
                        && !contact.address.buildNr.ToUpper().Contains(ret.Adres.NrDomu.ToUpper())))
                    {
                        el.FlagaZmian |= 16;
                        el.Różnice += "|Adres";
                    }
                }
                catch (Exception e)
                {
                    // niepoprawny adres gp, pomijamy
                }

            }

            return ret;
        }
        
        /// <summary>
        /// Applies the decisions on pending customer differences, then creates the documents. The
        /// list is copied with ToList before the loop. Each non-Pozostaw entry is handled in its
        /// own new session, committed and saved before the next one, so a later failure does not
        /// undo contractors already saved.
        /// </summary>
        public void ZapiszDecyzjeKnt()
        {
            foreach (ElementImportyKnt elk in ElementyImportuKnt.Where(elk => elk.Decyzja != ElementImportyKnt.DecyzjaStany.Pozostaw).ToList())
            {
                Soneta.CRM.Kontrahent kont = null;

                using (Session s = Cx.Session.Login.CreateSession(false, false))
                {
                    var kontModu = Soneta.CRM.CRMModule.GetInstance(s);

                    using (ITransaction tran = s.Logout(true))
                    {
                        if (elk.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta)
                        {
                            kont = new Soneta.CRM.Kontrahent();
                            kontModu.Kontrahenci.AddRow(kont);

                            //generowanie nowego kodu
                            while (kontModu.Kontrahenci.WgKodu[elk.KodFidelio] != null)
                            {
                                int li = elk.KodFidelio.Length;
                                if (li > 16)
                                {
                                    elk.KodFidelio = elk.KodFidelio.Substring(0, 16);
                                }
                                elk.KodFidelio += DateTime.Now.Ticks.ToString().Substring(13, 2);
                            }

                            kont.Kod = elk.KodFidelio;

                            // The source tax number goes to EU VAT when it has at most 13
                            // characters, or fewer than 18 when a country code is set; otherwise
                            // the new contractor gets none.
                            if (elk.NipFidelio.Length <= 13 || (elk.KodKrajuFidelio != "" && elk.NipFidelio.Length < 18))
                            {
                                kont.EuVAT = elk.NipFidelio;
                            }
                            kont.Nazwa = elk.NazwaFidelio;
                            try
                            {
                                kont.Adres.KodKraju = elk.KodKrajuFidelio;
                            }
                            catch { }
                            try
                            {
                                kont.Adres.KodPocztowyS = elk.KodPocztowyFidelio;
                            }
                            catch { }
                            try
                            {
                                kont.Adres.Miejscowosc = elk.MiejscowoscFidelio;
                            }
                            catch { }
                            kont.Adres.ParseUlicaNumer(elk.UlicaNumer);
                            // The customer id moves to the new contractor: it is set here and
                            // cleared on the originally matched contractor, so the id lookup then
                            // finds only the new one.
                            kont.Features[F_KNTGPID] = elk.IdGP;

                            //usuń powiązanie z oryginalnym kontrahentem
                            kontModu.Kontrahenci[elk.KntEnova.ID].Features[F_KNTGPID] = "";


                        }
                        else if (elk.Decyzja == ElementImportyKnt.DecyzjaStany.ZmienDane)
                        {
                            // ZmienDane overwrites only the fields whose bit is set in FlagaZmian:
                            // 4096 for NIP, 256 for name, 16 for the whole address.
                            kont = kontModu.Kontrahenci[elk.KntEnova.ID];
                            int fl = elk.FlagaZmian & 4096;
                            if (fl != 0)
                                kont.NIP = elk.NipFidelio;

                            fl = elk.FlagaZmian & 256;
                            if (fl != 0)
                                kont.Nazwa = elk.NazwaFidelio;

                            fl = elk.FlagaZmian & 16;
                            if (fl != 0)
                            {
                                try
                                {
                                    kont.Adres.KodKraju = elk.KodKrajuFidelio;
                                }
                                catch { }
                                try
                                {
                                    kont.Adres.KodPocztowyS = elk.KodPocztowyFidelio;
                                }
                                catch { }
                                try
                                {
                                    kont.Adres.Miejscowosc = elk.MiejscowoscFidelio;
                                }
                                catch { }
                                kont.Adres.ParseUlicaNumer(elk.UlicaNumer);
                            }
                        }





                        tran.CommitUI();
                    }
                    // Saving per entry persists the change before TworzDokumenty opens its own
                    // sessions, which read the new or changed contractor.
                    s.Save();
                }
                if (elk.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta && kont != null)
                {
                    // TworzDokumenty uses NowyKntId to pick the new contractor for this customer's
                    // documents.
                    elk.NowyKntId = kont.ID;
                }
            }

            TworzDokumenty();
        }

        /// <summary>
        /// Case-insensitive test for a payment method name starting with PRZELEW or BARTER; sposob
        /// must not be null.
        /// </summary>
        public static bool IsPrzelew(string sposob)
        {
            return ((sposob.ToUpper().StartsWith("PRZELEW")) || (sposob.ToUpper().StartsWith("BARTER")));
        }

        /// <summary>
        /// Creates one register document per source document. Each runs in its own session created
        /// from the context login and disposed at the end, so a failure only affects that document.
        /// Per document, the steps are: header with contractor and dates, VAT rows, payments with
        /// their analytic description, VAT procedures for sales, GTU codes, then the save.
        /// Afterwards it analyses numbering gaps, clears the customer differences and notifies the
        /// context session.
        /// </summary>
        public void TworzDokumenty()
        {
            // Source ids already processed in this run; id 0 is never treated as a duplicate.
            List<int> importDokIdy = new List<int>();

            foreach (CommonDocument doc in Dokumenty)
            {
                ses = Cx.Session.Login.CreateSession(false, false);

                var vatModu = Soneta.EwidencjaVat.EwidencjaVatModule.GetInstance(ses);
                var coreModu = Soneta.Core.CoreModule.GetInstance(ses);
                var kontModu = Soneta.CRM.CRMModule.GetInstance(ses);

                int koid = doc.id;

                string docnr = doc.DocumentNumber.fullNumber;
                string fornr = doc.ForeginNumber;
                // Purchase documents whose foreign number starts with O followed by a space are
                // skipped without a log entry.
                if(doc.ForeginNumber.StartsWith("O ") && Typ== CommonDocument.DocType.ZAKUP)
                {
                    ses.Dispose();
                }
                else
                {

                    Trace.WriteLine($"Import Dokument  {docnr}[{koid}][{fornr}]", "Import GoPOS");

                    if (importDokIdy.Contains(koid) && koid != 0)
                    {
                        Trace.WriteLine("Dokument juz istnieje w liście importowanych. idę dalej!  ", "Import GoPOS");
                        ses.Dispose();
                        continue;
                    }
                    importDokIdy.Add(koid);

                    string knt = "";
                    if (doc.Customer != null)
                    {
                        knt = doc.Customer.Id;
                    }

                    int korekta = 0;

                    // The log entry is added before any error can be reported, so DodajBlad below
                    // targets this document. The entry is always recorded as not a correction.
                    DodajDok(docnr, korekta != 0);

                    //data operacji 
                    DateTime dataWyst = doc.Dates.dateIssue;
                    DateTime dataSprz = doc.Dates.dateSale;

                    // An issue date earlier than the sale date is raised to the sale date.
                    // Example: issued on the 3rd and sold on the 5th gives the 5th as receipt and
                    // register date, while the document and operation dates keep the sale date.
                    if (dataWyst < dataSprz)
                    {
                        dataWyst = dataSprz;
                    }

                    DokEwidencji de = null;
                    Kontrahent kont = null;
                    bool gotowka = false;
                    ElementImportyKnt elk = null;

                    //pobierz kontrahenta z listy kontrachentów
                    try
                    {
                        // Prefers a contractor created by ZapiszDecyzjeKnt for this customer id.
                        // First throws when there is none; the empty catch then leaves kont and
                        // elk null.
                        elk = ElementyImportuKnt.Where(ek => ek.IdGP == knt && ek.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta && ek.NowyKntId != 0).First();
                        if (elk != null)
                        {
                            kont = Soneta.CRM.CRMModule.GetInstance(ses).Kontrahenci[elk.NowyKntId];
                        }
                    }
                    catch
                    { }


                    if (kont == null)
                    {
                        // !gotowka passes true, so customers without a tax number take the cash
                        // short-circuit when KontrahenciDlaOsFizycznej is off. With tylkoSzukaj
                        // false, the lookup may store the customer id or create a contractor in
                        // this document's session.
                        kont = ZnajdzKontrahenta(doc.Customer, !gotowka, ses, ref elk, false, KontrahenciDlaOsFizycznej);
                    }

                    // If no contractor was resolved, falls back to the OSOBA.FIZYCZNA contractor,
                    // except in test mode.
                    if (kont == null)
                    {
                        Trace.WriteLine("Kontrahent jest pusty lub transakcja gotówkowa " + docnr + "  knt id:" + knt, "Import Sprzedazy");
                        if (!trybTest)
                        {
                            kont = Soneta.CRM.CRMModule.GetInstance(ses).Kontrahenci.WgKodu["OSOBA.FIZYCZNA"];
                        }
                    }
                    Trace.WriteLine($"ustalono kotrahenta {kont} dla dokumentu :{docnr}", "Import Sprzedazy");


                    //tworzenie dokumentu
                    using (ITransaction tran = ses.Logout(true))
                    {

                        // The register document class follows the definition type: sales,
                        // purchase, or revenue-and-expense book. Any other type leaves de null.
                        if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Sprzedaz)
                        {
                            de = new SprzedazEwidencja();
                        }
                        else if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Zakup)
                        {
                            de = new ZakupEwidencja();
                        }
                        else if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.KsiegaPrzychodowRozchodow)
                        {
                            de = new PKEwidencja();
                        }

                        coreModu.DokEwidencja.AddRow(de);

                        de.Definicja = DefinicjaEwidencji;
                        // Purchases use the supplier's own number, cut to 40 characters;
                        // everything else uses the source document number.
                        if (doc.ForeginNumber != "" && Typ == CommonDocument.DocType.ZAKUP)
                        {
                            if (doc.ForeginNumber.Length > 40)
                            {
                                de.NumerDokumentu = doc.ForeginNumber.Substring(0, 40);
                            }
                            else
                            {
                                de.NumerDokumentu = doc.ForeginNumber;
                            }

                        }
                        else
                        {
                            de.NumerDokumentu = docnr;
                        }

                        // A blocked contractor ends this document. The error is logged, the
                        // session is disposed, and continue leaves the using block, so the
                        // transaction is disposed without commit and nothing for this document is
                        // kept.
                        if(kont != null && kont.Blokada)
                        {
                            DodajBlad("Zablokowany kontrahent "+ kont.Kod);
                            ses.Dispose();
                            continue;
                        }
                        de.Podmiot = kont;
                        de.DataWplywu = dataWyst;
                        de.DataEwidencji = dataWyst;
                        de.DataDokumentu = dataSprz;
                        de.DataOperacji = dataSprz;

                        de.Opis = doc.DocumentNumber.fullNumber + " " + fornr;

                        // Only the revenue-and-expense book stores a single net value on the
                        // header; VAT registers get per-rate rows below.
                        if(DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.KsiegaPrzychodowRozchodow)
                        {
                            de.Wartosc = doc.Netto.amount;
                        }

                        // Source identifiers are stored as features so the document can be traced
                        // back: the source id, the organisation, and either the stock movement
                        // data or the terminal's name and unique id.
                        de.Features["SprFidelioId"] = koid;
                        de.Features["GPOrgName"] = doc.Org.name;
                        de.Features["GPOrgId"] = doc.Org.id;

                        if (doc.stockId != 0)
                        {
                            de.Features["GPStockFromId"] = doc.stockFromId;
                            de.Features["GPStockId"] = doc.stockId;
                            de.Features["GPStockName"] = doc.stockName;
                            de.Features["GPStockFromName"] = doc.stockFromName;
                            // The stock route is appended to the description. Example: MM/5 with
                            // an empty foreign number, source Kuchnia and target Bar becomes "MM/5
                            // Kuchnia ->  Bar".
                            if (doc.stockFromName != "")
                            {
                                de.Opis += doc.stockFromName + " -> ";
                            }
                            try
                            {
                                de.Opis += " " + doc.stockName;
                            }
                            catch
                            { }
                        }
                        else if (doc.Terminal != null)
                        {
                            de.Features["GPStockName"] = doc.Terminal.name;
                            de.Features["GPStockFromName"] = doc.Terminal.uniqueId;
                        }

                        if (!trybTest) tran.CommitUI();
                    }

                     
                    //VAT-y
                    List<InvoiceTax> vat = doc.Taxex;
                    // VAT rows are added only for sales or purchase registers, and only when the
                    // source has tax lines. Each line gets its own transaction.
                    if (de != null &&(DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Sprzedaz || DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Zakup) && vat.Count != 0)
                    {
                        if (!trybTest)
                        {
                            foreach (InvoiceTax pozvat in vat)
                            {

                                ElemEwidencjiVAT ev = null;

                                using (ITransaction tran = ses.Logout(true))
                                {
                                    // Lines with zero net are skipped; continue leaves the
                                    // transaction uncommitted before any row is added.
                                    if (pozvat.priceNetto.amount == 0M)
                                    {
                                        continue;
                                    }

                                    if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Sprzedaz)
                                    {
                                        ev = new ElemEwidencjiVATSprzedaz(de as SprzedazEwidencja);
                                    }
                                    else if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Zakup)
                                    {
                                        ev = new ElemEwidencjiVATZakup(de as ZakupEwidencja);
                                    }

                                    vatModu.EleEwidencjiVATT.AddRow(ev);

                                    Trace.WriteLine("KodVAT :" + pozvat.tax.amount, "Import Sprzedazy");

                                    // The tax value is read as a percentage: 23 becomes Percent
                                    // 0.23 and selects the rate definition in force. A value of 0
                                    // maps to the exempt definition rather than a zero rate.
                                    decimal vl = pozvat.tax.amount;
                                    if (vl != 0M)
                                    {
                                        ev.DefinicjaStawki = coreModu.DefStawekVat[Soneta.Core.StatusStawkiVat.Obowiazuje, new Percent(vl / 100M), false];
                                    }
                                    else
                                    {
                                        ev.DefinicjaStawki = coreModu.DefStawekVat.Zwolniona;
                                    }

                                    ev.Rodzaj = RodzajZakupuVAT.Krajowy;

                                    ev.Netto = pozvat.Netto;
                                    // VAT is derived as gross minus net, e.g. 123.00 - 100.00 =
                                    // 23.00. Exempt purchase rows also get no deduction.
                                    ev.VAT = pozvat.Brutto - pozvat.Netto;
                                    if (ev.DefinicjaStawki == coreModu.DefStawekVat.Zwolniona && DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Zakup)
                                        ev.Odliczenia = OdliczeniaVAT.Brak;

                                    tran.CommitUI();
                                  
                                }
                            }
                        }
                    }

                    if (!trybTest)
                    {
                        using (ITransaction tran = ses.Logout(true))
                        {

                            // For non-payment imports, the first payment on the new document is
                            // deleted so that only payments built from the source remain. For
                            // payment imports it is kept and its due date is taken from the
                            // source.
                            Platnosc pl = (Platnosc)de.Platnosci.CreateView().GetFirst();

                            if (pl != null && Typ != CommonDocument.DocType.PAYMENT)
                            {
                                //usuń płatności, aby były takie jak w GP
                                pl.Delete();
                            }
                            else if (Typ == CommonDocument.DocType.PAYMENT && pl != null)
                            {
                                pl.Termin = doc.Dates.datePay;
                            }

                            if (doc.Payments != null)
                            {
                                foreach (InvoicePayment pl1 in doc.Payments)
                                {

                                    // Every source payment adds an analytic description row in
                                    // dimension FP, with the payment type as symbol and the paid
                                    // amount, whether or not a payment record follows.
                                    ElementOpisuEwidencji elo = new ElementOpisuEwidencji(de);
                                    var ksiegaModu = Soneta.Ksiega.KsiegaModule.GetInstance(ses);
                                    ksiegaModu.OpisAnalityczny.AddRow(elo);
                                    elo.Kwota = pl1.pricePaid.amount;
                                    elo.Wymiar = "FP";
                                    elo.Symbol = pl1.paymentType;
                                    elo.Kwota = pl1.pricePaid.amount;

                                    // A payment record is built only in VAT registers: for
                                    // transfers on sales, and for every payment on purchases. A
                                    // positive amount becomes a receivable on sales or a liability
                                    // on purchases; a negative or zero amount becomes the opposite
                                    // kind. The absolute amount is always stored.
                                    if ((pl1.IsTransfer || DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Zakup) && (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Sprzedaz || DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Zakup))
                                    {

                                        if (pl1.pricePaid.amount > 0M)
                                        {
                                            if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Sprzedaz)
                                            {
                                                pl = new Naleznosc(de as SprzedazEwidencja);
                                            }
                                            else if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Zakup)
                                            {
                                                pl = new Zobowiazanie(de as ZakupEwidencja);
                                            }
                                        }
                                        else
                                        {
                                            if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Sprzedaz)
                                            {
                                                pl = new Zobowiazanie(de as SprzedazEwidencja);
                                            }
                                            else if (DefinicjaEwidencji.Typ == Soneta.Core.DokEwidencjiDef.Zakup)
                                            {
                                                pl = new Naleznosc(de as ZakupEwidencja);
                                            }
                                        }



                                        var kasa = Soneta.Kasa.KasaModule.GetInstance(de.Session);
                                        kasa.Platnosci.AddRow(pl);
                                        // The method is transfer when the source flags a transfer,
                                        // otherwise cash.
                                        pl.SposobZaplaty = Soneta.Kasa.KasaModule.GetInstance(pl).SposobyZaplaty[pl1.IsTransfer ? SposobZaplaty.Przelew : SposobZaplaty.Gotówka];

                                        if (pl1.pricePaid.amount > 0M)
                                        {
                                            pl.Kwota = (pl1.pricePaid.amount);
                                        }
                                        else
                                        {
                                            pl.Kwota = (-pl1.pricePaid.amount);
                                        }

                                        try
                                        {
                                            // The due date is taken only when it is not before the
                                            // document date. An exception while converting the
                                            // date leaves the default due date.
                                            if (new Date(pl1.paymentDate) >= de.DataDokumentu)
                                            {
                                                pl.Termin = pl1.paymentDate;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            //błąd w dacie wartość bdt
                                        }
                                    }
                                }
                            }

                            if (!trybTest)
                            {
                                tran.CommitUI();
                            }
                        }
                    }

                    // Sales documents get their VAT procedures generated by the worker before the
                    // GTU codes are attached.
                    if (de.Typ == Soneta.Core.DokEwidencjiDef.Sprzedaz)
                    {
                        GenerujProceduryVATWorker pr = new GenerujProceduryVATWorker();
                        pr.Dokument = de as Soneta.EwidencjaVat.VATEwidencja;
                        pr.Generuj();
                    }

                    //gtu
                    List<string> gtu = doc.Gtu;
                    if (gtu != null && gtu.Count > 0)
                    {
                        Trace.WriteLine("Dodaje GTU " + doc.DocumentNumber.fullNumber, "GoPos");

                        using (ITransaction tran = ses.Logout(true))
                        {
                            foreach (string gt in gtu)
                            {
                                try
                                {
                                    if (string.IsNullOrEmpty(gt))
                                        continue;

                                    Soneta.Core.RelProceduraVAT pg = new Soneta.Core.RelProceduraVAT(de);
                                    coreModu.RelProceduryVAT.AddRow(pg);
                                    // Codes are stored without the GTU_ prefix, so GTU_06 becomes
                                    // 06, and looked up among GTU procedures. A failing code is
                                    // traced and the remaining codes are still added.
                                    string kod = gt.ToString().Trim().Replace("GTU_", "");
                                    pg.Procedura = coreModu.ProceduryVAT.WgTypu[Soneta.Core.TypProceduryVAT.GTU, kod];

                                    Trace.WriteLine($" GTU {kod} {pg.Procedura}", "GoPos");
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine($"Błąd gtu {ex}", "GoPos");
                                }

                            }
                            tran.CommitUI();
                        }
                    }

                    if (!trybTest)
                    {
                        try
                        {
                            // This save persists the document together with any contractor changes
                            // made by the lookup in this session. A failure is logged on this
                            // document's entry with its message and stack trace.
                            ses.Save();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(" Wystąpił błąd :" + ex, "Import Sprzedazy");
                            DodajBlad(ex.Message + "|" + ex.StackTrace);
                        }
                    }
                    ses.Dispose();
                    // Cleared so no later step uses a disposed session.
                    ses = null;
                }
            }
            // After all documents, numbering gaps are computed from the log, the differences list
            // is emptied so IsVisibleElementyKnt turns false, and the context session is told that
            // data changed.
            PrzeanalizujNumeryDok();
            elementyKnt.Clear();
            Cx.Session.InvokeChanged();
        }

    }
}
