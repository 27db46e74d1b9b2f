/*
 * Talks to the MELBENIX Xero service for the client named by Settings.ClientCode. It fetches that
 * client's record, asks for authorisation, refreshes its token and records a sync version. Every
 * method builds its own HttpClient against Settings.MelbenixXeroURL, asks for JSON, sends a GET to
 * a path of the form Client/<action>/<ClientCode> and blocks on the result. Each call sits between
 * start and end log lines with an indent in between. Exceptions inside the try are caught and
 * logged, so the caller gets a default Client or false instead of an exception.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using XeroSync.Model;

namespace XeroSync.caltaNo
{
	/// <summary>
	/// Calls the MELBENIX Xero service for the client identified by Settings.ClientCode.
	/// </summary>
	public class MelbenixXeroRequest
	{
		/// <summary>
		/// Get xero client details
		/// </summary>
		public Client GetClientDetail()
		{
			Log.Instance.Write("Get xero client detail started");
			Log.Instance.Indent();

			// Starts as a new default Client, so when the status is not a success or an exception
			// is caught, the caller gets this unfilled object rather than null.
			Client client = new Client();
			try
			{
				using var httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(Settings.MelbenixXeroURL);
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				using HttpResponseMessage response = httpClient.GetAsync(string.Format("{0}/{1}/{2}", "Client", "Client", Settings.ClientCode)).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					client = response.Content.ReadAsAsync<Client>().Result;  // Blocking call!
				}
				else
				{
					Log.Instance.Write(string.Format("MELBENIX Xero API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
				}
			}
			catch (Exception ex)
			{
				// MELBENIX Xero is probably offline
				Log.Instance.Write(string.Format("Error calling MELBENIX Xero API: {0}", ex.Message), true);
			}

			// Runs whether the call succeeded or a caught exception was logged, so the indent
			// opened at the start is undone.
			Log.Instance.Outdent();
			Log.Instance.Write("Get xero client detail ended");

			return client;
		}
		
		/// <summary>
		/// Asks the service to send an authorisation request for this client. Only the status code
		/// is used: the result is true for a 2xx reply, and the body is not read on success.
		/// </summary>
		public bool SendAuthorisationRequest()
        {
			Log.Instance.Write("Send Authorisation request started");
			Log.Instance.Indent();

			bool isSuccessful = false;

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.MelbenixXeroURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				using HttpResponseMessage response = client.GetAsync(string.Format("{0}/{1}/{2}", "Client", "SendRequest", Settings.ClientCode)).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					isSuccessful = true;
				}
				else
				{
					Log.Instance.Write(string.Format("MELBENIX Xero API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
				}
			}
			catch (Exception ex)
			{
				// MELBENIX Xero is probably offline
				Log.Instance.Write(string.Format("Error calling MELBENIX Xero API: {0}", ex.Message), true);
			}

			Log.Instance.Outdent();
			Log.Instance.Write("Send Authorisation request ended");

			return isSuccessful;
		}

		/// <summary>
		/// Get updated client with new refresh token
		/// </summary>
		public Client RefreshToken()
		{
			Log.Instance.Write("Refresh token started");
			Log.Instance.Indent();

			// Default Client returned when the refresh fails, so the caller receives an object
			// that was not filled from the service rather than null.
			Client client = new Client();
			try
			{
				using var httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(Settings.MelbenixXeroURL);
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				using HttpResponseMessage response = httpClient.GetAsync(string.Format("{0}/{1}/{2}", "Client", "RefreshToken", Settings.ClientCode)).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					// On a 2xx reply, the JSON body is deserialised and replaces the default
					// object.
					client = response.Content.ReadAsAsync<Client>().Result;  // Blocking call!
				}
				else
				{
					Log.Instance.Write(string.Format("MELBENIX Xero API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
				}
			}
			catch (Exception ex)
			{
				// MELBENIX Xero is probably offline
				Log.Instance.Write(string.Format("Error calling MELBENIX Xero API: {0}", ex.Message), true);
			}

			Log.Instance.Outdent();
			Log.Instance.Write("Refresh token ended");

			return client;
		}

		/// <summary>
		/// Sends the version as a query string; for version 7 the path is
		/// Client/UpdateSyncVersion/&lt;ClientCode&gt;?version=7. Returns true only for a 2xx
		/// reply.
		/// </summary>
		public bool UpdateSyncVersion(int version)
        {
			Log.Instance.Write("Update sync version started");
			Log.Instance.Indent();

			bool isSuccessful = false;

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.MelbenixXeroURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				using HttpResponseMessage response = client.GetAsync(string.Format("{0}/{1}/{2}?version={3}", "Client", "UpdateSyncVersion", Settings.ClientCode, version)).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					isSuccessful = true;
				}
				else
				{
					Log.Instance.Write(string.Format("MELBENIX Xero API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
				}
			}
			catch (Exception ex)
			{
				// MELBENIX Xero is probably offline
				Log.Instance.Write(string.Format("Error calling MELBENIX Xero API: {0}", ex.Message), true);
			}

			Log.Instance.Outdent();
			Log.Instance.Write("Update sync version ended");

			return isSuccessful;
		}
	}
}
