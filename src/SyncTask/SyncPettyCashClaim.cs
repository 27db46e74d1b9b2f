/*
 * Pushes recommended petty cash claims from Melbenix into Xero as expense claims, then pulls back
 * the status of paid or authorised claims. For each claim, CreateExpenseClaim calls CreateReceipt
 * once per item. CreateReceipt creates a Xero receipt and uploads the item's document when there
 * is one. The claim then references every receipt ID that was created. On success the Melbenix
 * record gets a success integration status holding the Xero claim ID. The status pass asks Xero
 * for claims updated since the configured start date and writes approval and amount paid back,
 * keyed by that ID.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.Net.Http;
using System.Net.Http.Formatting;

using System.IO;

using Xero.NetStandard.OAuth2.Model;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using XeroSync.Model;
using XeroSync.XeroCustom;
using XeroSync.caltaNo;

using Xero.NetStandard.OAuth2.Model.Accounting;

namespace XeroSync.SyncTask
{
    class SyncPettyCashClaim : Task
    {
        /// <summary>
        /// Serves two roles: the form caption in the integration status, and the contact name on
        /// every Xero receipt.
        /// </summary>
        private const string PETTYCASHFORM = "Petty Cash";
        /// <summary>
        /// Action name recorded alongside the success status once a claim has been created in Xero.
        /// </summary>
        private const string CREATEPETTYCASH = "Recommended Petty Cash";       
        
        public override bool Execute()
        {
            // Because of the short-circuiting &&, a push that fails with an exception skips the
            // status pull entirely and Execute returns false.
            return SyncRecommendedPettyCashToXero() && SyncPettyCashStatusFromXero();
        }
        
        public bool SyncRecommendedPettyCashToXero()
        {
            bool Result = true;

            Log.Instance.Write("Sync recommended petty cash started");
            Log.Instance.Indent();
            
            try
            {

                // The try wraps the whole loop, so an exception on one claim stops every later
                // claim in this run.
                var list = MelbenixConnection.Instance.PettyCash.ListRecommended();
                
                foreach (var item in list)
                {
                    // Create expense claim for contact
                    CreateExpenseClaim(item);
                }
              
            }
            catch (Exception ex)
            {
                // The message is logged with the error flag and the pass reports false; the
                // exception is not rethrown.
                Log.Instance.Write(ex.Message, true);
                Result = false;

            }
            // Outdent runs on both the success and the failure path, keeping the log indentation
            // balanced with the Indent above.
            Log.Instance.Outdent();
            Log.Instance.Write("Sync recommended petty cash ended");
            return Result;
        }

        /// <summary>
        /// Create Expense Claim in Xero
        /// </summary>
        public void CreateExpenseClaim(PettyCashClaim claim)
        {
            Log.Instance.Write(string.Format("Create Claim for {0} {1}", claim.Contact.FirstName, claim.Contact.LastName));
            
            // Create expenseclaims in xero
            Xero.NetStandard.OAuth2.Model.Accounting.ExpenseClaim expenseclaim = new Xero.NetStandard.OAuth2.Model.Accounting.ExpenseClaim();
            // The Guid constructor parses Contact.LinkID, so a link that is not a GUID throws
            // here. That exception is caught by SyncRecommendedPettyCashToXero and ends the run.
            expenseclaim.User = new Xero.NetStandard.OAuth2.Model.Accounting.User()
            {
                UserID = new Guid(claim.Contact.LinkID),
                FirstName = claim.Contact.FirstName,
                LastName = claim.Contact.LastName
            };
                                    
            expenseclaim.Receipts = new List<Xero.NetStandard.OAuth2.Model.Accounting.Receipt>();
            
            // Create each petty cash item
            foreach (PettyCashItem item in claim.ClaimItems)
            {
                // Create Receipt
                Xero.NetStandard.OAuth2.Model.Accounting.Receipts receipts = CreateReceipt(item, claim.Contact);                
                // An item whose receipt failed comes back as null and is skipped. The claim is
                // still submitted, even if no receipts were created.
                if (receipts != null && receipts._Receipts.Count > 0)
                {
                    // Only the ReceiptID is copied, so the claim refers to a receipt that already
                    // exists in Xero.
                    expenseclaim.Receipts.Add(new Xero.NetStandard.OAuth2.Model.Accounting.Receipt {ReceiptID = receipts._Receipts.First().ReceiptID });
                }
            }

            Xero.NetStandard.OAuth2.Model.Accounting.ExpenseClaims claims = new Xero.NetStandard.OAuth2.Model.Accounting.ExpenseClaims();
            claims._ExpenseClaims = new List<Xero.NetStandard.OAuth2.Model.Accounting.ExpenseClaim>();
            claims._ExpenseClaims.Add(expenseclaim);

            // The claim is sent as a batch of one, and the call blocks until Xero answers.
            Xero.NetStandard.OAuth2.Model.Accounting.ExpenseClaims result = XeroConnection.Instance.API.CreateExpenseClaimsAsync( XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, claims).GetAwaiter().GetResult();
            // If successful, result contains the expense claim created by Xero. Output its results.
            if (result != null && result._ExpenseClaims.Count > 0)
            {
                // The integration status is written only on this path; on failure nothing is
                // recorded for the claim.
                Log.Instance.Write(string.Format("Petty Cash Claim for {0} {1} imported", claim.Contact.FirstName, claim.Contact.LastName));
                // update the status of this record                
                MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus()
                {
                    FormCaption = PETTYCASHFORM,
                    ActionName = CREATEPETTYCASH,
                    RecordID = claim.PettyCashClaimID,
                    Result = (int)StatusResult.Success,
                    LinkID = result._ExpenseClaims.First().ExpenseClaimID.ToString()
                });
            }
            else
            {
                Log.Instance.Write(string.Format("Error submitting expense claim for {0} {1}", claim.Contact.FirstName, claim.Contact.LastName));
            }
            
        }

        /// <summary>
        /// Create Receipt
        /// </summary>        
        public Xero.NetStandard.OAuth2.Model.Accounting.Receipts CreateReceipt(PettyCashItem item, CompanyContact user)
        {
            Log.Instance.Write(string.Format("Create Receipt {0}", item.Description));
            Xero.NetStandard.OAuth2.Model.Accounting.Receipt receipt = new Xero.NetStandard.OAuth2.Model.Accounting.Receipt();
            receipt.Date = item.CostDate;
            
            // The receipt contact is always the fixed name, while the claimant is identified
            // through User.
            receipt.Contact = new Xero.NetStandard.OAuth2.Model.Accounting.Contact()
            {
                Name = PETTYCASHFORM
            };

            receipt.User = new Xero.NetStandard.OAuth2.Model.Accounting.User()
            {
                UserID = new Guid(user.LinkID),
                FirstName = user.FirstName,
                LastName = user.LastName
            };
            
            // Inclusive means UnitAmount already contains tax, which matches CostIncTax. For
            // example, quantity 2 at 11.00 gives a line total of 22.00, with the tax taken out of
            // that figure.
            receipt.LineAmountTypes = LineAmountTypes.Inclusive;                
            receipt.LineItems = new List<LineItem>();

            Xero.NetStandard.OAuth2.Model.Accounting.LineItem lineitem = new Xero.NetStandard.OAuth2.Model.Accounting.LineItem();
            lineitem.Description = item.Description;
            lineitem.AccountCode = item.AccountCode;
            lineitem.TaxType = item.TaxCode;
            lineitem.Quantity = item.Quantity;
            lineitem.UnitAmount = item.CostIncTax;

            receipt.LineItems.Add(lineitem);

            
            Xero.NetStandard.OAuth2.Model.Accounting.Receipts receipts = new Xero.NetStandard.OAuth2.Model.Accounting.Receipts();
            receipts._Receipts = new List<Xero.NetStandard.OAuth2.Model.Accounting.Receipt>();
            receipts._Receipts.Add(receipt);
            
            Xero.NetStandard.OAuth2.Model.Accounting.Receipts result = XeroConnection.Instance.API.CreateReceiptAsync( XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, receipts, null).GetAwaiter().GetResult();
            // If successful, result contains the receipt created by Xero. Output its results.
            if (result != null && result._Receipts.Count > 0)
            {
                // A receipt returned with validation errors was not created, so null is returned
                // and CreateExpenseClaim leaves it out of the claim.
                if (result._Receipts.First().ValidationErrors != null && result._Receipts.First().ValidationErrors.Count > 0)
                {
                    foreach (var err in result._Receipts.First().ValidationErrors)
                    {
                        Log.Instance.Write(string.Format("Validation Error: {0}", err.Message));
                    }
                    result = null;
                }
                else
                {
                    Log.Instance.Write(string.Format("Receipt for {0} imported", item.Description));
                    
                    // Upload receipt to xero
                    // Get Receipt from MELBENIX
                    if (item.DocumentID > 0 && item.GetFilename() != String.Empty)
                    {
                        using Stream attachment = MelbenixConnection.Instance.GetDocument(item.DocumentID);
                        // With no stream the upload is skipped, but the created receipt is still
                        // returned and added to the claim.
                        if (attachment != null)
                        {
                            byte[] data = null;
                            
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // The document stream is buffered into memory because the
                                // attachment call takes a byte array.
                                attachment.CopyTo(ms);
                                data = ms.ToArray();
                            }

                            // The attachment goes onto the receipt Xero just created, identified
                            // by the ID taken from the response.
                            Xero.NetStandard.OAuth2.Model.Accounting.Attachments attachments = XeroConnection.Instance.API.CreateReceiptAttachmentByFileNameAsync( XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, result._Receipts.First().ReceiptID.Value, item.Filename, data).GetAwaiter().GetResult();
                            // If successful, result contains the attachment created by Xero. Output its results.
                            if (attachments != null && attachments._Attachments.Count > 0)
                            {
                                // A failed upload is not logged and does not affect the receipt,
                                // which has already been created.
                                Log.Instance.Write(string.Format("Upload receipt document {0}", item.Filename));        
                            }
                        }
                    }
                    
                }
                
            }

            return result;
        }
        #region Sync Expenses and Petty Cash Claim Status

        /// <summary>
        /// Get status of paid and authorised expenseclaims
        /// </summary>
        public bool SyncPettyCashStatusFromXero()
        {

            bool Result = true;
            Log.Instance.Write("Sync petty cash status started");
            Log.Instance.Indent();

            try
            {
                // The configured start date is the lower bound for the claims fetched on every
                // run.
                DateTime SyncDate = Settings.InvoiceStartDate();                

                // Only year, month and day go into the filter, so any time of day on the start
                // date is dropped and that whole day is included.
                String strWhere = string.Format("UpdatedDateUTC >= DateTime({0}, {1}, {2}) AND (STATUS == \"PAID\" OR STATUS == \"AUTHORISED\")", SyncDate.Year, SyncDate.Month, SyncDate.Day);
                var result = XeroConnection.Instance.API.GetExpenseClaimsAsync( XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, strWhere, null).GetAwaiter().GetResult();
                
                if (result != null && result._ExpenseClaims.Count > 0)
                {
                    // Each matching claim is sent to Melbenix on every run, including claims
                    // already updated by earlier runs.
                    foreach(var item in result._ExpenseClaims) {
                        Log.Instance.Write(String.Format("Petty Cash Claim Payment {0} - {1}", item.ExpenseClaimID.ToString(), item.AmountPaid));
                        XeroSync.Model.PettyCashClaim claim = new XeroSync.Model.PettyCashClaim();
                        claim.LinkID = item.ExpenseClaimID.ToString();
                        // Both PAID and AUTHORISED claims are marked approved; the two are told
                        // apart only by AmountPaid.
                        claim.Approved = true;                        
                        claim.AmountPaid = Convert.ToDecimal(item.AmountPaid);

                        // Only LinkID, Approved and AmountPaid are set on this object, and LinkID
                        // carries the Xero expense claim ID.
                        MelbenixConnection.Instance.PettyCash.Update(claim);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                Result = false;
            }

            Log.Instance.Outdent();
            Log.Instance.Write("Sync petty cash status ended");
            return Result;
        }

        #endregion

    }
}
