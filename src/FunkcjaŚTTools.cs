/*
 * Toolbar action on an asset history record that gives the asset a new inventory number through
 * FunkcjaRelST's shared search, using the acquisition date and a type code taken from the asset
 * type.
 */
using System;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Core;

[assembly: Worker(typeof(tordeNor.FunkcjaŚTTools), typeof(SrodekTrwalyBaseHistoria))]

namespace tordeNor
{
    public class FunkcjaŚTTools
    {
        [Context]
        public SrodekTrwalyBaseHistoria ŚT { get; set; }

        [Action("Ustal numer inwentarzowy", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public void UstalNumerST()
        {
            string Typ = "ST";
            // Wyposażenie maps to WYP and WartośćNiematerialnaIPrawna maps to WNIP; every other
            // type maps to ST.
            if (ŚT.Srodek.Typ == Soneta.SrodkiTrwale.TypSrodkaTrwalego.Wyposażenie) Typ = "WYP";
            else if (ŚT.Srodek.Typ == Soneta.SrodkiTrwale.TypSrodkaTrwalego.WartośćNiematerialnaIPrawna) Typ = "WNIP";

            // If the acquisition date is empty, nothing is written.
            if (ŚT.Srodek.PozyskanieData != Soneta.Types.Date.Empty)
            {

                using (ITransaction t = ŚT.Session.Logout(true))
                {

                    ŚT.Srodek.NumerInwentarzowy = FunkcjaRelST.ZnajdzKolejnyNumerInwentarzowy(ŚT.Session, Typ, ŚT.Srodek.PozyskanieData);
                    t.CommitUI();
                }
            }
        }

        public static bool IsVisibleUstalNumerST(SrodekTrwalyBaseHistoria st)
        {
            // Offered only while the number is the placeholder "?".
            return st.Srodek.NumerInwentarzowy == "?";
        }
    }
}
