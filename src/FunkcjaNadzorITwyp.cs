/*
 * The same "Oznacz NadzórIT" action for equipment (Wyposazenie) records. It writes the form's
 * checkbox into the record's NadzorIT feature in one committed transaction.
 */
using System;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Types;
using Soneta.CRM;
using Soneta.Business.UI;
[assembly: Worker(typeof(tordeNor.FunkcjaNadzorITwyp), typeof(Wyposazenie))]

namespace tordeNor
{
    public class FunkcjaNadzorITwyp
    {
        Context cx;
        WydrukEtykietyParms parms;
        Session ses;
        [Context]
        public Soneta.Business.Context Context
        {
            get { return cx; }
            set { cx = value; }
        }

        [Context]
        public Soneta.SrodkiTrwale.Wyposazenie WP { get; set; }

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
            // The record is cast to Row to open the transaction on its session and to write
            // through the generic Features indexer.
            using (ITransaction t = ((Row)WP).Session.Logout(true))
            {
                ((Row)WP).Features["NadzorIT"] = Parms.Nadzor;
                t.CommitUI();
            }

        }
        /// <summary>
        /// One checkbox, false by default; an unticked box clears the NadzorIT feature.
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
