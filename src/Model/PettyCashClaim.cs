/*
 * Plain holder for a claim by one company contact: claim date, its item lines, approval flag,
 * amount paid and a link ID.
 */
using System;
using System.Collections.Generic;

namespace XeroSync.Model
{
    public class PettyCashClaim
    {
        public int PettyCashClaimID { get; set; }
        public CompanyContact Contact { get; set; }
        public DateTime ClaimDate { get; set; }
        public List<PettyCashItem> ClaimItems { get; set; }
        public bool Approved { get; set; }
        public decimal AmountPaid { get; set; }
        public string LinkID { get; set; }
    }
}
