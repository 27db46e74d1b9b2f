// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of Attachment items that the service sends and takes, under the name "Attachments".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Attachments
    {
        [JsonProperty("Attachments")]
        public List<Attachment> _Attachments { get; set; }
    }
}
