using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Host;
using Soneta.Business;
using Soneta.Types;
using SqlServer;
using tordeNor.Rozliczenia;
using Xunit;

namespace tordeNor.Tests
{
    /// <summary>
    /// The hotel system's database of a test: the SQL Server stand-in on a free port over a SQLite file in
    /// the temp folder, with the schema and the test's rows, and the add-in's settings written through
    /// CfgTordeNorender as the host's settings page would.
    /// </summary>
    public sealed class HotelDatabase : IDisposable
    {
        public const string Schema =
            "create table Naglowki (Id int, Numer nvarchar(30), KntId int default 0, KorektaId int default 0, OpisDok nvarchar(100) default '', KorOpisDok nvarchar(100) default '', " +
            "DataWystawienia datetime, DataSprzedazy datetime, DataParagonu datetime, kasjer nvarchar(30) default '', PunktSprzedazy nvarchar(30) default '', SposobZaplaty nvarchar(30) default '', " +
            "RozliczonoZaliczke decimal(18,2) default 0, WartoscZaliczekWRezerwacji decimal(18,2) default 0, KorNrDokumentu nvarchar(30) default '', Segment nvarchar(30) default '', JpkKody nvarchar(50) default '', " +
            "Nazwisko nvarchar(100) default '', NIP nvarchar(20) default '', Razem decimal(18,2) default 0, KodKraju nvarchar(2) default '', KodPocztowy nvarchar(10) default '', Miejscowosc nvarchar(50) default '', " +
            "UlicaNumer nvarchar(80) default '', NrRezerwacji nvarchar(20) default '');\n" +
            "create table Elementy (NagId int, Netto decimal(18,2) default 0, VAT decimal(18,2) default 0, Stawka nvarchar(3) default '23', JpkGtu int default 0, Grupa nvarchar(30) default '', " +
            "Opis nvarchar(100) default '', TwrId int default 0, Konto nvarchar(30) default '', ZaliczkaNetto decimal(18,2) default 0, ZaliczkaVAT decimal(18,2) default 0);\n" +
            "create table Platnosci (NagId int, TworzRozrachunek bit default 0, Kwota decimal(18,2) default 0, Sposob nvarchar(30) default '', Termin datetime, Zaplacono bit default 0);\n" +
            "create table dbo.BaniaRozliczenia (Zaplataid int, BSId int, KorektaId int, Data datetime);\n";

        readonly TdsServer server = new TdsServer();
        readonly string file = Path.Combine(Path.GetTempPath(), "hotel" + Guid.NewGuid().ToString("N") + ".db");
        readonly string connection;

        /// <summary>rows: the test's insert statements, run after the schema.</summary>
        public HotelDatabase(Session session, string rows)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server.Start(port, file);
            var cfg = new CfgTordeNorender
            {
                Session = session,
                SerwerSQL = "127.0.0.1," + port,
                SerwerBaza = "Hotel",
                SerwerUser = "ksiegowosc",
                SerwerHaslo = "haslo",
                NagQuery = "select * from Naglowki where DataWystawienia >= @DataOd and DataWystawienia <= @DataDo",
                ElemQuery = "select * from Elementy where NagId = @Id",
                PlatQuery = "select * from Platnosci where NagId = @Id"
            };
            connection = $"Data Source={cfg.SerwerSQL};Initial Catalog={cfg.SerwerBaza};User ID={cfg.SerwerUser};Password={cfg.SerwerHaslo};Encrypt=False;Connect Timeout=5";
            Execute(Schema + rows);
        }

        public object Execute(string sql)
        {
            using (var c = new SqlConnection(connection))
            {
                c.Open();
                return new SqlCommand(sql, c).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            server.Stop();
            SqlConnection.ClearAllPools();
            File.Delete(file);
        }
    }

    public class SqlServerTests
    {
        const string Rows =
            "insert into Naglowki (Id, Numer, DataWystawienia, DataSprzedazy, Razem, NrRezerwacji) values (1, 'A/1', '2026-01-01 00:00:00', '2026-01-01 00:00:00', 100, 'R1'), " +
            "(2, 'A/2', '2026-01-31 00:00:00', null, 123.45, 'R2'), (3, 'A/3', '2026-02-01 00:00:00', null, 50, 'R1'), (4, 'A/4', '2025-12-31 00:00:00', null, 100, 'R1');\n" +
            "insert into Elementy (NagId, Netto, VAT, Stawka, Opis) values (2, 100, 23, '23', 'Nocleg'), (2, 0.42, 0.03, '8', 'Śniadanie'), (1, 81.3, 18.7, '23', 'Sala');\n" +
            "insert into Platnosci (NagId, TworzRozrachunek, Kwota, Sposob, Termin) values (2, 1, 123.45, 'przelew', '2026-02-14 00:00:00'), (1, 0, 100, 'gotówka', null);\n" +
            "insert into dbo.BaniaRozliczenia values (7, 1, 0, '2026-01-10 00:00:00'), (7, 2, 0, '2026-01-10 00:00:00'), (8, 3, 0, '2026-01-20 00:00:00');";

        [Fact]
        public void HotelDocuments_OfThePeriodAndOfAHeader_AreReadThroughTheSettings()
        {
            var host = new AddInHost();
            using (new HotelDatabase(host.Session, Rows))
            {
                var ds = new dsKsiegowosc();
                ds.Init(host.NewContext());

                ds.GetNaglowki(FromTo.Month(2026, 1));
                var nag = ds.Naglowki.Single(n => n.Id == 2);
                ds.GetNaglowekIngfo(nag);

                Assert.Equal(new[] { "A/1", "A/2" }, ds.Naglowki.Select(n => n.Numer));
                Assert.Equal(123.45m, nag.Razem);
                Assert.Equal(new DateTime(2026, 1, 31), nag.DataWystawienia);
                Assert.Throws<StrongTypingException>(() => nag.DataSprzedazy);
                Assert.Equal(new[] { "Nocleg", "Śniadanie" }, ds.Elementy.Select(e => e.Opis));
                Assert.Equal(123.45m, ds.SumaElementowBrutto);
                Assert.True(ds.MaPrzelew);
                Assert.Equal(new DateTime(2026, 2, 14), ds.Platnosci.Single().Termin);
                Assert.Equal(1, ds.Platnosci.Single().TworzRozrachunek);
            }
        }

        [Fact]
        public void HeaderLookups_WrapNagQuery_ByNumbersAndByReservationAndTotal()
        {
            var host = new AddInHost();
            using (new HotelDatabase(host.Session, Rows))
            {
                var ds = new dsKsiegowosc();
                ds.Init(host.NewContext());

                ds.GetDoksByNumers("('A/3','A/4')");
                var numery = ds.Naglowki.Select(n => n.Id).ToArray();
                ds.Naglowki.Clear();
                var rezerwacja = ds.GetNaglowekRezerwacjaCM("R1", 100m, new DateTime(2026, 1, 15));
                var brak = ds.GetNaglowekRezerwacjaCM("R1", 99m, new DateTime(2026, 1, 15));

                Assert.Equal(new[] { 3, 4 }, numery);
                Assert.Equal(1, rezerwacja.Id);
                Assert.Null(brak);
            }
        }

        [Fact]
        public void ReloadsDelete_RemovesThePaymentsRows_AndARefusedStatementThrows()
        {
            var host = new AddInHost();
            using (new HotelDatabase(host.Session, Rows))
            {
                var ds = new dsRozliczenia();
                ds.Init(host.NewContext());
                ds.PolaczSql();
                var cmd = new SqlCommand("delete dbo.BaniaRozliczenia where Zaplataid = @zaplataId", ds.conn);
                cmd.Parameters.AddWithValue("@zaplataId", 7);

                int usuniete = cmd.ExecuteNonQuery();

                Assert.Equal(2, usuniete);
                Assert.Single(ds.GetRozliczenia(FromTo.Month(2026, 1), RozliczeniaProfitExtender.RodzajListyType.Wszystko, host.Session));
                Assert.Throws<SqlException>(() => new SqlCommand("delete dbo.Brak where Zaplataid = 7", ds.conn).ExecuteNonQuery());
                ds.conn.Dispose();
            }
        }
    }
}
