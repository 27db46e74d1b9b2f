// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of Payment items that the service sends and takes, under the name "Payments".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Payments
    {
        [JsonProperty("Payments")]
        public List<Payment> _Payments { get; set; }
    }
}
