/*
 * Copies each Xero user into a local company contact. For every returned user it logs the name and
 * email, then passes a CompanyContact holding only names, email and the user's ID as LinkID to
 * Contact.Update; an exception stops the remaining users and returns false.
 */
using System;
using Xero.NetStandard.OAuth2.Model.Accounting;
using XeroSync.caltaNo;
using XeroSync.Model;
using XeroSync.XeroCustom;

namespace XeroSync.SyncTask
{
    class SyncUser : Task
    {
        public override bool Execute()
        {
            var isSuccess = true;
            Log.Instance.Write("Sync user started");
            Log.Instance.Indent();

            try
            {
                Users users = XeroConnection.Instance.API.GetUsersAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID).GetAwaiter().GetResult();
                if (users != null)
                {
                    foreach (User user in users._Users)
                    {
                        Log.Instance.Write(string.Format("User {0} {1} {2}", user.FirstName, user.LastName, user.EmailAddress));

                        // Other fields keep defaults such as CompanyContactID 0 and IsActive
                        // false; LinkID is the only value tying the record to the user.
                        var contact = new CompanyContact();
                        contact.FirstName = user.FirstName;
                        contact.LastName = user.LastName;
                        contact.Email = user.EmailAddress;
                        contact.LinkID = user.UserID.ToString();
                        MelbenixConnection.Instance.Contact.Update(contact);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                isSuccess = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync user ended");
            return isSuccess;
        }
    }
}
