/*
 * A payment against a purchase invoice, identified by invoice number and vendor code, with amount
 * and date.
 */
using System;

namespace XeroSync.Model
{
    public class PurchaseInvoicePayment
    {
        public string InvoiceNo { get; set; }
        public string VendorCode { get; set; }
        public decimal PaidAmount { get; set; }
        public DateTime PaidDate { get; set; }
    }
}
