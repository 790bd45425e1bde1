// Stand-in for the host ERP's trade, warehouse and item modules (Soneta.Handel, Soneta.Magazyny, Soneta.Towary).
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Types;

namespace Soneta.Handel
{
    public enum KategoriaHandlowa { Sprzedaz }
    public enum StanDokumentuHandlowego { Bufor, Zatwierdzony }

    public class HandelModule : Module
    {
        public static HandelModule GetInstance(object o) => Get<HandelModule>(o);
        public DefDokHandlowegoTable DefDokHandlowych => Table<DefDokHandlowegoTable>();
        public DokumentHandlowyTable DokHandlowe => Table<DokumentHandlowyTable>();
        public PozycjaDokHandlowegoTable PozycjeDokHan => Table<PozycjaDokHandlowegoTable>();
        public class DefDokHandlowegoTable : Table<DefDokHandlowego> { public Key<DefDokHandlowego> WgSymbolu => Key("Symbol"); }
        public class DokumentHandlowyTable : Table<DokumentHandlowy> { }
        public class PozycjaDokHandlowegoTable : Table<PozycjaDokHandlowego> { }
    }

    public class DefDokHandlowego : Row { public string Symbol { get; set; } = ""; }

    public class NumerDokumentuHandlowego { public int Numer { get; set; } }

    public class DokumentHandlowy : GuidedRow
    {
        public new HandelModule Module => HandelModule.GetInstance(this);
        public DefDokHandlowego Definicja { get; set; }
        public KategoriaHandlowa Kategoria { get; set; }
        public StanDokumentuHandlowego Stan { get; set; }
        public string Seria { get; set; } = "";
        public NumerDokumentuHandlowego Numer { get; } = new NumerDokumentuHandlowego();
        public Date Data { get; set; }
        public Soneta.Magazyny.Magazyn Magazyn { get; set; }
        public Soneta.CRM.Kontrahent Kontrahent { get; set; }
        public List<string> Opis { get; } = new List<string>();
    }

    public class PozycjaDokHandlowego : Row
    {
        public PozycjaDokHandlowego(DokumentHandlowy dokument) { Dokument = dokument; }
        public DokumentHandlowy Dokument { get; }
        public Soneta.Towary.Towar Towar { get; set; }
        public Soneta.Towary.Quantity Ilosc { get; set; }
        public Currency WartoscCy { get; set; }
    }
}

namespace Soneta.Magazyny
{
    public class MagazynyModule : Module
    {
        public static MagazynyModule GetInstance(object o) => Get<MagazynyModule>(o);
        public MagazynTable Magazyny => Table<MagazynTable>();
        public class MagazynTable : Table<Magazyn> { public Magazyn Firma => this.FirstOrDefault(); }
    }

    public class Magazyn : Row
    {
        public string Symbol { get; set; } = "";
        public string Nazwa { get; set; } = "";
    }
}

namespace Soneta.Towary
{
    public enum TypTowaru { Towar, Czesc }

    public struct Quantity
    {
        public Quantity(double value) { Value = value; }
        public double Value { get; }
    }

    public class TowaryModule : Module
    {
        public static TowaryModule GetInstance(object o) => Get<TowaryModule>(o);
        public TowarTable Towary => Table<TowarTable>();
        public class TowarTable : Table<Towar>
        {
            public Key<Towar> WgKodu => Key("Kod");
            public SubKey<Towar> WgNazwy => SubKey("Nazwa");
        }
    }

    public class Towar : GuidedRow
    {
        public string Kod { get; set; } = "";
        public string Nazwa { get; set; } = "";
        public TypTowaru Typ { get; set; }
        public string Jednostka { get; set; } = "";
        public string EAN { get; set; } = "";
        public string NumerKatalogowy { get; set; } = "";
    }
}
