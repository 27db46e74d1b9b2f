// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: how line amounts treat tax.

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    public enum LineAmountTypes
    {
        Exclusive,
        Inclusive
    }
}
