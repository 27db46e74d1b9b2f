/*
 * Pushes local customers to Xero as customer contacts. Execute first walks every local customer,
 * finding its Xero contact by contact number and then by name, and either updates that contact or
 * creates a new one. Only if that pass succeeds does it update contacts for customers listed by
 * the client's last sync version. Successful creates and updates are recorded back as an
 * integration status. Errors inside a single create or update are logged and swallowed, so only a
 * failure while listing or looking up makes a pass return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xero.NetStandard.OAuth2.Client;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace XeroSync.SyncTask
{
    public class SyncCustomer : Task
    {
        /// <summary>
        /// These are the form caption and action name written to the integration status after each
        /// successful create or update; updates reuse the create action name.
        /// </summary>
        private const string COMPANYFORM = "Company Details";
        private const string CREATECUSTOMER = "Create Tenant";

        public override bool Execute()
        {
            // The && short-circuits, so when the new-customer pass returns false the
            // updated-customer pass is skipped and Execute returns false.
            return this.SyncNewCustomer() && this.SyncUpdatedCustomer();
        }

        #region New Customer
        public bool SyncNewCustomer()
        {
            bool result = true;
            Log.Instance.Write("Sync new customer started");
            Log.Instance.Indent();
            try
            {
                // Every local customer is visited on each run, not just changed ones, so each one
                // costs at least one Xero lookup.
                foreach(XeroSync.Model.Customer customer in XeroSync.caltaNo.MelbenixConnection.Instance.Customer.List())
                {
                    if(customer.DebtorCode != "")
                    {
                        // This builds a Xero where filter; for example, DebtorCode D100 gives
                        // ContactNumber == "D100".
                        string where = string.Format("ContactNumber == \"{0}\"", customer.DebtorCode);

                        Contacts contacts = XeroCustom.XeroConnection.Instance.API.GetContactsAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, null, where, null, null, null, null).GetAwaiter().GetResult();
                        // If several contacts share the number, only the first one is updated.
                        if(contacts != null && contacts._Contacts.Count > 0)
                        {
                            this.UpdateCustomer(contacts._Contacts.First<Contact>().ContactID, customer);
                        }
                        else
                        {
                            where = string.Format("Name == \"{0}\"", customer.CompanyName);

                            // The fallback compares CompanyName with the whole contact name, while
                            // contacts created below are named from CompanyTenant and the debtor
                            // code.
                            contacts = XeroCustom.XeroConnection.Instance.API.GetContactsAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, null, where, null, null, null, null).GetAwaiter().GetResult();
                            if(contacts != null && contacts._Contacts.Count > 0)
                            {
                                this.UpdateCustomer(contacts._Contacts.First<Contact>().ContactID, customer);
                            }
                            else
                            {
                                // This is reached only when neither the number nor the name finds
                                // a contact.
                                this.CreateCustomer(customer);
                            }
                        }
                    }
                    else
                    {
                        // Customers without a debtor code are logged and skipped; they do not make
                        // the pass fail.
                        Log.Instance.Write(string.Format("Can not import customer {0}, customer is missing debtor id", customer.CompanyName));
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                // An exception here ends the loop, so customers after the failing one wait for the
                // next run.
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync new customer ended");

            return result;
        }
        #endregion

        #region Updated Customer
        public bool SyncUpdatedCustomer()
        {
            bool result = true;
            Log.Instance.Write("Sync updated customer started");
            Log.Instance.Indent();
            try
            {
                // Customers come from ListByVersion with the client's LastSyncVersion. Unlike the
                // new-customer pass, there is no name fallback and no create, so a customer whose
                // number finds no contact is skipped without a log line.
                foreach(XeroSync.Model.Customer customer in XeroSync.caltaNo.MelbenixConnection.Instance.Customer.ListByVersion(XeroSync.XeroCustom.XeroConnection.Instance.Client.LastSyncVersion))
                {
                    // The update is sent to the contact's ID, so the contact is first found by
                    // its contact number; a customer without one is not looked up.
                    if(customer.DebtorCode == "")
                        continue;
                    string where = string.Format("ContactNumber == \"{0}\"", customer.DebtorCode);
                    // Each customer costs one lookup plus, when a contact is found, one update,
                    // and each goes through the API property and its one-second pause.
                    Contacts contacts = XeroCustom.XeroConnection.Instance.API.GetContactsAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, null, where, null, null, null, null).GetAwaiter().GetResult();
                    if(contacts != null && contacts._Contacts.Count > 0)
                        this.UpdateCustomer(contacts._Contacts.First<Contact>().ContactID, customer);
                }
            }
            catch(Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync updated customer ended");

            return result;
        }
        #endregion

        #region Create Customer

        /// <summary>
        /// Builds a full contact from the local customer and posts it as a one-item batch; success
        /// is judged from the first contact in the response.
        /// </summary>
        public void CreateCustomer(XeroSync.Model.Customer customer)
        {
            Log.Instance.Write(string.Format("Create Customer {0} - {1}", customer.DebtorCode, customer.CompanyTenant));
            try
            {
                Contact newContact = new Contact();

                string emailAddress = customer.Email;
                // Only the first of several semicolon-separated addresses is kept, so
                // "first;second" gives "first". A leading semicolon (pos 0) or no semicolon (pos
                // -1) leaves the text whole.
                int pos = emailAddress.IndexOf(";");
                if(pos > 0)
                {
                    emailAddress = emailAddress.Substring(0, pos);
                }

                newContact.ContactNumber = customer.DebtorCode;
                // The contact name joins the tenant and the debtor code; for example,
                // CompanyTenant "Unit 4" with D100 gives "Unit 4 (D100)".
                newContact.Name = string.Format("{0} ({1})", customer.CompanyTenant, customer.DebtorCode);
                newContact.FirstName = customer.FirstName;
                newContact.LastName = customer.LastName;
                newContact.EmailAddress = emailAddress;
                // The tax number is sent only when the Country setting is Australia.
                if(Settings.IsAustralia)
                {
                    newContact.TaxNumber = customer.ABN;
                }

                newContact.IsCustomer = true;
                // One street address is always sent, even with empty fields, while phones are
                // added only for non-empty numbers, so the phone list may be empty.
                newContact.Addresses = new List<Address>();
                Address address = new Address();
                address.AddressType = Address.AddressTypeEnum.STREET;
                address.AddressLine1 = customer.Address;
                address.City = customer.Suburb;
                address.Region = customer.State;
                address.PostalCode = customer.PostCode;
                address.Country = customer.Country;
                newContact.Addresses.Add(address);

                newContact.Phones = new List<Phone>();
                if(customer.PhoneNo != "")
                {
                    Phone phone = new Phone();
                    phone.PhoneType = Phone.PhoneTypeEnum.DEFAULT;
                    phone.PhoneNumber = customer.PhoneNo;
                    newContact.Phones.Add(phone);
                }
                if(customer.MobileNo != "")
                {
                    Phone phone = new Phone();
                    phone.PhoneType = Phone.PhoneTypeEnum.MOBILE;
                    phone.PhoneNumber = customer.MobileNo;
                    newContact.Phones.Add(phone);
                }
                if(customer.FaxNo != "")
                {
                    Phone phone = new Phone();
                    phone.PhoneType = Phone.PhoneTypeEnum.FAX;
                    phone.PhoneNumber = customer.FaxNo;
                    newContact.Phones.Add(phone);
                }

                // The customer's tax code is used as both the sales and the purchase default tax
                // type.
                newContact.AccountsPayableTaxType = customer.TaxCode;
                newContact.AccountsReceivableTaxType = customer.TaxCode;

                Contacts newContacts = new Contacts();
                newContacts._Contacts = new List<Contact>();
                newContacts._Contacts.Add(newContact);

                Contacts response = XeroCustom.XeroConnection.Instance.API.CreateContactsAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, newContacts, false).GetAwaiter().GetResult();
                if(response != null && response._Contacts.Count > 0)
                {
                    // HasValidationErrors is nullable; Convert.ToBoolean turns null into false, so
                    // a missing flag counts as success.
                    if(!Convert.ToBoolean(response._Contacts.First<Contact>().HasValidationErrors))
                    {
                        Log.Instance.Write(string.Format("Customer {0} imported", customer.CompanyTenant));
                        // The status is recorded only on success; validation errors and exceptions
                        // leave it untouched.
                        XeroSync.caltaNo.MelbenixConnection.Instance.UpdateStatus(new Model.IntegrationStatus { FormCaption = COMPANYFORM, ActionName = CREATECUSTOMER, RecordID = customer.CompanyTenantID, Result = (int)Model.StatusResult.Success });
                    }
                    else
                    {
                        foreach(ValidationError error in response._Contacts.First<Contact>().ValidationErrors)
                        {
                            Log.Instance.Write(string.Format("Validation Error: {0}", error.Message));
                        }
                    }
                }
            }
            catch(ApiException ex)
            {
                // Xero API failures are written without the error flag, so no "Exception raised"
                // line comes before them; other exceptions carry the flag.
                Log.Instance.Write(string.Format("Xero API Error: {0}", ex.Message));
            }
            catch(Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        #endregion Create Customer

        #region Update Customer

        /// <summary>
        /// Sends a contact update to the given Xero contact ID. Unlike CreateCustomer, names, email
        /// and phones are sent only when SyncContact is on, and the email is sent whole rather than
        /// cut at the first semicolon.
        /// </summary>
        public void UpdateCustomer(Guid? id, XeroSync.Model.Customer customer)
        {
            Log.Instance.Write(string.Format("Update Customer {0} - {1}", customer.DebtorCode, customer.CompanyTenant));
            Contact updatedContact = new Contact();
            try
            {
                // An empty ID leaves ContactID unset on the contact sent.
                if(id != Guid.Empty)
                    updatedContact.ContactID = id;
                updatedContact.ContactNumber = customer.DebtorCode;
                updatedContact.Name = string.Format("{0} ({1})", customer.CompanyTenant, customer.DebtorCode);
                if(Settings.SyncContact)
                {
                    updatedContact.FirstName = customer.FirstName;
                    updatedContact.LastName = customer.LastName;
                    updatedContact.EmailAddress = customer.Email;
                }
                if(Settings.IsAustralia)
                {
                    updatedContact.TaxNumber = customer.ABN;
                }

                updatedContact.IsCustomer = true;
                updatedContact.Addresses = new List<Address>();
                Address address = new Address();
                address.AddressType = Address.AddressTypeEnum.STREET;
                address.AddressLine1 = customer.Address;
                address.City = customer.Suburb;
                address.Region = customer.State;
                address.PostalCode = customer.PostCode;
                address.Country = customer.Country;
                updatedContact.Addresses.Add(address);

                if(Settings.SyncContact)
                {
                    // With SyncContact off, Phones stays unset on the contact sent.
                    updatedContact.Phones = new List<Phone>();
                    if(customer.PhoneNo != "")
                    {
                        Phone phone = new Phone();
                        phone.PhoneType = Phone.PhoneTypeEnum.DEFAULT;
                        phone.PhoneNumber = customer.PhoneNo;
                        updatedContact.Phones.Add(phone);
                    }
                    if(customer.MobileNo != "")
                    {
                        Phone phone = new Phone();
                        phone.PhoneType = Phone.PhoneTypeEnum.MOBILE;
                        phone.PhoneNumber = customer.MobileNo;
                        updatedContact.Phones.Add(phone);
                    }
                    if(customer.FaxNo != "")
                    {
                        Phone phone = new Phone();
                        phone.PhoneType = Phone.PhoneTypeEnum.FAX;
                        phone.PhoneNumber = customer.FaxNo;
                        updatedContact.Phones.Add(phone);
                    }
                }

                updatedContact.AccountsPayableTaxType = customer.TaxCode;
                updatedContact.AccountsReceivableTaxType = customer.TaxCode;

                Contacts newContacts = new Contacts();
                newContacts._Contacts = new List<Contact>();
                newContacts._Contacts.Add(updatedContact);

                // A null id makes this cast throw InvalidOperationException, which the general
                // catch below logs as an error.
                Contacts response = XeroCustom.XeroConnection.Instance.API.UpdateContactAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, (Guid)id, newContacts).GetAwaiter().GetResult();
                if(response != null && response._Contacts.Count > 0)
                {
                    if(!Convert.ToBoolean(response._Contacts.First<Contact>().HasValidationErrors))
                    {
                        Log.Instance.Write(string.Format("Customer {0} updated", customer.CompanyTenant));
                        XeroSync.caltaNo.MelbenixConnection.Instance.UpdateStatus(new Model.IntegrationStatus { FormCaption = COMPANYFORM, ActionName = CREATECUSTOMER, RecordID = customer.CompanyTenantID, Result = (int)Model.StatusResult.Success });
                    }
                    else
                    {
                        foreach(ValidationError error in response._Contacts.First<Contact>().ValidationErrors)
                        {
                            Log.Instance.Write(string.Format("Validation Error: {0}", error.Message));
                        }
                    }
                }
            }
            catch(ApiException ex)
            {
                Log.Instance.Write(string.Format("Xero API Error: {0}", ex.Message));
            }
            catch(Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        #endregion Update Customer
    }
}
