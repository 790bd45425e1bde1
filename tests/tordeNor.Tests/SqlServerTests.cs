/*
 * Each test gets its own hotel database. The constructor reserves a free loopback port and starts
 * a TdsServer on it, backed by a uniquely named temp file. It then builds the connection string
 * from the add-in settings and runs the schema followed by the test's inserts in one batch.
 * Execute opens a new connection per call, and Dispose stops the server, clears pooled connections
 * and deletes the file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Soneta.Business;
using SqlServer;

namespace tordeNor.Tests
{
    /// <summary>
    /// The hotel system's database of a test: the SQL Server stand-in on a free port over a SQLite file in
    /// the temp folder, with the schema and the test's rows, and the add-in's settings written through
    /// CfgTordeNorender as the host's settings page would.
    /// </summary>
    public sealed class HotelDatabase : IDisposable
    {
        /// <summary>
        /// Every column except the key and date columns has a default, so a test's inserts need to
        /// name only the columns it checks.
        /// </summary>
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
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so tests running at the same time
        /// never share a database file.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), "hotel" + Guid.NewGuid().ToString("N") + ".db");
        readonly string connection;

        /// <summary>rows: the test's insert statements, run after the schema.</summary>
        public HotelDatabase(Session session, string rows)
        {
            // Binding to port 0 makes the operating system pick an unused port. The listener is
            // stopped right after so that the server can bind the same port.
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
            // Encryption is off for the local server. A 5-second timeout makes a server that
            // failed to start show up quickly instead of after the client's default 15 seconds.
            connection = $"Data Source={cfg.SerwerSQL};Initial Catalog={cfg.SerwerBaza};User ID={cfg.SerwerUser};Password={cfg.SerwerHaslo};Encrypt=False;Connect Timeout=5";
            // The schema goes first in the batch, so the test's inserts always find their tables.
            Execute(Schema + rows);
        }

        public object Execute(string sql)
        {
            using (var c = new SqlConnection(connection))
            {
                c.Open();
                // ExecuteScalar gives the first column of the first row, or null when the batch
                // returns no rows, as for create and insert statements.
                return new SqlCommand(sql, c).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // The server stops before pools are cleared, and the file is deleted last, once
            // nothing is serving from it.
            server.Stop();
            SqlConnection.ClearAllPools();
            File.Delete(file);
        }
    }
}
