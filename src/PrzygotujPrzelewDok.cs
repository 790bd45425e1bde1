/*
 * Adds a purchase-register action that builds transfer orders for the current purchase entry. It
 * hands the entry to the library's transfer calculation worker with the parameters supplied by the
 * host and returns that worker's result.
 */
using Soneta.Business;
using Soneta.CRM;
using Soneta.Kasa;
using Soneta.Core;
using System;
using Soneta.EwidencjaVat;

[assembly: Worker(typeof(tordeNor.PrzygotujPrzelewDok), typeof(ZakupEwidencja))]

namespace tordeNor
{
    public class PrzygotujPrzelewDok
    {
        Context cx;
        [Context]
        public Context Context
        {
            get { return cx; }
            set { cx = value; }
        }
        [Context]
        public DokEwidencji Dokument { get; set; }
        [Context]
        public NaliczaniePrzelewowCore.Params Parms { get; set; }
        [Action("Przygotuj Przelew", Target = ActionTarget.Menu | ActionTarget.ToolbarWithText, Mode = ActionMode.ReadOnlySession, Description = "Przygotuj Przelew")]
        public Object PrzygotujPrzelew()
        {
            // Uses the purchase record from the context, which the host sets with Dokument.
            ZakupEwidencja ze = (ZakupEwidencja)Context[typeof(ZakupEwidencja)];
            // The worker gets a one-element array, so only this entry is processed, and Parms is
            // passed on unchanged.
            NaliczaniePrzelewowEwidencjaWorker nal = new NaliczaniePrzelewowEwidencjaWorker();
            nal.DokEwidencji = new DokEwidencji[] { ze };
            nal.Pars = Parms;
            return nal.Nalicz();
        }

    }
}
