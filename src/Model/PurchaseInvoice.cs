/*
 * Plain holder for a purchase invoice header with its item lines and attached documents;
 * PurchaseInvoiceType takes one of the three constants below.
 */
using System;
using System.Collections.Generic;

namespace XeroSync.Model
{
    public class PurchaseInvoice
    {
        /// <summary>
        /// Values for PurchaseInvoiceType: 1 invoice, 2 credit note, 3 debit note; nothing here
        /// enforces that range.
        /// </summary>
        public const int INVOICETYPE_INVOICE = 1;
        public const int INVOICETYPE_CREDITNOTE = 2;
        public const int INVOICETYPE_DEBITNOTE = 3;

        public int PurchaseInvoiceID { get; set; }
        public string InvoiceNo { get; set; }
        public DateTime InvoiceDate { get; set; }
        /// <summary>
        /// Nullable, unlike SaleInvoice.DueDate, so a purchase invoice may have no due date.
        /// </summary>
        public DateTime? PaymentDueDate { get; set; }
        public string VendorID { get; set; }
        public decimal TotalIncGST { get; set; }
        public string TaxCode { get; set; }
        public int PurchaseInvoiceType { get; set; }
        public bool Approved { get; set; }
        public bool Voided { get; set; }
        public List<PurchaseInvoiceItem> InvoiceItems { get; set; }
        public List<Document> Documents { get; set; }
    }
}
