// Stand-in for the Xero accounting API (see Program.cs), on the state's "xero" part: GET a list
// (with "where" and "page", 100 a page) or one record by id, PUT to create, POST to update the fields
// sent, PUT {collection}/{id}/Attachments/{fileName} to store a file. Every request needs a client's
// current access token and its tenant id. Records that break the organisation's rules come back
// with their validation errors and are not stored.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public static class Xero
    {
        private const int PageSize = 100;
        private static readonly string[] collections = { "Users", "Accounts", "TaxRates", "Contacts", "Invoices", "CreditNotes", "Payments", "Receipts", "ExpenseClaims" };

        public static void Handle(State state, Exchange exchange)
        {
            if (!Melbenix.Authorised(state, exchange.Header("Authorization"), exchange.Header("xero-tenant-id")))
            {
                exchange.Send(401, new JObject { ["Title"] = "Unauthorized", ["Detail"] = "The access token or tenant id is not valid" });
                return;
            }

            string[] path = exchange.Path;
            string collection = collections.FirstOrDefault(c => path.Length > 0 && c.Equals(path[0], StringComparison.OrdinalIgnoreCase));
            if (collection == null)
            {
                exchange.Send(404, "No such collection");
                return;
            }
            JArray records = state.List("xero", collection);
            JObject record = path.Length > 1 ? FindById(records, collection, path[1]) : null;

            if (exchange.Method == "GET" && path.Length == 1)
            {
                IEnumerable<JObject> list = records.Children<JObject>();
                string where = exchange.Query("where");
                if (!string.IsNullOrEmpty(where))
                    list = list.Where(Where.Parse(where));
                string page = exchange.Query("page");
                if (page != null)
                    list = list.Skip((int.Parse(page) - 1) * PageSize).Take(PageSize);
                exchange.Send(200, Envelope(collection, list));
            }
            else if (exchange.Method == "GET" && path.Length == 2 && record != null)
                exchange.Send(200, Envelope(collection, new[] { record }));
            else if (exchange.Method == "PUT" && path.Length == 1)
                exchange.Send(200, Envelope(collection, ItemsOf(exchange, collection).Select(item => Create(state, collection, item)).ToList()));
            else if (exchange.Method == "POST" && path.Length == 2)
                Update(state, exchange, collection, record);
            else if (exchange.Method == "PUT" && path.Length == 4 && path[2] == "Attachments" && record != null)
                Attach(exchange, record, path[3]);
            else
                exchange.Send(404, "No such record or route");
        }

        private static JObject Create(State state, string collection, JObject item)
        {
            List<string> errors = Validate(state, collection, item, null);
            if (errors.Count > 0)
                return WithErrors(item, errors);

            item[IdField(collection)] = Guid.NewGuid().ToString();
            // Stored as sortable ISO 8601 text without a zone marker; the Xero API sends its JSON
            // dates in the /Date(milliseconds+0000)/ form.
            item["UpdatedDateUTC"] = DateTime.UtcNow.ToString("s");
            if (collection == "Invoices" || collection == "CreditNotes")
            {
                foreach (string list in new[] { "Payments", "CreditNotes", "Allocations" })
                    if (item[list] == null)
                        item[list] = new JArray();
            }
            state.List("xero", collection).Add(item);
            return item;
        }

        /// <summary>
        /// Only the fields sent change. The record is the one whose id the route holds.
        /// </summary>
        private static void Update(State state, Exchange exchange, string collection, JObject record)
        {
            JObject item = ItemsOf(exchange, collection).First();
            if (record == null)
            {
                exchange.Send(404, "No such record");
                return;
            }

            List<string> errors = Validate(state, collection, item, record);
            if (errors.Count > 0)
            {
                // A refused update is answered here with 200 and the item's validation errors; the
                // Xero API answers it with status 400 and a validation exception.
                exchange.Send(200, Envelope(collection, new[] { WithErrors(item, errors) }));
                return;
            }
            foreach (JProperty field in item.Properties().Where(p => p.Name != IdField(collection)))
                record[field.Name] = field.Value.DeepClone();
            record["UpdatedDateUTC"] = DateTime.UtcNow.ToString("s");
            exchange.Send(200, Envelope(collection, new[] { record }));
        }

        private static void Attach(Exchange exchange, JObject record, string fileName)
        {
            var attachments = record["Attachments"] as JArray;
            if (attachments == null)
                record["Attachments"] = attachments = new JArray();
            var attachment = new JObject
            {
                ["AttachmentID"] = Guid.NewGuid().ToString(),
                ["FileName"] = fileName,
                ["ContentLength"] = exchange.Body.Length,
                ["Content"] = Convert.ToBase64String(exchange.Body)
            };
            attachments.Add(attachment);
            // The answer holds AttachmentID, FileName and ContentLength only; the Xero API's
            // attachment answer also carries the file's Url and MimeType.
            var answer = (JObject)attachment.DeepClone();
            answer.Remove("Content");
            exchange.Send(200, new JObject { ["Attachments"] = new JArray(answer) });
        }

        /// <summary>
        /// The faults the organisation refuses: a contact name another contact has, a document
        /// whose contact it does not know, a line whose account code or tax type it does not have.
        /// </summary>
        private static List<string> Validate(State state, string collection, JObject item, JObject existing)
        {
            var errors = new List<string>();
            IEnumerable<JObject> contacts = state.List("xero", "Contacts").Children<JObject>();

            string name = (string)item["Name"];
            if (collection == "Contacts" && !string.IsNullOrEmpty(name) && contacts.Any(c => c != existing && string.Equals((string)c["Name"], name, StringComparison.OrdinalIgnoreCase)))
                errors.Add(string.Format("The contact name {0} is already assigned to another contact. The contact name must be unique across all active contacts.", name));

            if ((collection == "Invoices" || collection == "CreditNotes") && (existing == null || item["Contact"] != null))
            {
                var contact = item["Contact"] as JObject;
                string contactId = (string)contact?["ContactID"], contactName = (string)contact?["Name"];
                if (contact == null || !contacts.Any(c => contactId != null ? (string)c["ContactID"] == contactId : (string)c["Name"] == contactName))
                    errors.Add("The contact of this document could not be found.");
            }

            var lines = item["LineItems"] as JArray;
            foreach (JObject line in lines?.Children<JObject>() ?? Enumerable.Empty<JObject>())
            {
                string accountCode = (string)line["AccountCode"], taxType = (string)line["TaxType"];
                if (!string.IsNullOrEmpty(accountCode) && !state.List("xero", "Accounts").Any(a => (string)a["Code"] == accountCode))
                    errors.Add(string.Format("Account code '{0}' is not a valid code for this document.", accountCode));
                if (!string.IsNullOrEmpty(taxType) && !state.List("xero", "TaxRates").Any(t => (string)t["TaxType"] == taxType))
                    errors.Add(string.Format("The TaxType code '{0}' does not exist or cannot be used for this type of transaction.", taxType));
            }
            return errors;
        }

        private static JObject WithErrors(JObject item, List<string> errors)
        {
            var answer = (JObject)item.DeepClone();
            answer["HasErrors"] = true;
            answer["HasValidationErrors"] = true;
            answer["ValidationErrors"] = new JArray(errors.Select(e => new JObject { ["Message"] = e }));
            return answer;
        }

        private static JObject FindById(JArray records, string collection, string id)
        {
            return records.Children<JObject>().FirstOrDefault(r => string.Equals((string)r[IdField(collection)], id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// "Invoices" keeps its ids in "InvoiceID", "ExpenseClaims" in "ExpenseClaimID".
        /// </summary>
        private static string IdField(string collection)
        {
            return collection.Substring(0, collection.Length - 1) + "ID";
        }

        private static IEnumerable<JObject> ItemsOf(Exchange exchange, string collection)
        {
            return ((JArray)exchange.Json[collection]).Children<JObject>();
        }

        private static JObject Envelope(string collection, IEnumerable<JObject> records)
        {
            return new JObject { [collection] = new JArray(records) };
        }
    }
}
