using System;
using System.Data;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using Soneta.Types;

namespace tordeNor
{
    /// <summary>
    /// Bank transfers read from xlsx sheets whose header row names the columns Data, Tytulem and
    /// NrFaktury (invoices ";"-separated).
    /// </summary>
    public class dsImportPrzelewyPrzedplaty : DataSet
    {
        public Tabela<PrzelewyRow> Przelewy { get; } = new Tabela<PrzelewyRow>("Przelewy", b => new PrzelewyRow(b));

        public dsImportPrzelewyPrzedplaty()
        {
            Tables.Add(Przelewy);
        }

        /// <summary>
        /// Reads the first iloscArkuszy sheets, keeping rows dated within zakresDat.
        /// </summary>
        public void readFile(string path, FromTo zakresDat, int iloscArkuszy)
        {
            using (var pakiet = new ExcelPackage(new FileInfo(path)))
                foreach (ExcelWorksheet arkusz in pakiet.Workbook.Worksheets.Take(iloscArkuszy))
                    Przelewy.CzytajArkusz(arkusz, r => zakresDat == FromTo.All || zakresDat.Contains((Date)r.Data));
        }

        /// <summary>
        /// ProfitRoom export: same columns, first sheet, every row.
        /// </summary>
        public void readProfitRoomFile(string path)
        {
            readFile(path, FromTo.All, 1);
        }

        public class PrzelewyRow : Wiersz
        {
            internal PrzelewyRow(DataRowBuilder b) : base(b) { }
            public DateTime Data { get => G<DateTime>(); set => S(value); }
            public string Tytulem { get => G<string>(); set => S(value); }
            public string NrFaktury { get => G<string>(); set => S(value); }
        }
    }
}
