// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class LineItem
    {
        public string Description { get; set; }
        public decimal? Quantity { get; set; }
        public decimal? UnitAmount { get; set; }
        public string AccountCode { get; set; }
        public string TaxType { get; set; }
    }
}
