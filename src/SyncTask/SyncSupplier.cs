/*
 * Pushes suppliers from the local system into Xero contacts. Execute runs a full pass and then a
 * changed-since-last-version pass; the && means a failed first pass skips the second. The full
 * pass tries tax number, contact number, account number and name in turn, updating the first match
 * or creating a contact when nothing matches, while the second pass only updates contacts found by
 * contact number. CreateSupplier and UpdateSupplier build the Contact alike, send it, log
 * validation errors and on success record an IntegrationStatus for the supplier's CompanyID; they
 * catch their own exceptions, so one bad supplier does not stop a pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xero.NetStandard.OAuth2.Model.Accounting;
using XeroSync.caltaNo;
using XeroSync.Model;
using XeroSync.XeroCustom;

namespace XeroSync.SyncTask
{
    internal class SyncSupplier : Task
    {
        /// <summary>
        /// Form caption and action name stamped on each success status, for creations and updates
        /// alike.
        /// </summary>
        const string COMPANYFORM = "Company Details";
        const string CREATESUPPLIER = "Create Supplier";
        
        public override bool Execute()
        {
            return SyncNewSupplier() && SyncUpdatedSupplier();
        }

        /// <summary>
        /// Returns false only when an exception escapes the loop, which also abandons the remaining
        /// suppliers; failures inside CreateSupplier or UpdateSupplier are caught there and do not
        /// count.
        /// </summary>
        public bool SyncNewSupplier()
        {
            var isSuccess = true;
            Log.Instance.Write("Sync new supplier started");
            // Indent is matched by the Outdent after the catch, so the log depth is restored
            // whether or not the pass throws.
            Log.Instance.Indent();

            try
            {
                List<Supplier> suppliers = MelbenixConnection.Instance.Supplier.List();

                foreach (var s in suppliers)
                {
                    // Only an empty vendor code is rejected; a null one passes this check and is
                    // searched for as usual.
                    if (s.VendorCode != "")
                    {
                        // Each lookup is a where-expression on one contact field; an ABN of 123
                        // gives TaxNumber == "123".
                        var where = string.Format("TaxNumber == \"{0}\"", s.ABN);
                        Contacts contacts = XeroConnection.Instance.API.GetContactsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();
                        // The empty-ABN test comes after the query, so with no ABN the tax-number
                        // search still runs but any match it returns is ignored and the
                        // contact-number search follows.
                        if (contacts != null && contacts._Contacts.Count > 0 && s.ABN != "")
                        {
                            UpdateSupplier(contacts._Contacts.First().ContactID.Value, s);
                        }
                        else
                        {
                            where = string.Format("ContactNumber == \"{0}\"", s.VendorCode);
                            contacts = XeroConnection.Instance.API.GetContactsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();
                            // A contact-number match ends the search with no change in this pass;
                            // only when no contact has the vendor code does the search move on.
                            if (contacts == null || (contacts != null && contacts._Contacts.Count == 0))
                            {
                                where = string.Format("AccountNumber == \"{0}\"", s.ABN);
                                // The account-number search uses the ABN, not the vendor code, and
                                // again ignores matches when the ABN is empty.
                                contacts = XeroConnection.Instance.API.GetContactsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();
                                if (contacts != null && contacts._Contacts.Count > 0 && s.ABN != "")
                                {
                                    UpdateSupplier(contacts._Contacts.First().ContactID.Value, s);
                                }
                                else
                                {
                                    where = string.Format("Name == \"{0}\"", s.CompanyName);
                                    contacts = XeroConnection.Instance.API.GetContactsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();
                                    // A name match also ends the search without changes, so a
                                    // supplier is created only when contact number and name find
                                    // nothing and the ABN searches found nothing or were ignored
                                    // for an empty ABN.
                                    if (contacts == null || (contacts != null && contacts._Contacts.Count == 0))
                                    {
                                        CreateSupplier(s);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Log.Instance.Write(string.Format("Can not import supplier {0}, supplier is missing creditor code", s.CompanyName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with the second argument true and marks the pass failed; the rest of the
                // supplier list is skipped.
                Log.Instance.Write(ex.Message, true);
                isSuccess = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync new supplier ended");
            return isSuccess;
        }

        /// <summary>
        /// Re-sends suppliers listed as changed since the client's LastSyncVersion; suppliers whose
        /// vendor code matches no Xero contact number are skipped, not created. Nothing here
        /// advances LastSyncVersion.
        /// </summary>
        public bool SyncUpdatedSupplier()
        {
            var isSuccess = true;
            Log.Instance.Write("Sync updated supplier started");
            Log.Instance.Indent();

            try
            {
                var suppliers = MelbenixConnection.Instance.Supplier.ListByVersion(XeroConnection.Instance.Client.LastSyncVersion);
                // A null or empty change list ends the pass as successful.
                if (suppliers != null && suppliers.Count > 0)
                {
                    foreach (Supplier supplier in suppliers)
                    {
                        // The update is sent to the contact's ID, so the contact is first found
                        // by its contact number (the vendor code); a supplier without one is not
                        // looked up.
                        if (supplier.VendorCode == "")
                            continue;
                        var where = string.Format("ContactNumber == \"{0}\"", supplier.VendorCode);
                        Contacts contacts = XeroConnection.Instance.API.GetContactsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();
                        // Only the first matching contact is updated when several share the
                        // contact number.
                        if (contacts != null && contacts._Contacts.Count > 0)
                            UpdateSupplier(contacts._Contacts.First().ContactID.Value, supplier);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                isSuccess = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync updated supplier ended");
            return isSuccess;
        }

        /// <summary>
        /// Builds a new Xero contact from the supplier and posts it in a one-element Contacts
        /// batch; API errors, other exceptions and validation failures are all logged, and only a
        /// clean result writes a success status.
        /// </summary>
        public void CreateSupplier(Supplier supplier)
        {
            Log.Instance.Write(string.Format("Create Supplier {0} - {1}", supplier.VendorCode, supplier.CompanyName));
            var objContact = new Contact();

            try
            {
                objContact.ContactNumber = supplier.VendorCode;
                objContact.Name = supplier.CompanyName;

                // First and last name are copied only together with a non-empty email, so a
                // supplier without email creates a contact with no primary person names.
                if (supplier.Email != "")
                {
                    objContact.FirstName = supplier.FirstName;
                    objContact.LastName = supplier.LastName;
                    objContact.EmailAddress = supplier.Email;
                }
                // The ABN is sent as the tax number only under the Australian setting; otherwise
                // TaxNumber stays unset.
                if (Settings.IsAustralia)
                {
                    objContact.TaxNumber = supplier.ABN;
                }
                objContact.IsSupplier = true;

                // A single street address is always sent, even when every address field is empty.
                objContact.Addresses = new List<Address>();
                var address = new Address();
                address.AddressType = Address.AddressTypeEnum.STREET;
                address.AddressLine1 = supplier.Address;
                address.City = supplier.Suburb;
                address.Region = supplier.State;
                address.PostalCode = supplier.PostCode;
                address.Country = supplier.Country;
                objContact.Addresses.Add(address);

                // Unlike UpdateSupplier, phones are always set here; each non-empty number adds
                // one typed entry, so a supplier with only a mobile sends a one-item list.
                objContact.Phones = new List<Phone>();
                if (supplier.PhoneNo != "")
                {
                    var phone = new Phone();
                    phone.PhoneType = Phone.PhoneTypeEnum.DEFAULT;
                    phone.PhoneNumber = supplier.PhoneNo;
                    objContact.Phones.Add(phone);
                }
                if (supplier.MobileNo != "")
                {
                    var phone = new Phone();
                    phone.PhoneType = Phone.PhoneTypeEnum.MOBILE;
                    phone.PhoneNumber = supplier.MobileNo;
                    objContact.Phones.Add(phone);
                }
                if (supplier.FaxNo != "")
                {
                    var phone = new Phone();
                    phone.PhoneType = Phone.PhoneTypeEnum.FAX;
                    phone.PhoneNumber = supplier.FaxNo;
                    objContact.Phones.Add(phone);
                }

                // Contact persons are added only when contact syncing is on; supplier.Contacts
                // must then be non-null, and entries with an empty first name are dropped.
                if (Settings.SyncContact)
                {
                    objContact.ContactPersons = new List<ContactPerson>();
                    foreach (CompanyContact contact in supplier.Contacts)
                    {
                        if (contact.FirstName != "")
                        {
                            var obj = new ContactPerson();
                            obj.FirstName = contact.FirstName;
                            obj.LastName = contact.LastName;
                            obj.EmailAddress = contact.Email;
                            obj.IncludeInEmails = true;
                            objContact.ContactPersons.Add(obj);
                        }
                    }
                }

                // The supplier's single tax code is used for both payable and receivable defaults.
                objContact.AccountsPayableTaxType = supplier.TaxCode;
                objContact.AccountsReceivableTaxType = supplier.TaxCode;

                var contacts = new Contacts();
                contacts._Contacts = new List<Contact>();
                contacts._Contacts.Add(objContact);
                Contacts contactResult = XeroConnection.Instance.API.CreateContactsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, contacts, false).GetAwaiter().GetResult();
                if (contactResult != null && contactResult._Contacts.Count > 0)
                {
                    // Convert.ToBoolean turns a null HasValidationErrors into false, so a response
                    // without that flag counts as success.
                    if (Convert.ToBoolean(contactResult._Contacts.First().HasValidationErrors))
                    {
                        foreach (ValidationError err in contactResult._Contacts.First().ValidationErrors)
                        {
                            Log.Instance.Write(string.Format("Validation Error: {0}", err.Message));
                        }
                    }
                    else
                    {
                        Log.Instance.Write(string.Format("Supplier {0} imported", supplier.CompanyName));
                        // The status is written only after a clean response; validation errors, an
                        // empty response or an exception leave no status.
                        var status = new IntegrationStatus() { FormCaption = COMPANYFORM, ActionName = CREATESUPPLIER, RecordID = supplier.CompanyID, Result = (int)StatusResult.Success };
                        MelbenixConnection.Instance.UpdateStatus(status);
                    }
                }
            }
            catch (Xero.NetStandard.OAuth2.Client.ApiException apiex)
            {
                // API errors are logged by message alone, without the second argument the general
                // handler passes.
                Log.Instance.Write(string.Format("Xero API Error: {0}", apiex.Message));
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// Sends the supplier's data to the existing Xero contact with the given id, using the same
        /// result handling as CreateSupplier; it differs in what it sends when contact syncing is
        /// off.
        /// </summary>
        public void UpdateSupplier(Guid id, Supplier supplier)
        {
            Log.Instance.Write(string.Format("Update Supplier {0} - {1}", supplier.VendorCode, supplier.CompanyName));
            var objContact = new Contact();

            try
            {
                // An empty Guid leaves ContactID unset on the body, though the same id still goes
                // into the request.
                if (id != Guid.Empty)
                {
                    objContact.ContactID = id;
                }
                objContact.ContactNumber = supplier.VendorCode;
                objContact.Name = supplier.CompanyName;

                // Here names and email also need contact syncing on, whereas CreateSupplier needs
                // only a non-empty email.
                if (Settings.SyncContact && supplier.Email != "")
                {
                    objContact.FirstName = supplier.FirstName;
                    objContact.LastName = supplier.LastName;
                    objContact.EmailAddress = supplier.Email;
                }
                if (Settings.IsAustralia)
                {
                    objContact.TaxNumber = supplier.ABN;
                }
                objContact.IsSupplier = true;

                objContact.Addresses = new List<Address>();
                var address = new Address();
                address.AddressType = Address.AddressTypeEnum.STREET;
                address.AddressLine1 = supplier.Address;
                address.City = supplier.Suburb;
                address.Region = supplier.State;
                address.PostalCode = supplier.PostCode;
                address.Country = supplier.Country;
                objContact.Addresses.Add(address);

                // With contact syncing off, Phones and ContactPersons stay null in the request
                // body instead of being empty lists; with it on, they are rebuilt as in
                // CreateSupplier.
                if (Settings.SyncContact)
                {
                    objContact.Phones = new List<Phone>();
                    if (supplier.PhoneNo != "")
                    {
                        var phone = new Phone();
                        phone.PhoneType = Phone.PhoneTypeEnum.DEFAULT;
                        phone.PhoneNumber = supplier.PhoneNo;
                        objContact.Phones.Add(phone);
                    }
                    if (supplier.MobileNo != "")
                    {
                        var phone = new Phone();
                        phone.PhoneType = Phone.PhoneTypeEnum.MOBILE;
                        phone.PhoneNumber = supplier.MobileNo;
                        objContact.Phones.Add(phone);
                    }
                    if (supplier.FaxNo != "")
                    {
                        var phone = new Phone();
                        phone.PhoneType = Phone.PhoneTypeEnum.FAX;
                        phone.PhoneNumber = supplier.FaxNo;
                        objContact.Phones.Add(phone);
                    }

                    objContact.ContactPersons = new List<ContactPerson>();
                    foreach (CompanyContact contact in supplier.Contacts)
                    {
                        if (contact.FirstName != "")
                        {
                            var obj = new ContactPerson();
                            obj.FirstName = contact.FirstName;
                            obj.LastName = contact.LastName;
                            obj.EmailAddress = contact.Email;
                            obj.IncludeInEmails = true;
                            objContact.ContactPersons.Add(obj);
                        }
                    }
                }

                objContact.AccountsPayableTaxType = supplier.TaxCode;
                objContact.AccountsReceivableTaxType = supplier.TaxCode;

                var contacts = new Contacts();
                contacts._Contacts = new List<Contact>();
                contacts._Contacts.Add(objContact);
                // Only the first returned contact is checked, matching the single contact in the
                // body.
                Contacts contactResult = XeroConnection.Instance.API.UpdateContactAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, id, contacts).GetAwaiter().GetResult();
                if (contactResult != null && contactResult._Contacts.Count > 0)
                {
                    if (Convert.ToBoolean(contactResult._Contacts.First().HasValidationErrors))
                    {
                        foreach (ValidationError err in contactResult._Contacts.First().ValidationErrors)
                        {
                            Log.Instance.Write(string.Format("Validation Error: {0}", err.Message));
                        }
                    }
                    else
                    {
                        Log.Instance.Write(string.Format("Supplier {0} updated", supplier.CompanyName));
                        // Records the same form and action as a creation.
                        var status = new IntegrationStatus() { FormCaption = COMPANYFORM, ActionName = CREATESUPPLIER, RecordID = supplier.CompanyID, Result = (int)StatusResult.Success };
                        MelbenixConnection.Instance.UpdateStatus(status);
                    }
                }
            }
            catch (Exception ex)
            {
                // There is no separate API-error branch here, so Xero API exceptions reach this
                // handler and are logged with the second argument set.
                Log.Instance.Write(ex.Message, true);
            }
        }
    }
}
