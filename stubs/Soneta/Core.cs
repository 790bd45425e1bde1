// Stand-in for the host ERP's core module (Soneta.Core): document definitions, register entries, VAT rates and custom forms.
using System;
using System.Linq;
using Soneta.Business;
using Soneta.Core.DbTuples;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Types;

namespace Soneta.Core
{
    public class CoreModule : Module
    {
        public static CoreModule GetInstance(object o) => Get<CoreModule>(o);
        public DokEwidencjiTable DokEwidencja => Table<DokEwidencjiTable>();
        public DefinicjaDokumentuTable DefDokumentow => Table<DefinicjaDokumentuTable>();
        public DefinicjaStawkiVatTable DefStawekVat => Table<DefinicjaStawkiVatTable>();
        public ProceduraVATTable ProceduryVAT => Table<ProceduraVATTable>();
        public RelProceduraVATTable RelProceduryVAT => Table<RelProceduraVATTable>();
        public DbTupleDefinitionTable TuplesDefs => Table<DbTupleDefinitionTable>();
        public DbTupleTable Tuples => Table<DbTupleTable>();
        public DbTupleRelTable TuplesRelations => Table<DbTupleRelTable>();

        public class DokEwidencjiTable : Table<DokEwidencji>
        {
            public SubKey<DokEwidencji> WgDefinicja => SubKey("Definicja");
            public SubKey<DokEwidencji> WgNumeruDokumentu => SubKey("NumerDokumentu");
        }
        public class DefinicjaDokumentuTable : Table<DefinicjaDokumentu>
        {
            public Key<DefinicjaDokumentu> WgSymbolu => Key("Symbol");
            public SubKey<DefinicjaDokumentu> WgTypu => SubKey("TypDokumentu");
        }
        /// <summary>Rates are found by their value; the status and flag the callers pass do not narrow the search.</summary>
        public class DefinicjaStawkiVatTable : Table<DefinicjaStawkiVat>
        {
            public DefinicjaStawkiVat this[StatusStawkiVat status, Percent stawka, bool flag] => this.FirstOrDefault(d => d.Kod == null && d.Stawka.Equals(stawka));
            public DefinicjaStawkiVat NiePodlega => this.FirstOrDefault(d => d.Kod == "NP");
            public DefinicjaStawkiVat Zwolniona => this.FirstOrDefault(d => d.Kod == "ZW");
        }
        public class ProceduraVATTable : Table<ProceduraVAT> { public Key<ProceduraVAT> WgTypu => Key("Typ", "Kod"); }
        public class RelProceduraVATTable : Table<RelProceduraVAT> { }
        public class DbTupleDefinitionTable : Table<DbTupleDefinition> { public Key<DbTupleDefinition> WgNazwa => Key("Tabela", "Nazwa"); }
        public class DbTupleTable : Table<DbTuple> { public SubKey<DbTuple> WgDefinicja => SubKey("Definicja"); }
        public class DbTupleRelTable : Table<DbTupleRel>
        {
            public SubKey<DbTupleRel> WgHost => SubKey("Host");
            public SubKey<DbTupleRel> WgDefinicja => SubKey("Definicja");
        }

        public class DaneKontrahentaRow
        {
            public string EuVAT { get; set; }
        }
    }

    public enum StronaKsiegowania { None = 0, Wn = 1, Winien = 1, Debet = 1, Ma = 2, Kredyt = 2 }
    public enum TypDokumentu { HandlowyWeWy, SprzedażEwidencja }
    public enum DokEwidencjiDef { Sprzedaz, Zakup, KsiegaPrzychodowRozchodow }
    public enum StatusStawkiVat { Normalny, Opodatkowana, Towaru, Obowiązujący, Obowiazuje, Aktywna }
    public enum TypProceduryVAT { Kod, GTU, JPK }

    public class DefinicjaDokumentu : Row
    {
        public string Symbol { get; set; }
        public DokEwidencjiDef Typ { get; set; }
        public TypDokumentu TypDokumentu { get; set; }
        public override string ToString() => Symbol;
    }

    public class DefinicjaStawkiVat : Row
    {
        public DefinicjaStawkiVat(Percent stawka, string kod = null) { Stawka = stawka; Kod = kod; }
        public Percent Stawka { get; }
        public string Kod { get; }
    }

    public class ProceduraVAT : Row
    {
        public ProceduraVAT(TypProceduryVAT typ, string kod) { Typ = typ; Kod = kod; }
        public TypProceduryVAT Typ { get; }
        public string Kod { get; }
        public override string ToString() => Kod;
    }

    public class RelProceduraVAT : Row
    {
        public RelProceduraVAT(DokEwidencji dokument) { Dokument = dokument; }
        public DokEwidencji Dokument { get; }
        public ProceduraVAT Procedura { get; set; }
    }

    public enum StatusPodmiotu { Finalny, OsobaFizyczna }

    public class Adres
    {
        public string Ulica { get; set; } = "";
        public string NrDomu { get; set; } = "";
        public string NrLokalu { get; set; } = "";
        public string KodPocztowyS { get; set; } = "";
        public string Miejscowosc { get; set; } = "";
        public string KodKraju { get; set; } = "";
        /// <summary>"Ulica 12/3": the last word with a digit is the number, after a slash the flat.</summary>
        public void ParseUlicaNumer(string s)
        {
            s = (s ?? "").Trim();
            int i = s.LastIndexOf(' ');
            var nr = i < 0 ? "" : s.Substring(i + 1);
            if (!nr.Any(char.IsDigit)) { Ulica = s; NrDomu = NrLokalu = ""; return; }
            Ulica = s.Substring(0, i).Trim();
            var p = nr.Split('/');
            NrDomu = p[0];
            NrLokalu = p.Length > 1 ? p[1] : "";
        }
    }

    public enum StanEwidencji { Bufor, Wprowadzony, Predekretowany, Zatwierdzony, Zaksięgowany }

    public class ChangeInfo
    {
        public Operator Operator { get; set; }
        public DateTime Time { get; set; }
    }

    public class DokEwidencji : Row, IDokument
    {
        public new CoreModule Module => CoreModule.GetInstance(this);
        public DokEwidencji Ewidencja => this;
        public DefinicjaDokumentu Definicja { get; set; }
        public DokEwidencjiDef Typ { get; set; }
        public StanEwidencji Stan { get; set; }
        public string NumerDokumentu { get; set; }
        public Row Podmiot { get; set; }
        public CoreModule.DaneKontrahentaRow DaneKontrahenta { get; set; }
        public Date DataDokumentu { get; set; }
        Date? dataEwidencji;
        /// <summary>The host fills a new entry's register date from its receipt date.</summary>
        public Date DataEwidencji { get => dataEwidencji ?? DataWplywu; set => dataEwidencji = value; }
        public Date DataOperacji { get; set; }
        public Date DataWplywu { get; set; }
        public string Opis { get; set; }
        public Currency Wartosc { get; set; }
        public ProceduraVAT TypDokumentuJPK { get; set; }
        public ChangeInfo LastChangeInfo { get; set; } = new ChangeInfo();
        public SubTable<Platnosc> Platnosci => KasaModule.GetInstance(this).Platnosci.Where(p => p.Dokument == this);
        public SubTable<ElementOpisuEwidencji> OpisAnalityczny => new SubTable<ElementOpisuEwidencji>(() => KsiegaModule.GetInstance(this).OpisAnalityczny.OfType<ElementOpisuEwidencji>().Where(e => e.Dokument == this));
        public SubTable<RelProceduraVAT> ProceduryVAT => Module.RelProceduryVAT.Where(r => r.Dokument == this);
        /// <summary>The host gives a new entry one payment of its own: a receivable for a sale, else a liability.</summary>
        protected internal override void OnAdded() => KasaModule.GetInstance(this).Platnosci.AddRow(this is Soneta.EwidencjaVat.SprzedazEwidencja ? (Platnosc)new Naleznosc(this) : new Zobowiazanie(this));
    }

}
