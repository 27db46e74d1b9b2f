// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of Receipt items that the service sends and takes, under the name "Receipts".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Receipts
    {
        [JsonProperty("Receipts")]
        public List<Receipt> _Receipts { get; set; }
    }
}
