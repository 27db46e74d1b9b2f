/*
 * Brings Xero's chart of accounts into the local account list. Execute loads all local accounts
 * once, fetches every account from Xero, and pairs them by code: a match is updated under its
 * local ID, and anything else is created. Any exception stops the pass, is logged as an error and
 * makes Execute return false; the log indent is undone either way.
 */
using System;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace XeroSync.SyncTask
{
    public class SyncAccount : Task
    {
        public override bool Execute()
        {
            bool result = true;
            Log.Instance.Write("Sync account started");
            Log.Instance.Indent();
            try
            {
                System.Collections.Generic.List<XeroSync.Model.Account> accountList = XeroSync.caltaNo.MelbenixConnection.Instance.Account.List();

                Accounts accounts = XeroCustom.XeroConnection.Instance.API.GetAccountsAsync(XeroSync.XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroSync.XeroCustom.XeroConnection.Instance.Client.TenantID, null, null, null).GetAwaiter().GetResult();
                if(accounts != null)
                {
                    foreach(Account account in accounts._Accounts)
                    {
                        // Codes are compared exactly, so a code that differs only in letter case
                        // counts as new; if several local accounts share a code, only the first is
                        // updated.
                        Model.Account existingAccount = accountList.Find(x => x.AccountCode == account.Code);
                        if(existingAccount != null)
                        {
                            this.UpdateAccount(existingAccount.AccountID, account);
                        }
                        else
                        {
                            this.CreateAccount(account);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync account ended");

            return result;
        }

        public void CreateAccount(Account account)
        {
            Log.Instance.Write(string.Format("Create Account {0} - {1}", account.Code, account.Name));
            Model.Account newAccount = new Model.Account();
            newAccount.AccountCode = account.Code;
            newAccount.AccountName = account.Name;
            newAccount.TaxCode = account.TaxType;
            // New accounts always start active, whatever their Xero status; only updates copy the
            // status across.
            newAccount.InActive = false;

            XeroSync.caltaNo.MelbenixConnection.Instance.Account.Create(newAccount);
        }

        public void UpdateAccount(int accountID, Account account)
        {
            Log.Instance.Write(string.Format("Update Account {0} - {1}", account.Code, account.Name));
            Model.Account newAccount = new Model.Account();
            newAccount.AccountID = accountID;
            newAccount.AccountCode = account.Code;
            newAccount.AccountName = account.Name;
            newAccount.TaxCode = account.TaxType;
            // Any Xero status other than ACTIVE marks the local account inactive.
            newAccount.InActive = account.Status != Account.StatusEnum.ACTIVE;

            XeroSync.caltaNo.MelbenixConnection.Instance.Account.Update(newAccount);
        }
    }
}
