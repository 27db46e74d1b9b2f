// Stand-in for the Xero SDK (Xero.NetStandard.OAuth2), which is not served here: the accounting
// calls XeroSync makes, each sent as a real HTTP request to the service at the app setting XeroURL.
// Parameters that XeroSync always leaves null or false (ifModifiedSince, order, ids, summarizeErrors
// and the like) are accepted for its calls and not sent: the service always reports errors per item.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Xero.NetStandard.OAuth2.Client;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace Xero.NetStandard.OAuth2.Api
{
    public class AccountingApi
    {
        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };
        private readonly Uri baseAddress;

        public AccountingApi()
        {
            baseAddress = new Uri(ConfigurationManager.AppSettings["XeroURL"]);
        }

        public Task<Users> GetUsersAsync(string accessToken, string xeroTenantId)
        {
            return SendAsync<Users>(HttpMethod.Get, accessToken, xeroTenantId, "Users", null);
        }

        public Task<Accounts> GetAccountsAsync(string accessToken, string xeroTenantId, DateTime? ifModifiedSince = null, string where = null, string order = null)
        {
            return SendAsync<Accounts>(HttpMethod.Get, accessToken, xeroTenantId, "Accounts" + Query(where, null), null);
        }

        public Task<TaxRates> GetTaxRatesAsync(string accessToken, string xeroTenantId)
        {
            return SendAsync<TaxRates>(HttpMethod.Get, accessToken, xeroTenantId, "TaxRates", null);
        }

        public Task<Contacts> GetContactsAsync(string accessToken, string xeroTenantId, DateTime? ifModifiedSince = null, string where = null, string order = null, List<Guid> iDs = null, int? page = null, bool? includeArchived = null)
        {
            return SendAsync<Contacts>(HttpMethod.Get, accessToken, xeroTenantId, "Contacts" + Query(where, page), null);
        }

        public Task<Contacts> CreateContactsAsync(string accessToken, string xeroTenantId, Contacts contacts, bool? summarizeErrors = null)
        {
            return SendAsync<Contacts>(HttpMethod.Put, accessToken, xeroTenantId, "Contacts", contacts);
        }

        public Task<Contacts> UpdateContactAsync(string accessToken, string xeroTenantId, Guid contactID, Contacts contacts)
        {
            return SendAsync<Contacts>(HttpMethod.Post, accessToken, xeroTenantId, "Contacts/" + contactID, contacts);
        }

        public Task<Invoices> GetInvoicesAsync(string accessToken, string xeroTenantId, DateTime? ifModifiedSince = null, string where = null, string order = null, List<Guid> iDs = null, List<string> invoiceNumbers = null, List<Guid> contactIDs = null, List<string> statuses = null, int? page = null)
        {
            return SendAsync<Invoices>(HttpMethod.Get, accessToken, xeroTenantId, "Invoices" + Query(where, page), null);
        }

        public Task<Invoices> GetInvoiceAsync(string accessToken, string xeroTenantId, Guid invoiceID)
        {
            return SendAsync<Invoices>(HttpMethod.Get, accessToken, xeroTenantId, "Invoices/" + invoiceID, null);
        }

        public Task<Invoices> CreateInvoicesAsync(string accessToken, string xeroTenantId, Invoices invoices, bool? summarizeErrors = null)
        {
            return SendAsync<Invoices>(HttpMethod.Put, accessToken, xeroTenantId, "Invoices", invoices);
        }

        public Task<Invoices> UpdateInvoiceAsync(string accessToken, string xeroTenantId, Guid invoiceID, Invoices invoices)
        {
            return SendAsync<Invoices>(HttpMethod.Post, accessToken, xeroTenantId, "Invoices/" + invoiceID, invoices);
        }

        public Task<Attachments> CreateInvoiceAttachmentByFileNameAsync(string accessToken, string xeroTenantId, Guid invoiceID, string fileName, byte[] body)
        {
            return AttachAsync(accessToken, xeroTenantId, "Invoices", invoiceID, fileName, body);
        }

        public Task<CreditNotes> GetCreditNotesAsync(string accessToken, string xeroTenantId, DateTime? ifModifiedSince = null, string where = null)
        {
            return SendAsync<CreditNotes>(HttpMethod.Get, accessToken, xeroTenantId, "CreditNotes" + Query(where, null), null);
        }

        public Task<CreditNotes> CreateCreditNotesAsync(string accessToken, string xeroTenantId, CreditNotes creditNotes, bool? summarizeErrors = null)
        {
            return SendAsync<CreditNotes>(HttpMethod.Put, accessToken, xeroTenantId, "CreditNotes", creditNotes);
        }

        public Task<CreditNotes> UpdateCreditNoteAsync(string accessToken, string xeroTenantId, Guid creditNoteID, CreditNotes creditNotes)
        {
            return SendAsync<CreditNotes>(HttpMethod.Post, accessToken, xeroTenantId, "CreditNotes/" + creditNoteID, creditNotes);
        }

        public Task<Attachments> CreateCreditNoteAttachmentByFileNameAsync(string accessToken, string xeroTenantId, Guid creditNoteID, string fileName, byte[] body)
        {
            return AttachAsync(accessToken, xeroTenantId, "CreditNotes", creditNoteID, fileName, body);
        }

        public Task<Payments> GetPaymentsAsync(string accessToken, string xeroTenantId, DateTime? ifModifiedSince = null, string where = null)
        {
            return SendAsync<Payments>(HttpMethod.Get, accessToken, xeroTenantId, "Payments" + Query(where, null), null);
        }

        public Task<Receipts> CreateReceiptAsync(string accessToken, string xeroTenantId, Receipts receipts, int? unitdp = null)
        {
            return SendAsync<Receipts>(HttpMethod.Put, accessToken, xeroTenantId, "Receipts", receipts);
        }

        public Task<Attachments> CreateReceiptAttachmentByFileNameAsync(string accessToken, string xeroTenantId, Guid receiptID, string fileName, byte[] body)
        {
            return AttachAsync(accessToken, xeroTenantId, "Receipts", receiptID, fileName, body);
        }

        public Task<ExpenseClaims> GetExpenseClaimsAsync(string accessToken, string xeroTenantId, DateTime? ifModifiedSince = null, string where = null, string order = null)
        {
            return SendAsync<ExpenseClaims>(HttpMethod.Get, accessToken, xeroTenantId, "ExpenseClaims" + Query(where, null), null);
        }

        public Task<ExpenseClaims> CreateExpenseClaimsAsync(string accessToken, string xeroTenantId, ExpenseClaims expenseClaims)
        {
            return SendAsync<ExpenseClaims>(HttpMethod.Put, accessToken, xeroTenantId, "ExpenseClaims", expenseClaims);
        }

        private Task<Attachments> AttachAsync(string accessToken, string xeroTenantId, string collection, Guid id, string fileName, byte[] body)
        {
            string path = string.Format("{0}/{1}/Attachments/{2}", collection, id, Uri.EscapeDataString(fileName));
            // ByteArrayContent sends no Content-Type header here, whereas the SDK sends an
            // attachment's bytes as application/octet-stream.
            return SendAsync<Attachments>(HttpMethod.Put, accessToken, xeroTenantId, path, new ByteArrayContent(body));
        }

        private static string Query(string where, int? page)
        {
            var query = new List<string>();
            if (!string.IsNullOrEmpty(where))
                query.Add("where=" + Uri.EscapeDataString(where));
            if (page.HasValue)
                query.Add("page=" + page.Value);
            return query.Count == 0 ? "" : "?" + string.Join("&", query);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string accessToken, string xeroTenantId, string path, object body)
        {
            using (var request = new HttpRequestMessage(method, new Uri(baseAddress, path)))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.TryAddWithoutValidation("xero-tenant-id", xeroTenantId);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (body is HttpContent content)
                    request.Content = content;
                else if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, jsonSettings), Encoding.UTF8, "application/json");

                using (HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new ApiException(string.Format("Error calling {0} {1}: {2} {3}", method, path.Split('?')[0], (int)response.StatusCode, text));
                    return JsonConvert.DeserializeObject<T>(text, jsonSettings);
                }
            }
        }
    }
}
