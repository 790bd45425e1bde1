/*
 * Reads three import sources into typed tables of one data set: the MC text file line by line into
 * Import, the first sheet of a GP workbook into GPImport, and a supplier csv into GPKnt. Wiersz
 * and Tabela<T> supply the typing. Tabela builds one column per property of its row type, and
 * Wiersz's getters and setters address the column named after the calling property. Every read
 * appends rows and never clears a table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using OfficeOpenXml;

namespace tordeNor
{
    /// <summary>
    /// Import data for the MC and GP purchase actions: Import from the ";"-separated MC file,
    /// GPImport from an xlsx sheet, GPKnt from a ";"-separated csv of suppliers.
    /// </summary>
    public class dsImportMC : DataSet
    {
        public Tabela<ImportRow> Import { get; } = new Tabela<ImportRow>("Import", b => new ImportRow(b));
        public Tabela<GPImportRow> GPImport { get; } = new Tabela<GPImportRow>("GPImport", b => new GPImportRow(b));
        public Tabela<GPKntRow> GPKnt { get; } = new Tabela<GPKntRow>("GPKnt", b => new GPKntRow(b));

        public dsImportMC()
        {
            Tables.Add(Import);
            Tables.Add(GPImport);
            Tables.Add(GPKnt);
        }

        /// <summary>
        /// "N;NIP;Numer;Data;DokId;DataPlat;Wartosc" opens a document, "V;Konto;Stawka;Netto;VAT"
        /// adds its VAT line; dates yyyy-MM-dd, decimal point ".".
        /// </summary>
        public void CzytajPlik(string path)
        {
            var ci = CultureInfo.InvariantCulture;
            foreach (string linia in File.ReadAllLines(path))
            {
                // Blank lines are skipped. A short line throws IndexOutOfRangeException, and a bad
                // number or date throws FormatException. Either stops the read, with the rows read
                // so far already added.
                if (linia.Trim() == "") continue;
                string[] p = linia.Split(';');
                ImportRow r = Import.NewRow();
                r.Typ = p[0].Trim();
                // Any type other than N is read as a VAT line. For example,
                // "V;400;23;100.00;23.00" gives Konto 400, Stawka 23, Wartosc 100 and WartoscVat
                // 23. Columns a line does not set keep their defaults.
                if (r.Typ == "N")
                {
                    r.Kontrahent = p[1];
                    r.DokNumer = p[2];
                    r.Data = DateTime.Parse(p[3], ci);
                    r.DokId = int.Parse(p[4]);
                    r.DataPlat = DateTime.Parse(p[5], ci);
                    r.Wartosc = decimal.Parse(p[6], ci);
                }
                else
                {
                    r.Konto = p[1];
                    r.Stawka = decimal.Parse(p[2], ci);
                    r.Wartosc = decimal.Parse(p[3], ci);
                    r.WartoscVat = decimal.Parse(p[4], ci);
                }
                Import.Rows.Add(r);
            }
        }

        public void CzytajPlikGP(string path)
        {
            // Only the first worksheet is read, and a workbook with no sheets makes First throw.
            using (var pakiet = new ExcelPackage(new FileInfo(path)))
                GPImport.CzytajArkusz(pakiet.Workbook.Worksheets.First());
        }

        /// <summary>
        /// Header row names the columns; no quoting.
        /// </summary>
        public void CzytajKntPlik(string path)
        {
            // An empty file throws at linie[0], since the header line is required.
            string[] linie = File.ReadAllLines(path);
            string[] naglowki = linie[0].Split(';');
            foreach (string linia in linie.Skip(1))
            {
                if (linia.Trim() == "") continue;
                string[] p = linia.Split(';');
                GPKntRow r = GPKnt.NewRow();
                // Values pair with headers by position. Header names that are not columns are
                // ignored. A line with fewer or more fields than headers sets only the common
                // positions, and the rest keep "".
                for (int k = 0; k < naglowki.Length && k < p.Length; k++)
                    if (GPKnt.Columns.Contains(naglowki[k].Trim()))
                        r[naglowki[k].Trim()] = p[k].Trim();
                GPKnt.Rows.Add(r);
            }
        }

        /// <summary>
        /// An N line fills Kontrahent, DokNumer, both dates, DokId and Wartosc. A V line fills
        /// Konto, Stawka, Wartosc and WartoscVat.
        /// </summary>
        public class ImportRow : Wiersz
        {
            internal ImportRow(DataRowBuilder b) : base(b) { }
            public string Typ { get => G<string>(); set => S(value); }
            public string Kontrahent { get => G<string>(); set => S(value); }
            public string DokNumer { get => G<string>(); set => S(value); }
            public string Konto { get => G<string>(); set => S(value); }
            public DateTime Data { get => G<DateTime>(); set => S(value); }
            public DateTime DataPlat { get => G<DateTime>(); set => S(value); }
            public int DokId { get => G<int>(); set => S(value); }
            public decimal Wartosc { get => G<decimal>(); set => S(value); }
            public decimal WartoscVat { get => G<decimal>(); set => S(value); }
            public decimal Stawka { get => G<decimal>(); set => S(value); }
        }

        /// <summary>
        /// CzytajArkusz matches these property names against the sheet's header texts.
        /// </summary>
        public class GPImportRow : Wiersz
        {
            internal GPImportRow(DataRowBuilder b) : base(b) { }
            public string Kontrahent { get => G<string>(); set => S(value); }
            public string Numer { get => G<string>(); set => S(value); }
            public string Magazyny { get => G<string>(); set => S(value); }
            public DateTime Data { get => G<DateTime>(); set => S(value); }
            public decimal Netto0 { get => G<decimal>(); set => S(value); }
            public decimal Netto5 { get => G<decimal>(); set => S(value); }
            public decimal Brutto5 { get => G<decimal>(); set => S(value); }
            public decimal Netto8 { get => G<decimal>(); set => S(value); }
            public decimal Brutto8 { get => G<decimal>(); set => S(value); }
            public decimal Netto23 { get => G<decimal>(); set => S(value); }
            public decimal Brutto23 { get => G<decimal>(); set => S(value); }
        }

        public class GPKntRow : Wiersz
        {
            internal GPKntRow(DataRowBuilder b) : base(b) { }
            public string Nazwa { get => G<string>(); set => S(value); }
            public string NIP { get => G<string>(); set => S(value); }
            public string Ulica { get => G<string>(); set => S(value); }
            public string KodP { get => G<string>(); set => S(value); }
            public string Miasto { get => G<string>(); set => S(value); }
        }
    }

    /// <summary>
    /// Typed row: each public property is the column of the same name.
    /// </summary>
    public class Wiersz : DataRow
    {
        internal Wiersz(DataRowBuilder b) : base(b) { }
        /// <summary>The column's value; a database null throws StrongTypingException, as generated typed rows do.</summary>
        protected T G<T>([CallerMemberName] string kolumna = null)
        {
            // kolumna is the calling property's name through CallerMemberName, so each property
            // reads the column of its own name. Convert.ChangeType then converts the stored value,
            // for example an int column read through a decimal property.
            if (IsNull(kolumna))
                throw new StrongTypingException("Kolumna " + kolumna + " w tabeli " + Table.TableName + " jest pusta (DBNull).", null);
            return (T)Convert.ChangeType(this[kolumna], typeof(T));
        }
        /// <summary>
        /// Writes the column named after the calling setter. The column's type decides whether
        /// DataRow accepts the value.
        /// </summary>
        protected void S(object wartosc, [CallerMemberName] string kolumna = null) => this[kolumna] = wartosc;
    }

    /// <summary>
    /// Typed table of T rows; unless filled from a query, its columns are T's properties, defaulting to "" or 0.
    /// </summary>
    public class Tabela<T> : DataTable, IEnumerable<T> where T : Wiersz
    {
        /// <summary>
        /// The factory this table uses to build each row as a T.
        /// </summary>
        readonly Func<DataRowBuilder, T> nowy;

        public Tabela(string nazwa, Func<DataRowBuilder, T> nowy, bool kolumny = true) : base(nazwa)
        {
            this.nowy = nowy;
            // With kolumny false the table starts without columns and takes its schema from
            // whatever fills it, as the query-filled tables of dsKsiegowosc do. DeclaredOnly keeps
            // inherited DataRow and Wiersz properties out of the columns.
            if (kolumny)
                foreach (PropertyInfo p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    Columns.Add(p.Name, p.PropertyType).DefaultValue = p.PropertyType == typeof(string) ? "" : Activator.CreateInstance(p.PropertyType);
        }

        /// <summary>
        /// These two overrides make the table create T rows, so NewRow results, added rows and rows
        /// from Fill can all be cast to T.
        /// </summary>
        protected override Type GetRowType() => typeof(T);
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => nowy(builder);
        public new T NewRow() => (T)base.NewRow();
        public int Count => Rows.Count;
        public T this[int i] => (T)Rows[i];
        public IEnumerator<T> GetEnumerator() => Rows.Cast<T>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Adds the sheet's rows below its header row, matching header texts to column names
        /// (case ignored); rows failing the condition or with no values are skipped.
        /// </summary>
        public void CzytajArkusz(ExcelWorksheet arkusz, Func<T, bool> warunek = null)
        {
            // A sheet with no cells has no Dimension and adds nothing.
            if (arkusz.Dimension == null) return;
            // Row 1 holds the headers, and data starts at row 2.
            for (int w = 2; w <= arkusz.Dimension.End.Row; w++)
            {
                T r = NewRow();
                bool pusty = true;
                for (int k = 1; k <= arkusz.Dimension.End.Column; k++)
                {
                    // The column name lookup ignores case and returns null for an unknown header.
                    // Such columns and empty cells are skipped, which leaves the column default in
                    // place.
                    DataColumn c = Columns[arkusz.Cells[1, k].Text.Trim()];
                    ExcelRange kom = arkusz.Cells[w, k];
                    if (c == null || kom.Value == null) continue;
                    // EPPlus converts dates and decimals. Every other column receives the trimmed
                    // display text.
                    r[c] = c.DataType == typeof(DateTime) ? kom.GetValue<DateTime>() : c.DataType == typeof(decimal) ? kom.GetValue<decimal>() : (object)kom.Text.Trim();
                    pusty = false;
                }
                // A row is added only if at least one matched cell had a value, and only if
                // warunek, which sees the filled row, accepts it.
                if (!pusty && (warunek == null || warunek(r))) Rows.Add(r);
            }
        }
    }
}
