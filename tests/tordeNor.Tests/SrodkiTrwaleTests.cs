/*
 * These xUnit tests drive the add-in's actions through AddInHost. Each test starts a fresh host
 * and adds rows to module tables through the small helpers below. It then runs an action by row
 * type and caption, optionally filling its parameters, and checks the rows the action produced.
 * One-shot actions are also checked to be no longer offered afterwards. The last theory calls the
 * two inventory-number functions directly with a fixed set of existing numbers.
 */
using System.IO;
using System.Linq;
using Host;
using Soneta.Business;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Handel;
using Soneta.Ksiega;
using Soneta.Magazyny;
using Soneta.SrodkiTrwale;
using Soneta.Towary;
using Soneta.Types;
using Soneta.Zadania;
using Xunit;

namespace tordeNor.Tests
{
    public class SrodkiTrwaleTests
    {
        /// <summary>
        /// Returns the added row so that helpers and tests can add and keep it in one expression.
        /// </summary>
        static T Add<T>(Table table, T row) where T : Row { table.AddRow(row); return row; }
        static SrodkiTrwaleModule ST(AddInHost host) => SrodkiTrwaleModule.GetInstance(host.Session);
        static ZadaniaModule Zad(AddInHost host) => ZadaniaModule.GetInstance(host.Session);
        /// <summary>
        /// Every asset is named "Komputer"; the Towar test expects that name on the created item.
        /// </summary>
        static T Srodek<T>(AddInHost host, string numer) where T : SrodekTrwalyBase, new() => Add(ST(host).SrodkiTrwale, new T { Nazwa = "Komputer", NumerInwentarzowy = numer });
        /// <summary>
        /// Every place is named "Biuro"; the warehouse test expects that name to carry over.
        /// </summary>
        static MiejsceUzytkowania Miejsce(AddInHost host, string kod) => Add(ST(host).MiejscaUzytkowania, new MiejsceUzytkowania { Kod = kod, Nazwa = "Biuro" });
        static Urzadzenie Urzadzenie(AddInHost host) => Add(Zad(host).Urzadzenia, new Urzadzenie(RodzajUrządzenia.Inwentarzowe));

        [Fact]
        public void TworzOT_AddsTheAssetsOT_AndHidesItself()
        {
            var host = new AddInHost();
            var srodek = new SrodekTrwaly { Nazwa = "Komputer", NumerInwentarzowy = "ST/1" };
            SrodkiTrwaleModule.GetInstance(host.Session).SrodkiTrwale.AddRow(srodek);

            // The action runs on the asset's latest history record, and its result must be the
            // very OT document now attached to the asset.
            var ot = host.Run(typeof(SrodekTrwalyHistoria), "Twórz OT", srodek.Last);

            Assert.Same(srodek.OT, ot);
            // Once the asset has an OT, the same record no longer offers the action.
            Assert.False(host.IsOffered(typeof(SrodekTrwalyHistoria), "Twórz OT", srodek.Last));
        }

        [Fact]
        public void TworzOTWyp_AddsTheEquipmentsOT_AndHidesItself()
        {
            var host = new AddInHost();
            var wyp = Srodek<SrodekWyposazenie>(host, "W/1");

            var ot = host.Run(typeof(SrodekWyposazenieHistoria), "Twórz OT", wyp.Last);

            Assert.Same(wyp.OT, ot);
            Assert.False(host.IsOffered(typeof(SrodekWyposazenieHistoria), "Twórz OT", wyp.Last));
        }

        [Fact]
        public void UstalNumer_SetsTheNextNumberOfTheKind_AndHidesItself()
        {
            var host = new AddInHost();
            Srodek<SrodekTrwaly>(host, "ST/0004/2024");
            // The "?" asset is acquired on 2024-03-01. The only existing 2024 asset is
            // ST/0004/2024, so the action takes the next counter, 5, padded to four digits.
            var srodek = Srodek<SrodekTrwaly>(host, "?");
            srodek.PozyskanieData = new Date(2024, 3, 1);

            host.Run(typeof(SrodekTrwalyBaseHistoria), "Ustal numer inwentarzowy", srodek.Last);

            Assert.Equal("ST/0005/2024", srodek.NumerInwentarzowy);
            Assert.False(host.IsOffered(typeof(SrodekTrwalyBaseHistoria), "Ustal numer inwentarzowy", srodek.Last));
        }

        [Fact]
        public void Predekretuj_PostsTheRegisterEntry_WithItsYearsPeriodInTheContext()
        {
            var host = new AddInHost();
            var okres = Add(KsiegaModule.GetInstance(host.Session).OkresyObrach, new OkresObrachunkowy { Symbol = "2024" });
            // The register entry is dated 2024-06-01, so the period expected in the context
            // afterwards is the one with symbol "2024".
            var ew = Add(CoreModule.GetInstance(host.Session).DokEwidencja, new DokEwidencji { DataEwidencji = new Date(2024, 6, 1), Stan = StanEwidencji.Wprowadzony });
            var dok = Add(ST(host).DokumentyST, new Inwentaryzacja { Ewidencja = ew, Zatwierdzony = true });
            var cx = host.NewContext();

            // The context is passed in so that the test can read what the action put into it.
            var dekret = (DekretBase)host.Run(typeof(DokumentST), "Predekretuj", new object[] { dok }, cx: cx);

            Assert.Same(ew, dekret.Ewidencja);
            Assert.Same(okres, cx[typeof(OkresObrachunkowy)]);
            // An approved document that has been posted no longer offers posting.
            Assert.False(host.IsOffered(typeof(DokumentST), "Predekretuj", dok));
        }

        [Fact]
        public void Zaczytaj_AddsALinePerKnownAsset_SkippingUnknownNumbersAndEmptyLines()
        {
            var host = new AddInHost();
            SrodekTrwalyBase a = Srodek<SrodekTrwaly>(host, "ST/1"), b = Srodek<SrodekTrwaly>(host, "ŚT/2");
            var inw = Add(ST(host).DokumentyST, new Inwentaryzacja());
            var plik = Path.GetTempFileName();
            // The fields are line number, inventory number and quantity. "ST/9" matches no asset
            // and the empty line has no fields, so both add nothing. "1.5" shows that the quantity
            // is read with a dot as the decimal separator.
            File.WriteAllLines(plik, new[] { "1,ST/1,2", "2,ST/9,4", "", "3,T/2,1.5" }); // the collector drops the Ś of ŚT/2

            host.Run(typeof(Inwentaryzacja), "Zaczytaj z kolektora", inw, p => ((InwentaryzatorParms)p).Sciezka = plik);

            // The file is deleted before asserting, so a failed assertion does not leave it in the
            // temp folder.
            File.Delete(plik);
            // The lines keep the file's order: a with quantity 2, then b with 1.5.
            Assert.Equal(new[] { (a, 2.0), (b, 1.5) }, inw.Pozycje.Cast<PozycjaInwentaryzacji>().Select(p => (p.SrodekTrwaly, p.Ilosc)));
        }

        [Fact]
        public void TworzST_AddsAnAssetPerAssetLine_OfTheKindItsSymbolNames()
        {
            var host = new AddInHost();
            var ze = Add(CoreModule.GetInstance(host.Session).DokEwidencja, new ZakupEwidencja { DataDokumentu = new Date(2024, 5, 10) });
            // Dimension ŚT with symbol WYP should give equipment, and ST should give a fixed
            // asset. K names no asset kind, so it should give nothing.
            foreach (var (wymiar, symbol, opis) in new[] { ("ŚT", "WYP", "Krzesło"), ("ST", "", "Serwer"), ("K", "", "Papier") })
                KsiegaModule.GetInstance(host.Session).OpisAnalityczny.AddRow(new ElementOpisuEwidencji(ze) { Wymiar = wymiar, Symbol = symbol, Opis = opis });

            var lista = (ListaST)host.Run(typeof(ZakupEwidencja), "Twórz ŚT", ze);

            // Worked numbers for a document dated 2024-05-10 with no earlier assets: equipment
            // gets W + 001 + month and two-digit year (0524), and the fixed asset gets 0001/S/24.
            // Each name is "DODANY-" plus the line's description.
            Assert.Equal(new[] { "SrodekWyposazenie DODANY-Krzesło W001/0524", "SrodekTrwaly DODANY-Serwer 0001/S/24" },
                lista.Srodki.Select(s => s.GetType().Name + " " + s.Nazwa + " " + s.NumerInwentarzowy));
            Assert.All(lista.Srodki, s => Assert.Same(ze, s.PozyskanieDokument));
            // PokazSt returns null when no asset is selected on the list.
            Assert.Null(lista.PokazSt()); // nothing selected on the list
        }

        [Fact]
        public void UtworzTowar_CreatesTheAssetsItem_AndLinksIt()
        {
            var host = new AddInHost();
            host.Login.DeclareFeature(typeof(SrodekTrwalyBase), "Serwisowany", typeof(bool));
            var srodek = Srodek<SrodekTrwaly>(host, "ST/1");
            srodek.Last.JednostkaMiary = "szt";

            var twr = (Towar)host.Run(typeof(SrodekTrwalyBase), "Utwórz Towar", srodek);

            Assert.Same(twr, srodek.Features["Towar"]);
            // The item's code is the inventory number, its name is the asset name, and its unit
            // comes from the latest history record. The feature STTyp records the asset kind.
            Assert.Equal(("ST/1", "Komputer", "szt", "ST"), (twr.Kod, twr.Nazwa, twr.Jednostka, (string)twr.Features["STTyp"]));
        }

        [Fact]
        public void UtworzUrzadzenia_AddsADevicePerUnitOfAServicedAsset()
        {
            var host = new AddInHost();
            var srodek = Srodek<SrodekTrwaly>(host, "ST/1");
            srodek.NumerFabryczny = "A7";
            srodek.Features["Serwisowany"] = true;
            srodek.Last.Ilosc = 2;
            srodek.Last.MiejsceUzytkowania = Miejsce(host, "B1");

            // Two units give two devices, identified by the factory number plus "_" and a counter
            // starting at 1.
            host.Run(typeof(SrodekTrwalyBase), "Utwórz Urządzenia", srodek);

            Assert.Equal(new[] { "A7_1", "A7_2" }, Zad(host).Urzadzenia.WgInwentarz[srodek].Select(u => u.Identyfikator));
            var bezMiejsca = Srodek<SrodekTrwaly>(host, "ST/2");
            bezMiejsca.Features["Serwisowany"] = true;
            host.Run(typeof(SrodekTrwalyBase), "Utwórz Urządzenia", bezMiejsca);
            // With no place of use, no factory number and the default quantity, a single device is
            // created, identified by the inventory number.
            Assert.Equal("ST/2", Assert.Single(Zad(host).Urzadzenia.WgInwentarz[bezMiejsca]).Identyfikator);
        }

        [Fact]
        public void PrzyjmijNaMagazyn_BooksTheSelectedAssetsWithAnItem_OnABODocument()
        {
            var host = new AddInHost();
            var handel = HandelModule.GetInstance(host.Session);
            var bo = Add(handel.DefDokHandlowych, new DefDokHandlowego { Symbol = "BO" });
            var twr = Add(TowaryModule.GetInstance(host.Session).Towary, new Towar { Kod = "T1" });
            var miejsce = Miejsce(host, "B1");
            var mag = Add(MagazynyModule.GetInstance(host.Session).Magazyny, new Magazyn());
            mag.Features["MiejsceUzytkowania"] = miejsce;
            var a = Srodek<SrodekTrwaly>(host, "ST/1");
            a.Last.MiejsceUzytkowania = miejsce;
            a.Last.Ilosc = 3;
            a.Features["Towar"] = twr;

            // Two assets are selected, but only a has an item, so the document gets a single
            // position. The warehouse is found through its MiejsceUzytkowania feature matching a's
            // place, and the document uses the "BO" definition.
            var dok = (DokumentHandlowy)host.Run(typeof(SrodekTrwalyBase), "Przyjmij na Magazyn", new object[] { a, Srodek<SrodekTrwaly>(host, "ST/2") });

            Assert.Equal((bo, mag), (dok.Definicja, dok.Magazyn));
            var poz = Assert.Single(handel.PozycjeDokHan.Where(p => p.Dokument == dok));
            Assert.Equal((twr, 3.0), (poz.Towar, poz.Ilosc.Value));
        }

        [Fact]
        public void DodajLokalizacje_AddsALocationOfTheWarehouse()
        {
            var host = new AddInHost();
            var knt = Add(CRMModule.GetInstance(host.Session).Kontrahenci, new Kontrahent { Kod = "DRAVONIX SP. Z O.O." });
            var mag = Add(MagazynyModule.GetInstance(host.Session).Magazyny, new Magazyn { Symbol = "MAG", Nazwa = "Biuro" });

            var lok = (Lokalizacja)host.Run(typeof(Magazyn), "Dodaj Lokalizacje", mag);

            // The code is the warehouse symbol plus ".1", and the name is the warehouse name plus
            // "lokalizacja1". The contractor is the only one in the session.
            Assert.Equal(("MAG.1", "Biurolokalizacja1", knt), (lok.Kod, lok.Nazwa, lok.Kontrahent));
            Assert.Same(mag, lok.Features["Magazyn"]);
        }

        [Fact]
        public void DodajMagazyn_AddsTheWarehouseOfThePlace_ItsSymbolCutTo12()
        {
            var host = new AddInHost();
            var miejsce = Miejsce(host, "BUDYNEK-A-PIETRO-2");

            var mag = (Magazyn)host.Run(typeof(MiejsceUzytkowania), "Dodaj Magazyn", miejsce);

            // The 18-character place code "BUDYNEK-A-PIETRO-2" is cut to its first 12 characters
            // for the warehouse symbol.
            Assert.Equal(("BUDYNEK-A-PI", "Biuro"), (mag.Symbol, mag.Nazwa));
            Assert.Same(miejsce, mag.Features["MiejsceUzytkowania"]);
        }

        [Fact]
        public void PlanujPrzeglady_PlansTheMonthsDevicesThatHaveNoInspectionThen()
        {
            var host = new AddInHost();
            host.Login.DeclareFeature(typeof(Urzadzenie), "Miesiąc", typeof(string));
            Urzadzenie maj = Urzadzenie(host), zaplanowane = Urzadzenie(host), czerwiec = Urzadzenie(host);
            // This fourth device has no Miesiąc value and must not be planned.
            Urzadzenie(host);
            ((Row)maj).Features["Miesiąc"] = ((Row)zaplanowane).Features["Miesiąc"] = "5.15";
            ((Row)czerwiec).Features["Miesiąc"] = "6.15";
            // zaplanowane shares maj's Miesiąc value but already has an inspection on 2024-05-20,
            // so planning May must leave it with just that one.
            Add(Zad(host).PlanPrzeglady, new PlanowanyPrzeglad { Urzadzenie = zaplanowane, Termin = new Date(2024, 5, 20) });

            // The parameters pick May 2024, so only devices whose value matches May ("5.15")
            // qualify. The new inspection is dated on the first of the month.
            host.Run(typeof(Urzadzenie), "Planuj Przeglądy", maj, p => ((MajPlanujPrzeglady.PlanujPrzegladyParms)p).Miesiac = new YearMonth(2024, 5));

            Assert.Equal(new Date(2024, 5, 1), Assert.Single(maj.PlanowanePrzeglady).Termin);
            Assert.Single(zaplanowane.PlanowanePrzeglady);
            Assert.Empty(czerwiec.PlanowanePrzeglady);
        }

        [Fact]
        public void RealizujPrzeglady_LinksTheSelectedInspectionsAndDevicesToOneSERWTask()
        {
            var host = new AddInHost();
            var serw = Add(Zad(host).DefZadan, new DefinicjaZadania { Symbol = "SERW" });
            Urzadzenie u1 = Urzadzenie(host), u2 = Urzadzenie(host);
            var p1 = Add(Zad(host).PlanPrzeglady, new PlanowanyPrzeglad { Urzadzenie = u1 });
            var p2 = Add(Zad(host).PlanPrzeglady, new PlanowanyPrzeglad { Urzadzenie = u2 });

            // Both inspections are selected together and must end up on one task of the SERW
            // definition.
            var zad = (Zadanie)host.Run(typeof(PlanowanyPrzeglad), "Realizuj Przeglądy", new object[] { p1, p2 });

            Assert.Same(serw, zad.Definicja);
            Assert.Equal((zad, zad), (p1.Zadanie, p2.Zadanie));
            // Each inspection's device is recorded as used on that task, in selection order.
            Assert.Equal(new[] { u1, u2 }, Zad(host).UrzadzeniaUzyte.Where(u => u.Zadanie == zad).Select(u => u.Urzadzenie));
        }

        [Fact]
        public void TowarPage_ListsTheItemsAssetsAndDevices()
        {
            var host = new AddInHost();
            var twr = Add(TowaryModule.GetInstance(host.Session).Towary, new Towar { Kod = "T1" });
            var srodek = Srodek<SrodekTrwaly>(host, "ST/1");
            srodek.Features["Towar"] = twr;
            Srodek<SrodekTrwaly>(host, "ST/2");
            var urz = Urzadzenie(host);
            urz.Towar = twr;
            Urzadzenie(host);

            // The page is built for twr in a new context. Only the asset whose Towar feature is
            // twr and the device whose Towar is twr may be listed; ST/2 and the second device link
            // to no item.
            var page = (MajTwrExtender)host.Extender("MajTwrExtender", host.NewContext(), twr);

            Assert.Equal(new Row[] { srodek }, page.SrodkiTrwale);
            Assert.Equal(new Row[] { urz }, page.Urzadzenia);
        }

        [Theory]
        [InlineData("Oznacz NadzórIT", "NadzorIT", false)]
        [InlineData("Oznacz NadzórIT", "NadzorIT", true)]
        [InlineData("Oznacz Wydruk Etykiety", "Etykieta", false)]
        [InlineData("Oznacz Wydruk Etykiety", "Etykieta", true)]
        public void Oznacz_WritesTheTickedFlagIntoTheFeature(string caption, string cecha, bool wyposazenie)
        {
            var host = new AddInHost();
            var srodek = wyposazenie ? (SrodekTrwalyBase)Srodek<Wyposazenie>(host, "W/1") : Srodek<SrodekTrwaly>(host, "ST/1");

            // Equipment uses its own row type for these actions. Single throws unless the
            // parameters object has exactly one bool property, which the test ticks.
            host.Run(wyposazenie ? typeof(Wyposazenie) : typeof(SrodekTrwalyBase), caption, srodek,
                p => p.GetType().GetProperties().Single(q => q.PropertyType == typeof(bool)).SetValue(p, true));

            Assert.Equal(true, srodek.Features[cecha]);
        }

        /// <summary>The next inventory number of each kind: FunkcjaRelST's (asset or cost link, e.g. ST/0009/2024) and FunkcjaTworzŚT's (W007/0524, 0003/S/24).</summary>
        [Theory]
        [InlineData("ST", "ST/0010/2024")]
        [InlineData("WNIP", "WN/0003/2024")]
        [InlineData("WYP", "W/0004/05/2024")]
        [InlineData("X", "")]
        [InlineData(TypSrodkaTrwalego.Niskocenne, "W008/0524")]
        [InlineData(TypSrodkaTrwalego.Srodek_trwaly, "0004/S/24")]
        public void NextInventoryNumber_OfEachKind(object kind, string expected)
        {
            var host = new AddInHost();
            // Numbers that must not count: ST/x/2024 (not numeric), ST/0099/2023 (another year),
            // W/0009/04/2024 and W009/0424 (April), and 0009/S/23 (another year).
            foreach (var n in new[] { "ST/0007/2024", "ST/x/2024", "ST/0099/2023", "WN/0002/2024", "W/0003/05/2024", "W/0009/04/2024", "W007/0524", "W009/0424", "0003/S/24", "0009/S/23" })
                Srodek<SrodekTrwaly>(host, n);
            var core = CoreModule.GetInstance(host.Session);
            var koszt = Add(core.Tuples, new DbTuple(new DbTupleDefinition("BasicDocs", "Koszt", "KOSZT"), null));
            // The cost link's own NumerInwentarzowy feature, ST/0009/2024, is higher than any
            // asset's 2024 ST number, so ST gives 0009 + 1 = ST/0010/2024.
            Add(core.TuplesRelations, new DbTupleRel(koszt, new DbTupleFieldDefinition("SrodkiTrwale", typeof(SrodekTrwalyBase)))).Features["NumerInwentarzowy"] = "ST/0009/2024";
            var data = new Date(2024, 5, 10);

            // Text kinds go to FunkcjaRelST: WNIP gives WN/0003/2024 from WN/0002/2024, WYP gives
            // W/0004/05/2024 from W/0003/05/2024, and "X" gives an empty string. Enum kinds go to
            // FunkcjaTworzŚT: W007/0524 leads to W008/0524, and 0003/S/24 leads to 0004/S/24.
            var numer = kind is string typ ? FunkcjaRelST.ZnajdzKolejnyNumerInwentarzowy(host.Session, typ, data)
                : new FunkcjaTworzŚT().numerKolejny((TypSrodkaTrwalego)kind, data, host.Session);

            Assert.Equal(expected, numer);
        }
    }
}
