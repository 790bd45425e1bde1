/*
 * Imports purchase rows from a file read by dsImportMC into VAT purchase records, in file order
 * and with each row in its own committed transaction. An "N" row starts a new record and the "V"
 * rows that follow add VAT lines to it. The record being filled and its payment due date are
 * carried across iterations in local variables. Each record's payment is completed by
 * ZakonczPlatnosc when the next "N" row arrives, or after the loop for the last record.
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
using Soneta.Workflow.Dms;

[assembly: Worker(typeof(tordeNor.FunkcjaImportujMC), typeof(DokEwidencji))]

namespace tordeNor
{
    public class FunkcjaImportujMC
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
        Pracownik pracownik;
        ImportMCParms parms;

        [Action("Importuj zakupy MC", Description = "Importuj zakupy MC", Mode = ActionMode.SingleSession, Icon = ActionIcon.Import, Target = ActionTarget.ToolbarWithText)]
        public void Funkcja()
        {
            dsImportMC ds = new dsImportMC();
            ds.CzytajPlik(Parms.Sciezka);
            CoreModule cm = CoreModule.GetInstance(cx);
            CRMModule czm = CRMModule.GetInstance(cx);
            Soneta.EwidencjaVat.EwidencjaVatModule evm = Soneta.EwidencjaVat.EwidencjaVatModule.GetInstance(cx);

            Soneta.EwidencjaVat.ZakupEwidencja zak = null;

            // Due date of the current record, kept until its payment is completed.
            Date data = Date.Empty;
            foreach (dsImportMC.ImportRow row in ds.Import)
            {
                // Each row's changes are committed on their own, at the end of the iteration.
                using (ITransaction t = cx.Session.Logout(true))
                {
                    if (row.Typ == "N")
                    {
                        // The payment of the previous document is completed when the next "N"
                        // arrives; the last document's once the file ends.
                        if (zak != null)
                            ZakonczPlatnosc(zak, data);
                        zak = new Soneta.EwidencjaVat.ZakupEwidencja();
                        cm.DokEwidencja.AddRow(zak);
                        // Definition symbol "300", the contractor under key 2 and the description
                        // are fixed, so every imported record gets them whatever the row contains.
                        zak.Definicja = cm.DefDokumentow.WgSymbolu["300"];
                        zak.NumerDokumentu = row.DokNumer;
                        zak.Podmiot = czm.Kontrahenci[2];
                        zak.DataOperacji = (Date)row.Data;
                        zak.Opis = "Zakupy MC";
                        // The source document id is kept in the SprFidelioId feature.
                        zak.Features["SprFidelioId"] = row.DokId;
                        data = (Date)row.DataPlat;

                    }
                    else if (row.Typ == "V")
                    {
                        Soneta.EwidencjaVat.ElemEwidencjiVATZakup elemVat = new Soneta.EwidencjaVat.ElemEwidencjiVATZakup(zak);
                        evm.EleEwidencjiVATT.AddRow(elemVat);
                        // The file's rate is divided by 100 before the Percent used to look up the
                        // goods VAT rate definition is built.
                        elemVat.DefinicjaStawki = cm.DefStawekVat[StatusStawkiVat.Towaru, new Percent(row.Stawka / 100), false];
                        elemVat.Rodzaj = Soneta.EwidencjaVat.RodzajZakupuVAT.Towar;
                        elemVat.Netto = (Currency)row.Wartosc;
                    }
                    t.CommitUI();
                }
            }
            // The last record has no following "N" row, so its payment is completed here in a
            // separate transaction.
            if (zak != null)
                using (ITransaction t = cx.Session.Logout(true))
                {
                    ZakonczPlatnosc(zak, data);
                    t.CommitUI();
                }
        }

        /// <summary>
        /// Takes the record's first payment and sets its due date. It chooses transfer when the due
        /// date differs from the operation date and cash when they match; for example, a due date
        /// equal to the operation date gives cash.
        /// </summary>
        static void ZakonczPlatnosc(Soneta.EwidencjaVat.ZakupEwidencja zak, Date data)
        {
            Soneta.Kasa.Platnosc p = (Soneta.Kasa.Platnosc)zak.Platnosci.CreateView().GetFirst();
            p.Termin = data;
            if (data != zak.DataOperacji)
                p.SposobZaplaty = p.Module.SposobyZaplaty[Soneta.Kasa.SposobZaplaty.Przelew];
            else
                p.SposobZaplaty = p.Module.SposobyZaplaty[Soneta.Kasa.SposobZaplaty.Gotówka];
        }
    }
}
