/*
 * Adds a toolbar action to fixed-asset rows. It copies the form's "Nadzór IT" checkbox into the
 * row's NadzorIT feature and commits that one change in an editable transaction.
 */
using System;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Types;
using Soneta.CRM;
using Soneta.Business.UI;
[assembly: Worker(typeof(tordeNor.FunkcjaNadzorIT), typeof(SrodekTrwalyBase))]

namespace tordeNor
{
    public class FunkcjaNadzorIT
    {
        Context cx;
        WydrukEtykietyParms parms;
        [Context]
        public Soneta.Business.Context Context
        {
            get { return cx; }
            set { cx = value; }
        }

        [Context]
        public Soneta.SrodkiTrwale.SrodkiTrwaleModule.SrodekTrwalyBaseRow ST { get; set; }

        [Context]
        public WydrukEtykietyParms Parms
        {
            get { return parms; }
            set { parms = value; }
        }

        [Action("Oznacz NadzórIT", Description = "Oznacz NadzórIT",
Priority = 1000, Icon = ActionIcon.CogArrow  , Mode = ActionMode.Progress, Target = ActionTarget.ToolbarWithText)]
        public void Funkcja()
        {
            // The asset row is cast to Row to reach its Session and Features.
            using (ITransaction t = ((Row)ST).Session.Logout(true))
            {
                ((Row)ST).Features["NadzorIT"] = Parms.Nadzor;
                t.CommitUI();
            }

        }
        /// <summary>
        /// The form holds a single checkbox that starts false, so running the action without
        /// ticking it writes false to the feature.
        /// </summary>
        public class WydrukEtykietyParms : Soneta.Business.ContextBase
        {

            Context cx;

            public WydrukEtykietyParms(Soneta.Business.Context cx) : base(cx)
            {
                this.cx = cx;

            }

            [System.ComponentModel.Description("Nadzór IT")]
            public bool Nadzor { get; set; }
        }
    }
}
