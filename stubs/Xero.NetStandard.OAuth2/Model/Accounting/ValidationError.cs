// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the model members XeroSync uses.

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class ValidationError
    {
        public string Message { get; set; }
    }
}
