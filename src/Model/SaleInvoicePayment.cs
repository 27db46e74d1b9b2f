/*
 * A payment against a sales invoice, keyed by invoice number only.
 */
using System;

namespace XeroSync.Model
{
    public class SaleInvoicePayment
    {
        public string InvoiceNo { get; set; }
        public decimal PaidAmount { get; set; }
        public DateTime PaidDate { get; set; }
    }
}
