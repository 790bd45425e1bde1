/*
 * Adds a menu action on ledger entries that removes settlements of entries still open on a chosen
 * day. Funkcja resolves the accounting period named by the year of NaDzien and selects analytic
 * accounts whose symbol starts with SymbolKonta. It then asks ZapisyNierozliczoneKontaNaDzien for
 * each account's open entries together with their remaining amounts. For entries that stem from a
 * payment, matching settlements with "PKE" register documents are reverted: the document goes back
 * to the buffer and the settlement is deleted, each step in its own transaction. GetPozostajeZapis
 * computes the remaining amount of a single entry.
 */
using Soneta.Business;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Tools;
using Soneta.Types;
using Soneta.Core;
using Soneta.Business.Db;
using System;
using System.Collections.Generic;
using Soneta.EwidencjaVat;

[assembly: Worker(typeof(tordeNor.FunkcjaWycofajRozrachunki), typeof(ZapisKsiegowy))]

namespace tordeNor
{
    public class FunkcjaWycofajRozrachunki
    {
        public class WycofajRozrachunkiParms : ContextBase
        {
            Context cx;
            public WycofajRozrachunkiParms(Context cx)
                : base(cx)
            {
                this.cx = cx;
            }
            Date naDzien;
            [Caption("Na Dzień")]
            [Priority(15)]
            public Date NaDzien
            {
                get { return naDzien; }
                set
                {
                    naDzien = value;
                    this.OnChanged();
                }
            }
            [Priority(15)]
            public string SymbolKonta
            {
                get;
                set;
            }
            [Priority(15)]
            public Soneta.Core.StronaKsiegowania Strona
            {
                get;
                set;
            }
            Soneta.Core.DefinicjaDokumentu def;
            public Soneta.Core.DefinicjaDokumentu DefinicjaEwidencji
            {
                get { return def; }
                set { def = value; }
            }
            /// <summary>
            /// Choices for DefinicjaEwidencji are the document definitions of type HandlowyWeWy,
            /// read through the session held in cx.
            /// </summary>
            public object GetListDefinicjaEwidencji()
            {
                return
                    Soneta.Core.CoreModule.GetInstance(cx).DefDokumentow.WgTypu[
                        Soneta.Core.TypDokumentu.HandlowyWeWy].CreateView();
            }
        }


        // Kontekst aplikacji (uzupełniany automatycznie)
        Context cx;
        WycofajRozrachunkiParms parms;
        [Context]
        public Soneta.Business.Context Context
        {
            get { return cx; }
            set { cx = value; }
        }
        [Context]
        public WycofajRozrachunkiParms Params
        {
            get { return parms; }
            set { parms = value; }
        }
        [Action("PrzywrocRozrachunki", Target = ActionTarget.Menu, Mode = ActionMode.SingleSession)]
        public void Funkcja()
        {
            KsiegaModule km = KsiegaModule.GetInstance(Context.Session);
            // The period is looked up by a symbol equal to the full year number of NaDzien.
            OkresObrachunkowy okres = km.OkresyObrach.WgSymbolu[Params.NaDzien.Year.ToString()];
            List<Tuple<ZapisKsiegowy, decimal>> listaZapisowDoKazdej = new List<Tuple<ZapisKsiegowy, decimal>>();
            // SymbolKonta followed by "%" is a prefix match, so every account whose symbol begins
            // with the given text qualifies. The second part drops synthetic accounts.
            RowCondition rc = new FieldCondition.Like("Symbol", Params.SymbolKonta + "%") &
                              new FieldCondition.Equal("Syntetyczne", false);
            View konta = km.Konta.WgOkresuNazwy[okres][rc].CreateView();
            konta.Condition &= rc;

            foreach (Row row in konta)
            {
                KontoBase konto = (KontoBase)row;
                listaZapisowDoKazdej.AddRange(ZapisyNierozliczoneKontaNaDzien(konto, Params.NaDzien, Params.Strona));
            }

            foreach (Tuple<ZapisKsiegowy, decimal> pair in listaZapisowDoKazdej)
            {
                // Only entries whose source element is a payment are handled. Item2 holds the
                // entry's open amount as returned by ZapisyNierozliczoneKontaNaDzien.
                if (pair.Item1.ElementKsiegowalny is Platnosc)
                {
                    Platnosc platnosc = (Platnosc)pair.Item1.ElementKsiegowalny;
                    // The loop runs over a copy of the settlements because deleting one inside the
                    // loop changes platnosc.Rozliczenia.
                    foreach (RozliczenieSP r in new List<RozliczenieSP>(platnosc.Rozliczenia))
                    {
                        // A cash or bank payment has no register entry: it is skipped.
                        if (!(r.Zaplata.Dokument is DokEwidencji))
                            continue;
                        DokEwidencji dok = (DokEwidencji)r.Zaplata.Dokument;
                        if (r.Zaplata.Dokument.Definicja.Symbol == "PKE")
                        {
                            if (dok.Stan == StanEwidencji.Zatwierdzony)
                            {
                                // Only approved documents last changed on or after the fixed
                                // cutoff date and numbered with the "ROZ" or "PROZ" prefix are reverted.
                                if (dok.LastChangeInfo.Time >= new DateTime(2019, 9, 1) && (dok.NumerDokumentu.StartsWith("ROZ") || dok.NumerDokumentu.StartsWith("PROZ")))
                                {
                                    // The settlement amount is read before the row is deleted,
                                    // because it is compared afterwards.
                                    decimal kwotaRoz = r.KwotaDokumentu.Value;
                                    // Two separate committed transactions are used: the first puts
                                    // the document back in the buffer, the second deletes the
                                    // settlement. If the delete fails, the document stays in the
                                    // buffer.
                                    using (ITransaction t = r.Session.Logout(true))
                                    {
                                        dok.Stan = StanEwidencji.Bufor;
                                        t.CommitUI();
                                    }
                                    using (ITransaction t = r.Session.Logout(true))
                                    {
                                        r.Delete();
                                        t.CommitUI();
                                    }
                                    // Stops reverting this payment's settlements once a removed
                                    // settlement's amount is below the entry's open amount. For
                                    // example, with 500 open, a settlement of 200 stops the loop,
                                    // while one of 700 lets it continue with the next settlement.
                                    if (kwotaRoz < pair.Item2)
                                    {
                                        break;
                                    }

                                }
                            }
                        }
                    }
                }

            }

        }

        public static List<Tuple<ZapisKsiegowy, decimal>> ZapisyNierozliczoneKontaNaDzien(KontoBase konto, Date NaDzien, StronaKsiegowania Strona)
        {

            List<Tuple<ZapisKsiegowy, decimal>> list = new List<Tuple<ZapisKsiegowy, decimal>>();
            // Synthetic accounts yield an empty list without reading any entries.
            if (konto.Syntetyczne)
            {
                return list;
            }
            // An entry is skipped if it is dated after NaDzien, booked on the other side (a Strona
            // of None accepts both sides), marked Maksymalne, or flagged with the "Rozliczony"
            // feature.
            foreach (ZapisKsiegowy zapis in konto.Zapisy)
            {
                if (zapis.Data > NaDzien)
                {
                    continue;
                }
                if ((zapis.Strona != Strona && Strona != StronaKsiegowania.None))
                {
                    continue;
                }
                if (zapis.StanRozliczenia == Soneta.Kasa.StanRozliczenia.Maksymalne)
                {
                    continue;
                }
                // The feature is cast to bool, so every entry reaching this line must carry a
                // boolean "Rozliczony" value.
                if ((bool)zapis.Features["Rozliczony"])
                {
                    continue;
                }
                Currency kwotaRozliczenia = Currency.Zero;
                // Only settlements dated on or before NaDzien are summed, so the result is the
                // balance as of that day.
                foreach (RozliczenieKS rozliczenieKS in zapis.Rozliczenia)
                {
                    if (rozliczenieKS.Data > NaDzien)
                    {
                        continue;
                    }
                    kwotaRozliczenia = kwotaRozliczenia + rozliczenieKS.KwotaRozliczeniaZapisu;
                }
                // When the entry and settlement sides match, the settled sum is subtracted;
                // otherwise it is added. For example, 1000 with 300 settled leaves 700 on matching
                // sides and 1300 otherwise.
                Currency currency = zapis.KwotaZapisu - kwotaRozliczenia;
                if (zapis.Strona != zapis.StronaRozliczenia)
                {
                    currency = zapis.KwotaZapisu + kwotaRozliczenia;
                }

                if (currency.Value != 0.00m)
                {
                    Date date = zapis.Data;
                    ZapisKsiegowy zapisKsiegowy = zapis;
                    // For posting-decision entries, the chain of source elements is followed back
                    // to an entry that is not a decision. That entry is the one returned, while
                    // the amount stays the one computed for the original entry.
                    if (zapis.TypDziennika == TypDziennika.DecyzjaKsiegowania)
                    {
                        while (zapisKsiegowy.TypDziennika == TypDziennika.DecyzjaKsiegowania &&
                               zapisKsiegowy.ElementKsiegowalny != null)
                        {
                            zapisKsiegowy = (ZapisKsiegowy)zapisKsiegowy.ElementKsiegowalny;
                            // A flagged link keeps the walk going without taking its date.
                            if ((bool)zapisKsiegowy.Features["Rozliczony"])
                            {
                                continue;
                            }
                            date = zapisKsiegowy.Data;
                        }
                    }
                    // Winien entries are returned negative only when Strona is None. For example,
                    // an open Winien entry of 700 becomes -700.
                    int znak = 1;
                    if (Strona == StronaKsiegowania.None && zapis.Strona == StronaKsiegowania.Winien)
                    {
                        znak = -1;
                    }
                    list.Add(new Tuple<ZapisKsiegowy, decimal>(zapisKsiegowy, currency.Value * znak));


                }
            }
            return list;
        }
        /// <summary>
        /// Uses the same remaining-amount rule for one entry, but always negates Winien entries. It
        /// applies none of the skip checks and does not follow the decision chain.
        /// </summary>
        public static decimal GetPozostajeZapis(ZapisKsiegowy zapis, Date NaDzien)
        {
            Currency kwotaRozliczenia = Currency.Zero;
            foreach (RozliczenieKS rozliczenieKS in zapis.Rozliczenia)
            {
                if (rozliczenieKS.Data > NaDzien)
                {
                    continue;
                }
                kwotaRozliczenia = kwotaRozliczenia + rozliczenieKS.KwotaRozliczeniaZapisu;
            }
            Currency currency = zapis.KwotaZapisu - kwotaRozliczenia;
            if (zapis.Strona != zapis.StronaRozliczenia)
            {
                currency = zapis.KwotaZapisu + kwotaRozliczenia;
            }



            int i = 1;
            if (zapis.Strona == StronaKsiegowania.Winien)
            {
                i = -1;
            }
            return currency.Value * i;
        }
    }


}
