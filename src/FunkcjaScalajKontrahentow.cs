/*
 * Adds a menu tool that merges customers who share an EU VAT number. It first groups every
 * customer that is not blocked by its normalized VAT number. In each group with more than one
 * member, the customer with the highest ID becomes the replacement (Zamiennik) of each other
 * member. A final pass copies import identifiers from replaced customers into their replacements
 * when the replacement has none.
 */
using Soneta.Business;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Ksiega;
using Soneta.Kasa;
using Soneta.Core;
using Soneta.KadryPlace;
using Soneta.Zadania;

[assembly: Worker(typeof(tordeNor.FunkcjaScalajKontrahentow), typeof(Kontrahent))]

namespace tordeNor
{
    class FunkcjaScalajKontrahentow
    {

        [Context]
        public Context Cx { get; set; }

        [Action("Narzędzia/Scalaj Kontrahentów", Target = ActionTarget.Menu, Mode = ActionMode.SingleSession) ]
        public void ScalajKontrahentow()
        {
            Session sesja = this.Cx.Session;
            // Maps each normalized VAT number to the IDs of the customers that carry it.
            Dictionary<string, List<int>> ktr = new Dictionary<string,List<int>>();
            CRMModule crmM = CRMModule.GetInstance(Cx);
            foreach (Kontrahent knt in crmM.Kontrahenci)
            {
                if (knt.Blokada)
                    continue;
                // Dashes are removed and surrounding spaces trimmed, so "PL-12-34 " and "PL1234"
                // fall into the same group.
                string euvat = knt.EuVAT.Replace("-", "").Trim();
                // Customers without a VAT number are never grouped or merged.
                if(euvat == "")
                    continue;
                if(!ktr.ContainsKey(euvat))
                {
                    ktr.Add(euvat, new List<int>());
                }
                ktr[euvat].Add(knt.ID);
            }
            foreach (string key in ktr.Keys)
            {
                if (ktr[key].Count > 1)
                {
                    // The group key and its size are written to the trace under the category
                    // "Łączenie kontrahentów".
                    System.Diagnostics.Trace.WriteLine("Wiele Kontrahentów :" + key + " ilość :" + ktr[key].Count, "Łączenie kontrahentów");
                    // The highest ID in the group is chosen as the target. For example, IDs 5, 12
                    // and 9 give 12, and customers 5 and 9 get customer 12 as their Zamiennik.
                    int maxID = -1;
                    foreach (int id in ktr[key])
                        if (id > maxID)
                            maxID = id;
                    Kontrahent kntWzorzec = crmM.Kontrahenci[maxID];
                    foreach (int id in ktr[key])
                    {
                        if (id == maxID)
                            continue;
                        // Each replacement is set and committed in its own transaction, so
                        // customers already handled stay merged if a later one fails.
                        using (var t = sesja.Logout(true))
                        {
                            Kontrahent kntNieAkt = crmM.Kontrahenci[id];
                            kntNieAkt.Zamiennik = kntWzorzec;
                            t.CommitUI();
                        }
                    }
                }
            }
             
            foreach (Kontrahent knt in crmM.Kontrahenci)
            {
                // Runs over all customers, including ones merged earlier, and fills a target's
                // empty import ID from a replaced customer; only the first replaced customer with
                // a value is used, because the checked values are updated once written.
                int bsid = (int)knt.Features[RezultatImportuBetasi.F_BSID];
                string gpid = (string)knt.Features[RezultatImportuGP.F_KNTGPID];
                foreach (var kntNieAkt in knt.PodmiotyZastąpione)
                {
                    int bsidNA = (int)kntNieAkt.Features[RezultatImportuBetasi.F_BSID];
                    // For example, a target with BSID 0 whose replaced customers hold 0, 345 and
                    // 678 receives 345. Once bsid is 345, the value 678 is skipped.
                    if (bsid == 0 && bsidNA != 0)
                    {
                        using (var t = sesja.Logout(true))
                        {
                            knt.Features[RezultatImportuBetasi.F_BSID] = bsidNA;
                            bsid = bsidNA;
                            t.CommitUI();
                        }
                    }
                    string gpidNA = (string)kntNieAkt.Features[RezultatImportuGP.F_KNTGPID];
                    if (String.IsNullOrEmpty(gpid) && !String.IsNullOrEmpty(gpidNA))
                    {
                        using (var t = sesja.Logout(true))
                        {
                            knt.Features[RezultatImportuGP.F_KNTGPID] = gpidNA;
                            gpid = gpidNA;
                            t.CommitUI();
                        }
                    }


                }
            }            

        }

    }
}
