// Stand-in for the host ERP's ledger (Soneta.Ksiega): periods, accounts, ledger entries, settlements, analytic descriptions.
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.EwidencjaVat;
using Soneta.Kasa;
using Soneta.Types;

namespace Soneta.Ksiega
{
    public class KsiegaModule : Module
    {
        public static KsiegaModule GetInstance(object o) => Get<KsiegaModule>(o);
        public OkresObrachunkowyTable OkresyObrach => Table<OkresObrachunkowyTable>();
        public KontoTable Konta => Table<KontoTable>();
        public Soneta.Ksiega.ZapisKsiegowyTable ZapisyKsiegowe => Table<Soneta.Ksiega.ZapisKsiegowyTable>();
        public DekretTable Dekrety => Table<DekretTable>();
        public RozliczenieKsiegoweTable RozliczeniaKS => Table<RozliczenieKsiegoweTable>();
        public OpisAnalitycznyTable OpisAnalityczny => Table<OpisAnalitycznyTable>();
        public PowiazanieSlownikoweTable PowiazaniaSlownikowe => Table<PowiazanieSlownikoweTable>();
        public class OkresObrachunkowyTable : Table<OkresObrachunkowy>
        {
            public Key<OkresObrachunkowy> WgSymbolu => Key("Symbol");
            public Key<OkresObrachunkowy> WgOkresu => Key((r, v) => r.Okres.Contains((Date)v[0]));
        }
        public class KontoTable : Table<KontoBase>
        {
            public Key<KontoBase> WgOkres => Key("Okres", "Symbol");
            public SubKey<KontoBase> WgOkresuNazwy => SubKey("Okres", "Nazwa");
        }
        public class ZapisKsiegowyTable : Table<ZapisKsiegowy> { public SubKey<ZapisKsiegowy> WgKonto => SubKey("Konto"); }
        public class DekretTable : Table<DekretBase> { }
        public class RozliczenieKsiegoweTable : Table<RozliczenieKsiegowe> { }
        public class OpisAnalitycznyTable : Table<ElemOpisuAnalitycznego> { }
        public class PowiazanieSlownikoweTable : Table<PowiazanieSlownikowe> { }
        public abstract class KontoBaseRow : Row { public new KsiegaModule Module => GetInstance(this); }
        public abstract class ZapisKsiegowyRow : Row
        {
            public new KsiegaModule Module => GetInstance(this);
            public DekretBase Dekret { get; set; }
        }
        public abstract class DekretBaseRow : Row { public DokEwidencji Ewidencja { get; set; } }
    }

    public class ZapisKsiegowyTable : KsiegaModule.ZapisKsiegowyTable { }

    /// <summary>The ledger entries' list, a registration target of workers.</summary>
    public class ZapisKsiegowyViews { }

    /// <summary>A revenue-and-expense book entry.</summary>
    public class PKEwidencja : DokEwidencji { }

    public class OkresObrachunkowy : Row
    {
        public string Symbol { get; set; }
        public FromTo Okres { get; set; }
    }

    public enum TypDziennika { Brak, Brudnopis, DecyzjaKsiegowania, Wystawienia }
    public enum TypElementuKsiegowalnego { Brak, Rozrachunkowy, Podmiot }

    public class KontoBase : KsiegaModule.KontoBaseRow
    {
        public OkresObrachunkowy Okres { get; set; }
        public string Symbol { get; set; }
        public string Nazwa { get; set; }
        public bool Syntetyczne { get; set; }
        public TypElementuKsiegowalnego ElementKsiegowalny { get; set; }
        public PowiazanieSlownikowe PowiazanieKontaSlownikowe => Module.PowiazaniaSlownikowe.Where(p => p.Konto == this).GetFirst();
        public SubTable<ZapisKsiegowy> Zapisy => Module.ZapisyKsiegowe.WgKonto[this];
    }

    public class Konto : KontoBase { }

    /// <summary>Links an account to a dictionary element (e.g. a contractor).</summary>
    public class PowiazanieSlownikowe : Row
    {
        public PowiazanieSlownikowe(KontoBase konto, Row element) { Konto = konto; Element = element; }
        public KontoBase Konto { get; }
        public Row Element { get; }
    }

    public class DekretBase : KsiegaModule.DekretBaseRow { }

    public class ZapisKsiegowy : KsiegaModule.ZapisKsiegowyRow
    {
        public KontoBase Konto { get; set; }
        public int Numer { get; set; }
        public StronaKsiegowania Strona { get; set; }
        public StronaKsiegowania StronaRozliczenia { get; set; }
        public Currency KwotaZapisu { get; set; }
        public Currency DoRozliczeniaSaldo { get; set; }
        public StanRozliczenia StanRozliczenia { get; set; }
        public Date Data { get; set; }
        public Date DataRozliczenia { get; set; } = Date.MaxValue;
        public string Opis { get; set; }
        public string NumerDokumentu { get; set; }
        public TypDziennika TypDziennika { get; set; }
        public Row ElementKsiegowalny { get; set; }
        public DefinicjaDokumentu DefinicjaEwidencji => Dekret?.Ewidencja?.Definicja;
        public SubTable<RozliczenieKsiegowe> Rozliczenia => Module.RozliczeniaKS.Where(r => r.Zapis1 == this || r.Zapis2 == this);
    }

    public abstract class RozliczenieKS : Row
    {
        public Date Data { get; set; }
        public Currency KwotaRozliczeniaZapisu { get; set; }
    }

    public class RozliczenieKsiegowe : RozliczenieKS
    {
        public RozliczenieKsiegowe(ZapisKsiegowy zapis1, ZapisKsiegowy zapis2) { Zapis1 = zapis1; Zapis2 = zapis2; }
        public ZapisKsiegowy Zapis1 { get; }
        public ZapisKsiegowy Zapis2 { get; }
        /// <summary>The host dates both entries settled, on the later entry's date.</summary>
        protected internal override void OnAdded() => Zapis1.DataRozliczenia = Zapis2.DataRozliczenia = Zapis1.Data > Zapis2.Data ? Zapis1.Data : Zapis2.Data;
    }

    public abstract class ElemOpisuAnalitycznego : Row
    {
        public string Wymiar { get; set; }
        public string Symbol { get; set; }
        public string Opis { get; set; }
        public Currency Kwota { get; set; }
    }

    public class ElementOpisuEwidencji : ElemOpisuAnalitycznego
    {
        public ElementOpisuEwidencji(DokEwidencji dokument) { Dokument = dokument; }
        public DokEwidencji Dokument { get; }
    }

    public class ElementOpisuZrodla : ElemOpisuAnalitycznego
    {
        public ElementOpisuZrodla(Zaplata zrodlo) { Zrodlo = zrodlo; }
        public Zaplata Zrodlo { get; }
    }

    /// <summary>Pre-posts a register entry: the result is a posting of that entry, and the entry is pre-posted.</summary>
    public class ManagerKsiegowan
    {
        readonly Context context;
        public ManagerKsiegowan(Context context) { this.context = context; }
        public DokEwidencji Ewidencja { get; set; }
        public DekretBase Predekretuj()
        {
            var d = new DekretBase { Ewidencja = Ewidencja };
            KsiegaModule.GetInstance(context).Dekrety.AddRow(d);
            Ewidencja.Stan = StanEwidencji.Predekretowany;
            return d;
        }
    }

    /// <summary>An account's turnover; PerSaldo is its balance (Wn − Ma) from its entries up to the period's end.</summary>
    public class ObrotyKontaWorker
    {
        public class Params : ContextBase
        {
            public Params(Context context) : base(context) { }
            public bool Bufor { get; set; }
            public FromTo Okres { get; set; }
        }
        public KontoBase Konto { get; set; }
        public Params Param { get; set; }
        public decimal PerSaldo => Konto.Zapisy.Where(z => z.Data <= Param.Okres.To).Sum(z => z.Strona == StronaKsiegowania.Ma ? -z.KwotaZapisu.Value : z.KwotaZapisu.Value);
    }

    /// <summary>Copies a sales entry with its VAT lines and analytic lines.</summary>
    public class KopiowanieSprzedazWorker
    {
        public class Params : ContextBase { public Params(Context context) : base(context) { } }
        public Params Param { get; set; }
        public SprzedazEwidencja Kopiuj()
        {
            var z = (SprzedazEwidencja)Param.Context[typeof(SprzedazEwidencja)];
            var d = new SprzedazEwidencja();
            CoreModule.GetInstance(Param.Session).DokEwidencja.AddRow(d);
            d.Definicja = z.Definicja; d.Podmiot = z.Podmiot; d.NumerDokumentu = z.NumerDokumentu; d.Opis = z.Opis;
            foreach (var e in z.NagEwidencjiVAT.Elementy.ToList())
                EwidencjaVatModule.GetInstance(d).EleEwidencjiVATT.AddRow(new ElemEwidencjiVATSprzedaz(d) { DefinicjaStawki = e.DefinicjaStawki, Netto = e.Netto, VAT = e.VAT, Rodzaj = e.Rodzaj });
            foreach (var o in z.OpisAnalityczny.ToList())
                KsiegaModule.GetInstance(d).OpisAnalityczny.AddRow(new ElementOpisuEwidencji(d) { Wymiar = o.Wymiar, Symbol = o.Symbol, Opis = o.Opis, Kwota = o.Kwota });
            return d;
        }
    }

    public class ZestawienieKS
    {
        public class Wynik { public List<Pozycja> Pozycje { get; } = new List<Pozycja>(); }
        public class Pozycja { public List<Komorka> Komorki { get; } = new List<Komorka>(); }
        public class Komorka { public decimal Wartosc { get; set; } }
    }
}
