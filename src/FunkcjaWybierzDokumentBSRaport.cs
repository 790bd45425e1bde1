using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.Kasa;

namespace tordeNor
{
    /// <summary>
    /// Links hotel document headers to a bank payment (features "BSIds"/"BSId" and rows of
    /// dbo.BaniaRozliczenia) and settles the payment with the register entries of those headers.
    /// </summary>
    public static class FunkcjaWybierzDokumentBSRaport
    {
        /// <summary>
        /// Hotel sales entries (definition "FID") whose "SprFidelioId" is one of ids.
        /// </summary>
        internal static List<DokEwidencji> Dokumenty(Session ses, int[] ids)
        {
            var cm = CoreModule.GetInstance(ses);
            var FpDef = cm.DefDokumentow.WgSymbolu["FID"];
            return cm.DokEwidencja.WgDefinicja[FpDef][new FieldCondition.In("Features.SprFidelioId", ids)].ToList();
        }

        /// <summary>
        /// Ids are stored as "5|9|"; with dolacz they are added to the earlier list (without
        /// repeats) and the earlier rows stay, otherwise both are replaced. "BSId" is the first id,
        /// 0 when there is none.
        /// </summary>
        public static void UstawZaplataBS(Zaplata zaplata, dsKsiegowosc.NaglowkiRow[] naglowki, Context cx, bool dolacz, bool zDialogu)
        {
            string ids = dolacz ? (string)zaplata.Features["BSIds"] ?? "" : "";
            var nowe = new List<dsKsiegowosc.NaglowkiRow>();
            foreach (var nag in naglowki)
            {
                if (("|" + ids).Contains("|" + nag.Id + "|"))
                    continue;
                ids += nag.Id + "|";
                nowe.Add(nag);
            }

            using (ITransaction t = zaplata.Session.Logout(true))
            {
                zaplata.Features["BSIds"] = ids;
                zaplata.Features["BSId"] = FunkcjaRozrachujPrzdplatyProfitroom.GetIds(ids)[0];
                t.CommitUI();
            }

            var ds = new Rozliczenia.dsRozliczenia();
            ds.Init(cx);
            ds.PolaczSql();
            using (ds.conn)
            {
                if (!dolacz)
                {
                    var cmd = new SqlCommand("delete from dbo.BaniaRozliczenia where Zaplataid = @Zaplataid", ds.conn);
                    cmd.Parameters.AddWithValue("@Zaplataid", zaplata.ID);
                    cmd.ExecuteNonQuery();
                }
                foreach (var nag in nowe)
                {
                    var cmd = new SqlCommand("insert into dbo.BaniaRozliczenia (Zaplataid, BSId, KorektaId, Data) values (@Zaplataid, @BSId, @KorektaId, @Data)", ds.conn);
                    cmd.Parameters.AddWithValue("@Zaplataid", zaplata.ID);
                    cmd.Parameters.AddWithValue("@BSId", nag.Id);
                    cmd.Parameters.AddWithValue("@KorektaId", nag.KorektaId);
                    cmd.Parameters.AddWithValue("@Data", (DateTime)zaplata.DataDokumentu);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Settles every unsettled payment of the linked entries against the bank payment, each in
        /// its own transaction.
        /// </summary>
        public static void RozliczZaplate(Zaplata zaplata)
        {
            var ids = new List<int>(FunkcjaRozrachujPrzdplatyProfitroom.GetIds((string)zaplata.Features["BSIds"] ?? ""));
            ids.RemoveAll(i => i == 0);
            KasaModule KM = KasaModule.GetInstance(zaplata.Session);
            foreach (DokEwidencji dok in Dokumenty(zaplata.Session, ids.ToArray()))
                foreach (Platnosc plat in dok.Platnosci)
                {
                    if (!plat.Rozliczono && !zaplata.Rozliczono)
                        using (ITransaction t = zaplata.Session.Logout(true))
                        {
                            RozliczenieSP p = new RozliczenieSP(plat, zaplata);
                            KM.RozliczeniaSP.AddRow(p);
                            t.CommitUI();
                        }
                }
        }
    }
}
