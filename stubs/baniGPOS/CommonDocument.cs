// Stand-in for the GoPOS documents: read from documents.json in the folders of the organisations asked for.
using System;
using System.Collections.Generic;
using System.Linq;

namespace baniGPOS
{
    public class CommonDocument
    {
        public enum DocType { Order, OrderEshop, Reservation, Ho, ZAKUP, PAYMENT }

        public DocType type { get; set; }
        public int id { get; set; }
        public OrgInfo Org { get; set; }
        public DocumentNumber DocumentNumber { get; set; }
        public string ForeginNumber { get; set; } = "";
        public DocumentDates Dates { get; set; }
        public Customer Customer { get; set; }
        public Money Netto { get; set; } = new Money();
        public List<InvoiceTax> Taxex { get; set; } = new List<InvoiceTax>();
        public List<InvoicePayment> Payments { get; set; }
        public List<string> Gtu { get; set; }
        public int stockId { get; set; }
        public int stockFromId { get; set; }
        public string stockName { get; set; } = "";
        public string stockFromName { get; set; } = "";
        public Terminal Terminal { get; set; }

        /// <summary>
        /// Documents of the type, issued (Dates.dateIssue) from..to inclusive, of the given organisations, in file order.
        /// </summary>
        public static List<CommonDocument> GetDocuments(DocType type, DateTime from, DateTime to, List<OrgInfo> orgs) =>
            orgs.Where(o => o != null).GroupBy(o => o.folder).SelectMany(g => Api.Read<List<CommonDocument>>(g.Key, "documents.json")
                .Where(d => d.type == type && d.Dates.dateIssue.Date >= from.Date && d.Dates.dateIssue.Date <= to.Date && g.Any(o => o.id == d.Org.id))).ToList();
    }

    public class DocumentNumber
    {
        public string fullNumber { get; set; }
    }

    public class DocumentDates
    {
        public DateTime dateIssue { get; set; }
        public DateTime dateSale { get; set; }
        public DateTime datePay { get; set; }
    }

    public class Money
    {
        public decimal amount { get; set; }
    }

    public class Customer
    {
        public string Id { get; set; } = "";
        public string name { get; set; } = "";
        public string taxIdNo { get; set; } = "";
        public Address address { get; set; } = new Address();
    }

    public class Address
    {
        public string zipCode { get; set; }
        public string city { get; set; }
        public string street { get; set; }
        public string buildNr { get; set; }
        public string flatNr { get; set; }
    }

    public class Terminal
    {
        public string name { get; set; }
        public string uniqueId { get; set; }
    }

    /// <summary>
    /// A VAT line: tax.amount is the rate in percent (23), Netto is priceNetto.amount.
    /// </summary>
    public class InvoiceTax
    {
        public Money tax { get; set; }
        public Money priceNetto { get; set; }
        public decimal Netto => priceNetto.amount;
        public decimal Brutto { get; set; }
    }

    public class InvoicePayment
    {
        public Money pricePaid { get; set; }
        public string paymentType { get; set; }
        public bool IsTransfer { get; set; }
        public DateTime paymentDate { get; set; }
    }

    public class StockInfo
    {
    }
}
