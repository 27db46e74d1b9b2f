/*
 * One sales invoice line: its ID, description, amount excluding GST, tax code and account code.
 */
namespace XeroSync.Model
{
    public class SaleInvoiceItem
    {
        public int SaleInvoiceItemID { get; set; }
        public string Description { get; set; }
        public decimal TotalExcGST { get; set; }
        public string TaxCode { get; set; }
        public string AccountCode { get; set; }
    }
}
