// Stand-in for the OCR add-in: reads the scanned invoice of a cost form from its text attachment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Soneta.Business;
using Soneta.Core.DbTuples;

namespace ocrExt
{
    /// <summary>
    /// DocOcr is null when the form has no ".txt" attachment; otherwise each non-blank line of the
    /// first one is a VAT position "rate;net;vat" (decimal point or comma).
    /// </summary>
    public class OCRDokExtender
    {
        public DbTuple Dokument { get; set; }

        public OcrDocument DocOcr
        {
            get
            {
                var a = Dokument.Attachments.Cast<Attachment>().FirstOrDefault(x => x.Name?.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) == true);
                if (a == null)
                    return null;
                var doc = new OcrDocument();
                using (var r = new StreamReader(a.SaveToStream()))
                    for (string l; (l = r.ReadLine()) != null;)
                    {
                        if (l.Trim() == "")
                            continue;
                        var p = l.Split(';');
                        doc.VatPositions.Add(new VatPosition { VatRate = Dec(p[0]), Subtotal = Dec(p[1]), Vat = Dec(p[2]) });
                    }
                return doc;
            }
        }

        static decimal Dec(string s) => decimal.Parse(s.Trim().Replace(',', '.'), CultureInfo.InvariantCulture);
    }

    public class OcrDocument
    {
        public List<VatPosition> VatPositions { get; } = new List<VatPosition>();
    }

    public class VatPosition
    {
        public decimal VatRate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Vat { get; set; }
    }
}
