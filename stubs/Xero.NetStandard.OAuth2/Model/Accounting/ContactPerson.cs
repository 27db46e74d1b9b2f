// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class ContactPerson
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public bool? IncludeInEmails { get; set; }
    }
}
