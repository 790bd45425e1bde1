/*
 * Imports allowances for employees from a comma-separated file chosen in the parameters. Each line
 * carries an employee code or PESEL, an element definition name and an amount. The action resolves
 * the employee and parses the amount. For each matched employee with a non-zero amount,
 * dodajDodatek creates a Dodatek whose history entry covers the chosen period, each in its own
 * committed transaction.
 */
using System;
using Soneta.Business;
using Soneta.Business.UI;

using Soneta.Kadry;
using Soneta.Place;
using Soneta.Types;
using System.Diagnostics;

using Soneta.Tools;

using System.IO;
using System.Text;

[assembly: Worker(typeof(tordeNor.FunkcjaImportujDodatki), typeof(Pracownik))]

namespace tordeNor
{
  public class FunkcjaImportujDodatki
  {
    Context cx;
    /// <summary>
    /// Dialog parameters injected through the Parms context property; Sciezka and Okres are read
    /// for every line of the import.
    /// </summary>
    public class ImportDodatkiParms : ContextBase
    {
      public ImportDodatkiParms(Context cx) : base(cx)
      {
      }

      string sciezka;
      [Caption("Ścieżka pliku")]
      [Priority(1)]
      public string Sciezka { get { return sciezka; } set { sciezka = value; OnChanged(EventArgs.Empty); } }
      /// <summary>
      /// Makes the path field open a file picker defaulting to the csv extension.
      /// </summary>
      public object GetListSciezka() { return new FileDialogInfo { Title = "Wybierz plik", DefaultExt = "csv" }; }

      FromTo okres;
      [Caption("Okres dodatków")]
      [Priority(2)]
      public FromTo Okres { get { return okres; } set { okres = value; OnChanged(EventArgs.Empty); } }
    }

    [Context]
    public Context Context { get { return cx; } set { cx = value; } }
    Pracownik pracownik;
    ImportDodatkiParms parms;

    [Context]
    public ImportDodatkiParms Parms { get { return parms; } set { parms = value; } }

    [Context]
    public Pracownik Pracownik { get { return pracownik; } set { pracownik = value; } }


    [Action("Importuj dodatki", Priority = 1000, Mode = ActionMode.SingleSession, Target = ActionTarget.Menu | ActionTarget.ToolbarWithText, Description = "Importuj dodatki z pliku csv", Icon = ActionIcon.ADD)]
    public void Funkcja()
    {
      Trace.WriteLine("ścieżka :  " + parms.Sciezka, "Import Dodatków");

      // A missing or empty path ends the action silently, before any file access.
      if (parms.Sciezka == null || parms.Sciezka == "") return;
      KadryModule kadry = KadryModule.GetInstance(Pracownik.Session);

      // The whole file is read at once with the system default encoding.
      string[] LINIE = File.ReadAllLines(Parms.Sciezka, System.Text.Encoding.Default);
      Trace.WriteLine("lini:  " + LINIE.Length, "Import Dodatków");

      foreach (string LINIA in LINIE)
      {
        string[] kol = LINIA.Split(',');

        // Blank or short lines, with fewer than three fields, are skipped; fields after the third
        // are ignored.
        if (kol.Length < 3) continue;

        Trace.WriteLine("analiza lini:  " + LINIA, "Import Dodatków");

        string PESEL_JOB = kol[0];

        // The first field is tried as an employee code first.
        Pracownik prac = kadry.Pracownicy.WgKodu[PESEL_JOB];
        if (prac == null)
        {
          // The loop has no break, so when several employees share the PESEL, the last one
          // employed on a full-time contract in Okres wins.
          foreach (Pracownik p in kadry.Pracownicy.WgPESEL[PESEL_JOB].CreateView())
            if (p.JestZatrudnionyNaEtat(Parms.Okres))
              prac = p;


          // With nobody employed in the period, the first employee with that PESEL is taken.
          if (prac == null)
            prac = (Pracownik)kadry.Pracownicy.WgPESEL[PESEL_JOB].CreateView().GetFirst();

        }


        // Lines whose first field matches no employee are dropped without any message.
        if (prac != null)
        {

          decimal ilosc = 0;
          // Parsing tries invariant culture first, so "150.5" gives 150.5. Then it tries the
          // current culture, once with commas turned into dots and once with dots turned into
          // commas. If every attempt fails, ilosc stays 0.
          try
          {
            ilosc = decimal.Parse(kol[2], System.Globalization.CultureInfo.InvariantCulture);
          }
          catch
          {
            try
            {
              ilosc = decimal.Parse(kol[2].Replace(",", "."));
            }
            catch
            {
              try
              {
                ilosc = decimal.Parse(kol[2].Replace(".", ","));
              }
              catch { }
            }
          }

          // A zero amount, whether literal or from a failed parse, adds nothing.
          if (ilosc != 0)
            dodajDodatek(prac, kol[1], (Currency)ilosc, Parms.Okres);
        }

      }


    }

    #region Statyczne
    /// <summary>
    /// An element name with no definition is ignored. The history entry taken from Last after
    /// AddRow gets the element, period and amount as its base.
    /// </summary>
    public static void dodajDodatek(Pracownik pracownik, string NazwaDodatku, Currency wartosc, FromTo okres)
    {
      Trace.WriteLine("ifunkcja dodajDodatek: " + pracownik + " Nazwa : " + NazwaDodatku + " wartosc : " + wartosc, "Import Dodatków");
      KadryModule kadry = KadryModule.GetInstance(pracownik);
      PlaceModule place = PlaceModule.GetInstance(pracownik);
      var def = place.DefElementow.WgNazwy[NazwaDodatku];
      if (def == null) return;
      using (ITransaction t = pracownik.Session.Logout(true))
      {
        Dodatek dodatek = new Dodatek(pracownik);
        kadry.Dodatki.AddRow(dodatek);
        DodHistoria skl = dodatek.Last;
        skl.Element = def;
        skl.Okres = okres;
        skl.Podstawa = wartosc;
        t.CommitUI();
      }
    }
    #endregion

    /// <summary>
    /// The action is offered for every employee.
    /// </summary>
    public static bool IsVisibleFunkcja(Pracownik dok)
    {
      return true;
    }
  }
}
