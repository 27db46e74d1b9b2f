/*
 * Plain holder for access and refresh tokens, tenant ID, token expiry time and a last sync version
 * number.
 */
using System;

namespace XeroSync.Model
{
    public class Client
    {
        public int ClientID { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string TenantID { get; set; }
        public DateTime TokenExpiryDate { get; set; }
        public int LastSyncVersion { get; set; }
    }
}
