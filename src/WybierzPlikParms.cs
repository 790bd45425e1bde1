/*
 * Holds the parameters for a file-choosing step: the file path, a sheet count defaulting to 2, and
 * a date range defaulting to FromTo.All. Only setting Plik raises OnChanged. GetListPlik supplies
 * dialog settings titled "Wybierz plik" for picking the file.
 */
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Types;

namespace tordeNor
{
    public class WybierzPlikParms: ContextBase
    {
        private string sciezka;
        private int iloscArk=2;
        private FromTo okres= FromTo.All;
        public WybierzPlikParms(Context cx) : base(cx) { }
        public string Plik
        {
            get { return this.sciezka; }
            set
            {
                this.sciezka = value;
                OnChanged();
            }
        }

        public object GetListPlik()
        {
            return new FileDialogInfo() { Title = "Wybierz plik" };
        }

        public int IloscArkuszy
        {
            get { return this.iloscArk; }
            set
            {
                this.iloscArk = value;
            }
        }



        public FromTo ZakresDat
        {
            get { return this.okres; }
            set
            {
                this.okres = value;
            }
        }
    }
}
