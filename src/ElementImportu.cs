/*
 * Holds the two row types of an import result: ElementImportu keeps one imported document's
 * number, correction flag, status and message, and ElementImportyKnt keeps a counterparty read
 * from the import source, its matched Kontrahent, the differences found and the user's decision
 * about it. Each type builds a DataAppearance from its status or decision, and setting Decyzja
 * notifies the matched counterparty's session of the change.
 */
using Soneta.Business;
using Soneta.CRM;

namespace tordeNor
{
	public class ElementImportu
	{
		public enum StatusImport { Informacja=1,
									Ostrzeżenie,
									Błąd};

		public StatusImport Status { get; set; }

		public string NumerDokumentu { get; set; }

		public string Komunikat { get; set; }

		public bool Korekta { get; set; }

		/// <summary>
		/// Błąd gives bold red and Ostrzeżenie gives bold blue, while Informacja returns a new
		/// DataAppearance with nothing set on it.
		/// </summary>
		public DataAppearance GetAppearance()
		{
			DataAppearance dataAppear = new DataAppearance();
			if (Status == StatusImport.Błąd )
			{
				dataAppear.SetFontStyleFromName(DataAppearance.FontStyleNames.Bold);
				dataAppear.SetForeColorFromName("Red");
				
			}
			else if (Status == StatusImport.Ostrzeżenie)
			{
				dataAppear.SetFontStyleFromName(DataAppearance.FontStyleNames.Bold);
				dataAppear.SetForeColorFromName("Blue");
			}
			return dataAppear;
		}
	}

	public class ElementImportyKnt
	{
		
		public int IdFidelio { get; set; }

		public string IdGP { get; set; }

		public Kontrahent KntEnova { get; set; }

		public string Różnice { get; set; }

		public string NipFidelio { get; set; }

		public string KodFidelio { get; set; }

		public string NazwaFidelio { get; set; }

		public string KodPocztowyFidelio { get; set; }

		public string MiejscowoscFidelio { get; set; }

		public string KodKrajuFidelio { get; set; }

		public string UlicaNumer { get; set; }

		/// <summary>
		/// Ponumerowana flaga określająca zmiany na wczytywanym kontrahencie
		/// </summary>
		public int FlagaZmian { get; set; }

		public bool NIPnieprawidlowy { get; set; }

		public int NowyKntId { get; set; } // zmienia sie w przypadku dodawania nowego (niema w felidio )

		public enum DecyzjaStany
		{
			ZmienDane=1,
			DodajNowegoKontrahenta=2,
			Pozostaw=0
		}

	    /// <summary>
	    /// A new row starts as Pozostaw, so nothing is written for a counterparty until a different
	    /// decision is chosen.
	    /// </summary>
	    DecyzjaStany decyzja = DecyzjaStany.Pozostaw;

		public DecyzjaStany Decyzja
		{ get 
			{
				return decyzja;
			}
			set
			{
				decyzja = value;
				// The session is notified only when KntEnova is set, so rows without a matched
				// counterparty change without raising any notification.
				if (KntEnova != null)
					KntEnova.Session.InvokeChanged();
			}
		}

		public bool DecyzjaRO { get; set; }

		public bool IsReadOnlyDecyzja()
		{
			return DecyzjaRO;
		}

		/// <summary>
		/// Foreground follows the decision, and an invalid NIP adds an OrangeRed background on top
		/// of it; for example, a ZmienDane row with a bad NIP is bold blue on OrangeRed.
		/// </summary>
		public DataAppearance GetAppearance()
		{
			DataAppearance dataAppear = new DataAppearance();
			if (Decyzja == DecyzjaStany.DodajNowegoKontrahenta )
			{
				dataAppear.SetFontStyleFromName(DataAppearance.FontStyleNames.Bold);
				dataAppear.SetForeColorFromName("Green");

			}
			else if (Decyzja == DecyzjaStany.ZmienDane)
			{
				dataAppear.SetFontStyleFromName(DataAppearance.FontStyleNames.Bold);
				dataAppear.SetForeColorFromName("Blue");
			}
			if (NIPnieprawidlowy)
			{
				dataAppear.SetBackColorFromName("OrangeRed");
			}
			return dataAppear;
		}
	}
}
