/*
 * Defines the WFKosztyST list. InitContext adds a KosztySTParms when the context has none.
 * CreateView uses those parameters' session to build a view of relations whose tuple definition
 * symbol is KOSZT and whose relation definition is SrodkiTrwale.
 */
using System.Collections.Generic;
using Soneta.Business;
using Soneta.Core.DbTuples;
using Soneta.Core;


namespace tordeNor
{
    class WFKosztySTViewInfo : ViewInfo
    {
        public WFKosztySTViewInfo()
        {
            base.ResourceName = "WFKosztyST";
            base.InitContext += new ContextEventHandler(this.WFKosztySTViewInfo_InitContext);
            base.CreateView += new CreateViewEventHandler(this.WFKosztySTViewInfo_CreateView);
        }
        private void WFKosztySTViewInfo_InitContext(object sender, ContextEventArgs args)
        {
            args.Context.TryAdd<KosztySTParms>((() => new KosztySTParms(args.Context)));
        }

        private void WFKosztySTViewInfo_CreateView(object sender, CreateViewEventArgs args)
        {
            // Puts the current month into the context as a FromTo before the view is built.
            Soneta.Types.FromTo y = Soneta.Types.FromTo.Month(Soneta.Types.Date.Today);
            args.Context.Set(y);


            KosztySTParms pars;
            // Without parameters in the context, no view is created.
            if (!args.Context.Get<KosztySTParms>(out pars)) return;
            args.View = this.ViewCreate(pars);
            args.View.AllowNew = false;
            args.View.AllowEdit = true;
            args.View.AllowUpdate = false;
        }

        protected View ViewCreate(KosztySTParms pars)
        {
            CoreModule coreModule = CoreModule.GetInstance(pars.Session);

            var condition = new FieldCondition.Equal("DbTuple.Definicja.Symbol", "KOSZT") & new FieldCondition.Equal("Definicja.Name", "SrodkiTrwale");

            // The same condition selects the index slice and is also ANDed into the view's own
            // Condition.
            var omView = coreModule.TuplesRelations.WgDefinicja[condition].CreateView();
            omView.Condition &= new FieldCondition.Equal("DbTuple.Definicja.Symbol", "KOSZT") & new FieldCondition.Equal("Definicja.Name", "SrodkiTrwale");

            return omView;
        }
    }
}
