/*
 * Reads, for a date range, the links between payments and hotel documents from
 * dbo.BaniaRozliczenia, turns them into session objects and keeps those that match the chosen kind
 * of list. Init must run first, because GetRozliczenia reads with the connection string it stores.
 * GetRozliczenia passes that string to dsKsiegowosc.Wczytaj and does not use conn, the connection
 * that PolaczSql opens. Both document ids of each row are matched to document entries by their
 * SprFidelioId feature, and the payment id is looked up in the KasaModule payments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.Kasa;
using Soneta.Types;

namespace tordeNor.Rozliczenia
{
    /// <summary>
    /// Links between bank payments and hotel documents kept in dbo.BaniaRozliczenia of the hotel
    /// system's database (written by FunkcjaWybierzDokumentBSRaport.UstawZaplataBS).
    /// </summary>
    public class dsRozliczenia
    {
        /// <summary>
        /// One link: the entry of the hotel document, the entry of the document it corrects, and
        /// the payment; each is null when it is not in the database.
        /// </summary>
        public class DravonixRozliczenia
        {
            public DokEwidencji Dokument { get; set; }
            public DokEwidencji Dokument2 { get; set; }
            public Zaplata Zaplata { get; set; }
        }

        string polaczenie;
        public SqlConnection conn;

        public void Init(Context cx)
        {
            // Without this call polaczenie stays null, and both PolaczSql and GetRozliczenia then
            // work with no connection string.
            polaczenie = dsKsiegowosc.Polaczenie(cx);
        }

        public void PolaczSql()
        {
            conn = new SqlConnection(polaczenie);
            conn.Open();
        }

        public List<DravonixRozliczenia> GetRozliczenia(FromTo okres, RozliczeniaProfitExtender.RodzajListyType rodzaj, Session ses)
        {
            var t = new DataTable();
            // Both ends of the period are included. FromTo is cast to DateTime to fill the SQL
            // parameters.
            dsKsiegowosc.Wczytaj(polaczenie, t, "select Zaplataid, BSId, KorektaId from dbo.BaniaRozliczenia where Data >= @DataOd and Data <= @DataDo",
                "@DataOd", (DateTime)okres.From, "@DataDo", (DateTime)okres.To);

            // Gathers the BSId and KorektaId of every row, leaves out zeros and keeps each id
            // once. For example, rows (5, 0) and (5, 7) give [5, 7], so all documents are loaded
            // in a single call.
            var ids = t.Rows.Cast<DataRow>().SelectMany(r => new[] { Convert.ToInt32(r["BSId"]), Convert.ToInt32(r["KorektaId"]) }).Where(i => i != 0).Distinct().ToArray();
            var dokumenty = new Dictionary<int, DokEwidencji>();
            foreach (DokEwidencji d in FunkcjaWybierzDokumentBSRaport.Dokumenty(ses, ids))
                dokumenty[(int)d.Features["SprFidelioId"]] = d;
            var km = KasaModule.GetInstance(ses);

            var lista = new List<DravonixRozliczenia>();
            foreach (DataRow r in t.Rows)
            {
                DokEwidencji dok, dok2;
                // TryGetValue leaves null when no entry was loaded for the id, which includes the
                // id 0 left out above.
                dokumenty.TryGetValue(Convert.ToInt32(r["BSId"]), out dok);
                dokumenty.TryGetValue(Convert.ToInt32(r["KorektaId"]), out dok2);
                Zaplata zap = km.Zaplaty[Convert.ToInt32(r["Zaplataid"])];

                // A payment that is not found counts as not settled.
                bool rozliczona = zap != null && zap.Rozliczono;
                // && binds tighter than ||, so each line is a separate alternative. Nierozliczone
                // also takes rows with no payment found. TylkoDokument needs the document found
                // and the payment missing. Dokument2 plays no part in the choice.
                if (rodzaj == RozliczeniaProfitExtender.RodzajListyType.Wszystko
                    || rodzaj == RozliczeniaProfitExtender.RodzajListyType.Rozliczone && rozliczona
                    || rodzaj == RozliczeniaProfitExtender.RodzajListyType.Nierozliczone && !rozliczona
                    || rodzaj == RozliczeniaProfitExtender.RodzajListyType.TylkoDokument && dok != null && zap == null
                    || rodzaj == RozliczeniaProfitExtender.RodzajListyType.TylkoZaplata && zap != null && dok == null)
                    lista.Add(new DravonixRozliczenia { Dokument = dok, Dokument2 = dok2, Zaplata = zap });
            }
            return lista;
        }
    }
}
