/*
 * Lets the user pick accounting document headers for a payment and records the choice on it.
 * FunkcjaWybierzDokumentBS.Funkcja builds a RezultatUstawIdBS and calls Init. ZaczytajDokumenty
 * then loads headers for Okres into ElementBS items. An item is flagged as imported when its Id
 * already appears in the "BSIds" feature of a payment in the same register and period. Flagged
 * items are hidden unless PokazZaimportowane is set. WybraneElementy must be assigned before
 * Naglowki, BsIds, BsNumbers or Zapisz are read. FunkcjaTworzOT2 separately creates an OT document
 * for a fixed asset.
 */
using Soneta.Business;
using Soneta.Types;
using Soneta.Kasa;
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.SrodkiTrwale;

[assembly: Worker(typeof(tordeNor.FunkcjaWybierzDokumentBS), typeof(Zaplata))]

namespace tordeNor
{
    public class RezultatUstawIdBS
    {
        /// <summary>
        /// Copies the display fields of one header and keeps the header itself, so Zapisz can pass
        /// it on.
        /// </summary>
        public class ElementBS
        {
            public int Id { get; set; }
            public string NrDokumentu { get; set; }
            public string Dokument { get; set; }
            public string Kontrahent { get; set; }
            public Date Data { get; set; }
            public string NIP { get; set; }
            public dsKsiegowosc.NaglowkiRow Naglowek { get; set; }
            public string SpospobZaplaty { get; set; }
            public bool Zaimportowana { get; set; }
            public decimal Razem { get; set; }

            public ElementBS(dsKsiegowosc.NaglowkiRow nag)
            {
                this.Id = nag.Id;
                this.NrDokumentu = nag.Numer;
                this.Dokument = nag.OpisDok;
                this.Kontrahent = nag.Nazwisko;
                // Any exception from the date cast is swallowed, leaving Data at its default
                // value.
                try
                {
                    this.Data = (Date)nag.DataWystawienia;
                }
                catch
                {
                    // ignored
                }

                this.NIP = nag.NIP;
                this.SpospobZaplaty = nag.SposobZaplaty;
                this.Razem = nag.Razem;
                this.Naglowek = nag;
            }
        }

        public Context Cx;

        public FromTo Okres { get; set; }
        /// <summary>
        /// When imported items are hidden, this returns a new filtered list. Otherwise it returns
        /// the internal list itself.
        /// </summary>
        public List<ElementBS> ListaDokumentow
        {
            get
            {
                if (!pokazZaimportowane)
                {
                    return lista.Where(el => el.Zaimportowana == false).ToList();
                }
                else
                    return lista;

            }
        }

        private List<ElementBS> lista = new List<ElementBS>();
        private bool pokazZaimportowane = false;
        /// <summary>
        /// Records whether the Zaimportowana flags have been computed for the current contents of
        /// lista. ZaczytajDokumenty clears it.
        /// </summary>
        private bool sprawdzane = false;

        public bool PokazZaimportowane
        {
            get
            {
                return this.pokazZaimportowane;
            }
            set
            {
                // Turning the display on runs the import check once if it has not run since the
                // last load. InvokeChanged then asks the session to refresh bound views.
                if (value == true && sprawdzane == false)
                {
                    SprawdzCzyBylImport();
                }

                this.pokazZaimportowane = value;
                Cx.Session.InvokeChanged();
            }
        }

        public RezultatUstawIdBS(Context cx, Zaplata zap)
        {
           Cx = cx;

           this.Zaplata = zap;

           // The default period is the calendar month of the payment's document date.
           Okres = FromTo.Month(zap.DataDokumentu);
        }

        public ElementBS WybranyElement { get; set; }
        public ElementBS[] WybraneElementy { get; set; }
        /// <summary>
        /// Maps the selected elements to their headers in selection order. It needs WybraneElementy
        /// to be set.
        /// </summary>
        public dsKsiegowosc.NaglowkiRow[] Naglowki
        {
            get
            {
                dsKsiegowosc.NaglowkiRow[] nag = new dsKsiegowosc.NaglowkiRow[WybraneElementy.Length];
                int i = 0;
                foreach (ElementBS el in WybraneElementy)
                {
                    nag[i] = el.Naglowek;
                    i++;
                }
                return nag;

            }

        }
        public void Init()
        {
            this.dsKsiegowosc.Init(Cx);
        }
        /// <summary>
        /// Created with the object, but Init must run before ZaczytajDokumenty calls GetNaglowki;
        /// Funkcja does this.
        /// </summary>
        public dsKsiegowosc dsKsiegowosc = new dsKsiegowosc();

        public bool DolaczDoZaplaty { get; set; }

        public Zaplata Zaplata { get; set; }


        /// <summary>
        /// Reload order matters: clear, fetch headers for Okres, rebuild items, reset sprawdzane.
        /// Flags are computed at once only when hidden items must be filtered out.
        /// </summary>
        public void ZaczytajDokumenty()
        {
            this.lista.Clear();
            dsKsiegowosc.GetNaglowki(Okres);
            sprawdzane = false;
            foreach (dsKsiegowosc.NaglowkiRow row in dsKsiegowosc.Naglowki)
            {
                this.lista.Add(new ElementBS(row));
            }
            if (PokazZaimportowane == false)
            {
                SprawdzCzyBylImport();
            }
            Cx.Session.InvokeChanged();
        }

        /// <summary>
        /// Collects distinct nonzero ids from the "BSIds" feature of every payment in the same
        /// register whose DataDokumentu falls in the period. For example, ids [5,0,7] and [7,9]
        /// give [5,7,9].
        /// </summary>
        public static List<int> pobierzListęZaplatBSId(Zaplata Zaplata, FromTo okres)
        {
            KasaModule module = KasaModule.GetInstance(Zaplata.Session);


            SubTable stZaplaty = module.Zaplaty.WgEwidencjaSP[Zaplata.EwidencjaSP][new FieldCondition.Contain("DataDokumentu", okres)];
            List<int> listaBS = new List<int>();

            foreach (Zaplata zap in stZaplaty)
            {
                int[] ids = FunkcjaRozrachujPrzdplatyProfitroom.GetIds((string)zap.Features["BSIds"]);
                foreach (int id in ids)
                {
                    if (id != 0 && !listaBS.Contains(id))
                    {
                        listaBS.Add(id);
                    }
                }
            }
            return listaBS;
        }
        public void SprawdzCzyBylImport()
        {
            if (this.lista != null && this.lista.Count > 0)
            {
                FromTo okr = Okres;
                // An empty or unbounded period is replaced by the span from one month before the
                // first item's date up to that date. If that item's date cast failed, its default
                // value is used instead.
                if (okr == FromTo.Empty || okr == FromTo.All)
                {
                    okr = new FromTo(this.lista[0].Data.AddMonths(-1), this.lista[0].Data);
                }

                List<int> listaBS = pobierzListęZaplatBSId(Zaplata, okr);
                // Every flag is overwritten, so results from an earlier check never linger.
                foreach (ElementBS el in lista)
                {
                    if (listaBS.Contains(el.Id))
                        el.Zaimportowana = true;
                    else
                        el.Zaimportowana = false;

                }
                sprawdzane = true;
            }
        }

        /// <summary>
        /// Each selected Id is followed by "|": ids 12 and 15 give "12|15|", with a trailing
        /// separator.
        /// </summary>
        public string BsIds
        {
            get
            {
                string BS_Ids = "";
                foreach (ElementBS el in WybraneElementy)
                {
                    BS_Ids += el.Id + "|";
                }
                return BS_Ids;
            }
        }
        /// <summary>
        /// Same format as BsIds, built from document numbers.
        /// </summary>
        public string BsNumbers
        {
            get
            {
                string numery = "";
                foreach (ElementBS el in WybraneElementy)
                {
                    numery += el.NrDokumentu + "|";
                }
                return numery;
            }
        }

        public void Zapisz()
        {
            // Hands the selected headers and the DolaczDoZaplaty choice to UstawZaplataBS, with
            // the final argument fixed to true.
            FunkcjaWybierzDokumentBSRaport.UstawZaplataBS(Zaplata, Naglowki, Cx, DolaczDoZaplaty, true);
        }
    }


    public class FunkcjaWybierzDokumentBS
    {
        [ContextAttribute]
        public Context Context { get; set; }

        [ContextAttribute]
        public Zaplata Zaplata { get; set; }

        #region Funkcja
        /// <summary>
        /// Importuje dokumenty Beta.
        /// </summary>
        [Action("Wybierz Dokument Betasi",
             Description = "Importuj Betasi",
             Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText, Icon = ActionIcon.IMPORT, Priority = 1000)]
        public RezultatUstawIdBS Funkcja()
        {
            RezultatUstawIdBS rez = new RezultatUstawIdBS(Context, Zaplata);
            rez.Init();
            return rez;
        }
        #endregion

        #region Funkcja
        /// <summary>
        /// Rozlicza zapłatę.
        /// </summary>
        [Action("Rozlicz Zapłatę",
             Description = "Importuj Betasi",
             Mode = ActionMode.SingleSession, Target = ActionTarget.Toolbar, Icon = ActionIcon.ACCEPT, Priority = 1000)]
        public void RozliczZaplate()
        {
            FunkcjaWybierzDokumentBSRaport.RozliczZaplate(Zaplata);
        }

        /// <summary>
        /// Visibility rule for RozliczZaplate: the payment must be unsettled and have a nonzero
        /// "BSId" feature. If reading or casting the feature throws, the action is hidden.
        /// </summary>
        public static bool IsVisibleRozliczZaplate(Zaplata zap)
        {
            try
            {
                return !zap.Rozliczono && (int)zap.Features["BSId"] != 0;
            }
            catch
            {
                // ignored
            }
            return false;
        }
        #endregion

    }

    #region FunkcjaTworzOT

    /// <summary>
    /// Creates an OT document for the fixed asset behind the history row in context.
    /// IsVisibleFunkcja hides the action once the asset already has an OT.
    /// </summary>
    public class FunkcjaTworzOT2
    {
        [ContextAttribute]
        public Context Context { get; set; }

        [ContextAttribute]
        public SrodekTrwalyHistoria ST { get; set; }

        #region Funkcja
        /// <summary>
        /// Tworzy dokument.
        /// </summary>
        [Action("Twórz OT",
             Description = "Twórz ŚT lub WYP",
             Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText, Icon = ActionIcon.NEW)]
        public DokumentST Funkcja()
        {
            // The document is built outside the transaction and attached to the table inside it.
            DokumentST doc = new OT(ST.Srodek);

            using (var tran = Context.Session.Logout(true))
            {
                SrodkiTrwaleModule module = SrodkiTrwaleModule.GetInstance(Context.Session);
                module.DokumentyST.AddRow(doc);
                tran.CommitUI();
            }
            return doc;
        }
        public static bool IsVisibleFunkcja(SrodekTrwalyHistoria st)
        {
            return st.Srodek.OT == null;
        }
        #endregion

    }
    #endregion

    
}
