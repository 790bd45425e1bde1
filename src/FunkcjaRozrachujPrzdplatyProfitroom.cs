/*
 * Pairs open general-ledger entries on one account and settles them against each other, returning
 * every settlement it records. Three actions choose the account: 215 (or a passed-in account), 210
 * - Profitroom, or 640 (or a passed-in account). Each action then views that account's entries
 * whose settlement date is still Date.MaxValue. The first two actions run AnalizujZapisy, which
 * indexes every entry of the account by the ids in its BS features into two shared maps. They then
 * call RozliczBS for each open entry, and RozliczBS looks up counterparts in those maps. The RMK
 * action matches entries through a linked cost document instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Ksiega;
using Soneta.Core;
using Soneta.Ksiega.Analiza;
using Soneta.Types;
using Soneta.Kasa;
using Soneta.Ksiega.ZapisyKsiegowe;
using Soneta.Handel;
using Soneta.Waluty;
using Soneta.Business.UI;

[assembly: Worker(typeof(tordeNor.FunkcjaRozrachujPrzdplatyProfitroom), typeof(ZapisKsiegowy))]

namespace tordeNor
{
    class FunkcjaRozrachujPrzdplatyProfitroom
    {
        [Soneta.Business.ContextAttribute()]
        public Context Cx { get; set; }

        /// <summary>
        /// Maps a BS id to the IDs of the Wn-side entries that carry it; BSIdZapisyMa does the same
        /// for the Ma side. AnalizujZapisy rebuilds both maps and must run before RozliczBS, or no
        /// candidates are found.
        /// </summary>
        Dictionary<int, List<int>> BSIdZapisyWn = new Dictionary<int, List<int>>();
        Dictionary<int, List<int>> BSIdZapisyMa = new Dictionary<int, List<int>>();


        [Soneta.Business.ActionAttribute("Rozrachuj Przedpłaty BS", Target = ActionTarget.ToolbarWithText, Mode = ActionMode.ReadOnlySession | ActionMode.Progress)]
        public ListaRozliczen UruchomImport()
        {
            ListaRozliczen result = new ListaRozliczen();
            KsiegaModule ksiega = KsiegaModule.GetInstance(Cx);
            // The default account is 215 in the context's period. An RParams in the context with a
            // non-null Konto overrides it.
            KontoBase konto = ksiega.Konta.WgOkres[(OkresObrachunkowy)Cx[typeof(OkresObrachunkowy)],"215"];

            if (Cx.Contains(typeof(RParams)))
            {
                RParams g = (RParams)Cx[typeof(RParams)];
                if (g.Konto != null) { konto = g.Konto; }
            }

            View v = ksiega.ZapisyKsiegowe.WgKonto[konto].CreateView();
            v.Condition &= new FieldCondition.Equal("DataRozliczenia", Date.MaxValue);
            // The count is taken before the loop, so progress is 100*cz/max in whole percent; for
            // example, entry 3 of 12 reports 25.
            int max = v.Count;
            if (max > 0)
            {
                int cz = 1;
                System.Diagnostics.Trace.Write("Analiza zapisów konta : " + konto, "Progress");
                AnalizujZapisy(konto);
                
                foreach (ZapisKsiegowy el in v)
                {
                        System.Diagnostics.Trace.Write("Sprawdzam zapis : " + el.Numer, "Progress");
                        System.Diagnostics.Trace.Write((100 * cz / max), "Progress");

                        RozliczBS(el, ref result);  
                        cz++;
                }
            }

                

            return result;
        }


        /// <summary>
        /// Splits a pipe-separated list and turns any part that is not an integer into 0, so
        /// "12|x|7" gives [12,0,7] and an empty string gives [0]. Callers skip the zeros.
        /// </summary>
        static public int[] GetIds(string ids)
        {
            string[] strIds = ids.Split('|');
            int[] intIds = new int[strIds.Length];
            int j = 0;
            foreach (string s in strIds)
            {
                try { intIds[j] = int.Parse(s); }
                catch { intIds[j] = 0; }
                j++;
            }
            return intIds;
        }


        public void AnalizujZapisy(KontoBase konto)
        {
            // Both maps are replaced, so only the account passed in last is indexed. Entries on
            // each side are read whatever their settlement date.
            BSIdZapisyWn = new Dictionary<int, List<int>>();
            BSIdZapisyMa = new Dictionary<int, List<int>>();
            SubTable wniesienia = konto.Module.ZapisyKsiegowe.WgKonto[konto][new FieldCondition.Equal("Strona", StronaKsiegowania.Wn)];
            SubTable zwrot = konto.Module.ZapisyKsiegowe.WgKonto[konto][new FieldCondition.Equal("Strona", StronaKsiegowania.Ma)];

            int nr = 0, mx = wniesienia.Count;
            foreach (ZapisKsiegowy zapis in wniesienia)
            {
                System.Diagnostics.Trace.Write("Analiza zapisów konta dla zapisu Wn: " + zapis, "Progress");
                System.Diagnostics.Trace.Write((100 * nr / mx), "Progress");
                nr++;

                // Wn entries are keyed by the BSIdsAlg feature, with one exception. For register
                // type 1201 documents numbered PK/ or FK/ that have a DokOrginal, the BSIds of
                // that original document are used instead.
                int[] ids = GetIds((string)zapis.Features["BSIdsAlg"]);
                if ((int)zapis.Dekret.Ewidencja.Definicja.Typ == 1201) {
                    Soneta.Core.DokEwidencji dok = zapis.Dekret.Ewidencja;

                    if ( dok.NumerDokumentu.StartsWith("PK/") || dok.NumerDokumentu.StartsWith("FK/") ) {
                        if (dok.Features["DokOrginal"] != null)
                        {
                            ids = GetIds((string)((DokEwidencji)dok.Features["DokOrginal"]).Features["BSIds"]);
                        }
                    } 
                }


                foreach (int i in ids)
                {
                    if (i != 0)
                    {
                        // An id found on several entries collects all their IDs in order, which
                        // gives RozliczBS several candidates. Zeros from unparsed parts are
                        // dropped.
                        if (!BSIdZapisyWn.ContainsKey(i)) { BSIdZapisyWn.Add(i, new List<int>()); }
                        BSIdZapisyWn[i].Add(zapis.ID);
                    }
                }
            }

            nr = 0; mx = zwrot.Count;
            foreach (ZapisKsiegowy zapis in zwrot)
            {
                System.Diagnostics.Trace.Write("Analiza zapisów konta dla zapisu Ma: " + zapis, "Progress");
                System.Diagnostics.Trace.Write((100 * nr / mx), "Progress");
                nr++;
                
                // Ma entries are keyed by the BSIds feature only.
                int[] ids = GetIds((string)zapis.Features["BSIds"]);
                foreach (int i in ids)
                {
                    if (i != 0)
                    {
                        if (!BSIdZapisyMa.ContainsKey(i)) { BSIdZapisyMa.Add(i, new List<int>()); }
                        BSIdZapisyMa[i].Add(zapis.ID);
                    }
                }
            }
        }



        /// <summary>
        /// Acts only on an entry still at Date.MaxValue whose register type is 1201 and whose
        /// number does not start with PK or FK.
        /// </summary>
        public void RozliczBS(ZapisKsiegowy zapis, ref ListaRozliczen lista)
        {
            if (zapis.DataRozliczenia == Date.MaxValue)
            {
                if ((int)zapis.Dekret.Ewidencja.Typ == 1201)
                {
                    if (zapis.NumerDokumentu.StartsWith("PK") || zapis.NumerDokumentu.StartsWith("FK"))
                    {
                        return;
                    }

                    // Opens a separate session for each entry and re-reads the entry in it. Each
                    // settlement is therefore saved or discarded on its own, apart from the
                    // caller's session.
                    using (Session session = zapis.Session.Login.CreateSession(false, false))
                    {
                        KsiegaModule m = KsiegaModule.GetInstance(session);
                        ZapisKsiegowy zapisWSesji = m.ZapisyKsiegowe[zapis.ID];
                        int[] bsIds = GetIds((string)zapisWSesji.Features["BSIds"]);
                        // Only the first id in BSIds is used. An empty or non-numeric first part
                        // gives 0, and the entry is left alone.
                        int bsId = bsIds[0];
                        if (bsId == 0) return;
                        bool rozliczylem = false;

                        List<int> kandydaci = null;

                        // A Ma entry looks only among Wn entries with the same id. A Wn entry
                        // prefers Ma entries and falls back to other Wn entries, removing its own
                        // ID so it cannot pair with itself. That removal changes the list held in
                        // the shared map.
                        if (zapisWSesji.Strona == StronaKsiegowania.Ma && BSIdZapisyWn.ContainsKey(bsId))
                        {
                            kandydaci = BSIdZapisyWn[bsId];
                        }
                        else if (zapisWSesji.Strona == StronaKsiegowania.Wn)
                        {
                            if (BSIdZapisyMa.ContainsKey(bsId))
                            {
                                kandydaci = BSIdZapisyMa[bsId];
                            }

                            if (kandydaci == null && BSIdZapisyWn.ContainsKey(bsId))
                            {
                                kandydaci = BSIdZapisyWn[bsId];
                                kandydaci.Remove(zapisWSesji.ID);
                            }
                        }


                        if (kandydaci != null)
                        {
                            foreach (int idKandydata in kandydaci)
                            {
                                if (rozliczylem) { break; }

                                ZapisKsiegowy zapisPrzeciwny = m.ZapisyKsiegowe[idKandydata];

                                // A candidate qualifies when it is on the other side, or on the
                                // same side with an amount of the opposite sign (for example, Wn
                                // 100 against Wn -100).
                                if (zapisPrzeciwny.Strona != zapisWSesji.Strona ||
                                    ( zapisPrzeciwny.Strona == zapisWSesji.Strona && !(System.Math.Sign(zapisWSesji.KwotaZapisu.Value)
                                    == System.Math.Sign(zapisPrzeciwny.KwotaZapisu.Value)) )
                                    )
                                {
                                    try
                                    {
                                        // Logout(true) opens an editing transaction, and the
                                        // settlement is committed and added to the result. The
                                        // first success ends the search; a failure is only traced,
                                        // and the next candidate is tried.
                                        using (ITransaction t = session.Logout(true))
                                        {
                                            RozliczenieKsiegowe rozl = new RozliczenieKsiegowe(zapisWSesji, zapisPrzeciwny);
                                            m.RozliczeniaKS.AddRow(rozl);
                                            t.CommitUI();
                                            lista.Dodaj(rozl);
                                        }
                                        rozliczylem = true;
                                        System.Diagnostics.Trace.WriteLine("rozliczane :" + zapisWSesji.ToString() + " z " + zapisPrzeciwny.ToString(), "Rozrachuj215");
                                        break;
                                    }
                                    catch (System.Exception exp)
                                    {
                                        System.Diagnostics.Trace.WriteLine("błąd podczas rozliczania faktura:" + zapis.ToString() + " zapłata :" + zapisPrzeciwny.ToString() + ". Komunikat :" + exp.Message, "Import PrzedpłatyPrzelewy");
                                    }
                                }
                            }
                        }

                        // The session is saved only when a settlement was made; otherwise its
                        // changes are dropped.
                        if (rozliczylem)
                        {
                            session.Save();
                        }
                        else
                        {
                            session.Dispose();
                        }
                    }
                }
            }
        }

        [Soneta.Business.ActionAttribute("Rozrachuj ProfitRoom z BS", Target = ActionTarget.Menu)]
        public ListaRozliczen UruchomImportPR()
        {
            KsiegaModule ksiega = KsiegaModule.GetInstance(Cx);
            // Follows the same flow as UruchomImport, but the account is fixed to 210 -
            // Profitroom. There is no progress output and no RParams override.
            KontoBase pr_konto = ksiega.Konta.WgOkres[(OkresObrachunkowy)Cx[typeof(OkresObrachunkowy)], "210 - Profitroom"];

            View v = ksiega.ZapisyKsiegowe.WgKonto[pr_konto].CreateView();
            v.Condition &= new FieldCondition.Equal("DataRozliczenia", Date.MaxValue);

            ListaRozliczen result = new ListaRozliczen();

            if (v.Count > 0)
            {
                AnalizujZapisy(pr_konto);

                foreach (ZapisKsiegowy zapis in v)
                {
                    RozliczBS(zapis, ref result);
                }
            }

            return result;
        }


        [Soneta.Business.ActionAttribute("Rozrachuj RMK", Target = ActionTarget.ToolbarWithText, Mode = ActionMode.SingleSession | ActionMode.Progress)]
        public ListaRozliczen RozrachujRMK()
        {
            ListaRozliczen result = new ListaRozliczen();
            KsiegaModule ksiega = KsiegaModule.GetInstance(Cx);
            // The default account is 640 in the context's period, and RParams.Konto overrides it
            // as above.
            KontoBase konto = ksiega.Konta.WgOkres[(OkresObrachunkowy)Cx[typeof(OkresObrachunkowy)], "640"];

            if (Cx.Contains(typeof(RParams)))
            {
                RParams g = (RParams)Cx[typeof(RParams)];
                if (g.Konto != null) { konto = g.Konto; }
            }

            View v = ksiega.ZapisyKsiegowe.WgKonto[konto].CreateView();
            v.Condition &= new FieldCondition.Equal("DataRozliczenia", Date.MaxValue);
            int max = v.Count;
            if ( max > 0)
            {
                List<ZapisKsiegowy> zapisyFakturKosztowych = new List<ZapisKsiegowy>();
                List<ZapisKsiegowy> zapisyKosztowRmk = new List<ZapisKsiegowy>();
                int cz = 1;
                System.Diagnostics.Trace.Write("Analiza zapisów konta : " + konto, "Progress");
                AnalizujZapisy(konto);

                foreach (ZapisKsiegowy el in v)
                {
                    System.Diagnostics.Trace.Write("Sprawdzam zapis : " + el.Numer, "Progress");
                    System.Diagnostics.Trace.Write((100 * cz / max), "Progress");
                    // Open entries are split by register definition type: 1202 goes to one list,
                    // 1802 to the other, and any other type is ignored.
                    if ((int)el.DefinicjaEwidencji.Typ == 1202)
                    {
                        zapisyFakturKosztowych.Add(el);
                    }
                    else if ((int)el.DefinicjaEwidencji.Typ == 1802)
                    {
                        zapisyKosztowRmk.Add(el);
                    }
                    cz++;
                }

                foreach (ZapisKsiegowy kosztRmkZapis in zapisyKosztowRmk)
                {
                    // An entry from the 1802 list is paired with the first 1202-list entry whose
                    // decree belongs to the DokumentKoszt document of its KosztRMKAlg cost.
                    // Entries lacking that feature or document are skipped.
                    if (kosztRmkZapis.Features["KosztRMKAlg"] != null)
                    {
                        Soneta.RMK.KosztRMK koszt = (Soneta.RMK.KosztRMK)kosztRmkZapis.Features["KosztRMKAlg"];
                        DokEwidencji ewidencja = (DokEwidencji)koszt.Features["DokumentKoszt"];
                        if (ewidencja != null)
                        {
                            foreach (ZapisKsiegowy fakturaKosztowaZapis in zapisyFakturKosztowych)
                            {
                                if (fakturaKosztowaZapis.Dekret.Ewidencja.ID == ewidencja.ID)
                                {
                                    // Each settlement is committed in its own transaction on the
                                    // context session. The inner loop then stops, so one cost
                                    // entry settles at most once per run.
                                    using (ITransaction t = Cx.Session.Logout(true))
                                    {
                                        RozliczenieKsiegowe rozl = new RozliczenieKsiegowe(fakturaKosztowaZapis, kosztRmkZapis);
                                        ksiega.RozliczeniaKS.AddRow(rozl);
                                        t.CommitUI();
                                        result.Dodaj(rozl);
                                    }
                                    break;
                                }
                            }

                        }

                    }


                }

            }
            return result;
        }

    }
}
