// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

using System;
using System.Collections.Generic;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Contact
    {
        public Guid? ContactID { get; set; }
        public string ContactNumber { get; set; }
        public string Name { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string TaxNumber { get; set; }
        public bool? IsSupplier { get; set; }
        public bool? IsCustomer { get; set; }
        public List<Address> Addresses { get; set; }
        public List<Phone> Phones { get; set; }
        public List<ContactPerson> ContactPersons { get; set; }
        public string AccountsPayableTaxType { get; set; }
        public string AccountsReceivableTaxType { get; set; }
        public bool? HasValidationErrors { get; set; }
        public List<ValidationError> ValidationErrors { get; set; }
    }
}
