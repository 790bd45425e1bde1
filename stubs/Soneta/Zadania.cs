// Stand-in for the host ERP's service module (Soneta.Zadania): devices, planned inspections, tasks.
using System.Linq;
using Soneta.Business;
using Soneta.Types;

namespace Soneta.Zadania
{
    public enum RodzajUrządzenia { Inwentarzowe }

    public class ZadaniaModule : Module
    {
        public static ZadaniaModule GetInstance(object o) => Get<ZadaniaModule>(o);
        public UrzadzenieTable Urzadzenia => Table<UrzadzenieTable>();
        public TypUrzadzeniaTable TypyUrzadzen => Table<TypUrzadzeniaTable>();
        public PlanowanyPrzegladTable PlanPrzeglady => Table<PlanowanyPrzegladTable>();
        public ZadanieTable Zadania => Table<ZadanieTable>();
        public DefinicjaZadaniaTable DefZadan => Table<DefinicjaZadaniaTable>();
        public UrzadzenieUzyteTable UrzadzeniaUzyte => Table<UrzadzenieUzyteTable>();
        public class UrzadzenieTable : Table<Urzadzenie>
        {
            public SubKey<Urzadzenie> WgInwentarz => SubKey("Inwentarz");
            public SubKey<Urzadzenie> WgTowar => SubKey("Towar");
        }
        public class TypUrzadzeniaTable : Table<TypUrzadzenia> { public Key<TypUrzadzenia> wgSymbol => Key("Symbol"); }
        public class PlanowanyPrzegladTable : Table<PlanowanyPrzeglad> { }
        public class ZadanieTable : Table<Zadanie> { }
        public class DefinicjaZadaniaTable : Table<DefinicjaZadania> { public Key<DefinicjaZadania> WgSymbolu => Key("Symbol"); }
        public class UrzadzenieUzyteTable : Table<UrzadzenieUzyte> { }
    }

    public class TypUrzadzenia : Row { public string Symbol { get; set; } = ""; }
    public class DefinicjaZadania : Row { public string Symbol { get; set; } = ""; }

    public class Urzadzenie : GuidedRow
    {
        public Urzadzenie(RodzajUrządzenia rodzaj) { Rodzaj = rodzaj; }
        public RodzajUrządzenia Rodzaj { get; }
        public TypUrzadzenia TypUrzadzenia { get; set; }
        public Soneta.Towary.Towar Towar { get; set; }
        public Soneta.SrodkiTrwale.SrodekTrwalyBase Inwentarz { get; set; }
        public Soneta.CRM.Kontrahent Kontrahent { get; set; }
        public bool Wlasne { get; set; }
        public string Identyfikator { get; set; } = "";
        public Date DataSprzedazy { get; set; }
        /// <summary>Features with a history: Features[name] reads as the plain value, Features[name][date] as the value on that date.</summary>
        public new Cecha Features => new Cecha(this, null);
        public SubTable<PlanowanyPrzeglad> PlanowanePrzeglady => ZadaniaModule.GetInstance(this).PlanPrzeglady.Where(p => p.Urzadzenie == this);
    }

    public class Cecha
    {
        readonly Urzadzenie u;
        readonly string name;
        internal Cecha(Urzadzenie u, string name) { this.u = u; this.name = name; }
        public Cecha this[string name] => new Cecha(u, name);
        public object this[Date data]
        {
            get => ((Row)u).Features[name, data];
            set => ((Row)u).Features[name, data] = value;
        }
        public static explicit operator string(Cecha c) => (string)((Row)c.u).Features[c.name];
    }

    public class PlanowanyPrzeglad : Row
    {
        public string Nazwa { get; set; } = "";
        public Urzadzenie Urzadzenie { get; set; }
        public Date Termin { get; set; }
        public Zadanie Zadanie { get; set; }
    }

    public class Zadanie : GuidedRow
    {
        public DefinicjaZadania Definicja { get; set; }
        public string Nazwa { get; set; } = "";
    }

    public class UrzadzenieUzyte : Row
    {
        public Zadanie Zadanie { get; set; }
        public Urzadzenie Urzadzenie { get; set; }
    }
}
