// Stand-in for the host ERP's fixed assets (Soneta.SrodkiTrwale): assets, their history, classes and documents (OT, stock-taking).
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.Types;

namespace Soneta.SrodkiTrwale
{
    /// <summary>One value per meaning; the files name some of them several ways.</summary>
    public enum TypSrodkaTrwalego
    {
        Srodek_trwaly, OT = Srodek_trwaly, SrodkiTrwaleIWartosciNiematerialneIPrawne = Srodek_trwaly,
        Wyposazenie, Wyposażenie = Wyposazenie, WYP = Wyposazenie, Niskocenne = Wyposazenie,
        Wartosc_niematerialna, WartośćNiematerialnaIPrawna = Wartosc_niematerialna, WNiP = Wartosc_niematerialna, WNIP = Wartosc_niematerialna,
        Podatkowa
    }

    public enum PodstawaKST { SrodkiTrwale, Wartość }

    public class SrodkiTrwaleModule : Module
    {
        public static SrodkiTrwaleModule GetInstance(object o) => Get<SrodkiTrwaleModule>(o);
        public SrodekTrwalyTable SrodkiTrwale => Table<SrodekTrwalyTable>();
        public HistoriaTable Historia => Table<HistoriaTable>();
        public DokumentSTTable DokumentyST => Table<DokumentSTTable>();
        public ObrotSTTable ObrotyST => Table<ObrotSTTable>();
        public KRSTTable KRST => Table<KRSTTable>();
        public MiejsceUzytkowaniaTable MiejscaUzytkowania => Table<MiejsceUzytkowaniaTable>();

        public class SrodekTrwalyTable : Table<SrodekTrwalyBase> { public Key<SrodekTrwalyBase> WgNumeruInwentarzowego => Key("NumerInwentarzowy"); }
        public class HistoriaTable : Table<SrodekTrwalyBaseHistoria> { }
        public class DokumentSTTable : Table<DokumentST> { }
        public class ObrotSTTable : Table<ObrotST> { }
        public class KRSTTable : Table<RodzajST> { public SubKey<RodzajST> WgTyp => SubKey("Typ", "Symbol"); }
        public class MiejsceUzytkowaniaTable : Table<MiejsceUzytkowania> { }

        public abstract class SrodekTrwalyBaseRow : GuidedRow { }
    }

    public abstract class SrodekTrwalyBase : SrodkiTrwaleModule.SrodekTrwalyBaseRow
    {
        public TypSrodkaTrwalego Typ { get; set; }
        public string Kod { get; set; } = "";
        public string Nazwa { get; set; } = "";
        public string NumerInwentarzowy { get; set; } = "";
        public string NumerFabryczny { get; set; } = "";
        public Date PozyskanieData { get; set; }
        public DokEwidencji PozyskanieDokument { get; set; }
        /// <summary>History records, the latest one dated on or before the given date first.</summary>
        public Key<SrodekTrwalyBaseHistoria> Historia => new Key<SrodekTrwalyBaseHistoria>(
            () => SrodkiTrwaleModule.GetInstance(this).Historia.Where(h => h.Srodek == this).OrderByDescending(h => h.Data), (h, v) => h.Data <= (Date)v[0]);
        public SrodekTrwalyBaseHistoria Last => Historia[Date.MaxValue];
        public MiejsceUzytkowania MiejsceUzytkowania => Last?.MiejsceUzytkowania;
        public OT OT => SrodkiTrwaleModule.GetInstance(this).DokumentyST.OfType<OT>().FirstOrDefault(d => d.Srodek == this);
        /// <summary>The host gives a new asset its first history record.</summary>
        protected internal override void OnAdded() => SrodkiTrwaleModule.GetInstance(this).Historia.AddRow(
            Typ == TypSrodkaTrwalego.Wyposazenie ? (SrodekTrwalyBaseHistoria)new SrodekWyposazenieHistoria(this) : new SrodekTrwalyHistoria(this));
    }

    public class SrodekTrwaly : SrodekTrwalyBase { }
    public class SrodekWyposazenie : SrodekTrwalyBase { public SrodekWyposazenie() { Typ = TypSrodkaTrwalego.Wyposazenie; } }
    public class Wyposazenie : SrodekWyposazenie { }
    public class WartoscNiematerialnaIPrawna : SrodekTrwalyBase { public WartoscNiematerialnaIPrawna() { Typ = TypSrodkaTrwalego.WNiP; } }

    public abstract class SrodekTrwalyBaseHistoria : Row
    {
        protected SrodekTrwalyBaseHistoria(SrodekTrwalyBase srodek) { Srodek = srodek; }
        public SrodekTrwalyBase Srodek { get; }
        public Date Data { get; set; }
        public Soneta.Kadry.Pracownik Odpowiedzialny { get; set; }
        public MiejsceUzytkowania MiejsceUzytkowania { get; set; }
        public RodzajST KRST { get; set; }
        public double Ilosc { get; set; }
        public string JednostkaMiary { get; set; } = "";
    }

    public class SrodekTrwalyHistoria : SrodekTrwalyBaseHistoria { public SrodekTrwalyHistoria(SrodekTrwalyBase srodek) : base(srodek) { } }
    public class SrodekWyposazenieHistoria : SrodekTrwalyBaseHistoria { public SrodekWyposazenieHistoria(SrodekTrwalyBase srodek) : base(srodek) { } }

    public class RodzajST : Row
    {
        public TypSrodkaTrwalego Typ { get; set; }
        public string Symbol { get; set; } = "";
        public Date DataOd { get; set; }
        public PodstawaKST Podstawa { get; set; }
    }

    public class MiejsceUzytkowania : Row
    {
        public string Kod { get; set; } = "";
        public string Nazwa { get; set; } = "";
    }

    public abstract class DokumentST : GuidedRow
    {
        public DokEwidencji Ewidencja { get; set; }
        public bool Zatwierdzony { get; set; }
        public SubTable<ObrotST> Pozycje => SrodkiTrwaleModule.GetInstance(this).ObrotyST.Where(o => o.Dokument == this);
    }

    public class OT : DokumentST
    {
        public OT(SrodekTrwalyBase srodek) { Srodek = srodek; }
        public SrodekTrwalyBase Srodek { get; }
        /// <summary>The host gives an OT one line for its asset.</summary>
        protected internal override void OnAdded() => SrodkiTrwaleModule.GetInstance(this).ObrotyST.AddRow(new ObrotST(this) { SrodekTrwaly = Srodek });
    }

    public class Inwentaryzacja : DokumentST { }

    public class ObrotST : Row
    {
        public ObrotST(DokumentST dokument) { Dokument = dokument; }
        public DokumentST Dokument { get; }
        public SrodekTrwalyBase SrodekTrwaly { get; set; }
        public Currency WartoscPodatkowa { get; set; }
        public Currency WartoscBilansowa { get; set; }
    }

    public class PozycjaInwentaryzacji : ObrotST
    {
        public PozycjaInwentaryzacji(Inwentaryzacja dokument) : base(dokument) { }
        public double Ilosc { get; set; }
    }
}
