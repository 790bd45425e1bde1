/*
 * Adds a "Wpisz stawkę" action to employees. Its nested parameter form picks a month from the list
 * view's period, decides whether the employee has a job (etat) in that month, and loads the rate,
 * hours and amount from dated history features. While the user edits, changing the hours or the
 * rate recomputes the amount. Running the action writes the changed rate and hours at the month's
 * first day. For a job holder it then books the amount as a "Premia" allowance. Otherwise it
 * stores the amount as KwotaWyplaty and moves the matching contract's value by the change.
 */
using System;
using System.Linq;
using Soneta.Business;
using Soneta.Types;
using Soneta.Tools;
using Soneta.Kadry;
using Soneta.Kadry.Forms;
using Soneta.Core;
using Soneta.Business.UI;
using System.Diagnostics;
using System.ComponentModel;

[assembly: Worker(typeof(tordeNor.FunkcjailoscGodzin), typeof(Pracownik))]

namespace tordeNor
{
    /// <summary>
    /// Context, Parms and Pracownik are marked ContextAttribute so the worker can be given them
    /// from the employee's context; Funkcja reads all three.
    /// </summary>
    public class FunkcjailoscGodzin
    {
        Soneta.Business.Context cx;
        Pracownik pracownik;
        IloscGodzinParms parms;

        [ContextAttribute]
        public Soneta.Business.Context Context
        {
            get { return cx; }
            set { cx = value; }
        }

        [ContextAttribute]
        public IloscGodzinParms Parms
        {
            get { return parms; }
            set { parms = value; }
        }

        [ContextAttribute]
        public Pracownik Pracownik
        {
            get { return pracownik; }
            set { pracownik = value; }
        }

        [Action("Wpisz stawkę", Description = "Wpisz stawkę",
            Priority = 1000, Icon = ActionIcon.Gratification, Mode = ActionMode.Progress, Target = ActionTarget.ToolbarWithText)]

        public void Funkcja()
        {
            // Every change below is made in one editable transaction and saved together by
            // CommitUI at the end of the block.
            using (ITransaction t = pracownik.Session.Logout(true))
            {
                // Reads the rate in force on the month's first day. A new history entry is written
                // only when the form value differs, so an unchanged rate adds nothing.
                Currency aktStawka = (Currency)Pracownik.Features["Stawka", Parms.Miesiac.FirstDay];
                
                if (aktStawka != Parms.Stawka)
                {
                    ((HistoryFeature)Pracownik.Features["Stawka"])[Parms.Miesiac.FirstDay] = Parms.Stawka;
                }

                // Hours follow the same rule as the rate; the cast assumes the IloscGodzin feature
                // holds a decimal.
                decimal aktgodz = (decimal)Pracownik.Features["IloscGodzin", Parms.Miesiac.FirstDay];
                if (aktgodz != Parms.IloscGodzin)
                {
                    ((HistoryFeature)Pracownik.Features["IloscGodzin"])[Parms.Miesiac.FirstDay] = Parms.IloscGodzin;
                }

                // For a job holder the amount goes through FunkcjaImportujDodatki.dodajDodatek as
                // a "Premia" over the whole month, and the KwotaWyplaty feature and the contracts
                // are left as they are.
                if (Parms.PracownikEtat)
                {
                    FunkcjaImportujDodatki.dodajDodatek(Pracownik, "Premia", Parms.Kwota, Parms.Miesiac.ToFromTo());             
                }

                else
                {
                    // The current amount is the value at the first listed history date that falls
                    // inside the month. If no date matches, it stays zero.
                    Currency aktKwota = Currency.Zero;
                    HistoryFeature wyplaty = (HistoryFeature)Pracownik.Features["KwotaWyplaty"];
                    foreach (Date wyplaty_data in wyplaty.Dates)
                    {
                        Trace.WriteLine(wyplaty_data + "aktKwota  " + (Currency)Pracownik.Features["KwotaWyplaty", wyplaty_data], "Dodaj stawkę");
                        if (Parms.Miesiac.ToFromTo().Contains(wyplaty_data))
                        {
                            Trace.WriteLine("to jest ta kwota " + wyplaty_data);
                            aktKwota = (Currency)Pracownik.Features["KwotaWyplaty", wyplaty_data];
                            break;
                        }
                    }
                    Trace.WriteLine("aktKwota  " + aktKwota, "Dodaj stawkę");

                    // Only a real change writes the new amount at the month's first day and goes
                    // on to adjust the contract.
                    if (aktKwota != Parms.Kwota)
                    {
                        ((HistoryFeature)Pracownik.Features["KwotaWyplaty"])[Parms.Miesiac.FirstDay] = Parms.Kwota;


                        //umowa stara
                        Umowa umowa_stara = null;
                        // A contract matches if its period covers the month's first day or starts
                        // inside the month. The loop does not stop, so the last match in Umowy
                        // order wins.
                        foreach (var umowa in Pracownik.Umowy)
                        {
                            if (umowa.Okres.From <= Parms.Miesiac.FirstDay  && umowa.Okres.To >= Parms.Miesiac.FirstDay || umowa.Okres.From >= Parms.Miesiac.FirstDay && umowa.Okres.From <= Parms.Miesiac.LastDay)
                            {
                                umowa_stara = umowa;
                            }
                        }

                        if (umowa_stara != null)//poprzednia umowa istnieje
                        {
                            //ustalenie nowej wartosci umowy starej
                            Currency ust_wartosc = new Currency(umowa_stara.Wartosc.Value + (Parms.Kwota.Value - aktKwota.Value));
                            Trace.WriteLine("Dotychczasowa wartosc " + umowa_stara.Wartosc + " nowa wartość :" + ust_wartosc, "Dodaj stawkę");
                            umowa_stara.Wartosc = ust_wartosc;
                        }
                    }
                }

                t.CommitUI();
                    } 
        }



        /// <summary>
        /// Returns true for every employee.
        /// </summary>
        public static bool IsVisibleFunkcja(Pracownik dok)
        {
                return true;
        }

        /// <summary>
        /// Parameter form for the action. Its fields hold the edited values, and each setter calls
        /// OnChanged so the form sees the new state.
        /// </summary>
        public class IloscGodzinParms : Soneta.Business.ContextBase
        {


            Pracownik p;
            YearMonth miesiac;
            Currency stawka;
            Currency kwota;
            bool pracownikEtat = false;
            bool ustawioneRecznie = false;
            decimal iloscGodzin = 0;

            /// <summary>
            /// Example of the month rule: with a login date of 15 March and no usable period, the
            /// month is February. SprawdzCzyEtatowy must run before OdswiezInfo, because
            /// OdswiezInfo picks the rate source from PracownikEtat.
            /// </summary>
            public IloscGodzinParms(Soneta.Business.Context cx )
                : base(cx)
            {
                p = (Pracownik)cx[typeof(Pracownik)];
               

                if (cx.Contains(typeof(KadryZleceniobiorcyViewInfo.ZlParams)))
                {
                    KadryZleceniobiorcyViewInfo.ZlParams pars = (KadryZleceniobiorcyViewInfo.ZlParams)cx[typeof(KadryZleceniobiorcyViewInfo.ZlParams)];
                    // A view period of All or Empty carries no month, so these cases fall back to
                    // the month before the login date.
                    if (pars.Okres != FromTo.All && pars.Okres != FromTo.Empty)
                    {
                        miesiac = new YearMonth(pars.Okres.To); 
            
                    }
                    else
                    {
                        miesiac = new YearMonth(base.Session.Login.CurrentDate.AddMonths(-1));
                    }
                }else if (cx.Contains(typeof(KadryPracownicyViewInfo.PrParams)))
                {
                    KadryPracownicyViewInfo.PrParams pars = (KadryPracownicyViewInfo.PrParams)cx[typeof(KadryPracownicyViewInfo.PrParams)];
                    if (pars.Okres != FromTo.All && pars.Okres != FromTo.Empty)
                    {
                        miesiac = new YearMonth(pars.Okres.To);

                    }
                    else
                    {
                        miesiac = new YearMonth(base.Session.Login.CurrentDate.AddMonths(-1));
                    }
                }
                else
                {
                    miesiac = new YearMonth(base.Session.Login.CurrentDate.AddMonths(-1));
                }
                SprawdzCzyEtatowy();
                OdswiezInfo();
            }


            /// <summary>
            /// Switching the flag reloads the rate, hours and amount from the employee's data. Any
            /// values the user typed into the form are lost.
            /// </summary>
            public bool PracownikEtat
            {
                get
                {
                    return pracownikEtat;
                }
                set
                {
                    pracownikEtat = value;
                    ustawioneRecznie = true;
                    this.OdswiezInfo();
                    this.OnChanged(EventArgs.Empty);

                }
            }


            /// <summary>
            /// Takes the job record in force on the month's last day. The employee counts as a job
            /// holder if its period covers the first day or starts within the month. It sets the
            /// field directly, so no refresh or OnChanged follows.
            /// </summary>
            public bool SprawdzCzyEtatowy()
            {
                FromTo okres_etatu = ((PracHistoria)p[Miesiac.LastDay]).Etat.Okres;
                pracownikEtat = okres_etatu.From <= Miesiac.FirstDay && okres_etatu.To >= Miesiac.FirstDay || okres_etatu.From > Miesiac.FirstDay && okres_etatu.From <= Miesiac.LastDay;
                return pracownikEtat;
            }


            [Priority(10)]
            public Soneta.Types.YearMonth Miesiac
            {
                get
                {
                    return miesiac;
                }
                set
                {
                    // A new month reloads the values, but PracownikEtat is not worked out again
                    // for it.
                    miesiac = value;                  
                    this.OdswiezInfo();
                    this.OnChanged(EventArgs.Empty);

                }
            }

            /// <summary>
            /// Returns the value at the first listed history date inside the month, or null if
            /// there is none. The Miesiac parameter hides the property of the same name.
            /// </summary>
            public object GetFeaturesInMonth(Soneta.Types.YearMonth Miesiac, string featureName, Soneta.Business.Row obiekt)
            {
                object wartosc = null;
                HistoryFeature features = (HistoryFeature)obiekt.Features[featureName];
                foreach (Date data in features.Dates)
                {
                    if (Miesiac.ToFromTo().Contains(data) == true)
                    {
                        wartosc = obiekt.Features[featureName, data];

                        break;
                    }
        
                }
                return wartosc;
            }

     

            /// <summary>
            /// Hours and amount count only if their history has an entry inside the month,
            /// otherwise they are zero. The non-job rate is the history value in force on the first
            /// day, even if it was set earlier.
            /// </summary>
            private void OdswiezInfo()
            {
                if (PracownikEtat)
                {
                    // For a job holder the rate comes from the pay grade (Zaszeregowanie) of the
                    // job in force on the month's last day.
                    stawka = ((PracHistoria)p[Miesiac.LastDay]).Etat.Zaszeregowanie.Stawka;
                }
                else
                {
                    stawka = (Currency)p.Features["Stawka", Miesiac.FirstDay];
                }


                object wartosc = this.GetFeaturesInMonth(Miesiac, "IloscGodzin", p);
                if (wartosc != null)
                {
                    iloscGodzin = (decimal)wartosc;
                }else
                {
                    iloscGodzin = 0;
                }

        

                object wartosc2 = this.GetFeaturesInMonth(Miesiac, "KwotaWyplaty", p);
                if (wartosc2 != null)
                {
                    kwota = (Currency)wartosc2;
                }
                else
                {
                    kwota = (Currency)0.00m;
                }



            }

            [Priority(20)]
            public Soneta.Types.Currency Stawka
            {
                get
                {
                    return stawka;
                }
                set
                {
                    stawka = value;

                    //modyfikacja kwoty w zaleznosci od stawki
                    kwota = (Currency)(Stawka * iloscGodzin);

                    this.OnChanged(EventArgs.Empty);
                }
            }



            public bool IsReadOnlyStawka()
            {
                // The rate counts as read-only for a job holder, because it comes from the pay
                // grade.
                return this.PracownikEtat;
            }


            [Priority(40)]
            public Soneta.Types.Currency Kwota
            {
                get
                {
                    return this.kwota;
                }
                set
                {
                    // A typed amount is kept until the rate or hours change again, which
                    // overwrites it.
                    kwota = value;
                    this.OnChanged(EventArgs.Empty);
                }
            }

            [Priority(30)]
            public decimal IloscGodzin
            {
                get
                {
                    return iloscGodzin;
                }
                set
                {
                    iloscGodzin = value;


                    if (PracownikEtat == false)
                    {
                        kwota = (Currency)(Stawka * iloscGodzin);
                    }
                    else
                    {
                        // A job holder's rate is monthly, so it is made hourly by dividing by 168,
                        // then rounded to one decimal place with Math.Round's default to-even
                        // rule. Example: 4000 / 168 × 10 hours = 238.095…, which gives 2380.95 ×
                        // 10 → 2381, then 238.1.
                        kwota = (Currency)((Stawka / 168) * iloscGodzin);
                        kwota = new Currency(Math.Round(kwota.Value * 10, 0) / 10);
                    }
                    this.OnChanged(EventArgs.Empty);
                }
            }
        }
    }    
}
