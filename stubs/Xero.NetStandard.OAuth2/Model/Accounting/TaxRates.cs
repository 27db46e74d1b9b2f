// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of TaxRate items that the service sends and takes, under the name "TaxRates".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class TaxRates
    {
        [JsonProperty("TaxRates")]
        public List<TaxRate> _TaxRates { get; set; }
    }
}
