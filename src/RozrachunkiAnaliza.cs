/*
 * Holds one row of a reconciliation between a ledger entry and a Platnosc or Zaplata. Starting
 * from an entry, ZnajdzRozrachunek finds the source item and its open amount as of a date.
 * Starting from a settlement, ZnajdzZapis finds the item's first ledger entry. UstalZgodnosc then
 * sets Roznica from the open amount and ZapisPozostaje, which the caller supplies. The read-only
 * properties take dates, the number and the contractor from whichever side is set.
 */
using System;
using Soneta.Business;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Kasa;
using Soneta.Ksiega;



namespace tordeNor
{
    public class RozrachunkiAnaliza
    {
        public ZapisKsiegowy Zapis { get; set; }
        public decimal ZapisPozostaje { get; set; }

        public RozrachunekIdx Rozrachunek { get; set; }
        public Platnosc Platnosc { get; set; }
        public Zaplata Zaplata { get; set; }

        public decimal RozDoRozliczenia { get; set; }
        public KierunekAnalizy Kierunek { get; set; }
        public decimal Roznica { get; set; }

        /// <summary>
        /// Within this class, only RozPolacz reads Kierunek.
        /// </summary>
        public enum KierunekAnalizy { zapis, rozrachunek, obustronny };

        public Soneta.Types.Date DataDokumentu
        {
            get
            {
                // Platnosc takes precedence over Zaplata; with neither set, Date.Empty is
                // returned.
                if (Platnosc != null) return Platnosc.DataDokumentu;
                if (Zaplata != null) return Zaplata.DataDokumentu;
                return Soneta.Types.Date.Empty;
            }
        }

        public Soneta.Types.Date DataEwidencjiDokumentu
        {
            get
            {
                // Uses the registration date of the Platnosc's document, then the Zaplata's own
                // registration, and falls back to DataDokumentu.
                if (Platnosc!=null && Platnosc.Dokument != null && Platnosc.Dokument.Ewidencja!=null) return Platnosc.Dokument.Ewidencja.DataEwidencji;
                if (Zaplata != null && Zaplata.Ewidencja != null) return Zaplata.Ewidencja.DataEwidencji;
                return DataDokumentu;
            }
        }

        public Soneta.Types.Date DataRozliczenia
        {
            get
            {
                if (Platnosc != null) return Platnosc.DataRozliczenia;
                if (Zaplata != null) return Zaplata.DataRozliczenia;
                return Soneta.Types.Date.Empty;
            }
        }

        /// <summary>
        /// Checks Platnosc, then Zaplata, then the entry's account. A subject that is not a
        /// Kontrahent falls through to the next source.
        /// </summary>
        public Kontrahent Kontrahent
        {
            get
            {
                if (Platnosc != null)
                {
                    if (Platnosc.Podmiot is Kontrahent) return Platnosc.Podmiot as Kontrahent;
                }
                if (Zaplata != null)
                {
                    if (Zaplata.Podmiot is Kontrahent) return Zaplata.Podmiot as Kontrahent;
                }
                if (Zapis != null)
                {
                    // Used only when neither side has a contractor subject; takes the dictionary
                    // element linked to the entry's account, if it has one.
                    if (Zapis.Konto.PowiazanieKontaSlownikowe?.Element is Kontrahent) return Zapis.Konto.PowiazanieKontaSlownikowe.Element as Kontrahent;
                }
                return null;
            }
        }

        public string NumerDokumentu
        {
            get
            {
                if (Platnosc != null) return Platnosc.NumerDokumentu;
                // There is no Zaplata fallback, so with only a Zaplata and an entry set, the
                // entry's number is used.
                if (Zapis != null) return Zapis.NumerDokumentu;
                return "";
            }
        }


        /// <summary>
        /// With a Należność and an entry on Ma, Roznica is RozDoRozliczenia minus ZapisPozostaje,
        /// so 100 and 30 give 70. With a Zobowiązanie and an entry on Wn, or a Zwrot, it is their
        /// sum, so 100 and 30 give 130. A Platnosc without an entry gives RozDoRozliczenia. Neither
        /// item gives ZapisPozostaje. Every other combination, including a Zaplata without a
        /// Platnosc, leaves Roznica unchanged.
        /// </summary>
        public void UstalZgodnosc()
        {
            if (Platnosc != null)
            {
                if (Zapis != null)
                {

                    if (Platnosc.Typ == TypRozrachunku.Należność && Zapis.Strona == StronaKsiegowania.Ma)
                        Roznica = RozDoRozliczenia - ZapisPozostaje;
                    else if (Platnosc.Typ == TypRozrachunku.Zobowiązanie && (Zapis.Strona == StronaKsiegowania.Wn || Platnosc.Zwrot))
                        Roznica = RozDoRozliczenia + ZapisPozostaje;
                }
                else
                {
                    if (Platnosc.Typ == TypRozrachunku.Zobowiązanie)
                        Roznica = RozDoRozliczenia;
                    else if (Platnosc.Typ == TypRozrachunku.Należność)
                        Roznica = RozDoRozliczenia;

                }
            }
            else if (Zaplata != null)
            {
            }
            else
            {
                Roznica = ZapisPozostaje;
            }
        }


        /// <summary>
        /// Zapis must be set. Platnosc or Zaplata is taken from the resolved entry's source, and
        /// RozDoRozliczenia is computed as of naDzien. Other sources change nothing, and earlier
        /// values are not cleared.
        /// </summary>
        public void ZnajdzRozrachunek(Soneta.Types.Date naDzien)
        {
            var Z = Zapis;


            // Draft entries can point at another entry; follow that chain until a non-draft entry
            // or one whose source is not a ledger entry is reached.
            if (Zapis.TypDziennika == TypDziennika.Brudnopis)
            {
                while (Z.TypDziennika == TypDziennika.Brudnopis && Z.ElementKsiegowalny is ZapisKsiegowy)
                {
                    Z = (ZapisKsiegowy)Z.ElementKsiegowalny;
                }
            }



            if (Z.ElementKsiegowalny is Platnosc)
            {
                Platnosc = Z.ElementKsiegowalny as Platnosc;
                RozDoRozliczenia = RozrachunkiAnaliza.DoRozliczenia(naDzien, Platnosc);
            }
            if (Z.ElementKsiegowalny is Zaplata)
            {
                Zaplata = Z.ElementKsiegowalny as Zaplata;
                RozDoRozliczenia = RozrachunkiAnaliza.DoRozliczenia(naDzien, Zaplata);
            }
        }

        /// <summary>
        /// Rozrachunek must be set. The item is taken from its document, and Zapis becomes the
        /// item's first ledger entry. With no entries, Zapis keeps its previous value.
        /// </summary>
        public void ZnajdzZapis()
        {

            if (Rozrachunek.Dokument is Platnosc)
            {
                Platnosc = Rozrachunek.Dokument as Platnosc;
                if (Platnosc != null)
                {
                    foreach (ZapisKsiegowy Z in Platnosc.ZapisyKsiegowe)
                    {
                        Zapis = Z; break;
                    }
                }
            }
            else if (Rozrachunek.Dokument is Zaplata)
            {
                Zaplata = Rozrachunek.Dokument as Zaplata;
                if (Zaplata != null)
                {
                    foreach (ZapisKsiegowy Z in Zaplata.ZapisyKsiegowe)
                    {
                        Zapis = Z; break;
                    }
                }
            }

        }

        /// <summary>
        /// Open amount of p as of NaDzien: the starting amount minus the settlements dated on or
        /// before that day. A Platnosc starts from KwotaKsiegi; anything else starts from Kwota.
        /// </summary>
        public static decimal DoRozliczenia(Soneta.Types.Date NaDzien, IRozliczalny p)
        {
            decimal ilePierwotnie = 0;
            if (p is Platnosc) ilePierwotnie = (p as Platnosc).KwotaKsiegi.Value;
            else ilePierwotnie = p.Kwota.Value;
            decimal zaplacono = 0;

            foreach (RozliczenieSP r in p.Rozliczenia)
            {
                if (r.Data <= NaDzien)
                {
                    // A non-PLN document amount with a PLN payment counts the payment amount, and
                    // a PLN document amount counts itself. Otherwise a Platnosc counterpart counts
                    // its book amount. For example, book amount 1000 with PLN settlements of 300
                    // before NaDzien and 200 after gives 700.
                    if (r.KwotaDokumentu.Symbol != "PLN" && r.KwotaZaplaty.Symbol == "PLN")
                        zaplacono += r.KwotaZaplaty.Value;
                    else if (r.KwotaDokumentu.Symbol == "PLN")
                        zaplacono += r.KwotaDokumentu.Value;
                    else if (r.Zaplata != null && r.Zaplata is Platnosc)
                        zaplacono += (r.Zaplata as Platnosc).KwotaKsiegi.Value;
                }
            }
            return ilePierwotnie - zaplacono;
        }

        /// <summary>
        /// Handles settlements whose accounting document has symbol PKE, is posted, changed on or
        /// after a fixed cutoff and numbered ROZ or PROZ. The document is set to Bufor, the
        /// settlement is deleted, a counterpart that is a Platnosc is deleted, and the document is
        /// posted again. Each step commits separately.
        /// </summary>
        public void UzgodnijDoZapisow()
        {

            if (Platnosc != null)
            {

                // The settlements are copied to a list first, because rows are deleted inside the
                // loop.
                foreach (RozliczenieSP r in new System.Collections.Generic.List<RozliczenieSP>(Platnosc.Rozliczenia))
                {
                    if (!(r.Zaplata.Dokument is Soneta.Core.DokEwidencji))
                        continue;

					var DK = (Soneta.Core.DokEwidencji)r.Zaplata.Dokument;
					if (r.Zaplata.Dokument.Definicja.Symbol == "PKE" &&
                        DK.Stan == Soneta.Core.StanEwidencji.Zaksięgowany
                        && DK.LastChangeInfo.Time >= new DateTime(2019, 9, 1)
                        && (DK.NumerDokumentu.StartsWith("ROZ") || DK.NumerDokumentu.StartsWith("PROZ")))
					{

                        IRozliczalny p;
						using (ITransaction t = r.Session.Logout(true))
						{
							(((Soneta.Core.DokEwidencji)r.Zaplata.Dokument)).Stan = Soneta.Core.StanEwidencji.Bufor;
							t.CommitUI();
						}

						// The counterpart is captured before r is deleted, while r still links to
						// it.
						p = r.Zaplata;
						using (ITransaction t = r.Session.Logout(true))
						{
							r.Delete();
							t.CommitUI();
						}

						using (ITransaction t = r.Session.Logout(true))
						{
							if (p is Platnosc) (p as Platnosc).Delete();
							t.CommitUI();
						}
						using (ITransaction t = r.Session.Logout(true))
                        {
                            DK.Stan = Soneta.Core.StanEwidencji.Zaksięgowany;
                            t.CommitUI();
                        }
                    }
                }

            }
            else if (Zaplata != null)
            {
                foreach (RozliczenieSP r in new System.Collections.Generic.List<RozliczenieSP>(Zaplata.Rozliczenia))
                {
                    // In this branch the accounting record is r.Dokument.Ewidencja and the deleted
                    // counterpart is r.Dokument. Settlements without a record are skipped.
                    if (r.Dokument.Ewidencja == null)
                        continue;
                    var DK = r.Dokument.Ewidencja;

                    if (DK.Definicja.Symbol == "PKE" &&
                        DK.Stan == Soneta.Core.StanEwidencji.Zaksięgowany
                        && DK.LastChangeInfo.Time >= new DateTime(2019, 9, 1)
                        && (DK.NumerDokumentu.StartsWith("ROZ") || DK.NumerDokumentu.StartsWith("PROZ")))
                    {

                        using (ITransaction t = r.Session.Logout(true))
                        {
                            DK.Stan = Soneta.Core.StanEwidencji.Bufor;
                            t.CommitUI();
                        }

                        IRozliczalny p = r.Dokument;
                        using (ITransaction t = r.Session.Logout(true))
                        {
                            r.Delete();
                            t.CommitUI();
                        }

                        using (ITransaction t = r.Session.Logout(true))
                        {
                            if (p is Platnosc) (p as Platnosc).Delete();
                            t.CommitUI();
                        }
                        using (ITransaction t = r.Session.Logout(true))
                        {
                            DK.Stan = Soneta.Core.StanEwidencji.Zaksięgowany;
                            t.CommitUI();
                        }
                    }
                }

            }


        }

        public int RozPolacz
        {
            get {
                // Reads the RozPolacz feature from the payment when analysing from the settlement
                // side (a row with no payment reads as not linked), otherwise from the entry. A
                // null feature value makes the cast throw.
                if (Kierunek == KierunekAnalizy.rozrachunek && Platnosc != null) return (int)Platnosc.Features["RozPolacz"];
                if (Zapis != null) return (int)Zapis.Features["RozPolacz"];
                return 0;
            }
        }

    }
}
