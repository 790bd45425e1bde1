/*
 * Menu action that deletes every payment of a register document. A document that has payments and
 * is not in the buffer is first moved to the buffer in its own committed transaction. A second
 * transaction then deletes the payments, and the document stays in the buffer.
 */
using System;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Types;
using Soneta.Core;
using Soneta.Kasa;
using Soneta.Handel;

[assembly: Worker(typeof(tordeNor.FunkcjaUsunPlatnosciEwidencja), typeof(DokEwidencji))]

namespace tordeNor
{
    public class FunkcjaUsunPlatnosciEwidencja
    {
        Context cx;
        Session ses;
        [Context]
        public Soneta.Business.Context Context
        {
            get { return cx; }
            set { cx = value; }
        }

        [Context]
        public DokEwidencji Dok { get; set; }


        [Action("Narzędzia/Usuń płatność z dokumentu", Description = "Usuwa płatności z dokumentu", Mode=ActionMode.Progress, Icon = ActionIcon.Gratification,  Target = ActionTarget.Menu)]
                    public void Funkcja()
        {
            // The state changes only when there are payments; with none, the delete loop runs
            // empty and nothing changes.
            if (Dok.Platnosci.Count > 0)
            {
                if (Dok.Stan != StanEwidencji.Bufor)
                {
                    using (ITransaction trans = Dok.Session.Logout(true))
                    {
                        Dok.Stan = StanEwidencji.Bufor;
                        trans.CommitUI();
                    }
                }
            }
            using (Soneta.Business.ITransaction t = Dok.Session.Logout(true))
            {
                // The payments are copied into a list first, so deleting them does not change the
                // collection being looped over.
                foreach (Platnosc platnosc in new System.Collections.Generic.List<Platnosc>(Dok.Platnosci))
                {
                    platnosc.Delete();


                }
                t.CommitUI();
            }
        }
    }
}
