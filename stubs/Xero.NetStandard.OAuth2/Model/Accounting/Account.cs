// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Account
    {
        public enum StatusEnum
        {
            ACTIVE,
            ARCHIVED
        }

        public string Code { get; set; }
        public string Name { get; set; }
        public string TaxType { get; set; }
        public StatusEnum? Status { get; set; }
    }
}
