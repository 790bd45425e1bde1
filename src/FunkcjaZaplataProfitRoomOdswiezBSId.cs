/*
 * Rebuilds a payment's link to booking documents from the PRRezerwacje feature left by an earlier
 * import. If no number contains '/', each one is looked up by GetNaglowekRezerwacjaCM with a zero
 * amount and the payment's document date. Otherwise the list becomes a quoted list for
 * GetDoksByNumers. The headers gathered in the dataset are passed to UstawZaplataBS. Rezerwacje
 * reads the BSIds feature and returns the FP analytic elements of FID documents whose SprFidelioId
 * is in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Kasa;
using Soneta.Business;
using Soneta.Types;
using Soneta.Business.UI;
using Soneta.Ksiega;
using Soneta.Core;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using Soneta.Handel;
using Soneta.Tools;
using tordeNor.Rozliczenia;
using baniGPOS;

[assembly: Worker(typeof(tordeNor.FunkcjaZaplataProfitRoomOdswiezBSId), typeof(Zaplata))]
namespace tordeNor
{
	public class FunkcjaZaplataProfitRoomOdswiezBSId
	{
		
		[Context]
		public Zaplata Zaplata { get; set; }
		[Context]
		public Context Cx { get; set; }
		

		[Action("Odśwież BSIds dla  ProfitRoom",
		Priority = 1000,
		Icon = ActionIcon.Doc,
		Mode = ActionMode.RunOne,
		Target = ActionTarget.Menu)]
		public void Funkcja()
		{
			string rezerwacje;

			// When the feature is missing or empty, the action does nothing.
			rezerwacje = (string)Zaplata.Features["PRRezerwacje"];
			if(!string.IsNullOrEmpty(rezerwacje))
			{
				var ds = new dsKsiegowosc();
				ds.Init(this.Cx);
				if (!rezerwacje.Contains("/"))
				{
					var rr = rezerwacje.Split('|');
					foreach (string r in rr)
					{

						// The return value is discarded; only the rows left in ds.Naglowki are
						// used below.
						ds.GetNaglowekRezerwacjaCM(r, 0m, (DateTime)Zaplata.DataDokumentu);

					}
				}
				else
				{
					var rr = rezerwacje.Split('|');
					var s = "";
					foreach (string r in rr)
					{
						if (s != "")
							s += ",";
						s = s + "'" + r.Replace("'", "''") + "'";
					}
					// "A/1|B/2|" becomes "('A/1','B/2','')", with single quotes inside values
					// doubled.
					s = "(" + s + ")";
					ds.GetDoksByNumers(s);
				}
				FunkcjaWybierzDokumentBSRaport.UstawZaplataBS(Zaplata, ds.Naglowki.ToArray<dsKsiegowosc.NaglowkiRow>(), Cx, false, false);
			}
		}



	


public void PowiazZPlatnosciami()
		{
			this.Funkcja();

			var q = (string)Zaplata.Features["BSIds"];
			var ids = q.Split('|');
			foreach (var id in ids)
			{
			}
		}
		/// <summary>
		/// Splits a '|'-separated id list, e.g. "5|9|"; empty segments are skipped.
		/// </summary>
		private int[] getIds(String BSIds)
		{
			var ss = BSIds.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			var ids = new int[ss.Length];
			for(var s= 0;s<ss.Length;s++)
			{
				// A non-numeric segment makes Int32.Parse throw.
				ids[s] = Int32.Parse(ss[s]);
			}
			return ids;
		}

		public List<ElementOpisuEwidencji> Rezerwacje
		{
			get
			{
				var output = new List<ElementOpisuEwidencji>();
				var cm = CoreModule.GetInstance(this.Cx);
				var FpDef = cm.DefDokumentow.WgSymbolu["FID"];
				// A missing feature becomes an empty id list, so no document matches.
				var bsids = (string)Zaplata.Features["BSIds"] ?? "";
				var ids = this.getIds(bsids);
				var warunek = new FieldCondition.In("Features.SprFidelioId", ids);
				var pr = cm.DokEwidencja.WgDefinicja[FpDef][warunek];
				foreach (DokEwidencji d in pr)
				{
					foreach (ElementOpisuEwidencji oe in d.OpisAnalityczny)
					{
						// Keeps only elements on dimension FP whose symbol contains "*profitroom",
						// compared without regard to case.
						if (oe.Wymiar == "FP" && oe.Symbol.ToLower().Contains("*profitroom"))
						{

							output.Add(oe);
						}
					}

				}
				return output;
			}
		}






	}

}
