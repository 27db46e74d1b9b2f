// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of ExpenseClaim items that the service sends and takes, under the name "ExpenseClaims".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class ExpenseClaims
    {
        [JsonProperty("ExpenseClaims")]
        public List<ExpenseClaim> _ExpenseClaims { get; set; }
    }
}
