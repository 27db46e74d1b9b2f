// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Address
    {
        public enum AddressTypeEnum
        {
            STREET
        }

        public AddressTypeEnum? AddressType { get; set; }
        public string AddressLine1 { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }
}
