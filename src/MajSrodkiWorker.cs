/*
 * Works on a multi-selection of fixed assets. It creates one "BO" trade document in the warehouse
 * linked to the first asset's place of use. Each asset with a linked stock item gets one position,
 * with the quantity of its last history state.
 */
using System;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Magazyny;
using Soneta.Handel;
using Soneta.Towary;

[assembly: Worker(typeof(tordeNor.MajSrodkiWorker), typeof(SrodekTrwalyBase))]

namespace tordeNor
{
    public class MajSrodkiWorker
    {
        [Context]
        public SrodekTrwalyBase[] Srodki { get; set; }
        [Context]
        public Context Cx { get; set; }


        [Action("Przyjmij na Magazyn")]
        public DokumentHandlowy PrzyjmijNaMagazyn()
        {
            // An empty selection returns null before any document is created.
            if (Srodki.Length == 0)
                return null;

            MiejsceUzytkowania miejsce = Srodki[0].MiejsceUzytkowania;

            FunkcjaDodajMagazyn dodawanieMagazynu = new FunkcjaDodajMagazyn();
            dodawanieMagazynu.Miejsce = miejsce;
            // Null when no warehouse is linked to that place; it is assigned as is. Places of the
            // other selected assets are not consulted.
            Magazyn magazyn = dodawanieMagazynu.Magazyn;
            HandelModule module = HandelModule.GetInstance(Cx.Session);
            DokumentHandlowy dok = new DokumentHandlowy();
            using (var tran = Cx.Session.Logout(true))
            {
                dok.Definicja = module.DefDokHandlowych.WgSymbolu["BO"];
                dok.Magazyn = magazyn;
                module.DokHandlowe.AddRow(dok);
                foreach (SrodekTrwalyBase srodek in Srodki)
                {
                    Towar twr = srodek.Features["Towar"] as Towar;

                    // Assets without a "Towar" link get no position, so UtworzTowar should run for
                    // them first.
                    if (twr != null)
                    {
                        PozycjaDokHandlowego poz = new PozycjaDokHandlowego(dok);
                        module.PozycjeDokHan.AddRow(poz);
                        poz.Towar = twr;
                        poz.Ilosc = new Quantity(srodek.Last.Ilosc);
                    }
                }

                tran.CommitUI();
            }

            return dok;
        }
    }
}
