/*
 * Registers a sales-document import action on register documents. The action builds a
 * RezultatImportu from a chosen file path and a sales-register definition, calls Init and returns
 * it. It also holds static XML helpers for other code to use. PobierzFormyPlatnosci collects the
 * payment rows of one document. ZnajdzKontrahenta resolves a source contractor to a Kontrahent,
 * adding one when needed, and can record how the two differ. Both helpers take their XML documents
 * and session from the caller.
 */
using System;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Ksiega;

using Soneta.Kasa;
using Soneta.EwidencjaVat;
using Soneta.Core;
using Soneta.CRM;
using System.Xml;
using Soneta.Types;

using System.Collections.Generic;

using Soneta.Tools;

[assembly: Worker(typeof(tordeNor.FunkcjaImportujDokSprzedazy), typeof(DokEwidencji))]

namespace tordeNor
{
  public class FunkcjaImportujDokSprzedazy
  {
    #region FormyPlatnosci

    /// <summary>
    /// One payment row: form code, gross amount and due date.
    /// </summary>
    public class FormyPlatnosciImoprt
    {
      public int forma;
      public decimal kwota;
      public DateTime data;

      public bool IsPrzelew
      {
        // True for form codes 920 through 925 inclusive and for 902.
        get { return forma >= 920 && forma <= 925 || forma == 902; }
      }
    }


    /// <summary>
    /// Scans the children of MFPL_WF_NAGLOWEK and keeps one entry per row whose ID_DOKUMENTU equals
    /// documentId, in document order. The result is empty when no row matches. Amounts parse with
    /// invariant culture, while dates use the current culture.
    /// </summary>
    public static List<FormyPlatnosciImoprt> PobierzFormyPlatnosci(XmlDocument docNag, int documentId)
    {
      List<FormyPlatnosciImoprt> lista = new List<FormyPlatnosciImoprt>();

      foreach (XmlNode nagl in docNag["MFPL_WF_NAGLOWEK"])
      {
        int idDokumentu = int.Parse(nagl["ID_DOKUMENTU"].InnerText);
        if (idDokumentu != documentId) continue;

        int formaPlatnosci = int.Parse(nagl["FORMA_PLATNOSCI"].InnerText);
        DateTime terminPlat = DateTime.Parse(nagl["TERMIN_PLAT"].InnerText);
        decimal kwota = decimal.Parse(nagl["WARTOSC_BRUTTO"].InnerText, System.Globalization.CultureInfo.InvariantCulture);


        lista.Add(new FormyPlatnosciImoprt { data = terminPlat, forma = formaPlatnosci, kwota = kwota });
      }

      return lista;
    }
    #endregion

    #region kontrahent
    /// <summary>
    /// Returns null when no MFPL_WF_KONTRAHENT row has the id knt. With tylkoSzukaj set, nothing is
    /// written and no contractor is created. el is filled only for a contractor that already
    /// existed.
    /// </summary>
    public static Kontrahent ZnajdzKontrahenta(XmlDocument docKnt, int knt, bool gotowka, Session ses, ref ElementImportyKnt el, bool tylkoSzukaj)
    {
      //searching kontrahent
      foreach (XmlNode kontr in docKnt["MFPL_WF_KONTRAHENT"])
      {
        if (int.Parse(kontr["ID_KONTRAHENTA"].InnerText) != knt) continue;

        int K_id = int.Parse(kontr["ID_KONTRAHENTA"].InnerText);
        string K_nazwa = kontr["NAZWA"].InnerText;
        string K_nazwa_pelna = kontr["NAZWA_PELNA"].InnerText;
        string K_NIP = kontr["NIP"].InnerText.Trim();
        int K_platnikVat = int.Parse(kontr["PLATNIK_VAT"].InnerText);
        string K_kodKraju = kontr["SYM_KRAJU"].InnerText;
        string K_wojew = kontr["WOJEWODZTWO"].InnerText;
        string K_kodPocztowy = kontr["KOD_POCZTOWY"].InnerText;
        string K_miejscowosc = kontr["MIEJSCOWOSC"].InnerText;
        string K_ulicaLokal = kontr["ULICA_LOKAL"].InnerText;

        CRMModule crm = CRMModule.GetInstance(ses);

        // A cash sale to a non-VAT payer without a NIP maps to the shared OSOBA.FIZYCZNA
        // contractor, with no feature or el update.
        if (gotowka && K_platnikVat == 0 && K_NIP == "")
        {
          return crm.Kontrahenci.WgKodu[@"OSOBA.FIZYCZNA"];
        }

        RowCondition rowWarunek;
        View view;
        Kontrahent kntEnova = null;

        // The fastest path matches a contractor already tagged with this source id.
        rowWarunek = new Soneta.Business.FieldCondition.Equal("Features.KntFidelioId", K_id);
        view = crm.Kontrahenci.WgKodu[rowWarunek].CreateView(); // wyszukanie kontrahenta mającego już KntFidelioId w Features
        view.LoadingRowsCount = 1; //optymalizacja widoku - zresztą tylu potrzebujemy
        if (view.Count > 0)//jest
        {
          kntEnova = (Kontrahent)view.GetFirst();
        }

        string kod;
        if (kntEnova == null) //poszukiwanie znormalnymi metodami
        {
          RowCondition rw;
          // The NIP lookups consider only contractors that are not blocked.
          rw = new Soneta.Business.FieldCondition.Equal("Blokada", false);
          if (K_NIP != "")
          {
            kntEnova = (Kontrahent)crm.Kontrahenci.WgEuVAT[K_NIP][rw].CreateView().GetFirst(); // poszukiwanie przez EuVat

            if (kntEnova == null)
              kntEnova = (Kontrahent)crm.Kontrahenci.WgNIP[K_NIP][rw].CreateView().GetFirst(); // poszukiwanie przez NIP

            // Falls back to scanning all contractors with hyphens removed, so "123-45-67-890"
            // matches a stored "1234567890". An exception on one contractor is swallowed and the
            // scan continues.
            if (kntEnova == null)
              foreach (Kontrahent k in crm.Kontrahenci)
              {
                String kNIP = K_NIP.Replace("-", "");
                try
                {
                  if (!k.Blokada && (kNIP == k.NIP.Replace("-", "").Trim() || kNIP == k.EuVAT.Replace("-", "").Trim()))
                  {
                    kntEnova = k;
                    break;
                  }
                }
                catch
                {
                }
              }

            // Tags the contractor found by NIP with the source id in a separate transaction, so
            // the next call succeeds at the first lookup.
            if (kntEnova != null && !tylkoSzukaj)
              using (Soneta.Business.ITransaction t = ses.Logout(true))
              {
                kntEnova.Features["KntFidelioId"] = K_id;
                t.CommitUI();
              }
          }
        }

        // kod is the first 20 characters of NAZWA. normKod is the first 12 of those, then "_" and
        // the id, so "ABCDEFGHIJKLMNOPQRSTUV" with id 7 gives "ABCDEFGHIJKL_7".
        kod = K_nazwa.Substring(0, Math.Min(K_nazwa.Length, 20));
        String normKod = kod.Substring(0, Math.Min(kod.Length, 12)) + "_" + K_id;

        if (kntEnova == null)
        {
          kntEnova = crm.Kontrahenci.WgKodu[kod];
          if (kntEnova == null)
            kntEnova = crm.Kontrahenci.WgKodu[normKod];

          if (kntEnova != null)
          {
            // A blocked contractor found by code is treated as not found.
            if (kntEnova.Blokada)
            {
              kntEnova = null;//jest ale zablokowany - traktujemy jakby brak -> zapis z nowym kodem
              kod = kod + knt;
            }
            else
              if (!tylkoSzukaj)
              using (ITransaction t = ses.Logout(true))
              {
                //jest - dodajemy KntFidelioId aby następne wyszukiwanie szybsze niż znajdowanie po nazwie
                kntEnova.Features["KntFidelioId"] = K_id;
                t.CommitUI();
              }
          }
        }

        bool dodany = false;
        // New contractors get normKod as code. The NIP is set only when it is at most 13
        // characters. Each address field is set in its own try so a rejected value does not stop
        // the creation.
        if (kntEnova == null && !tylkoSzukaj)
        {
          // nie ma kontrahenta - dodajemy z danych które znamy
          using (ITransaction t = ses.Logout(true))
          {
            kntEnova = new Kontrahent();
            crm.Kontrahenci.AddRow(kntEnova);
            kntEnova.Kod = normKod;
            if (K_NIP.Length <= 13)
              kntEnova.NIP = K_NIP;
            kntEnova.Nazwa = K_nazwa_pelna;
            try
            {
              kntEnova.Adres.KodKraju = K_kodKraju;
            }
            catch { }
            try
            {
              kntEnova.Adres.KodPocztowyS = K_kodPocztowy;
            }
            catch { }
            try
            {
              kntEnova.Adres.Miejscowosc = K_miejscowosc;
            }
            catch { }

            kntEnova.Adres.ParseUlicaNumer(K_ulicaLokal);

            kntEnova.Features["KntFidelioId"] = K_id;
            // A contractor with no VAT status and no NIP is marked as a final recipient.
            if (K_platnikVat == 0 && K_NIP == "") //nie jest platnik VAT i nie ma NIP
              kntEnova.StatusPodmiotu = StatusPodmiotu.Finalny; // zmiana statusu na odbiorcę finalnego
            t.CommitUI();
            dodany = true;
          }
        }
        // Copies the source data into el, then ORs change bits into FlagaZmian and appends a label
        // to Różnice for each differing area.
        if (!dodany && kntEnova != null && el != null)
        {
          el.KntEnova = kntEnova;
          el.IdFidelio = K_id;
          el.NazwaFidelio = K_nazwa_pelna;
          el.NipFidelio = K_NIP;
          el.KodFidelio = normKod;
          el.KodKrajuFidelio = K_kodKraju;
          el.KodPocztowyFidelio = K_kodPocztowy;
          el.MiejscowoscFidelio = K_miejscowosc;
          el.UlicaNumer = K_ulicaLokal;

          string normN = K_NIP.Replace("-", "");
          // The NIP counts as different only if it matches neither NIP nor EuVAT after hyphens are
          // removed.
          if (normN!=kntEnova.NIP.Replace("-", "").Trim() && normN != kntEnova.EuVAT.Replace("-", "").Trim())
          {
            el.FlagaZmian |= 4096;
            el.Różnice += "|NIP";
          }
          if (K_nazwa_pelna.Trim().ToUpper() != kntEnova.Nazwa.Trim().ToUpper())
          {
            el.FlagaZmian |= 256;
            el.Różnice += "|Nazwa";
          }
          // && binds tighter than ||, so the street clause flags a difference only when the source
          // line contains neither the stored street nor the house number.
          if (K_kodPocztowy.Trim() != kntEnova.Adres.KodPocztowyS ||
            K_miejscowosc.ToUpper().Trim() != kntEnova.Adres.Miejscowosc.ToUpper() ||
            K_kodKraju != kntEnova.Adres.KodKraju ||
            !K_ulicaLokal.ToUpper().Contains(kntEnova.Adres.Ulica.ToUpper()) && !K_ulicaLokal.ToUpper().Contains(kntEnova.Adres.NrDomu.ToUpper()))
          {
            el.FlagaZmian |= 16;
            el.Różnice += "|Adres";
          }


        }
        return kntEnova;
      }

      return null;

    }
    #endregion

    #region parameters
    /// <summary>
    /// Dialog parameters for the sales import; the context is kept so the definition list can reach
    /// CoreModule.
    /// </summary>
    public class ImportDodatkiParms : ContextBase
    {
      private Context cx;

      public ImportDodatkiParms(Context cx)
        : base(cx)
      {
        this.cx = cx;
      }

      string sciezka;
      [Caption("Ścieżka pliku")]
      [Priority(1)]
      public string Sciezka { get { return sciezka; } set { sciezka = value; OnChanged(EventArgs.Empty); } }
      public object GetListSciezka() { return new FileDialogInfo { Title = "Wybierz plik", DefaultExt = "csv" }; }

      Soneta.Core.DefinicjaDokumentu def;
      public Soneta.Core.DefinicjaDokumentu DefinicjaEwidencji { get { return def; } set { def = value; } }
      /// <summary>
      /// Limits the definition picker to sales-register document definitions.
      /// </summary>
      public object GetListDefinicjaEwidencji()
      {
        CoreModule cm = CoreModule.GetInstance(cx);
        return cm.DefDokumentow.WgTypu[TypDokumentu.SprzedażEwidencja].CreateView();

      }

    }
    #endregion

    Soneta.Business.Context cx;
    ImportDodatkiParms parms;
    Session ses;
    [Context]
    public Soneta.Business.Context Context { get { return cx; } set { cx = value; } }

    [Context]
    public ImportDodatkiParms Parms { get { return parms; } set { parms = value; } }

    /// <summary>
    /// Hands the file path and chosen definition to RezultatImportu, whose Init performs the import
    /// before the result is shown.
    /// </summary>
    [Action("Importuj dokumenty sprzedaży", Description = "Importuj dokumenty sprzedaży", Priority = 1000, Icon = ActionIcon.Money,
    Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
    public RezultatImportu Funkcja()
    {
      var o = new RezultatImportu(cx, Parms.Sciezka, Parms.DefinicjaEwidencji);
      o.Init();
      return o;
    }
  }

}
