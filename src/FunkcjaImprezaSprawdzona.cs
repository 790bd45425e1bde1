/*
 * Registers a worker for tuple rows whose menu action sets the "ImprezaSprawdzona" feature to the
 * chosen checkbox value. It applies to every tuple of the "WFWorkflows"/"Koszt" definition whose
 * "ImprezaGrupowa" feature equals the chosen event. The host fills Context and Parms before the
 * action runs, and the parameter class offers the events of the "F.ImprezaGrupowa" dictionary as
 * choices.
 */
using Soneta.Business;
using Soneta.Core;
using Soneta.Core.DbTuples;
using System;
using System.Collections.Generic;

[assembly: Worker(typeof(tordeNor.FunkcjaImprezaSprawdzona), typeof(DbTuple))]

namespace tordeNor
{
    public class FunkcjaImprezaSprawdzona
    {
        Context cx;

        [Context]
        public Context Context
        {
            get { return cx; }
            set { cx = value; }
        }

        public class ImprezaSprawdzonaParms : ContextBase
        {
            public ImprezaSprawdzonaParms(Context cx) : base(cx)
            {
            }
            [Required]
            public string Impreza { get; set; }
            /// <summary>
            /// Returns the values of the "F.ImprezaGrupowa" dictionary of the current session as
            /// the choices for Impreza.
            /// </summary>
            public Object GetListImpreza()
            {
                return Soneta.Business.Db.BusinessModule.GetInstance(Context.Session).Dictionary.GetValues("F.ImprezaGrupowa");
            }
            public bool Sprawdzona { get; set; }
        }


        ImprezaSprawdzonaParms parms;
        [Context]
        public ImprezaSprawdzonaParms Parms
        {
            get
            {
                return parms;
            }
            set
            {
                parms = value;
            }
        }
        [Action("Oznacz Imprezę", Target = ActionTarget.Menu | ActionTarget.ToolbarWithText, Priority = 1000, Icon = ActionIcon.Sound, Mode = ActionMode.SingleSession, Description = "Impreza Sprawdzona")]
        public void Funkcja()
        {
            CoreModule core = CoreModule.GetInstance(cx);
            RowCondition rc = new FieldCondition.Equal("Features.ImprezaGrupowa", this.parms.Impreza);
            // The tuple table is picked by definition name and then narrowed with rc, so only
            // tuples of that one definition and event are read.
            var subTabela = core.Tuples.WgDefinicja[core.TuplesDefs.WgNazwa["WFWorkflows", "Koszt"]][rc];
            // All feature writes happen inside one edit transaction, so the single CommitUI below
            // saves them together.
            using (ITransaction t = cx.Session.Logout(true))
            {
                foreach (DbTuple item in subTabela)
                {
                    item.Features["ImprezaSprawdzona"] = Parms.Sprawdzona;
                }
                t.CommitUI();
            }
        }

    }

}
