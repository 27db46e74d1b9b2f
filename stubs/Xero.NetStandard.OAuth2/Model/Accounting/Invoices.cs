// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of Invoice items that the service sends and takes, under the name "Invoices".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Invoices
    {
        [JsonProperty("Invoices")]
        public List<Invoice> _Invoices { get; set; }
    }
}
