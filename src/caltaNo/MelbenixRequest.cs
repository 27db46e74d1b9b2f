using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;


namespace XeroSync.caltaNo
{
	/// <summary>
	/// Generic client for one melbeNix API controller; every call creates its own HttpClient against
	/// Settings.caltaNoURL, asks for JSON and blocks on the result.
	/// </summary>
	public class MelbenixRequest<T>
	{
		/// <summary>
		/// Route segment used on its own by the list calls and as the prefix for version, create
		/// and update routes.
		/// </summary>
		protected string controller;
		/// <summary>
		/// Second route segment; list calls ignore it, create and update post or put to
		/// "controller/action".
		/// </summary>
		protected string action;

		/// <summary>
		/// Initialise a request against the melbeNix API
		/// </summary>
		/// <param name="defaultController">melbeNix API controller name</param>
		/// <param name="defaultAction">melbeNix API controller action name</param>
		public MelbenixRequest(string defaultController, string defaultAction)
		{
			controller = defaultController;
			action = defaultAction;
		}

		/// <summary>
		/// Get a list of records from melbeNix API
		/// </summary>
		/// <returns>List of data track objects.</returns>
		public List<T> List()
		{
			// An empty list is returned on any failure, so callers cannot tell "no records" from
			// "API down".
			var list = new List<T>();

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.caltaNoURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				// Relative URI resolves against BaseAddress, so the base URL needs a trailing
				// slash for the controller to be appended rather than replace the last segment.
				using HttpResponseMessage response = client.GetAsync(controller).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
                {
					list = response.Content.ReadAsAsync<List<T>>().Result;  // Blocking call!
				}
                else
                {
					// Non-success status is only logged; the empty list still goes back to the
					// caller.
					Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
                }
			}
			catch (Exception ex)
            {
				// melbeNix is probably offline
				Log.Instance.Write(string.Format("Error calling caltaNo API: {0}", ex.Message), true);
            }

			return list;
		}

		/// <summary>
		/// Get a list of records from melbeNix API
		/// </summary>
		/// <param name="version">Sync version number</param>
		/// <returns>List of data track objects.</returns>
		public List<T> ListByVersion(int version)
		{
			var list = new List<T>();

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.caltaNoURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				// Example: controller "saleinvoice", action "saleinvoice", version 12 gives
				// "saleinvoice/Syncsaleinvoice/12".
				string url = string.Format("{0}/Sync{1}/{2}", controller, action, version);

				using HttpResponseMessage response = client.GetAsync(url).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					list = response.Content.ReadAsAsync<List<T>>().Result;  // Blocking call!
				}
				else
				{
					Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
				}
			}
			catch (Exception ex)
			{
				// melbeNix is probably offline
				Log.Instance.Write(string.Format("Error calling caltaNo API: {0}", ex.Message), true);
			}

			return list;
		}

		/// <summary>
		/// Get a list of Recommended records from melbeNix API
		/// </summary>
		/// <returns>List of Recommended objects.</returns>
		public List<T> ListRecommended()
		{
			var list = new List<T>();

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.caltaNoURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				// Fixed sub-route; the action name plays no part here.
				using HttpResponseMessage response = client.GetAsync(string.Format("{0}/recommended", controller)).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					list = response.Content.ReadAsAsync<List<T>>().Result;  // Blocking call!
				}
				else
				{
					Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
				}
			}
			catch (Exception ex)
			{
				// melbeNix is probably offline
				Log.Instance.Write(string.Format("Error calling caltaNo API: {0}", ex.Message), true);
			}

			return list;
		}

		/// <summary>
		/// Get a list of Approved records from melbeNix API
		/// </summary>
		/// <returns>List of Approved objects.</returns>
		public List<T> ListApproved()
		{
			var list = new List<T>();

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.caltaNoURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				using HttpResponseMessage response = client.GetAsync(string.Format("{0}/approved", controller)).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					list = response.Content.ReadAsAsync<List<T>>().Result;  // Blocking call!
				}
				else
				{
					Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
				}
			}
			catch (Exception ex)
			{
				// melbeNix is probably offline
				Log.Instance.Write(string.Format("Error calling caltaNo API: {0}", ex.Message), true);
			}

			return list;
		}


		/// <summary>
		/// Get a list of Deleted records from melbeNix API
		/// </summary>
		/// <returns>List of Deleted objects.</returns>
		public List<T> ListDeleted()
		{
			var list = new List<T>();

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.caltaNoURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				using HttpResponseMessage response = client.GetAsync(string.Format("{0}/deleted", controller)).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					list = response.Content.ReadAsAsync<List<T>>().Result;  // Blocking call!
				}
				else
				{
					Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
				}
			}
			catch (Exception ex)
			{
				// melbeNix is probably offline
				Log.Instance.Write(string.Format("Error calling caltaNo API: {0}", ex.Message), true);
			}

			return list;
		}

		/// <summary>
		/// Create a new melbeNix DB record
		/// </summary>
		/// <param name="item">record to create</param>
		public bool Create(T item)
		{
			// Starts true and is cleared on a failed status or exception, so only a success status
			// leaves it true.
			bool success = true;

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.caltaNoURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				// POST creates; the body is the item serialised as JSON.
				using HttpResponseMessage response = client.PostAsJsonAsync(string.Format("{0}/{1}", controller, action), item).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
					// On success only the reason phrase is logged; the response body is not read.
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
		
		/// <summary>
		/// Update an existing melbeNix DB record
		/// </summary>
		/// <param name="item">record to update</param>
		public bool Update(T item)
		{
			bool success = true;

			try
			{
				using var client = new HttpClient();
				client.BaseAddress = new Uri(Settings.caltaNoURL);
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				// Same route as Create but with PUT, so the server picks create or update by verb.
				using HttpResponseMessage response = client.PutAsJsonAsync(string.Format("{0}/{1}", controller, action), item).Result;  // Blocking call!
				if (response.IsSuccessStatusCode)
				{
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
