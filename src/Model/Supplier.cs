/*
 * Supplier company record that SyncSupplier turns into a Xero contact: ABN, vendor code and name
 * drive matching, while address, phones, email and tax code fill the contact.
 */
using System.Collections.Generic;

namespace XeroSync.Model
{
    public class Supplier
    {
        public int CompanyID { get; set; }
        public string CompanyName { get; set; }
        public string ABN { get; set; }
        public string VendorCode { get; set; }
        public string Address { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string PostCode { get; set; }
        public string Country { get; set; }
        public string ContactName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PhoneNo { get; set; }
        public string MobileNo { get; set; }
        public string FaxNo { get; set; }
        public string Email { get; set; }
        public string TaxCode { get; set; }
        /// <summary>
        /// Read whenever contact syncing is enabled, so it must not be null then.
        /// </summary>
        public List<CompanyContact> Contacts { get; set; }
    }
}
