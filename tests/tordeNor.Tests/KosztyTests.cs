/*
 * Tests for the cost-form, asset, event and contract jobs, each run by its action name through the
 * host against a fresh Baza database. Each test builds its rows with the Baza helpers, runs one
 * action, extender or view, and checks the rows it made or changed. The Koszt and Umowa helpers
 * reuse their form definitions when present and add fields to them on demand, so the relation
 * helpers work on any form. Static helpers at the end build a fixed set of event cost forms for
 * the event view and marking tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Host;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Magazyny;
using Soneta.SrodkiTrwale;
using Soneta.Towary;
using Soneta.Types;
using Soneta.Workflow.Dms;
using Xunit;

namespace tordeNor.Tests
{
    public class KosztyTests
    {
        /// <summary>A small database for the cost-form jobs: the 2024 period, the purchase definitions, VAT rates and the features the jobs read.</summary>
        class Baza
        {
            /// <summary>
            /// Twenty-seven single-word flags come from the space-split string. The four two-word
            /// flags are concatenated separately because splitting on spaces would break them
            /// apart.
            /// </summary>
            public static readonly string[] Flagi = ("RECEPCJA HSK GASTRO KUCHNIA KONF MARKETING SPRZEDAŻ PRALNIA TECHN ADMIN REFAKTURY POZOSTALE OCZYSZCZALNIA PFR ST_WYP " +
                "SPRZĄTAJĄCY FINANSE BASENY ZG ZARZĄD BOK PARKING RATOWNICY INWESTYCJE SAUNY IT PrzerwaTechnologiczna").Split(' ')
                .Concat(new[] { "MAG GASTRO", "MAG POZOSTALE", "DRAVONIX KIDS", "DRAVONIX SKI" }).ToArray();
            public readonly AddInHost Host;
            public readonly OkresObrachunkowy Okres;
            public Session S => Host.Session;
            public CoreModule Core => CoreModule.GetInstance(S);

            public Baza(string database = "DEMO")
            {
                Host = new AddInHost(database);
                // The 2024 period covers every default form date, and the pre-posting test expects
                // the job to put this period into the context.
                Okres = Add(KsiegaModule.GetInstance(S).OkresyObrach, new OkresObrachunkowy { Symbol = "2024", Okres = FromTo.Year(2024) });
                // These are the three purchase definition symbols that the entry-building tests
                // expect the jobs to pick.
                foreach (var s in new[] { "300", "400", "ZŚT" }) Add(Core.DefDokumentow, new DefinicjaDokumentu { Symbol = s, Typ = DokEwidencjiDef.Zakup });
                // Two rates, so the OCR lines at 23 and 8 percent each have a matching rate
                // definition.
                foreach (var v in new[] { 0.23m, 0.08m }) Add(Core.DefStawekVat, new DefinicjaStawkiVat(new Percent(v)));
                // ImprezaGrupowa is declared on forms (DbTuple) for the event tests. The inventory
                // number and asset type are declared on relations (DbTupleRel) for RelST.
                foreach (var f in new[] { "NumerInwentarzowy", "STTyp", "ImprezaGrupowa" }) Host.Login.DeclareFeature(f == "ImprezaGrupowa" ? typeof(DbTuple) : typeof(DbTupleRel), f, typeof(string));
                Host.Login.DeclareFeature(typeof(DbTupleRel), "KwotaVAT", typeof(Currency));
                Host.Login.DeclareFeature(typeof(DbTuple), "ImprezaSprawdzona", typeof(bool));
            }

            /// <summary>
            /// Returns the same row it added, so callers can add and keep a reference in one
            /// expression.
            /// </summary>
            public T Add<T>(Table table, T row) where T : Row { table.AddRow(row); return row; }

            public DbTupleDefinition Def(string tabela, string nazwa, string symbol, params (string, Type)[] pola)
            {
                // Looks the definition up by table and name and creates it only when absent. Each
                // call appends the given fields, numbering Lp from the current count, so two
                // fields added to a definition with 3 get Lp 4 and 5.
                var d = Core.TuplesDefs.WgNazwa[tabela, nazwa] ?? Add(Core.TuplesDefs, new DbTupleDefinition(tabela, nazwa, symbol));
                foreach (var p in pola) d.Fields.Add(new DbTupleFieldDefinition(p.Item1, p.Item2) { Lp = d.Fields.Count + 1 });
                return d;
            }

            /// <summary>A form on a new DMS document of the contractor.</summary>
            public DbTuple Form(DbTupleDefinition def, Kontrahent knt = null, string numer = "FV/1/2024", Date? data = null, BasicDocumentDefinition rodzaj = null)
            {
                // A given date sets both the dispatch date and the form date. Without one,
                // dispatch is 2024-03-05 and the form is dated 2024-03-08, and the entry tests
                // expect the entry to take the form date.
                var doc = Add(DmsModule.GetInstance(S).BasicDocs, new BasicDocument(rodzaj, null) { BusinessEntity = knt, ForeignSign = numer, DateOfDispatch = data ?? new Date(2024, 3, 5) });
                return Add(Core.Tuples, new DbTuple(def, doc) { Data = data ?? new Date(2024, 3, 8), Termin = new Date(2024, 3, 22) });
            }

            /// <summary>
            /// Reuses a contractor by code, so repeated calls with "A" return one row; the
            /// contractor filter tests rely on this.
            /// </summary>
            public Kontrahent Knt(string kod) => CRMModule.GetInstance(S).Kontrahenci.WgKodu[kod] ?? Add(CRMModule.GetInstance(S).Kontrahenci, new Kontrahent { Kod = kod });

            /// <summary>A KOSZT form with the fields J17 reads, the given flags ticked.</summary>
            public DbTuple Koszt(string opis = "Zakup", params string[] flagi)
            {
                // The first call builds a definition with one bool field per flag plus seven data
                // fields. Later calls in the same database reuse it unchanged.
                var def = Core.TuplesDefs.WgNazwa["WFWorkflows", "Koszt"] ?? Def("WFWorkflows", "Koszt", "KOSZT", Flagi.Select(f => (f, typeof(bool))).Concat(new[] {
                    ("OpisDokumentu", typeof(string)), ("Kwota", typeof(Currency)), ("PFRKwota", typeof(decimal)), ("Forma płatności", typeof(SposobZaplaty)),
                    ("DokumentKsiegowy", typeof(DokEwidencji)), ("WyplataBank", typeof(Zaplata)), ("DataOperacji", typeof(Date)) }).ToArray());
                // Every Koszt form belongs to contractor HURT and carries the Form defaults,
                // number FV/1/2024 and due date 2024-03-22.
                var t = Form(def, Knt("HURT"));
                t.Fields["OpisDokumentu"] = opis;
                // Setting flags does not depend on the order of the arguments, so any "first
                // ticked flag" rule must follow the job's own order.
                foreach (var f in flagi) t.Fields[f] = true;
                return t;
            }

            /// <summary>A relation of the form through its field of that name (added to the definition when missing).</summary>
            public DbTupleRel Rel(DbTuple t, string pole, Row host = null)
            {
                // When the field is missing, it is appended to the form's definition and Last()
                // picks it up. When that definition is already in the table, the null symbol goes
                // unused.
                var f = t.Definicja.Fields.FirstOrDefault(x => x.Name == pole) ?? Def(t.Definicja.Tabela, t.Definicja.Nazwa, null, (pole, typeof(Row))).Fields.Last();
                var r = Add(Core.TuplesRelations, new DbTupleRel(t, f));
                // The host may stay null, which gives a relation that points at no row.
                r.Host = host;
                return r;
            }

            /// <summary>
            /// Every asset relation gets name Piec, quantity 2 and net 1000. The asset and OT tests
            /// check these exact values.
            /// </summary>
            public DbTupleRel RelST(DbTuple t, string typ, string numer = "", Row host = null)
            {
                var r = Rel(t, "SrodkiTrwale", host);
                r.Features["STTyp"] = typ;
                r.Features["NumerInwentarzowy"] = numer;
                r.Features["Nazwa"] = "Piec";
                r.Features["Ilosc"] = 2;
                r.Features["KwotaNetto"] = new Currency(1000m);
                return r;
            }

            /// <summary>
            /// A bare purchase entry dated like the default form, used where a test needs an entry
            /// without running the job.
            /// </summary>
            public ZakupEwidencja Zakup() => Add(Core.DokEwidencja, new ZakupEwidencja { DataEwidencji = new Date(2024, 3, 8) });

            public void Attach(Row parent, string name, string text)
            {
                var a = Add(BusinessModule.GetInstance(S).Attachments, new Attachment(parent, AttachmentType.File));
                a.Name = name;
                // The text is stored as UTF-8 bytes; Text reads it back with a StreamReader, which
                // defaults to UTF-8.
                a.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            }

            public static string Text(Attachment a) => new StreamReader(a.SaveToStream()).ReadToEnd();

            public DbTuple Umowa(BasicDocumentDefinition rodzaj = null)
            {
                // Every call appends these four fields to the Umowa definition, so each test
                // builds at most one contract.
                var def = Def("BasicDocs", "Umowa", "UM", ("DataWypowiedzenia", typeof(Date)), ("DataZakonczenia", typeof(Date)), ("Aneksy", typeof(BasicDocument)), ("Protokoły", typeof(BasicDocument)));
                // The contract is dated 2024-01-15 with number U/5/2024, and the invoice
                // description test expects both values.
                return Form(def, Knt("KLIENT"), "U/5/2024", new Date(2024, 1, 15), rodzaj);
            }
        }

        // J17
        [Fact]
        public void DokumentKsi_BuildsThePurchaseEntry_WithTheOcrVatLines_AndSettlesItsPayment()
        {
            var b = new Baza();
            // Ticks two flags, and the assertions below expect two analytic lines, 500 then 331.
            var f = b.Koszt("Zakup pieczywa", "RECEPCJA", "MAG GASTRO");
            var przelew = b.Add(KasaModule.GetInstance(b.S).SposobyZaplaty, new SposobZaplaty { Typ = SposobZaplaty.Przelew });
            var wyplata = b.Add(KasaModule.GetInstance(b.S).Zaplaty, new Zaplata());
            f.Fields["Forma płatności"] = przelew;
            f.Fields["WyplataBank"] = wyplata;
            // Each attachment line holds rate;net;VAT. The two lines are expected back as VAT
            // lines (0.23, 100, 23) and (0.08, 50, 4).
            b.Attach(f, "fv.txt", "23;100.00;23.00\n8;50.00;4.00");

            var dok = (ZakupEwidencja)b.Host.Run(typeof(DbTuple), "Twórz dokument księgowy", f);

            // The number comes from the document's foreign sign. The receipt date is the form date
            // 2024-03-08, not the dispatch date 2024-03-05.
            Assert.Equal(("300", "FV/1/2024", "Zakup pieczywa", new Date(2024, 3, 8)), (dok.Definicja.Symbol, dok.NumerDokumentu, dok.Opis, dok.DataWplywu));
            Assert.Same(f.BasicDocument.BusinessEntity, dok.Podmiot);
            Assert.Equal(new[] { "500", "331" }, dok.OpisAnalityczny.Select(o => o.Symbol));
            Assert.Equal(new[] { (0.23m, 100m, 23m), (0.08m, 50m, 4m) }, dok.NagEwidencjiVAT.Elementy.Select(e => (e.DefinicjaStawki.Stawka.Value, e.Netto.Value, e.VAT.Value)));
            var plat = dok.Platnosci.Single();
            // A transfer payment with a bank payment set is expected to come out settled, with the
            // form's due date as its term.
            Assert.Equal((przelew, f.Termin, true), (plat.SposobZaplaty, plat.Termin, plat.Rozliczono));
            Assert.Same(wyplata, plat.Rozliczenia.Single().Zaplata);
            Assert.Same(dok, f.Fields["DokumentKsiegowy"]);
            // The attachment is expected to be copied onto the entry with its name and content
            // intact.
            Assert.Equal(("fv.txt", "23;100.00;23.00\n8;50.00;4.00"), (dok.Attachments.Single().Name, Baza.Text(dok.Attachments.Single())));
        }

        // J17, TERMA branch, no OCR attachment, no bank payment
        [Fact]
        public void DokumentKsi_InATermaDatabase_UsesItsCostCentres_AndAddsNoVatLines()
        {
            // A TERMA database name makes the job use another set of cost-centre symbols.
            var b = new Baza("TERMA_2024");
            var f = b.Koszt("Chlor", "BASENY", "GASTRO", "PFR");
            f.Fields["PFRKwota"] = 12.5m;

            var dok = (ZakupEwidencja)b.Host.Run(typeof(DbTuple), "Twórz dokument księgowy", f);

            Assert.Equal("300", dok.Definicja.Symbol);
            // One line per ticked flag: 0 for the two cost centres and the PFRKwota of 12.5 on the
            // PFR line.
            Assert.Equal(new[] { ("500-06", 0m), ("500-04", 0m), ("999_PFR", 12.5m) }, dok.OpisAnalityczny.Select(o => (o.Symbol, o.Kwota.Value)));
            // With no attachment there is nothing to read, so no VAT lines are expected.
            Assert.Empty(dok.NagEwidencjiVAT.Elementy);
            // No WyplataBank is set, so the payment stays unsettled.
            Assert.False(dok.Platnosci.Single().Rozliczono);
        }

        /// <summary>
        /// Each row pairs a database and a flag set with the expected definition symbol. For
        /// example, MAG GASTRO ticked together with ST_WYP gives 300 in DEMO.
        /// </summary>
        [Theory]
        [InlineData("DEMO", "GASTRO", "400")]
        [InlineData("DEMO", "ST_WYP", "ZŚT")]
        [InlineData("DEMO", "MAG GASTRO,ST_WYP", "300")]
        [InlineData("TERMA", "GASTRO,ST_WYP", "300")]
        [InlineData("TERMA", "MAG GASTRO", "400")]
        public void DokumentKsi_TakesTheDefinitionOfTheFirstTickedFlag(string baza, string flagi, string symbol)
        {
            var b = new Baza(baza);
            // The flags are comma-separated so that two-word flags such as "MAG GASTRO" stay
            // whole.
            var f = b.Koszt("Zakup", flagi.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            var dok = (DokEwidencji)b.Host.Run(typeof(DbTuple), "Twórz dokument księgowy", f);

            Assert.Equal(symbol, dok.Definicja.Symbol);
        }

        [Theory]
        [InlineData("  Zakup papieru  ", "Zakup papieru")]
        [InlineData("Faktura za usługi sprzątania wszystkich pomieszczeń hotelu w marcu 2024 roku wraz z materiałami", "Faktura za usługi sprzątania wszystkich pomieszczeń hotelu w marcu 2024 roku wra")]
        public void DokumentKsi_TrimsTheDescription_AndCutsItTo80Characters(string opis, string wynik)
        {
            var b = new Baza();
            var f = b.Koszt(opis);

            var dok = (DokEwidencji)b.Host.Run(typeof(DbTuple), "Twórz dokument księgowy", f);

            Assert.Equal(wynik, dok.Opis);
        }

        // J18
        [Fact]
        public void Predekretuj_IsOfferedOnceTheFormHasItsEntry_AndPrepostsIt()
        {
            var b = new Baza();
            var f = b.Koszt();
            // Checked before any entry exists; the action is expected not to be offered yet.
            var offeredBefore = b.Host.IsOffered(typeof(DbTuple), "Predekretuj", f);
            var dok = b.Host.Run(typeof(DbTuple), "Twórz dokument księgowy", f);
            // The context holds the form, and after the run it is expected to hold the 2024 period
            // as well.
            var cx = b.Host.NewContext();
            cx.Set(f);

            var dekret = (DekretBase)b.Host.Run(typeof(DbTuple), "Predekretuj", new object[] { f }, null, cx);

            Assert.False(offeredBefore);
            Assert.Same(dok, dekret.Ewidencja);
            Assert.Same(b.Okres, cx[typeof(OkresObrachunkowy)]);
        }

        // J19
        [Fact]
        public void DokumentKsiMC_AddsOneVatLineAndOneAnalyticLinePerAccountRelation()
        {
            var b = new Baza();
            // The MC definition carries its own contractor and number fields. The form's document
            // gets no contractor, and its foreign sign stays FV/1/2024.
            var def = b.Def("WFWorkflows", "Zakup MC", "MC", ("Kontrahent", typeof(Kontrahent)), ("NumerMC", typeof(string)), ("Forma płatności", typeof(SposobZaplaty)), ("DokumentKsiegowy", typeof(DokEwidencji)));
            var f = b.Form(def);
            f.Fields["Kontrahent"] = b.Knt("HURT");
            f.Fields["NumerMC"] = "MC/7";
            var konta = new[] { "331", "310" }.Select(s => b.Add(KsiegaModule.GetInstance(b.S).Konta, new Konto { Symbol = s })).ToArray();
            var r1 = b.Rel(f, "KontaMag", konta[0]);
            r1.Features["KwotaNetto"] = new Currency(100m);
            r1.Features["KwotaVAT"] = new Currency(23m);
            r1.Features["StawkaVatDef"] = b.Core.DefStawekVat.First();
            // The second account has only a net amount, so its VAT line is expected with VAT 0.
            b.Rel(f, "KontaMag", konta[1]).Features["KwotaNetto"] = new Currency(50m);
            // An unrelated relation; only KontaMag relations are expected to yield lines, giving
            // two of each kind.
            b.Rel(f, "Uwagi");

            var dok = (ZakupEwidencja)b.Host.Run(typeof(DbTuple), "Twórz dokument księgowy[MC]", f);

            // The number comes from NumerMC and the contractor from the form field, not from the
            // document.
            Assert.Equal(("300", "MC/7", f.Fields["Kontrahent"]), (dok.Definicja.Symbol, dok.NumerDokumentu, (object)dok.Podmiot));
            Assert.Equal(new[] { (100m, 23m), (50m, 0m) }, dok.NagEwidencjiVAT.Elementy.Select(e => (e.Netto.Value, e.VAT.Value)));
            Assert.Equal(new[] { ("331", 100m), ("310", 50m) }, dok.OpisAnalityczny.Select(o => (o.Symbol, o.Kwota.Value)));
            Assert.Equal(f.Termin, dok.Platnosci.Single().Termin);
            Assert.Same(dok, f.Fields["DokumentKsiegowy"]);
        }

        // J20
        [Fact]
        public void TworzST_MakesTheAssetOfTheFormsAssetRelation()
        {
            var b = new Baza();
            var f = b.Koszt();
            // The entry is set so the asset's acquisition document can be checked against it.
            f.Fields["DokumentKsiegowy"] = b.Zakup();
            var r = b.RelST(f, "ST", "ST/0001/2024");

            var st = (SrodekTrwalyBase)b.Host.Run(typeof(DbTuple), "Twórz ŚT", f);

            Assert.Same(st, r.Host);
            // The relation's quantity 2 is expected on the asset's last record as a double.
            Assert.Equal(("Piec", "ST/0001/2024", 2d), (st.Nazwa, st.NumerInwentarzowy, st.Last.Ilosc));
            Assert.Same(f.Fields["DokumentKsiegowy"], st.PozyskanieDokument);
        }

        // J21
        [Fact]
        public void UstalNumerInwentarzowy_NumbersTheRelationsWithoutOne()
        {
            var b = new Baza();
            // An existing asset numbered 0007 makes the next free number ST/0008/2024.
            b.Add(SrodkiTrwaleModule.GetInstance(b.S).SrodkiTrwale, new SrodekTrwaly { NumerInwentarzowy = "ST/0007/2024" });
            var f = b.Koszt();
            var nowa = b.RelST(f, "ST");
            // A relation that already has a number is expected to keep it.
            var stara = b.RelST(f, "ST", "ST/0003/2024");

            b.Host.Run(typeof(DbTuple), "Ustal numer inwentarzowy", f);

            Assert.Equal(("ST/0008/2024", "ST/0003/2024"), (nowa.Features["NumerInwentarzowy"], stara.Features["NumerInwentarzowy"]));
        }

        // J22
        [Fact]
        public void TworzOT_AddsTheAssetsOT_WithTheRelationsNetValue()
        {
            var b = new Baza();
            // The existing asset becomes the relation's host, and the OT action is expected to use
            // it.
            var st = b.Add(SrodkiTrwaleModule.GetInstance(b.S).SrodkiTrwale, new SrodekTrwaly { NumerInwentarzowy = "ST/0001/2024" });
            var f = b.Koszt();
            b.RelST(f, "ST", "ST/0001/2024", st);

            var ot = (DokumentST)b.Host.Run(typeof(DbTuple), "Twórz OT", f);

            Assert.Same(st.OT, ot);
            // Both values equal the relation's net 1000, which is not multiplied by its quantity
            // of 2.
            Assert.Equal((1000m, 1000m), (ot.Pozycje.Single().WartoscBilansowa.Value, ot.Pozycje.Single().WartoscPodatkowa.Value));
        }

        // J23
        [Fact]
        public void RelationActions_NumberTheRelation_MakeItsAsset_AndItsOT()
        {
            var b = new Baza();
            // A WYP-type relation without a number, so the relation actions start from nothing.
            var r = b.RelST(b.Koszt(), "WYP");

            b.Host.Run(typeof(DbTupleRel), "Ustal numer inwentarzowy", r);
            var st = b.Host.Run(typeof(DbTupleRel), "Karoteka ST", r);
            var ot = b.Host.Run(typeof(DbTupleRel), "OT", r);

            // WYP relations get a number with the W prefix, not the ST pattern.
            Assert.Equal("W/0001/03/2024", r.Features["NumerInwentarzowy"]);
            Assert.IsType<SrodekWyposazenie>(st);
            Assert.Same(st, r.Host);
            Assert.Same(((SrodekTrwalyBase)st).OT, ot);
            // Once the relation has a number, the numbering action is no longer offered.
            Assert.False(b.Host.IsOffered(typeof(DbTupleRel), "Ustal numer inwentarzowy", r));
        }

        // J24
        [Fact]
        public void KosztExtender_ShowsTheEntrysCostFormAndItsAssetRelations()
        {
            var b = new Baza();
            var dok = b.Zakup();
            var f = b.Koszt();
            // The form is linked to the entry through a Dokument relation, not through the
            // DokumentKsiegowy field.
            b.Rel(f, "Dokument", dok);
            var r = b.RelST(f, "ST");

            var ext = (KosztExtender)b.Host.Extender("KosztExtender", b.Host.NewContext(), dok);

            Assert.Same(f, ext.TupleKoszt);
            // Only the asset relation is listed; the Dokument relation is left out.
            Assert.Equal(new Row[] { r }, ext.SrodkiTrwale);
            Assert.True(ext.IsVisible);
        }

        // J25
        [Fact]
        public void DbTupleMCExtender_ListsTheAccountRelationsOfAnMCForm()
        {
            var b = new Baza();
            // The MC definition starts without fields, and Rel adds KontaMag and Uwagi on demand.
            var f = b.Form(b.Def("WFWorkflows", "Zakup MC", "MC"));
            var konto = b.Rel(f, "KontaMag");
            b.Rel(f, "Uwagi");
            var cx = b.Host.NewContext();
            cx.Set(f);

            var ext = (DbTupleMCExtender)b.Host.Extender("DbTupleMCExtender", cx);

            // The Uwagi relation is expected to be left out of the list.
            Assert.Equal(new Row[] { konto }, ext.Elementy);
            Assert.True(ext.IsVisible);
        }

        // J26
        [Fact]
        public void WFKosztyST_ListsTheAssetRelationsOfCostForms()
        {
            var b = new Baza();
            var koszt = b.Koszt();
            var r = b.RelST(koszt, "ST");
            b.Rel(koszt, "Dokument");
            // An asset relation on an MC form, and the Koszt form's Dokument relation, are both
            // expected to stay out of the view.
            b.Rel(b.Form(b.Def("WFWorkflows", "Zakup MC", "MC")), "SrodkiTrwale");

            var view = b.Host.ShowView("WFKosztySTViewInfo", b.Host.NewContext());

            Assert.Equal(new Row[] { r }, view);
        }

        /// <summary>Forms of the "Koszt" definition: 1 "Bal" unchecked (A, today), 2 "Bal" checked (B, today), 3 "Wesele" unchecked (A, 2020), 4 no event (A, today).</summary>
        static Baza Imprezy()
        {
            var b = new Baza();
            // In a fresh database this creates the Koszt definition without fields; the forms
            // store event data in features.
            var def = b.Def("WFWorkflows", "Koszt", "KOSZT");
            foreach (var (impreza, sprawdzona, knt, data) in new[] { ("Bal", false, "A", Date.Today), ("Bal", true, "B", Date.Today), ("Wesele", false, "A", new Date(2020, 1, 10)), ("", false, "A", Date.Today) })
            {
                var f = b.Form(def, b.Knt(knt), "FV", data);
                f.Features["ImprezaGrupowa"] = impreza;
                f.Features["ImprezaSprawdzona"] = sprawdzona;
            }
            return b;
        }

        /// <summary>
        /// Joins row IDs with commas, so views can be compared as strings such as "1,3".
        /// </summary>
        static string Ids(System.Collections.Generic.IEnumerable<Row> rows) => string.Join(",", rows.Select(r => r.ID));

        // J27
        [Fact]
        public void Imprezy_ListsThisMonthsUncheckedEventCosts()
        {
            var b = Imprezy();

            var view = b.Host.ShowView("ImprezyViewInfo", b.Host.NewContext());

            // Only form 1 qualifies: it is unchecked, dated this month and has an event. Form 2 is
            // checked, form 3 is from 2020 and form 4 has no event.
            Assert.Equal("1", Ids(view));
        }

        [Theory]
        [InlineData(null, ZDSParms.ImprezaStan.Wszystkie, null, false, "1,2,3")]
        [InlineData("Bal", ZDSParms.ImprezaStan.Wszystkie, null, false, "1,2")]
        [InlineData(null, ZDSParms.ImprezaStan.Sprawdzone, null, false, "2")]
        [InlineData(null, ZDSParms.ImprezaStan.Niesprawdzone, "A", false, "1,3")]
        [InlineData(null, ZDSParms.ImprezaStan.Wszystkie, null, true, "1,2")]
        public void Imprezy_FiltersByEventStateContractorAndPeriod(string impreza, ZDSParms.ImprezaStan stan, string knt, bool miesiac, string ids)
        {
            var b = Imprezy();
            var cx = b.Host.NewContext();
            cx.Set(new ZDSParms(cx) { Impreza = impreza, ImprezaSprawdzona = stan, Kontrahent = knt == null ? null : b.Knt(knt), Okres = miesiac ? FromTo.Month(Date.Today) : FromTo.All });

            var view = b.Host.ShowView("ImprezyViewInfo", cx);

            Assert.Equal(ids, Ids(view));
        }

        [Fact]
        public void Imprezy_FiltersByContractor_PastAFormWithoutADocument()
        {
            var b = Imprezy();
            // Adds a Bal form with no document. The contractor filter must pass over it without
            // failing and still return 1 and 3.
            b.Add(b.Core.Tuples, new DbTuple(b.Core.TuplesDefs.WgNazwa["WFWorkflows", "Koszt"], null)).Features["ImprezaGrupowa"] = "Bal";
            var cx = b.Host.NewContext();
            cx.Set(new ZDSParms(cx) { ImprezaSprawdzona = ZDSParms.ImprezaStan.Wszystkie, Kontrahent = b.Knt("A"), Okres = FromTo.All });

            var view = b.Host.ShowView("ImprezyViewInfo", cx);

            Assert.Equal("1,3", Ids(view));
        }

        // J28
        [Fact]
        public void OznaczImpreze_MarksEveryCostOfTheEvent()
        {
            var b = Imprezy();
            // Forms in table order; index 2 is the Wesele form.
            var forms = b.Core.Tuples.ToArray();
            // The dictionary entry is the only event the parameters offer, so Single() picks
            // Wesele.
            b.Add(BusinessModule.GetInstance(b.S).Dictionary, new DictionaryItem("F.ImprezaGrupowa", "Wesele"));

            b.Host.Run(typeof(DbTuple), "Oznacz Imprezę", forms[2], p => { var q = (FunkcjaImprezaSprawdzona.ImprezaSprawdzonaParms)p; q.Impreza = ((string[])q.GetListImpreza()).Single(); q.Sprawdzona = true; });

            // Only the Wesele form changes to true. Form 2 was already checked in the setup, and
            // the Bal and empty-event forms stay unchecked.
            Assert.Equal(new object[] { false, true, true, false }, forms.Select(f => f.Features["ImprezaSprawdzona"]));
        }

        // J29
        [Theory]
        [InlineData("Dodaj aneks", "Aneks do umowy", "Aneksy")]
        [InlineData("Dodaj protokół", "Protokół do umowy", "Protokoły")]
        public void DodajAneksProtokol_AddsTheDocumentAndLinksItToTheContract(string akcja, string rodzaj, string pole)
        {
            var b = new Baza();
            var dms = DmsModule.GetInstance(b.S);
            // The annex and protocol definitions are looked up by these names when the new
            // document is created.
            foreach (var n in new[] { "Aneks do umowy", "Protokół do umowy" }) b.Add(dms.BasicDocDefs, new BasicDocumentDefinition { Name = n });
            b.Add(dms.Registers, new Register { Name = "Umowy" });
            // The tuple definition the new document is expected to carry as its document type.
            var typ = b.Def("BasicDocs", "Protokół-Aneks", "PA");
            var umowa = b.Umowa(b.Add(dms.BasicDocDefs, new BasicDocumentDefinition { Name = "Umowa", Symbol = "U" })).BasicDocument;

            var nowy = (BasicDocument)b.Host.Run(typeof(BasicDocument), akcja, umowa);

            Assert.Equal((rodzaj, typ, umowa.BusinessEntity), (nowy.Definition.Name, nowy.DocumentType, nowy.BusinessEntity));
            // The contract's form gets a relation to the new document in the field named for its
            // kind.
            Assert.Equal(pole, umowa.DbTuple.Relations.Single(r => r.Host == nowy).Definicja.Name);
            // The new document's own form links back to the contract through its Umowa field.
            Assert.Same(umowa, nowy.DbTuple.Fields["Umowa"]);
        }

        // J30
        [Fact]
        public void UstawPowiadomienia_AddsTasksForEachInvoiceDateAndTheContractsEnd()
        {
            var b = new Baza();
            var def = b.Add(BusinessModule.GetInstance(b.S).TaskDefs, new TaskDefinition { Name = "PowiadomienieFaktura", TableName = "Tuples" });
            var umowa = b.Umowa();
            // The contract ends on 2024-09-30, and the end task is expected three months earlier,
            // on 2024-06-30.
            umowa.Fields["DataZakonczenia"] = new Date(2024, 9, 30);
            var r = b.Rel(umowa, "Faktury");
            r.Features["DataFaktury"] = new Date(2024, 4, 10);
            b.Rel(umowa, "Faktury").Features["DataFaktury"] = new Date(2024, 7, 10);

            b.Host.Run(typeof(DbTuple), "Ustaw powiadomienia", umowa);

            var tasks = BusinessModule.GetInstance(b.S).Tasks.ToArray();
            // One task per invoice relation in relation order, then one for the contract's end.
            Assert.Equal(new[] { new Date(2024, 4, 10), new Date(2024, 7, 10), new Date(2024, 6, 30) }, tasks.Select(t => t.Start));
            Assert.All(tasks, t => Assert.Same(def, t.Definition));
            // Each invoice task is stored on its relation, and the end task is stored on the
            // contract form.
            Assert.Same(tasks[0], r.Features["Powiadomienie"]);
            Assert.Same(tasks[2], umowa.Features["PowiadomienieKoniec"]);
        }

        static DbTupleRel FakturaUmowy(Baza b)
        {
            // A fresh contract with one invoice relation dated 2024-04-10, net 1500.
            var r = b.Rel(b.Umowa(), "Faktury");
            r.Features["DataFaktury"] = new Date(2024, 4, 10);
            r.Features["KwotaNetto"] = new Currency(1500m);
            return r;
        }

        // J31
        [Fact]
        public void WystawFakture_IssuesTheRelationsInvoice_AndHidesItself()
        {
            var b = new Baza();
            // The invoice definition, service product and warehouse that the invoice job is
            // expected to use.
            var fv = b.Add(HandelModule.GetInstance(b.S).DefDokHandlowych, new DefDokHandlowego { Symbol = "FV" });
            var usluga = b.Add(TowaryModule.GetInstance(b.S).Towary, new Towar { Kod = "USŁUGA MARKETINGOWA" });
            b.Add(MagazynyModule.GetInstance(b.S).Magazyny, new Magazyn { Symbol = "MG" });
            var r = FakturaUmowy(b);

            var f = (DokumentHandlowy)b.Host.Run(typeof(DbTupleRel), "Wystaw Faktrę", r);

            // The invoice takes the relation's date and the contract document's contractor.
            Assert.Equal((fv, new Date(2024, 4, 10), r.DbTuple.BasicDocument.BusinessEntity), (f.Definicja, f.Data, (Row)f.Kontrahent));
            var poz = HandelModule.GetInstance(b.S).PozycjeDokHan.Single();
            Assert.Equal((f, usluga, 1500m), (poz.Dokument, poz.Towar, poz.WartoscCy.Value));
            // The description quotes the contract number and date from Umowa.
            Assert.Equal("zgodnie z umową U/5/2024 z dnia 2024-01-15", f.Opis.Single());
            Assert.Same(f, r.Host);
            // After the invoice is set as the relation's host, issuing is no longer offered.
            Assert.False(b.Host.IsOffered(typeof(DbTupleRel), "Wystaw Faktrę", r));
        }

        // J32
        [Fact]
        public void PokazFakture_ShowsTheRelationsInvoice()
        {
            var b = new Baza();
            var r = FakturaUmowy(b);
            // A bare trade document set as the host, which the show action is expected to return
            // as is.
            r.Host = b.Add(HandelModule.GetInstance(b.S).DokHandlowe, new DokumentHandlowy());

            var f = b.Host.Run(typeof(DbTupleRel), "Pokaż Faktrę", r);

            Assert.Same(r.Host, f);
        }
    }
}
