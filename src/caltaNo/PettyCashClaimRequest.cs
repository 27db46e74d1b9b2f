/*
 * Binds MelbenixRequest to PettyCashClaim records, with "pettycash" as both controller and action.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using XeroSync.Model;

namespace XeroSync.caltaNo
{
	public class PettyCashClaimRequest : MelbenixRequest<PettyCashClaim>
	{
		public PettyCashClaimRequest()
			: base("pettycash", "pettycash")
		{
		}
	}
}
