/*
 * Local tax code; SyncTaxCode matches LinkCode to a Xero TaxType and copies rate and name.
 */
namespace XeroSync.Model
{
    public class TaxCode
    {
        public int TaxCodeID { get; set; }
        public string Description { get; set; }
        public decimal Rate { get; set; }
        public string LinkCode { get; set; }
        public bool InActive { get; set; }
    }
}
