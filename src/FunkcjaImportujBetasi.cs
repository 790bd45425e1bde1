/*
 * Adds an import action to register documents. It collects a period and a sales register
 * definition through a parameter object from the context. It hands both to a
 * RezultatImportuBetasi, calls Init on that result and returns it, so the parameters must be set
 * before the action runs.
 */
using System;
using System.Drawing;


using Soneta.Business;
using Soneta.Types;
using Soneta.Tools;
using Soneta.Kasa;
using Soneta.CRM;
using Soneta.Workflow.Dms;
using Soneta.Business.UI;
using Soneta.Zadania;
using Soneta.Acc;
using Soneta.Ksiega;
using Soneta.Business.Query;
using Soneta.Ewidencja.UI;
using Soneta.Handel;
using Soneta.Core;

[assembly: Worker(typeof(tordeNor.FunkcjaImportujBetasi), typeof(DokEwidencji))]

namespace tordeNor
{
public class FunkcjaImportujBetasi
    {
        
        /// <summary>
        /// The parameter form keeps its own context so the definition list can reach the core
        /// module of the current session.
        /// </summary>
        public class ImportBetaSiParms : ContextBase
        {
            Context cx;

            public ImportBetaSiParms(Context cx) : base(cx)
            {
                this.cx = cx;
            }

            /// <summary>
            /// The default period is the whole calendar month before the current one, fixed when
            /// the parameter object is created; any day in March gives all of February.
            /// </summary>
            FromTo okres = FromTo.Month(Date.Today.AddMonths(-1));
            public FromTo Okres {
                get { return okres; }
                set {okres =  value; }
            }
            DefinicjaDokumentu def;
            public DefinicjaDokumentu DefinicjaEwidencji {
                get { return def; }
                set { def = value; }
            }

            /// <summary>
            /// The definition picker lists only sales register definitions (SprzedażEwidencja).
            /// </summary>
            public object GetListDefinicjaEwidencji() {
                var module = CoreModule.GetInstance(cx);
                return module.DefDokumentow.WgTypu[TypDokumentu.SprzedażEwidencja].CreateView();
            }

        }
        

        Context cx;
        [Context]
        public Context Context {
            get { return cx; }
            set {
                cx = value;
            }
        }
        [Context]
        public ImportBetaSiParms Parms {
            get { return parms; }

            set {
                parms = value;
            }

        }
        ImportBetaSiParms parms;

        [Action("Importuj Betasi", Description = "Importuj Betasi", Priority = 1000, Icon = ActionIcon.Money,
        Mode= ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public RezultatImportuBetasi Funkcja() {
            // A definition the user did not pick is passed on as null; the result object receives
            // the period and definition exactly as the form holds them.
            RezultatImportuBetasi result = new RezultatImportuBetasi(cx, Parms.Okres,Parms.DefinicjaEwidencji);
            // Init is called before returning, so the caller receives an already initialised
            // result.
            result.Init();
            return result;
        }
    }
}
