/*
 * Runs hotel payment actions through an AddInHost session and checks what they leave behind. Each
 * test builds incoming bank payments, register entries tied to hotel headers and, when needed, a
 * hotel database seeded with four headers. It then runs a named action and checks the payment's
 * features, its link rows in dbo.BaniaRozliczenia, settlements, descriptions or attachments. The
 * constructor declares the features the helpers write, so it runs before any row is made. Dispose
 * releases the hotel database and the temp folder holding the ProfitRoom and JPK files. Hotel must
 * be called before Linki, which queries that database.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Core;
using Soneta.EwidencjaVat;
using Soneta.Kasa;
using Soneta.Types;
using Xunit;

namespace tordeNor.Tests
{
    /// <summary>Hotel payments and ProfitRoom (J42–J49): bank payments linked to the hotel system's headers.</summary>
    public class PlatnosciHotelTests : IDisposable
    {
        /// <summary>
        /// Headers 1 and 2 carry the same tax digits, with and without dashes, and header 2 points
        /// to header 1 by KorektaId. Header 3 repeats reservation R1 in February, outside the
        /// payments' month. Header 4 has no reservation or tax number.
        /// </summary>
        const string Naglowki =
            "insert into Naglowki (Id, Numer, DataWystawienia, Razem, NrRezerwacji, NIP, KorektaId) values (1, 'A/1', '2026-01-05 00:00:00', 100, 'R1', '526-025-02-74', 0), " +
            "(2, 'A/2', '2026-01-20 00:00:00', 50, 'R2', '5260250274', 1), (3, 'A/3', '2026-02-02 00:00:00', 100, 'R1', '', 0), (4, 'B/1', '2026-01-10 00:00:00', 30, '', '', 0);\n";
        /// <summary>
        /// Default document date, inside January 2026, so payments made by Zaplata fall into
        /// FromTo.Month(2026, 1), which several tests use.
        /// </summary>
        static readonly Date Dzien = new Date(2026, 1, 15);

        readonly AddInHost host = new AddInHost();
        /// <summary>
        /// A unique folder per test instance keeps the files of parallel tests apart; Dispose
        /// deletes it with everything in it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "hotel" + Guid.NewGuid().ToString("N"));
        HotelDatabase hotel;

        public PlatnosciHotelTests()
        {
            // Features must be declared before Zaplata and Fid write them. BSIds holds header ids
            // joined by '|', BSId the first of them, and PRRezerwacje the reservations taken from
            // a ProfitRoom file.
            foreach (var f in new[] { "BSIds", "PRRezerwacje", "PRTypImportu" }) host.Login.DeclareFeature(typeof(Zaplata), f, typeof(string));
            host.Login.DeclareFeature(typeof(Zaplata), "BSId", typeof(int));
            host.Login.DeclareFeature(typeof(Zaplata), "PRWartosc", typeof(decimal));
            host.Login.DeclareFeature(typeof(DokEwidencji), "SprFidelioId", typeof(int));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            hotel?.Dispose();
            Directory.Delete(folder, true);
        }

        KasaModule Kasa => KasaModule.GetInstance(host.Session);
        CoreModule Core => CoreModule.GetInstance(host.Session);
        T Add<T>(Table table, T row) where T : Row { table.AddRow(row); return row; }

        /// <summary>The hotel database: four headers (B/1 a bill of no reservation) and the test's further rows.</summary>
        void Hotel(string rows = "") => hotel = new HotelDatabase(host.Session, Naglowki + rows);

        /// <summary>
        /// Reads the payment's link rows from the hotel database, sorted by BSId and joined with
        /// commas, so "1,2" gives {1, 2}. With no rows the joined text is empty and
        /// RemoveEmptyEntries yields an empty array.
        /// </summary>
        int[] Linki(Zaplata zap) => Convert.ToString(hotel.Execute("select group_concat(BSId) from (select BSId from dbo.BaniaRozliczenia where Zaplataid = " + zap.ID + " order by BSId)"))
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();

        /// <summary>An incoming payment of 150 on the bank register "08 mBank", linked to the given headers.</summary>
        Zaplata Zaplata(string bsIds = "", Date? data = null)
        {
            // Reuses the register when a test makes several payments, so they all land on one
            // register.
            var rejestr = Kasa.EwidencjeSP.WgSymbolu["08 mBank"].FirstOrDefault() ?? Add(Kasa.EwidencjeSP, new EwidencjaSP { Symbol = "08 mBank" });
            var zap = Add(Kasa.Zaplaty, new Zaplata { EwidencjaSP = rejestr, Kierunek = KierunekPlatnosci.Przychod, DataDokumentu = data ?? Dzien, Kwota = 150 });
            zap.Features["BSIds"] = bsIds;
            // Only the first part counts: "1|2|" gives 1, "1|" splits into "1" and "" and gives 1,
            // and "" fails TryParse and gives 0.
            zap.Features["BSId"] = int.TryParse(bsIds.Split('|')[0], out var id) ? id : 0;
            return zap;
        }

        /// <summary>The register entry imported from the hotel header of that Id (definition "FID"), with its receivable.</summary>
        DokEwidencji Fid(int id)
        {
            var def = Core.DefDokumentow.WgSymbolu["FID"] ?? Add(Core.DefDokumentow, new DefinicjaDokumentu { Symbol = "FID" });
            // The number matches the header Numer in Naglowki ("A/1" for Id 1), and SprFidelioId
            // below ties the entry to that header's Id.
            var dok = Add(Core.DokEwidencja, new SprzedazEwidencja { Definicja = def, NumerDokumentu = "A/" + id });
            dok.Features["SprFidelioId"] = id;
            // The receivable equals the 150 of every payment from Zaplata, so one payment can
            // settle it in full.
            dok.Platnosci.GetFirst().Kwota = 150;
            return dok;
        }

        string Plik(string nazwa, params string[] wiersze)
        {
            var sciezka = Path.Combine(folder, nazwa);
            // The first two lines are a title row and the "L.p." column headings; the
            // tab-separated rows follow them.
            File.WriteAllLines(sciezka, new[] { "Rozliczenie\tstyczeń", "L.p.\tId\tPrzyjęto\tWpłata\tKwota" }.Concat(wiersze));
            return sciezka;
        }

        /// <summary>A ProfitRoom row: transaction, dates, amount in hundredths, the title with the reservation after its last ':'.</summary>
        static string Wiersz(int lp, string rezerwacja, int grosze) => $"{lp}\t50{lp}\t2026-01-14\t2026-01-14\t{grosze}\t\t\t\t\tPłatność nr: {rezerwacja}\tProfitroom";

        [Fact]
        public void WybierzDokument_MarksTheHeadersLinkedByAnotherPayment_AndLinksTheChosenOne()
        {
            Hotel();
            Zaplata("1|");
            var zap = Zaplata();

            // The action returns the chooser, and ZaczytajDokumenty reads the headers into
            // ListaDokumentow.
            var rez = (RezultatUstawIdBS)host.Run(typeof(Zaplata), "Wybierz Dokument Betasi", zap);
            rez.ZaczytajDokumenty();
            rez.PokazZaimportowane = true;
            // The snapshot is taken after PokazZaimportowane is set. It is expected to show header
            // 1 flagged as linked by the first payment, header 3 absent, and header 4 offered even
            // without a reservation.
            var lista = rez.ListaDokumentow.Select(e => (e.Id, e.Zaimportowana)).ToArray();
            rez.WybraneElementy = rez.ListaDokumentow.Where(e => e.Id == 2).ToArray();
            rez.Zapisz();

            Assert.Equal(new[] { (1, true), (2, false), (4, false) }, lista);
            Assert.Equal(("2|", 2), ((string)zap.Features["BSIds"], (int)zap.Features["BSId"]));
            Assert.Equal(new[] { 2 }, Linki(zap));
        }

        [Fact]
        public void RozliczZaplate_SettlesWithTheLinkedEntrysPayment_AndHidesItself()
        {
            var dok = Fid(1);
            // No hotel database is built; only SprFidelioId 1 on the entry and BSIds "1|" on the
            // payment connect the two rows.
            var zap = Zaplata("1|");

            host.Run(typeof(Zaplata), "Rozlicz Zapłatę", zap);

            var plat = dok.Platnosci.Single();
            Assert.True(plat.Rozliczono);
            Assert.Same(zap, plat.Rozliczenia.Single().Zaplata);
            Assert.False(host.IsOffered(typeof(Zaplata), "Rozlicz Zapłatę", zap));
        }

        [Fact]
        public void OdswiezRozliczeniaBS_SettlesTheRegistersPaymentsOfThePeriod()
        {
            var styczen = Fid(1);
            var luty = Fid(2);
            var zap = Zaplata("1|");
            // A second payment is linked to header 2 but dated in February, so the January run is
            // expected to leave the entry for header 2 open.
            Zaplata("2|", new Date(2026, 2, 3));

            host.Run(typeof(Zaplata), "Odśwież rozliczenia BS", zap, p => ((FunkcjaOdswiezRozrachukiBS.OdsiezRozrachunkiParms)p).Okres = FromTo.Month(2026, 1));

            Assert.True(styczen.Platnosci.Single().Rozliczono);
            Assert.False(luty.Platnosci.Single().Rozliczono);
        }

        [Fact]
        public void DodajProfitRoom_LinksTheReservationsHeaders_DescribesThePayment_AndAttachesTheFile()
        {
            Hotel();
            var zap = Zaplata();
            // Amounts are in hundredths: 10000 is 100.00 for R1 and 5000 is 50.00 for R2. Header 3
            // also has R1 but lies in February, so only headers 1 and 2 are expected to be linked.
            var plik = Plik("pr.csv", Wiersz(1, "R1", 10000), Wiersz(2, "R2", 5000));

            host.Run(typeof(Zaplata), "Dodaj ProfitRoom", zap, p => ((ImportPRParms)p).Sciezka = plik);

            var opis = zap.OpisAnalityczny.Single();
            var zal = zap.Attachments.Single();
            Assert.Equal(("1|2|", "R1|R2|"), ((string)zap.Features["BSIds"], (string)zap.Features["PRRezerwacje"]));
            Assert.Equal(new[] { 1, 2 }, Linki(zap));
            // The description is expected on dimension "2" with the payment's whole amount of 150.
            Assert.Equal(("2", "210-Profitroom", zap.Kwota), (opis.Wymiar, opis.Symbol, opis.Kwota));
            Assert.Equal("pr.csv", zal.Name);
            // ReadBytes reads at most 100000 bytes, more than this small file holds, so the two
            // arrays compare the whole file.
            Assert.Equal(File.ReadAllBytes(plik), new BinaryReader(zal.SaveToStream()).ReadBytes(100000));
        }

        [Fact]
        public void DodajProfitRoom_WithAReservationOfNoHeader_StillDescribesThePaymentAndAttachesTheFile()
        {
            Hotel();
            var zap = Zaplata();
            // PremiumHotel sits in column 10 (zero-based) with reservation R9 in column 11, and no
            // header carries R9.
            var plik = Plik("p24.csv", "1\t501\t2026-01-14\t2026-01-14\t9900\t\t\t\t\t\tPremiumHotel\tR9");

            host.Run(typeof(Zaplata), "Dodaj ProfitRoom", zap, p => ((ImportPRParms)p).Sciezka = plik);

            Assert.Equal(("", 0), ((string)zap.Features["BSIds"], (int)zap.Features["BSId"]));
            Assert.Empty(Linki(zap));
            Assert.Equal("210-Przelewy24", zap.OpisAnalityczny.Single().Symbol);
            Assert.Equal("p24.csv", zap.Attachments.Single().Name);
        }

        [Fact]
        public void ZaladujPonownie_ReadsTheAttachedFileAgain_WithoutDoublingTheLinks()
        {
            // The payment is made first because the link rows inserted below need its ID.
            var zap = Zaplata("1|2|");
            // Both headers are already linked, so reloading must not add a second row for either.
            Hotel($"insert into dbo.BaniaRozliczenia values ({zap.ID}, 1, 0, '2026-01-15 00:00:00'), ({zap.ID}, 2, 1, '2026-01-15 00:00:00');");
            var zal = Add(BusinessModule.GetInstance(host.Session).Attachments, new Attachment(zap, AttachmentType.File) { Name = "pr.csv" });
            zal.LoadFromStream(new MemoryStream(File.ReadAllBytes(Plik("pr.csv", Wiersz(1, "R1", 10000), Wiersz(2, "R2", 5000)))));

            var wynik = host.Run(typeof(Zaplata), "Załaduj ponownie plik ProfitRoom", zap);

            Assert.Equal("Zaczytałem 2 rekordów", wynik);
            Assert.Equal(new[] { 1, 2 }, Linki(zap));
            Assert.Equal("210-Profitroom", zap.OpisAnalityczny.Single().Symbol);
        }

        [Fact]
        public void OdswiezBSIds_RebuildsTheLinksFromTheStoredReservations_OfThePaymentsMonth()
        {
            Hotel();
            var zap = Zaplata();
            zap.Features["PRRezerwacje"] = "R1|R2|";

            host.Run(typeof(Zaplata), "Odśwież BSIds dla  ProfitRoom", zap);

            // BSIds is rebuilt from the headers of the payment's month. R1 matches header 1 but
            // not header 3 in February, and R2 matches header 2, so BSIds is "1|2|" and BSId is 1.
            Assert.Equal(("1|2|", 1), ((string)zap.Features["BSIds"], (int)zap.Features["BSId"]));
            Assert.Equal(new[] { 1, 2 }, Linki(zap));
        }

        [Fact]
        public void RozliczeniaProfit_ListsThePeriodsLinksByKind_AndShowsTheSelectedOnesDocumentsAndPayment()
        {
            var dok1 = Fid(1);
            var dok2 = Fid(2);
            var rozliczona = Zaplata("1|");
            // The payment is marked settled so that the Nierozliczone filter below drops its link.
            rozliczona.Rozliczono = true;
            var zap = Zaplata("2|");
            // Two link rows fall in January, one on its last day, and one falls in February. The
            // January period is expected to take the first two, so the month's last day counts.
            Hotel($"insert into dbo.BaniaRozliczenia values ({rozliczona.ID}, 1, 0, '2026-01-15 00:00:00'), ({zap.ID}, 2, 1, '2026-01-31 00:00:00'), ({zap.ID}, 3, 0, '2026-02-01 00:00:00');");
            var ext = (RozliczeniaProfitExtender)host.Extender("RozliczeniaProfitExtender", host.NewContext());

            ext.Okres = FromTo.Month(2026, 1);
            int wszystkie = ext.Rozliczenia.Count;
            ext.Rodzaj = RozliczeniaProfitExtender.RodzajListyType.Nierozliczone;
            // Single fails unless exactly one link is left: the unsettled payment's link to header
            // 2.
            ext.SelectedRozliczenie = ext.Rozliczenia.Single();

            Assert.Equal(2, wszystkie);
            // PokazZlecenie is expected to return the entry for header 2, PokazZlecenie2 the entry
            // for header 1, and PokazZaplate the payment.
            Assert.Equal((dok2, dok1, zap), (ext.PokazZlecenie(), ext.PokazZlecenie2(), ext.PokazZaplate()));
        }

        [Fact]
        public void OperacjeNaDokumentach_ShowsPerJpkRowTheSalesEntry_AndWhetherTheTaxNumbersDiffer()
        {
            // Header 5 has an apostrophe in its number, doubled here for SQL, and no tax number.
            Hotel("insert into Naglowki (Id, Numer, DataWystawienia, NIP) values (5, 'C''1', '2026-01-21 00:00:00', '');");
            var dok = Fid(1);
            // The entry holds the tax number without dashes while the JPK row for A/1 has dashes,
            // and no difference is expected.
            dok.DaneKontrahenta = new CoreModule.DaneKontrahentaRow { EuVAT = "5260250274" };
            var jpk = Path.Combine(folder, "jpk.xml");
            File.WriteAllText(jpk, "<JPK xmlns=\"http://crd.gov.pl/wzor/2021/12/27/11148/\"><Ewidencja>" +
                "<SprzedazWiersz><NrKontrahenta>526-025-02-74</NrKontrahenta><DowodSprzedazy>A/1</DowodSprzedazy><DataWystawienia>2026-01-05</DataWystawienia></SprzedazWiersz>" +
                "<SprzedazWiersz><KodKrajuNadaniaTIN>PL</KodKrajuNadaniaTIN><NrKontrahenta>1234567890</NrKontrahenta><DowodSprzedazy>A/2</DowodSprzedazy><DataWystawienia>2026-01-20</DataWystawienia></SprzedazWiersz>" +
                "<SprzedazWiersz><NrKontrahenta>brak</NrKontrahenta><DowodSprzedazy>C'1</DowodSprzedazy><DataWystawienia>2026-01-21</DataWystawienia></SprzedazWiersz>" +
                "</Ewidencja></JPK>");

            var tools = (ToolsDokNumbers)host.Run(typeof(DokEwidencji), "Operacje na Dokumentach", dok);
            // Dokumenty is read only after PlikJPK points at the file.
            tools.PlikJPK = jpk;

            // A/2 has no register entry and its JPK tax number differs from header 2's, so roznica
            // and NIPnieprawidlowy are expected. C'1, with "brak" against an empty header tax
            // number, raises no flag.
            Assert.Equal(new[] { ("A/1", dok, 1, false, false, false), ("A/2", (DokEwidencji)null, 2, true, true, false), ("C'1", (DokEwidencji)null, 5, false, false, false) },
                tools.Dokumenty.Select(d => (d.Numer, d.Ewidencja, d.PHId, d.roznica, d.NIPnieprawidlowy, d.roznica2)));
        }

        /// <summary>
        /// After the "L.p." header: a short row takes a document number from column 8; otherwise the reservation follows the
        /// title's last ':' (or the one before a trailing ':'); "PremiumHotel" in column 10, or as the title's reservation,
        /// makes it a Przelewy24 file with the reservation in the next column; a row too short for column 10 takes it from
        /// the column that names "kod rezerwacji". Quotes around the fields are dropped.
        /// </summary>
        [Theory]
        [InlineData("1\t501\t2026-01-14\t2026-01-14\t12345\t\t\t\tA/1", "A/1", "ProfitRoom")]
        [InlineData("1\t501\t2026-01-14\t2026-01-14\t12345\t\t\t\t\tPłatność nr: R1\tProfitroom", "R1", "ProfitRoom")]
        [InlineData("1\t501\t2026-01-14\t2026-01-14\t12345\t\t\t\t\tPłatność: R1:\tProfitroom", "R1", "ProfitRoom")]
        [InlineData("1\t501\t2026-01-14\t2026-01-14\t12345\t\t\t\t\tp24\tPremiumHotel\tR5", "R5", "Przelewy24")]
        [InlineData("1\t501\t2026-01-14\t2026-01-14\t12345\t\t\t\t\tSklep: PremiumHotel\tR6", "R6", "Przelewy24")]
        [InlineData("1\t501\t2026-01-14\t2026-01-14\t12345\t\t\t\t\tKod rezerwacji: R7", "R7", "ProfitRoom")]
        [InlineData("\"1\",\"501\",\"2026-01-14\",\"2026-01-14\",\"12345\",\"\",\"\",\"\",\"\",\"p24\",\"PremiumHotel\",\"R5\"", "R5", "Przelewy24")]
        public void CzytajPlikCSV_TakesTheReservationByTheRowsLayout(string wiersz, string rezerwacja, string typ)
        {
            // The reader is used directly, without the host or a database.
            var f = new FunkcjaZaplataProfitRoom2();

            f.CzytajPlikCSV(Plik("plik.csv", wiersz));

            var r = f.RozliczeniePR.Single();
            // 12345 hundredths is 123.45, and the payment date comes from the row's dates.
            Assert.Equal((rezerwacja, 123.45m, new Date(2026, 1, 14), typ), (r.NrRezerwacji, r.Wartosc, r.DataWplaty, f.TypImportu));
        }

        [Fact]
        public void RezerwacjeProfitRoom_ListsTheProfitroomLinesOfTheLinkedEntries()
        {
            var dok = Fid(1);
            // A line on dimension FP whose symbol contains "ProfitRoom", placed on the entry for
            // header 1.
            var linia = Add(Soneta.Ksiega.KsiegaModule.GetInstance(host.Session).OpisAnalityczny, new Soneta.Ksiega.ElementOpisuEwidencji(dok) { Wymiar = "FP", Symbol = "Karta *ProfitRoom" });
            var zap = Zaplata("1|");

            var f = (FunkcjaZaplataProfitRoomOdswiezBSId)host.Extender("FunkcjaZaplataProfitRoomOdswiezBSId", host.NewContext(), zap);

            // The payment links header 1, whose entry holds the line, so that line is expected to
            // be the only reservation.
            Assert.Same(linia, f.Rezerwacje.Single());
        }

        /// <summary>The register's linked headers: stored lists end with '|', and an empty, unparsable or 0 part links none.</summary>
        [Theory]
        [InlineData("5|9|", "9|x|7", new[] { 5, 9, 7 })]
        [InlineData("", "0|3", new[] { 3 })]
        public void LinkedHeaders_SkipAnUnparsablePart(string ids1, string ids2, int[] wynik)
        {
            // Both payments sit on the same register and are dated Dzien, so both fall into
            // January.
            var zap = Zaplata(ids1);
            Zaplata(ids2);

            // "5|9|" gives 5 and 9, and "9|x|7" adds 7 without repeating 9 and skips "x". In the
            // second case "" and "0" add nothing.
            Assert.Equal(wynik, RezultatUstawIdBS.pobierzListęZaplatBSId(zap, FromTo.Month(2026, 1)));
        }
    }
}
