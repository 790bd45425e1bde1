/*
 * Creates a purchase VAT register document from a selected database tuple and offers a second
 * action that pre-posts that document. DokumentKsi copies the tuple's entity, dates, number,
 * description, OCR VAT lines, analytical description lines and attachments into a new
 * ZakupEwidencja inside one transaction. It then stores the result in the tuple's DokumentKsiegowy
 * field and, in separate later transactions, settles unsettled payments against the tuple's
 * WyplataBank payment. Predekretuj reads that stored document back, so it is visible only after
 * DokumentKsi has run. Both actions first put the accounting period covering the relevant date
 * into the shared Context.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using OfficeOpenXml;
using OfficeOpenXml.Style;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.Drawing;
using Soneta.Ksiega;
using Soneta.Types;


using Soneta.Kasa;
using Soneta.KadryPlace;
using System.Diagnostics;
using Soneta.CRM;
using Soneta.KadryPlace.UI;


using Soneta.Reflection;
using Soneta.Tables;
using Soneta.Business.Db;
using Soneta.Business.Umow;
using Soneta.Handel;
using Soneta.Magazyny;
using Soneta.Simple;
using Soneta.Zadania;

using Soneta.Prac;
using Soneta.Place;




[assembly: Worker(typeof(tordeNor.FunkcjaDodajDokKosztowy), typeof(DbTuple))]

[assembly: Worker(typeof(tordeNor.FunkcjaDodajDokKosztowy), typeof(DbPageDefinition))]

[assembly: Worker(typeof(tordeNor.FunkcjaRozliczFakturyZaliczkowe), typeof(ZapisKsiegowyViews))]




namespace tordeNor
{
    /// <summary>
    /// Worker registered for DbTuple and DbPageDefinition; Tuple and Cx are injected through the
    /// [Context] attributes before an action runs.
    /// </summary>
    public class FunkcjaDodajDokKosztowy
    {

        [Context]
        public DbTuple Tuple { get; set; }
        [Context]
        public Context Cx { get; set; }


        [Action("Twórz dokument księgowy",Target = ActionTarget.Toolbar)]
        public Soneta.Core.DokEwidencji DokumentKsi()
        {
            Soneta.Core.DokEwidencji dok = null;
            // Logout(true) opens an editing transaction, so the register document, VAT lines,
            // descriptions, payment settings and attachment copies are all committed together by
            // CommitUI.
            using (ITransaction t = Tuple.Session.Logout(true))
            {
                KsiegaModule KM = KsiegaModule.GetInstance(Tuple.Session);
                // The period is first looked up by the tuple date through the index. If that gives
                // null, a linear scan takes the first period whose range contains the date. OO
                // stays null if no period matches.
                Soneta.Ksiega.OkresObrachunkowy OO = KM.OkresyObrach.WgOkresu[Tuple.Data];
                if (OO == null)
                    foreach (Soneta.Ksiega.OkresObrachunkowy o in KM.OkresyObrach)
                    {
                        if (o.Okres.Contains(Tuple.Data))
                        {
                            OO = o;
                            break;
                        }
                        
                    }

                // Predekretuj sets the period into the same context in the same way before it
                // builds ManagerKsiegowan from Cx.
                Cx.Set(OO);


                var cm = CoreModule.GetInstance(Tuple.Session);

                dok = new Soneta.EwidencjaVat.ZakupEwidencja();
                // The row is attached to the DokEwidencja table before any of its properties are
                // assigned.
                cm.DokEwidencja.AddRow(dok);




                dok.Podmiot = Tuple.BasicDocument.BusinessEntity;
                dok.DataWplywu = Tuple.Data;
                dok.DataDokumentu = Tuple.BasicDocument.DateOfDispatch;
                try
                {
                    // DataOperacji is optional. If the field is missing or is not a Date, the
                    // exception is swallowed and the date is left unset.
                    dok.DataOperacji = (Date)Tuple.Fields["DataOperacji"];
                }
                catch
                {
                }

                // The database name selects one of two flag sets and symbol maps. The test ignores
                // case because of ToUpper, so a name containing "terma" also matches.
                bool isTerma = Cx.Session.Login.Database.Name.ToUpper().Contains("TERMA");



                dok.NumerDokumentu = Tuple.BasicDocument.ForeignSign;

                // Definition symbol in priority order: 300 when the gastro flag for this database
                // kind is checked (MAG GASTRO outside, GASTRO inside a TERMA database), else ZŚT
                // when ST_WYP is set, else 400. Every branch assigns a value, so the initial PUSTE
                // never survives.
                string definicjaSymbol = "PUSTE";
                if (!isTerma && (bool)Tuple.Fields["MAG GASTRO"])
                    definicjaSymbol = "300";

                else if (isTerma && (bool)Tuple.Fields["GASTRO"])
                    definicjaSymbol = "300";
                else if ((bool)Tuple.Fields["ST_WYP"])
                    definicjaSymbol = "ZŚT";
                

                else
                    definicjaSymbol = "400";

                try
                {
                    // Any exception from the lookup or the assignment is swallowed, and the
                    // document keeps the definition it already had.
                    dok.Definicja = dok.Module.DefDokumentow.WgSymbolu[definicjaSymbol];
                }
                catch { }


                dok.Podmiot = Tuple.BasicDocument.BusinessEntity;

                // The description is trimmed and cut to its first 80 characters. For example, a
                // 95-character text keeps characters 0 to 79.
                string opis = Tuple.Fields["OpisDokumentu"].ToString().Trim();
                if(opis.Length > 80)
                {
                    opis = opis.Substring(0, 80);
                }
                dok.Opis = opis;

                Currency kwota = (Currency)Tuple.Fields["Kwota"];

                // From here kwota is zero, so every department description line below is added
                // with a zero amount. Only the PFR lines carry a value, read from PFRKwota.
                kwota = Currency.Zero;


                #region OCR
                // When an OCR result is linked to the tuple, each VAT position with a non-zero net
                // amount becomes a purchase VAT line. Its rate definition is found by the normal
                // status and the position's rate divided by 100, so VatRate 23 gives
                // Percent(0.23). Any failure is only traced under ocrExt. The document is then
                // still created, with no VAT lines or only those added before the error.
                try
                {
                    var ocr = new ocrExt.OCRDokExtender();
                    ocr.Dokument = Tuple;
                    Trace.WriteLine("Dodaj DokKosztowy1  ", "ocrExt");
                    if (ocr.DocOcr != null)
                    {
                        Trace.WriteLine("Dodaj DokKosztowy2  ", "ocrExt");
                        var dokz = (Soneta.EwidencjaVat.ZakupEwidencja) dok;
                        var evm = Soneta.EwidencjaVat.EwidencjaVatModule.GetInstance(dok.Session);
                        foreach (var vp in ocr.DocOcr.VatPositions)
                        {
                            Trace.WriteLine("Dodaj DokKosztowy3  " + vp.Subtotal, "ocrExt");
                            if (vp.Subtotal == 0)
                                continue;
                            var d = new Soneta.EwidencjaVat.ElemEwidencjiVATZakup(dokz);
                            evm.EleEwidencjiVATT.AddRow(d);
                            ((Soneta.EwidencjaVat.ElemEwidencjiVATAkcyzyRow)d).DefinicjaStawki = dok.Module.DefStawekVat[Soneta.Core.StatusStawkiVat.Normalny, new Soneta.Types.Percent(vp.VatRate/100), false];
                            ((Soneta.EwidencjaVat.ElemEwidencjiVATAkcyzy)d).Netto = vp.Subtotal;
                            ((Soneta.EwidencjaVat.ElemEwidencjiVATAkcyzy)d).VAT = vp.Vat;
                        }
                    }
                }
                catch(Exception ex)
                {
                    Trace.WriteLine("Dodaj DokKosztowy: " + ex, "ocrExt");
                }
                #endregion OCR


                // Each checked flag adds one analytical line: dimension 5 for departments, 3 for
                // the two MAG flags, PFR for PFR. Several checked flags give several lines, and
                // none gives none. Each flag is cast to bool without a guard, so a missing or null
                // field throws and ends the action before CommitUI.
                if (!isTerma)
                {
                    if ((bool)Tuple.Fields["RECEPCJA"])
                        AddOpis("5", "500", dok, kwota);
                    if ((bool)Tuple.Fields["HSK"])
                        AddOpis("5", "501", dok, kwota);
                    if ((bool)Tuple.Fields["GASTRO"])
                        AddOpis("5", "511", dok, kwota);
                    if ((bool)Tuple.Fields["KUCHNIA"])
                        AddOpis("5", "512", dok, kwota);
                    if ((bool)Tuple.Fields["KONF"])
                        AddOpis("5", "521", dok, kwota);
                    if ((bool)Tuple.Fields["DRAVONIX KIDS"])
                        AddOpis("5", "520", dok, kwota);
                    if ((bool)Tuple.Fields["DRAVONIX SKI"])
                        AddOpis("5", "508", dok, kwota);
                    if ((bool)Tuple.Fields["MARKETING"])
                        AddOpis("5", "506", dok, kwota);
                    if ((bool)Tuple.Fields["SPRZEDAŻ"])
                        AddOpis("5", "509", dok, kwota);
                    if ((bool)Tuple.Fields["PRALNIA"])
                        AddOpis("5", "503", dok, kwota);
                    if ((bool)Tuple.Fields["TECHN"])
                        AddOpis("5", "505", dok, kwota);

                    if ((bool)Tuple.Fields["ADMIN"])
                        AddOpis("5", "504", dok, kwota);
                    if ((bool)Tuple.Fields["REFAKTURY"])
                        AddOpis("5", "502", dok, kwota);
                    if ((bool)Tuple.Fields["POZOSTALE"])
                        AddOpis("5", "510", dok, kwota);
                    if ((bool)Tuple.Fields["OCZYSZCZALNIA"])
                        AddOpis("5", "514", dok, kwota);

                    if ((bool)Tuple.Fields["MAG GASTRO"])
                        AddOpis("3", "331", dok, kwota);
                    if ((bool)Tuple.Fields["MAG POZOSTALE"])
                        AddOpis("3", "310", dok, kwota);
                    if ((bool)Tuple.Fields["PFR"])
                    {
                        // PFRKwota is unboxed as decimal and passed where Currency is expected,
                        // which relies on the conversion from decimal to Currency.
                        decimal pfr =  (decimal)Tuple.Fields["PFRKwota"];

                        AddOpis("PFR", "999_PFR", dok, pfr);
                    }
                }
                else
                {
                    // TERMA databases use their own flag set and sub-symbols with suffixes such as
                    // -01 and -02. For example, GASTRO maps to 500-04 here but to 511 in the other
                    // branch.
                    if ((bool)Tuple.Fields["SPRZĄTAJĄCY"])
                        AddOpis("5", "521-02", dok, kwota);
                    if ((bool)Tuple.Fields["MARKETING"])
                        AddOpis("5", "505-01", dok, kwota);
                    if ((bool)Tuple.Fields["FINANSE"])
                        AddOpis("5", "550-03", dok, kwota);
                    if ((bool)Tuple.Fields["BASENY"])
                        AddOpis("5", "500-06", dok, kwota);
                    if ((bool)Tuple.Fields["GASTRO"])
                        AddOpis("5", "500-04", dok, kwota);
                    if ((bool)Tuple.Fields["ZG"])
                        AddOpis("5", "530", dok, kwota);
                    if ((bool)Tuple.Fields["ZARZĄD"])
                        AddOpis("5", "550-01", dok, kwota);
                    if ((bool)Tuple.Fields["TECHN"])
                        AddOpis("5", "521-01", dok, kwota);
                    if ((bool)Tuple.Fields["BOK"])
                        AddOpis("5", "505-02", dok, kwota);
                    if ((bool)Tuple.Fields["ADMIN"])
                        AddOpis("5", "550-02", dok, kwota);
                    if ((bool)Tuple.Fields["PARKING"])
                        AddOpis("5", "521-03", dok, kwota);
                    if ((bool)Tuple.Fields["RATOWNICY"])
                        AddOpis("5", "500-01", dok, kwota);
                    if ((bool)Tuple.Fields["ST_WYP"])
                    {
                    }
                    if ((bool)Tuple.Fields["INWESTYCJE"])
                    {
                    }
                    if ((bool)Tuple.Fields["SAUNY"])
                        AddOpis("5", "500-02", dok, kwota);
                    if ((bool)Tuple.Fields["IT"])
                        AddOpis("5", "550-04", dok, kwota);
                    if ((bool)Tuple.Fields["PFR"])
                    {
                        decimal pfr = (decimal)Tuple.Fields["PFRKwota"];

                        AddOpis("PFR", "999_PFR", dok, pfr);
                    }

                    try
                    {
                        // PrzerwaTechnologiczna is copied to a document feature only for TERMA
                        // databases. A missing field or feature is ignored.
                        dok.Features["PrzerwaTechnologiczna"] = (bool)Tuple.Fields["PrzerwaTechnologiczna"];
                    }
                    catch { }
                }




                    // The first payment of the new document receives the payment method and due
                    // date from the tuple. The null checks below skip this step, and the copying
                    // of attachments onto the payment, when no payment row is found.
                    Soneta.Kasa.Platnosc plat = (Soneta.Kasa.Platnosc)dok.Platnosci.CreateView().GetFirst();

                if (plat != null)
                {
                    plat.SposobZaplaty = (SposobZaplaty)Tuple.Fields["Forma płatności"];

                    plat.Termin = this.Tuple.Termin;


                }



                // Storing the document here makes Predekretuj visible, and Predekretuj later reads
                // the document from this field.
                Tuple.Fields["DokumentKsiegowy"] = dok;

                // Each tuple attachment is copied by name and content onto the document. The loop
                // below makes another copy on the payment, so each file is stored twice when a
                // payment exists.
                if (!Tuple.Attachments.IsEmpty)
                {


                    var bm = BusinessModule.GetInstance(dok);
                    foreach (Attachment att in Tuple.Attachments)
                    {

                        Attachment kopia = new Attachment(dok, AttachmentType.Default);
                        bm.Attachments.AddRow(kopia);
                        kopia.Name = att.Name;
                        kopia.LoadFromStream(att.SaveToStream());

                    }


                }

                if (plat != null)
                {
                    if (!Tuple.Attachments.IsEmpty)
                    {


                        var bm = BusinessModule.GetInstance(dok);
                        foreach (Attachment att in Tuple.Attachments)
                        {

                            Attachment kopia = new Attachment(plat, AttachmentType.Default);
                            bm.Attachments.AddRow(kopia);
                            kopia.Name = att.Name;
                            kopia.LoadFromStream(att.SaveToStream());

                        }


                    }

                }
                t.CommitUI();    
            }
            // Settlement runs after the main commit, with one transaction per payment in the
            // session of z. Only payments not yet marked Rozliczono are paired with z through a
            // RozliczenieSP. An exception in one transaction stops the remaining ones, but the
            // document is already committed.
            if (Tuple.Fields["WyplataBank"] != null)
            {
                Zaplata z = (Zaplata)Tuple.Fields["WyplataBank"];
                KasaModule KM = KasaModule.GetInstance(dok.Session);
                foreach (Soneta.Kasa.Platnosc plat in dok.Platnosci)
                {
                    if (!plat.Rozliczono)
                    using (ITransaction t = z.Session.Logout(true))
                        {

                            RozliczenieSP p = new Soneta.Kasa.RozliczenieSP(plat, z);
                            KM.RozliczeniaSP.AddRow(p);
                            t.CommitUI();
                        }
                }
            }



            return dok;

        }



        /// <summary>
        /// Adds one analytical description line to dokument, where Wymiar is the dimension and
        /// Symbol the element, e.g. ("5", "500") or ("PFR", "999_PFR"). The row is added to
        /// OpisAnalityczny before its amount, dimension and symbol are set. Each call creates a new
        /// row, so two identical calls give two lines.
        /// </summary>
        public void AddOpis(string Wymiar, string Symbol, Soneta.Core.DokEwidencji dokument, Currency Kwota)
        {
            KsiegaModule KM = KsiegaModule.GetInstance(dokument.Session);
            ElementOpisuEwidencji op = new ElementOpisuEwidencji(dokument);
            KM.OpisAnalityczny.AddRow(op);
            op.Kwota = Kwota;
            op.Wymiar = Wymiar;
            op.Symbol = Symbol;


        }



        /// <summary>
        /// DokumentKsi is shown only for tuples whose definition symbol is exactly KOSZT, compared
        /// case-sensitively.
        /// </summary>
        public bool IsVisibleDokumentKsi(Context context)
        {
            DbTuple tuple = (DbTuple )context[typeof(DbTuple)];
            return tuple.Definicja.Symbol == "KOSZT";
        }


        [Action("Predekretuj")]
        public object Predekretuj()
        {

            // A null document would fail at dok.DataEwidencji below; IsVisiblePredekretuj hides
            // the action in that case.
            Soneta.Core.DokEwidencji dok = (Soneta.Core.DokEwidencji)Tuple.Fields["DokumentKsiegowy"];
            KsiegaModule km = KsiegaModule.GetInstance(Tuple.Session);
            // The period is taken from the document's register date rather than the tuple date. It
            // uses the same index lookup with a scan as fallback.
            OkresObrachunkowy OO = km.OkresyObrach.WgOkresu[dok.DataEwidencji];
            if(OO == null)
                foreach (Soneta.Ksiega.OkresObrachunkowy o in km.OkresyObrach)
                {
                    if (o.Okres.Contains(dok.DataEwidencji))
                    {
                        OO = o;
                        break;
                    }

                }
            Cx.Set(OO);
            // ManagerKsiegowan is built from Cx after the period is set, and its Predekretuj
            // result is returned to the caller.
            ManagerKsiegowan mk = new ManagerKsiegowan(Cx);
            mk.Ewidencja = dok;
            return mk.Predekretuj();
        }
        public static bool IsVisiblePredekretuj(DbTuple tuple)
        {
            return tuple.Fields["DokumentKsiegowy"] != null;
        }

        public void NaprawTuple()
        {
            foreach (Soneta.Business.Runtime.RuntimeFieldDefinition def in Tuple.Definicja.Fields)
            {
                if (def.FieldType == Soneta.Business.Runtime.RuntimeFieldType.Currency)
                {
                    decimal ss = (decimal)Tuple.Fields[def.Lp, true];  // tabela z bazy
                    decimal ss1 = (decimal)Tuple.Fields[def.Lp, false];  // wyliczona z pol
                    if (ss != ss1)
                    {
                    }
                }
                if (def.FieldType == Soneta.Business.Runtime.RuntimeFieldType.Boolean)
                {
                    bool ss = (bool)Tuple.Fields[def.Name, true];  // tabela z bazy
                    bool ss1 = (bool)Tuple.Fields[def.Name, false];  // wyliczona z pol
                    if (ss != ss1)
                    {
                    }
                }
            
                    if(Tuple.Fields[def.Lp,true] != Tuple.Fields[def.Lp, false])
                {
                }



            }
           

        }

    }

}
