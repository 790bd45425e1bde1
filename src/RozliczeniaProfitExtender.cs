/*
 * Holds the filter values of a settlement list and reloads the list from a dsRozliczenia through
 * Odsiez whenever the period, the list kind or the order is set. It keeps the selected row and
 * offers actions that return that row's documents or payment for display. Setting the context
 * creates and initializes the data source, so Cx must be set before anything calls Odsiez.
 */
using System.Collections.Generic;
using Soneta.Types;
using Soneta.Handel;
using Soneta.Business;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Ksiega;
using Soneta.KadryPlace;
using Soneta.Kasa;

namespace tordeNor
{
    public class RozliczeniaProfitExtender
        {
            /// <summary>
            /// Passed unchanged to GetRozliczenia as the kind of rows to load.
            /// </summary>
            public enum RodzajListyType {Wszystko=0, Rozliczone=1, Nierozliczone=2, TylkoDokument=3, TylkoZaplata = 4};

            Rozliczenia.dsRozliczenia ds;

            Context cx;
            [Context]
            public Context Cx 
            {
                get {
                    return cx;
                }
                set
                {
                    // A new data source is built only when a different context arrives. Setting
                    // the same context again keeps the existing one.
                    if (cx != value)
                    {
                        cx = value;
                        ds = new Rozliczenia.dsRozliczenia();
                        ds.Init(Cx);
                    }
                }
                }

            private DokumentHandlowy zlec;
            public DokumentHandlowy Zlecenie
            {
                get { return zlec;}
                set
                {
                    zlec = value;
                    // Reloads on every assignment, even when the same document is set again.
                    Odsiez();
                }
            }

            /// <summary>
            /// Defaults to a one-day period covering yesterday.
            /// </summary>
            private FromTo okres = new FromTo(Date.Today.AddDays(-1), Date.Today.AddDays(-1));
            public FromTo Okres
            {
                get
                {
                    return okres;
                }
                set
                {
                    // Reloads only when the period actually changes.
                    if (okres != value)
                    {
                        okres = value;
                        Odsiez();
                    }
                }
            }

            RodzajListyType rodzaj;
            public RodzajListyType Rodzaj
            {
                get
                {
                    return rodzaj;
                }
                set
                {
                    if (rodzaj != value)
                    {
                        rodzaj = value;
                        Odsiez();
                    }
                }
            }
            

            public List<Rozliczenia.dsRozliczenia.DravonixRozliczenia> Rozliczenia { get; set; }

            public void Odsiez()
            {
                // The list is loaded for the current Okres and Rodzaj. InvokeChanged then makes
                // the view pick up the new list.
                Rozliczenia = ds.GetRozliczenia(Okres, Rodzaj, Cx.Session);
                Cx.Session.InvokeChanged();
            }

            public DokEwidencji PokazZlecenie()
            {
                return SelectedRozliczenie.Dokument;
            }

            public DokEwidencji PokazZlecenie2()
            {
                return SelectedRozliczenie.Dokument2;
            }

            public Zaplata PokazZaplate()
            {
                return SelectedRozliczenie.Zaplata;
            }

            Rozliczenia.dsRozliczenia.DravonixRozliczenia selRozliczenie;
            public Rozliczenia.dsRozliczenia.DravonixRozliczenia SelectedRozliczenie
            {
                get { return selRozliczenie; }
                set
                {
                    selRozliczenie = value;
                    // Notifies the view so that anything bound to the selection is refreshed.
                    Cx.Session.InvokeChanged();
                }
            }

        }
    }
