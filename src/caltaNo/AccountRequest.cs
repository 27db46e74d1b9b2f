/*
 * Binds the base request type to Account, passing "account" twice.
 */
using XeroSync.Model;

namespace XeroSync.caltaNo
{
    public class AccountRequest : MelbenixRequest<Account>
    {
        public AccountRequest() : base("account", "account") { }
    }
}
