// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

using System;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Payment
    {
        public Invoice Invoice { get; set; }
        public decimal? Amount { get; set; }
        public DateTime? Date { get; set; }
    }
}
