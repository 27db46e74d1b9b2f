/*
 * Runs -sales against seeded customers, sale invoices and organisation data. It checks the
 * contacts, invoices and credit notes written to the "xero" section, the integrationstatus
 * records, and the payments written back to "caltano". Customers are sent under the name "tenant
 * (debtor code)", as D200's name shows. Each test resets the shared state first, and Status and
 * Invoice build the local records.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace XeroSync.Tests
{
    [Collection("stand-in")]
    public class SalesTests
    {
        private const string D200 = """{"ContactID":"7a2b3c40-0001-4000-8000-000000000200","ContactNumber":"D200","Name":"Bistro Nine (D200)"}""";
        private const string Organisation = """
            "Accounts":[{"Code":"200","Name":"Sales","Status":"ACTIVE"}],
            "TaxRates":[{"Name":"GST on Income","TaxType":"OUTPUT","Status":"ACTIVE","TaxComponents":[{"Rate":10}]}]
            """;
        private readonly StandIn standIn;

        public SalesTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// A successful Create Sales Invoice record for one local invoice ID.
        /// </summary>
        private static string Status(int id)
        {
            return $$"""{"FormCaption":"Sale Invoice Details","ActionName":"Create Sales Invoice","RecordID":{{id}},"Result":0}""";
        }

        /// <summary>
        /// type 2 makes a credit note with a -20 line, and any other type an invoice for 100; extra
        /// is spliced in before InvoiceItems, so it must end with a comma.
        /// </summary>
        private static string Invoice(int id, string number, string debtor, int type = 1, string accountCode = "200", string extra = "")
        {
            return $$"""
                {"SaleInvoiceID":{{id}},"InvoiceNo":"{{number}}","InvoiceDate":"today-3","DueDate":"today+27","DebtorID":"{{debtor}}","SaleInvoiceType":{{type}},{{extra}}
                 "InvoiceItems":[{"Description":"Rent","TotalExcGST":{{(type == 2 ? -20 : 100)}},"TaxCode":"OUTPUT","AccountCode":"{{accountCode}}"}],"Documents":[]}
                """;
        }

        [Fact]
        public void SalesCreatesTheNewCustomerThenItsInvoiceWithItsDocument()
        {
            // The customer's email holds two addresses split by a semicolon, its mobile is empty,
            // and the invoice has two lines and one document.
            standIn.Reset(StandIn.Data(
                $$"""
                {"customer":[{"CompanyTenantID":1,"CompanyName":"Aroma Pty Ltd","CompanyTenant":"Cafe Aroma","DebtorCode":"D100","ABN":"51824753556",
                    "Address":"1 George St","Suburb":"Sydney","State":"NSW","PostCode":"2000","Country":"Australia","FirstName":"Lee","LastName":"Chan",
                    "PhoneNo":"02 9000 1000","MobileNo":"","FaxNo":"02 9000 1001","Email":"accounts@aroma.example;lee@aroma.example","TaxCode":"OUTPUT"}],
                 "saleinvoice":[{"SaleInvoiceID":1,"InvoiceNo":"INV-1","InvoiceDate":"today-3","DueDate":"today+27","DebtorID":"D100","SaleInvoiceType":1,
                    "InvoiceItems":[{"Description":"Rent","TotalExcGST":100,"TaxCode":"OUTPUT","AccountCode":"200"},{"Description":"Outgoings","TotalExcGST":40,"TaxCode":"OUTPUT","AccountCode":"200"}],
                    "Documents":[{"DocumentID":1,"Filename":"INV 1.pdf"}]}],
                 "document":[{"DocumentID":1,"Content":"JVBERi0xLjQ="}]}
                """,
                $$"""{{{Organisation}},"Contacts":[]}"""));

            string output = standIn.Run("-sales");

            JObject xero = (JObject)standIn.State()["xero"];
            JObject contact = StandIn.Find(xero["Contacts"], "ContactNumber", "D100");
            // The name joins CompanyTenant and DebtorCode, only the first email address is used,
            // and the ABN becomes the TaxNumber.
            Assert.Equal(("Cafe Aroma (D100)", "accounts@aroma.example", "51824753556", "OUTPUT", true),
                ((string)contact["Name"], (string)contact["EmailAddress"], (string)contact["TaxNumber"], (string)contact["AccountsReceivableTaxType"], (bool)contact["IsCustomer"]));
            Assert.Equal(("STREET", "1 George St", "Sydney", "NSW", "2000"), ((string)contact["Addresses"][0]["AddressType"], (string)contact["Addresses"][0]["AddressLine1"],
                (string)contact["Addresses"][0]["City"], (string)contact["Addresses"][0]["Region"], (string)contact["Addresses"][0]["PostalCode"]));
            // PhoneNo becomes the DEFAULT phone and FaxNo the FAX phone; the empty mobile adds
            // nothing.
            Assert.Equal(new[] { "DEFAULT 02 9000 1000", "FAX 02 9000 1001" }, contact["Phones"].Select(p => p["PhoneType"] + " " + p["PhoneNumber"]));

            JObject invoice = StandIn.Find(xero["Invoices"], "InvoiceNumber", "INV-1");
            Assert.Equal(("ACCREC", "AUTHORISED", "Exclusive", "D100"), ((string)invoice["Type"], (string)invoice["Status"], (string)invoice["LineAmountTypes"], (string)invoice["Contact"]["ContactNumber"]));
            // Each line goes out with quantity 1 and its TotalExcGST as the unit amount, with
            // amounts marked Exclusive.
            Assert.Equal(new[] { "1 x 100 Rent", "1 x 40 Outgoings" }, invoice["LineItems"].Select(l => $"{l["Quantity"]} x {l["UnitAmount"]} {l["Description"]}"));
            Assert.Equal(("INV 1.pdf", "JVBERi0xLjQ="), ((string)invoice["Attachments"][0]["FileName"], (string)invoice["Attachments"][0]["Content"]));
            Assert.Contains("Upload invoice document INV 1.pdf for invoice INV-1", output);

            // Once sent, the customer and the invoice drop out of both queries.
            Assert.Empty(standIn.Get("caltano/customer"));
            Assert.Empty(standIn.Get("caltano/saleinvoice"));
        }

        [Fact]
        public void CustomersAreMatchedByDebtorCodeAndThoseChangedSinceTheLastSyncAreSentAgain()
        {
            // D200 already exists under an old name and has no Create Tenant record. D400 and D500
            // each have one, with RecordVersion 9 and 4 against a LastSyncVersion of 5. The third
            // customer has no debtor code.
            standIn.Reset(StandIn.Data(
                """
                {"customer":[
                    {"CompanyTenantID":2,"CompanyName":"Nine Pty Ltd","CompanyTenant":"Bistro Nine","DebtorCode":"D200","Address":"9 George St","PhoneNo":"","MobileNo":"0400 000 200","FaxNo":"","Email":"max@nine.example","TaxCode":"OUTPUT","RecordVersion":3},
                    {"CompanyTenantID":3,"CompanyName":"Stall Co","CompanyTenant":"Pop-up Stall","DebtorCode":"","RecordVersion":3},
                    {"CompanyTenantID":4,"CompanyName":"Four Pty Ltd","CompanyTenant":"Shop Four","DebtorCode":"D400","Address":"4 King St","PhoneNo":"02 4444 0000","MobileNo":"","FaxNo":"","Email":"","TaxCode":"OUTPUT","RecordVersion":9},
                    {"CompanyTenantID":5,"CompanyName":"Five Pty Ltd","CompanyTenant":"Shop Five","DebtorCode":"D500","Address":"5 King St","PhoneNo":"","MobileNo":"","FaxNo":"","Email":"","TaxCode":"OUTPUT","RecordVersion":4}],
                 "integrationstatus":[{"ActionName":"Create Tenant","RecordID":4,"Result":0},{"ActionName":"Create Tenant","RecordID":5,"Result":0}]}
                """,
                $$"""
                {{{Organisation}},"Contacts":[{"ContactID":"7a2b3c40-0001-4000-8000-000000000200","ContactNumber":"D200","Name":"Old Name"},
                    {"ContactID":"7a2b3c40-0001-4000-8000-000000000400","ContactNumber":"D400","Name":"Shop Four (D400)"},
                    {"ContactID":"7a2b3c40-0001-4000-8000-000000000500","ContactNumber":"D500","Name":"Shop Five (D500)"}]}
                """));

            string output = standIn.Run("-sales");

            JObject state = standIn.State();
            JToken contacts = state["xero"]["Contacts"];
            // Every customer with a debtor code matches an existing contact, so none is added.
            Assert.Equal(3, contacts.Count());
            JObject d200 = StandIn.Find(contacts, "ContactNumber", "D200");
            // D200, matched by debtor code, is rewritten in full, with its mobile as its only
            // phone.
            Assert.Equal(("Bistro Nine (D200)", "9 George St", "0400 000 200"), ((string)d200["Name"], (string)d200["Addresses"][0]["AddressLine1"], (string)d200["Phones"][0]["PhoneNumber"]));
            // D400 changed after the last sync, so it is sent again.
            Assert.Equal("02 4444 0000", (string)StandIn.Find(contacts, "ContactNumber", "D400")["Phones"][0]["PhoneNumber"]);
            // D500 has not changed since the last sync, so it is left as Xero has it.
            Assert.Null(StandIn.Find(contacts, "ContactNumber", "D500")["Addresses"]);
            Assert.Contains("Can not import customer Stall Co, customer is missing debtor id", output);
            // Sending D200 adds the Create Tenant record it lacked.
            Assert.Contains(state["caltano"]["integrationstatus"], s => (string)s["ActionName"] == "Create Tenant" && (int)s["RecordID"] == 2);
        }

        [Fact]
        public void InvoicesCreditNotesAndDeletionsAreSentByTheirRules()
        {
            string deleted = Invoice(5, "INV-DEL", "D200", extra: "\"Deleted\":true,");
            // CN-1 is a credit note, and INV-OLD and INV-DEL already exist in Xero. INV-X names
            // debtor D999, which has no contact. INV-BAD uses account 999, and INV-DEL is flagged
            // Deleted.
            standIn.Reset(StandIn.Data(
                $$"""
                {"saleinvoice":[{{Invoice(1, "CN-1", "D200", 2)}},{{Invoice(2, "INV-OLD", "D200")}},{{Invoice(3, "INV-X", "D999")}},{{Invoice(4, "INV-BAD", "D200", accountCode: "999")}},{{deleted}}]}
                """,
                $$"""
                {{{Organisation}},"Contacts":[{{D200}}],"Invoices":[
                    {"InvoiceID":"8b3c4d50-0001-4000-8000-000000000001","Type":"ACCREC","InvoiceNumber":"INV-OLD","Contact":{{D200}},"Date":"today-40","Status":"AUTHORISED"},
                    {"InvoiceID":"8b3c4d50-0001-4000-8000-000000000005","Type":"ACCREC","InvoiceNumber":"INV-DEL","Contact":{{D200}},"Date":"today-40","Status":"AUTHORISED"}]}
                """));

            string output = standIn.Run("-sales");

            JObject state = standIn.State();
            JObject creditNote = StandIn.Find(state["xero"]["CreditNotes"], "CreditNoteNumber", "CN-1");
            // The -20 credit note line goes out as a positive 20.
            Assert.Equal(("ACCRECCREDIT", "AUTHORISED", 20m), ((string)creditNote["Type"], (string)creditNote["Status"], (decimal)creditNote["LineItems"][0]["UnitAmount"]));
            // No invoice is added: INV-OLD is not sent twice, INV-X has no contact, and INV-BAD
            // fails validation.
            Assert.Equal(new[] { "INV-OLD", "INV-DEL" }, state["xero"]["Invoices"].Select(i => (string)i["InvoiceNumber"]));
            // The deleted local invoice voids its Xero copy.
            Assert.Equal("VOIDED", (string)state["xero"]["Invoices"][1]["Status"]);
            Assert.Contains("Can not locate contact with code D999", output);
            Assert.Contains("Validation Error: Account code '999' is not a valid code for this document.", output);
            // INV-OLD gets a Create Sales Invoice record although it was already there, while the
            // two failures get none.
            Assert.Equal(new[] { "Create Sales Invoice 1", "Create Sales Invoice 2", "Void Invoice 5" },
                state["caltano"]["integrationstatus"].Select(s => s["ActionName"] + " " + s["RecordID"]));
        }

        [Fact]
        public void PaymentsCreditsAndStatusesComeBackFromXero()
        {
            // IDs run 1 to 6 in this order, and Status gives records only to 1 to 5, so CN-A1 has
            // none.
            string invoices = string.Join(",", new[] { "INV-P", "INV-V", "INV-D", "CN-A", "CN-V", "CN-A1" }.Select((n, i) => $$"""{"SaleInvoiceID":{{i + 1}},"InvoiceNo":"{{n}}"}"""));
            string statuses = string.Join(",", Enumerable.Range(1, 5).Select(Status));
            standIn.Reset(StandIn.Data(
                $$"""{"saleinvoice":[{{invoices}}],"integrationstatus":[{{statuses}}]}""",
                $$"""
                {{{Organisation}},"Contacts":[{{D200}}],
                 "Invoices":[{"InvoiceID":"8b3c4d50-0002-4000-8000-000000000001","Type":"ACCREC","InvoiceNumber":"INV-P","Contact":{{D200}},"Date":"today-20","Status":"AUTHORISED",
                        "AmountPaid":30,"AmountCredited":11,"Payments":[{"Amount":30,"Date":"today-5"}],"CreditNotes":[{"AppliedAmount":11,"Date":"today-3"}]},
                    {"InvoiceID":"8b3c4d50-0002-4000-8000-000000000002","Type":"ACCREC","InvoiceNumber":"INV-V","Contact":{{D200}},"Date":"today-10","Status":"VOIDED","Payments":[]},
                    {"InvoiceID":"8b3c4d50-0002-4000-8000-000000000003","Type":"ACCREC","InvoiceNumber":"INV-D","Contact":{{D200}},"Date":"today-10","Status":"DELETED","Payments":[]}],
                 "CreditNotes":[{"CreditNoteID":"9b3c4d50-0002-4000-8000-000000000001","Type":"ACCRECCREDIT","CreditNoteNumber":"CN-A","Contact":{{D200}},"Date":"today-6","Status":"AUTHORISED",
                        "Allocations":[{"Amount":11,"Date":"today-3"}]},
                    {"CreditNoteID":"9b3c4d50-0002-4000-8000-000000000002","Type":"ACCRECCREDIT","CreditNoteNumber":"CN-V","Contact":{{D200}},"Date":"today-6","Status":"VOIDED","Allocations":[]}],
                 "Payments":[{"PaymentType":"ACCRECPAYMENT","Status":"AUTHORISED","Date":"today-5","Amount":30,"Invoice":{"InvoiceID":"8b3c4d50-0002-4000-8000-000000000001","InvoiceNumber":"INV-P"} },
                    {"PaymentType":"ARCREDITPAYMENT","Status":"AUTHORISED","Date":"today-2","Amount":4,"Invoice":{"InvoiceNumber":"CN-A1"} },
                    {"PaymentType":"ARCREDITPAYMENT","Status":"AUTHORISED","Date":"today-2","Amount":5,"Invoice":{"InvoiceNumber":"CN-A"} }]}
                """));

            string output = standIn.Run("-sales");

            JToken caltaNo = standIn.State()["caltano"]["saleinvoice"];
            JObject paid = StandIn.Find(caltaNo, "InvoiceNo", "INV-P"), credit = StandIn.Find(caltaNo, "InvoiceNo", "CN-A");
            // INV-P adds 30 paid and 11 credited for 41, dated by the later credit, 3 days back.
            Assert.Equal((41m, StandIn.Day(-3), true), ((decimal)paid["PaidAmount"], ((string)paid["PaidDate"]).Substring(0, 10), (bool)paid["Approved"]));
            // CN-A adds its 11 allocation and the 5 credit payment for 16, dated by the payment 2
            // days back.
            Assert.Equal((16m, StandIn.Day(-2), true), ((decimal)credit["PaidAmount"], ((string)credit["PaidDate"]).Substring(0, 10), (bool)credit["Approved"]));
            // CN-A1 is not a Xero credit note and has no status record, yet its credit payment of
            // 4 is still written.
            Assert.Equal(4m, (decimal)StandIn.Find(caltaNo, "InvoiceNo", "CN-A1")["PaidAmount"]);
            // VOIDED and DELETED invoices and credit notes are all marked voided.
            Assert.True(new[] { "INV-V", "INV-D", "CN-V" }.All(n => (bool?)StandIn.Find(caltaNo, "InvoiceNo", n)["Voided"] == true));
            Assert.Contains("Credit Note CN-A approved", output);
        }
    }
}
