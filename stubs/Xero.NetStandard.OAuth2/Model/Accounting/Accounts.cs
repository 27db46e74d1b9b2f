// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of Account items that the service sends and takes, under the name "Accounts".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Accounts
    {
        [JsonProperty("Accounts")]
        public List<Account> _Accounts { get; set; }
    }
}
