/*
 * Registers two workers that link records through features only. One creates a location whose
 * "Magazyn" feature points at the context warehouse. The other creates a warehouse whose
 * "MiejsceUzytkowania" feature points at the context place of use. The Pierwsza and Magazyn
 * properties scan for those links in reverse. MajSTWorker and MajSrodkiWorker create these workers
 * directly and set the context property themselves, just to use these lookups.
 */
using System;
using System.Linq;
using Soneta.Business;
using Soneta.Magazyny;
using Soneta.CRM;
using Soneta.SrodkiTrwale;

[assembly: Worker(typeof(tordeNor.FunkcjaDodajLokalizacje), typeof(Magazyn))]
[assembly: Worker(typeof(tordeNor.FunkcjaDodajMagazyn), typeof(MiejsceUzytkowania))]

namespace tordeNor
{
    public class FunkcjaDodajLokalizacje
    {

        [Context]
        public Magazyn Magazyn { get; set; }
        #region Wirtualne

        /// <summary>
        /// Dodanie nowej lokalizacji
        /// </summary>
        [Action("Dodaj Lokalizacje", Mode = ActionMode.SingleSession)]
        public Lokalizacja DodajLokalizacje()
        {
            Lokalizacja lok = new Lokalizacja();

            // Logout(true) opens an editable transaction; nothing is saved until CommitUI. Fields
            // are set only after AddRow has attached the row to its table.
            using (var t = Magazyn.Session.Logout(true))
            {

                CRMModule.GetInstance(Magazyn).Lokalizacje.AddRow(lok);
                // The code and name are plain concatenations: symbol "MAG" gives "MAG.1", and name
                // "Główny" gives "Głównylokalizacja1" with no separator.
                lok.Kod = Magazyn.Symbol+".1";
                lok.Nazwa = Magazyn.Nazwa+"lokalizacja1";
                lok.Kontrahent = CRMModule.GetInstance(Magazyn).Kontrahenci.WgKodu["DRAVONIX SP. Z O.O."];
                // This feature is the only link back to the warehouse, and Pierwsza depends on it
                // to find the location again.
                lok.Features["Magazyn"] = Magazyn;
                t.CommitUI();
            

            }
            return lok;
        }
        
        /// <summary>
        /// Walks the locations of the fixed-code contractor and returns the first whose "Magazyn"
        /// feature equals this warehouse, or null if none matches.
        /// </summary>
        public Lokalizacja Pierwsza
        {
            get
            {
                foreach (Lokalizacja p in CRMModule.GetInstance(Magazyn).Kontrahenci.WgKodu["DRAVONIX SP. Z O.O."].Lokalizacje)
                {
                    if ((Magazyn)p.Features["Magazyn"] == Magazyn)
                        return p;
                }
                return null;
            }
        }
    }
    #endregion

    public class FunkcjaDodajMagazyn
    {
        [Context]
        public MiejsceUzytkowania Miejsce { get; set; }


        #region Wirtualne

        /// <summary>
        /// Dodanie nowego magazynu
        /// </summary>
        [Action("Dodaj Magazyn", Mode = ActionMode.SingleSession)]
        public Magazyn DodajMagazyn()
        {
            Magazyn mag = new Magazyn();

            using (var t = Miejsce.Session.Logout(true))
            {
                MagazynyModule.GetInstance(Miejsce).Magazyny.AddRow(mag);
                // Caps the symbol at 12 characters: code "ABCDEFGHIJKLMNOP" (16) gives
                // "ABCDEFGHIJKL", while a shorter code is kept whole. Math.Min keeps Substring
                // inside the string's length.
                mag.Symbol = Miejsce.Kod.Substring(0,Math.Min(12,Miejsce.Kod.Length));
                mag.Nazwa = Miejsce.Nazwa;
                // Stored link that the Magazyn property below scans for.
                mag.Features["MiejsceUzytkowania"] = Miejsce;
                t.CommitUI();
            }
            return mag;
        }

        public Magazyn Magazyn
        {
            get
            {
                // Scans every warehouse and returns the first linked to this place, or null (also
                // when there is no place).
                if (Miejsce == null) return null;
                foreach (Magazyn m in MagazynyModule.GetInstance(Miejsce).Magazyny)
                {
                    if ((MiejsceUzytkowania)m.Features["MiejsceUzytkowania"] == Miejsce)
                        return m;
                }
                return null;
            }
        }
        #endregion
    }
     
}
