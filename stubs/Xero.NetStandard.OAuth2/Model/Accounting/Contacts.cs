// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of Contact items that the service sends and takes, under the name "Contacts".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Contacts
    {
        [JsonProperty("Contacts")]
        public List<Contact> _Contacts { get; set; }
    }
}
