/*
 * Holds the file path for both MC import actions, which read it as Sciezka. Setting the path
 * raises OnChanged, and GetListSciezka supplies a file dialog with default extension "ndf" for
 * choosing it.
 */
using System;
using Soneta.Tools;
using Soneta.Types;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Business.Db;
using Soneta.Kadry;
using Soneta.Kasa;
using Soneta.KadryPlace;
using Soneta.CRM;
using Soneta.Ksiega;
using Soneta.Handel;
using Soneta.Zadania;
using Soneta.EwidencjaVat;


namespace tordeNor
{
    public class ImportMCParms : ContextBase
    {
        public ImportMCParms(Context cx)
            : base(cx)
        {
        }

        private string sciezka;
        [Priority(1)]
        [Caption(@"Ścieżka pliku")]
        public string Sciezka
        {
            get
            {
                return sciezka;
            }
            set
            {
                sciezka = value;
                OnChanged(EventArgs.Empty);
            }
        }

        public object GetListSciezka()
        {
            return new FileDialogInfo { Title = "Wybierz plik", DefaultExt = @"ndf" };
        }
    }
}
