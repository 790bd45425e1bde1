/*
 * Adds an action to a fixed-asset history entry that creates an OT acquisition document for the
 * entry's asset, adds it to the fixed-asset module in one committed transaction and returns it.
 * The action is shown only while the asset has no OT.
 */
using System;
using System.Drawing;
using Soneta.Business;
using Soneta.Business.UI;

using Soneta.SrodkiTrwale;

[assembly: Worker(typeof(tordeNor.FunkcjaTworzOT), typeof(SrodekTrwalyHistoria))]

namespace tordeNor
{

    public class FunkcjaTworzOT
    {

        [Context]
        public Context Context
        {
            get { return cx; }
            set { cx = value; }
        }

        [Context]
        public SrodekTrwalyHistoria ST { get; set; }
        Context cx;

        [Action("Twórz OT", Description = "Twórz ŚT lub WYP", Mode = ActionMode.SingleSession, Icon = ActionIcon.ArrowGreen, Target = ActionTarget.ToolbarWithText)]
        public DokumentST Funkcja()
        {
            // The document is built before the transaction and only added to the module inside it.
            DokumentST dok = new OT(ST.Srodek);
            using (ITransaction tr = Context.Session.Logout(true))
            {
                SrodkiTrwaleModule mod = SrodkiTrwaleModule.GetInstance(Context.Session);
                mod.DokumentyST.AddRow(dok);
                tr.CommitUI();
            }
            return dok;
        }

        public static bool IsVisibleFunkcja(SrodekTrwalyHistoria st)
        {
            return (st.Srodek.OT == null);
           
        }
    }
}
