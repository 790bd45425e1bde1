/*
 * Menu action that plans inspections for one chosen month. For every device, it reads the month
 * number from the "Miesiąc" feature. When that number matches the chosen month, it adds a
 * "Przegląd" inspection dated the first day of that month. Devices that already have an inspection
 * in the same year and month are skipped. Running it twice for one month therefore adds nothing
 * new.
 */
using System;
using Soneta.Business;
using Soneta.CRM;
using Soneta.Types;
using Soneta.Zadania;

[assembly: Worker(typeof(tordeNor.MajPlanujPrzeglady), typeof(Urzadzenie))]

namespace tordeNor
{
    public class MajPlanujPrzeglady
    {
        [Context]
        public Context Cx { get; set; }
        public class PlanujPrzegladyParms : ContextBase
        {
            public PlanujPrzegladyParms(Context cx)
                : base(cx)
            {
                // The parameter starts at the current month, so running without changes plans for
                // this month.
                this.Miesiac = new Soneta.Types.YearMonth(Date.Today);
            }
            public YearMonth Miesiac
            {
                get;
                set;
            }

        }
        [Context]
        public PlanujPrzegladyParms Parms { get; set; }

        [Action("Planuj Przeglądy", Mode = ActionMode.SingleSession, Target = ActionTarget.Menu)]
        public void PlanujPrzeglady()
        {
            ZadaniaModule module = ZadaniaModule.GetInstance(Cx.Session);


            foreach (Urzadzenie uz in module.Urzadzenia) { 
                string data = (string)uz.Features["Miesiąc"];
                // An empty feature means the device has no inspection month and is skipped.
                if (data!="")
                {

                    string[] czesci = data.Split('.');

                    // Only the text before the first dot is parsed as the month. The rest, for
                    // example the "2020" in "3.2020", is not used, so "3.2020" matches March of
                    // any year.
                    int miesiac = int.Parse(czesci[0]);
                    if (Parms.Miesiac.Month == miesiac)
                    {

                        PlanowanyPrzeglad plpr = null;

                        // Looks for an existing inspection with the same year and month as the
                        // chosen one. Finding one moves on to the next device.
                        foreach (PlanowanyPrzeglad pp in uz.PlanowanePrzeglady)
                        {
                            if (pp.Termin.Year == Parms.Miesiac.Year && pp.Termin.Month == Parms.Miesiac.Month)
                            {
                                plpr = pp;
                                break;
                            }
                        }

                        if (plpr != null)
                            continue;
                        // Each new inspection has its own transaction and is committed per device.
                        using (var tran = Cx.Session.Logout(true))
                        {
                            plpr = new PlanowanyPrzeglad();
                            module.PlanPrzeglady.AddRow(plpr);
                            plpr.Nazwa = "Przegląd";
                            plpr.Urzadzenie = uz;
                            plpr.Termin = Parms.Miesiac.FirstDay;

                            tran.CommitUI();
                        }
                    }

 
                }
            }
        }
    }

}
