// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: an attachment stored on a document; XeroSync only counts them.

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public class Attachment
    {
    }
}
