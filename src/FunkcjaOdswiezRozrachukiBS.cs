/*
 * Adds a toolbar action that settles a batch of incoming payments from one bank register. The
 * parameters default to the register with symbol "08 mBank" and to the calendar month containing
 * today. Both can be changed before the action runs. The action selects that register's incoming
 * payments whose document date falls in the period and hands each one to
 * FunkcjaWybierzDokumentBSRaport.RozliczZaplate.
 */
using System;
using System.Linq;
using Soneta.Kasa;
using Soneta.Business;
using Soneta.Types;
using Soneta.Business.UI;
using Soneta.Ksiega;
using Soneta.Core;
using tordeNor.Rozliczenia;
using System.Data.SqlClient;
using Soneta.Handel;
using Soneta.Tools;
using baniGPOS;

[assembly: Worker(typeof(tordeNor.FunkcjaOdswiezRozrachukiBS), typeof(Zaplata))]

namespace tordeNor
{
    public class FunkcjaOdswiezRozrachukiBS
    {

        public class OdsiezRozrachunkiParms : ContextBase
        {
            private string sciezka;

            public OdsiezRozrachunkiParms(Context cx)
                : base(cx)
            {
                var km = KasaModule.GetInstance(cx);
                this.Rachunek = km.EwidencjeSP.WgSymbolu["08 mBank"].First();
                // Month(Date.Today) spans the current month from its first to its last day, so a
                // run in mid-month still covers the whole month.
                this.Okres = Soneta.Types.FromTo.Month(Date.Today);
            }
  
            [Caption("Okres zapłat")]
            public FromTo Okres { get; set; }
            [Caption("Rejestr Bankowy")]
            public EwidencjaSP Rachunek { get; set; }

        }
        Context cx;
        [Context]
        public Context Context
        {
            get
            {
                return cx;
            }
            set
            {
                cx = value;
            }
        }
        [Context]
        public OdsiezRozrachunkiParms Parms { get; set; }

        [Action("Odśwież rozliczenia BS",
       Description = "Importuj Betasi automatycznie dla BS",
       Priority = 1000,
       Icon = ActionIcon.Planning,
       Mode = ActionMode.SingleSession,
       Target = ActionTarget.ToolbarWithText)]
        public void Funkcja()
        {
            var km = KasaModule.GetInstance(Context);
            // The WgEwidencjaSP index is keyed by register and direction, so only Przychod
            // payments of the selected register are read. They are then narrowed to those whose
            // DataDokumentu lies within Okres.
            var zaplaty = km.Zaplaty.WgEwidencjaSP[Parms.Rachunek, KierunekPlatnosci.Przychod][new FieldCondition.Contain("DataDokumentu", Parms.Okres)];
            foreach(Zaplata p in zaplaty)
            {
                // Payments are settled one at a time in the order the index returns them.
                FunkcjaWybierzDokumentBSRaport.RozliczZaplate(p);
            }
        }


    }

}
