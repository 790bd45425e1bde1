/*
 * Parameters for the fixed-asset cost view: a contractor and a period that defaults to the current
 * month. Both setters raise OnChanged.
 */
using System;
using Soneta.Business;
using Soneta.Types;
using Soneta.CRM;

namespace tordeNor
{
    public class KosztySTParms : ContextBase
    {
        const string Key = "KosztySTParms";

        Context cx;


        
        Kontrahent knt;
        /// <summary>
        /// Date.Today is read per instance, so the default is the month current when the parameters
        /// are created.
        /// </summary>
        FromTo okres = Soneta.Types.FromTo.Month(Date.Today);
        public KosztySTParms(Context context) : base(context)
        {
            cx = context;
        }

        public FromTo Okres
        {
            get
            {
                return okres;
            }
            set
            {
                okres = value;
                OnChanged(EventArgs.Empty);
            }
        }

        public Kontrahent Kontrahent
        {
            get
            {
                return knt;
            }
            set
            {
                knt = value;
                OnChanged(EventArgs.Empty);
            }
        }
    }
}
