/*
 * Binds MelbenixRequest to Supplier records, with "supplier" as controller and action.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using XeroSync.Model;

namespace XeroSync.caltaNo
{
	public class SupplierRequest : MelbenixRequest<Supplier>
	{
		public SupplierRequest()
			: base("supplier", "supplier")
		{
		}
	}
}
