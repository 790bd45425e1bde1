/*
 * Builds a purchase VAT register document from an MC tuple. It copies the tuple's supplier, date
 * and number into the new document, and adds one VAT purchase line per relation under the KontaMag
 * field definition. Those lines use the rate, net and VAT features that the GP importer writes. A
 * relation hosted on an account also adds an analytic description entry. Payment method and due
 * date go to the document's first payment, and the document is stored back in the tuple's
 * "DokumentKsiegowy" field.
 */
[assembly: Soneta.Business.Worker(typeof(tordeNor.FunkcjaDodajDokMagazynowy), typeof(Soneta.Core.DbTuples.DbTuple))]

namespace tordeNor {
    using Soneta.Business;
    using Soneta.Core;
    using Soneta.Core.DbTuples;
    using Soneta.EwidencjaVat;
    using Soneta.Kasa;
    using Soneta.Ksiega;
    using Soneta.Types;
    using System;

    public class FunkcjaDodajDokMagazynowy {
        [Context]
        public DbTuple Tuple { get; set; }
        [Context]
        public Context Cx { get; set; }

        [Action("Twórz dokument księgowy[MC]", Target= ActionTarget.ToolbarWithText)]
        public DokEwidencji DokumentKsi() {
            DokEwidencji dok = null;
            // All steps below run in this one editable session, so the document, its lines, its
            // descriptions and the tuple link are committed together by the single call at the
            // end.
            using (ITransaction trans = Tuple.Session.Logout(true)) {
                var ksiega = KsiegaModule.GetInstance(Tuple.Session);
                // The accounting period is found by the year of the tuple date as text, so a tuple
                // dated in year Y needs a period whose symbol is exactly Y; that period is then
                // placed in the context.
                var okres = ksiega.OkresyObrach.WgSymbolu[Tuple.Data.Year.ToString()];
                Cx.Set(okres);

                var cm = CoreModule.GetInstance(Tuple.Session);
                dok = new ZakupEwidencja();
                cm.DokEwidencja.AddRow(dok);
                dok.Podmiot=Tuple.Fields["Kontrahent"] as Soneta.CRM.Kontrahent;
                dok.DataWplywu=Tuple.Data;
                dok.NumerDokumentu = Tuple.Fields["NumerMC"] as string;
                dok.Opis = "Zakup magazynowy MC";
                dok.Definicja = cm.DefDokumentow.WgSymbolu["300"];
                string tableName = "KontaMag";

                View view = Tuple.Relations.CreateView();
                // Only relations attached to the field definition named "KontaMag" pass this
                // condition, which matches the field the importer attaches its rate relations to.
                view.Condition &= new FieldCondition.Equal("Definicja.Name", tableName);

                foreach (DbTupleRel item in view) {
                    var ele = new ElemEwidencjiVATZakup((ZakupEwidencja)dok);
                    var mod = EwidencjaVatModule.GetInstance(Tuple.Session);
                    mod.EleEwidencjiVATT.AddRow(ele);
                    ele.Netto = (Currency)item.Features["KwotaNetto"];
                    ele.Rodzaj = RodzajZakupuVAT.Towary;
                    ele.DefinicjaStawki = item.Features["StawkaVatDef"] as DefinicjaStawkiVat;
                    // The 0% relation never gets a "KwotaVAT" feature during import, so an unset
                    // value reads as zero VAT for that line.
                    ele.VAT = item.Features["KwotaVAT"] as Currency? ?? Currency.Zero;
                    // A relation hosted on an account also gets an analytic description row for
                    // dimension "3" with that account's symbol and the line's net amount.
                    if (item.Host != null) {
                        AddOpis("3", ((Soneta.Ksiega.Konto)item.Host).Symbol, dok, ele.Netto);
                    }
                }
                // Only the first payment the document already has is adjusted; when there is none,
                // the tuple's payment method and due date are not carried over.
                var platnosc = dok.Platnosci.CreateView().GetFirst() as Platnosc;
                if (platnosc != null) {
                    platnosc.SposobZaplaty = Tuple.Fields["Forma płatności"] as SposobZaplaty;
                    platnosc.Termin = Tuple.Termin;
                }
                // The link is written inside the same transaction, so it is saved only together
                // with the document.
                Tuple.Fields["DokumentKsiegowy"]=dok;
                GlobalTools.CommitInWorkflowWay(trans);
            }
            return dok;

        }

        /// <summary>
        /// Adds one analytic description row to the document in the caller's open transaction,
        /// without committing; for example, net 100 on account symbol S gives a row with Wymiar
        /// "3", Symbol S and Kwota 100.
        /// </summary>
        public void AddOpis(string Wymiar, string Symbol, DokEwidencji dokument, Currency Kwota) {
            var mod = KsiegaModule.GetInstance(dokument.Session);
            var ele = new ElementOpisuEwidencji(dokument);
            mod.OpisAnalityczny.AddRow(ele);
            ele.Kwota = Kwota;
            ele.Wymiar = Wymiar;
            ele.Symbol = Symbol;
        }

        /// <summary>
        /// The action is offered only for tuples whose definition symbol is "MC".
        /// </summary>
        public bool IsVisibleDokumentKsi(Context context) => ((DbTuple)context[typeof(DbTuple)]).Definicja.Symbol == "MC";
    }
}
