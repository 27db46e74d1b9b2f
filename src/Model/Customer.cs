/*
 * Plain holder for a customer's company, ABN, debtor code, address, phone numbers, contact names,
 * email and tax code; its fields mirror Supplier's except DebtorCode, CompanyTenantID and
 * CompanyTenant, and it has no contact list.
 */
namespace XeroSync.Model
{
    public class Customer
    {
        public int CompanyTenantID { get; set; }
        public string CompanyName { get; set; }
        public string ABN { get; set; }
        public string DebtorCode { get; set; }
        public string CompanyTenant { get; set; }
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
    }
}
