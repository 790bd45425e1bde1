/*
 * Menu action for trade documents that switches a sale in series "WB" to the "FVP" definition and
 * keeps its number. A document that is not in the buffer is first moved there in its own committed
 * transaction. A second transaction then swaps the definition and writes the saved number back.
 * The document is left in the buffer.
 */
using System;
using Soneta.Business;
using Soneta.SrodkiTrwale;
using Soneta.Types;
using Soneta.Core;
using Soneta.Kasa;
using Soneta.Handel;

[assembly: Worker(typeof(tordeNor.FunkcjaUstawFVP), typeof(DokumentHandlowy))]

namespace tordeNor
{
    public class FunkcjaUstawFVP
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
        public DokumentHandlowy FV { get; set; }


        [Action("Narzędzia/Ustaw Faktura do paragonu", Description = "Zmienia definicję na Faktura do paragonu (FVP)", Mode = ActionMode.Progress, Icon = ActionIcon.Gratification, Target = ActionTarget.Menu)]
        public void Funkcja()
        {
            // The nested conditions make the action do nothing, without a message, for documents
            // already on FVP, non-sales documents or other series.
            if (FV.Definicja.Symbol != "FVP")
            if (FV.Kategoria == KategoriaHandlowa.Sprzedaz)
                    if (FV.Seria == "WB")
                    {

                        // The number is read before the definition is swapped and written back
                        // after it, so the document keeps its original number under FVP.
                        var numer = FV.Numer.Numer;
                        if (FV.Stan != StanDokumentuHandlowego.Bufor)
                        {
                            using (ITransaction trans = FV.Session.Logout(true))
                            {
                                FV.Stan = StanDokumentuHandlowego.Bufor;
                                trans.CommitUI();
                            }
                        }

                        using (ITransaction trans = FV.Session.Logout(true))
                        {

                            
                            // The definition is looked up by the symbol "FVP" in the module's
                            // document definitions.
                            FV.Definicja = FV.Module.DefDokHandlowych.WgSymbolu["FVP"];
                            FV.Numer.Numer = numer;
                            trans.CommitUI();
                        }

                    }

        }
    }
}
