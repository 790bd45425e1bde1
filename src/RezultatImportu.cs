/*
 * Imports sales documents from three XML files in one folder into VAT sales register entries. Init
 * loads the header, position and counterparty files and then calls SprawdzKontrahentow, which
 * compares each distinct counterparty with the database. If differences are found, it returns with
 * them in ElementyImportuKnt, and ZapiszDecyzjeKnt later applies the decisions and calls
 * TworzDokumenty; otherwise TworzDokumenty runs at once. TworzDokumenty builds each document in
 * its own session, records a status row per document, and ends by listing numbering gaps. The
 * loaded XmlDocument fields are shared by these steps, so Init must succeed before any of the
 * others runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Core;
using Soneta.Business;
using System.Xml;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Types;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Ksiega;
using System.Diagnostics;
using Soneta.Zadania;
using System.Globalization;

namespace tordeNor
{
	public class RezultatImportu
	{
		public Context Cx;
		public string Path;
		public DefinicjaDokumentu DefinicjaEwidencji;
		XmlDocument docNag;
		XmlDocument docElem;
		XmlDocument docKnt;
		Session ses = null;
		List<ElementImportu> elementy = new List<ElementImportu>();
		List<ElementImportyKnt> elementyKnt = new List<ElementImportyKnt>();
		/// <summary>
		/// When true, the header transaction is not committed, no fallback counterparty is looked
		/// up, and elements, payments, analytic entries and the save are all skipped.
		/// </summary>
		bool trybTest = false; // skrocony tryb importu 

		public List<ElementImportu> ElementyImportu
		{
			get
			{
				return elementy;
			}
		}

		public List<ElementImportyKnt> ElementyImportuKnt
		{
			get
			{
				return elementyKnt;
			}
		}

		/// <summary>
		/// SprawdzKontrahentow uses this to choose between creating documents straight away and
		/// waiting for decisions on the differing counterparties.
		/// </summary>
		public bool IsVisibleElementyKnt { get { return ElementyImportuKnt.Count > 0; } }

		public RezultatImportu(Context cx, string path, DefinicjaDokumentu def)
		{
			Cx = cx;
			Path = path;
			DefinicjaEwidencji = def;
		}

		/// <summary>
		/// Only numbers containing '/' are counted, parsed from the part before the first '/'; for
		/// example, 5/A, 8/A and 6/A sort to 5, 6, 8 and give BrakujaceNumery "7,". Corrections are
		/// checked in a separate list, and a non-numeric prefix makes int.Parse throw.
		/// </summary>
		public void PrzeanalizujNumeryDok()
		{
			List<int> numeryDok = new List<int>();
			List<int> numeryKorekt = new List<int>();
			foreach (ElementImportu elem in ElementyImportu)
			{
				string[] tabN = elem.NumerDokumentu.Split('/');
				if (tabN.Length > 1)
				{
					if (elem.Korekta)
					{
						numeryKorekt.Add(int.Parse(tabN[0]));
					}
					else
					{
						numeryDok.Add(int.Parse(tabN[0]));
					}
				}
			}
			BrakujaceNumery = "";
			numeryDok.Sort();
			int prevElem = 0;
			foreach (int el in numeryDok)
			{
				// prevElem 0 marks the first number; a duplicate number gives a difference of 0
				// and an empty loop, so nothing is added for it.
				if (prevElem != 0)
				{
					if (el - prevElem != 1)
					{
						for (int i = prevElem +1 ; i < el; i++ )
						{
							// Each missing number is appended followed by a comma, so a non-empty
							// result always ends with ','.
							BrakujaceNumery =BrakujaceNumery +  i.ToString() + ",";
						}
					}
				}
				prevElem = el;
			}
			BrakujaceKorekty = "";
			numeryKorekt.Sort();
			prevElem = 0;
			foreach (int el in numeryKorekt)
			{
				if (prevElem != 0)
				{
					if (el - prevElem != 1)
					{
						for (int i = prevElem + 1; i < el; i++)
						{
							BrakujaceKorekty = BrakujaceKorekty + i.ToString() + ",";
						}
					}
				}
				prevElem = el;
			}		
		}

		/// <summary>
		/// The new row starts as Informacja; DodajBlad and DodajOstrzezenie change the last row in
		/// the list, so they must be called after DodajDok for the current document.
		/// </summary>
		public void DodajDok(string numer, bool korekta)
		{
			ElementImportu elImp = new ElementImportu();
			elImp.NumerDokumentu = numer;
			elImp.Korekta = korekta;
			elImp.Status = ElementImportu.StatusImport.Informacja;
			elementy.Add(elImp);
		}
		/// <summary>
		/// Last() throws on an empty list, and an existing message on the row is overwritten.
		/// </summary>
		public void DodajBlad(string komunikat)
		{
			ElementImportu elImp = ElementyImportu.Last();
			elImp.Status = ElementImportu.StatusImport.Błąd;
			elImp.Komunikat = komunikat;
		}
		public void DodajOstrzezenie(string komunikat)
		{
			ElementImportu elImp = ElementyImportu.Last();
			elImp.Status = ElementImportu.StatusImport.Ostrzeżenie;
			elImp.Komunikat = komunikat;
		}

		public string BrakujaceNumery { get; set; }

		public string BrakujaceKorekty { get; set; }

		public string BladOgolny { get; set; }

		/// <summary>
		/// The three file names are joined to Path with a backslash. A load failure stores the
		/// stack trace in BladOgolny and returns, so the remaining files are not loaded and no
		/// counterparties or documents are processed.
		/// </summary>
		public void Init()
		{
			string docNagPath = Path + @"\" + "WF_NAGLOWEK.xml";
			string docElemPath = Path + @"\" + "WF_POZYCJE.xml";
			string docKntPath = Path + @"\" + "WF_KONTRAHENT.xml";

			docNag = new XmlDocument();
			try
			{
				docNag.Load(docNagPath);
			}
			catch(Exception e)
			{
				Trace.WriteLine("Nie można załadować pliku nagłówków. " + e,"Import Sprzedazy");
				BladOgolny = e.StackTrace;
				return;
			}

			docElem = new XmlDocument();
			try
			{
				docElem.Load(docElemPath);
			}
			catch(Exception e1)
			{
				Trace.WriteLine("Nie można załadować pliku elementów. " + e1, "Import Sprzedazy");
				BladOgolny = e1.StackTrace;
				return;
			}

			docKnt = new XmlDocument();
			try
			{
				docKnt.Load(docKntPath);
			}
			catch(Exception e2)
			{
				Trace.WriteLine("Nie można załadować pliku kontrahentów. " + e2, "Import Sprzedazy");
				BladOgolny = e2.StackTrace;
				return;
			}
			SprawdzKontrahentow();

		}

		public void SprawdzKontrahentow()
		{
			elementyKnt = new List<ElementImportyKnt>();
			ses = Cx.Session;
			List<int> dodaniKnt = new List<int>();
			// Each non-zero ID_KONTRAHENTA is checked once, because dodaniKnt records every id
			// already seen; ZnajdzKontrahenta fills elem through ref, and only rows with a
			// non-zero FlagaZmian are kept.
			foreach (XmlNode node in docNag["MFPL_WF_NAGLOWEK"])
			{
				int knt = int.Parse(node["ID_KONTRAHENTA"].InnerText);
				if (knt != 0 && !dodaniKnt.Contains(knt))
				{
					ElementImportyKnt elem = new ElementImportyKnt();
					// KntEnova is still null at this point, so the Decyzja setter raises no
					// session notification.
					elem.Decyzja = ElementImportyKnt.DecyzjaStany.Pozostaw;
					Kontrahent kntEnova = FunkcjaImportujDokSprzedazy.ZnajdzKontrahenta(docKnt, knt, true, ses, ref elem, true);
					if (elem.FlagaZmian != 0 )
					{
						elementyKnt.Add(elem);
					}
					dodaniKnt.Add(knt);
				}
			}
			if (!IsVisibleElementyKnt)
			{
				TworzDokumenty();
			}
		}

		/// <summary>
		/// Only rows whose decision is not Pozostaw are applied, and each is committed and saved in
		/// its own new session before the next row is handled.
		/// </summary>
		public void ZapiszDecyzjeKnt()
		{
			foreach (ElementImportyKnt elem in elementyKnt.Where((elk) => elk.Decyzja != ElementImportyKnt.DecyzjaStany.Pozostaw))
			{
				Kontrahent knt = null;
				using (Session sesnew = Cx.Session.Login.CreateSession(false,false))
				{
					using (ITransaction t = sesnew.Logout(true))
					{
						CRMModule mod = CRMModule.GetInstance(sesnew);
						if (elem.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta)
						{
							knt = new Kontrahent();
							mod.Kontrahenci.AddRow(knt);
							// While the code already exists, two digits from the current tick
							// count are appended, after first cutting a code longer than 16
							// characters to 16; for example, a 20-character code becomes 16
							// characters plus 2 digits.
							while (mod.Kontrahenci.WgKodu[elem.KodFidelio] != null)
							{
								int countLen = elem.KodFidelio.Length;
								if (countLen > 16)
								{
									elem.KodFidelio = elem.KodFidelio.Substring(0,16);
								}
								elem.KodFidelio = elem.KodFidelio + DateTime.Now.Ticks.ToString().Substring(13,2);
							}
							knt.Kod = elem.KodFidelio;
							// The NIP is copied to EuVAT only when it has at most 13 characters,
							// or when a country code is given and it has fewer than 18.
							if (elem.NipFidelio.Length <= 13 || ((elem.KodKrajuFidelio != "") && (elem.NipFidelio.Length < 18))) knt.EuVAT = elem.NipFidelio;
							
							knt.Nazwa = elem.NazwaFidelio;
							// Each address field is set in its own try with an empty catch, so a
							// rejected value leaves that field unset and the remaining fields are
							// still written.
							try
							{
								knt.Adres.KodKraju = elem.KodKrajuFidelio;
							}
							catch
							{ }
							try
							{
								knt.Adres.KodPocztowyS = elem.KodPocztowyFidelio;
							}
							catch
							{ }
							try
							{
								knt.Adres.Miejscowosc = elem.MiejscowoscFidelio;
							}
							catch
							{ }
							knt.Adres.ParseUlicaNumer(elem.UlicaNumer);
							// The import id moves to the new counterparty, and the previously
							// matched one has KntFidelioId reset to 0; this line needs KntEnova to
							// be non-null.
							knt.Features["KntFidelioId"] = elem.IdFidelio;
							mod.Kontrahenci[elem.KntEnova.ID].Features["KntFidelioId"] = 0;
						}
						else if (elem.Decyzja == ElementImportyKnt.DecyzjaStany.ZmienDane)
						{
							knt = mod.Kontrahenci[elem.KntEnova.ID] ;
							// Bit 0x1000 updates the NIP, bit 0x100 the name and bit 0x10 the
							// address; for example, a flag of 0x1010 changes the NIP and address
							// but leaves the name.
							int flagaWejscie = elem.FlagaZmian & 0b1_0000_0000_0000;

							if (flagaWejscie != 0)
							{
								knt.NIP = elem.NipFidelio;
							}
							flagaWejscie = elem.FlagaZmian & 0b0001_0000_0000;
							if (flagaWejscie != 0)

							{
								knt.Nazwa = elem.NazwaFidelio;
							}

							flagaWejscie = elem.FlagaZmian & 0b0000_0001_0000;
							if (flagaWejscie != 0)
							{
								try
								{
									knt.Adres.KodKraju = elem.KodKrajuFidelio;
								}
								catch
								{ }
								try
								{
									knt.Adres.KodPocztowyS = elem.KodPocztowyFidelio;
								}
								catch
								{ }
								try
								{
									knt.Adres.Miejscowosc = elem.MiejscowoscFidelio;
								}
								catch
								{ }
								knt.Adres.ParseUlicaNumer(elem.UlicaNumer);
							}
								
						}
						t.CommitUI();
					}
					sesnew.Save();
					
				}
				// NowyKntId is set after the save, so TworzDokumenty can find the new counterparty
				// by id.
				if (elem.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta)
				{
					if(knt != null)
						elem.NowyKntId = knt.ID;
				}

			}
			TworzDokumenty();

		}

		public void TworzDokumenty()
		{
			List<int> docModIdImport = new List<int>();
			foreach (XmlNode node in docNag["MFPL_WF_NAGLOWEK"])
			{
				// Each document gets a fresh session stored in ses, which is disposed at the end
				// of the iteration or when the document is skipped.
				ses = Cx.Session.Login.CreateSession(false,false);
				EwidencjaVatModule vatModule = EwidencjaVatModule.GetInstance(ses);
				CoreModule coreModule = CoreModule.GetInstance(ses);
				CRMModule crmModule = CRMModule.GetInstance(ses);

				
				int idDokImport = int.Parse(node["ID_DOKUMENTU"].InnerText); // id z systemu importowanego
				string numerDokumentu = node["NUMER"].InnerText;
				Trace.WriteLine("Import Dokument  " + numerDokumentu +"[" + idDokImport +"]", "Import Sprzedazy");

				
				// A repeated ID_DOKUMENTU in the header file is logged and skipped, so only its
				// first header is imported.
				if (docModIdImport.Contains(idDokImport))
				{
					Trace.WriteLine("Dokument juz istnieje w liście importowanych. idę dalej!  ", "Import Sprzedazy");
					ses.Dispose();
					continue;
				}
					
				docModIdImport.Add(idDokImport);

				int knt = int.Parse(node["ID_KONTRAHENTA"].InnerText);
				int dokKoryg = int.Parse(node["DOK_KOREKTY"].InnerText);

				// The row is added first, so any later DodajBlad call in this iteration marks this
				// document.
				DodajDok(numerDokumentu, ((dokKoryg != 0) ? true : false)); // dodajemy do listy

				Soneta.Types.Date dataWystaw = DateTime.Parse(node["DATA_WYSTAWIENIA"].InnerText);
				Soneta.Types.Date dataSprzedazy = DateTime.Parse(node["DATA_SPRZEDAZY"].InnerText);
				// The invariant culture makes the amount parse with '.' as the decimal separator,
				// while the dates are parsed with the current culture.
				decimal wartBrutto = decimal.Parse(node["WARTOSC_BRUTTO"].InnerText, CultureInfo.InvariantCulture);
				int czyZaliczkowa = int.Parse(node["CZY_ZALICZKOWA"].InnerText);
				int czyKoncowa = int.Parse(node["CZY_KONCOWA"].InnerText);
				int fzalOrg = int.Parse(node["ID_FZAL_ORG"].InnerText);
				string fzalNumer = node["NUMER_F_ZAL"].InnerText;

				SprzedazEwidencja docEw = null;
				Kontrahent kntImp = null;
				List<FunkcjaImportujDokSprzedazy.FormyPlatnosciImoprt> formyPlat = FunkcjaImportujDokSprzedazy.PobierzFormyPlatnosci(docNag, idDokImport);
				bool musiBycKnt = false;

				// A counterparty is required when any payment form is a transfer, and the negated
				// flag is passed to ZnajdzKontrahenta.
				foreach ( FunkcjaImportujDokSprzedazy.FormyPlatnosciImoprt f in formyPlat)
				{
					musiBycKnt = musiBycKnt || f.IsPrzelew;
				}

				ElementImportyKnt elKnt = null;
				try
				{
					// This matches only counterparties that ZapiszDecyzjeKnt has just created;
					// First() throws when there is none, and the empty catch leaves kntImp null so
					// the lookup below runs.
					elKnt = elementyKnt.Where((ek) => ek.IdFidelio == knt && ek.Decyzja == ElementImportyKnt.DecyzjaStany.DodajNowegoKontrahenta && ek.NowyKntId != 0).First();
					if (elKnt != null)
					{
						kntImp = CRMModule.GetInstance(ses).Kontrahenci[elKnt.NowyKntId];
					}
				}
				catch
				{
				}
				if (kntImp == null)
				{
					kntImp = FunkcjaImportujDokSprzedazy.ZnajdzKontrahenta(docKnt, knt, !musiBycKnt, ses, ref elKnt, false);
				}

				// When no counterparty is found, the one with code OSOBA.FIZYCZNA is used, except
				// in test mode.
				if (kntImp == null)
				{
					Trace.WriteLine("Kontrahent jest pusty lub transakcja gotówkowa " + numerDokumentu + "  knt id:" + knt, "Import Sprzedazy");
					if (!trybTest)
					{
						kntImp = CRMModule.GetInstance(ses).Kontrahenci.WgKodu["OSOBA.FIZYCZNA"];
					}
				}
				Trace.WriteLine("ustalono kotrahenta " + kntImp + " dla dokumentu :" + numerDokumentu, "Import Sprzedazy");

				using (ITransaction t = ses.Logout(true))
				{
					docEw = new SprzedazEwidencja();
					coreModule.DokEwidencja.AddRow(docEw);
					docEw.Definicja = DefinicjaEwidencji;
					docEw.NumerDokumentu = numerDokumentu;
					// For a blocked counterparty, the current row is marked as an error, the
					// transaction is left uncommitted, and the session is disposed without a save.
					if (kntImp.Blokada)
					{
						DodajBlad("Zablokowany kontrahent " + kntImp.Kod) ;
						ses.Dispose();
						continue;
					}
					docEw.Podmiot = kntImp;
					docEw.DataDokumentu = dataWystaw;
					docEw.DataOperacji = dataSprzedazy;
					docEw.Opis = "Sprzedaż Hotel";
					// Any flag value above 0 is stored as true.
					docEw.Features["Zaliczkowa"] = (czyZaliczkowa > 0) ? true : false;
					docEw.Features["Koncowa"] = (czyKoncowa > 0) ? true : false;
					docEw.Features["NrFakturyZaliczkowej"] = fzalNumer;
					docEw.Features["FidelioWartosc"] = wartBrutto;
					docEw.Features["SprFidelioId"] = idDokImport;

					if (!trybTest)
						t.CommitUI();
				}


				if (docEw != null)
				{
					List<ElementyInfoImport> pozycje = new List<ElementyInfoImport>();

					foreach (XmlNode p in docElem["MFPL_WF_POZYCJE"])
					{
						if (int.Parse(p["ID_DOK_HANDLOWEGO"].InnerText) == idDokImport)
						{
							pozycje.Add(new ElementyInfoImport(p));
						}
					}

					// Positions are sorted by net value in descending order, so the largest
					// position is added first.
					pozycje.Sort((ElementyInfoImport x, ElementyInfoImport y) => y.ElWartoscNetto.CompareTo(x.ElWartoscNetto));

					if (!trybTest)
					{

						foreach (ElementyInfoImport p in pozycje)
						{
							using (ITransaction t = ses.Logout(true))
							{
								ElemEwidencjiVATSprzedaz elEw = new ElemEwidencjiVATSprzedaz(docEw);

								vatModule.EleEwidencjiVATT.AddRow(elEw);

								
								// DepCode 691 and 108 get the NiePodlega rate, 400 and 401 are
								// treated as international, and any other code is domestic with a
								// rate found among the current rates by KodVAT divided by 100.
								if (p.DepCode == 691 || p.DepCode == 108)
								{
									elEw.DefinicjaStawki = coreModule.DefStawekVat.NiePodlega;
									elEw.Rodzaj = RodzajZakupuVAT.Inny;
								}
								else
								{
									Trace.WriteLine("KodVAT :" + p.KodVAT, "Import Sprzedazy");
									elEw.DefinicjaStawki = coreModule.DefStawekVat[Soneta.Core.StatusStawkiVat.Obowiązujący, new Percent(p.KodVAT / 100), false];
									if (p.DepCode == 400 || p.DepCode == 401)
									{
										elEw.Rodzaj = RodzajZakupuVAT.ZakupMiedzynarodowy;
									}
									else
									{
										elEw.Rodzaj =RodzajZakupuVAT.ZakupKrajowy;
									}
								}
								elEw.Netto = p.ElWartoscNetto;
								elEw.VAT = p.ElWartoscVAT;

								elEw.OpisDodatkowy = p.DepCode.ToString()  + " " + p.NazwaDepCode;
								elEw.Features["DepCode"] = p.DepCode;
								t.CommitUI();
							}
							
							// After each element is committed, the first payment found on the
							// document, if there is one, is deleted in its own transaction.
							Platnosc p1 = (Platnosc)docEw.Platnosci.CreateView().GetFirst();
							if (p1 != null)
							{
								using (ITransaction t = docEw.Session.Logout(true))
								{
									p1.Delete();
									t.CommitUI();
								}
							}
						}
					}

				}
				
				//sprawdzenie kwot
				if (!trybTest)
				{
					// A gross-value mismatch is only traced and does not set an error or warning
					// on the row.
					if (docEw.VAT_Brutto != new Currency(wartBrutto))
					{
						Trace.WriteLine(numerDokumentu + " Niezgodna wartość dokuemtnu w enova(wg elementow):" + docEw.VAT_Brutto + " z wartością :" + wartBrutto, "Import Sprzedazy");
					}
				}

				if (!trybTest)
				{
					using (ITransaction t = ses.Logout(true))
					{
						Platnosc p1 = (Platnosc)docEw.Platnosci.CreateView().GetFirst(); // skasowanie przypadkowego wpisu + nie brakującego w dok sprazedazy 
						if (p1 != null)
						{
							p1.Delete();
						}

						KasaModule modKasa = KasaModule.GetInstance(ses);
						foreach (FunkcjaImportujDokSprzedazy.FormyPlatnosciImoprt p in formyPlat)
						{
							// Only transfers create payments: a positive amount gives a Naleznosc,
							// and any other amount gives a Zobowiazanie with the sign flipped, so
							// -150 becomes a Zobowiazanie of 150.
							if (p.IsPrzelew)
							{
								if (p.kwota > 0)
								{
									p1 = new Naleznosc(docEw);
								}
								else
								{
									p1 = new Zobowiazanie(docEw);
								}
								modKasa.Platnosci.AddRow(p1);
								p1.SposobZaplaty = p1.Module.SposobyZaplaty[SposobZaplaty.Przelew];
								if (p.kwota > 0)
								{
									(p1 as Naleznosc).Kwota = p.kwota;
								}
								else
								{
									(p1 as Zobowiazanie).Kwota = -p.kwota;
								}
								// The due date is set only when it is not earlier than the
								// document date; otherwise the default is kept.
								if (new Date(p.data) >= docEw.DataDokumentu)
								{
									p1.Termin = p.data;
								}
							}
						}
						t.CommitUI();
					}
					using (ITransaction t = ses.Logout(true))
					{
						foreach ( FunkcjaImportujDokSprzedazy.FormyPlatnosciImoprt p in formyPlat)
						{
							// Each non-zero payment form becomes an analytic entry in dimension
							// "FP", with the payment form as its symbol.
							if (p.kwota != 0)
							{
								KsiegaModule modKsi = KsiegaModule.GetInstance(ses);
								ElementOpisuEwidencji elemEwid = new ElementOpisuEwidencji(docEw);
								modKsi.OpisAnalityczny.AddRow(elemEwid);
								elemEwid.Kwota = p.kwota;
								elemEwid.Wymiar = "FP";
								elemEwid.Symbol = p.forma.ToString();
								elemEwid.Kwota = p.kwota;
							}
						}
						if (!trybTest)
							t.CommitUI();
					}
					
				}

				if (!trybTest)
				{
					try
					{
						// A save failure marks the current row as an error, and the loop moves on
						// to the next document.
						ses.Save();
					}
					catch (Exception e)
					{
						Trace.WriteLine(" Wystąpił błąd :" + e, "Import Sprzedazy");
						DodajBlad(e.Message + "|" + e.StackTrace);
					}
				}
				ses.Dispose();
				ses = null;
			}
			// Clearing elementyKnt makes IsVisibleElementyKnt false, and the context session is
			// then notified of the changes.
			PrzeanalizujNumeryDok();
			elementyKnt.Clear();
			Cx.Session.InvokeChanged();
		}
	}
}
