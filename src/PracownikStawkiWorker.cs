/*
 * Exposes an employee's pay data for a period: the payout amount, the rate, the hours and the
 * contract in force. Every value is keyed by Okres, which is recomputed on each read from
 * whichever list parameters are in the context. The numbers therefore follow the period chosen in
 * the contractors or employees list. Payout and hours are searched in history features through
 * GetFeaturesInOkres.
 */
using System;
using System.Linq;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kadry.Forms;

using Soneta.Types;

[assembly: Worker(typeof(tordeNor.PracownikStawkiWorker), typeof(Pracownik))]

namespace tordeNor
{
    public class PracownikStawkiWorker
    {
        [Context]
        public Context cx { get; set; }
        [Context]
        public Pracownik Pracownik { get; set; }

        public FromTo Okres
        {
            get
            {
                // The contractors list parameters are checked first and win when present. An All
                // or Empty period in either one falls back to the calendar month of the login's
                // current date, as does a context with neither.
                if (cx.Contains(typeof(KadryZleceniobiorcyViewInfo.ZlParams)))
                {
                    KadryZleceniobiorcyViewInfo.ZlParams zlparams = (KadryZleceniobiorcyViewInfo.ZlParams)cx[typeof(KadryZleceniobiorcyViewInfo.ZlParams)];
                    if (zlparams.Okres != FromTo.All && zlparams.Okres != FromTo.Empty)
                    {
                        return zlparams.Okres;
                    }

                    else
                    {
                        return (new YearMonth(cx.Login.CurrentDate)).ToFromTo();
                    }
                }
                else if (cx.Contains(typeof(KadryPracownicyViewInfo.PrParams)))
                {
                    KadryPracownicyViewInfo.PrParams pracownicyViewInfo = (KadryPracownicyViewInfo.PrParams)cx[typeof(KadryPracownicyViewInfo.PrParams)];
                    if (pracownicyViewInfo.Okres != FromTo.All && pracownicyViewInfo.Okres != FromTo.Empty)
                    {
                        return pracownicyViewInfo.Okres;
                    }
                    else
                    {
                        return (new YearMonth(cx.Login.CurrentDate)).ToFromTo();
                    }

                }

                else
                {
                    return (new YearMonth(cx.Login.CurrentDate)).ToFromTo();
                }

            }
        }

        public Umowa UmowaBiezaca
        {
            get
            {
                Umowa umowaBiezaca = null;
                foreach (Umowa um in Pracownik.Umowy)
                {
                    // Two periods overlap when the contract starts on or before the period start
                    // and ends on or after it, or starts inside the period. For the period 1–31
                    // March, a contract from 1 February to 10 March matches the first test, one
                    // from 15 March matches the second, and one from 1 April matches neither. If
                    // several overlap, the last one in Pracownik.Umowy is returned; none gives
                    // null.
                    if ((um.Okres.From <= Okres.From && um.Okres.To >= Okres.From) ||
                        (um.Okres.From >= Okres.From && um.Okres.From <= Okres.To))
                    {
                        umowaBiezaca = um;
                    }
                }
                return umowaBiezaca;
            }
        }

        public static object GetFeaturesInOkres(FromTo okres,string featureName,Row obiekt)
        {
            object wynik = null;
            HistoryFeature historyFeature = (HistoryFeature)obiekt.Features[featureName];
            // Returns the value at the first history date, in the order Dates yields them, that
            // falls inside okres, or null when no date does. The cast requires the feature to be a
            // HistoryFeature.
            foreach (Date d in historyFeature.Dates)
            {
                if (okres.Contains(d))
                {
                    wynik = obiekt.Features[featureName,d];
                    break;
                }
            }
            return wynik;
        }


        public Currency KwotaWyplaty
        {
            get
            {
                 object kwotaWyplaty = GetFeaturesInOkres(Okres, "KwotaWyplaty", Pracownik);

                if(kwotaWyplaty != null)
                {
                    return (Currency)kwotaWyplaty;
                }
                else
                {
                    return Currency.Zero;
                }
            }

        }

        public Currency Stawka
        {
            get
            {
                // Unlike the other two values, the rate is read at Okres.From rather than searched
                // within the period.
                return (Currency)Pracownik.Features["Stawka", Okres.From];
            }
        }

        public decimal IloscGodzin
        {
            get
            {
                object iloscGodzin = GetFeaturesInOkres(Okres, "IloscGodzin", Pracownik);

                if (iloscGodzin != null)
                {
                    // No history entry in the period gives 0 hours, just as KwotaWyplaty gives
                    // Currency.Zero.
                    return (decimal)iloscGodzin;
                }
                else
                {
                    return 0;
                }
            }
        }
    }

}
