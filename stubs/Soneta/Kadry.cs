// Stand-in for the host ERP's HR and payroll (Soneta.Kadry, Soneta.Kadry.Forms, Soneta.Place): employees, contracts, allowances.
using Soneta.Business;
using Soneta.Place;
using Soneta.Types;

namespace Soneta.Kadry
{
	public class KadryModule : Module
	{
		public static KadryModule GetInstance(object o) => Get<KadryModule>(o);
		public PracownikTable Pracownicy => Table<PracownikTable>();
		public UmowaTable Umowy => Table<UmowaTable>();
		public DodatekTable Dodatki => Table<DodatekTable>();
		public class PracownikTable : Table<Pracownik> { public Key<Pracownik> WgKodu => Key("Kod"); public SubKey<Pracownik> WgPESEL => SubKey("PESEL"); }
		public class UmowaTable : Table<Umowa> { }
		public class DodatekTable : Table<Dodatek> { }
	}

	public class Pracownik : Row
	{
		readonly PracHistoria historia = new PracHistoria();
		public string Kod { get; set; }
		public string PESEL { get; set; }
		/// <summary>The history record in force at a date; the stand-in keeps one.</summary>
		public PracHistoria this[Date data] => historia;
		public SubTable<Umowa> Umowy => KadryModule.GetInstance(this).Umowy.Where(u => u.Pracownik == this);
		public bool JestZatrudnionyNaEtat(FromTo okres) => historia.Etat.Okres.From <= okres.To && historia.Etat.Okres.To >= okres.From;
	}

	public class PracHistoria
	{
		public Etat Etat { get; } = new Etat();
	}

	public class Etat
	{
		public FromTo Okres { get; set; }
		public Zaszeregowanie Zaszeregowanie { get; } = new Zaszeregowanie();
	}

	public class Zaszeregowanie
	{
		public Currency Stawka { get; set; }
	}

	public class Umowa : Row
	{
		public Umowa(Pracownik pracownik) { Pracownik = pracownik; }
		public Pracownik Pracownik { get; }
		public FromTo Okres { get; set; }
		public Currency Wartosc { get; set; }
	}

	public class Dodatek : Row
	{
		public Dodatek(Pracownik pracownik) { Pracownik = pracownik; }
		public Pracownik Pracownik { get; }
		public DodHistoria Last { get; } = new DodHistoria();
	}

	public class DodHistoria
	{
		public DefinicjaElementu Element { get; set; }
		public FromTo Okres { get; set; }
		public Currency Podstawa { get; set; }
	}
}

namespace Soneta.Kadry.Forms
{
	public class KadryZleceniobiorcyViewInfo
	{
		public class ZlParams : ContextBase { public ZlParams(Context cx) : base(cx) { } public FromTo Okres { get; set; } }
	}

	public class KadryPracownicyViewInfo
	{
		public class PrParams : ContextBase { public PrParams(Context cx) : base(cx) { } public FromTo Okres { get; set; } }
	}
}

namespace Soneta.Place
{
	public class PlaceModule : Module
	{
		public static PlaceModule GetInstance(object o) => Get<PlaceModule>(o);
		public DefinicjaElementuTable DefElementow => Table<DefinicjaElementuTable>();
		public class DefinicjaElementuTable : Table<DefinicjaElementu> { public Key<DefinicjaElementu> WgNazwy => Key("Nazwa"); }
	}

	public class DefinicjaElementu : Row
	{
		public string Nazwa { get; set; }
	}
}
