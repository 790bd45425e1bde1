/*
 * Adds actions to a tuple relation row for issuing and showing a sales invoice built from the
 * relation's features. Funkcja creates an "FV" invoice for the customer of the related document,
 * with one line priced from the relation, and stores the invoice as the relation's Host. The Host
 * then switches which action is visible: the issuing action shows only while Host is null, and the
 * showing action only once it is set. Both show only for tuples defined as "Umowa".
 */
using System;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.CRM;
using Soneta.Core.DbTuples;
using Soneta.Handel;
using Soneta.Magazyny;
using Soneta.Towary;
using Soneta.Types;

[assembly: Worker(typeof(tordeNor.FunkcjaWystawFaktureDoUmowy), typeof(DbTupleRel))]

namespace tordeNor
{
    class FunkcjaWystawFaktureDoUmowy
    {

        [Context]
        public Soneta.Business.Context Context { get; set; }
        [Context]
        public DbTupleRel Rel { get; set; }


        [Action("Wystaw Faktrę", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText, Icon = ActionIcon.Settings)]
        public DokumentHandlowy Funkcja()
        {
            HandelModule handelModule = HandelModule.GetInstance(Context.Session);

            DokumentHandlowy faktura = new DokumentHandlowy();

            using (ITransaction t = Context.Session.Logout(true))
            {

                // Definition and warehouse are set before the invoice is added to the table. The
                // line item is created only after the invoice row exists.
                faktura.Definicja = handelModule.DefDokHandlowych.WgSymbolu["FV"];
                faktura.Magazyn = Soneta.Magazyny.MagazynyModule.GetInstance(Context.Session).Magazyny.Firma;
                handelModule.DokHandlowe.AddRow(faktura);
                // The related document's business entity is cast to Kontrahent, so any other
                // entity type throws here and CommitUI is never reached.
                faktura.Kontrahent =(Soneta.CRM.Kontrahent) Rel.DbTuple.BasicDocument.BusinessEntity;
                faktura.Data = (Soneta.Types.Date)Rel.Features["DataFaktury"];
                PozycjaDokHandlowego nowapozycja = new PozycjaDokHandlowego(faktura);
                handelModule.PozycjeDokHan.AddRow(nowapozycja);

                nowapozycja.Towar = Soneta.Towary.TowaryModule.GetInstance(Context.Session).Towary.WgKodu["USŁUGA MARKETINGOWA"];
                nowapozycja.Ilosc = new Soneta.Towary.Quantity(1d);
                // The line is one unit of the product with code "USŁUGA MARKETINGOWA", at the net
                // amount taken from the relation's "KwotaNetto" feature.
                nowapozycja.WartoscCy = (Currency)Rel.Features["KwotaNetto"];
                Rel.Host = faktura;

                string opis ="zgodnie z umową "+ Rel.DbTuple.BasicDocument.ForeignSign;
                // The dispatch date is appended only when set. The text is "zgodnie z umową " plus
                // the foreign sign and, if dated, " z dnia " plus the date.
                if (Rel.DbTuple.BasicDocument.DateOfDispatch!= Date.Empty)
                {
                    opis = opis + " z dnia " + Rel.DbTuple.BasicDocument.DateOfDispatch;
                }

                faktura.Opis.Add(opis);

                t.CommitUI();
            }

            return faktura;
        }

        public static bool IsVisibleFunkcja(DbTupleRel rel)
        {
            return rel.Host == null && rel.DbTuple.Definicja.Nazwa == "Umowa";
            
            
        }


        [Action("Pokaż Faktrę", Mode = ActionMode.ReadOnlySession, Target = ActionTarget.ToolbarWithText, Icon = ActionIcon.Info)]
        public DokumentHandlowy PokazFakture()
        {
            return (DokumentHandlowy)Rel.Host;
        }

        public static bool IsVisiblePokazFakture(DbTupleRel rel)
        {
            return rel.Host != null && rel.DbTuple.Definicja.Nazwa == "Umowa";
        }

    }
}
