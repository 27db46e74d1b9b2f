/*
 * Binds the base request type to Customer, passing "customer" twice.
 */
using XeroSync.Model;

namespace XeroSync.caltaNo
{
    public class CustomerRequest : MelbenixRequest<Customer>
    {
        public CustomerRequest() : base("customer", "customer") { }
    }
}
