/*
 * Adds an action to incoming payments that marks the payment as not settled and attaches an
 * analytical description element with dimension "2" and symbol "215". Both changes are made in one
 * committed transaction.
 */
using System;
using Soneta.Business;
using Soneta.Business.UI; //dla akcji
using Soneta.Business.Db; //dla akcji
using Soneta.Types;
using Soneta.Kasa;
using Soneta.Ksiega;

[assembly: Worker(typeof(tordeNor.FunkcjaUstawJakoZaliczke), typeof(Wplata))]

namespace tordeNor
{
    class FunkcjaUstawJakoZaliczke
    {
        [Context]
        public Context Context { get; set; }


        [Context]
        public Wplata Wplata { get; set; }
 
        [Action("Ustaw jako zaliczka", Icon = ActionIcon.Set, Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public void UstawJakoZaliczke()
        {
            using (ITransaction t = Wplata.Session.Logout(true))
            {
                Wplata.Rozliczana = false;

                KsiegaModule mod = KsiegaModule.GetInstance(Wplata.Session);
                ElementOpisuZrodla eoz = new ElementOpisuZrodla(Wplata);
                mod.OpisAnalityczny.AddRow(eoz);
                // The dimension and symbol are fixed, so every payment marked this way gets the
                // same pair.
                eoz.Wymiar = "2";
                eoz.Symbol ="215";
     
                t.CommitUI();
            }
        }
    }
}
