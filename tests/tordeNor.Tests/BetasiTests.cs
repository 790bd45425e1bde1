/*
 * Runs the "Importuj Betasi" function end to end against a small hotel database built from SQL
 * text. Each test loads headers, lines and payments with Dok, and Hotel adds the rates, payment
 * register, fallback customers and SHB definition the import needs. Import then runs the function
 * for January 2026, and the test asserts on the sales entries left in the session. Hotel declares
 * the feature that Knt writes, and every Knt call here comes after Hotel. Headers whose customer
 * needs a decision give no entries until ZapiszDecyzjeKnt is called on the import result. Headers
 * of customer 0 are saved by Import alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Soneta.Business;
using Soneta.Core;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Kasa;
using Soneta.Types;
using Xunit;

namespace tordeNor.Tests
{
    /// <summary>J38 "Importuj Betasi": the period's headers in the hotel database become sales entries.</summary>
    public class BetasiTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own host,
        /// and rows added by Hotel and Knt never carry over.
        /// </summary>
        readonly AddInHost host = new AddInHost();
        CoreModule Core => CoreModule.GetInstance(host.Session);
        CRMModule Crm => CRMModule.GetInstance(host.Session);
        /// <summary>
        /// This list is read again on each access. A count taken before a save keeps its value,
        /// while a later read sees the new entries.
        /// </summary>
        List<SprzedazEwidencja> Wpisy => Core.DokEwidencja.OfType<SprzedazEwidencja>().ToList();

        // Header of January 2026 with one 23% line of 100 net and one payment of 123 (kind, and whether it makes a receivable).
        static string Dok(int id, string nr, int knt, string nip, string sposob, int rozrachunek) =>
            $"insert into Naglowki (Id, Numer, KntId, OpisDok, DataWystawienia, DataSprzedazy, Nazwisko, NIP) values ({id}, '{nr}', {knt}, 'Faktura', '2026-01-0{id} 00:00:00', null, 'Hotel Guest Sp. z o.o.', '{nip}');\n" +
            $"insert into Elementy (NagId, Netto, VAT, Stawka, Opis) values ({id}, 100, 23, '23', 'Nocleg');\n" +
            $"insert into Platnosci (NagId, TworzRozrachunek, Kwota, Sposob, Termin, Zaplacono) values ({id}, {rozrachunek}, 123, '{sposob}', '2026-01-20 00:00:00', 1);\n";

        /// <summary>
        /// Kod and Nazwa both take the code, and the tax number goes to EuVAT. The Betasi id is
        /// written as a feature once the row is in the table. Hotel's two fallback customers get 0.
        /// </summary>
        Kontrahent Knt(string kod, string nip, int bsId)
        {
            var k = new Kontrahent { Kod = kod, Nazwa = kod, EuVAT = nip };
            Crm.Kontrahenci.AddRow(k);
            k.Features[RezultatImportuBetasi.F_BSID] = bsId;
            return k;
        }

        /// <summary>
        /// Declares the customer feature that the import matches and moves, and the entry feature
        /// that keeps the header id. It then adds the rates 23, 8, 5 and 0 percent, a transfer
        /// payment method and the register "08 mBank" that the first test expects on the
        /// receivables. It also adds OSOBA.FIZYCZNA and SENDIT S.A., which the re-run test expects
        /// for customer 0 and for payment kind SENDIT, and the SHB definition that Import picks.
        /// Each test disposes the returned database through its using.
        /// </summary>
        HotelDatabase Hotel(string rows)
        {
            host.Login.DeclareFeature(typeof(Kontrahent), RezultatImportuBetasi.F_BSID, typeof(int));
            host.Login.DeclareFeature(typeof(DokEwidencji), "SprFidelioId", typeof(int));
            foreach (var s in new[] { 23m, 8m, 5m, 0m }) Core.DefStawekVat.AddRow(new DefinicjaStawkiVat(new Percent(s / 100)));
            var kasa = KasaModule.GetInstance(host.Session);
            kasa.SposobyZaplaty.AddRow(new SposobZaplaty { Typ = SposobZaplaty.Przelew, Nazwa = SposobZaplaty.Przelew });
            kasa.EwidencjeSP.AddRow(new EwidencjaSP { Symbol = "08 mBank" });
            Knt("OSOBA.FIZYCZNA", "", 0);
            Knt("SENDIT S.A.", "", 0);
            Core.DefDokumentow.AddRow(new DefinicjaDokumentu { Symbol = "SHB", Typ = DokEwidencjiDef.Sprzedaz, TypDokumentu = TypDokumentu.SprzedażEwidencja });
            return new HotelDatabase(host.Session, rows);
        }

        /// <summary>
        /// Runs the function on the register entries and sets its parameters in the callback:
        /// January 2026, which holds every issue date Dok writes for ids 1 to 9, and the SHB
        /// definition. The result is cast so tests can set decisions on it and call
        /// ZapiszDecyzjeKnt.
        /// </summary>
        RezultatImportuBetasi Import() => (RezultatImportuBetasi)host.Run(typeof(DokEwidencji), "Importuj Betasi", new object[0], p =>
        {
            var b = (FunkcjaImportujBetasi.ImportBetaSiParms)p;
            b.Okres = FromTo.Month(2026, 1);
            b.DefinicjaEwidencji = Core.DefDokumentow.WgSymbolu["SHB"];
        });

        [Fact]
        public void ImportujBetasi_MakesTheSalesEntries_OnceTheCustomerIsDecided()
        {
            // There are two headers of customer 57, numbered 1 and 3, issued on 1 and 3 January.
            using (Hotel(Dok(1, "1/01/2026", 57, "1234563218", "przelew", 1) + Dok(3, "3/01/2026", 57, "1234563218", "przelew", 1)))
            {
                // This customer is created after Hotel declared the feature. Its name differs from
                // the header's Hotel Guest Sp. z o.o., which gives the difference "|Nazwa".
                var stary = Knt("HOTEL GUEST", "1234563218", 57);
                var r = Import();
                Assert.Empty(Wpisy);
                // Both headers share customer 57, so they wait behind this one element.
                var el = Assert.Single(r.ElementyImportuKnt);
                Assert.Equal("|Nazwa", el.Różnice);
                el.Decyzja = ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta;

                // Choosing a new customer lets the save write both held entries.
                Assert.Equal("zakończono", r.ZapiszDecyzjeKnt());

                var wpisy = Wpisy;
                var nowy = (Kontrahent)wpisy[0].Podmiot;
                Assert.Equal(new[] { "1/01/2026", "3/01/2026" }, wpisy.Select(d => d.NumerDokumentu));
                Assert.All(wpisy, d =>
                {
                    Assert.Same(nowy, d.Podmiot);
                    // The single line Dok writes has 100 net plus 23 VAT.
                    Assert.Equal(123m, d.VAT_Brutto.Value);
                    var pl = Assert.IsType<Naleznosc>(Assert.Single(d.Platnosci));
                    // Dok's payment of 123 carries TworzRozrachunek 1 and becomes a receivable in
                    // "08 mBank", due on Dok's date of 2026-01-20.
                    Assert.Equal((123m, "08 mBank", new Date(2026, 1, 20)), (pl.Kwota.Value, pl.EwidencjaSP.Symbol, pl.Termin));
                    // Every payment Dok writes has Zaplacono 1, and each entry carries a single
                    // analytic line of dimension FP and symbol zapłacono.
                    Assert.Equal(("FP", "zapłacono"), (d.OpisAnalityczny.Single().Wymiar, d.OpisAnalityczny.Single().Symbol));
                });
                // The header ids 1 and 3 are kept in the SprFidelioId feature of their entries.
                Assert.Equal(new object[] { 1, 3 }, wpisy.Select(d => d.Features["SprFidelioId"]));
                // The new customer takes the header's name and tax number, and the Betasi id 57
                // moves to it from the old customer, whose feature becomes 0.
                Assert.Equal(("Hotel Guest Sp. z o.o.", "1234563218", 57, 0), (nowy.Nazwa, nowy.EuVAT, nowy.Features["KntBsId"], stary.Features["KntBsId"]));
                Assert.Equal("*/01/2026 2,", string.Concat(r.BrakiNumeracji.Select(b => b.Seria + " " + b.Numery)));
            }
        }

        [Fact]
        public void ZapiszDecyzjeKnt_RefusesAnInvalidTaxNumber_UntilAccepted()
        {
            // The header's tax number 1234567890 is the one the import flags as invalid, while the
            // existing customer 58 holds another.
            using (Hotel(Dok(1, "1/01/2026", 58, "1234567890", "przelew", 1)))
            {
                var knt = Knt("GUEST", "1234563218", 58);
                var r = Import();
                // No decision is set on the element, so the save keeps the existing customer.
                Assert.True(Assert.Single(r.ElementyImportuKnt).NIPnieprawidlowy);

                // The first save refuses with a prompt to accept the invalid numbers.
                var odmowa = r.ZapiszDecyzjeKnt();
                // The count is taken between the two saves to show that the refusal wrote no
                // entry.
                var przedAkceptacja = Wpisy.Count;
                r.AkceptacjaBlednychNipow = true;
                // The same result saves once AkceptacjaBlednychNipow is set, without a new import.
                var wynik = r.ZapiszDecyzjeKnt();

                Assert.Equal(("Zaakceptuj import błędnych Nipów", 0), (odmowa, przedAkceptacja));
                Assert.Equal("zakończono", wynik);
                Assert.Same(knt, Assert.Single(Wpisy).Podmiot);
                // The existing customer's own tax number stays as it was.
                Assert.Equal("1234563218", knt.EuVAT);
            }
        }

        // An advance settled on a line gives a reversed line, kept positive on a " kor" document; all-NP lines give an entry not subject to VAT.
        [Theory]
        [InlineData("Faktura", 0, "23", "100,-100", true, false)]
        [InlineData("Faktura kor", 1, "23", "100,100", true, true)]
        [InlineData("Faktura", 0, "NP", "", false, false)]
        public void VatLines_ReverseTheAdvance_UnlessACorrection_AndNPOnlyIsNotSubjectToVat(string opis, int korektaId, string stawka, string netto, bool podlegaVat, bool korekta)
        {
            // The updates have no where clause, so they change the one header and one line Dok
            // wrote. The line gets an advance of 100 net and 23 VAT. With customer 0, Import saves
            // the entry with no ZapiszDecyzjeKnt.
            using (Hotel(Dok(1, "1/01/2026", 0, "", "gotówka", 0) + $"update Naglowki set OpisDok = '{opis}', KorektaId = {korektaId}; update Elementy set Stawka = '{stawka}', ZaliczkaNetto = 100, ZaliczkaVAT = 23;"))
            {
                var r = Import();

                var d = Assert.Single(Wpisy);
                // Net values of the VAT lines are joined by commas. A plain invoice gives 100 then
                // -100, a correction gives 100 twice, and a line at NP alone gives no VAT line.
                Assert.Equal(netto, string.Join(",", d.NagEwidencjiVAT.Elementy.Select(e => e.Netto.Value.ToString("0"))));
                Assert.Equal((podlegaVat, korekta), (d.PodlegaVAT, Assert.Single(r.ElementyImportu).Korekta));
                // The expected value is 0 for both cases subject to VAT, and the full 123 of the
                // payment for the NP entry.
                Assert.Equal(podlegaVat ? 0m : 123m, d.Wartosc.Value);
            }
        }

        // The header's JPK codes, but for empty ones and TP, become the entry's procedures; a sale before the issue date takes the operation-date rule.
        [Fact]
        public void ImportujBetasi_LinksTheJpkCodes_AndTheOperationDateRule()
        {
            // Dok gives id 2 the issue date 2026-01-02, and the sale date is set a day earlier.
            // JpkKody holds MPP, an empty code and TP.
            using (Hotel(Dok(2, "2/01/2026", 0, "", "gotówka", 0) + "update Naglowki set DataSprzedazy = '2026-01-01 00:00:00', JpkKody = 'MPP;;TP';"))
            {
                var mpp = new ProceduraVAT(TypProceduryVAT.Kod, "MPP");
                // TP is in the table too, so its absence from the entry comes from the import
                // passing it over, not from a missing procedure.
                Core.ProceduryVAT.AddRow(new ProceduraVAT(TypProceduryVAT.Kod, "TP"));
                Core.ProceduryVAT.AddRow(mpp);
                // The entry is expected to take this operation-date rule because its sale precedes
                // its issue.
                var povat = new DefinicjaPOVAT(TypTytułuObowiązkuVAT.Sprzedaż, "Standard - wg daty operacji");
                EwidencjaVatModule.GetInstance(host.Session).DefinicjePOVAT.AddRow(povat);

                Import();

                var d = Assert.Single(Wpisy);
                Assert.Same(mpp, Assert.Single(d.ProceduryVAT).Procedura);
                Assert.Same(povat, d.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku);
            }
        }

        [Fact]
        public void ImportujBetasi_ReRunSkipsImportedHeaders_AndCorrectionModeRefillsThePayments()
        {
            // Payment kind SENDIT with the receivable flag, for customer 0.
            using (var hotel = Hotel(Dok(1, "1/01/2026", 0, "", "SENDIT", 1)))
            {
                var pierwszy = Import();
                // The second run covers the same period, and only one entry is expected
                // afterwards.
                Import();
                // The amount changes only after both runs, so only the correction save sees -50.
                hotel.Execute("update Platnosci set Kwota = -50");
                // Correction mode is set on the first run's result, and its save rebuilds the
                // payments from the changed row.
                pierwszy.Popraw = true;

                pierwszy.ZapiszDecyzjeKnt();

                var d = Assert.Single(Wpisy);
                // The payment of -50 becomes a liability of 50, owed to SENDIT S.A. rather than to
                // the entry's customer OSOBA.FIZYCZNA.
                var pl = Assert.IsType<Zobowiazanie>(Assert.Single(d.Platnosci));
                Assert.Equal(Crm.Kontrahenci.WgKodu["OSOBA.FIZYCZNA"], d.Podmiot);
                Assert.Equal((50m, "SENDIT S.A."), (pl.Kwota.Value, pl.Podmiot.ToString()));
                // The analytic line keeps the signed -50, while VAT_Brutto keeps the 123 of the
                // unchanged line.
                Assert.Equal(-50m, d.OpisAnalityczny.Single().Kwota.Value);
                Assert.Equal(123m, d.VAT_Brutto.Value);
            }
        }

        // Correction mode passes over a purchase entry of the same number, links the JPK codes once, and corrects an invoice to a receipt whose reversing copy is gone.
        [Fact]
        public void ImportujBetasi_CorrectionMode_RelinksTheCodesOnce_AndGoesOnWithoutTheReversingCopy()
        {
            // The header is described as an invoice to a receipt and carries the single JPK code
            // MPP.
            using (Hotel(Dok(1, "1/01/2026", 0, "", "gotówka", 0) + "update Naglowki set OpisDok = 'Faktura do paragonu', JpkKody = 'MPP';"))
            {
                // This purchase entry has the header's number, and the sales import must go past
                // it. Wpisy lists sales only, so it never counts here.
                Core.DokEwidencja.AddRow(new ZakupEwidencja { NumerDokumentu = "1/01/2026" });
                var mpp = new ProceduraVAT(TypProceduryVAT.Kod, "MPP");
                Core.ProceduryVAT.AddRow(mpp);
                var r = Import();
                // The import leaves a copy numbered with the prefix "[storno]" beside the entry.
                // It is deleted before the correction save, which must still finish.
                Wpisy.Single(d => d.NumerDokumentu.StartsWith("[storno]")).Delete();
                r.Popraw = true;

                Assert.Equal("zakończono", r.ZapiszDecyzjeKnt());

                // MPP stays linked once after the correction save, not twice.
                Assert.Same(mpp, Assert.Single(Assert.Single(Wpisy).ProceduryVAT).Procedura);
            }
        }
    }
}
