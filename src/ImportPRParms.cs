/*
 * Holds the parameters for the ProfitRoom import: the file path, which raises OnChanged on every
 * set. GetListSciezka supplies file-dialog settings for it, with a title and "csv" as the default
 * extension.
 */
using System;
using Soneta.Kasa;
using Soneta.Business;
using Soneta.Types;
using Soneta.Business.UI;
using Soneta.Ksiega;
using Soneta.Core;
using Soneta.Tools;


namespace tordeNor
{
  public class ImportPRParms : ContextBase
  {
    private String sciezka;

    public ImportPRParms(Context cx) : base(cx)
    {

    }
    [Caption("Ścieżka pliku")]
    [Priority(1)]
    public String Sciezka
    {
      get
      {
        return this.sciezka;
      }
      set
      {
        this.sciezka = value;
        this.OnChanged(EventArgs.Empty);

      }
    }
    public object GetListSciezka()
    {
      return new FileDialogInfo() { Title = "Wybierz plik", DefaultExt = "csv" };
    }


  }
}
