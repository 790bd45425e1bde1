// Stand-in for the host ERP's VAT register (Soneta.EwidencjaVat): purchase and sales entries and their VAT lines.
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Types;

namespace Soneta.EwidencjaVat
{
    public class EwidencjaVatModule : Module
    {
        public static EwidencjaVatModule GetInstance(object o) => Get<EwidencjaVatModule>(o);
        public ElemEwidencjiVATTable EleEwidencjiVATT => Table<ElemEwidencjiVATTable>();
        public DefinicjaPOVATTable DefinicjePOVAT => Table<DefinicjaPOVATTable>();
        public class ElemEwidencjiVATTable : Table<ElemEwidencjiVAT> { }
        public class DefinicjaPOVATTable : Table<DefinicjaPOVAT> { public Key<DefinicjaPOVAT> WgKodu => Key("Typ", "Kod"); }
    }

    public enum RodzajZakupuVAT { Inny, Towar, Towary, Krajowy, ZakupKrajowy, ZakupMiedzynarodowy }
    public enum OdliczeniaVAT { Tak, Brak }
    public enum TypTytułuObowiązkuVAT { Sprzedaż }

    /// <summary>When the VAT obligation arises.</summary>
    public class DefinicjaPOVAT : Row
    {
        public DefinicjaPOVAT(TypTytułuObowiązkuVAT typ, string kod) { Typ = typ; Kod = kod; }
        public TypTytułuObowiązkuVAT Typ { get; }
        public string Kod { get; }
    }

    /// <summary>A VAT entry's header: the obligation rule and the VAT lines.</summary>
    public class NagEwidencjiVAT
    {
        readonly VATEwidencja dokument;
        internal NagEwidencjiVAT(VATEwidencja dokument) { this.dokument = dokument; }
        public DefinicjaPOVAT DefinicjaPowstaniaObowiazku { get; set; }
        public SubTable<ElemEwidencjiVAT> Elementy => EwidencjaVatModule.GetInstance(dokument).EleEwidencjiVATT.Where(e => e.Dokument == dokument);
    }

    public abstract class VATEwidencja : DokEwidencji, IDokument
    {
        NagEwidencjiVAT nag;
        public NagEwidencjiVAT NagEwidencjiVAT => nag ?? (nag = new NagEwidencjiVAT(this));
        public bool PodlegaVAT { get; set; } = true;
        public SubTable<DekretBase> Dekrety => KsiegaModule.GetInstance(this).Dekrety.Where(d => d.Ewidencja == this);
        public Currency VAT_Brutto => NagEwidencjiVAT.Elementy.Aggregate(Currency.Zero, (s, e) => s + e.Netto + e.VAT);
    }
    public class ZakupEwidencja : VATEwidencja { }
    public class SprzedazEwidencja : VATEwidencja { public NagEwidencjiVAT NagEwidencjiVATSprzedaz => NagEwidencjiVAT; }

    public abstract class ElemEwidencjiVATAkcyzyRow : Row { public DefinicjaStawkiVat DefinicjaStawki { get; set; } }
    public abstract class ElemEwidencjiVATAkcyzy : ElemEwidencjiVATAkcyzyRow
    {
        public Currency Netto { get; set; }
        public Currency VAT { get; set; }
    }
    public abstract class ElemEwidencjiVAT : ElemEwidencjiVATAkcyzy
    {
        protected ElemEwidencjiVAT(VATEwidencja dokument) { Dokument = dokument; }
        public VATEwidencja Dokument { get; }
        public RodzajZakupuVAT Rodzaj { get; set; }
        public OdliczeniaVAT Odliczenia { get; set; }
        public string OpisDodatkowy { get; set; }
    }
    public class ElemEwidencjiVATZakup : ElemEwidencjiVAT { public ElemEwidencjiVATZakup(ZakupEwidencja dokument) : base(dokument) { } }
    public class ElemEwidencjiVATSprzedaz : ElemEwidencjiVAT { public ElemEwidencjiVATSprzedaz(SprzedazEwidencja dokument) : base(dokument) { } }
}
