/*
 * Covers two runs. The -pettycash run sends recommended claims as receipts grouped in an expense
 * claim, and reads approval and payment back for claims already sent. The -reconcile run rebuilds
 * PaidAmount and PaidDate on local invoices from their payments and credits. Seeded JSON gives
 * days as "today" plus an offset, and StandIn.Day gives the matching day text to compare with.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace XeroSync.Tests
{
    [Collection("stand-in")]
    public class PettyCashAndReconcileTests
    {
        private const string User = "6f1c2a10-0001-4000-8000-000000000001";
        private const string S200 = """{"ContactID":"7a2b3c40-0002-4000-8000-000000000200","ContactNumber":"S200","Name":"Sparky Electrical"}""";
        private readonly StandIn standIn;

        public PettyCashAndReconcileTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void PettyCashSendsEachRecommendedClaimAsReceiptsInAnExpenseClaimAndTakesBackApprovals()
        {
            // An already-sent claim: its LinkID points at a Xero expense claim, and it starts
            // unapproved and unpaid.
            string Claim(int id, string linkId) => $$"""{"PettyCashClaimID":{{id}},"Contact":{"CompanyContactID":1},"LinkID":"{{linkId}}","Approved":false,"AmountPaid":0}""";
            // updated is a day offset, so -1 gives "today-1".
            string Expense(string id, string status, int paid, int updated) => $$"""{"ExpenseClaimID":"{{id}}","Status":"{{status}}","AmountPaid":{{paid}},"UpdatedDateUTC":"today{{updated}}"}""";
            // Claim 1 is the only recommended claim; its third item uses account 999, which the
            // organisation's accounts lack, and only its first item has a document.
            standIn.Reset(StandIn.Data(
                $$"""
                {"contact":[{"CompanyContactID":1,"FirstName":"Jo","LastName":"Smith","LinkID":"{{User}}"}],
                 "pettycash":[{"PettyCashClaimID":1,"Contact":{"CompanyContactID":1},"ClaimDate":"today-2","Recommended":true,"LinkID":"","Approved":false,"AmountPaid":0,"ClaimItems":[
                        {"CostDate":"today-2","Description":"Paper","Quantity":2,"CostIncTax":11,"TaxCode":"INPUT","AccountCode":"400","DocumentID":3,"Filename":"paper receipt.pdf"},
                        {"CostDate":"today-1","Description":"Milk","Quantity":1,"CostIncTax":4.5,"TaxCode":"INPUT","AccountCode":"400","DocumentID":0,"Filename":""},
                        {"CostDate":"today-1","Description":"Pens","Quantity":1,"CostIncTax":3,"TaxCode":"INPUT","AccountCode":"999","DocumentID":0,"Filename":""}]},
                    {{Claim(2, "ec000000-0000-4000-8000-000000000002")}},{{Claim(3, "ec000000-0000-4000-8000-000000000003")}},{{Claim(4, "ec000000-0000-4000-8000-000000000004")}}],
                 "document":[{"DocumentID":3,"Content":"JVBERi0xLjQ="}]}
                """,
                $$"""
                {"Users":[{"UserID":"{{User}}","FirstName":"Jo","LastName":"Smith"}],"Accounts":[{"Code":"400","Status":"ACTIVE"}],"TaxRates":[{"TaxType":"INPUT","Status":"ACTIVE"}],
                 "ExpenseClaims":[{{Expense("ec000000-0000-4000-8000-000000000002", "PAID", 30, -1)}},{{Expense("ec000000-0000-4000-8000-000000000003", "AUTHORISED", 0, -1)}},
                    {{Expense("ec000000-0000-4000-8000-000000000004", "PAID", 30, -200)}}]}
                """));

            standIn.Run("-pettycash");

            JObject state = standIn.State();
            JToken receipts = state["xero"]["Receipts"];
            // Each kept item becomes one receipt whose line has the item's quantity and its
            // CostIncTax as the unit amount, so Paper reads 2 x 11; the Pens item on account 999
            // sends nothing.
            Assert.Equal(new[] { "Paper 2 x 11", "Milk 1 x 4.5" }, receipts.Select(r => $"{r["LineItems"][0]["Description"]} {r["LineItems"][0]["Quantity"]} x {r["LineItems"][0]["UnitAmount"]}"));
            Assert.All(receipts, r => Assert.Equal(("Petty Cash", User, "Inclusive"), ((string)r["Contact"]["Name"], (string)r["User"]["UserID"], (string)r["LineAmountTypes"])));
            Assert.Equal("paper receipt.pdf", (string)receipts[0]["Attachments"].Single()["FileName"]);
            // Milk has DocumentID 0, so its receipt has no attachment.
            Assert.Null(receipts[1]["Attachments"]);

            JObject expenseClaim = (JObject)state["xero"]["ExpenseClaims"].Last;
            Assert.Equal(User, (string)expenseClaim["User"]["UserID"]);
            Assert.Equal(receipts.Select(r => (string)r["ReceiptID"]), expenseClaim["Receipts"].Select(r => (string)r["ReceiptID"]));
            JToken claims = state["caltano"]["pettycash"];
            // The new expense claim is appended last, and its ID becomes claim 1's LinkID.
            Assert.Equal((string)expenseClaim["ExpenseClaimID"], (string)claims[0]["LinkID"]);
            Assert.Empty(standIn.Get("caltano/pettycash/recommended"));
            // Claims 2 (PAID 30) and 3 (AUTHORISED) were updated a day ago, so both come back
            // approved with their amounts. Claim 4 is also PAID 30, but it was last updated 200
            // days ago, so it stays unapproved and unpaid, as does claim 1.
            Assert.Equal(new[] { "False 0", "True 30", "True 0", "False 0" }, claims.Select(c => $"{c["Approved"]} {c["AmountPaid"]}"));
        }

        [Fact]
        public void ReconcileRebuildsThePaidAmountOfEveryInvoiceOfAnyDateAndNothingElse()
        {
            // Every invoice is dated 400 days back; extra is placed after the empty Payments and
            // CreditNotes to add fields such as payments.
            string Invoice(string type, string number, string status, string extra = "") =>
                $$"""{"InvoiceID":"{{Guid.NewGuid()}}","Type":"{{type}}","InvoiceNumber":"{{number}}","Contact":{{S200}},"Date":"today-400","Status":"{{status}}","Payments":[],"CreditNotes":[]{{extra}}}""";
            standIn.Reset(StandIn.Data(
                """
                {"purchaseinvoice":[{"PurchaseInvoiceID":1,"InvoiceNo":"B-1","VendorID":"S200"},{"PurchaseInvoiceID":2,"InvoiceNo":"B-2","VendorID":"S200"}],
                 "saleinvoice":[{"SaleInvoiceID":1,"InvoiceNo":"INV-1"},{"SaleInvoiceID":2,"InvoiceNo":"INV-2"},{"SaleInvoiceID":3,"InvoiceNo":"INV-3"}],
                 "customer":[{"CompanyTenantID":1,"CompanyName":"Aroma","DebtorCode":"D100","RecordVersion":42}]}
                """,
                $$"""
                {"Contacts":[{{S200}}],"Invoices":[
                    {{Invoice("ACCPAY", "B-1", "AUTHORISED", ",\"AmountCredited\":10,\"Payments\":[{\"Amount\":20,\"Date\":\"today-300\"}]")}},
                    {{Invoice("ACCPAY", "B-2", "VOIDED", ",\"Payments\":[{\"Amount\":20,\"Date\":\"today-300\"}]")}},
                    {{Invoice("ACCREC", "INV-1", "PAID", ",\"Payments\":[{\"Amount\":55,\"Date\":\"today-350\"}],\"CreditNotes\":[{\"AppliedAmount\":5,\"Date\":\"today-340\"}]")}},
                    {{Invoice("ACCREC", "INV-2", "DELETED")}},
                    {{Invoice("ACCREC", "INV-3", "AUTHORISED")}}]}
                """));

            string output = standIn.Run("-reconcile");

            JObject state = standIn.State();
            // Gives "-" when no PaidAmount was written, else the amount and the day part of
            // PaidDate.
            string Paid(JToken invoice) => invoice["PaidAmount"] == null ? "-" : $"{(decimal)invoice["PaidAmount"]} {((string)invoice["PaidDate"]).Substring(0, 10)}";
            // B-1 sums its payment of 20 with AmountCredited 10 and takes the payment's day; the
            // VOIDED B-2 gets no PaidAmount.
            Assert.Equal(new[] { "30 " + StandIn.Day(-300), "-" }, state["caltano"]["purchaseinvoice"].Select(Paid));
            // INV-1 adds 55 paid and 5 credited for 60, dated by the later of the two, 340 days
            // back. The DELETED INV-2 is left alone. INV-3, with nothing paid, gets 0 on its own
            // invoice day, 400 days back.
            Assert.Equal(new[] { "60 " + StandIn.Day(-340), "-", "0 " + StandIn.Day(-400) }, state["caltano"]["saleinvoice"].Select(Paid));
            // The customer with RecordVersion 42 is not synced, and LastSyncVersion stays 5, so
            // -reconcile touches invoices only.
            Assert.DoesNotContain("Sync new customer", output);
            Assert.Equal(5, (int)state["melbenix"]["Clients"][0]["LastSyncVersion"]);
        }
    }
}
