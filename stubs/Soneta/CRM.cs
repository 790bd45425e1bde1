// Stand-in for the host ERP's contractors (Soneta.CRM).
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.Kasa;
using Soneta.Ksiega;

namespace Soneta.CRM
{
    public class CRMModule : Module
    {
        public static CRMModule GetInstance(object o) => Get<CRMModule>(o);
        public KontrahentTable Kontrahenci => Table<KontrahentTable>();
        public LokalizacjaTable Lokalizacje => Table<LokalizacjaTable>();
        public class KontrahentTable : Table<Kontrahent>
        {
            public Key<Kontrahent> WgKodu => Key("Kod");
            public SubKey<Kontrahent> WgNIP => SubKey("NIP");
            public SubKey<Kontrahent> WgEuVAT => SubKey("EuVAT");
            public SubKey<Kontrahent> WgNazwy => SubKey("Nazwa");
        }
        public class LokalizacjaTable : Table<Lokalizacja> { }
    }

    public class Kontrahent : Row, IPodmiotKasowy
    {
        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public string NIP { get; set; } = "";
        public string EuVAT { get; set; } = "";
        public bool Blokada { get; set; }
        public StatusPodmiotu StatusPodmiotu { get; set; }
        public Adres Adres { get; } = new Adres();
        public Kontrahent Zamiennik { get; set; }
        public SubTable<Kontrahent> PodmiotyZastąpione => CRMModule.GetInstance(this).Kontrahenci.Where(k => k.Zamiennik == this);
        public SubTable<Lokalizacja> Lokalizacje => CRMModule.GetInstance(this).Lokalizacje.Where(l => l.Kontrahent == this);
        public SubTable<PowiazanieSlownikowe> PowiazaniaKontElementu => KsiegaModule.GetInstance(this).PowiazaniaSlownikowe.Where(p => p.Element == this);
        public override string ToString() => Kod;
    }

    public class Lokalizacja : Row
    {
        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public Kontrahent Kontrahent { get; set; }
    }
}
