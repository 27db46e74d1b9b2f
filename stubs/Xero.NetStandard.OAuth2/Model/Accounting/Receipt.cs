// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

using System;
using System.Collections.Generic;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Receipt
    {
        public Guid? ReceiptID { get; set; }
        public DateTime? Date { get; set; }
        public Contact Contact { get; set; }
        public User User { get; set; }
        public LineAmountTypes? LineAmountTypes { get; set; }
        public List<LineItem> LineItems { get; set; }
        public List<ValidationError> ValidationErrors { get; set; }
    }
}
