/*
 * Plain data holder for an account: code, name, tax code and an inactive flag.
 */
namespace XeroSync.Model
{
    public class Account
    {
        public int AccountID { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public string TaxCode { get; set; }
        public bool InActive { get; set; }
    }
}
