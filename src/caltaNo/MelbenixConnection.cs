/*
 * Lazily creates one shared object that holds a request helper per record type and makes a few
 * direct calls to the caltaNo API at the base address from Settings. Each call builds its own
 * HttpClient with a JSON Accept header and blocks on the async result. Failures are logged with
 * the status code and response body. A registry lookup maps file extensions to MIME types.
 */
using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using XeroSync.Model;

namespace XeroSync.caltaNo
{
    /// <summary>
    /// Single shared client for the caltaNo API, holding one request helper per record type.
    /// </summary>
    public class MelbenixConnection
    {
        private static MelbenixConnection instance;
        private MelbenixConnection()
        {
            // The helpers are built once here, and the private setters below keep them from being
            // replaced afterwards.
            Account = new AccountRequest();
            TaxCode = new TaxCodeRequest();
            Customer = new CustomerRequest();
            Supplier = new SupplierRequest();
            SaleInvoice = new SaleInvoiceRequest();
            PurchaseInvoice = new PurchaseInvoiceRequest();
            Contact = new ContactRequest();
            PettyCash = new PettyCashClaimRequest();
            Xero = new MelbenixXeroRequest();
        }

        public static MelbenixConnection Instance
        {
            get {
                // The first access runs the constructor; every later access returns that same
                // object.
                return instance ?? (instance = new MelbenixConnection());
            }
        }

        public bool UpdateStatus(IntegrationStatus item)
        {
            // The result stays true unless the response is unsuccessful or the call throws.
            var status = true;
            try
            {
                var address = Settings.caltaNoURL;
                using var client = new HttpClient { BaseAddress = new Uri(address) };
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using HttpResponseMessage response = client.PutAsJsonAsync("system/integrationstatus", item).Result;
                if (response.IsSuccessStatusCode)
                {
                    // On success only the reason phrase is logged; the response body is not read.
                    Log.Instance.Write(response.ReasonPhrase);
                }
                else
                {
                    Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
                    status = false;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(string.Format("Error calling caltaNo API: {0}", ex.Message), true);
                status = false;
            }
            return status;
        }

        /// <summary>
        /// Unlike the other calls, this request has no surrounding try, so network or URI
        /// exceptions reach the caller.
        /// </summary>
        public int GetMaxRecordVersion()
        {
            var maxversion = 0;
            var address = Settings.caltaNoURL;
            using var client = new System.Net.Http.HttpClient { BaseAddress = new Uri(address) };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using HttpResponseMessage response = client.GetAsync("system/maxrecordversion").Result;
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // The version comes from the reason phrase, not the body. A phrase of "42"
                    // gives 42; any text that does not parse is swallowed and leaves 0.
                    maxversion = Convert.ToInt32(response.ReasonPhrase);
                }
                catch (Exception) { }
            }
            else
            {
                Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", response.StatusCode, response.Content.ReadAsStringAsync().Result));
            }

            // A failed request and an unparsable phrase both return 0.
            return maxversion;
        }


        /// <summary>
        /// Returns null when the response is unsuccessful or the call throws. Otherwise it returns
        /// the response content stream.
        /// </summary>
        public Stream GetDocument(int documentID)
        {
            Stream response = null;
            try
            {
                var address = Settings.caltaNoURL;
                using var client = new System.Net.Http.HttpClient { BaseAddress = new Uri(address) };
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpResponseMessage resp = client.GetAsync(string.Format("document/document/{0}", documentID)).Result;
                if (resp.IsSuccessStatusCode)
                    response = resp.Content.ReadAsStreamAsync().Result;
                else
                    Log.Instance.Write(string.Format("caltaNo API Error: {0} - {1}", resp.StatusCode, resp.Content.ReadAsStringAsync().Result));
            }
            catch (Exception ex)
            {
                Log.Instance.Write(string.Format("Error calling caltaNo API: {0}", ex.Message), true);
            }
            return response;
        }

        public static string GetMimeTypeFromExtension(string extension)
        {
            // A bare extension gets a leading dot, so "pdf" becomes ".pdf" to match the registry
            // key name.
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }
            using var key = Registry.ClassesRoot.OpenSubKey(extension, writable: false);
            // If the key or its "Content Type" value is missing, the null result leads to an empty
            // string below.
            object keyValue = key?.GetValue("Content Type", null);
            if (keyValue == null)
            {
                return string.Empty;
            }
            return keyValue.ToString();
        }

        #region Properties

        public AccountRequest Account { get; private set; }
        public TaxCodeRequest TaxCode { get; private set; }
        public CustomerRequest Customer { get; private set; }
        public SupplierRequest Supplier { get; private set; }
        public SaleInvoiceRequest SaleInvoice { get; private set; }
        public PurchaseInvoiceRequest PurchaseInvoice { get; private set; }
        public ContactRequest Contact { get; private set; }
        public PettyCashClaimRequest PettyCash { get; private set; }
        public MelbenixXeroRequest Xero { get; private set; }


        #endregion
    }
}
