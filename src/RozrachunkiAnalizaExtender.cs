/*
 * Reconciles a contractor's unsettled ledger entries against their unsettled settlement documents
 * as of a chosen date, and provides actions on the result. The extender first gathers contractors:
 * either the one given, or every contractor linked to a matching settlement account with a nonzero
 * balance. For each contractor it then adds one analysis row per unsettled entry and per unsettled
 * settlement. A settlement that shares a payment, counter-payment or entry with an existing row is
 * merged into that row. Each row finds its linked payment or entry, computes the open amount with
 * DoRozliczenia, and then sets Roznica through UstalZgodnosc, which needs both amounts filled in
 * first. The row list is shared state that every analysis run replaces; the selection-driven
 * actions then link rows whose differences cancel out, or remove settlements against selected
 * register documents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Kasa;
using Soneta.Types;
using Soneta.Ksiega;
using Soneta.CRM;
using Soneta.Ksiega.Report;
using Soneta.Core;
using Soneta.Kasa.Report;
using Soneta.Business.UI;

namespace tordeNor
{
    /// <summary>
    /// One analysis row: a ledger entry, a settlement document or both, the amounts compared
    /// between them and the resulting difference.
    /// </summary>
    public class RozraRozliczeniaPR
    {
        /// <summary>
        /// Returns the amount of p still open on NaDzien, which is its starting amount minus each
        /// settlement dated on or before NaDzien. For example, a payment of 1000 with a settlement
        /// of 300 before the date and one of 200 after it gives 1000 - 300 = 700.
        /// </summary>
        public static decimal DoRozliczenia(Date NaDzien, IRozliczalny p)
        {
            // Payments start from KwotaKsiegi; any other settleable item starts from Kwota.
            decimal retval = 0.00m;
            if (p is Platnosc)
                retval = (p as Platnosc).KwotaKsiegi.Value;
            else
                retval = p.Kwota.Value;

            decimal temp = 0.00m;

            // Only one amount is counted per settlement. It is the PLN payment amount when the
            // document is in another currency, the document amount when the document is in PLN,
            // and otherwise the counter-payment's KwotaKsiegi. A settlement that matches none of
            // these cases adds nothing.
            foreach (RozliczenieSP rs in p.Rozliczenia)
            {
                // nie uwzledniane sa rozliczenia dalej w czasie
                if (rs.Data <= NaDzien) {
                    // przypadek kiedy jest platnosc w EUR a rozliczenie jest w PLN
                    if (rs.KwotaDokumentu.Symbol != "PLN" && rs.KwotaZaplaty.Symbol == "PLN")
                        temp += rs.KwotaZaplaty.Value;
                    else if (rs.KwotaDokumentu.Symbol == "PLN")
                        temp += rs.KwotaDokumentu.Value;
                    else if (rs.Zaplata != null && rs.Zaplata is Platnosc)
                    {
                        temp += (rs.Zaplata as Platnosc).KwotaKsiegi.Value;
                    }
                }
            }
            // The result goes negative when the counted settlements exceed the starting amount.
            return retval - temp;
        }
        /// <summary>
        /// The extender sets zapis for rows built from an unsettled entry, rozrachunek for rows
        /// built from a settlement, and obustronny once both sides are found.
        /// </summary>
        public enum KierunekAnalizy { zapis, rozrachunek, obustronny };
        public Soneta.Ksiega.ZapisKsiegowy Zapis { get; set; }
        /// <summary>
        /// Remaining unsettled amount of Zapis, supplied by the caller and used by UstalZgodnosc.
        /// </summary>
        public decimal ZapisPozostaje { get; set; }
        public Soneta.Kasa.RozrachunekIdx Rozrachunek { get; set; }
        public Soneta.Kasa.Platnosc Platnosc { get; set; }
        public Soneta.Kasa.Zaplata Zaplata { get; set; }
        /// <summary>
        /// Open amount of the payment or counter-payment, as computed by DoRozliczenia.
        /// </summary>
        public Decimal RozDoRozliczenia { get; set; }
        public KierunekAnalizy Kierunek { get; set; }
        /// <summary>
        /// Set by UstalZgodnosc. Zero means the two sides agree; the extender's filter and its
        /// linking action both depend on this value.
        /// </summary>
        public decimal Roznica { get; set; }
        /// <summary>
        /// The payment's date takes precedence over the counter-payment's; the result is Date.Empty
        /// when neither is set.
        /// </summary>
        public Date DataDokumentu
        {
            get
            {
                if (Platnosc != null)
                    return Platnosc.DataDokumentu;
                else if (Zaplata != null)
                    return Zaplata.DataDokumentu;
                return Date.Empty;
            }
        }
        /// <summary>
        /// Falls back to DataDokumentu when neither side has a register document.
        /// </summary>
        public Date DataEwidencjiDokumentu
        {
            get
            {
                if (Platnosc != null && Platnosc.Dokument != null && Platnosc.Dokument.Ewidencja != null)
                    return Platnosc.Dokument.Ewidencja.DataEwidencji;
                else if (Zaplata != null && Zaplata.Ewidencja != null)
                    return Zaplata.Ewidencja.DataEwidencji;
                return DataDokumentu;
            }
        }
        public Date DataRozliczenia
        {
            get
            {
                if (Platnosc != null)
                    return Platnosc.DataRozliczenia;
                else if (Zaplata != null)
                    return Zaplata.DataRozliczenia;
                return Date.Empty;
            }
        }
        /// <summary>
        /// Looks for the contractor on the payment, then the counter-payment, then the dictionary
        /// element linked to the entry's account; returns null when none of these is a Kontrahent.
        /// </summary>
        public Soneta.CRM.Kontrahent Kontrahent
        {
            get
            {
                if (Platnosc != null && Platnosc.Podmiot is Soneta.CRM.Kontrahent)
                    return Platnosc.Podmiot as Soneta.CRM.Kontrahent;
                else if (Zaplata != null && Zaplata.Podmiot is Soneta.CRM.Kontrahent)
                    return Zaplata.Podmiot as Soneta.CRM.Kontrahent;
                else if (Zapis != null && (Zapis.Konto.PowiazanieKontaSlownikowe?.Element is Soneta.CRM.Kontrahent))
                    return (Zapis.Konto.PowiazanieKontaSlownikowe.Element as Soneta.CRM.Kontrahent);
                return null;
            }
        }
        /// <summary>
        /// The counter-payment's number is not consulted: only the payment's number, then the
        /// entry's; otherwise an empty string.
        /// </summary>
        public string NumerDokumentu
        {
            get
            {
                if (Platnosc != null)
                    return Platnosc.NumerDokumentu;
                else if (Zapis != null)
                    return Zapis.NumerDokumentu;
                return "";
            }
        }
        /// <summary>
        /// Derives Roznica from RozDoRozliczenia and ZapisPozostaje according to which sides are
        /// present. When no branch matches, Roznica keeps its previous value, which is 0 on a new
        /// row.
        /// </summary>
        public void UstalZgodnosc()
        {
            if (Platnosc != null)
            {
                // mamy platnosc i zapis
                if (Zapis != null)
                {
                    // A receivable against a credit entry subtracts the remaining entry amount, so
                    // 500 open and 500 remaining gives 0. A liability against a debit entry, or
                    // any liability marked Zwrot, adds it, so 500 open and -500 remaining also
                    // gives 0.
                    if (Platnosc.Typ == TypRozrachunku.Należność && Zapis.Strona == StronaKsiegowania.Kredyt)
                    {
                        // normalny dokument
                        Roznica = RozDoRozliczenia - ZapisPozostaje;
                    }
                    else if (Platnosc.Typ == TypRozrachunku.Zobowiązanie && (Zapis.Strona == StronaKsiegowania.Debet || Platnosc.Zwrot))
                    {
                        // normalny korygujacy RKZ
                        Roznica = RozDoRozliczenia + ZapisPozostaje;
                    }

                }
                else
                {
                    // Without an entry, the whole open amount becomes the difference, for both
                    // liabilities and receivables.
                    if (Platnosc.Typ == TypRozrachunku.Zobowiązanie)
                    {
                        Roznica = RozDoRozliczenia;
                    }
                    else if (Platnosc.Typ == TypRozrachunku.Należność)
                    {
                        Roznica = RozDoRozliczenia;
                    }
                }
            }
            else if (Zaplata != null)
            {
            }
            else
            {
                // A row with only an entry reports the entry's remaining amount as its difference.
                Roznica = ZapisPozostaje;
            }
        }
        /// <summary>
        /// Requires Zapis to be set. Resolves the payment or counter-payment behind Zapis and
        /// computes its open amount as of naDzien.
        /// </summary>
        public void ZnajdzRozrachunek(Date naDzien)
        {
            ZapisKsiegowy zapisZrodlowy = Zapis;
            // Only issue-journal entries are followed back through their source entries; any other
            // entry is used as its own source.
            if (Zapis.TypDziennika == TypDziennika.Wystawienia)
            {
                // Follows the chain while its source is another ledger entry.
                while (zapisZrodlowy.TypDziennika == TypDziennika.Wystawienia && zapisZrodlowy.ElementKsiegowalny is ZapisKsiegowy)
                {
                    zapisZrodlowy = (ZapisKsiegowy)zapisZrodlowy.ElementKsiegowalny;
                    if ((bool)zapisZrodlowy.Features["Rozliczony"])
                    {
                    }
                }
            }
            // When the final source is neither a Platnosc nor a Zaplata, both stay null and
            // RozDoRozliczenia keeps its value.
            if (zapisZrodlowy.ElementKsiegowalny is Platnosc)
            {
                Platnosc = zapisZrodlowy.ElementKsiegowalny as Platnosc;
                this.RozDoRozliczenia = DoRozliczenia(naDzien, Platnosc);
            }
            if (zapisZrodlowy.ElementKsiegowalny is Zaplata)
            {
                Zaplata = zapisZrodlowy.ElementKsiegowalny as Zaplata;
                this.RozDoRozliczenia = DoRozliczenia(naDzien, Zaplata);
            }
        }
        /// <summary>
        /// Requires Rozrachunek to be set. Takes the document behind the settlement and uses its
        /// first ledger entry as Zapis; when the document has no entries, Zapis stays as it was.
        /// </summary>
        public void ZnajdzZapis()
        {
            if (Rozrachunek.Dokument is Platnosc)
            {
                Platnosc = Rozrachunek.Dokument as Platnosc;
                if (Platnosc != null)
                {
                    foreach (ZapisKsiegowy zapis in Platnosc.ZapisyKsiegowe)
                    {
                        Zapis = zapis;
                        break;
                    }
                }
            }
            else if (Rozrachunek.Dokument is Zaplata)
            {
                Zaplata = Rozrachunek.Dokument as Zaplata;
                if (Zaplata != null)
                {
                    foreach (ZapisKsiegowy zapis in Zaplata.ZapisyKsiegowe)
                    {
                        Zapis = zapis;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Removes settlements of the row's payment, or of its counter-payment when there is no
        /// payment. A settlement is removed when its other side is a posted register document with
        /// the fixed definition symbol and number prefixes, last changed on or after a fixed
        /// cutoff. Each match is handled in four separately committed transactions, in this order:
        /// unpost the document, delete the settlement, delete the counter side if it is a Platnosc,
        /// then post the document again.
        /// </summary>
        public void UzgodnijDoZapisow()
        {
            if (Platnosc != null)
            {

                //Platnosc jest rozliczona
                foreach (RozliczenieSP polacznia in new List<RozliczenieSP>(Platnosc.Rozliczenia))
                {
                    // The loop runs over a copy of Rozliczenia, so settlements can be deleted
                    // inside it without altering the collection being enumerated.
                    if (polacznia.Zaplata.Dokument is DokEwidencji)
                    {
                        DokEwidencji dok = (DokEwidencji)polacznia.Zaplata.Dokument;
                        if (polacznia.Zaplata.Dokument.Definicja.Symbol == "PKE" && dok.Stan == StanEwidencji.Zaksięgowany && dok.LastChangeInfo.Time >= new DateTime(2019, 9, 1) && (dok.NumerDokumentu.StartsWith("ROZ") || dok.NumerDokumentu.StartsWith("PROZ")))
                        {
                            decimal temp = polacznia.KwotaDokumentu.Value;
                            IRozliczalny doUsuniecia;
                            // The document goes to the buffer before anything is deleted, and
                            // returns to posted only after both deletions are done.
                            using (ITransaction tr = polacznia.Session.Logout(true))
                            {
                                dok.Stan = StanEwidencji.Bufor;
                                tr.CommitUI();
                            }
                            // The counter side is captured before the settlement row is deleted,
                            // so it can still be removed in the next transaction.
                            doUsuniecia = polacznia.Zaplata;
                            using (ITransaction tr = polacznia.Session.Logout(true))
                            {
                                polacznia.Delete();
                                tr.CommitUI();
                            }
                            using (ITransaction tr = polacznia.Session.Logout(true))
                            {
                                if (doUsuniecia is Platnosc)
                                {
                                    (doUsuniecia as Platnosc).Delete();
                                }
                                tr.CommitUI();
                            }
                            using (ITransaction tr = polacznia.Session.Logout(true))
                            {
                                dok.Stan = StanEwidencji.Zaksięgowany;
                                tr.CommitUI();
                            }
                        }
                    }
                }
            }
            else if (Zaplata != null)
            {
                // This is the same pass for a row that has only a counter-payment, again iterating
                // a copy.
                foreach (RozliczenieSP polacznia in new List<RozliczenieSP>(Zaplata.Rozliczenia))
                {
                    // On this side, the register document is read through the settlement's
                    // Dokument.Ewidencja; settlements without one are skipped.
                    if (polacznia.Dokument.Ewidencja != null)
                    {
                        DokEwidencji dok = polacznia.Dokument.Ewidencja;
                        if (dok.Definicja.Symbol == "PKE" && dok.Stan == StanEwidencji.Zaksięgowany && dok.LastChangeInfo.Time >= new DateTime(2019, 9, 1) && (dok.NumerDokumentu.StartsWith("ROZ") || dok.NumerDokumentu.StartsWith("PROZ")))
                        {
                            decimal temp = polacznia.KwotaDokumentu.Value;
                            IRozliczalny doUsuniecia;
                            using (ITransaction tr = polacznia.Session.Logout(true))
                            {
                                dok.Stan = StanEwidencji.Bufor;
                                tr.CommitUI();
                            }
                            // Here the settlement's Dokument is the item deleted after the
                            // settlement itself, in the same order as the payment branch.
                            doUsuniecia = polacznia.Dokument;
                            using (ITransaction tr = polacznia.Session.Logout(true))
                            {
                                polacznia.Delete();
                                tr.CommitUI();
                            }
                            using (ITransaction tr = polacznia.Session.Logout(true))
                            {
                                if (doUsuniecia is Platnosc)
                                {
                                    (doUsuniecia as Platnosc).Delete();
                                }
                                tr.CommitUI();
                            }
                            using (ITransaction tr = polacznia.Session.Logout(true))
                            {
                                dok.Stan = StanEwidencji.Zaksięgowany;
                                tr.CommitUI();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A nonzero value is the group id written by PolaczRozrachunki; ListaRozrachunkow hides
        /// such rows when only mismatches are shown.
        /// </summary>
        public int RozPolacz
        {
            get
            {
                // For settlement-only rows the feature is read from the payment; one with no
                // payment reads as not linked.
                if (Kierunek == KierunekAnalizy.rozrachunek && Platnosc != null)
                    return (int)Platnosc.Features["RozPolacz"];
                else if (Zapis != null)
                    return (int)Zapis.Features["RozPolacz"];
                return 0;

            }
        }
    }

    /// <summary>
    /// Holds the analysis parameters, the row list and the actions behind the analysis view.
    /// </summary>
    public class RozrachunkiAnalizaExtender
    {
        [Context]
        public Context Context { get; set; }
        /// <summary>
        /// When set, the analysis covers only this contractor; otherwise Konto selects the accounts
        /// by symbol prefix.
        /// </summary>
        public Soneta.CRM.Kontrahent Kontrahent { get; set; }
        public string Konto { get; set; }
        bool tylkoNiezgodne = false;
        /// <summary>
        /// The setter calls InvokeChanged so that the view reads ListaRozrachunkow again with the
        /// new filter.
        /// </summary>
        public bool TylkoNiezgodne
        {
            get
            {
                return tylkoNiezgodne;
            }
            set
            {
                tylkoNiezgodne = value;
                Context.Session.InvokeChanged();
            }
        }
        Date naDzien;
        /// <summary>
        /// Changing the date neither reruns the analysis nor notifies the session;
        /// AnalizujRorzrachunki has to be called again.
        /// </summary>
        public Date NaDzien
        {
            get
            {
                return naDzien;
            }
            set
            {
                naDzien = value;
            }
        }

        public RozrachunkiAnaliza[] SelectedRozAnaliza { get; set; }
        /// <summary>
        /// Defaults the date to the last day of the previous calendar year and starts with an empty
        /// list, so ListaRozrachunkow can be read before any analysis runs.
        /// </summary>
        public RozrachunkiAnalizaExtender()
        {
            Date d2 = Date.Today;
            d2 = d2.AddYears(-1);
            naDzien = d2.LastDayYear();
            listaRoz = new List<RozrachunkiAnaliza>();
        }
        /// <summary>
        /// Links two or more selected rows into one group when their differences add up to zero;
        /// for example, rows with -200, 150 and 50 are linked. The group id is the payment ID of
        /// the last selected settlement-side row, or failing that, the ID of the last entry.
        /// </summary>
        public void PolaczRozrachunki()
        {
            if (SelectedRozAnaliza != null && SelectedRozAnaliza.Length > 1)
            {
                decimal roznica = 0.00m;
                int ppid = 0;
                int pwid = 0;
                foreach (RozrachunkiAnaliza raa in SelectedRozAnaliza)
                {
                    if (raa.Kierunek == RozrachunkiAnaliza.KierunekAnalizy.rozrachunek && raa.Platnosc != null)
                        ppid = raa.Platnosc.ID;
                    else if (raa.Zapis != null)
                        pwid = raa.Zapis.ID;
                    roznica += raa.Roznica;
                }
                // When no settlement-side row has a payment, the entry ID is used instead; when
                // there is neither, the id stays 0, which reads as not linked.
                if (ppid == 0)
                    ppid = pwid;

                // When the sum is nonzero, nothing is written and no message is given.
                if (roznica == 0.00m)
                {
                    // All rows' features are written in one transaction and committed together.
                    using (ITransaction tr = Context.Session.Logout(true))
                    {
                        foreach (RozrachunkiAnaliza raa in SelectedRozAnaliza)
                        {
                            if (raa.Kierunek == RozrachunkiAnaliza.KierunekAnalizy.rozrachunek && raa.Platnosc != null)
                                raa.Platnosc.Features["RozPolacz"] = ppid;
                            else if (raa.Zapis != null)
                                raa.Zapis.Features["RozPolacz"] = ppid;
                        }
                        tr.CommitUI();
                    }
                }
            }
        }

        List<RozrachunkiAnaliza> listaRoz;

        /// <summary>
        /// When only mismatches are requested, the list keeps rows that have a nonzero difference
        /// and are not yet linked.
        /// </summary>
        public IEnumerable<RozrachunkiAnaliza> ListaRozrachunkow
        {
            get
            {
                if (tylkoNiezgodne)
                {
                    return listaRoz.Where(re => re.Roznica != 0 && re.RozPolacz == 0).AsEnumerable<RozrachunkiAnaliza>();
                }
                else
                {
                    return listaRoz;
                }
            }
        }
        /// <summary>
        /// Replaces the row list with a fresh one. The contractor, if set, is analysed on its own;
        /// otherwise every contractor found through the accounts is analysed in turn.
        /// </summary>
        public void AnalizujRorzrachunki()
        {
            listaRoz = new List<RozrachunkiAnaliza>();
            if (Kontrahent != null)
            {
                AnalizujRorzrachunkiKnt(Kontrahent);
            }
            else
            {
                List<Soneta.CRM.Kontrahent> listaKontrahentow = new List<Soneta.CRM.Kontrahent>();
                KsiegaModule ksm = KsiegaModule.GetInstance(Context.Session);
                // The accounting period is looked up using naDzien's year as its symbol.
                OkresObrachunkowy okres = ksm.OkresyObrach.WgSymbolu[naDzien.Year.ToString()];
                // Selects analytic settlement accounts whose symbol starts with Konto.
                RowCondition wk = new FieldCondition.Like("Symbol", Konto + "%") & new FieldCondition.Equal("Syntetyczne", false) & new FieldCondition.Equal("ElementKsiegowalny", TypElementuKsiegowalnego.Rozrachunkowy);
                var view = ksm.Konta.WgOkresuNazwy[okres][wk].CreateView();
                view.Condition &= wk;

                foreach (KontoBase konto in view)
                {
                    // Computes turnover for the single day naDzien, including buffered entries.
                    // Only accounts with a nonzero PerSaldo that are linked to a Kontrahent add
                    // that contractor, and each contractor is added once.
                    ObrotyKontaWorker obr = new ObrotyKontaWorker();
                    obr.Konto = konto;
                    obr.Param = new ObrotyKontaWorker.Params(Context);
                    obr.Param.Bufor = true;
                    obr.Param.Okres = new FromTo(naDzien, naDzien);
                    if (obr.PerSaldo != 0.00m && konto.PowiazanieKontaSlownikowe?.Element is Soneta.CRM.Kontrahent)
                    {
                        Soneta.CRM.Kontrahent knt = konto.PowiazanieKontaSlownikowe.Element as Soneta.CRM.Kontrahent;
                        if (!listaKontrahentow.Contains(knt))
                        {
                            listaKontrahentow.Add(knt);
                        }
                    }
                }
                foreach (Soneta.CRM.Kontrahent knt in listaKontrahentow)
                {
                    AnalizujRorzrachunkiKnt(knt);
                }
            }
        }
        /// <summary>
        /// Adds one contractor's rows in two passes: first the unsettled entries on its settlement
        /// accounts, then its unsettled settlements, which are merged into matching rows.
        /// </summary>
        public void AnalizujRorzrachunkiKnt(Soneta.CRM.Kontrahent knt)
        {
            KsiegaModule ksm = KsiegaModule.GetInstance(Context.Session);
            OkresObrachunkowy okres = ksm.OkresyObrach.WgSymbolu[naDzien.Year.ToString()];
            List<Tuple<ZapisKsiegowy, decimal>> listaZapisow = new List<Tuple<ZapisKsiegowy, decimal>>();
            List<KontoBase> konta = new List<KontoBase>();
            // Only settlement-type accounts in the period for naDzien's year are taken.
            foreach (PowiazanieSlownikowe element in knt.PowiazaniaKontElementu)
            {
                if (element.Konto.ElementKsiegowalny == TypElementuKsiegowalnego.Rozrachunkowy && element.Konto.Okres == okres)
                    konta.Add(element.Konto);
            }
            foreach (KontoBase gk in konta)
            {
                foreach (var z in FunkcjaWycofajRozrachunki.ZapisyNierozliczoneKontaNaDzien(gk, naDzien, default(StronaKsiegowania)))
                {
                    // An entry already in the list, from another account or contractor, is
                    // skipped, so each entry produces at most one row.
                    if (listaRoz.Find(ra => ra.Zapis == z.Item1) == null)
                    {
                        RozrachunkiAnaliza roa = new RozrachunkiAnaliza();
                        roa.Zapis = z.Item1;
                        roa.ZapisPozostaje = z.Item2;
                        roa.Kierunek = RozrachunkiAnaliza.KierunekAnalizy.zapis;
                        // Zapis and ZapisPozostaje must be set before ZnajdzRozrachunek and
                        // UstalZgodnosc run.
                        roa.ZnajdzRozrachunek(NaDzien);
                        roa.UstalZgodnosc();
                        listaRoz.Add(roa);
                    }
                }
            }
            KasaModule kam = KasaModule.GetInstance(knt.Session);
            Context.Set(NaDzien);
            RozrachunkiIdx rozrachunki = kam.RozrachunkiIdx;
            // Fetches settlements dated from Date.MinValue up to NaDzien that are still unsettled
            // as of NaDzien.
            var view = rozrachunki.Nierozliczone(knt, new FromTo(Date.MinValue, NaDzien), NaDzien);
            
            // The extra condition from ZakresEx is applied only when it is not empty.
            RowCondition fw = kam.RozrachunkiIdx.ZakresEx(true, true, true, true);
            if (fw != RowCondition.Empty)
                view.Condition &= fw;
            foreach (Row row in view)
            {
                RozrachunekIdx rozrachunek = row as RozrachunekIdx;
                RozrachunkiAnaliza ra = new RozrachunkiAnaliza();
                ra.Rozrachunek = rozrachunek;
                ra.Kierunek = RozrachunkiAnaliza.KierunekAnalizy.rozrachunek;
                ra.ZnajdzZapis();
                // Matches an existing row that has the same payment, counter-payment or entry.
                RozrachunkiAnaliza raf = listaRoz.Find(istniejacy => (ra.Platnosc != null && ra.Platnosc == istniejacy.Platnosc) || (ra.Zaplata != null && ra.Zaplata == istniejacy.Zaplata) || (ra.Zapis != null && ra.Zapis == istniejacy.Zapis));
                if (raf == null)
                {
                    ra.RozDoRozliczenia = RozrachunkiAnaliza.DoRozliczenia(naDzien, rozrachunek.Dokument);
                    if (ra.Zapis != null)
                    {
                        // When an entry is found, its remaining amount is computed here and the
                        // row becomes two-sided. Without an entry the row stays rozrachunek, and
                        // Roznica equals the open amount.
                        ra.ZapisPozostaje = FunkcjaWycofajRozrachunki.GetPozostajeZapis(ra.Zapis, NaDzien);
                        ra.Kierunek = RozrachunkiAnaliza.KierunekAnalizy.obustronny;
                    }
                    ra.UstalZgodnosc();

                    listaRoz.Add(ra);
                }
                else
                {
                    // An existing entry row gains the settlement. It keeps the ZapisPozostaje from
                    // the first pass, while RozDoRozliczenia and Roznica are recomputed.
                    raf.Rozrachunek = rozrachunek;
                    raf.RozDoRozliczenia = RozrachunkiAnaliza.DoRozliczenia(naDzien, rozrachunek.Dokument);
                    raf.Kierunek = RozrachunkiAnaliza.KierunekAnalizy.obustronny;
                    raf.UstalZgodnosc();
                }
            }
            // Notifies the session once, after all of this contractor's rows have been added.
            Context.Session.InvokeChanged();
        }
        /// <summary>
        /// Repairs the selected rows; nothing is done when none is selected.
        /// </summary>
        public void NaprawRozrachunki()
        {
            // Each row acts on its own payment or counter-payment; a row with neither does
            // nothing.
            foreach (RozrachunkiAnaliza ra in SelectedRozAnaliza ?? new RozrachunkiAnaliza[0])
            {
                ra.UzgodnijDoZapisow();
            }
        }
        /// <summary>
        /// Returns the settlements of the first selected row, preferring its payment over its
        /// counter-payment; returns null when nothing is selected or that row has neither.
        /// </summary>
        public IList Rozliczenia
        {
            get
            {
                if (SelectedRozAnaliza != null && SelectedRozAnaliza.Length > 0)
                {
                    if (SelectedRozAnaliza[0].Platnosc != null)
                        return SelectedRozAnaliza[0].Platnosc.Rozliczenia;
                    else if (SelectedRozAnaliza[0].Zaplata != null)
                        return SelectedRozAnaliza[0].Zaplata.Rozliczenia;
                }
                return null;
            }
        }
    }
}
