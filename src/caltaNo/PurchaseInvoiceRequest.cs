/*
 * Binds MelbenixRequest to PurchaseInvoice records, with "purchaseinvoice" as both controller and
 * action, and adds a payment update sent as a PUT.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using XeroSync.Model;

namespace XeroSync.caltaNo
{
	public class PurchaseInvoiceRequest : MelbenixRequest<PurchaseInvoice>
	{
		public PurchaseInvoiceRequest()
			: base("purchaseinvoice", "purchaseinvoice")
		{
		}

		/// <summary>
		/// Update an existing purchase invoice payment record
		/// </summary>
		/// <param name="payment">payment to update</param>
		public bool UpdatePayment(XeroSync.Model.PurchaseInvoicePayment payment)
		{
			// Stays true unless the reply is not 2xx or an exception is caught. The PUT path is
			// built from the action name, here purchaseinvoice/payment, and the payment is sent as
			// JSON.
			bool success = true;

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.caltaNoURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				using HttpResponseMessage response = client.PutAsJsonAsync(string.Format("{0}/payment", action), payment).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					// On success, only the reason phrase is logged.
					Log.Instance.Write(response.ReasonPhrase);
				}
				else
				{
					Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
					success = false;
				}
			}
			catch (Exception ex)
			{
				// melbeNix is probably offline
				Log.Instance.Write(string.Format("Error calling caltaNo API: {0}", ex.Message), true);
				success = false;
			}

			return success;
		}
	}
}
