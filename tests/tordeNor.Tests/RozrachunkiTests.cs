/*
 * Runs ledger settlement and receivable analysis actions and checks their results. Each test
 * creates settlement accounts in the 2026 period, entries posted from register entries that carry
 * statement ids, and payments and settlements in the cash module. It then runs an action or
 * extender through AddInHost and checks the pairs made, settlement dates, feature values or
 * document states. The constructor declares the entry and payment features and adds the period
 * before any account refers to it. Cx hands that period to the list actions, which run with no
 * selected rows.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using OfficeOpenXml;
using Soneta.Business;
using Soneta.Core;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.RMK;
using Soneta.Types;
using Xunit;

namespace tordeNor.Tests
{
    /// <summary>Settlements and ledger (J50–J66).</summary>
    public class RozrachunkiTests
    {
        readonly AddInHost host = new AddInHost();
        /// <summary>
        /// One period covers all of 2026, so Dzien and every account made by Konto belong to it.
        /// </summary>
        readonly OkresObrachunkowy okres = new OkresObrachunkowy { Symbol = "2026", Okres = FromTo.Year(2026) };
        static readonly Date Dzien = new Date(2026, 3, 1);
        const StronaKsiegowania Wn = StronaKsiegowania.Wn, Ma = StronaKsiegowania.Ma;

        public RozrachunkiTests()
        {
            // These are declared before Zapis writes BSIds and BSIdsAlg. RozPolacz, on entries and
            // on payments, holds the link that the analysis extender writes.
            foreach (var f in new[] { "BSIds", "BSIdsAlg" }) host.Login.DeclareFeature(typeof(ZapisKsiegowy), f, typeof(string));
            host.Login.DeclareFeature(typeof(ZapisKsiegowy), "Rozliczony", typeof(bool));
            host.Login.DeclareFeature(typeof(ZapisKsiegowy), "RozPolacz", typeof(int));
            host.Login.DeclareFeature(typeof(Platnosc), "RozPolacz", typeof(int));
            // Added here so that Konto can reference the period.
            Ksiega.OkresyObrach.AddRow(okres);
        }

        KsiegaModule Ksiega => KsiegaModule.GetInstance(host.Session);
        KasaModule Kasa => KasaModule.GetInstance(host.Session);
        CoreModule Core => CoreModule.GetInstance(host.Session);

        /// <summary>The context of the ledger list: the accounting period.</summary>
        Context Cx() { var cx = host.NewContext(); cx.Set(okres); return cx; }

        T Add<T>(Table table, T row) where T : Row { table.AddRow(row); return row; }

        KontoBase Konto(string symbol) => Add(Ksiega.Konta, new Konto { Okres = okres, Symbol = symbol, Nazwa = symbol, ElementKsiegowalny = TypElementuKsiegowalnego.Rozrachunkowy });

        /// <summary>A register entry of type 1201 (what the statement pairing settles), its definition of the given type (1202 cost invoice, 1802 deferred cost).</summary>
        DokEwidencji Dok(int typDefinicji, string numer = "BS/1", DokEwidencji dok = null)
        {
            // The entry's own type is always 1201; only the definition varies. A new definition is
            // added per call, with the number's prefix as its symbol: "FK/1" gives "FK" and
            // "RMK/1" gives "RMK". Passing dok lets a caller supply a subtype with its state
            // already set, as Kompensata does.
            dok = dok ?? new DokEwidencji();
            dok.Typ = (DokEwidencjiDef)1201;
            dok.NumerDokumentu = numer;
            dok.Definicja = Add(Core.DefDokumentow, new DefinicjaDokumentu { Symbol = numer.Split('/')[0], Typ = (DokEwidencjiDef)typDefinicji });
            return Add(Core.DokEwidencja, dok);
        }

        /// <summary>An open entry of the account, posted from a register entry, carrying a statement id.</summary>
        ZapisKsiegowy Zapis(KontoBase konto, StronaKsiegowania strona, decimal kwota, string bsId = "", string opis = "", DokEwidencji dok = null, Row element = null)
        {
            // Every entry shares the date Dzien and the number "BS/1"; element ties it to a
            // payment in the analysis tests.
            var z = new ZapisKsiegowy { Konto = konto, Strona = strona, KwotaZapisu = kwota, Data = Dzien, Opis = opis, NumerDokumentu = "BS/1", ElementKsiegowalny = element };
            // Each entry gets its own decree and, unless dok is given, a fresh register entry of
            // definition type 0.
            z.Dekret = Add(Ksiega.Dekrety, new DekretBase { Ewidencja = dok ?? Dok(0) });
            // Both features carry the same ids, so an action reading either one sees them.
            z.Features["BSIds"] = z.Features["BSIdsAlg"] = bsId;
            return Add(Ksiega.ZapisyKsiegowe, z);
        }

        /// <summary>
        /// Runs with an empty selection and the period context, and casts the result to the list of
        /// pairs made.
        /// </summary>
        ListaRozliczen Rozrachuj(string akcja) => (ListaRozliczen)host.Run(typeof(ZapisKsiegowy), akcja, new object[0], cx: Cx());

        [Fact]
        public void RozrachujPrzedplatyBS_PairsEntriesSharingAStatementId()
        {
            var konto = Konto("215");
            var wn1 = Zapis(konto, Wn, 100, "11");
            var ma1 = Zapis(konto, Ma, 100, "11");
            var wn2 = Zapis(konto, Wn, 50, "12");
            // "12|99" shares "12" with the Wn entry, so one common part of a list is expected to
            // suffice.
            var ma2 = Zapis(konto, Ma, 50, "12|99");
            var sam = Zapis(konto, Wn, 30, "13");

            var lista = Rozrachuj("Rozrachuj Przedpłaty BS");

            Assert.Equal(new[] { Tuple.Create(wn1, ma1), Tuple.Create(wn2, ma2) }, lista.Lista.Select(r => Tuple.Create(r.Zapis1, r.Zapis2)));
            // A paired entry takes Dzien as its settlement date, while an unpaired one keeps
            // Date.MaxValue.
            Assert.Equal(Dzien, ma2.DataRozliczenia);
            Assert.Equal(Date.MaxValue, sam.DataRozliczenia);
        }

        [Fact]
        public void RozrachujProfitRoomZBS_PairsTheProfitRoomAccount()
        {
            // The account symbol has spaces around the dash, unlike "210-Profitroom" in the import
            // test.
            var konto = Konto("210 - Profitroom");
            var ma = Zapis(konto, Ma, 80, "21");
            var wn = Zapis(konto, Wn, 80, "21");

            var lista = Rozrachuj("Rozrachuj ProfitRoom z BS");

            // The pair is expected in creation order: Ma, then Wn.
            Assert.Equal(Tuple.Create(ma, wn), Tuple.Create(lista.Lista.Single().Zapis1, lista.Lista.Single().Zapis2));
        }

        [Fact]
        public void RozrachujRMK_PairsTheDeferredCostWithItsInvoice()
        {
            var konto = Konto("640");
            var faktura = Dok(1202, "FK/1");
            var zFaktury = Zapis(konto, Wn, 120, dok: faktura);
            // It has the same account, side and amount as the invoice's entry, so only the link
            // below tells them apart.
            var inna = Zapis(konto, Wn, 120, dok: Dok(1202, "FK/2"));
            var zRmk = Zapis(konto, Ma, 120, dok: Dok(1802, "RMK/1"));
            var koszt = new KosztRMK();
            koszt.Features["DokumentKoszt"] = faktura;
            // The deferred-cost entry points through KosztRMKAlg to a cost whose DokumentKoszt is
            // the FK/1 entry.
            zRmk.Features["KosztRMKAlg"] = koszt;

            var lista = Rozrachuj("Rozrachuj RMK");

            Assert.Equal(Tuple.Create(zFaktury, zRmk), Tuple.Create(lista.Lista.Single().Zapis1, lista.Lista.Single().Zapis2));
            Assert.Equal(Date.MaxValue, inna.DataRozliczenia);
        }

        [Fact]
        public void RozrachujZapisy_SettlesTheTwoSelectedEntries()
        {
            var konto = Konto("201");
            var a = Zapis(konto, Wn, 70);
            // Both entries are on Wn, with 70 and -70. The action settles the pair it is given and
            // returns the one settlement it creates.
            var b = Zapis(konto, Wn, -70);

            var r = (RozliczenieKsiegowe)host.Run(typeof(ZapisKsiegowy), "Rozrachuj Zapisy(zaznaczone)", new object[] { a, b });

            Assert.Same(r, Ksiega.RozliczeniaKS.Single());
            Assert.Equal(Tuple.Create(a, b), Tuple.Create(r.Zapis1, r.Zapis2));
        }

        [Fact]
        public void RozliczZaliczki_SettlesTheFinalInvoiceWithItsAdvance()
        {
            var konto = Konto("845");
            var koncowa = Zapis(konto, Wn, 500);
            // The final invoice and the advance have open balances of 500 and -500, and their
            // register entries share the advance invoice number FZ/1.
            koncowa.DoRozliczeniaSaldo = 500;
            koncowa.Dekret.Ewidencja.Features["Koncowa"] = true;
            koncowa.Dekret.Ewidencja.Features["NrFakturyZaliczkowej"] = "FZ/1";
            var zaliczkowa = Zapis(konto, Ma, 500);
            zaliczkowa.DoRozliczeniaSaldo = -500;
            zaliczkowa.Dekret.Ewidencja.Features["Zaliczkowa"] = true;
            zaliczkowa.Dekret.Ewidencja.Features["NrFakturyZaliczkowej"] = "FZ/1";

            host.Run(typeof(ZapisKsiegowyViews), "Rozlicz Zaliczki z Fakturami", new object[] { koncowa }, cx: Cx());

            var r = Ksiega.RozliczeniaKS.Single();
            Assert.Equal(Tuple.Create(zaliczkowa, koncowa), Tuple.Create(r.Zapis1, r.Zapis2));
            // After settling, the action is expected to be no longer offered on the final invoice.
            Assert.False(host.IsOffered(typeof(ZapisKsiegowyViews), "Rozlicz Zaliczki z Fakturami", koncowa));
        }

        /// <summary>An xlsx of transfers (Data, Tytulem, NrFaktury) in a temp folder.</summary>
        static string Przelewy(string tytul, string faktury)
        {
            var plik = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            using (var p = new ExcelPackage())
            {
                var a = p.Workbook.Worksheets.Add("Przelewy");
                a.Cells["A1:C1"].LoadFromArrays(new[] { new object[] { "Data", "Tytulem", "NrFaktury" } });
                a.Cells["A2:C2"].LoadFromArrays(new[] { new object[] { new DateTime(2026, 3, 2), tytul, faktury } });
                // The date cell gets a date format so it reads back as a date, not as a number.
                a.Cells["A2"].Style.Numberformat.Format = "yyyy-mm-dd";
                p.SaveAs(new FileInfo(plik));
            }
            return plik;
        }

        /// <summary>
        /// Builds an invoice entry of Wn 200 described with "FV/9/2026", optionally a Ma entry with
        /// a blank description, then the payment entry of Ma 200, and a workbook listing
        /// "FV/9/2026;" with the given title. The workbook is deleted even if the action throws.
        /// SingleOrDefault gives null when nothing was settled and throws if more than one
        /// settlement exists.
        /// </summary>
        RozliczenieKsiegowe Importuj(string akcja, string konto, string tytul, string opisZaplaty, out ZapisKsiegowy faktura, out ZapisKsiegowy zaplata, bool bezOpisu = false)
        {
            var k = Konto(konto);
            faktura = Zapis(k, Wn, 200, opis: "Faktura FV/9/2026");
            if (bezOpisu) Zapis(k, Ma, 200, opis: " ");
            zaplata = Zapis(k, Ma, 200, opis: opisZaplaty);
            var plik = Przelewy(tytul, "FV/9/2026;");
            try { host.Run(typeof(ZapisKsiegowy), akcja, new object[0], p => ((WybierzPlikParms)p).Plik = plik, Cx()); }
            finally { File.Delete(plik); }
            return Ksiega.RozliczeniaKS.SingleOrDefault();
        }

        [Fact]
        public void ImportPrzelewowXLS_SettlesTheInvoiceWithItsTransfer()
        {
            // The title carries a "TYT.: " prefix before the description's words and is still
            // expected to match.
            var r = Importuj("Import Przelewów XLS", "215", "TYT.: Przedpłata za pobyt", "Przedpłata za pobyt", out var faktura, out var zaplata);

            Assert.Equal(Tuple.Create(faktura, zaplata), Tuple.Create(r.Zapis1, r.Zapis2));
        }

        [Fact]
        public void ImportProfitRoomXLS_SettlesOnTheProfitRoomAccount()
        {
            // The title and the description share reservation 1234567, here on the ProfitRoom
            // account.
            var r = Importuj("Import ProfitRoom XLS", "210-Profitroom", "Rezerwacja 1234567", "Rezerwacja 1234567", out var faktura, out var zaplata);

            Assert.Equal(Tuple.Create(faktura, zaplata), Tuple.Create(r.Zapis1, r.Zapis2));
        }

        /// <summary>Bank transfers find their entry by a prefix of the normalized title (either way), else by the reservation number.</summary>
        [Theory]
        [InlineData("zaliczka za pobyt", "ZALICZKA ZA POBYT 12.03", true)]
        [InlineData("ZAPŁATA ZA POBYT KOWALSKI", "Zapłata za pobyt", true)]
        [InlineData("Przelew 1234567 Nowak", "Rezerwacja 1234567", true)]
        [InlineData("Przelew 7654321 Nowak", "Rezerwacja 1234567", false)]
        [InlineData("Zapłata za pobyt", "Zaliczka za pobyt", false)]
        public void Normalizuj_TitleMatchesTheEntryFuzzily(string tytul, string opis, bool rozliczony)
        {
            // The cases, in order: the letter case differs and the title is longer; the
            // description is longer; only the number is shared; the number differs; the first word
            // differs. r?.Zapis2 is null when nothing was settled, which counts as not settled.
            var r = Importuj("Import Przelewów XLS", "215", tytul, opis, out _, out var zaplata);

            Assert.Equal(rozliczony, r?.Zapis2 == zaplata);
        }

        [Fact]
        public void ImportPrzelewowXLS_PassesOverAnEntryWithNoDescription()
        {
            // The blank-described entry comes before the payment, and the payment is still the one
            // settled.
            var r = Importuj("Import Przelewów XLS", "215", "Zaliczka za pobyt 12.03", "Zaliczka za pobyt", out _, out var zaplata, bezOpisu: true);

            Assert.Same(zaplata, r.Zapis2);
        }

        /// <summary>A payment's open amount on a day counts the settlements dated up to that day, in PLN.</summary>
        [Theory]
        [InlineData(-1, 1000)]
        [InlineData(0, 700)]
        [InlineData(5, 500)]
        public void DoRozliczenia_CountsTheSettlementsUpToTheDay(int dni, decimal pozostaje)
        {
            // A receivable of 1000 has two settlements: 300 on Dzien, and 50 EUR five days later
            // that cost 200 in PLN (KwotaZaplaty). Day -1 counts neither, giving 1000; day 0
            // counts 300, giving 700; day 5 counts both in PLN, giving 1000 - 300 - 200 = 500.
            // Both classes are expected to agree.
            var p = Add(Kasa.Platnosci, new Naleznosc(null) { KwotaKsiegi = 1000 });
            Add(Kasa.RozliczeniaSP, new RozliczenieSP(p, Add(Kasa.Zaplaty, new Zaplata())) { Data = Dzien, KwotaDokumentu = 300 });
            Add(Kasa.RozliczeniaSP, new RozliczenieSP(p, Add(Kasa.Zaplaty, new Zaplata())) { Data = Dzien + 5, KwotaDokumentu = new Currency(50, "EUR"), KwotaZaplaty = 200 });

            Assert.Equal(pozostaje, RozrachunkiAnaliza.DoRozliczenia(Dzien + dni, p));
            Assert.Equal(pozostaje, RozraRozliczeniaPR.DoRozliczenia(Dzien + dni, p));
        }

        /// <summary>A receivable against a Ma entry subtracts the entry's remainder; a liability against a Wn entry, or a refund, adds it; otherwise the difference stays.</summary>
        [Theory]
        [InlineData(TypRozrachunku.Należność, StronaKsiegowania.Ma, false, 70)]
        [InlineData(TypRozrachunku.Należność, StronaKsiegowania.Wn, false, -1)]
        [InlineData(TypRozrachunku.Zobowiązanie, StronaKsiegowania.Wn, false, 130)]
        [InlineData(TypRozrachunku.Zobowiązanie, StronaKsiegowania.Ma, true, 130)]
        public void UstalZgodnosc_DependsOnTheEntrysSide(TypRozrachunku typ, StronaKsiegowania strona, bool zwrot, decimal roznica)
        {
            // The amount left to settle is 100 and the entry's remainder 30, with Roznica preset
            // to -1 so an untouched value shows. A receivable on Ma gives 100 - 30 = 70, and a
            // receivable on Wn stays -1. A liability on Wn, or a refund on Ma, gives 100 + 30 =
            // 130.
            var ra = new RozrachunkiAnaliza { Platnosc = new Platnosc(null) { Typ = typ, Zwrot = zwrot }, Zapis = new ZapisKsiegowy { Strona = strona }, RozDoRozliczenia = 100, ZapisPozostaje = 30, Roznica = -1 };

            ra.UstalZgodnosc();

            Assert.Equal(roznica, ra.Roznica);
        }

        /// <summary>An automatic settlement: a PKE register entry's payment settles the payment (60 of it) on that day.</summary>
        Platnosc Kompensata(Platnosc platnosc, string numer, StanEwidencji stan, Date data)
        {
            // The register entry is built as a sales entry in the given state, and its definition
            // is then renamed to PKE.
            var pke = Dok(0, numer, new SprzedazEwidencja { Stan = stan });
            pke.Definicja.Symbol = "PKE";
            pke.LastChangeInfo.Time = new DateTime(2026, 2, 1);
            // The PKE entry's own receivable becomes the counterpart in the 60 settlement of the
            // given payment, dated data.
            var zaplata = Add(Kasa.Platnosci, new Naleznosc((SprzedazEwidencja)pke));
            Add(Kasa.RozliczeniaSP, new RozliczenieSP(platnosc, zaplata) { KwotaDokumentu = 60, Data = data });
            return zaplata;
        }

        [Fact]
        public void PrzywrocRozrachunki_RemovesTheAutomaticSettlementsOnly()
        {
            var knt = Add(CRMModule.GetInstance(host.Session).Kontrahenci, new Kontrahent { Kod = "K1" });
            var platnosc = Add(Kasa.Platnosci, new Naleznosc(null) { Podmiot = knt, Kwota = 100 });
            // The receivable is posted on 201-1, which the action's account symbol "201" is
            // expected to cover.
            Zapis(Konto("201-1"), Ma, 100, element: platnosc);
            var raport = new RaportESP { Definicja = new DefinicjaDokumentu { Symbol = "KP" } };
            // A cash settlement of 40 made through a KP report, which is expected to survive.
            var gotowka = Add(Kasa.RozliczeniaSP, new RozliczenieSP(platnosc, Add(Kasa.Zaplaty, new Zaplata(raport))) { KwotaDokumentu = 40 });
            // An automatic settlement of 60 from an approved PKE entry, which is expected to be
            // removed, with its entry returned to Bufor.
            var pke = Kompensata(platnosc, "PROZ/1", StanEwidencji.Zatwierdzony, Dzien).Ewidencja;

            host.Run(typeof(ZapisKsiegowy), "PrzywrocRozrachunki", new object[0], p =>
            {
                var w = (FunkcjaWycofajRozrachunki.WycofajRozrachunkiParms)p;
                w.NaDzien = new Date(2026, 12, 31);
                w.SymbolKonta = "201";
            });

            Assert.Same(gotowka, Kasa.RozliczeniaSP.Single());
            Assert.Equal(StanEwidencji.Bufor, pke.Stan);
        }

        [Fact]
        public void RozrachunkiAnaliza_ComparesTheCustomersEntriesWithItsPayments_LinksAndRepairsRows()
        {
            var knt = Add(CRMModule.GetInstance(host.Session).Kontrahenci, new Kontrahent { Kod = "K1" });
            var konto = Konto("201-K1");
            // Ties account 201-K1 to customer K1, so the analysis can match the account's entries
            // to the customer's payments.
            Add(Ksiega.PowiazaniaSlownikowe, new PowiazanieSlownikowe(konto, knt));
            // Three cases: zgodna has both a payment and an entry of 100, bezZapisu is a payment
            // of 40 with no entry, and bezPlatnosci is an entry of 40 with no payment.
            var zgodna = Add(Kasa.Platnosci, new Naleznosc(null) { Podmiot = knt, KwotaKsiegi = 100, DataDokumentu = Dzien });
            var bezZapisu = Add(Kasa.Platnosci, new Naleznosc(null) { Podmiot = knt, KwotaKsiegi = 40, DataDokumentu = Dzien });
            foreach (var p in new[] { zgodna, bezZapisu }) Add(Kasa.RozrachunkiIdx, new RozrachunekIdx { Dokument = p });
            Zapis(konto, Ma, 100, element: zgodna);
            // This settlement is dated after the analysis day and sits on a posted PKE entry.
            var rozPke = Kompensata(zgodna, "ROZ/1", StanEwidencji.Zaksięgowany, new Date(2027, 1, 5));
            var bezPlatnosci = Zapis(konto, Wn, 40);
            var ext = (RozrachunkiAnalizaExtender)host.Extender("RozrachunkiAnalizaExtender", host.NewContext());
            ext.Konto = "201";
            ext.NaDzien = new Date(2026, 12, 31);

            // The rows are expected to show 0 for zgodna, then -40 and 40 for the two unmatched
            // ones. TylkoNiezgodne then leaves only those two, with the entry-only row first.
            ext.AnalizujRorzrachunki();
            var wszystkie = ext.ListaRozrachunkow.ToArray();
            ext.TylkoNiezgodne = true;
            var niezgodne = ext.SelectedRozAnaliza = ext.ListaRozrachunkow.ToArray();
            // Linking the two mismatched rows writes the payment's ID into the entry's RozPolacz,
            // after which no mismatch is left to list.
            ext.PolaczRozrachunki();
            ext.SelectedRozAnaliza = wszystkie.Take(1).ToArray();
            // Repairing the zgodna row is expected to remove its PKE settlement and delete the PKE
            // receivable, while the posted PKE entry keeps its state.
            ext.NaprawRozrachunki();

            Assert.Equal(new[] { 0m, -40m, 40m }, wszystkie.Select(r => r.Roznica));
            Assert.Equal(RozrachunkiAnaliza.KierunekAnalizy.obustronny, wszystkie[0].Kierunek);
            Assert.Equal(new object[] { bezPlatnosci, bezZapisu }, new object[] { niezgodne[0].Zapis, niezgodne[1].Platnosc });
            Assert.Empty(ext.ListaRozrachunkow);
            Assert.Equal(bezZapisu.ID, (int)bezPlatnosci.Features["RozPolacz"]);
            Assert.Equal(Tuple.Create(0, false, StanEwidencji.Zaksięgowany), Tuple.Create(Kasa.RozliczeniaSP.Count, rozPke.IsLive, rozPke.Ewidencja.Stan));
        }

        [Fact]
        public void RozrachunkiAnaliza_FollowsADraftToItsPayment_LinksAPaymentItemRow_PassesOverAnUnlinkedAccount()
        {
            var knt = Add(CRMModule.GetInstance(host.Session).Kontrahenci, new Kontrahent { Kod = "K1" });
            var konto = Konto("201-K1");
            Add(Ksiega.PowiazaniaSlownikowe, new PowiazanieSlownikowe(konto, knt));
            // An entry on an account tied to no customer, which the analysis is expected to pass
            // over.
            Zapis(Konto("201-X"), Wn, 10);
            var platnosc = Add(Kasa.Platnosci, new Naleznosc(null) { Podmiot = knt, KwotaKsiegi = 100, DataDokumentu = Dzien });
            var zaplata = Add(Kasa.Zaplaty, new Zaplata { Podmiot = knt, DataDokumentu = Dzien });
            foreach (var d in new RozrachunekBase[] { platnosc, zaplata }) Add(Kasa.RozrachunkiIdx, new RozrachunekIdx { Dokument = d });
            var szkic = Zapis(konto, Ma, 100, element: platnosc);
            // The entry on the payment is only a draft (Brudnopis), yet the analysis is expected
            // to follow it to the payment.
            szkic.TypDziennika = TypDziennika.Brudnopis;
            var ext = (RozrachunkiAnalizaExtender)host.Extender("RozrachunkiAnalizaExtender", host.NewContext());
            ext.Konto = "201";
            ext.NaDzien = new Date(2026, 12, 31);

            ext.AnalizujRorzrachunki();
            // The rows are the receivable and the cash payment. After linking, the first row's
            // RozPolacz is expected to hold the draft's ID and the second to stay 0.
            var wiersze = ext.SelectedRozAnaliza = ext.ListaRozrachunkow.ToArray();
            ext.PolaczRozrachunki();
            // With no selection, both repair calls are only expected to complete.
            ext.SelectedRozAnaliza = null;
            ext.NaprawRozrachunki();
            ((RozliczeniaPRExtender)host.Extender("RozliczeniaPRExtender", host.NewContext())).NaprawRozrachunki();

            Assert.Equal(new object[] { platnosc, zaplata }, wiersze.Select(r => (object)r.Platnosc ?? r.Zaplata));
            Assert.Equal(new[] { szkic.ID, 0 }, wiersze.Select(r => r.RozPolacz));
        }

        [Fact]
        public void UstawJakoZaliczka_StopsSettlingThePayment_AndDescribesIt215()
        {
            var wplata = Add(Kasa.Zaplaty, new Wplata { Kwota = 300 });

            host.Run(typeof(Wplata), "Ustaw jako zaliczka", wplata);

            Assert.False(wplata.Rozliczana);
            Assert.Equal(Tuple.Create("2", "215"), wplata.OpisAnalityczny.Select(e => Tuple.Create(e.Wymiar, e.Symbol)).Single());
        }

        [Fact]
        public void ZaplataDodajOpis_AddsTheDimensionWithTheWholeAmount()
        {
            var zaplata = Add(Kasa.Zaplaty, new Zaplata { Kwota = 250 });

            // The dimension and account come from the parameters, and the line is expected to take
            // the whole 250.
            host.Run(typeof(Zaplata), "Dodaj Opis analityczny zapłaty", zaplata, p => { ((ZplataOpisParms)p).Wymiar = "3"; ((ZplataOpisParms)p).Konto = new Konto { Symbol = "402" }; });

            var e = zaplata.OpisAnalityczny.Single();
            Assert.Equal(Tuple.Create("3", "402", 250m), Tuple.Create(e.Wymiar, e.Symbol, e.Kwota.Value));
        }

        [Fact]
        public void UsunPlatnosc_MovesTheEntryToTheBuffer_AndDeletesItsPayments()
        {
            var dok = Add(Core.DokEwidencja, new ZakupEwidencja { Stan = StanEwidencji.Zatwierdzony });
            // Two liabilities on an approved purchase entry; both are expected to be deleted and
            // the entry sent back to Bufor.
            Add(Kasa.Platnosci, new Zobowiazanie(dok));
            Add(Kasa.Platnosci, new Zobowiazanie(dok));

            host.Run(typeof(DokEwidencji), "Narzędzia/Usuń płatność z dokumentu", dok);

            Assert.Empty(dok.Platnosci);
            Assert.Equal(StanEwidencji.Bufor, dok.Stan);
        }

        [Fact]
        public void UstawFVP_ChangesAWBInvoiceToFVP_KeepingItsNumber()
        {
            var handel = HandelModule.GetInstance(host.Session);
            var fv = Add(handel.DefDokHandlowych, new DefDokHandlowego { Symbol = "FV" });
            var fvp = Add(handel.DefDokHandlowych, new DefDokHandlowego { Symbol = "FVP" });
            var dok = Add(handel.DokHandlowe, new DokumentHandlowy { Definicja = fv, Seria = "WB", Stan = StanDokumentuHandlowego.Zatwierdzony });
            // Number 17 on series WB; after the change the definition is expected to be FVP, the
            // number to stay 17 and the state to be Bufor.
            dok.Numer.Numer = 17;

            host.Run(typeof(DokumentHandlowy), "Narzędzia/Ustaw Faktura do paragonu", dok);

            Assert.Equal(Tuple.Create(fvp, 17, StanDokumentuHandlowego.Bufor), Tuple.Create(dok.Definicja, dok.Numer.Numer, dok.Stan));
        }

        [Fact]
        public void PrzygotujPrzelew_ReturnsTheTransfersOfThePurchaseEntry_AndIsNotOfferedOnASale()
        {
            var dok = Add(Core.DokEwidencja, new ZakupEwidencja());
            // A new purchase entry comes with one payment, which the action is expected to return.
            var platnosc = dok.Platnosci.GetFirst();

            var wynik = (object[])host.Run(typeof(ZakupEwidencja), "Przygotuj Przelew", dok);

            Assert.Same(platnosc, wynik.Single());
            Assert.False(host.IsOffered(typeof(SprzedazEwidencja), "Przygotuj Przelew", Add(Core.DokEwidencja, new SprzedazEwidencja())));
        }

        [Fact]
        public void ScalajKontrahentow_MergesIntoTheLastOne_TakingTheFirstImportIds()
        {
            // Declared here only, since only this test writes the import ids.
            host.Login.DeclareFeature(typeof(Kontrahent), RezultatImportuBetasi.F_BSID, typeof(int));
            host.Login.DeclareFeature(typeof(Kontrahent), RezultatImportuGP.F_KNTGPID, typeof(string));
            var crm = CRMModule.GetInstance(host.Session);
            // The first three tax numbers are the same once the dash and the trailing space are
            // ignored; the fourth differs.
            var k = new[] { "PL-111", "PL111 ", "PL111", "PL222" }.Select(v => Add(crm.Kontrahenci, new Kontrahent { EuVAT = v })).ToArray();
            k[0].Features[RezultatImportuBetasi.F_BSID] = 5;
            k[1].Features[RezultatImportuBetasi.F_BSID] = 7;
            k[1].Features[RezultatImportuGP.F_KNTGPID] = "g7";

            host.Run(typeof(Kontrahent), "Narzędzia/Scalaj Kontrahentów", k[0]);

            // k[0] and k[1] are expected to point to k[2], the last of the group, which like k[3]
            // keeps no replacement. k[2] takes BSID 5 from k[0], the first to have one, and "g7"
            // from k[1], the first with a GP id.
            Assert.Equal(new[] { k[2], k[2], null, null }, k.Select(x => x.Zamiennik));
            Assert.Equal(Tuple.Create<object, object>(5, "g7"), Tuple.Create(k[2].Features[RezultatImportuBetasi.F_BSID], k[2].Features[RezultatImportuGP.F_KNTGPID]));
        }

        [Fact]
        public void WynikZestawienia_ShowsTheFirstPositionsSecondCell()
        {
            var wynik = new ZestawienieKS.Wynik();
            foreach (var w in new[] { 12.5m, 40m })
            {
                var p = new ZestawienieKS.Pozycja();
                // Each position has the cells 1 and w, so kwota12 is expected to be 12.5, the
                // first position's second cell.
                p.Komorki.Add(new ZestawienieKS.Komorka { Wartosc = 1 });
                p.Komorki.Add(new ZestawienieKS.Komorka { Wartosc = w });
                wynik.Pozycje.Add(p);
            }

            var ext = (WynikZestawieniaWorker)host.Extender("WynikZestawieniaWorker", host.NewContext(), wynik);

            Assert.Equal(12.5m, ext.kwota12);
            Assert.Equal(wynik.Pozycje, ext.PozycjeZestawienia);
        }

        [Fact]
        public void Ustawienia_ReadBackWhatWasWritten_AndAreHiddenFromOtherOperators()
        {
            var gp = (CfgGPTordeNorender)host.Extender("CfgGPTordeNorender", host.NewContext());
            var sql = (CfgTordeNorender)host.Extender("CfgTordeNorender", host.NewContext());
            gp.PosSerwer = "pos.local";
            gp.PosOrgId = 7;
            sql.NagQuery = "SELECT 1";
            // A second host logged in as operator "Kasjer", for whom both settings views are
            // expected to be hidden.
            var kasjer = new AddInHost("DEMO", "Kasjer");

            // New extender instances, so the assertions see what was written rather than the
            // writers' own fields.
            var gp2 = (CfgGPTordeNorender)host.Extender("CfgGPTordeNorender", host.NewContext());
            var sql2 = (CfgTordeNorender)host.Extender("CfgTordeNorender", host.NewContext());

            // SerwerSQL was never written and reads back as an empty string.
            Assert.Equal(Tuple.Create("pos.local", 7, "SELECT 1", ""), Tuple.Create(gp2.PosSerwer, gp2.PosOrgId, sql2.NagQuery, sql2.SerwerSQL));
            Assert.True(gp2.IsVisible && sql2.IsVisible);
            Assert.False(((CfgGPTordeNorender)kasjer.Extender("CfgGPTordeNorender", kasjer.NewContext())).IsVisible);
            Assert.False(((CfgTordeNorender)kasjer.Extender("CfgTordeNorender", kasjer.NewContext())).IsVisible);
        }
    }
}
