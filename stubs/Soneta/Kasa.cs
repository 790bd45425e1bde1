// Stand-in for the host ERP's cash and settlements (Soneta.Kasa): payments, settlements, registers, payment methods.
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.EwidencjaVat;
using Soneta.Ksiega;
using Soneta.Types;

namespace Soneta.Kasa
{
    public class KasaModule : Module
    {
        public static KasaModule GetInstance(object o) => Get<KasaModule>(o);
        public PlatnoscTable Platnosci => Table<PlatnoscTable>();
        public ZaplataTable Zaplaty => Table<ZaplataTable>();
        public RozliczenieSPTable RozliczeniaSP => Table<RozliczenieSPTable>();
        public EwidencjaSPTable EwidencjeSP => Table<EwidencjaSPTable>();
        public SposobZaplatyTable SposobyZaplaty => Table<SposobZaplatyTable>();
        public RozrachunkiIdx RozrachunkiIdx => Table<RozrachunkiIdx>();
        public class PlatnoscTable : Table<Platnosc> { }
        public class ZaplataTable : Table<Zaplata>
        {
            public SubKey<Zaplata> WgPodmiot => SubKey("Podmiot");
            public SubKey<Zaplata> WgEwidencjaSP => SubKey("EwidencjaSP", "Kierunek");
        }
        public class RozliczenieSPTable : Table<RozliczenieSP> { }
        public class EwidencjaSPTable : Table<EwidencjaSP> { public SubKey<EwidencjaSP> WgSymbolu => SubKey("Symbol"); }
        /// <summary>A payment method by its kind (SposobZaplaty.Przelew, .Gotówka).</summary>
        public class SposobZaplatyTable : Table<SposobZaplaty> { public SposobZaplaty this[string typ] => Key("Typ")[typ]; }
    }

    public interface IPodmiotKasowy { }

    /// <summary>A document that payments belong to.</summary>
    public interface IDokument
    {
        DefinicjaDokumentu Definicja { get; }
        DokEwidencji Ewidencja { get; }
    }

    public interface IRozliczalny
    {
        Currency Kwota { get; }
        List<RozliczenieSP> Rozliczenia { get; }
    }

    public enum KierunekPlatnosci { Rozchod, Przychod }
    public enum TypRozrachunku { Należność, Zobowiązanie }
    public enum StanRozliczenia { Nierozliczony, Skompensowany, Maksymalne }

    public class SposobZaplaty : Row
    {
        public const string Przelew = "Przelew", Gotówka = "Gotówka";
        public string Typ { get; set; }
        public string Nazwa { get; set; }
    }

    public class EwidencjaSP : Row { public string Symbol { get; set; } }

    public abstract class RozrachunekBase : Row, IRozliczalny
    {
        public new KasaModule Module => KasaModule.GetInstance(this);
        public IDokument Dokument { get; protected set; }
        public DokEwidencji Ewidencja => Dokument?.Ewidencja;
        IPodmiotKasowy podmiot;
        Currency? kwota;
        /// <summary>An entry's payment takes the entry's subject and gross amount until set.</summary>
        public IPodmiotKasowy Podmiot { get => podmiot ?? Ewidencja?.Podmiot as IPodmiotKasowy; set => podmiot = value; }
        public EwidencjaSP EwidencjaSP { get; set; }
        public Currency Kwota { get => kwota ?? (Ewidencja as VATEwidencja)?.VAT_Brutto ?? Ewidencja?.Wartosc ?? Currency.Zero; set => kwota = value; }
        public Date DataDokumentu { get; set; }
        public Date DataRozliczenia { get; set; } = Date.MaxValue;
        public string NumerDokumentu { get; set; }
        protected bool? rozliczono;
        /// <summary>Settled once a settlement lists it, until something sets it.</summary>
        public virtual bool Rozliczono { get => rozliczono ?? Rozliczenia.Any(); set => rozliczono = value; }
        public StanRozliczenia StanRozliczenia { get; set; }
        public List<RozliczenieSP> Rozliczenia => Module.RozliczeniaSP.Where(r => r.Dokument == this || r.Zaplata == this).ToList();
        public SubTable<ZapisKsiegowy> ZapisyKsiegowe => KsiegaModule.GetInstance(this).ZapisyKsiegowe.Where(z => z.ElementKsiegowalny == this);
    }

    public class Platnosc : RozrachunekBase
    {
        public Platnosc(IDokument dokument) { Dokument = dokument; }
        public TypRozrachunku Typ { get; set; }
        public bool Zwrot { get; set; }
        public Currency KwotaKsiegi { get; set; }
        public SposobZaplaty SposobZaplaty { get; set; }
        public Date Termin { get; set; }
    }

    public class Naleznosc : Platnosc { public Naleznosc(IDokument dokument) : base(dokument) { Typ = TypRozrachunku.Należność; } }
    public class Zobowiazanie : Platnosc { public Zobowiazanie(IDokument dokument) : base(dokument) { Typ = TypRozrachunku.Zobowiązanie; } }

    public class Zaplata : RozrachunekBase
    {
        public Zaplata() { }
        public Zaplata(IDokument dokument) { Dokument = dokument; }
        public KierunekPlatnosci Kierunek { get; set; }
        public bool Rozliczana { get; set; } = true;
        /// <summary>A bank payment is settled once its settlements cover its amount.</summary>
        public override bool Rozliczono { get => rozliczono ?? Rozliczenia.Any() && Rozliczenia.Sum(r => r.Dokument.Kwota.Value) >= Kwota.Value; set => rozliczono = value; }
        public SubTable<ElemOpisuAnalitycznego> OpisAnalityczny => KsiegaModule.GetInstance(this).OpisAnalityczny.Where(e => e is ElementOpisuZrodla z && z.Zrodlo == this);
    }

    public class Wplata : Zaplata { }

    /// <summary>A cash or bank report, the document of ordinary payments.</summary>
    public class RaportESP : Row, IDokument
    {
        public DefinicjaDokumentu Definicja { get; set; }
        public DokEwidencji Ewidencja => null;
    }

    public class RozliczenieSP : Row
    {
        public RozliczenieSP(IRozliczalny dokument, IRozliczalny zaplata) { Dokument = (RozrachunekBase)dokument; Zaplata = (RozrachunekBase)zaplata; }
        public RozrachunekBase Dokument { get; }
        public RozrachunekBase Zaplata { get; }
        public Date Data { get; set; }
        public Currency KwotaDokumentu { get; set; }
        public Currency KwotaZaplaty { get; set; }
    }

    public class RozrachunekIdx : Row { public IRozliczalny Dokument { get; set; } }

    public class RozrachunkiIdx : Table<RozrachunekIdx>
    {
        /// <summary>The subject's documents dated in the period with no settlement dated up to the day.</summary>
        public View Nierozliczone(IPodmiotKasowy podmiot, FromTo okres, Date naDzien) => Where(r => r.Dokument is RozrachunekBase d && d.Podmiot == podmiot && okres.Contains(d.DataDokumentu) && !d.Rozliczenia.Any(s => s.Data <= naDzien)).CreateView();
        public RowCondition ZakresEx(bool a, bool b, bool c, bool d) => RowCondition.Empty;
    }

    public class NaliczaniePrzelewowCore
    {
        public class Params : ContextBase { public Params(Context context) : base(context) { } }
    }

    /// <summary>Prepares transfers for register entries; the stand-in returns the entries' payments.</summary>
    public class NaliczaniePrzelewowEwidencjaWorker
    {
        public DokEwidencji[] DokEwidencji { get; set; }
        public NaliczaniePrzelewowCore.Params Pars { get; set; }
        public object Nalicz() => DokEwidencji.SelectMany(d => d.Platnosci).ToArray();
    }
}
