/*
 * Holds the program's command-line flags as bool properties, each tied by a CommandLineSwitch
 * attribute to a switch name, a description and one or more short strings. Instance gives a shared
 * copy, but the constructor is public, so separate copies can still be made.
 */
using XeroSync.CommandLineParser;

namespace XeroSync
{
    public class Options
    {
        private static Options instance;

        public static Options Instance
        {
            get
            {
                // The first read creates the shared Options and later reads return that same
                // object; Instance has no setter.
                return instance ??= new Options();
            }
        }

        public Options()
        {
        }

        /// <summary>
        /// Help is the only switch given two strings after its description; the verbatim string
        /// keeps the backslash as written.
        /// </summary>
        [CommandLineSwitch("help", "Show usage information", "h", @"\?")]
        public bool Help { get; set; }

        [CommandLineSwitch("login", "Request login access to Xero Organisation", "l")]
        public bool RequestAccess { get; set; }

        [CommandLineSwitch("account", "Import accounts from Xero into caltaNo", "a")]
        public bool ImportAccount { get; set; }

        [CommandLineSwitch("taxrate", "Import tax rates from Xero into caltaNo", "t")]
        public bool ImportTaxRate { get; set; }

        [CommandLineSwitch("sales", "Import sales invoice to Xero", "s")]
        public bool ImportSales { get; set; }

        [CommandLineSwitch("purchase", "Import purchase invoice to Xero", "p")]
        public bool ImportPurchase { get; set; }

        [CommandLineSwitch("user", "Import user from Xero into caltaNo", "u")]
        public bool ImportUser { get; set; }

        [CommandLineSwitch("pettycash", "Import petty cash claim to Xero", "c")]
        public bool ImportPettyCashClaim { get; set; }

        [CommandLineSwitch("reconcile", "Reconcile all invoice payment and status", "r")]
        public bool Reconcile { get; set; }
    }
}
