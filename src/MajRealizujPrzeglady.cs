/*
 * Action on the selected planned inspections. In one transaction it creates a single task with
 * definition SERW and name Przegląd, assigns every selected inspection to it and links each
 * inspection's device to the task. It returns the new task.
 */
using System;
using Soneta.Business;
using Soneta.Zadania;
using Soneta.Towary;
using Soneta.Zakupy;

[assembly: Worker(typeof(tordeNor.MajRealizujPrzeglady), typeof(PlanowanyPrzeglad))]

namespace tordeNor
{
	public class MajRealizujPrzeglady
	{
		[Context]
		public Context Cx { get; set; }

		[Context]
		public PlanowanyPrzeglad[] Przeglady { get; set; }

		[Action("Realizuj Przeglądy", Target = ActionTarget.Document, Mode = ActionMode.SingleSession)]
		public Zadanie RealizujPrzeglady()
		{
			Zadanie zadanie = null;
			ZadaniaModule m = ZadaniaModule.GetInstance(Cx.Session);
		
			using (ITransaction t = Cx.Session.Logout(true))
			{
				//Tworzy nowe zadanie
				zadanie = new Zadanie();
				zadanie.Definicja = m.DefZadan.WgSymbolu["SERW"];
				m.Zadania.AddRow(zadanie);
				zadanie.Nazwa = "Przegląd";



				foreach (PlanowanyPrzeglad srp in Przeglady)
				{
					srp.Zadanie = zadanie;
					UrzadzenieUzyte uu = new UrzadzenieUzyte();
					// One used-device row is added per inspection, so a device appearing in two
					// inspections gets two rows.
					m.UrzadzeniaUzyte.AddRow(uu);
					uu.Zadanie = zadanie;
					uu.Urzadzenie = srp.Urzadzenie;
				}
				t.CommitUI();
			}
			return zadanie;
		}


	}
}
