/*
 * Holds the one Xero AccountingApi object and the client record, with its token, tenant ID and
 * last sync version, loaded from the local system. InitialiseClient loads the client; after that,
 * each read of Instance renews an expired token under a lock before returning the shared object.
 */
using System;
using Xero.NetStandard.OAuth2.Api;

namespace XeroSync.XeroCustom
{
    public class XeroConnection
    {
        private static XeroConnection instance = null;
        private static readonly object _lock = new object();

        private static XeroSync.Model.Client m_Client;
        private AccountingApi m_API;

        private XeroConnection()
        {
            m_API = new AccountingApi();
        }

        public static XeroConnection Instance
        {
            get
            {
                lock(_lock)
                {
                    if(instance == null)
                    {
                        instance = new XeroConnection();
                    }
                    else
                    {
                        // The first access skips this check, and m_Client stays null until
                        // InitialiseClient has run.
                        if(m_Client != null && DateTime.Now > m_Client.TokenExpiryDate)
                            m_Client = XeroSync.caltaNo.MelbenixConnection.Instance.Xero.RefreshToken();
                    }
                    return instance;
                }
            }
        }

        public bool InitialiseClient()
        {
            bool result = false;

            m_Client = XeroSync.caltaNo.MelbenixConnection.Instance.Xero.GetClientDetail();

            // A ClientID of 0 counts as no client configured.
            if(m_Client != null && m_Client.ClientID != 0)
            {
                if(DateTime.Now > m_Client.TokenExpiryDate)
                    m_Client = XeroSync.caltaNo.MelbenixConnection.Instance.Xero.RefreshToken();
                // True is returned once a client is found, whatever the refresh gives back.
                result = true;

            }

            return result;
        }

        public AccountingApi API
        {
            get
            {
                // Each read of API blocks the calling thread for one second, so Xero calls made
                // one after another through it are at least a second apart.
                System.Threading.Thread.Sleep(1000);
                return m_API;
            }
            set
            {
                m_API = value;
            }
        }

        public XeroSync.Model.Client Client
        {
            get { return m_Client; }
        }
    }
}
