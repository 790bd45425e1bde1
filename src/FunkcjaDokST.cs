/*
 * Adds a toolbar action to fixed-asset documents that pre-posts their linked accounting record. It
 * finds the fiscal period whose symbol is the record's year, puts that period into the context and
 * hands the record to a posting manager. The action is shown only for approved documents whose
 * record is neither pre-posted nor approved.
 */
using System;
using Soneta.SrodkiTrwale;
using Soneta.Types;
using Soneta.Tools;
using Soneta.Business;
using Soneta.Core;
using Soneta.Ksiega;

[assembly: Worker(typeof(tordeNor.FunkcjaDokST), typeof(DokumentST))]

namespace tordeNor
{
    public class FunkcjaDokST
    {
        [Context]
        public Context Context
        {
            get { return cx; }
            set { cx = value; }
        }

        [Context]
        public DokumentST Dok { get; set; }
        Context cx;

        [Action("Predekretuj", Mode = ActionMode.SingleSession, Target = ActionTarget.Toolbar)]
        public object Predekretuj()
        {
            DokEwidencji dok = Dok.Ewidencja;
            KsiegaModule mod = KsiegaModule.GetInstance(Dok.Session);
            // The period symbol must equal the record's year written as plain digits; the period
            // is set in the context before the manager is built from that context.
            OkresObrachunkowy okres = mod.OkresyObrach.WgSymbolu[dok.DataEwidencji.Year.ToString()];

            Context.Set(okres);
            ManagerKsiegowan mks = new ManagerKsiegowan(Context);
            mks.Ewidencja = dok;
            return mks.Predekretuj();
        }
        public static bool IsVisiblePredekretuj(DokumentST dok)
        {
            return (dok.Zatwierdzony && (dok.Ewidencja.Stan != Soneta.Core.StanEwidencji.Predekretowany) && (dok.Ewidencja.Stan != Soneta.Core.StanEwidencji.Zatwierdzony));
        }
    }
}
