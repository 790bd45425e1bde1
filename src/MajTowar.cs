/*
 * Gives a stock item two related lists. One holds the fixed assets whose "Towar" feature points at
 * it. The other holds the devices indexed by that item. MajTwrExtender builds a new MajTwrWorker
 * on each read and passes its own item, so both classes return the same views.
 */
using Soneta.Business;
using Soneta.Towary;
using Soneta.SrodkiTrwale;
using Soneta.Zadania;
namespace tordeNor
{
    public class MajTwrExtender
    {
        [Context]
        public Towar Towar { get; set; }


        public View SrodkiTrwale
        {
            get
            {
                MajTwrWorker worker = new MajTwrWorker();
                worker.Towar = this.Towar;
                return worker.SrodkiTrwale;
            }
        }
        public View Urzadzenia
        {
            get
            {
                MajTwrWorker worker = new MajTwrWorker();
                worker.Towar = this.Towar;
                return worker.Urzadzenia;
            }
        }
    
    }

    public class MajTwrWorker
    {
        [Context]
        public Towar Towar { get; set; }


        public View SrodkiTrwale
        {
            get
            {
                SrodkiTrwaleModule module = SrodkiTrwaleModule.GetInstance(Towar.Session);
                // The condition narrows the index's subtable and is also added to the view's own
                // condition, so only assets linked to this item are shown.
                RowCondition rc = new FieldCondition.Equal("Features.Towar", Towar);
                View v = module.SrodkiTrwale.WgNumeruInwentarzowego[rc].CreateView();
                v.Condition &= rc;
                return v;
            }
        
        }

        public View Urzadzenia
        {
            get
            {
                ZadaniaModule module = ZadaniaModule.GetInstance(Towar.Session);
                // Devices come from the index keyed by item, so a device appears only if its Towar
                // field is this item.
                return module.Urzadzenia.WgTowar[Towar].CreateView();
            }
        
        }

    }
}
