/*
 * Imports a ProfitRoom or Przelewy24 settlement file for a payment and links the payment to the
 * booking documents named in it. CzytajPlikCSV fills RozliczeniePR and sets TypImportu.
 * ZnajdzRezerwacje looks each reservation up through dsKsiegowosc and accumulates SumWartosc and
 * PRRezerwacje. ZapisRozliczenia passes the matched headers to UstawZaplataBS and stores the
 * totals as payment features. These three must run in this order, since each reads state left by
 * the one before. Funkcja runs them on the path from ImportPRParms and attaches the file, while
 * ReloadProfitRoom reruns them from an existing attachment. Both then clear Rozliczana and rebuild
 * the analytic description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Soneta.Kasa;
using Soneta.Business;
using Soneta.Types;
using Soneta.Business.UI;
using Soneta.Business.Db;
using Soneta.Ksiega;
using System.IO;
using System.Data.SqlClient;
using Soneta.Handel;
using tordeNor.Rozliczenia;

[assembly: Worker(typeof(tordeNor.FunkcjaZaplataProfitRoom2), typeof(Zaplata))]

namespace tordeNor
{
  public class FunkcjaZaplataProfitRoom2
  {
    /// <summary>
    /// Set by CzytajPlikCSV and read by ustawOpis and ZapisRozliczenia. ustawOpis calls ToLower on
    /// it, so a file must be read first.
    /// </summary>
    public string TypImportu;
    [Context]
    public Soneta.Business.Context Cx { get; set; }
    [Context]
    public Zaplata Zaplata { get; set; }

    [Context]
    public ImportPRParms Parms { get; set; }

    /// <summary>
    /// Sum of all parsed row amounts. Only ReloadProfitRoom resets it before reading.
    /// </summary>
    public decimal SumWartosc { get; set; }
    /// <summary>
    /// Reservation numbers each followed by '|', e.g. "A/1|B/2|". The trailing separator yields an
    /// empty last segment when split.
    /// </summary>
    public string PRRezerwacje { get; set; } = "";

    [Action("Dodaj ProfitRoom",
    Description = "Dodaj ProfitRoom",
    Priority = 1000,
    Icon = ActionIcon.Doc,
    Target = ActionTarget.ToolbarWithText)]
    public void Funkcja()
    {
      this.CzytajPlikCSV(Parms.Sciezka);
      this.ZnajdzRezerwacje();
      this.ZapisRozliczenia();
      // Rozliczana is switched off after linking, and a transaction is opened only when the flag
      // is set.
      if (Zaplata.Rozliczana)
      {
        using (Soneta.Business.ITransaction ts = Zaplata.Session.Logout(true))
        {
          Zaplata.Rozliczana = false;
          ts.CommitUI();
        }
      }
      ustawOpis(Zaplata);
      try
      {
        // The file is opened before same-named attachments are removed. Any exception here is
        // caught and ignored, so the settlement above stays in place even when no attachment gets
        // saved.
        using (var fileStream = File.OpenRead(Parms.Sciezka))
        {
          // Every attachment with the same file name is deleted, so the new copy replaces earlier
          // imports of that file.
          foreach (Attachment att in Zaplata.Attachments)
          {
            if (att.Name == Path.GetFileName(Parms.Sciezka))
            {
              using (Soneta.Business.ITransaction ts = Zaplata.Session.Logout(true))
              {
                att.Delete();
                ts.CommitUI();
              }
            }
          }
          using (Soneta.Business.ITransaction ts = Zaplata.Session.Logout(true))
          {
            var bm = BusinessModule.GetInstance(Zaplata);
            Attachment newAttachment = new Attachment(Zaplata, AttachmentType.File);
            bm.Attachments.AddRow(newAttachment);
            newAttachment.Name = Path.GetFileName(Parms.Sciezka);
            newAttachment.LoadFromStream(fileStream);
            ts.CommitUI();
          }
        }
      }
      catch (Exception)
      {
      }
    }

    [Action("Załaduj ponownie plik ProfitRoom",
   Description = "Dodaj ProfitRoom",
   Priority = 1000,
   Icon = ActionIcon.Doc,
   Mode = ActionMode.RunOne,
   Target = ActionTarget.Menu)]
    public string ReloadProfitRoom()
    {
      // Returns how many records were read, or 0 when the payment has no attachment with a
      // matching extension.
      var ile = 0;
           
      Attachment f = null;
      this.SumWartosc = 0;
      this.PRRezerwacje = "";
      // If several attachments match, the last one enumerated is used. The extension check ignores
      // case.
      foreach (Attachment att in Zaplata.Attachments)
      {
        var fName = att.Name.ToLower();
        if (fName.EndsWith(".xls") || fName.EndsWith(".csv") || fName.EndsWith(".xslx") || fName.EndsWith(".txt") )
        {
          f = att;
        }

      }
      if (f != null)
      {
        // The attachment is written under its own name to the temp folder so CzytajPlikCSV can
        // read it as a file. The copy is deleted at the end.
        var sc = Path.GetTempPath() + @"\" + f.Name;
        this.CopyStream(f.SaveToStream(), sc);
        if (File.Exists(sc))
        {
          var dsq = new dsRozliczenia();
          dsq.Init(this.Cx);
          dsq.PolaczSql();
          // Earlier settlement rows for this payment are removed first. A failed delete is ignored
          // and the import goes on.
          var q = "delete dbo.BaniaRozliczenia where Zaplataid = @zaplataId";
          var cmd = new SqlCommand(q, dsq.conn);
          cmd.Parameters.AddWithValue("@zaplataId", Zaplata.ID);
          try
          {
            cmd.ExecuteNonQuery();
          }
          catch (Exception)
          {


          }
          cmd.Dispose();
          dsq.conn.Dispose();

          // SumWartosc and PRRezerwacje were reset above, so the stored features reflect only this
          // file.
          this.CzytajPlikCSV(sc);
          ile = this.ZnajdzRezerwacje();
          this.ZapisRozliczenia();
          if (Zaplata.Rozliczana)
          {
            using (Soneta.Business.ITransaction ts = Zaplata.Session.Logout(true))
            {
              Zaplata.Rozliczana = false;
              ts.CommitUI();
            }
          }
          ustawOpis(Zaplata);
          File.Delete(sc);
        }


      }

      return "Zaczytałem " + ile + " rekordów";
    }

    /// <summary>
    /// Deletes each analytic element of the payment in its own transaction. It then adds one
    /// element for the full amount on dimension "2", with a symbol chosen from TypImportu.
    /// </summary>
    public void ustawOpis(Zaplata Wplata)
    {
      foreach (ElementOpisuZrodla o in Wplata.OpisAnalityczny)
      {
        using (ITransaction t = Wplata.Session.Logout(true))
        {
          o.Delete();
          t.CommitUI();
        }
      }

      using (ITransaction t = Wplata.Session.Logout(true))
      {
        var km = KsiegaModule.GetInstance(Wplata.Session);
        var zr = new ElementOpisuZrodla(Wplata);
        km.OpisAnalityczny.AddRow(zr);
        zr.Kwota = Wplata.Kwota;

        zr.Wymiar = "2";
        // Any type other than ProfitRoom, compared without regard to case, gets the Przelewy24
        // symbol.
        if (TypImportu.ToLower() == "profitroom")
          zr.Symbol = @"210-Profitroom";
        else
          zr.Symbol = @"210-Przelewy24";
        t.CommitUI();
      }

    }

    /// <summary>
    /// Strips double quotes and surrounding spaces, then parses with the current culture. Any
    /// failure, including a null argument, returns Date.Empty instead of throwing.
    /// </summary>
    static public Date ExcelDate(Object o)
    {
      try
      {
        string s = o.ToString().Replace('"', ' ').Trim();
        DateTime dt = DateTime.Parse(s);
        return new Date(dt);

      }
      catch
      {
        return Date.Empty;
      }
    }

    public void ZapisRozliczenia()
    {
      // Counts only records for which a header was found, so the array below has no empty slots.
      var ileDopasowanych = RozliczeniePR.Where(rr => (rr.nRow != null)).Count();
      var headers = new dsKsiegowosc.NaglowkiRow[ileDopasowanych];
      var i = 0;
        
     
      foreach (PRRecord2 r in RozliczeniePR.Where(rr => (rr.nRow != null)))
      {
        headers[i] = r.nRow;
        i++;
      }
      // When nothing matched, the reservation numbers are tried as document numbers. "A/1|B/2|"
      // becomes "('A/1','B/2','')", with any single quote inside a value doubled.
      if (headers.Length == 0)
      {
        var rr = this.PRRezerwacje.Split('|');
        var s = "";
        foreach (string r in rr)
        {
          if (s != "")
            s += ",";
          s = s + "'" + r.Replace("'", "''") + "'";
        }
        s = "(" + s + ")";
        var ds = new dsKsiegowosc();
        ds.Init(this.Cx);
        ds.GetDoksByNumers(s);
        headers = ds.Naglowki.ToArray<dsKsiegowosc.NaglowkiRow>();
      }
      FunkcjaWybierzDokumentBSRaport.UstawZaplataBS(Zaplata, headers, Cx, false, false);
      using(ITransaction ts = Zaplata.Session.Logout(true))
      {
        // Stored as features so that later actions can read them back, e.g. the BSIds refresh
        // reads PRRezerwacje.
        Zaplata.Features["PRWartosc"] = SumWartosc;
        Zaplata.Features["PRRezerwacje"] = PRRezerwacje;
        Zaplata.Features["PRTypImportu"] = TypImportu;
        ts.CommitUI();
      }

    }

    /// <summary>
    /// Every parsed record is counted and summed whether or not a header is found. ZapisRozliczenia
    /// later keeps only the records with a non-null nRow.
    /// </summary>
    public int ZnajdzRezerwacje()
    {
      var ile = 0;
      var ds = new dsKsiegowosc();
      ds.Init(this.Cx);
      foreach (PRRecord2 r in RozliczeniePR)
      {
        // A row whose payment date failed to parse passes Date.Empty here through the
        // Date-to-DateTime conversion.
        r.nRow = ds.GetNaglowekRezerwacjaCM(r.NrRezerwacji, r.Wartosc, (DateTime)r.DataWplaty);
        ile++;
        this.SumWartosc += r.Wartosc;
        PRRezerwacje = this.PRRezerwacje + r.NrRezerwacji + "|";
      }
      return ile;
    }
   

      /// <summary>
      /// Lines up to and including the first one whose first column is "L.p." or ":L.p.:" are
      /// skipped. Only lines after that header become records.
      /// </summary>
      public void CzytajPlikCSV(String sciezka)
      {

        this.RozliczeniePR = new List<PRRecord2>();

        string[] lines = System.IO.File.ReadAllLines(sciezka, System.Text.Encoding.Default);

        // Starts as ProfitRoom and becomes Przelewy24 once any row marks PremiumHotel. Nothing in
        // the loop switches it back.
        TypImportu = "ProfitRoom";
        bool fheader = false;
        for (int l = 0; l < lines.Length; l++ )
        {
          int ascii = 9;  // The ascii value for the character.
          char myChar = Convert.ToChar(ascii);
          // Tab is tried first, then comma, then semicolon. A fallback is tried only for lines
          // longer than 10 characters, so short unsplit lines stay single-column and are ignored.
          string[] kolumny = lines[l].Replace("\"", "").Split(myChar);
          if (kolumny.Length <= 1 && lines[l].Length > 10)
          {
            kolumny = lines[l].Replace("\"", "").Split(',');
          }
          if (kolumny.Length <= 1 && lines[l].Length > 10)
          {
            kolumny = lines[l].Replace("\"", "").Split(';');
          }
          if (kolumny.Length > 1)
          {
            if (!fheader)
            {
                if (kolumny[0].Trim() == "L.p." || kolumny[0].Trim() == ":L.p.:")
                  fheader = true;
            }
            else
            {
              var nr = new PRRecord2();
              try
              {
                // Any parse or index failure in this block jumps to the catch. Fields already set
                // before the failure are kept.
                nr.IdTrasakcji = Int32.Parse(kolumny[1]);
                nr.DataPrzyjecia = ExcelDate(kolumny[2]);
                nr.DataWplaty = ExcelDate(kolumny[3]);

                // The amount is given in hundredths, so "12345" becomes 123.45.
                nr.Wartosc = (decimal)Int32.Parse(kolumny[4]) / 100;
                // In rows with fewer than 10 columns, column 8 holds the reservation number when
                // it contains '/'. Otherwise columns 10 and 11 are read, and the catch takes over
                // if they do not exist.
                if (kolumny.Length < 10 && !string.IsNullOrEmpty(kolumny[8]) && kolumny[8].Contains("/"))
                {
                  nr.NrRezerwacji = kolumny[8].Trim();

                }
                else
                {
                  // Column 10 equal to "PremiumHotel" marks a Przelewy24 row whose reservation
                  // number is in column 11.
                  if (kolumny[10] == "PremiumHotel")
                  {
                    TypImportu = "Przelewy24";
                    nr.NrRezerwacji = kolumny[11];
                  }
                  else
                  {
                    // The number is the last ':'-separated part of the title in column 9, e.g.
                    // "Kod rezerwacji: AB12" gives "AB12". When the title ends with ':', the part
                    // before it is used.
                    nr.Tytul = kolumny[9].Trim();
                    var ss = nr.Tytul.Split(':');
                    nr.NrRezerwacji = ss[ss.Length - 1].Trim();
                    if (nr.NrRezerwacji == "")
                    {
                      nr.NrRezerwacji = ss[ss.Length - 2].Trim();
                    }
                    // A title ending in PremiumHotel, in any case, also marks Przelewy24, and the
                    // reservation number is then read from column 10.
                    if (nr.NrRezerwacji.ToUpper() == "PREMIUMHOTEL")
                    {
                      TypImportu = "Przelewy24";
                      nr.NrRezerwacji = kolumny[10].Trim();
                    }

                    if (nr.NrRezerwacji == null)
                    {
                      for (int s = 0; s < kolumny.Length; s++)
                      {
                        if (kolumny[s].ToLower().Contains("kod rezerwacji"))
                        {
                          nr.Tytul = kolumny[s];
                          ss = nr.Tytul.Split(':');
                          nr.NrRezerwacji = ss[ss.Length - 1].Trim();
                          break;
                        }
                      }
                    }
                  }
                }

              }
              catch
              {
                // For rows that broke the expected layout, the first column containing "kod
                // rezerwacji" supplies the number after its last ':'.
                for (int s = 0; s < kolumny.Length; s++)
                {
                  if (kolumny[s].ToLower().Contains("kod rezerwacji"))
                  {
                    nr.Tytul = kolumny[s];
                    string[] ss = nr.Tytul.Split(':');
                    nr.NrRezerwacji = ss[ss.Length - 1].Trim();
                    if (nr.NrRezerwacji == "")
                    {
                      nr.NrRezerwacji = ss[ss.Length - 2].Trim();
                    }

                    break;
                  }
                }
              }
              // Rows whose transaction id is 0 are dropped. This includes rows whose id failed to
              // parse, even if the fallback found a reservation number.
              if (nr.IdTrasakcji != 0)
                RozliczeniePR.Add(nr);
            }
          }
        }
      }


      /// <summary>
      /// Copies the stream from its current position into a newly created or truncated file. The
      /// source stream is left open.
      /// </summary>
      public void CopyStream(System.IO.Stream stream, string destPath)
    {
      using (var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write))
      {
        stream.CopyTo(fileStream);
      }
    }

    /// <summary>
    /// Replaced with a new list by each CzytajPlikCSV call, and null until a file has been read.
    /// </summary>
    public List<PRRecord2> RozliczeniePR { get; set; }


    /// <summary>
    /// One settlement row. nRow holds the booking header found for NrRezerwacji, or null.
    /// </summary>
    public class PRRecord2
    {
      public String NrRezerwacji { get; set; }

      public Date DataPrzyjecia { get; set; }
      public Date DataWplaty { get; set; }
      public String Tytul { get; set; }
      public Decimal Wartosc { get; set; }
      public dsKsiegowosc.NaglowkiRow nRow { get; set; }
      public int IdTrasakcji { get; set; }
    }

  }

}
