/*
 * Runs the other import and payroll functions of the add-in through the host: GoPOS sales from a
 * service folder, GP purchases from a generated sheet, MC purchases from a supplier text file,
 * hotel XML exports, allowances from CSV, an employee's monthly rate and its worker, and the
 * number-gap analysis. Each instance owns a unique temp folder that Dispose deletes, and the
 * helpers write their input files there. They add the definitions each function needs and run it
 * with parameters set in a callback. Stawki returns early once rates exist, so one test can run
 * both ImportXml and ImportGP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using baniGPOS;
using Host;
using Newtonsoft.Json;
using OfficeOpenXml;
using Soneta.Business;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Kadry;
using Soneta.Kadry.Forms;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Place;
using Soneta.Types;
using Soneta.Workflow;
using Xunit;

namespace tordeNor.Tests
{
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty host.
        /// </summary>
        readonly AddInHost host = new AddInHost();
        /// <summary>
        /// The folder is created with the instance and removed with all its files in Dispose, so
        /// tests never share input files.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "imp" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Holds two documents in the supplier format, split by a blank line. Each N line holds a
        /// tax number, document number, issue date, a number, due date and gross value, and each V
        /// line holds an account, rate, net and VAT. The tests expect nets 1000 and 50 and VAT 230
        /// and 4.
        /// </summary>
        const string MC = "N;123-456-32-18;FV/1/2024;2024-03-05;101;2024-03-19;1230.00\nV;401-1;23;1000.00;230.00\n\nN;123-456-32-18;FV/2/2024;2024-03-06;102;2024-03-06;54.00\nV;401-2;8;50.00;4.00\n";
        /// <summary>
        /// 1 May 2024, the month used by the GoPOS, allowance and rate tests.
        /// </summary>
        static readonly Date Maj = new Date(2024, 5, 1);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Adds the row and returns it, so a row can be built, stored and kept in one expression.
        /// </summary>
        T Add<T>(Table table, T row) where T : Row { table.AddRow(row); return row; }
        CoreModule Core => CoreModule.GetInstance(host.Session);
        KadryModule Kadry => KadryModule.GetInstance(host.Session);
        /// <summary>
        /// Writes the text into the test folder and returns the full path for the function's
        /// parameters.
        /// </summary>
        string Plik(string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }
        /// <summary>
        /// The tax number goes to NIP, and EuVAT is left empty.
        /// </summary>
        Kontrahent Knt(string kod, string nip, string nazwa) => Add(CRMModule.GetInstance(host.Session).Kontrahenci, new Kontrahent { Kod = kod, NIP = nip, EuVAT = "", Nazwa = nazwa });
        /// <summary>
        /// Typ picks sales or purchase, while TypDokumentu is the same for both.
        /// </summary>
        DefinicjaDokumentu Def(string symbol, DokEwidencjiDef typ) => Add(Core.DefDokumentow, new DefinicjaDokumentu { Symbol = symbol, Typ = typ, TypDokumentu = TypDokumentu.SprzedażEwidencja });
        List<T> Wpisy<T>() => Core.DokEwidencja.OfType<T>().ToList();

        /// <summary>
        /// Returns at once when any rate exists, and the payment methods are added in the same
        /// pass, so a second call adds nothing. Rates go in as 23, 8, 5, 0, ZW and NP, which gives
        /// them indexes 0 to 5 in DefStawekVat, used by the last test. ZW and NP are both zero
        /// percent and differ only by name.
        /// </summary>
        void Stawki()
        {
            if (!Core.DefStawekVat.IsEmpty) return;
            foreach (var s in new[] { 23m, 8m, 5m, 0m }) Core.DefStawekVat.AddRow(new DefinicjaStawkiVat(new Percent(s / 100)));
            Core.DefStawekVat.AddRow(new DefinicjaStawkiVat(Percent.Zero, "ZW"));
            Core.DefStawekVat.AddRow(new DefinicjaStawkiVat(Percent.Zero, "NP"));
            foreach (var s in new[] { SposobZaplaty.Przelew, SposobZaplaty.Gotówka }) KasaModule.GetInstance(host.Session).SposobyZaplaty.AddRow(new SposobZaplaty { Typ = s, Nazwa = s });
        }

        /// <summary>
        /// Adds the workflow definition MC named Zakup and a tuple definition over WFWorkflows with
        /// the extra field KontaMag. Both the GP import and the MC form import run on these.
        /// </summary>
        DbTupleDefinition ZakupMC()
        {
            Stawki();
            Add(WorkflowModule.GetInstance(host.Session).WFDefs, new WFDefinition { Symbol = "MC", Name = "Zakup" });
            var d = Add(Core.TuplesDefs, new DbTupleDefinition("WFWorkflows", "ZakupMC", "MC"));
            d.Fields.Add(new DbTupleFieldDefinition("KontaMag", typeof(object)));
            return d;
        }

        // "Importuj zakupy GP": a sheet of the given rows and the supplier file.
        void ZakupyGP(string csv, params object[][] wiersze)
        {
            // The sheet's first row holds the column names, and each given array becomes one row
            // below it. The file is saved and closed before the function opens it.
            var xlsx = Path.Combine(dir, "gp.xlsx");
            using (var p = new ExcelPackage(new FileInfo(xlsx)))
            {
                p.Workbook.Worksheets.Add("GP").Cells["A1"].LoadFromArrays(new[] { new object[] { "Kontrahent", "Numer", "Magazyny", "Data", "Netto8", "Brutto8", "Netto23", "Brutto23" } }.Concat(wiersze));
                p.Save();
            }
            // Runs on the tuples, with the sheet and the supplier CSV as its two paths.
            host.Run(typeof(DbTuple), "Importuj zakupy GP", new object[0], p => { var g = (FunkcjaImportujGPTuples.ImportGPParms)p; g.Sciezka = xlsx; g.SciezkaKontrahenci = csv; });
        }

        // GoPOS: the service folder with outlet 2 and the documents; "Importuj GoPOS" on the sales register of May 2024.
        static CommonDocument Doc(int id, string nr, Customer c, params decimal[] stawki) => new CommonDocument
        {
            id = id, Org = new OrgInfo { id = 2, name = "Bar" }, DocumentNumber = new DocumentNumber { fullNumber = nr }, Customer = c,
            Dates = new DocumentDates { dateIssue = Maj.AddDays(2), dateSale = Maj.AddDays(2) },
            Taxex = stawki.Select(s => new InvoiceTax { tax = new Money { amount = s }, priceNetto = new Money { amount = 100 }, Brutto = 100 + s }).ToList(),
            Payments = new List<InvoicePayment> { new InvoicePayment { pricePaid = new Money { amount = 123 }, paymentType = "Przelew", IsTransfer = true, paymentDate = Maj.AddDays(9) } }
        };

        /// <summary>
        /// Writes outlet 2 to organizations.json and the documents to documents.json in the test
        /// folder. The config's PosSerwer and StockNewSerwer point the service at that folder. Doc
        /// gives every document outlet 2 and an issue date of 3 May, inside the May period. Each
        /// call adds a new sales definition SPR.
        /// </summary>
        RezultatImportuGP ImportGP(params CommonDocument[] docs)
        {
            Stawki();
            Plik("organizations.json", "[{\"id\":2,\"name\":\"Bar\"}]");
            // Org.folder is not serialised, so on reading back only the outlet id ties a document
            // to organisation 2.
            Plik("documents.json", JsonConvert.SerializeObject(docs));
            var cfg = new CfgGPTordeNorender { Session = host.Session };
            cfg.PosSerwer = cfg.StockNewSerwer = dir;
            var def = Def("SPR", DokEwidencjiDef.Sprzedaz);
            return (RezultatImportuGP)host.Run(typeof(DokEwidencji), "Importuj GoPOS", new object[0], p => { var g = (FunkcjaImportujGP.ImportGPiParms)p; g.Okres = FromTo.Month(Maj); g.DefinicjaEwidencji = def; });
        }

        // Hotel XML export: three files in the chosen folder, one element per row under the root.
        void Xml(string plik, string root, params string[] wiersze) => Plik(plik, "<" + root + ">" + string.Concat(wiersze.Select(w => "<R>" + w + "</R>")) + "</" + root + ">");
        /// <summary>
        /// Turns name/value pairs into elements, so Pola("A", 1, "B", 2) gives
        /// "&lt;A&gt;1&lt;/A&gt;&lt;B&gt;2&lt;/B&gt;". Only p.Length / 2 pairs are taken, so an odd
        /// last argument is dropped.
        /// </summary>
        static string Pola(params object[] p) => string.Concat(Enumerable.Range(0, p.Length / 2).Select(i => $"<{p[2 * i]}>{p[2 * i + 1]}</{p[2 * i]}>"));
        /// <summary>
        /// A header dated 3 May 2024 with gross 108 and due date 17 May, for the customer id the
        /// caller gives.
        /// </summary>
        static string Nag(int id, string nr, int knt) => Pola("ID_DOKUMENTU", id, "NUMER", nr, "ID_KONTRAHENTA", knt, "DOK_KOREKTY", 0, "DATA_WYSTAWIENIA", "2024-05-03", "DATA_SPRZEDAZY", "2024-05-03",
            "WARTOSC_BRUTTO", 108, "CZY_ZALICZKOWA", 0, "CZY_KONCOWA", 0, "ID_FZAL_ORG", 0, "NUMER_F_ZAL", "", "FORMA_PLATNOSCI", 920, "TERMIN_PLAT", "2024-05-17");
        /// <summary>
        /// VAT and gross use integer arithmetic. Poz(1, 100, 8, 300) gives VAT 24 and gross 324,
        /// while a net of 5 at 8 percent would give VAT 0. The department code also serves as the
        /// line id.
        /// </summary>
        static string Poz(int id, int dep, int vat, int netto) => Pola("ID_DOK_HANDLOWEGO", id, "ID_POZ", dep, "DEPARTMENTCODE", dep, "NAZWA_DEPARTMENTCODE", "Nocleg", "NAZWA_GRUPOWNIKA", "", "KOD_VAT", vat,
            "ILOSC", 1, "CENA_NETTO", netto, "WARTOSC_NETTO", netto, "WARTOSC_VAT", netto * vat / 100, "WARTOSC_BRUTTO", netto + netto * vat / 100);

        /// <summary>
        /// With null headers no file is written, so the function finds an empty folder. Otherwise
        /// customer 57 is written with the short name HOTEL GUEST and the full name Hotel Guest
        /// Services, followed by the header and line files.
        /// </summary>
        RezultatImportu ImportXml(string[] naglowki, params string[] pozycje)
        {
            Stawki();
            if (naglowki != null)
            {
                Xml("WF_KONTRAHENT.xml", "MFPL_WF_KONTRAHENT", Pola("ID_KONTRAHENTA", 57, "NAZWA", "HOTEL GUEST", "NAZWA_PELNA", "Hotel Guest Services", "NIP", "1234563218", "PLATNIK_VAT", 1,
                    "SYM_KRAJU", "PL", "WOJEWODZTWO", "", "KOD_POCZTOWY", "30-001", "MIEJSCOWOSC", "Kraków", "ULICA_LOKAL", "Długa 5"));
                Xml("WF_NAGLOWEK.xml", "MFPL_WF_NAGLOWEK", naglowki);
                Xml("WF_POZYCJE.xml", "MFPL_WF_POZYCJE", pozycje);
            }
            var def = Def("SPH", DokEwidencjiDef.Sprzedaz);
            return (RezultatImportu)host.Run(typeof(DokEwidencji), "Importuj dokumenty sprzedaży", new object[0], p => { var x = (FunkcjaImportujDokSprzedazy.ImportDodatkiParms)p; x.Sciezka = dir; x.DefinicjaEwidencji = def; });
        }

        /// <summary>
        /// Declares the three dated features the rate function writes and the worker reads, then
        /// adds employee 001 with a contract for 2024 worth 1000.
        /// </summary>
        Pracownik PracownikZUmowa(out Umowa umowa)
        {
            foreach (var f in new[] { "Stawka", "KwotaWyplaty" }) host.Login.DeclareHistoryFeature(typeof(Pracownik), f, typeof(Currency));
            host.Login.DeclareHistoryFeature(typeof(Pracownik), "IloscGodzin", typeof(decimal));
            var p = Add(Kadry.Pracownicy, new Pracownik { Kod = "001" });
            umowa = Add(Kadry.Umowy, new Umowa(p) { Okres = FromTo.Year(2024), Wartosc = 1000m });
            return p;
        }

        [Fact]
        public void ImportujGoPOS_MakesTheSalesEntries_OnceTheCustomerIsDecided()
        {
            // This existing customer has the document's tax number but another name.
            var knt = Knt("KOWALSKI", "1234563218", "Jan Kowalski");
            var c = new Customer { Id = "c1", name = "Jan Kowalski-Nowak", taxIdNo = "1234563218", address = new Address { zipCode = "30-001", city = "Kraków", street = "Długa", buildNr = "5" } };
            // Both documents share customer c1, so a single decision element is expected.
            var r = ImportGP(Doc(1, "1/05/2024", c, 23), Doc(2, "3/05/2024", c, 23));
            Assert.Empty(Wpisy<DokEwidencji>());
            // ZmienDane keeps the existing customer and gives it the GoPOS name.
            Assert.Single(r.ElementyImportuKnt).Decyzja = ElementImportyKnt.DecyzjaStany.ZmienDane;

            r.ZapiszDecyzjeKnt();

            var wpisy = Wpisy<SprzedazEwidencja>();
            Assert.Equal(new[] { "1/05/2024", "3/05/2024" }, wpisy.Select(d => d.NumerDokumentu));
            // 23 percent on the 100 net gives 123 gross, which matches the 123 transfer each Doc
            // carries; the transfer becomes a receivable.
            Assert.All(wpisy, d => { Assert.Same(knt, d.Podmiot); Assert.Equal(123m, d.VAT_Brutto.Value); Assert.Equal(123m, Assert.IsType<Naleznosc>(Assert.Single(d.Platnosci)).Kwota.Value); });
            Assert.Equal("Jan Kowalski-Nowak", knt.Nazwa);
            // Numbers 1 and 3 of May leave 2 missing.
            Assert.Equal("2,", Assert.Single(r.BrakiNumeracji).Numery);
        }

        [Fact]
        public void ImportujGoPOS_LeavesATaxNumberTooLongOffTheNewCustomer()
        {
            // The tax number here is 15 characters long. No decision element is raised, and the
            // entry is saved at once against a new customer named Firma, with its NIP left empty.
            var r = ImportGP(Doc(1, "1/05/2024", new Customer { Id = "c9", name = "Firma", taxIdNo = "PL1234567890123" }, 23));

            var knt = (Kontrahent)Assert.Single(Wpisy<SprzedazEwidencja>()).Podmiot;
            Assert.Empty(r.ElementyImportuKnt);
            Assert.Equal("Firma", knt.Nazwa);
            Assert.True(string.IsNullOrEmpty(knt.NIP));
        }

        [Fact]
        public void ImportujZakupyGP_MakesAnMCFormPerRow_WithARelationPerRate()
        {
            ZakupMC();
            // Row HURT matches this customer by code. Row NOWY is found only in the CSV, which
            // supplies its tax number and address.
            var hurt = Knt("HURT", "", "Hurtownia");
            var csv = Plik("knt.csv", "Nazwa;NIP;Ulica;KodP;Miasto\nNOWY;123-456-32-18;Długa 5;00-001;Warszawa\n");

            // Row one has 8 percent at 100 net and 108 gross, and 23 percent at 1000 and 1230. Its
            // form value is 108 + 1230 = 1338, with two rate relations, the last holding VAT 1230
            // - 1000 = 230. Row two has zeros at 8 percent, which gives no relation, so its single
            // relation and value of 12.3 come from 23 percent.
            ZakupyGP(csv, new object[] { "HURT", "12345", "M1", new DateTime(2024, 3, 5), 100, 108, 1000, 1230 }, new object[] { "NOWY", "777", "M2", new DateTime(2024, 3, 6), 0, 0, 10, 12.3 });

            var forms = Core.Tuples.ToList();
            // Each workflow is named after the definition Zakup, an underscore and the document
            // number.
            Assert.Equal(new[] { "Zakup_12345", "Zakup_777" }, WorkflowModule.GetInstance(host.Session).WFWorkflows.Select(w => w.Name));
            Assert.Equal(new object[] { "12345", "777" }, forms.Select(f => f.Fields["NumerMC"]));
            Assert.Same(hurt, forms[0].Fields["Kontrahent"]);
            Assert.Equal("Warszawa", ((Kontrahent)forms[1].Fields["Kontrahent"]).Adres.Miejscowosc);
            Assert.Equal(new object[] { 1338m, 12.3m }, forms.Select(f => f.Fields["Wartość"]));
            Assert.Equal(new[] { 2, 1 }, forms.Select(f => f.Relations.Count));
            Assert.Equal(new Currency(230m), forms[0].Relations.Last().Features["KwotaVAT"]);
        }

        // A new supplier keeps its tax number, so a long name's next row finds it; an empty tax number matches no supplier.
        [Fact]
        public void ImportujZakupyGP_FindsTheNewSupplierAgain_AndNoneByAnEmptyTaxNumber()
        {
            ZakupMC();
            // HURT has an empty tax number, like Sklep Jana in the CSV, yet Sklep Jana is expected
            // as a customer of its own.
            Knt("HURT", "", "Hurtownia");
            const string dlugi = "Hurtownia Owocowa Nowak i Syn";
            var csv = Plik("knt.csv", "Nazwa;NIP;Ulica;KodP;Miasto\n" + dlugi + ";123-456-32-18;Długa 5;00-001;Warszawa\nSklep Jana;;Krótka 1;00-002;Kraków\n");

            // The long name appears on two rows, and the second row must reuse the supplier made
            // for the first.
            ZakupyGP(csv, new object[] { dlugi, "1", "M1", new DateTime(2024, 3, 5), 0, 0, 10, 12.3 }, new object[] { dlugi, "2", "M1", new DateTime(2024, 3, 6), 0, 0, 10, 12.3 },
                new object[] { "Sklep Jana", "3", "M1", new DateTime(2024, 3, 7), 0, 0, 10, 12.3 });

            var dostawcy = Core.Tuples.Select(f => (Kontrahent)f.Fields["Kontrahent"]).ToList();
            Assert.Same(dostawcy[0], dostawcy[1]);
            // The new supplier keeps the tax number with its dashes in EuVAT.
            Assert.Equal(("123-456-32-18", "Sklep Jana"), (dostawcy[0].EuVAT, dostawcy[2].Nazwa));
        }

        [Fact]
        public void ImportujZakupyMC_MakesAPurchaseEntryPerDocument()
        {
            Stawki();
            Def("300", DokEwidencjiDef.Zakup);
            Knt("A", "", "A");
            // Neither A nor MC carries the file's tax number, yet every purchase is expected on
            // MC.
            var dostawca = Knt("MC", "", "Dostawca MC");
            var plik = Plik("mc.ndf", MC);

            // The MC form test below runs a function of the same name on the tuples; this one runs
            // it on the register entries.
            host.Run(typeof(DokEwidencji), "Importuj zakupy MC", new object[0], p => ((ImportMCParms)p).Sciezka = plik);

            var zakupy = Wpisy<ZakupEwidencja>();
            Assert.Equal(new[] { "FV/1/2024", "FV/2/2024" }, zakupy.Select(z => z.NumerDokumentu));
            Assert.All(zakupy, z => Assert.Same(dostawca, z.Podmiot));
            // The nets 1000 and 50 come from the V lines.
            Assert.Equal(new[] { 1000m, 50m }, zakupy.Select(z => Assert.Single(z.NagEwidencjiVAT.Elementy).Netto.Value));
            // The first document is due 19 March by transfer. The second is due on its issue date,
            // 6 March, and is paid in cash.
            Assert.Equal(new[] { (new Date(2024, 3, 19), SposobZaplaty.Przelew), (new Date(2024, 3, 6), SposobZaplaty.Gotówka) },
                zakupy.Select(z => Assert.Single(z.Platnosci)).Select(pl => (pl.Termin, pl.SposobZaplaty.Typ)));
        }

        [Fact]
        public void ImportujZakupyMC_MakesAnMCFormPerDocument_WithItsAccountLines()
        {
            ZakupMC();
            // This time the supplier carries the file's tax number.
            var dostawca = Knt("MC", "123-456-32-18", "Dostawca MC");
            var km = KsiegaModule.GetInstance(host.Session);
            var okres = Add(km.OkresyObrach, new OkresObrachunkowy { Symbol = "2024" });
            // Accounts 401-1 and 401-2 of period 2024, in the order of the V lines. Each form's
            // single relation is expected on the account its V line names, with that line's VAT of
            // 230 or 4.
            var konta = new[] { "401-1", "401-2" }.Select(s => Add(km.Konta, new Konto { Okres = okres, Symbol = s })).ToArray();
            var plik = Plik("mc.ndf", MC);

            host.Run(typeof(DbTuple), "Importuj zakupy MC", new object[0], p => ((ImportMCParms)p).Sciezka = plik);

            var forms = Core.Tuples.ToList();
            Assert.Equal(new object[] { "FV/1/2024", "FV/2/2024" }, forms.Select(f => f.Fields["NumerMC"]));
            Assert.All(forms, f => Assert.Same(dostawca, f.Fields["Kontrahent"]));
            Assert.Equal(konta.Cast<Row>(), forms.Select(f => Assert.Single(f.Relations).Host));
            Assert.Equal(new object[] { new Currency(230m), new Currency(4m) }, forms.Select(f => f.Relations.Single().Features["KwotaVAT"]));
        }

        [Fact]
        public void ImportujDokumentySprzedazy_MakesTheSalesEntries_OnceTheCustomerIsDecided()
        {
            var stary = Knt("HOTEL GUEST_57", "1234563218", "Hotel Guest");
            // The existing customer carries hotel id 57 as a feature, and its name differs from
            // the file's full name.
            stary.Features["KntFidelioId"] = 57;
            var r = ImportXml(new[] { Nag(1, "1/2024", 57), Nag(2, "3/2024", 57) }, Poz(1, 100, 8, 100), Poz(2, 100, 8, 100));
            Assert.Empty(Wpisy<DokEwidencji>());
            Assert.Single(r.ElementyImportuKnt).Decyzja = ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta;

            r.ZapiszDecyzjeKnt();

            var wpisy = Wpisy<SprzedazEwidencja>();
            var nowy = (Kontrahent)wpisy[0].Podmiot;
            Assert.Equal(new[] { "1/2024", "3/2024" }, wpisy.Select(d => d.NumerDokumentu));
            // Each document has one line of 100 net at 8 percent, which gives 108 gross and a
            // receivable of 108.
            Assert.All(wpisy, d => { Assert.Same(nowy, d.Podmiot); Assert.Equal(108m, d.VAT_Brutto.Value); Assert.Equal(108m, Assert.IsType<Naleznosc>(Assert.Single(d.Platnosci)).Kwota.Value); });
            // The new customer takes the full name and a code of 16 characters. The code starts
            // with the old 14-character code, so the two differ. The id 57 moves to the new
            // customer, and the old customer's id becomes 0.
            Assert.Equal(("Hotel Guest Services", 16, 57, 0), (nowy.Nazwa, nowy.Kod.Length, nowy.Features["KntFidelioId"], stary.Features["KntFidelioId"]));
            Assert.StartsWith("HOTEL GUEST_57", nowy.Kod);
            // Numbers 1 and 3 leave 2 missing.
            Assert.Equal("2,", r.BrakujaceNumery);
        }

        [Fact]
        public void ImportujDokumentySprzedazy_StopsWithBladOgolny_WhenAFileIsMissing()
        {
            // With no headers no files exist, so the function stops with a general error and
            // imports nothing.
            var r = ImportXml(null);

            Assert.NotEmpty(r.BladOgolny);
            Assert.Empty(r.ElementyImportu);
            Assert.Empty(Wpisy<DokEwidencji>());
        }

        [Fact]
        public void ImportujDodatki_AddsAnAllowancePerLine_ByCodeOrPesel()
        {
            var jan = Add(Kadry.Pracownicy, new Pracownik { Kod = "001", PESEL = "80010112345" });
            var ewa = Add(Kadry.Pracownicy, new Pracownik { Kod = "002", PESEL = "85020254321" });
            var premia = Add(PlaceModule.GetInstance(host.Session).DefElementow, new DefinicjaElementu { Nazwa = "Premia" });
            // Each line holds an identifier, an element name and an amount. 001 matches jan by
            // code, and 85020254321 matches ewa by PESEL.
            var plik = Plik("dodatki.csv", "001,Premia,250.50\n85020254321,Premia,100\n");

            // The function runs on jan alone, yet each line finds its own employee and gets the
            // May period.
            host.Run(typeof(Pracownik), "Importuj dodatki", jan, p => { var d = (FunkcjaImportujDodatki.ImportDodatkiParms)p; d.Sciezka = plik; d.Okres = FromTo.Month(Maj); });

            var dodatki = Kadry.Dodatki.ToList();
            Assert.Equal(new[] { jan, ewa }, dodatki.Select(d => d.Pracownik));
            Assert.Equal(new[] { 250.50m, 100m }, dodatki.Select(d => d.Last.Podstawa.Value));
            Assert.All(dodatki, d => Assert.Equal((premia, FromTo.Month(Maj)), (d.Last.Element, d.Last.Okres)));
        }

        [Fact]
        public void WpiszStawke_WritesTheMonthsRateHoursAndPay_AndAddsThePayToTheContract()
        {
            var p = PracownikZUmowa(out var umowa);

            // 30 per hour for 100 hours gives 3000, written for May with the rate and the hours.
            // The contract's 1000 grows by 3000 to 4000.
            host.Run(typeof(Pracownik), "Wpisz stawkę", p, x => { var g = (FunkcjailoscGodzin.IloscGodzinParms)x; g.Miesiac = new YearMonth(Maj); g.Stawka = 30m; g.IloscGodzin = 100; });

            Assert.Equal(new object[] { new Currency(30m), 100m, new Currency(3000m) }, new[] { "Stawka", "IloscGodzin", "KwotaWyplaty" }.Select(f => p.Features[f, Maj]));
            Assert.Equal(4000m, umowa.Wartosc.Value);
        }

        [Fact]
        public void PracownikStawki_ShowsTheRateHoursPayAndContractOfTheListsMonth()
        {
            var p = PracownikZUmowa(out var umowa);
            // The rate is dated 1 May and the hours and pay 10 May, and the worker must still find
            // all three for the list's period of May.
            p.Features["Stawka", Maj] = new Currency(30m);
            p.Features["IloscGodzin", Maj.AddDays(9)] = 100m;
            p.Features["KwotaWyplaty", Maj.AddDays(9)] = new Currency(3000m);
            var cx = host.NewContext();
            // The list's period reaches the worker through these parameters in the context.
            cx.Set(new KadryPracownicyViewInfo.PrParams(cx) { Okres = FromTo.Month(Maj) });

            var w = (PracownikStawkiWorker)host.Extender("PracownikStawkiWorker", cx, p);

            Assert.Equal((30m, 100m, 3000m), (w.Stawka.Value, w.IloscGodzin, w.KwotaWyplaty.Value));
            Assert.Same(umowa, w.UmowaBiezaca);
        }

        [Fact]
        public void PrzeanalizujNumeryDok_ListsTheGaps_PerSeries_OrWithCorrectionsApart()
        {
            // The results are built directly, with no import run, so only the gap analysis is
            // exercised.
            var gp = new RezultatImportuGP(host.NewContext(), FromTo.Empty, null, default, null, true);
            foreach (var n in new[] { "1/05/2024", "3/05/2024", "6/05/2024", "FV/9/2024", "FV/7/2024", "PA/1/2024", "PA/3/2024" }) gp.DodajDok(n, false);
            var xml = new RezultatImportu(host.NewContext(), dir, null);
            // Numbers 8, 3 and 5 of 2024 leave 4, 6 and 7, and BRAK adds nothing to the gaps.
            foreach (var n in new[] { "8/2024", "3/2024", "5/2024", "BRAK" }) xml.DodajDok(n, false);
            // Corrections are passed with true and analysed apart: 4 and 1 leave 2 and 3.
            foreach (var n in new[] { "4/K/2024", "1/K/2024" }) xml.DodajDok(n, true);

            gp.PrzeanalizujNumeryDok();
            xml.PrzeanalizujNumeryDok();

            // The GP result groups numbers by series, with the running number replaced by *.
            Assert.Equal(new[] { "*/05/2024 2,4,5,", "FV/*/2024 8,", "PA/*/2024 2," }, gp.BrakiNumeracji.Select(b => b.Seria + " " + b.Numery));
            Assert.Equal(("4,6,7,", "2,3,"), (xml.BrakujaceNumery, xml.BrakujaceKorekty));
        }

        [Fact]
        public void VatLines_TakeTheRegistersRate_ByPercentOrByDepartment()
        {
            // Added before either import, which sees a header of customer 0 and a GoPOS document
            // with no customer.
            Knt("OSOBA.FIZYCZNA", "", "Osoba fizyczna");
            // Lines at 8 percent in department 100, at 0 percent in department 400 and at 23
            // percent in department 691.
            ImportXml(new[] { Nag(1, "1/2024", 0) }, Poz(1, 100, 8, 300), Poz(1, 400, 0, 200), Poz(1, 691, 23, 100));
            ImportGP(Doc(1, "1/05/2024", null, 23, 0));

            var stawki = Core.DefStawekVat.ToList();
            // The XML import runs first, so its entry comes first. Rate indexes follow Stawki's
            // order of 23, 8, 5, 0, ZW and NP.
            var hotel = Wpisy<SprzedazEwidencja>()[0].NagEwidencjiVAT.Elementy.Select(e => (stawki.IndexOf(e.DefinicjaStawki), e.Rodzaj));
            var gopos = Wpisy<SprzedazEwidencja>()[1].NagEwidencjiVAT.Elementy.Select(e => (stawki.IndexOf(e.DefinicjaStawki), e.Rodzaj));
            // The hotel lines map to 8 percent, 0 percent and NP. The last takes NP by its
            // department although its code says 23.
            Assert.Equal(new[] { (1, RodzajZakupuVAT.ZakupKrajowy), (3, RodzajZakupuVAT.ZakupMiedzynarodowy), (5, RodzajZakupuVAT.Inny) }, hotel);
            // GoPOS rate 23 gives the 23 percent rate and rate 0 gives ZW, both of kind Krajowy.
            Assert.Equal(new[] { (0, RodzajZakupuVAT.Krajowy), (4, RodzajZakupuVAT.Krajowy) }, gopos);
        }
    }
}
