/*
 * Setting PlikJPK loads a JPK_VAT file into Dokumenty. It parses every SprzedazWiersz element,
 * fetches the hotel headers with those numbers through dsKsiegowosc, and fills each row's
 * comparison fields. init must run before the setter, because it supplies the context and the data
 * set's connection and queries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Core;

namespace tordeNor
{
    /// <summary>
    /// Reads the sales rows of a JPK_VAT file and puts next to each its hotel header and its sales
    /// register entry of the same number, to compare their tax numbers.
    /// </summary>
    public class ToolsDokNumbers
    {
        Context cx;
        readonly dsKsiegowosc ds = new dsKsiegowosc();
        string plik;

        public void init(Context cx)
        {
            this.cx = cx;
            ds.Init(cx);
        }

        public string PlikJPK
        {
            get { return plik; }
            // The whole file is read on assignment. A load or parse failure propagates and leaves
            // Dokumenty as it was, because Dokumenty is replaced only at the end of Wczytaj.
            set
            {
                plik = value;
                Wczytaj();
                cx.Session.InvokeChanged();
            }
        }

        public object GetListPlikJPK()
        {
            return new FileDialogInfo() { Title = "Wybierz plik JPK", DefaultExt = "xml" };
        }

        public List<DoksToolsNumber> Dokumenty { get; private set; } = new List<DoksToolsNumber>();

        void Wczytaj()
        {
            var doc = new XmlDocument();
            doc.Load(plik);
            var lista = new List<DoksToolsNumber>();
            foreach (XmlElement el in doc.GetElementsByTagName("SprzedazWiersz", "*"))
                lista.Add(new DoksToolsNumber(el));

            // Inner quotes are doubled, so O'B/1 becomes 'O''B/1', which GetDoksByNumers turns
            // back into parameters. With no rows the query is skipped.
            if (lista.Count > 0)
                ds.GetDoksByNumers("(" + string.Join(",", lista.Select(d => "'" + d.Numer.Replace("'", "''") + "'")) + ")");
            // When a number has several headers only the first is used. A missing header gives
            // PHId 0 and an empty NIP2.
            var wgNumeru = ds.Naglowki.ToLookup(n => n.Numer);
            var cm = CoreModule.GetInstance(cx.Session);
            foreach (var d in lista)
            {
                // No country code is passed, so a number that starts with neither a digit nor PL
                // counts as valid.
                d.NIPnieprawidlowy = d.NIP != "" && !dsKsiegowosc.NipPoprawny(d.NIP, "");
                var nag = wgNumeru[d.Numer].FirstOrDefault();
                d.PHId = nag == null ? 0 : nag.Id;
                d.NIP2 = nag == null ? "" : nag.NIP;
                d.Ewidencja = cm.DokEwidencja.WgNumeruDokumentu[d.Numer].OfType<Soneta.EwidencjaVat.SprzedazEwidencja>().FirstOrDefault();
            }
            Dokumenty = lista;
        }
    }
}
