/*
 * Runs one sync pass between the local system and Xero. After claiming a machine-wide mutex and
 * setting TLS, it parses switches into Options and then prints usage, sends an access request,
 * reconciles invoice payments, or runs the chosen sync tasks in the order they were added. The
 * last two need the Xero client to load first, and the stored sync version advances only when
 * every task succeeds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using XeroSync.CommandLineParser;
using XeroSync.caltaNo;
using XeroSync.SyncTask;
using XeroSync.XeroCustom;

namespace XeroSync
{
    class Program
    {
        static string appGuid = "92B94BE8-0655-4874-B924-91DC49F71DB4";

        [STAThread]
        static void Main(string[] args)
        {
            // The Global prefix puts the mutex in the machine-wide namespace, so instances started
            // in different sessions see each other.
            using(Mutex mutex = new Mutex(false, "Global\\" + appGuid))
            {
                // A zero timeout tests the mutex without waiting, so a second instance logs and
                // quits at once instead of queueing.
                if(!mutex.WaitOne(0, false))
                {
                    Log.Instance.Write("Instance already running");
                    return;
                }

                //Explicitly add TLS 1.2 (value 3072), so that it stays enabled
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

                //Remove TLS 1.1 and 1.0 (values 768 and 192), so that they stay disabled
                System.Net.ServicePointManager.SecurityProtocol &= ~(System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls);

                // Create the default command line parser using the Options class (handles all arguments)
                CommandLineParser.CommandLineParser parser = new CommandLineParser.CommandLineParser(Options.Instance);

                parser.Parse(args);

                // Any switch the parser could not match shows usage instead of running, so a
                // misspelled option never starts a sync.
                if(Options.Instance.Help || parser.UnmatchedSwitches.Length > 0)
                {
                    Console.Write(parser.Usage);
                }
                else
                {
                    if(Options.Instance.RequestAccess)
                    {
                        // The program returns whether or not the request succeeded, so an access
                        // request never goes on to sync anything.
                        if(MelbenixConnection.Instance.Xero.SendAuthorisationRequest())
                            Console.WriteLine("Authorisation request send successfully");
                        return;
                    }
                    else
                    {
                        // If the client cannot be loaded, the program ends without syncing and
                        // without any message from this method.
                        if(XeroConnection.Instance.InitialiseClient())
                        {
                            // Reconcile mode only pulls invoice payments back from Xero and
                            // returns before any task runs, so the sync version is left unchanged.
                            if(Options.Instance.Reconcile)
                            {
                                SyncPurchaseInvoice.SyncAllInvoicePaymentFromXero();
                                SyncSaleInvoice.SyncAllInvoicePaymentFromXero();

                                return;
                            }

                            // This is read before the tasks run, so the version saved at the end
                            // is the highest one seen at the start of the pass.
                            int maxVersion = MelbenixConnection.Instance.GetMaxRecordVersion();
                            List<Task> tasks = new List<Task>();
                            if(Options.Instance.ImportUser)
                                tasks.Add(new SyncUser());
                            if(Options.Instance.ImportTaxRate)
                                tasks.Add(new SyncTaxCode());
                            if(Options.Instance.ImportAccount)
                                tasks.Add(new SyncAccount());
                            if(Options.Instance.ImportSales)
                            {
                                tasks.Add(new SyncCustomer());
                                tasks.Add(new SyncSaleInvoice());
                            }
                            if(Options.Instance.ImportPurchase)
                            {
                                tasks.Add(new SyncSupplier());
                                tasks.Add(new SyncPurchaseInvoice());
                            }
                            if(Options.Instance.ImportPettyCashClaim)
                            {
                                tasks.Add(new SyncPettyCashClaim());
                            }

                            bool hasError = false;
                            // Every task runs even after an earlier one fails; a failure only
                            // blocks the version update below.
                            foreach(Task task in tasks)
                            {
                                if(!task.Execute())
                                    hasError = true;
                            }

                            // With no tasks selected the list is empty, hasError stays false, and
                            // the version is still saved.
                            if(!hasError)
                                MelbenixConnection.Instance.Xero.UpdateSyncVersion(maxVersion);
                        }
                    }
                }
            }
        }
    }
}
