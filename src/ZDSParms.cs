/*
 * Holds the filter parameters of the "Imprezy" list read by ImprezyViewInfo: period, customer,
 * event name and checked state. Every setter raises OnChanged with empty arguments. The defaults
 * are the month current at construction, no customer, the Niesprawdzone state, and a null event
 * name, which the view treats as any named event.
 */
using System;
using System.Collections.Generic;
using Soneta.Business;
using Soneta.CRM;
using Soneta.Business.UI;
using Soneta.Business.Db;
using Soneta.Types;
using Soneta.SrodkiTrwale;


namespace tordeNor
{
    public class ZDSParms : ContextBase
    {
        private const string Key = "KosztyParms";
        private Soneta.Business.Context cx;
        private Kontrahent knt;
        private string impreza = null;
		private Soneta.Types.FromTo okres = Soneta.Types.FromTo.Month(Soneta.Types.Date.Today);
        private ImprezaStan stan = ImprezaStan.Niesprawdzone;
        public ZDSParms(Soneta.Business.Context context) : base(context) { this.cx = context; }
        public Soneta.Types.FromTo Okres
        {
            get { return this.okres; }
            set
            {
                this.okres = value;
                this.OnChanged(System.EventArgs.Empty);
            }
        }


        public Soneta.CRM.Kontrahent Kontrahent
        {
            get { return this.knt; }
            set
            {
                this.knt = value;
                this.OnChanged(System.EventArgs.Empty);
            }
        }


        /// <summary>
        /// Wszystkie turns off the checked-state filter. Sprawdzone and Niesprawdzone require the
        /// ImprezaSprawdzona feature to be true or false.
        /// </summary>
        public enum ImprezaStan
        {
            Wszystkie = 0,
            Sprawdzone = 1,
            Niesprawdzone = 2
        }
        public string Impreza
        {
            get { return this.impreza; }
            set
            {
                this.impreza = value;
                this.OnChanged(System.EventArgs.Empty);
            }
        }

        public object GetListImpreza()
        {
            // Offers the dictionary values stored under "F.ImprezaGrupowa" as choices for Impreza.
            return BusinessModule.GetInstance(cx.Session).Dictionary.GetValues("F.ImprezaGrupowa");

        }


        public ImprezaStan ImprezaSprawdzona
        {
            get { return this.stan; }
            set
            {
                this.stan = value;
                this.OnChanged(System.EventArgs.Empty);
            }
        }


    }
}
