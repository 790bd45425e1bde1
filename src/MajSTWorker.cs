/*
 * Two actions on a fixed asset. UtworzTowar finds or creates a stock item and stores it in the
 * asset's "Towar" feature. TworzUrzadzenie creates one or more devices for a serviced asset that
 * has none yet. Each device is linked to that stored item, so UtworzTowar is meant to run first. A
 * device gets a location when a warehouse is linked to the asset's place of use, found through
 * FunkcjaDodajMagazyn and FunkcjaDodajLokalizacje. The Urzadzenia view lists the asset's existing
 * devices.
 */
using System;
using System.Collections.Generic;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Zadania;
using Soneta.Types;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Magazyny;
using Soneta.Towary;

[assembly: Worker(typeof(tordeNor.MajSTWorker), typeof(SrodekTrwalyBase))]

namespace tordeNor
{
    public class MajSTWorker 
    {
        [Context]
        public SrodekTrwalyBase Srodek { get; set; }

        /// <summary>
        /// Tworzenie nowego towaru z ŚT
        /// </summary>
        [Action("Utwórz Towar", Mode = ActionMode.SingleSession)]
        public Towar UtworzTowar()
        {
            // An item already linked through the feature is returned at once, with no lookups or
            // writes.
            Towar twr = Srodek.Features["Towar"] as Towar;
            if(twr==null)
            {
                TowaryModule tModule = TowaryModule.GetInstance(Srodek.Session);
                // Lookup order: item code equal to the inventory number, then to the asset code,
                // then the first item with the same name. A new item is created only when all
                // three fail.
                twr = tModule.Towary.WgKodu[Srodek.NumerInwentarzowy];

                if (twr == null)
                    twr = tModule.Towary.WgKodu[Srodek.Kod];

                if (twr == null)
                {
                    foreach (var t in tModule.Towary.WgNazwy[Srodek.Nazwa])
                    {
                        twr = t;
                        break;
                    }
                }

                if (twr == null)
                {
                    twr = new Towar();
                    using (var tran = Srodek.Session.Logout(true))
                    {
                        tModule.Towary.AddRow(twr);
                        twr.Kod = Srodek.NumerInwentarzowy;
                        twr.Nazwa = Srodek.Nazwa;
                        // Unit of measure comes from the asset's history state as of today.
                        twr.Jednostka = Srodek.Historia[Date.Today].JednostkaMiary;
                        twr.EAN = Srodek.Kod;
                        twr.NumerKatalogowy = Srodek.NumerFabryczny;
                        // STTyp is set per asset type: OT gives "ST", WYP gives "WYP", WNiP gives
                        // "WNIP" and also makes the item a part. Other types leave the feature
                        // unset.
                        if (Srodek.Typ == TypSrodkaTrwalego.OT)
                        {
                            twr.Features["STTyp"] = "ST";
                        }
                        else if (Srodek.Typ == TypSrodkaTrwalego.WYP)
                        {
                            twr.Features["STTyp"] = "WYP";
                        }
                        else if (Srodek.Typ == TypSrodkaTrwalego.WNiP)
                        {
                            twr.Features["STTyp"] = "WNIP";
                            twr.Typ = TypTowaru.Czesc;

                        }
                        twr.Features["Serwisowany"] = (bool)Srodek.Features["Serwisowany"];
                        tran.CommitUI();
                    }
                }



                // Runs whether the item was found or created, so the asset always ends up linked
                // to it.
                using (var tran = Srodek.Session.Logout(true))
                {
                    Srodek.Features["Towar"] = twr;
                    tran.CommitUI();
                }
            }
            return twr;
        }

        public View Urzadzenia
        {
            get
            {
                ZadaniaModule zModule = ZadaniaModule.GetInstance(Srodek.Session);
                return zModule.Urzadzenia.WgInwentarz[Srodek].CreateView();
            }
        
        }

        /// <summary>
        ///     Tworzenie nowego urządzenia na podstawie ŚT
        /// </summary>
        [Action("Utwórz Urządzenia", Mode = ActionMode.SingleSession)]
        public Urzadzenie TworzUrzadzenie()
        {
            // Devices are created only when the asset has none and is marked serviced; otherwise
            // the method returns null.
            if(Urzadzenia.Count==0 && Serwisowane)
            {

                List<Urzadzenie> lista = new List<Urzadzenie>();

                // Quantity is rounded with Math.Round's default to-even rule: 2.6 gives 3, 2.5
                // gives 2. Above 1 with "Zbiorczo", one device is made. Below 1, for example 0.4
                // rounding to 0, one device is still made.
                int ilosc = (int)Math.Round(Srodek.Historia[Date.Today].Ilosc);
                if(ilosc>1)
                {
                    string wartosc = (string)Srodek.Features["SerwisowanyPojedynczo"];
                    if(wartosc=="Zbiorczo")
                    {
                        ilosc = 1;
                    }
                }
                else if(ilosc<1)
                {
                    ilosc = 1;
                }

                for(int i=0;i<ilosc;i++)
                {
                    // Each device is added and committed in its own transaction.
                    using (var tran = Srodek.Session.Logout(true))
                    {
                        ZadaniaModule zModule = ZadaniaModule.GetInstance(Srodek.Session);
                        Urzadzenie urz = new Urzadzenie(RodzajUrządzenia.Inwentarzowe);


                        urz.TypUrzadzenia = zModule.TypyUrzadzen.wgSymbol["U"];
                        zModule.Urzadzenia.AddRow(urz);
                        Towar twr = Srodek.Features["Towar"] as Towar;

                        if (twr != null)
                        {
                            urz.Towar = twr;
                        }

                        urz.Wlasne = true;
                        urz.Inwentarz = Srodek;
                        string sufiks = "";
                        // A suffix is added only when several devices are made. For three devices
                        // with factory number "SN", the identifiers are "SN_1", "SN_2" and "SN_3".
                        // Without a factory number, the inventory number is used.
                        if (ilosc > 1)
                        {
                            sufiks = sufiks + "_" + (i + 1);
                        }
                        if (Srodek.NumerFabryczny != "")
                        {
                            urz.Identyfikator = Srodek.NumerFabryczny + sufiks;
                        }
                        else
                        {
                            urz.Identyfikator = Srodek.NumerInwentarzowy + sufiks;
                        }
                        urz.Kontrahent = CRMModule.GetInstance(Srodek.Session).Kontrahenci.WgKodu["DRAVONIX SP. Z O.O."];
                        FunkcjaDodajMagazyn dodawanieMagazynu = new FunkcjaDodajMagazyn();
                        dodawanieMagazynu.Miejsce =  Srodek.MiejsceUzytkowania;

                        // A location is written only when a warehouse is linked to the place of
                        // use. It is stored in the dated feature under the device's sale date, and
                        // Pierwsza may still supply null.
                        if (dodawanieMagazynu.Magazyn != null)
                        {
                            FunkcjaDodajLokalizacje dodawanieLokalizacji = new FunkcjaDodajLokalizacje();
                            dodawanieLokalizacji.Magazyn = dodawanieMagazynu.Magazyn;
                            urz.Features["Lokalizacja"][urz.DataSprzedazy] = dodawanieLokalizacji.Pierwsza;
                        }
                        lista.Add(urz);

                        tran.CommitUI();
                    }                
                }
                // Of all devices created, only the first is returned.
                return lista[0];
            }
            return null;
                       
        }

        /// <summary>
        /// Casts the "Serwisowany" feature straight to bool.
        /// </summary>
        public bool Serwisowane
        {
            get 
            {
                return (bool)Srodek.Features["Serwisowany"];
            }
        
        }
    }
}
