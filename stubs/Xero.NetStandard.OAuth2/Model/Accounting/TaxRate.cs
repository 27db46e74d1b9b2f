// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

using System.Collections.Generic;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class TaxRate
    {
        public enum StatusEnum
        {
            ACTIVE,
            DELETED
        }

        public string Name { get; set; }
        public string TaxType { get; set; }
        public StatusEnum? Status { get; set; }
        public List<TaxComponent> TaxComponents { get; set; }
    }
}
