/*
 * Equipment version of the label-printed action. It writes the form's "Wydruk etykiety" checkbox
 * into the record's Etykieta feature in one committed transaction.
 */
using System;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Types;
using Soneta.CRM;
using Soneta.Business.UI;
[assembly: Worker(typeof(tordeNor.FunkcjaWydrukowanaEtykietaWyp), typeof(Wyposazenie))]

namespace tordeNor
{
    public class FunkcjaWydrukowanaEtykietaWyp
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

        [Action("Oznacz Wydruk Etykiety", Description = "Oznacz Wydruk Etykiety",
Priority = 1000, Icon = ActionIcon.Printer  , Mode = ActionMode.Progress, Target = ActionTarget.ToolbarWithText)]
        public void Funkcja()
        {
            // The record is cast to Row to open the transaction on its session and to use the
            // generic Features indexer.
            using (ITransaction t = ((Row)WP).Session.Logout(true))
            {
                ((Row)WP).Features["Etykieta"] = Parms.Wydrukowana;
                t.CommitUI();
            }

        }
        /// <summary>
        /// Holds one checkbox that is false by default; running the action unticked sets Etykieta
        /// to false.
        /// </summary>
        public class WydrukEtykietyParms : Soneta.Business.ContextBase
        {

            Context cx;

            public WydrukEtykietyParms(Soneta.Business.Context cx) : base(cx)
            {
                this.cx = cx;

            }

            [System.ComponentModel.Description("Wydruk etykiety")]
            public bool Wydrukowana { get; set; }
        }
    }
}
