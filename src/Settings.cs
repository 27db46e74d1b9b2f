/*
 * Reads named application settings, plus a fixed agent name and dates counted back from the
 * current time.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization.Json;

namespace XeroSync
{
	class Settings
	{
		private const string AGENTNAME = "Xero Api - caltaNo";

		public static string caltaNoURL 
		{
			get
			{ 
                // AppSettings gives null for a missing key, so ToString here throws; the getters
                // that convert or upper-case their value throw the same way.
                return ConfigurationManager.AppSettings["caltaNoURL"].ToString();
			}
		}

		public static string MelbenixXeroURL 
		{
			get
			{ 
                return ConfigurationManager.AppSettings["MelbenixXeroURL"].ToString();
			}
		}

		public static string AgentName 
		{
			get
			{
				return AGENTNAME;
			}
		}

        public static string ClientCode
        {
            get
            {
                return ConfigurationManager.AppSettings["ClientCode"].ToString();
            }
        }

        public static string LogFilename
        {
            get
            {
                // The value is returned as-is; Log uses it as a format string with one {0}
                // placeholder.
                return ConfigurationManager.AppSettings["LogFilename"];
            }
        }

		public static DateTime InvoiceStartDate()
		{
            // A missing InvoiceDays key converts to 0, giving the current moment; "30" gives
            // thirty days before now.
            int days = Convert.ToInt32(ConfigurationManager.AppSettings["InvoiceDays"]);
			return DateTime.Now.AddDays(-days);
		}

        public static bool IsAustralia
        {
            get
            {
                return ConfigurationManager.AppSettings["Country"].ToUpper().Equals("AUSTRALIA");
            }
        }

        public static DateTime LastMonthDate()
        {
            return DateTime.Now.AddMonths(-1);
        }

        public static bool SyncContact
        {
            get
            {
                // Only true or false, in any letter case, converts; any other text throws a
                // FormatException.
                return Convert.ToBoolean(ConfigurationManager.AppSettings["SyncContact"].ToUpper());
            }
        }
    }
}
