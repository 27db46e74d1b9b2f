/*
 * Binds MelbenixRequest to TaxCode records, with "taxcode" as controller and action.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using XeroSync.Model;

namespace XeroSync.caltaNo
{
	public class TaxCodeRequest : MelbenixRequest<TaxCode>
	{
		public TaxCodeRequest()
			:  base("taxcode", "taxcode")
        {
        }
	}
}
