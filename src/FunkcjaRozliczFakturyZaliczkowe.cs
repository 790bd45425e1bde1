/*
 * Settles open balances on ledger account 845 between final-invoice entries and advance-invoice
 * entries that share an advance invoice number. For each unsettled entry whose document has the
 * Koncowa feature, it searches unsettled entries whose document has Zaliczkowa and the same
 * NrFakturyZaliczkowej. It then pairs those whose remaining balance is exactly the negation of the
 * final entry's balance. Each pairing is saved in its own transaction, and failures are only
 * traced, so one failed pair does not stop the others.
 */
using System;
using System.Windows.Forms;

using OfficeOpenXml;
using OfficeOpenXml.Style;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.Drawing;
using Soneta.Ksiega;
using Soneta.Types;

using Soneta.Kasa;
using Soneta.KadryPlace;
using System.Diagnostics;





namespace tordeNor
{
    class FunkcjaRozliczFakturyZaliczkowe
    {

        [Context]
        public Context Cx { get; set; }//Context używany np. do pobrania obiektu z aktualnej sesji programu

        [Action("Rozlicz Zaliczki z Fakturami", Target = ActionTarget.ToolbarWithText, Mode = ActionMode.SingleSession)]
        public void Rozlicz()
        {
            KsiegaModule KM = KsiegaModule.GetInstance(Cx);
            // The account is looked up for the period held in the context. The as cast gives null
            // when the context holds no period.
            KontoBase k845 = KM.Konta.WgOkres[Cx[typeof(OkresObrachunkowy)] as OkresObrachunkowy, "845"];





            Soneta.Ksiega.ZapisKsiegowyTable tabela = KM.ZapisyKsiegowe;
            Soneta.Business.View list = tabela.WgKonto[k845].CreateView();

            // A DataRozliczenia of Date.MaxValue marks entries that are still open;
            // IsVisibleRozlicz uses the same test.
            list.Condition &= new Soneta.Business.FieldCondition.Equal("DataRozliczenia", Soneta.Types.Date.MaxValue);
            list.Condition &= new Soneta.Business.FieldCondition.FieldBool("Dekret.Ewidencja.Features.Koncowa");


            foreach (ZapisKsiegowy koncowa in list)
            {
                string fnr = (string)koncowa.Dekret.Ewidencja.Features["NrFakturyZaliczkowej"];
                Soneta.Business.View fakturylist = tabela.WgKonto[k845].CreateView();

                fakturylist.Condition &= new Soneta.Business.FieldCondition.Equal("DataRozliczenia", Soneta.Types.Date.MaxValue);
                fakturylist.Condition &= new Soneta.Business.FieldCondition.FieldBool("Dekret.Ewidencja.Features.Zaliczkowa");
                fakturylist.Condition &= new Soneta.Business.FieldCondition.Equal("Dekret.Ewidencja.Features.NrFakturyZaliczkowej", fnr);

                foreach (ZapisKsiegowy zaliczkowa in fakturylist)
                {
                    // The match requires exact equality after negation: a final entry with balance
                    // -1000 pairs only with an advance entry of 1000, and partial amounts stay
                    // open.
                    if (zaliczkowa.DoRozliczeniaSaldo == -koncowa.DoRozliczeniaSaldo)
                    {
                        try
                        {
                            using (ITransaction t = Cx.Session.Logout(true))
                            {
                                var r = new Soneta.Ksiega.RozliczenieKsiegowe(zaliczkowa, koncowa);
                                KM.RozliczeniaKS.AddRow(r);
                                t.CommitUI();
                            }

                            Trace.WriteLine("Rozliczono zaliczkę:" + fnr, "Rozliczone Zaliczki 845");
                        }
                        catch (Exception)
                        {
                            Trace.WriteLine("Nie rozliczono zaliczki:" + fnr + " " + zaliczkowa + " " + koncowa, "Błędy rozliczenia zaliczki 845");
                        }
                        
                    }
                }
            }
        }

        /// <summary>
        /// Shows the action only on entries of account 845 that are still unsettled. A null Konto
        /// returns false.
        /// </summary>
        public static bool IsVisibleRozlicz(ZapisKsiegowy zapis)
        {
            return (zapis.Konto != null
                        && zapis.Konto.Symbol == "845"
                        && zapis.DataRozliczenia == Soneta.Types.Date.MaxValue);
        }
    }
}
