/*
 * Plain holder for a sales invoice header, its item lines and documents; SaleInvoiceType uses the
 * constants below, which share PurchaseInvoice's values.
 */
using System;
using System.Collections.Generic;

namespace XeroSync.Model
{
    public class SaleInvoice
    {
        /// <summary>
        /// 1 invoice, 2 credit note, 3 debit note; the property itself accepts any int.
        /// </summary>
        public const int INVOICETYPE_INVOICE = 1;
        public const int INVOICETYPE_CREDITNOTE = 2;
        public const int INVOICETYPE_DEBITNOTE = 3;

        public int SaleInvoiceID { get; set; }
        public string InvoiceNo { get; set; }
        public DateTime InvoiceDate { get; set; }
        public DateTime DueDate { get; set; }
        public string DebtorID { get; set; }
        public decimal TotalIncGST { get; set; }
        public string TaxCode { get; set; }
        public int SaleInvoiceType { get; set; }
        public bool Approved { get; set; }
        public bool Voided { get; set; }
        public List<SaleInvoiceItem> InvoiceItems { get; set; }
        public List<Document> Documents { get; set; }
    }
}
