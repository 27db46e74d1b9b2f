// Stand-in for the MELBENIX Xero service (see Program.cs), which holds each client's Xero tokens:
// Client/{Client|SendRequest|RefreshToken|UpdateSyncVersion}/{code}, with the clients in the
// state's "melbenix" part, list "Clients", each found by its "Code".
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public static class Melbenix
    {
        public static void Handle(State state, Exchange exchange)
        {
            string[] path = exchange.Path;
            if (path.Length != 3 || !path[0].Equals("Client", StringComparison.OrdinalIgnoreCase) || exchange.Method != "GET")
            {
                exchange.Send(404, "No such route");
                return;
            }

            JObject client = state.List("melbenix", "Clients").Children<JObject>().FirstOrDefault(c => (string)c["Code"] == path[2]);
            if (client == null)
            {
                exchange.Send(404, string.Format("Client {0} is not known", path[2]));
                return;
            }

            switch (path[1].ToLowerInvariant())
            {
                case "client":
                    exchange.Send(200, client);
                    break;
                case "sendrequest":
                    client["AccessRequested"] = true;
                    exchange.Send(200, "Authorisation request sent");
                    break;
                case "refreshtoken":
                    client["AccessToken"] = Guid.NewGuid().ToString("N");
                    client["RefreshToken"] = Guid.NewGuid().ToString("N");
                    client["TokenExpiryDate"] = DateTime.Now.AddMinutes(30).ToString("s");
                    exchange.Send(200, client);
                    break;
                case "updatesyncversion":
                    client["LastSyncVersion"] = int.Parse(exchange.Query("version"));
                    exchange.Send(200, "Sync version updated");
                    break;
                default:
                    exchange.Send(404, "No such route");
                    break;
            }
        }

        /// <summary>
        /// True when the bearer token is a client's current, unexpired access token and the tenant
        /// is that client's.
        /// </summary>
        public static bool Authorised(State state, string authorization, string tenantId)
        {
            if (authorization == null || !authorization.StartsWith("Bearer "))
                return false;
            string token = authorization.Substring("Bearer ".Length);
            return state.List("melbenix", "Clients").Children<JObject>().Any(c =>
                token != "" && (string)c["AccessToken"] == token && (string)c["TenantID"] == tenantId
                && DateTime.Parse((string)c["TokenExpiryDate"]) > DateTime.Now);
        }
    }
}
