// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the error that
// AccountingApi throws when the accounting service answers with a status that is not a success.
using System;

namespace Xero.NetStandard.OAuth2.Client
{
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message)
        {
        }
    }
}
