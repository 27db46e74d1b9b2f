/*
 * Plain holder for a person attached to a company; SyncUser fills only names, email and LinkID,
 * and SyncSupplier reads FirstName, LastName and Email into contact persons.
 */
namespace XeroSync.Model
{
    public class CompanyContact
    {
        public int CompanyContactID { get; set; }
        public int CompanyID { get; set; }
        public string ContactName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string LinkID { get; set; }
        public bool IsController { get; set; }
        public int? UserID { get; set; }
        public bool IsActive { get; set; }
        public int RecordVersion { get; set; }
    }
}
