// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of CreditNote items that the service sends and takes, under the name "CreditNotes".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class CreditNotes
    {
        [JsonProperty("CreditNotes")]
        public List<CreditNote> _CreditNotes { get; set; }
    }
}
