/*
 * One purchase invoice line: cost ID, description, amount excluding GST, tax code and account
 * code.
 */
namespace XeroSync.Model
{
    public class PurchaseInvoiceItem
    {
        public int CostID { get; set; }
        public string Description { get; set; }
        public decimal TotalExcGST { get; set; }
        public string TaxCode { get; set; }
        public string AccountCode { get; set; }
    }
}
