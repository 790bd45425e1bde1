/*
 * Adds a menu action on a payment that puts the chosen account's symbol into the payment's
 * analytic description under the chosen dimension. The action reads a dimension and an account
 * from ZplataOpisParms. It rewrites the symbol of every existing element on that dimension whose
 * symbol differs. Only when no element uses the dimension does it add a new element for the whole
 * payment amount. Each change runs in its own transaction that is committed through the UI.
 */
using System;
using Soneta.Kasa;
using Soneta.Business;
using Soneta.Types;
using Soneta.Business.UI;
using Soneta.Ksiega;
using Soneta.Core;

[assembly: Worker(typeof(tordeNor.FunckjaZaplataDodajOpis), typeof(Zaplata))]

namespace tordeNor
{
    public class ZplataOpisParms : ContextBase
    {
        private string sciezka;

        public ZplataOpisParms(Context cx) : base(cx)
        {

        }
        public string Wymiar { get; set; }
        public Konto Konto { get; set; }
    }


    public class FunckjaZaplataDodajOpis
    {
        [Context]
        public ZplataOpisParms Parms { get; set; }
        [Context]
        public Context Cx { get; set; }
        [Context]
        public Zaplata Zaplata { get; set; }


        [Action("Dodaj Opis analityczny zapłaty",
        Priority = 1000,
        Mode = ActionMode.RunOne,Target=ActionTarget.Menu)]
        public void Funkcja()
        {
            // Nothing is done without an account or a dimension.
            if (Parms.Konto != null && !string.IsNullOrEmpty(Parms.Wymiar))
            {
                // Set when at least one element already uses the dimension, so that no second
                // element is added for it.
                var ok = false;

                foreach (ElemOpisuAnalitycznego el in Zaplata.OpisAnalityczny)
                {
                    if (el.Wymiar == Parms.Wymiar)
                    {
                        ok = true;

                        // A transaction is opened only when the symbol differs, so elements that
                        // already hold the account symbol are left untouched.
                        if (el.Symbol != Parms.Konto.Symbol)
                        {
                            using (ITransaction t = Zaplata.Session.Logout(true))
                            {
                                el.Symbol = Parms.Konto.Symbol;
                                t.CommitUI();
                            }
                        }
                    }
                }
                if (!ok)
                {
                    using (ITransaction t = Cx.Session.Logout(true))
                    {
                        var km = KsiegaModule.GetInstance(Zaplata.Session);
                        // The new element is tied to the payment and added to the ledger module's
                        // analytic-description table before its amount, dimension and symbol are
                        // set. It takes the full Kwota, so one element covers the whole payment.
                        var zr = new ElementOpisuZrodla(Zaplata);
                        km.OpisAnalityczny.AddRow(zr);
                        zr.Kwota = Zaplata.Kwota;

                        zr.Wymiar = Parms.Wymiar;
                        zr.Symbol = Parms.Konto.Symbol;
                        t.CommitUI();
                    }
                }
            }

        }

    }
}
