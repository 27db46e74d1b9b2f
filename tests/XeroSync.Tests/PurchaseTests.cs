/*
 * Runs -purchase against seeded suppliers, bills and organisation data. It checks the contacts,
 * bills and credit notes written to the "xero" section, and the payments, credits and statuses
 * written back to the "caltano" purchase invoices. Bill and XeroBill build the two sides of one
 * bill, so a test can pair them by number. The last test calls the SyncPurchaseInvoice steps
 * directly in the test process, after XeroConnection.Instance.InitialiseClient, which those steps
 * need first.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using XeroSync.SyncTask;
using XeroSync.XeroCustom;
using Xunit;

namespace XeroSync.Tests
{
    [Collection("stand-in")]
    public class PurchaseTests
    {
        private const string S200 = """{"ContactID":"7a2b3c40-0002-4000-8000-000000000200","ContactNumber":"S200","Name":"Sparky Electrical"}""";
        /// <summary>
        /// A JSON fragment without braces: in the $$ raw strings below, "{{{Organisation}}" yields
        /// a literal brace followed by this fragment, so it merges with the other organisation
        /// lists into one object.
        /// </summary>
        private const string Organisation = """
            "Accounts":[{"Code":"400","Name":"Repairs","Status":"ACTIVE"}],
            "TaxRates":[{"Name":"GST on Expenses","TaxType":"INPUT","Status":"ACTIVE","TaxComponents":[{"Rate":10}]}]
            """;
        private readonly StandIn standIn;

        public PurchaseTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// type 2 makes a credit note whose single line is -30, and any other type a bill for 250.
        /// flag names the property set true, Approved by default. The bill always points at
        /// document 2, named after its number.
        /// </summary>
        private static string Bill(int id, string number, string vendor, int type = 1, string flag = "Approved")
        {
            return $$"""
                {"PurchaseInvoiceID":{{id}},"InvoiceNo":"{{number}}","InvoiceDate":"today-5","PaymentDueDate":"today+25","VendorID":"{{vendor}}","PurchaseInvoiceType":{{type}},"{{flag}}":true,
                 "InvoiceItems":[{"Description":"Repair","TotalExcGST":{{(type == 2 ? -30 : 250)}},"TaxCode":"INPUT","AccountCode":"400"}],"Documents":[{"DocumentID":2,"Filename":"{{number}}.pdf"}]}
                """;
        }

        /// <summary>
        /// type picks the field prefix: "Invoice" gives InvoiceID and InvoiceNumber with type
        /// ACCPAY, and "CreditNote" gives CreditNoteID and CreditNoteNumber with ACCPAYCREDIT.
        /// </summary>
        private static string XeroBill(string number, string status, string type = "Invoice", string extra = "")
        {
            string kind = type == "Invoice" ? "ACCPAY" : "ACCPAYCREDIT";
            return $$"""{"{{type}}ID":"{{Guid.NewGuid()}}","Type":"{{kind}}","{{type}}Number":"{{number}}","Contact":{{S200}},"Date":"today-10","Status":"{{status}}"{{extra}}}""";
        }

        [Fact]
        public void PurchaseCreatesTheNewSupplierThenItsApprovedBillWithItsDocument()
        {
            // Supplier S100 has no Xero contact yet; its second contact person has no first name
            // or email, and only its mobile number is filled in.
            standIn.Reset(StandIn.Data(
                $$"""
                {"supplier":[{"CompanyID":10,"CompanyName":"Clean Co","ABN":"","VendorCode":"S100","Address":"5 Pitt St","Suburb":"Sydney","State":"NSW","PostCode":"2000",
                    "Country":"Australia","FirstName":"Sam","LastName":"Lee","PhoneNo":"","MobileNo":"0400 111 000","FaxNo":"","Email":"sam@cleanco.example","TaxCode":"INPUT",
                    "Contacts":[{"FirstName":"Sam","LastName":"Lee","Email":"sam@cleanco.example"},{"FirstName":"","LastName":"Nobody","Email":""}]}],
                 "purchaseinvoice":[{{Bill(1, "B-1", "S100")}}],
                 "document":[{"DocumentID":2,"Content":"JVBERi0xLjQ="}]}
                """,
                $$"""{{{Organisation}},"Contacts":[]}"""));

            string output = standIn.Run("-purchase");

            JObject state = standIn.State();
            JObject contact = StandIn.Find(state["xero"]["Contacts"], "ContactNumber", "S100");
            Assert.Equal(("Clean Co", "sam@cleanco.example", true, "INPUT"), ((string)contact["Name"], (string)contact["EmailAddress"], (bool)contact["IsSupplier"], (string)contact["AccountsPayableTaxType"]));
            // Only the contact person with a name and email is sent.
            Assert.Equal(new[] { "Sam Lee sam@cleanco.example True" }, contact["ContactPersons"].Select(p => $"{p["FirstName"]} {p["LastName"]} {p["EmailAddress"]} {p["IncludeInEmails"]}"));
            Assert.Equal("MOBILE 0400 111 000", contact["Phones"].Single()["PhoneType"] + " " + contact["Phones"].Single()["PhoneNumber"]);

            JObject bill = StandIn.Find(state["xero"]["Invoices"], "InvoiceNumber", "B-1");
            // The approved bill goes out AUTHORISED, with the 250 exclusive total as its one unit
            // amount.
            Assert.Equal(("ACCPAY", "AUTHORISED", "S100", 250m), ((string)bill["Type"], (string)bill["Status"], (string)bill["Contact"]["ContactNumber"], (decimal)bill["LineItems"].Single()["UnitAmount"]));
            Assert.Equal(DateTime.Today.AddDays(25), DateTime.Parse((string)bill["DueDate"]));
            Assert.Equal(("B-1.pdf", "JVBERi0xLjQ="), ((string)bill["Attachments"][0]["FileName"], (string)bill["Attachments"][0]["Content"]));
            Assert.Contains("Upload invoice document B-1.pdf for invoice B-1 for supplier S100", output);
            // Once sent, the supplier and the approved bill drop out of both queries.
            Assert.Empty(standIn.Get("caltano/supplier"));
            Assert.Empty(standIn.Get("caltano/purchaseinvoice/approved"));
        }

        [Fact]
        public void SuppliersAreMatchedByTaxNumberContactNumberAccountNumberThenName()
        {
            // Each address line starts with the company ID, so the check below shows which
            // contacts were rewritten from local data; version defaults to 1, below the client's
            // LastSyncVersion of 5.
            string Supplier(int id, string name, string code, string abn, int version = 1) => $$"""
                {"CompanyID":{{id}},"CompanyName":"{{name}}","ABN":"{{abn}}","VendorCode":"{{code}}","Address":"{{id}} Pitt St","PhoneNo":"","MobileNo":"","FaxNo":"","Email":"","TaxCode":"INPUT","Contacts":[],"RecordVersion":{{version}}}
                """;
            // Alpha matches X1 by TaxNumber and Gamma matches X3 by AccountNumber, and both are
            // rewritten with their code, name and address. Beta matches S2 by ContactNumber and
            // Delta matches by name, and both stay as they are in Xero. Eta has RecordVersion 9
            // and a Create Supplier record, so it is sent again. Epsilon matches nothing and is
            // appended, and Zeta, with no VendorCode, is refused.
            standIn.Reset(StandIn.Data(
                $$"""
                {"supplier":[{{Supplier(1, "Alpha", "S1", "111")}},{{Supplier(2, "Beta", "S2", "")}},{{Supplier(3, "Gamma", "S3", "333")}},{{Supplier(4, "Delta", "S4", "")}},
                    {{Supplier(5, "Epsilon", "S5", "")}},{{Supplier(6, "Zeta", "", "")}},{{Supplier(7, "Eta", "S7", "", 9)}}],
                 "integrationstatus":[{"ActionName":"Create Supplier","RecordID":7,"Result":0}]}
                """,
                $$"""
                {{{Organisation}},"Contacts":[{"ContactID":"7a2b3c40-0003-4000-8000-000000000001","ContactNumber":"X1","Name":"Alpha Old","TaxNumber":"111"},
                    {"ContactID":"7a2b3c40-0003-4000-8000-000000000002","ContactNumber":"S2","Name":"Beta Xero"},
                    {"ContactID":"7a2b3c40-0003-4000-8000-000000000003","ContactNumber":"X3","Name":"Gamma Old","AccountNumber":"333"},
                    {"ContactID":"7a2b3c40-0003-4000-8000-000000000004","Name":"Delta"},
                    {"ContactID":"7a2b3c40-0003-4000-8000-000000000007","ContactNumber":"S7","Name":"Eta"}]}
                """));

            string output = standIn.Run("-purchase");

            JToken contacts = standIn.State()["xero"]["Contacts"];
            Assert.Equal(new[] { "S1 Alpha 1 Pitt St", "S2 Beta Xero ", "S3 Gamma 3 Pitt St", " Delta ", "S7 Eta 7 Pitt St", "S5 Epsilon 5 Pitt St" },
                contacts.Select(c => $"{c["ContactNumber"]} {c["Name"]} {c["Addresses"]?[0]["AddressLine1"]}"));
            Assert.Contains("Can not import supplier Zeta, supplier is missing creditor code", output);
        }

        [Fact]
        public void ApprovedBillsAndCreditNotesAreCreatedOrApprovedByTheirRules()
        {
            // B-DRAFT and SC-DRAFT exist as drafts and are approved, and B-AUTH and B-PAID keep
            // their status. SC-NEW is created. B-X names vendor S999, for which no contact exists.
            standIn.Reset(StandIn.Data(
                $$"""
                {"purchaseinvoice":[{{Bill(1, "B-DRAFT", "S200")}},{{Bill(2, "B-AUTH", "S200")}},{{Bill(3, "B-PAID", "S200")}},{{Bill(4, "SC-NEW", "S200", 2)}},
                    {{Bill(5, "SC-DRAFT", "S200", 2)}},{{Bill(6, "B-X", "S999")}}]}
                """,
                $$"""
                {{{Organisation}},"Contacts":[{{S200}}],
                 "Invoices":[{{XeroBill("B-DRAFT", "DRAFT")}},{{XeroBill("B-AUTH", "AUTHORISED")}},{{XeroBill("B-PAID", "PAID", extra: ",\"AmountPaid\":275")}}],
                 "CreditNotes":[{{XeroBill("SC-DRAFT", "DRAFT", "CreditNote")}}]}
                """));

            string output = standIn.Run("-purchase");

            JObject state = standIn.State();
            Assert.Equal(new[] { "B-DRAFT AUTHORISED", "B-AUTH AUTHORISED", "B-PAID PAID" }, state["xero"]["Invoices"].Select(i => i["InvoiceNumber"] + " " + i["Status"]));
            Assert.Equal(new[] { "SC-DRAFT AUTHORISED", "SC-NEW AUTHORISED" }, state["xero"]["CreditNotes"].Select(c => c["CreditNoteNumber"] + " " + c["Status"]));
            JObject creditNote = StandIn.Find(state["xero"]["CreditNotes"], "CreditNoteNumber", "SC-NEW");
            // The credit note's -30 line is sent as a positive unit amount of 30.
            Assert.Equal(("ACCPAYCREDIT", 30m), ((string)creditNote["Type"], (decimal)creditNote["LineItems"][0]["UnitAmount"]));
            // An approval record is written for bills 1 to 5, including those already authorised
            // or paid, but not for B-X.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, state["caltano"]["integrationstatus"].Where(s => (string)s["ActionName"] == "Approve Purchase Invoice").Select(s => (int)s["RecordID"]));
            Assert.Contains("Can not locate contact with code S999", output);
        }

        [Fact]
        public void PaymentsCreditsAndStatusesComeBackFromXero()
        {
            // Local bills 1 to 6 all belong to S200; bill 9, first in the list, repeats the number
            // B-P for supplier S300.
            string bills = string.Join(",", new[] { "B-P", "B-V", "B-D", "SC-A", "SC-V", "SC-A1" }.Select((n, i) => $$"""{"PurchaseInvoiceID":{{i + 1}},"InvoiceNo":"{{n}}","VendorID":"S200"}"""));
            standIn.Reset(StandIn.Data(
                $$"""{"purchaseinvoice":[{"PurchaseInvoiceID":9,"InvoiceNo":"B-P","VendorID":"S300"},{{bills}}]}""",
                $$"""
                {{{Organisation}},"Contacts":[{{S200}}],
                 "Invoices":[{"InvoiceID":"8b3c4d50-0004-4000-8000-000000000001","Type":"ACCPAY","InvoiceNumber":"B-P","Contact":{{S200}},"Date":"today-20","Status":"AUTHORISED",
                        "AmountPaid":50,"AmountCredited":10,"Payments":[{"Amount":50,"Date":"today-4"}],"CreditNotes":[{"AppliedAmount":10,"Date":"today-8"}]},
                    {{XeroBill("B-V", "VOIDED")}},{{XeroBill("B-D", "DELETED")}}],
                 "CreditNotes":[{{XeroBill("SC-A", "AUTHORISED", "CreditNote", ",\"Allocations\":[{\"Amount\":7,\"Date\":\"today-3\"}]")}},{{XeroBill("SC-V", "VOIDED", "CreditNote", ",\"Allocations\":[]")}}],
                 "Payments":[{"PaymentType":"ACCPAYPAYMENT","Status":"AUTHORISED","Date":"today-4","Amount":50,"Invoice":{"InvoiceID":"8b3c4d50-0004-4000-8000-000000000001","InvoiceNumber":"B-P"} },
                    {"PaymentType":"APCREDITPAYMENT","Status":"AUTHORISED","Date":"today-1","Amount":2,"Invoice":{"InvoiceNumber":"SC-A1","Contact":{"ContactNumber":"S200"} } },
                    {"PaymentType":"APCREDITPAYMENT","Status":"AUTHORISED","Date":"today-1","Amount":3,"Invoice":{"InvoiceNumber":"SC-A","Contact":{"ContactNumber":"S200"} } }]}
                """));

            standIn.Run("-purchase");

            JToken caltaNo = standIn.State()["caltano"]["purchaseinvoice"];
            // Index 1 is the S200 B-P and index 4 is SC-A, since bill 9 sits at index 0.
            JObject paid = (JObject)caltaNo[1], credit = (JObject)caltaNo[4];
            // B-P adds 50 paid and 10 credited for 60, dated by the later payment, 4 days back.
            Assert.Equal((60m, StandIn.Day(-4), true), ((decimal)paid["PaidAmount"], ((string)paid["PaidDate"]).Substring(0, 10), (bool)paid["Approved"]));
            // SC-A adds its 7 allocation and the 3 credit payment for 10, dated by the payment a
            // day back.
            Assert.Equal((10m, StandIn.Day(-1), true), ((decimal)credit["PaidAmount"], ((string)credit["PaidDate"]).Substring(0, 10), (bool)credit["Approved"]));
            // In list order: B-P for S300, B-P, B-V, B-D, SC-A, SC-V and SC-A1; only those VOIDED
            // or DELETED in Xero are marked voided.
            Assert.Equal(new bool?[] { null, null, true, true, null, true, null }, caltaNo.Select(b => (bool?)b["Voided"]));
            // The S300 B-P gets nothing from the S200 B-P, while SC-A1, absent from the Xero
            // credit notes, still takes the 2 of its credit payment.
            Assert.Equal((null, 2m), ((decimal?)caltaNo[0]["PaidAmount"], (decimal)caltaNo[6]["PaidAmount"]));
        }

        [Fact]
        public void StepsThatExecuteDoesNotCallWorkForACaller()
        {
            standIn.Reset(StandIn.Data(
                $$"""
                {"purchaseinvoice":[{{Bill(1, "B-R", "S200", flag: "Recommended")}},{{Bill(2, "B-N", "S200", flag: "Recommended")}},{"PurchaseInvoiceID":3,"InvoiceNo":"B-P","VendorID":"S200"}],
                 "document":[{"DocumentID":2,"Content":"JVBERi0xLjQ="}]}
                """,
                $$"""
                {{{Organisation}},"Contacts":[{{S200}}],"Invoices":[{{XeroBill("B-R", "DRAFT")}},
                    {{XeroBill("B-P", "AUTHORISED", extra: ",\"AmountPaid\":40,\"AmountCredited\":5,\"Payments\":[{\"Amount\":40,\"Date\":\"today-2\"}]")}}]}
                """));
            // Before the task is built, configuration is pointed at the built program's config
            // file and the working directory at WorkDir, since the task runs inside the test
            // process.
            AppContext.SetData("APP_CONFIG_FILE", StandIn.Built("src", "XeroSync.dll.config"));
            Directory.SetCurrentDirectory(standIn.WorkDir);
            var task = new SyncPurchaseInvoice();

            // The client is initialised before any step, and each step reports success by
            // returning true.
            Assert.True(XeroConnection.Instance.InitialiseClient());
            Assert.True(task.SyncInvoiceDocumentToXero());
            Assert.True(task.SyncRecommendedInvoiceToXero());
            Assert.True(task.SyncInvoicePaymentFromXero());

            JObject state = standIn.State();
            // B-R existed as a draft and is authorised with its document attached; B-N,
            // recommended but absent from Xero, is created authorised.
            JObject recommended = StandIn.Find(state["xero"]["Invoices"], "InvoiceNumber", "B-R");
            Assert.Equal(("AUTHORISED", "B-R.pdf"), ((string)recommended["Status"], (string)recommended["Attachments"].Single()["FileName"]));
            Assert.Equal("AUTHORISED", (string)StandIn.Find(state["xero"]["Invoices"], "InvoiceNumber", "B-N")["Status"]);
            // Status records are written for the two recommended bills only.
            Assert.Equal(new[] { 1, 2 }, state["caltano"]["integrationstatus"].Select(s => (int)s["RecordID"]));
            // B-P adds 40 paid and 5 credited for 45.
            Assert.Equal(45m, (decimal)state["caltano"]["purchaseinvoice"][2]["PaidAmount"]);
        }
    }
}
