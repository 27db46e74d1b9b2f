// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

using System;
using System.Collections.Generic;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class ExpenseClaim
    {
        public Guid? ExpenseClaimID { get; set; }
        public User User { get; set; }
        public List<Receipt> Receipts { get; set; }
        public decimal? AmountPaid { get; set; }
    }
}
