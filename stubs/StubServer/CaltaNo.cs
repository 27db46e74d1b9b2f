// Stand-in for the caltaNo (melbeNix) REST API (see Program.cs), on the state's "caltano" part, one
// list a record type. Lists: {type} (all but those flagged "Deleted"), {type}/recommended|approved|
// deleted (those flagged so) and {type}/Sync{type}/{version} (RecordVersion above version). A record
// leaves a list once an integration status with Result 0 names it for that list's action; a status's
// LinkID is stored on the record. POST {type}/{type} creates, PUT updates, PUT {type}/payment sets
// PaidAmount and PaidDate. system/maxrecordversion answers the highest RecordVersion as its reason
// phrase; document/document/{id} answers a document's bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public static class CaltaNo
    {
        private static readonly Dictionary<string, string> idFields = new Dictionary<string, string>
        {
            ["account"] = "AccountID", ["taxcode"] = "TaxCodeID", ["customer"] = "CompanyTenantID", ["supplier"] = "CompanyID",
            ["saleinvoice"] = "SaleInvoiceID", ["purchaseinvoice"] = "PurchaseInvoiceID", ["contact"] = "CompanyContactID",
            ["pettycash"] = "PettyCashClaimID"
        };

        /// <summary>
        /// The action whose successful integration status takes a record off each list.
        /// </summary>
        private static readonly Dictionary<string, string> listActions = new Dictionary<string, string>
        {
            ["customer"] = "Create Tenant", ["supplier"] = "Create Supplier", ["saleinvoice"] = "Create Sales Invoice",
            ["saleinvoice/deleted"] = "Void Invoice", ["purchaseinvoice/approved"] = "Approve Purchase Invoice",
            ["purchaseinvoice/recommended"] = "Approve Purchase Invoice", ["pettycash/recommended"] = "Recommended Petty Cash"
        };

        /// <summary>
        /// Fields an update without the record's id is matched on, in this order.
        /// </summary>
        private static readonly string[] keys = { "InvoiceNo", "LinkID", "Email" };

        public static void Handle(State state, Exchange exchange)
        {
            string[] path = exchange.Path;
            // "company/contact" is the contacts' create and update route.
            if (path.Length == 2 && !idFields.ContainsKey(path[0]) && idFields.ContainsKey(path[1]))
                path = new[] { path[1], path[1] };

            if (path.Length == 2 && path[0] == "system" && path[1] == "maxrecordversion" && exchange.Method == "GET")
            {
                int max = state.Root["caltano"]?.SelectTokens("$.*[*].RecordVersion").Select(v => (int)v).DefaultIfEmpty(0).Max() ?? 0;
                exchange.Send(200, new JValue(max), max.ToString());
            }
            else if (path.Length == 2 && path[0] == "system" && path[1] == "integrationstatus" && exchange.Method == "PUT")
                UpdateStatus(state, exchange);
            else if (path.Length == 3 && path[0] == "document" && path[1] == "document" && exchange.Method == "GET")
            {
                JObject document = state.List("caltano", "document").Children<JObject>().FirstOrDefault(d => (string)d["DocumentID"] == path[2]);
                if (document == null)
                    exchange.Send(404, "No such document");
                else
                    exchange.Send(200, Convert.FromBase64String((string)document["Content"]), "application/octet-stream", null);
            }
            else if (path.Length > 0 && idFields.ContainsKey(path[0]))
                HandleRecords(state, exchange, path);
            else
                exchange.Send(404, "No such route");
        }

        private static void HandleRecords(State state, Exchange exchange, string[] path)
        {
            string type = path[0];
            JArray records = state.List("caltano", type);

            if (exchange.Method == "GET" && path.Length == 1)
                exchange.Send(200, Listed(state, type, type, records.Children<JObject>().Where(r => (bool?)r["Deleted"] != true)));
            else if (exchange.Method == "GET" && path.Length == 2 && new[] { "recommended", "approved", "deleted" }.Contains(path[1]))
            {
                string flag = path[1];
                IEnumerable<JObject> flagged = records.Children<JObject>().Where(r => (bool?)r.GetValue(flag, StringComparison.OrdinalIgnoreCase) == true);
                exchange.Send(200, Listed(state, type, type + "/" + flag, flagged));
            }
            else if (exchange.Method == "GET" && path.Length == 3 && path[1].StartsWith("Sync", StringComparison.OrdinalIgnoreCase))
            {
                int version = int.Parse(path[2]);
                exchange.Send(200, Listed(state, type, null, records.Children<JObject>().Where(r => (int?)r["RecordVersion"] > version)));
            }
            else if (exchange.Method == "POST" && path.Length == 2 && path[1] == type)
            {
                JObject record = exchange.Json;
                record[idFields[type]] = records.Children<JObject>().Select(r => (int?)r[idFields[type]] ?? 0).DefaultIfEmpty(0).Max() + 1;
                records.Add(record);
                exchange.Send(200, record);
            }
            else if (exchange.Method == "PUT" && path.Length == 2 && (path[1] == type || path[1] == "payment"))
            {
                JObject body = exchange.Json;
                JObject record = Find(records, idFields[type], body);
                if (record == null)
                {
                    exchange.Send(404, string.Format("No {0} record matches", type));
                    return;
                }
                if (path[1] == "payment")
                {
                    record["PaidAmount"] = body["PaidAmount"];
                    record["PaidDate"] = body["PaidDate"];
                }
                else
                {
                    // A record sent with its id is written whole; one found by another key takes
                    // only the fields that are set, since the rest were never filled in.
                    bool byId = ((int?)body[idFields[type]] ?? 0) != 0;
                    foreach (JProperty field in body.Properties().Where(p => byId || IsSet(p.Value)))
                        record[field.Name] = field.Value;
                }
                exchange.Send(200, record);
            }
            else
                exchange.Send(404, "No such route");
        }

        /// <summary>
        /// The records that no successful status has taken off the list, a petty cash claim with its
        /// contact as the contacts list holds it.
        /// </summary>
        private static JArray Listed(State state, string type, string list, IEnumerable<JObject> records)
        {
            string action = list != null && listActions.ContainsKey(list) ? listActions[list] : null;
            IEnumerable<JObject> statuses = state.List("caltano", "integrationstatus").Children<JObject>();
            var answer = new JArray();
            foreach (JObject record in records)
            {
                if (action != null && statuses.Any(s => (int?)s["Result"] == 0 && (string)s["ActionName"] == action && (int?)s["RecordID"] == (int?)record[idFields[type]]))
                    continue;
                var listed = (JObject)record.DeepClone();
                var contact = listed["Contact"] as JObject;
                if (contact != null)
                {
                    JObject stored = state.List("caltano", "contact").Children<JObject>().FirstOrDefault(c => (int?)c["CompanyContactID"] == (int?)contact["CompanyContactID"]);
                    if (stored != null)
                        listed["Contact"] = stored.DeepClone();
                }
                answer.Add(listed);
            }
            return answer;
        }

        private static void UpdateStatus(State state, Exchange exchange)
        {
            JObject status = exchange.Json;
            state.List("caltano", "integrationstatus").Add(status);

            string linkId = (string)status["LinkID"];
            string list = listActions.FirstOrDefault(a => a.Value == (string)status["ActionName"]).Key;
            if ((int?)status["Result"] == 0 && !string.IsNullOrEmpty(linkId) && list != null)
            {
                string type = list.Split('/')[0];
                JObject record = state.List("caltano", type).Children<JObject>().FirstOrDefault(r => (int?)r[idFields[type]] == (int?)status["RecordID"]);
                if (record != null)
                    record["LinkID"] = linkId;
            }
            exchange.Send(200, "Status updated");
        }

        /// <summary>
        /// The record the body names: by its id, else by the first of InvoiceNo (with VendorID or
        /// VendorCode where sent), LinkID and Email that matches one.
        /// </summary>
        private static JObject Find(JArray records, string idField, JObject body)
        {
            int id = (int?)body[idField] ?? 0;
            if (id != 0)
                return records.Children<JObject>().FirstOrDefault(r => (int?)r[idField] == id);

            string vendor = (string)body["VendorID"] ?? (string)body["VendorCode"];
            foreach (string key in keys)
            {
                string value = (string)body[key];
                if (string.IsNullOrEmpty(value))
                    continue;
                JObject match = records.Children<JObject>().FirstOrDefault(r => string.Equals((string)r[key], value, StringComparison.OrdinalIgnoreCase)
                    && (key != "InvoiceNo" || string.IsNullOrEmpty(vendor) || (string)r["VendorID"] == vendor));
                if (match != null)
                    return match;
            }
            return null;
        }

        private static bool IsSet(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Null: return false;
                case JTokenType.Boolean: return (bool)value;
                case JTokenType.Integer:
                case JTokenType.Float: return (decimal)value != 0;
                case JTokenType.String: return (string)value != "" && !((string)value).StartsWith("0001-01-01");
                default: return true;
            }
        }
    }
}
