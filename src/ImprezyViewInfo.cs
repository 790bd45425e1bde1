/*
 * Defines the "Imprezy" list: rows of the "Koszt" tuple on "WFWorkflows", filtered by the ZDSParms
 * placed in the view context. InitContext adds a ZDSParms if none is there, and CreateView builds
 * the view from it, allowing edits but no new rows or updates. ViewCreate filters in two passes.
 * First a database condition on the event features selects tuples; then a loop checks customer,
 * checked state and dispatch date and narrows the view to the Guids that pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.Types;

namespace tordeNor
{
    class ImprezyViewInfo : ViewInfo
    {
        public ImprezyViewInfo()
        {
            this.ResourceName = "Imprezy";
            this.InitContext += this.ImprezyViewInfo_InitContext;
            this.CreateView += this.ImprezyViewInfo_CreateView;

        }

        private void ImprezyViewInfo_InitContext(object sender, ContextEventArgs args)
        {
            args.Context.TryAdd<ZDSParms>(() => new ZDSParms(args.Context));
        }

        private void ImprezyViewInfo_CreateView(object sender, Soneta.Business.CreateViewEventArgs args)
        {
            // Puts the current month into the context as a FromTo. ZDSParms keeps its own Okres,
            // and that is what the filter below reads.
            FromTo ft = Soneta.Types.FromTo.Month(Soneta.Types.Date.Today);
            args.Context.Set(ft);



            ZDSParms parms;
            // Without parameters in the context, no view is assigned.
            if (!args.Context.Get<ZDSParms>(out parms))
                return;
            args.View = this.ViewCreate(parms);
            args.View.AllowNew = false;
            args.View.AllowEdit = true;
            args.View.AllowUpdate = false;
        }

        protected Soneta.Business.View ViewCreate(ZDSParms pars)
        {
            CoreModule CoreInstance = CoreModule.GetInstance(pars.Context.Session);
            RowCondition condition = RowCondition.Empty;
            // A null or empty event name selects any tuple whose ImprezaGrupowa feature is not
            // empty. Otherwise the feature must equal the chosen name.
            if (string.IsNullOrEmpty(pars.Impreza))
            {
                condition &= new FieldCondition.NotEqual("[Features.ImprezaGrupowa]", "");
            }
            else
            {
                condition &= new FieldCondition.Equal("[Features.ImprezaGrupowa]", pars.Impreza);
            }

            if (pars.ImprezaSprawdzona==ZDSParms.ImprezaStan.Sprawdzone)
            {
                condition &= new FieldCondition.Equal("[Features.ImprezaSprawdzona]", true);
            }
            else if (pars.ImprezaSprawdzona == ZDSParms.ImprezaStan.Niesprawdzone)
            {
                condition &= new FieldCondition.Equal("[Features.ImprezaSprawdzona]", false);
            }

            SubTable subTable = CoreInstance.Tuples.WgDefinicja[CoreInstance.TuplesDefs.WgNazwa["WFWorkflows", "Koszt"]][condition];
            Soneta.Business.View view = subTable.CreateView();




            ArrayList guids = new ArrayList();
            foreach (DbTuple dbTuple in subTable)
            {

                // && binds tighter than ||, so with no customer chosen every tuple passes this
                // test. With a customer chosen, the tuple's document and business entity must
                // exist and match it by ID.
                bool warunek = pars.Kontrahent==null || 
                    pars.Kontrahent != null && dbTuple.BasicDocument != null && dbTuple.BasicDocument.BusinessEntity != null && 
                    dbTuple.BasicDocument.BusinessEntity.ID == pars.Kontrahent.ID;

                // Repeats the checked-state filter on the loaded feature value; Wszystkie adds no
                // test.
                if (pars.ImprezaSprawdzona != ZDSParms.ImprezaStan.Wszystkie)
                {
                    if (pars.ImprezaSprawdzona == ZDSParms.ImprezaStan.Sprawdzone)
                    {
                        warunek = warunek && (bool)dbTuple.Features["ImprezaSprawdzona"];
                    }
                    else if (pars.ImprezaSprawdzona == ZDSParms.ImprezaStan.Niesprawdzone)
                    {
                        warunek = warunek && !(bool)dbTuple.Features["ImprezaSprawdzona"];
                    }
                }

                // Both period ends are inclusive. For Okres from 1 March to 31 March, a document
                // dispatched on 31 March passes and one dispatched on 1 April does not. Tuples
                // without a document fail.
                if (pars.Okres != FromTo.All && pars.Okres != FromTo.Empty)
                {
                    warunek = warunek && dbTuple.BasicDocument != null && 
                        dbTuple.BasicDocument.DateOfDispatch >= pars.Okres.From && dbTuple.BasicDocument.DateOfDispatch <= pars.Okres.To;
                }

                if (warunek)
                {
                    guids.Add(dbTuple.Guid);
                }
            }
            // The final view keeps only rows whose Guid was collected in the loop.
            view.Condition &= new FieldCondition.In("Guid", guids.ToArray());
            return view;
        }
    }
}
