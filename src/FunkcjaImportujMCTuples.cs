/*
 * Imports the same file format into workflow-bound tuples instead of VAT records, with each row in
 * its own transaction. For an "N" row it finds the contractor by tax number and rejects the row if
 * no contractor is found or the number is already used for that contractor. Otherwise it creates
 * an "MC" workflow with a "ZakupMC" tuple attached, and the "V" rows that follow add account
 * relations holding rate, net and VAT amounts. The current tuple is shared across iterations and
 * set to null on rejection, so the "V" rows of a rejected document are skipped.
 */
using System;
using System.Drawing;
using Soneta.Types;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Business.Db;
using Soneta.Kadry;
using Soneta.Tools;
using Soneta.KadryPlace;
using Soneta.CRM;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.Workflow;
using Soneta.Workflow.Dms;
using Soneta.Ksiega;

[assembly: Worker(typeof(tordeNor.FunkcjaImportujMCTuples), typeof(DbTuple))]

namespace tordeNor
{
    public class FunkcjaImportujMCTuples
    {
        [Context]
        public Context Context
        {
            get { return cx; }
            set { cx = value; }
        }

        [Context]
        public ImportMCParms Parms
        {
            get { return parms; }
            set { parms = value; }
        }

        Context cx;
        ImportMCParms parms;

        [Action("Importuj zakupy MC", Description = "Importuj zakupy MC", Mode = ActionMode.SingleSession, Icon = ActionIcon.Import, Target = ActionTarget.ToolbarWithText)]
        public void FunkcjaImportujMC()
        {
            dsImportMC ds = new dsImportMC();
            ds.CzytajPlik(Parms.Sciezka);

            CoreModule cm = CoreModule.GetInstance(cx);
            CRMModule czm = CRMModule.GetInstance(cx);
            KsiegaModule km = KsiegaModule.GetInstance(cx);
            Soneta.EwidencjaVat.EwidencjaVatModule evm = Soneta.EwidencjaVat.EwidencjaVatModule.GetInstance(cx);

            DbTuple tuple = null;
            // The tuple definition is found by table and name; the KontaMag field found below is
            // the field every account relation is bound to.
            DbTupleDefinition def = cm.TuplesDefs.WgNazwa["WFWorkflows", "ZakupMC"];
            DbTupleFieldDefinition fldKonta = null;
            // Scans all fields: if several are named KontaMag the last one wins, and if none is,
            // fldKonta stays null.
            foreach (DbTupleFieldDefinition ft in def.Fields)
            {
                if (ft.Name == "KontaMag")
                    fldKonta = ft;
            }
            foreach (dsImportMC.ImportRow row in ds.Import)
            {
                // Reset for each row; it is only assigned and read inside the "N" branch.
                Date data = Date.Empty;
                using (ITransaction t = cx.Session.Logout(true))
                {
                    if (row.Typ == "N")
                    {
                        Kontrahent knt = ZnajdzWgNip(row.Kontrahent);
                        if (knt == null)
                        {
                            // Clearing the tuple makes the "V" rows of this document be skipped
                            // instead of being added to the previous document.
                            tuple = null;
                            System.Diagnostics.Trace.WriteLine("Brak kontrahenta  w bazie :" + row.Kontrahent, "Import MC");
                            // continue leaves the using block, so the transaction is disposed
                            // without CommitUI being called.
                            continue;
                        }

                        if (!SprawdzDuplikacje(row.DokNumer, knt, cx.Session))
                        {
                            tuple = null;
                            System.Diagnostics.Trace.WriteLine("Duplikacja numeru w bazie :" + row.DokNumer, "Import MC");
                            continue;
                        }

                        WFWorkflow wf = null;
                        WorkflowModule wm = WorkflowModule.GetInstance(cx.Session);
                        // The workflow name is the definition name, "_" and the document number;
                        // for example, number 12/A gives the definition name followed by "_12/A".
                        wf = new WFWorkflow(wm.WFDefs.WgSymbolu["MC"]);
                        wm.WFWorkflows.AddRow(wf);
                        wf.Name = wf.WorkflowDefinition.Name + "_" + row.DokNumer;
                        // The tuple is created with the new workflow as its host.
                        tuple = def.CreateRow(new Type[] { typeof(WFWorkflow) }, new Object[] { wf });
                        cm.Tuples.AddRow(tuple);

                        tuple.Fields["NumerMC"] = row.DokNumer;
                        tuple.Fields["Kontrahent"] = knt;
                        // The tuple date later selects the fiscal period for this document's
                        // account relations.
                        tuple.Data = (Date)row.Data;

                        tuple.Fields["MCId"] = row.DokId;
                        data = (Date)row.DataPlat;
                        tuple.Fields["TerminPlatnosci"] = data;
                        tuple.Fields["Wartość"] = row.Wartosc;
                        // The payment form is always transfer here, unlike in the VAT-record
                        // import.
                        tuple.Fields["Forma płatności"] = Soneta.Kasa.KasaModule.GetInstance(cx.Session).SposobyZaplaty[Soneta.Kasa.SposobZaplaty.Przelew];
                    }
                    else if ((row.Typ == "V") && (tuple != null))
                    {
                        // The period symbol is the tuple date's year as text.
                        OkresObrachunkowy okr = km.OkresyObrach.WgSymbolu[tuple.Data.Year.ToString()];
                        DbTupleRel rel = new DbTupleRel(tuple, fldKonta);
                        cm.TuplesRelations.AddRow(rel);

                        // The account is looked up by period and the row's account symbol, so the
                        // same symbol resolves to that year's account.
                        KontoBase konto = km.Konta.WgOkres[okr, row.Konto];
                        rel.Host = konto;
                        // The rate is divided by 100 before the Percent used to look up the goods
                        // VAT rate definition is built.
                        rel.Features["StawkaVatDef"] = cm.DefStawekVat[StatusStawkiVat.Towaru, new Percent(row.Stawka / 100), false];
                        rel.Features["KwotaNetto"] = new Currency(row.Wartosc);
                        rel.Features["KwotaVAT"] = new Currency(row.WartoscVat);
                    }
                    t.CommitUI();
                }
            }
        }

        /// <summary>
        /// Returns true when the number is still free for the contractor. Numbers are compared as
        /// trimmed upper-case text. The check runs first against NumerMC of tuples whose definition
        /// symbol is "MC" and whose Kontrahent is this contractor, then against ForeignSign of the
        /// contractor's DMS documents; for example, " ab1 " clashes with a stored "AB1".
        /// </summary>
        public static bool SprawdzDuplikacje(string numer, Kontrahent knt, Session ses)
        {
            numer = numer.Trim().ToUpper();

            CoreModule cm = CoreModule.GetInstance(ses);
            WorkflowModule wm = WorkflowModule.GetInstance(ses);
            DmsModule dms = DmsModule.GetInstance(ses);
            RowCondition rc = new Soneta.Business.FieldCondition.Equal("Definicja.Symbol", "MC");
            int count = cm.Tuples.WgDefinicja[rc].Count;

            RowCondition rc1 = RowCondition.Empty;

            count = cm.Tuples.WgDefinicja[rc][rc1].Count;
            // The contractor match below compares object references.
            foreach (DbTuple tup in cm.Tuples.WgDefinicja[rc][rc1])
            {
                if (tup.Fields["Kontrahent"] == knt)
                {
                    string tnumer = ((string)tup.Fields["NumerMC"]).Trim().ToUpper();
                    if (tnumer == numer)
                        return false;
                }
            }

            foreach (BasicDocument doc in dms.BasicDocs.WgBusinessEntity[knt])
            {
                if (doc.ForeignSign.ToUpper().Trim() == numer)
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Looks for an unblocked contractor first through the EU VAT index, then through the NIP
        /// index. As a last resort it scans every contractor, comparing the number with hyphens
        /// removed against each NIP and EU VAT with hyphens removed and trimmed; for example,
        /// "123-456-78-90" matches a stored "1234567890". Returns null when nothing matches.
        /// </summary>
        public Kontrahent ZnajdzWgNip(string NIP)
        {
            CRMModule cr = CRMModule.GetInstance(cx.Session);
            RowCondition rc1 = new Soneta.Business.FieldCondition.Equal("Blokada", false);
            Kontrahent knt = (Kontrahent)cr.Kontrahenci.WgEuVAT[NIP][rc1].CreateView().GetFirst();

            if (knt == null)
            {
                knt = (Kontrahent)cr.Kontrahenci.WgNIP[NIP][rc1].CreateView().GetFirst();
            }
            if (knt == null)
            {
                foreach (Kontrahent k in cr.Kontrahenci)
                {
                    // Only hyphens are removed from the input; it is not trimmed.
                    string n = NIP.Replace("-", "");
                    // An exception while comparing one contractor is swallowed and the scan moves
                    // on to the next.
                    try
                    {
                        if (!k.Blokada && ((n == k.NIP.Replace("-", "").Trim()) || (n == k.EuVAT.Replace("-", "").Trim())))
                        {
                            knt = k;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

            }
            return knt;
        }


    }
}
