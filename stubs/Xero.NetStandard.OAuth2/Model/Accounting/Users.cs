// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the list of User items that the service sends and takes, under the name "Users".

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Users
    {
        [JsonProperty("Users")]
        public List<User> _Users { get; set; }
    }
}
