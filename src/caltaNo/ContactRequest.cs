/*
 * Binds the base request type to CompanyContact with "company" and "contact".
 */
using XeroSync.Model;

namespace XeroSync.caltaNo
{
    public class ContactRequest : MelbenixRequest<CompanyContact>
    {
        public ContactRequest() : base("company", "contact") { }
    }
}
