/*
 * Imports GP purchase records from an xlsx file, plus an optional supplier csv, through
 * dsImportMC. For each imported row it first resolves the supplier with GetKntGP. GetKntGP tries
 * the supplier code, then matches the name against the supplier file and searches by EU VAT
 * number, NIP and a full scan, and creates a new supplier if nothing matches. Then, in its own
 * transaction, the row becomes an MC workflow with a ZakupMC tuple and one relation per non-zero
 * VAT rate. Those relations are later turned into register lines by DokumentKsi. SprawdzDuplikacje
 * checks for an existing number, and ZnajdzWgNip searches by tax number alone.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;

using Soneta.Business;
using Soneta.Types;
using Soneta.Tools;
using Soneta.Kasa;
using Soneta.CRM;
using Soneta.Workflow.Dms;
using Soneta.Business.UI;
using Soneta.Zadania;
using Soneta.Acc;
using Soneta.Ksiega;
using Soneta.Business.Query;
using Soneta.Ewidencja.UI;
using Soneta.Handel;
using Soneta.Core;

using Soneta.Core.DbTuples;
using Soneta.Workflow;
using Soneta.EwidencjaVat;

[assembly: Worker(typeof(tordeNor.FunkcjaImportujGPTuples), typeof(DbTuple))]

namespace tordeNor
{
	public class FunkcjaImportujGPTuples
    {
        /// <summary>
        /// Each path setter raises OnChanged so the parameter form is notified after the user picks
        /// a file.
        /// </summary>
        public class ImportGPParms : ContextBase
        {
            public ImportGPParms(Context cx) : base(cx)
            {
            }
            string sciezka;
            [Caption("Ścieżka pliku"), Priority(1)]
            public string Sciezka {
                get { return sciezka; }
                set {
                    sciezka = value;
                    this.OnChanged(EventArgs.Empty);
                }
            }
            /// <summary>
            /// The picker opens a file dialog proposing the xlsx extension for the GP purchase
            /// file.
            /// </summary>
            public object GetListSciezka() =>
                  new FileDialogInfo()
                  {
                      Title = "Wybierz plik",
                      DefaultExt = "xlsx"
                  };

			string sciezkaKontrahenci;
			[Caption("Ścieżka pliku kontrahenci"), Priority(2)]
			public string SciezkaKontrahenci {
				get { return sciezkaKontrahenci; }
				set {
					sciezkaKontrahenci = value;
					this.OnChanged(EventArgs.Empty);
				}
			}
			/// <summary>
			/// The supplier file dialog proposes the csv extension instead.
			/// </summary>
			public object GetListSciezkaKontrahenci() =>
				  new FileDialogInfo()
				  {
					  Title = "Wybierz plik",
					  DefaultExt = "csv"
				  };

		}
		Context cx;
        [Context]
        public Context Context {
            get { return cx; }
            set {
                cx = value;
            }
        }
        [Context]
        public ImportGPParms Parms {
            get { return parms; }

            set {
                parms = value;
            }

        }
        ImportGPParms parms;

        /// <summary>
        /// This field is shared with GetKntGP, which reads its GPKnt table, so GetKntGP only works
        /// after FunkcjaImportujMC has loaded the files.
        /// </summary>
        dsImportMC importTable;
        /// <summary>
        /// Every write below goes through its own Logout transaction.
        /// </summary>
        [Action("Importuj zakupy GP", Description = "Importuj zakupy MC", Icon = ActionIcon.Money,
        Mode= ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public void FunkcjaImportujMC() {

			//wczytuje kontrahentow
			importTable = new dsImportMC();
			// The supplier file is optional and is read before the GP file so that supplier names
			// can be looked up in GPKnt during the loop.
			if (!string.IsNullOrEmpty(Parms.SciezkaKontrahenci))
				importTable.CzytajKntPlik(Parms.SciezkaKontrahenci);
			importTable.CzytajPlikGP(Parms.Sciezka);
			var cm = CoreModule.GetInstance(cx);
			var crm = CRMModule.GetInstance(cx);

            var mod = KsiegaModule.GetInstance(cx);
			var mov = EwidencjaVatModule.GetInstance(cx);
			
            DbTuple tuple = null;
            // The tuple definition is found by table "WFWorkflows" and name "ZakupMC"; its fields
            // are scanned once, before any row is processed.
            DbTupleDefinition def = cm.TuplesDefs.WgNazwa["WFWorkflows", "ZakupMC"];

			DbTupleFieldDefinition fldKonta = null;
            // The last field named "KontaMag" wins; if none exists fldKonta stays null and every
            // relation is created without a field definition.
            foreach(DbTupleFieldDefinition f in def.Fields) {
                if (f.Name == "KontaMag") {
                    fldKonta = f;
                }
            }
            foreach (dsImportMC.GPImportRow item in importTable.GPImport) {
                //Sprawdzam Kontrahent
                var knt = GetKntGP(item.Kontrahent);// szukaj wgNip czy podobny

                // Each imported row is committed separately, so rows processed before a failing
                // row stay saved.
                using (ITransaction trans = cx.Session.Logout(true)) {
                    WFWorkflow workflow=null;
                    var module = WorkflowModule.GetInstance(cx.Session);
                    workflow = new WFWorkflow(module.WFDefs.WgSymbolu["MC"]);
					module.WFWorkflows.AddRow(workflow);
                    // The workflow name joins the definition name and the row number, so
                    // definition "X" and number "123" give "X_123".
                    workflow.Name = workflow.WorkflowDefinition.Name + "_" + item.Numer;

                    // The tuple is created with the workflow as its host.
                    tuple = def.CreateRow(new Type[] { typeof(WFWorkflow) }, new object[] { workflow });
                    cm.Tuples.AddRow(tuple);
                    tuple.Fields["NumerMC"] = item.Numer;
                    tuple.Fields["Kontrahent"] = knt;
                    tuple.Data = (Date)item.Data;
                    tuple.Fields["Magazyn"] = item.Magazyny;
                    // The due date is set to the document date itself.
                    tuple.Fields["TerminPlatnosci"] = (Date)item.Data;
                    // The total adds the zero-rate net, where net equals gross, to the gross of
                    // each other rate; for example, Netto0 10 and Brutto23 123 give 133.
                    tuple.Fields["Wartość"] = item.Netto0 + item.Brutto5 + item.Brutto8 + item.Brutto23;
                    tuple.Fields["Forma płatności"] = KasaModule.GetInstance(cx.Session).SposobyZaplaty[SposobZaplaty.Przelew];

					//dodaje relacje dla wszystkich stawek, jak jest 0 to nie
					if (item.Netto0 != 0) {
                        DbTupleRel rele = new DbTupleRel(tuple, fldKonta);
                        cm.TuplesRelations.AddRow(rele);
                        rele.Features["StawkaVatDef"] = cm.DefStawekVat[StatusStawkiVat.Opodatkowana, new Percent(0, 100), false];
                        rele.Features["KwotaNetto"] = new Currency(item.Netto0);

                    }
                    if (item.Netto5 != 0) {
                        DbTupleRel rele = new DbTupleRel(tuple, fldKonta);
                        cm.TuplesRelations.AddRow(rele);
                        rele.Features["StawkaVatDef"] = cm.DefStawekVat[StatusStawkiVat.Opodatkowana, new Percent(5, 100), false];
                        rele.Features["KwotaNetto"] = new Currency(item.Netto5);
                        // VAT is the gross minus net for the rate; for example, Netto5 100 and
                        // Brutto5 105 store KwotaVAT 5.
                        rele.Features["KwotaVAT"] = new Currency(item.Brutto5 - item.Netto5);
                    }
                    if (item.Netto8 != 0) {
                        DbTupleRel rele = new DbTupleRel(tuple, fldKonta);
                        cm.TuplesRelations.AddRow(rele);
                        rele.Features["StawkaVatDef"] = cm.DefStawekVat[StatusStawkiVat.Opodatkowana, new Percent(8, 100), false];
                        rele.Features["KwotaNetto"] = new Currency(item.Netto8);
                        rele.Features["KwotaVAT"] = new Currency(item.Brutto8 - item.Netto8);
                    }
					if (item.Netto23 != 0) {
						DbTupleRel rele = new DbTupleRel(tuple, fldKonta);
						cm.TuplesRelations.AddRow(rele);
						rele.Features["StawkaVatDef"] = cm.DefStawekVat[StatusStawkiVat.Opodatkowana, new Percent(23, 100), false];
						rele.Features["KwotaNetto"] = new Currency(item.Netto23);
						rele.Features["KwotaVAT"] = new Currency(item.Brutto23 - item.Netto23);
					}
					// The commit makes the workflow, the tuple and all its rate relations for this
					// row visible together.
					trans.CommitUI();

				}
            }
        }

		/// <summary>
		/// Returns false when an MC tuple of the same supplier has the same number, or when a DMS
		/// document of that supplier has that foreign sign, and true otherwise; both sides are
		/// trimmed and upper-cased, so " ab12 " matches "AB12".
		/// </summary>
		public static bool SprawdzDuplikacje(string numer, Kontrahent knt, Session ses) {
			numer = numer.Trim().ToUpper();
            var module = CoreModule.GetInstance(ses);
            var workModule = WorkflowModule.GetInstance(ses);
			var dms = DmsModule.GetInstance(ses);
            Soneta.Business.RowCondition rowCondition = new Soneta.Business.FieldCondition.Equal("Definicja.Symbol", "MC");
			int count = module.Tuples.WgDefinicja[rowCondition].Count;
			// The empty condition adds no filter, so every MC tuple is scanned and compared by
			// supplier and number.
			Soneta.Business.RowCondition rowConditionKnt= Soneta.Business.RowCondition.Empty;

            count = module.Tuples.WgDefinicja[rowCondition][rowConditionKnt].Count;
			foreach (DbTuple item in module.Tuples.WgDefinicja[rowCondition][rowConditionKnt]) {
                if (((Kontrahent)item.Fields["Kontrahent"]) == knt) {
					if (((string)item.Fields["NumerMC"]).Trim().ToUpper() == numer) {
						return false;
					}
				}
			}
			foreach (BasicDocument bd in dms.BasicDocs.WgBusinessEntity[knt]) {
				if (bd.ForeignSign.ToUpper().Trim() == numer) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// An exact code match returns at once and the supplier file is not consulted; a name
		/// missing from GPKnt returns null.
		/// </summary>
		public Kontrahent GetKntGP(string nazwa) {
			var module = CRMModule.GetInstance(cx.Session);
            Kontrahent knt=null;
            knt = module.Kontrahenci.WgKodu[nazwa];
            if (knt == null) {
                // The name is embedded in a DataTable.Select expression, so single quotes are
                // doubled; "A'B" becomes Nazwa='A''B', and a null name searches for an empty one.
                var filtr = "Nazwa='" + (nazwa ?? "").Replace("'", "''") + "'";
                if (importTable.GPKnt.Select(filtr).Count() > 0) {
                    // When several rows in the supplier file share the name, only the first is
                    // used.
                    var rwGPKnt = (importTable.GPKnt.Select(filtr))[0] as dsImportMC.GPKntRow;
                    RowCondition rc = new Soneta.Business.FieldCondition.Equal("Blokada", false);
					// EU VAT number is tried before the domestic NIP, and blocked suppliers are
					// excluded; an empty number matches no supplier.
					knt = rwGPKnt.NIP == "" ? null : module.Kontrahenci.WgEuVAT[rwGPKnt.NIP][rc].CreateView().GetFirst() as Kontrahent;
                    if (knt == null && rwGPKnt.NIP != "") {
						knt = module.Kontrahenci.WgNIP[rwGPKnt.NIP][rc].CreateView().GetFirst() as Kontrahent; ;
					}
                    if (knt == null && rwGPKnt.NIP != "") {
                        // Fallback full scan compares numbers with dashes removed; suppliers
                        // missing NIP or EuVAT throw and are skipped by the empty catch.
                        foreach (Kontrahent item in module.Kontrahenci) {
                            // The fallback compares numbers with dashes removed, so "123-45" in
                            // the file matches a stored "12345" in either the NIP or the EU VAT
                            // field.
                            var NIP = rwGPKnt.NIP.Replace("-", "");
                            try {
								if (!item.Blokada && (NIP == item.NIP.Replace("-", "").Trim() || NIP == item.EuVAT.Replace("-", "").Trim())) {
                                    knt = item;
                                    break;
                                }
                            } catch { }
                        }
                    }
					// With no match at all, a supplier is created from the file row; the file's
					// number is stored as EU VAT, and a name longer than 20 characters is cut to
					// its first 20 for the code.
					if (knt == null) {
						using (ITransaction trans = cx.Session.Logout(true)) {
							knt = new Kontrahent();
							module.Kontrahenci.AddRow(knt);
							if (rwGPKnt.Nazwa.Length > 20) {
								knt.Kod = rwGPKnt.Nazwa.Substring(0, 20);
							} else
								knt.Kod = rwGPKnt.Nazwa;
							knt.Nazwa = rwGPKnt.Nazwa;
							knt.EuVAT = rwGPKnt.NIP;
							knt.Adres.ParseUlicaNumer(rwGPKnt.Ulica);

							knt.Adres.KodPocztowyS = rwGPKnt.KodP;
							knt.Adres.Miejscowosc = rwGPKnt.Miasto;
							

							trans.CommitUI();
						}
					}
				}

            }
            return knt;
		}
        /// <summary>
        /// Searches by EU VAT number, then NIP, among unblocked suppliers; the full scan compares
        /// without dashes and, unlike the indexed lookups, does not filter on Blokada.
        /// </summary>
        public Kontrahent ZnajdzWgNip(string NIP) {
            Kontrahent knt = null;
			var module = CRMModule.GetInstance(cx.Session);
			RowCondition rc = new Soneta.Business.FieldCondition.Equal("Blokada", false);
			knt = module.Kontrahenci.WgEuVAT[NIP][rc].CreateView().GetFirst() as Kontrahent;
			if (knt == null) {
				knt = module.Kontrahenci.WgNIP[NIP][rc].CreateView().GetFirst() as Kontrahent; ;
			}
			if (knt == null) {
				foreach (Kontrahent item in module.Kontrahenci) {
					var nip = NIP.Replace("-", "");
					try {
						if (nip == item.NIP.Replace("-", "").Trim() || nip == item.EuVAT.Replace("-", "").Trim()) {
							knt = item;
							break;
						}
					} catch { }
				}
			}
			return knt;
        }

    }


}
