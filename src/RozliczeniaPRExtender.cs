/*
 * Backs a view that compares unsettled ledger entries with unsettled payment records on the date
 * NaDzien. The view covers either one chosen customer or every customer whose account under the
 * Konto prefix has a nonzero balance on that date. AnalizujRorzrachunki rebuilds the list of
 * RozrachunkiAnaliza rows, and ListaRozrachunkow exposes that list, optionally filtered. Selected
 * rows can be tagged together through the "RozPolacz" feature, passed to UzgodnijDoZapisow, or
 * used to show their settlements.
 */
using Soneta.Business;
using Soneta.CRM;
using Soneta.Ksiega;
using Soneta.Kasa;
using Soneta.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Core;

namespace tordeNor
{
    public class RozliczeniaPRExtender
    {
        [Context]
        public Context Context { get; set; }

        public Kontrahent Kontrahent { get; set; }
        public string Konto { get; set; }
        
        /// <summary>
        /// The setter calls InvokeChanged, so the view re-reads ListaRozrachunkow with the new
        /// filter without running the analysis again.
        /// </summary>
        bool tylkoNiezgodne = false; 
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
        /// <summary>
        /// The default is the last day of the previous year. A date in year Y becomes the last day
        /// of year Y-1.
        /// </summary>
        Date naDzien = Date.Today.AddYears(-1).LastDayYear();
        public Date NaDzien
        {
            get
            {
                return naDzien;
            }
            // Changing the date does not rebuild the list. AnalizujRorzrachunki must be called
            // again for the new date to take effect.
            set
            {
                naDzien = value;
            }
        }
        public RozrachunkiAnaliza[] SelectedRozAnaliza {get; set;}

        /// <summary>
        /// Links two or more selected rows by writing one shared id into their "RozPolacz" feature,
        /// but only when their Roznica values sum to zero. For example, +50 and -50 are linked,
        /// while +50 and -20 leave everything unchanged.
        /// </summary>
        public void PolaczRozrachunki()
        {
            if (SelectedRozAnaliza != null && SelectedRozAnaliza.Length > 1) {

                decimal r = 0;
                int id = 0;
                int id2 = 0;
                // When several rows qualify, the last payment ID wins. The last ledger-entry ID is
                // kept separately as a fallback.
                foreach (var ra in SelectedRozAnaliza)
                {
                    if (ra.Kierunek == RozrachunkiAnaliza.KierunekAnalizy.rozrachunek && ra.Platnosc != null)
                    {
                        id = ra.Platnosc.ID;
                    }
                    else if (ra.Zapis != null)
                    {
                        id2 = ra.Zapis.ID;
                    }
                    r += ra.Roznica;
                }
                // With no payment among the selected rows, the link id becomes the last
                // ledger-entry ID. If there is neither, it stays 0.
                if (id == 0)
                    id = id2;
                if (r == 0)
                {
                    using (ITransaction t = Context.Session.Logout(true))
                    {
                        foreach (var ra in SelectedRozAnaliza)
                        {
                            if (ra.Kierunek == RozrachunkiAnaliza.KierunekAnalizy.rozrachunek && ra.Platnosc != null)
                            {
                                ra.Platnosc.Features["RozPolacz"] = id;
                            }
                            else if (ra.Zapis != null)
                            {
                                ra.Zapis.Features["RozPolacz"] = id;
                            }
                        }
                        t.CommitUI();
                    }
                }
            }

        }




        public IEnumerable<RozrachunkiAnaliza> ListaRozrachunkow
        {
            get
            {
                // Only rows with a nonzero Roznica that are not yet linked (RozPolacz 0) are
                // returned when the filter is on.
                if (tylkoNiezgodne)
                    return listaRoz.Where(re =>re.Roznica != 0 && re.RozPolacz == 0).AsEnumerable<RozrachunkiAnaliza>();
                else
                    return listaRoz;
                    
            }
        }
        List<RozrachunkiAnaliza> listaRoz = new List<RozrachunkiAnaliza>();
        /// <summary>
        /// Always starts from an empty list, so rows from an earlier run or an earlier date do not
        /// remain.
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
                List<Kontrahent> lktr = new List<Kontrahent>();
                KsiegaModule km = KsiegaModule.GetInstance(Context.Session);
                // The accounting period is looked up by the year number of NaDzien written as
                // text.
                OkresObrachunkowy okr = km.OkresyObrach.WgSymbolu[NaDzien.Year.ToString()];

                // Selects non-synthetic accounts tied to a customer (Podmiot) whose symbol starts
                // with Konto. A null Konto yields the pattern "%" and so matches every symbol.
                RowCondition rcon = (new FieldCondition.Like("Symbol", Konto + "%")
                            & new FieldCondition.Equal("Syntetyczne", false)
                            & new FieldCondition.Equal("ElementKsiegowalny", TypElementuKsiegowalnego.Podmiot));
                View vktr = km.Konta.WgOkresuNazwy[okr][rcon].CreateView();
                vktr.Condition &= rcon;
                foreach (var wr in vktr)
                {
                    KontoBase kb = (KontoBase)wr;
                    // The account's balance is computed for the single day NaDzien with Bufor set.
                    // Only accounts with a nonzero PerSaldo add their linked customer.
                    ObrotyKontaWorker obroty = new ObrotyKontaWorker();
                    obroty.Konto = kb;
                    obroty.Param = new ObrotyKontaWorker.Params(Context);
                    obroty.Param.Bufor = true;
                    obroty.Param.Okres = new FromTo(NaDzien, NaDzien);
                    if (obroty.PerSaldo != 0)
                        if (kb.PowiazanieKontaSlownikowe?.Element is Kontrahent)
                        {
                            Kontrahent k = (Kontrahent)kb.PowiazanieKontaSlownikowe.Element;
                            // A customer with several matching accounts is analysed only once.
                            if (!lktr.Contains(k))
                                lktr.Add(k);
                        }
                }
                foreach (Kontrahent krn in lktr)
                    AnalizujRorzrachunkiKnt(krn);
            }
        }

        /// <summary>
        /// Adds the rows for one customer in two passes. The first pass adds a row per unsettled
        /// Winien ledger entry on the customer's Podmiot accounts in the period of NaDzien. The
        /// second pass adds the customer's unsettled payment records up to NaDzien. A payment
        /// record that matches an existing row by Platnosc, Zaplata or Zapis is merged into that
        /// row as obustronny instead of being added again.
        /// </summary>
        public void AnalizujRorzrachunkiKnt(Kontrahent knt)
        {
            KsiegaModule km = KsiegaModule.GetInstance(Context.Session);
            OkresObrachunkowy okr = km.OkresyObrach.WgSymbolu[NaDzien.Year.ToString()];


            List<KontoBase> lkb = new List<KontoBase>();
            foreach (PowiazanieSlownikowe pkb in knt.PowiazaniaKontElementu)
            {
                if (pkb.Konto.ElementKsiegowalny == TypElementuKsiegowalnego.Podmiot && pkb.Konto.Okres == okr)
                    lkb.Add(pkb.Konto);
            }

            foreach (KontoBase kb in lkb)
            {
                foreach (var zp in FunkcjaWycofajRozrachunki.ZapisyNierozliczoneKontaNaDzien(kb, NaDzien, StronaKsiegowania.Winien))
                {
                    // Entries already in the list are skipped, because the same entry can be
                    // reached again when several customers or accounts are analysed into one list.
                    if (listaRoz.Find(ra => ra.Zapis == zp.Item1) == null)
                    {
                        RozrachunkiAnaliza raa = new RozrachunkiAnaliza();
                        raa.Zapis = zp.Item1;
                        raa.ZapisPozostaje = zp.Item2;
                        raa.Kierunek = RozrachunkiAnaliza.KierunekAnalizy.zapis;
                        raa.ZnajdzRozrachunek(NaDzien);
                        raa.UstalZgodnosc();
                        listaRoz.Add(raa);
                    }
                }
            }

            KasaModule kasM = KasaModule.GetInstance(knt.Session);
            Context.Set(NaDzien);
            var view = kasM.RozrachunkiIdx.Nierozliczone(knt, new FromTo(Date.MinValue, NaDzien), NaDzien);
            var cond = kasM.RozrachunkiIdx.ZakresEx(true, true, true, true);
            // The extra range condition is applied only when the module returns a non-empty one.
            if(cond != RowCondition.Empty)
              view.Condition &= cond;

            foreach (var row in view)
            {
                RozrachunekIdx rozr = (RozrachunekIdx)row;
                {
                    RozrachunkiAnaliza raa = new RozrachunkiAnaliza();
                    raa.Rozrachunek = rozr;
                    raa.Kierunek = RozrachunkiAnaliza.KierunekAnalizy.rozrachunek;
                    raa.ZnajdzZapis();
                    RozrachunkiAnaliza rar = listaRoz.Find(ra => (raa.Platnosc != null && raa.Platnosc == ra.Platnosc)
                                                                || (raa.Zaplata != null && raa.Zaplata == ra.Zaplata)
                                                                || (raa.Zapis != null && raa.Zapis == ra.Zapis));
                    // A new payment row is marked obustronny as soon as ZnajdzZapis found a ledger
                    // entry for it. Its remaining amount on NaDzien is then taken from that entry.
                    if (rar ==  null)
                    {
                        raa.RozDoRozliczenia = RozrachunkiAnaliza.DoRozliczenia(naDzien, rozr.Dokument);
                        if (raa.Zapis != null)
                        {
                            raa.ZapisPozostaje = FunkcjaWycofajRozrachunki.GetPozostajeZapis(raa.Zapis, NaDzien);
                            raa.Kierunek = RozrachunkiAnaliza.KierunekAnalizy.obustronny;
                        }
                        raa.UstalZgodnosc();
                        listaRoz.Add(raa);
                    }
                    else
                    {
                        rar.Rozrachunek = rozr;
                        rar.RozDoRozliczenia = RozrachunkiAnaliza.DoRozliczenia(naDzien, rozr.Dokument);
                        rar.Kierunek = RozrachunkiAnaliza.KierunekAnalizy.obustronny;
                        rar.UstalZgodnosc();
                    }
                }               
            }
            // Notifies the view once after both passes, so it shows the finished list.
            Context.Session.InvokeChanged();
        }

           
        

        
        public void NaprawRozrachunki()
        {
          // Nothing is done when nothing is selected, because SelectedRozAnaliza is then null.
          foreach (var ra in SelectedRozAnaliza ?? new RozrachunkiAnaliza[0])
            {
                ra.UzgodnijDoZapisow();
            }
        }


        /// <summary>
        /// Returns the settlements of the first selected row's Platnosc, or of its Zaplata when
        /// there is no Platnosc. It returns null when nothing is selected or the row has neither.
        /// </summary>
        public System.Collections.IList Rozliczenia
        {
            get
            {
                if (SelectedRozAnaliza != null && SelectedRozAnaliza.Length !=0)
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
