// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

using System;
using System.Collections.Generic;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Invoice
    {
        public enum TypeEnum
        {
            ACCPAY,
            ACCREC
        }

        /// <summary>
        /// Unlike the SDK's enum, this one has no SUBMITTED; a record in that status fails to
        /// deserialize with AccountingApi's StringEnumConverter.
        /// </summary>
        public enum StatusEnum
        {
            DRAFT,
            AUTHORISED,
            PAID,
            VOIDED,
            DELETED
        }

        public Guid? InvoiceID { get; set; }
        public TypeEnum? Type { get; set; }
        public Contact Contact { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? DueDate { get; set; }
        public string InvoiceNumber { get; set; }
        public StatusEnum? Status { get; set; }
        public LineAmountTypes? LineAmountTypes { get; set; }
        public List<LineItem> LineItems { get; set; }
        public List<Payment> Payments { get; set; }
        public List<CreditNote> CreditNotes { get; set; }
        public decimal? AmountPaid { get; set; }
        public decimal? AmountCredited { get; set; }
        public bool? HasErrors { get; set; }
        public List<ValidationError> ValidationErrors { get; set; }
    }
}
