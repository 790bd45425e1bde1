/*
 * Adds a toolbar action on ledger entries that settles the first two selected entries against each
 * other by creating one new ledger settlement row in a single committed transaction. It returns
 * the new settlement, or null when the selection does not qualify, so nothing is added in that
 * case.
 */
using Soneta.Business;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Types;
using System;
using Soneta.Ksiega;
using Soneta.Kasa;
using Soneta.Core;
using Soneta.KadryPlace;
using Soneta.Zadania;

[assembly: Worker(typeof(tordeNor.FunkcjaRozrachujZapisy), typeof(ZapisKsiegowy))]

namespace tordeNor
{
    class FunkcjaRozrachujZapisy
    {

        [Context]
        public Context Cx { get; set; }

        [Context]
        public ZapisKsiegowy[] Zapisy { get; set; }

        [Action("Rozrachuj Zapisy(zaznaczone)", Target = ActionTarget.ToolbarWithText, Mode = ActionMode.SingleSession)]
        public RozliczenieKsiegowe Rozrachuj()
        {
            RozliczenieKsiegowe rozliczenie = null;
            // Only the first two entries are checked and used. They qualify when they are on
            // different sides, or on the same side with amounts of opposite sign. For example, two
            // Winien entries of +100 and -100 qualify, while two Winien entries of +100 and +40 do
            // not.
            if (Zapisy.Length > 1 && (Zapisy[0].Strona != Zapisy[1].Strona || (Zapisy[0].Strona == Zapisy[1].Strona && Math.Sign(Zapisy[0].KwotaZapisu.Value) != Math.Sign(Zapisy[1].KwotaZapisu.Value))))
            {
                KsiegaModule ksieg = KsiegaModule.GetInstance(Cx.Session);
                // The settlement is created and added inside one transaction, and CommitUI saves
                // both steps together.
                using (var t = Cx.Session.Logout(true))
                {
                    rozliczenie = new RozliczenieKsiegowe(Zapisy[0], Zapisy[1]);
                    ksieg.RozliczeniaKS.AddRow(rozliczenie);
                    t.CommitUI();
                }
            }
            return rozliczenie;
        }

    }
}
