/*
 * Moves sales invoices and credit notes in both directions between the Melbenix connection and the
 * Xero accounting API. On the push side, each listed sale invoice is matched to a Xero contact by
 * debtor ID and skipped if a document with the same number already exists; otherwise it is created
 * as an authorised document with one line per item, its attachments are uploaded, and success is
 * recorded with UpdateStatus. Deleted invoices are voided in Xero the same way. On the pull side,
 * Xero invoices, payments and credit notes are read, paid amounts and latest dates are totalled
 * per document number, and the results are written back with UpdatePayment, or as voided and
 * approved flags with Update. Every Xero call blocks with GetAwaiter().GetResult() and uses the
 * singleton connection's access token and tenant ID.
 */
using System;
using System.Collections.Generic;
using MelbenixConnector = XeroSync.caltaNo.MelbenixConnection;
using Xero.NetStandard.OAuth2.Model.Accounting;
using Xero.NetStandard.OAuth2.Client;
using System.Linq;
using System.Collections.Concurrent;
using XeroSync.Model;

namespace XeroSync.SyncTask
{
    /// <summary>
    /// Sync task for sales documents. Each public step can also be called on its own, and each step
    /// catches and logs its own exceptions.
    /// </summary>
    public class SyncSaleInvoice : Task
    {
        /// <summary>
        /// Form caption written into every IntegrationStatus record this class produces, for both
        /// invoices and credit notes.
        /// </summary>
        private const string SALEINVOICEFORM = "Sale Invoice Details";
        /// <summary>
        /// Action name used for both created and already-present invoices and credit notes, so the
        /// two outcomes look the same in the status record.
        /// </summary>
        private const string CREATESALEINVOICE = "Create Sales Invoice";
        /// <summary>
        /// Action name recorded when an invoice has been voided in Xero because it was deleted on
        /// the Melbenix side.
        /// </summary>
        private const string VOIDINVOICE = "Void Invoice";
        /// <summary>
        /// Runs the push steps before the pull steps, so documents created in this run can be
        /// picked up by the status and payment reads in the same run. The bool each step returns is
        /// ignored, and a failing step does not stop later ones, so the method returns true
        /// whenever it reaches the end.
        /// </summary>
        public override bool Execute()
        {
            SyncInvoiceToXero();
            SyncDeletedInvoiceToXero();
            SyncInvoicePaymentFromXero();
            SyncRecentInvoicePaymentFromXero();
            SyncInvoiceStatusFromXero();
            SyncCreditNoteAllocationFromXero();
            SyncCreditNoteStatusFromXero();
            return true;
        }

        /// <summary>
        /// Returns false only when listing the pending invoices throws. CreateSaleInvoice and
        /// CreateCreditNote catch their own errors, so one bad record is logged and the loop moves
        /// on to the next.
        /// </summary>
        public bool SyncInvoiceToXero()
        {
            bool result = true;
            Log.Instance.Write("Sync sales invoice started");
            // Indent and Outdent bracket the nested per-record log lines. Outdent sits after the
            // catch, so the indentation is restored even when the loop fails part way through.
            Log.Instance.Indent();
            try
            {
                foreach (SaleInvoice saleInvoice in MelbenixConnector.Instance.SaleInvoice.List())
                {
                    // Only the credit note type is sent as a credit note. Every other value,
                    // including unexpected ones, is sent as an invoice.
                    if (saleInvoice.SaleInvoiceType == SaleInvoice.INVOICETYPE_CREDITNOTE)
                        CreateCreditNote(saleInvoice);
                    else
                        CreateSaleInvoice(saleInvoice);
                }
            }
            catch (Exception ex)
            {
                // The exception ends the loop. Any records after the failing one wait for the next
                // run.
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync sales invoice ended");
            return result;
        }

        /// <summary>
        /// Pushes one sale invoice as an ACCREC invoice. The steps are: look up the contact, check
        /// for an existing invoice with the same number, create the invoice, record success, then
        /// upload documents. Every exception is caught and logged here, so the caller never sees a
        /// failure.
        /// </summary>
        public void CreateSaleInvoice(SaleInvoice invoice)
        {
            // Each item becomes a single line with quantity 1 and its whole ex-GST total as the
            // unit amount. For example, an item totalling 250.00 gives one line of 1 × 250.00, and
            // Xero then adds tax from the item's tax code.
            int quantity = 1;
            Log.Instance.Write($"Create Invoice {invoice.InvoiceNo} for debtor {invoice.DebtorID}");
            try
            {
                // Xero where-filter that matches the debtor ID against the contact number field.
                string opt = $"ContactNumber == \"{invoice.DebtorID}\"";
                Contacts contacts = XeroCustom.XeroConnection.Instance.API.GetContactsAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: opt).GetAwaiter().GetResult();
                // If no contact matches, nothing is created and no status is written. Control
                // falls to the log at the outer else.
                if (contacts != null && contacts._Contacts.Count > 0)
                {
                    // The duplicate check matches type, contact number and invoice number
                    // together. An invoice with the same number under a different contact is not
                    // treated as already imported.
                    opt = $"Type == \"ACCREC\" AND Contact.ContactNumber == \"{invoice.DebtorID}\" AND InvoiceNumber = \"{invoice.InvoiceNo}\"";
                    Invoices retrieveInvoices = XeroCustom.XeroConnection.Instance.API.GetInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: opt).GetAwaiter().GetResult();
                    if (retrieveInvoices != null && retrieveInvoices._Invoices.Count > 0)
                    { 
                        // When the invoice already exists in Xero, the record is simply marked
                        // successful. A rerun, for example after creation succeeded but the status
                        // write failed, therefore never posts a second copy.
                        caltaNo.MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus
                        {
                            FormCaption = SALEINVOICEFORM,
                            ActionName = CREATESALEINVOICE,
                            RecordID = invoice.SaleInvoiceID,
                            Result = (int)StatusResult.Success
                        });
                        Log.Instance.Write($"Sales Invoice {invoice.InvoiceNo} already imported for debtor {invoice.DebtorID}");
                    }
                    else
                    {
                        Invoice xInv = new Invoice();
                        xInv.Type = Invoice.TypeEnum.ACCREC;
                        // If several contacts share the contact number, the first one returned is
                        // used.
                        xInv.Contact = contacts._Contacts.First();
                        xInv.Date = invoice.InvoiceDate;
                        xInv.DueDate = invoice.DueDate;
                        xInv.InvoiceNumber = invoice.InvoiceNo;
                        // The invoice is created directly as AUTHORISED rather than as a draft.
                        xInv.Status = Invoice.StatusEnum.AUTHORISED;
                        // Exclusive means each UnitAmount is before tax, which matches the ex-GST
                        // totals placed on the lines below.
                        xInv.LineAmountTypes = Xero.NetStandard.OAuth2.Model.Accounting.LineAmountTypes.Exclusive;
                        xInv.LineItems = new List<LineItem>();

                        foreach (SaleInvoiceItem item in invoice.InvoiceItems)
                        {
                            LineItem li = new LineItem();
                            li.Description = item.Description;
                            li.Quantity = quantity;
                            // This is the item's total, not a per-unit price. It works only
                            // because Quantity is 1.
                            li.UnitAmount = item.TotalExcGST;
                            li.AccountCode = item.AccountCode;
                            li.TaxType = item.TaxCode;
                            xInv.LineItems.Add(li);
                        }

                        Invoices saveInvoices = new Invoices();
                        saveInvoices._Invoices = new List<Invoice>();
                        saveInvoices._Invoices.Add(xInv);
                        // With summarizeErrors false, validation problems come back on each
                        // invoice in the response instead of failing the whole request. That is
                        // why the response is checked through HasErrors.
                        Invoices response = XeroCustom.XeroConnection.Instance.API.CreateInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, saveInvoices, summarizeErrors: false).GetAwaiter().GetResult();
                        if (response != null && response._Invoices.Count > 0)
                        {
                            // HasErrors is nullable. Convert.ToBoolean turns a null into false, so
                            // a response without the flag counts as a success.
                            if (Convert.ToBoolean(response._Invoices.First().HasErrors))
                            {
                                // Validation errors are only logged. No failure status is written,
                                // so the record keeps whatever status it had before.
                                foreach (ValidationError error in response._Invoices.First().ValidationErrors)
                                {
                                    Log.Instance.Write($"Validation Error: {error.Message}");
                                }
                            }
                            else
                            {
                                Log.Instance.Write($"Sale Invoice {invoice.InvoiceNo} imported");
                                // Success is recorded before the documents are uploaded. A later
                                // upload exception is caught by the outer handler, which skips the
                                // remaining documents but leaves the success status in place.
                                caltaNo.MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus
                                {
                                    FormCaption = SALEINVOICEFORM,
                                    ActionName = CREATESALEINVOICE,
                                    RecordID = invoice.SaleInvoiceID,
                                    Result = (int)StatusResult.Success
                                });
                                foreach (Document doc in invoice.Documents)
                                {
                                    // Documents with a non-positive ID or an empty file name from
                                    // GetFilename are skipped without any log line.
                                    if (doc.DocumentID > 0 && doc.GetFilename() != "")
                                    {
                                        // The using declaration disposes the document stream when
                                        // this if block ends, so each document's stream is
                                        // released before the next one is fetched.
                                        using var stream = caltaNo.MelbenixConnection.Instance.GetDocument(doc.DocumentID);
                                        if (stream != null)
                                        {
                                            byte[] data;
                                            // The stream is buffered into a byte array because the
                                            // attachment call takes the file contents as bytes.
                                            using (var ms = new System.IO.MemoryStream())
                                            {
                                                stream.CopyTo(ms);
                                                data = ms.ToArray();
                                            }
                                            // Attaches the file to the invoice ID that Xero
                                            // returned in the create response. The local invoice
                                            // has no Xero ID of its own.
                                            Attachments attachments = XeroCustom.XeroConnection.Instance.API.CreateInvoiceAttachmentByFileNameAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, response._Invoices.First().InvoiceID.Value, doc.Filename, data).GetAwaiter().GetResult();
                                            // An empty or null attachment result is not logged and
                                            // is not treated as an error.
                                            if (attachments != null && attachments._Attachments.Count() > 0)
                                            {
                                                Log.Instance.Write($"Upload invoice document {doc.Filename} for invoice {invoice.InvoiceNo}");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Reached only when the contact lookup returned nothing.
                    Log.Instance.Write($"Can not locate contact with code {invoice.DebtorID}");
                }
            }
            catch (ApiException ex)
            {
                // API errors are logged separately from other exceptions. Both are swallowed, so
                // the loop in SyncInvoiceToXero carries on.
                Log.Instance.Write($"Xero API Error: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// Same flow as CreateSaleInvoice, but it creates an ACCRECCREDIT credit note, looks up
        /// duplicates by CreditNoteNumber, makes line amounts positive, and uses the credit-note
        /// attachment endpoint. Status is recorded under the same form caption and action name as
        /// invoices.
        /// </summary>
        public void CreateCreditNote(SaleInvoice invoice)
        {
            int quantity = 1;
            Log.Instance.Write($"Create Credit Note {invoice.InvoiceNo} for debtor {invoice.DebtorID}");
            try
            {
                string opt = $"ContactNumber == \"{invoice.DebtorID}\"";
                Contacts contacts = XeroCustom.XeroConnection.Instance.API.GetContactsAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: opt).GetAwaiter().GetResult();
                if (contacts != null && contacts._Contacts.Count > 0)
                {
                        // The duplicate check uses the invoice number as the credit note number,
                        // together with type and contact number.
                        opt = $"Type == \"ACCRECCREDIT\" AND Contact.ContactNumber == \"{invoice.DebtorID}\" AND CreditNoteNumber = \"{invoice.InvoiceNo}\"";
                        CreditNotes retrieveCreditNote = XeroCustom.XeroConnection.Instance.API.GetCreditNotesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: opt).GetAwaiter().GetResult();
                        if (retrieveCreditNote != null && retrieveCreditNote._CreditNotes.Count > 0)
                        {
                            // An existing credit note is marked successful without any change in
                            // Xero, the same as for an existing invoice.
                            caltaNo.MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus
                            {
                                FormCaption = SALEINVOICEFORM,
                                ActionName = CREATESALEINVOICE,
                                RecordID = invoice.SaleInvoiceID,
                                Result = (int)StatusResult.Success
                            });
                            Log.Instance.Write($"Credit Note {invoice.InvoiceNo} already imported for debtor {invoice.DebtorID}");
                        }
                        else
                        {
                            CreditNote xCreditNote = new CreditNote();
                            xCreditNote.Type = CreditNote.TypeEnum.ACCRECCREDIT;
                            xCreditNote.Contact = contacts._Contacts.First();
                            xCreditNote.Date = invoice.InvoiceDate;
                            xCreditNote.DueDate = invoice.DueDate;
                            xCreditNote.CreditNoteNumber = invoice.InvoiceNo;
                            // Created as AUTHORISED, like invoices. The credit note type already
                            // carries the direction of the amount.
                            xCreditNote.Status = CreditNote.StatusEnum.AUTHORISED;
                            xCreditNote.LineAmountTypes = Xero.NetStandard.OAuth2.Model.Accounting.LineAmountTypes.Exclusive;
                            xCreditNote.LineItems = new List<LineItem>();

                            foreach (SaleInvoiceItem item in invoice.InvoiceItems)
                            {
                                LineItem li = new LineItem();
                                li.Description = item.Description;
                                li.Quantity = quantity;
                                // Line amounts are made positive because the credit note type
                                // supplies the sign. For example, an item total of -80.00 becomes
                                // a line of 1 × 80.00, and a positive 80.00 gives the same line.
                                li.UnitAmount = Math.Abs(item.TotalExcGST);
                                li.AccountCode = item.AccountCode;
                                li.TaxType = item.TaxCode;
                                xCreditNote.LineItems.Add(li);
                            }

                            CreditNotes saveCreditNotes = new CreditNotes();
                            saveCreditNotes._CreditNotes = new List<CreditNote>();
                            saveCreditNotes._CreditNotes.Add(xCreditNote);
                            // As with invoices, summarizeErrors false puts validation errors on
                            // the returned credit note instead of failing the request.
                            CreditNotes response = XeroCustom.XeroConnection.Instance.API.CreateCreditNotesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, saveCreditNotes, summarizeErrors: false).GetAwaiter().GetResult();
                            if (response != null && response._CreditNotes.Count > 0)
                            {
                                // A null HasErrors converts to false and counts as success.
                                if (Convert.ToBoolean(response._CreditNotes.First().HasErrors))
                                {
                                    foreach (ValidationError error in response._CreditNotes.First().ValidationErrors)
                                    {
                                        Log.Instance.Write($"Validation Error: {error.Message}");
                                    }
                                }
                                else
                                {
                                    Log.Instance.Write($"Credit Note {invoice.InvoiceNo} imported");
                                    // Success is written before the attachments, so a failed
                                    // upload does not undo it.
                                    caltaNo.MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus
                                    {
                                        FormCaption = SALEINVOICEFORM,
                                        ActionName = CREATESALEINVOICE,
                                        RecordID = invoice.SaleInvoiceID,
                                        Result = (int)StatusResult.Success
                                    });
                                    foreach (Document doc in invoice.Documents)
                                    {
                                        // Same skip rule as for invoices: the document needs a
                                        // positive ID and a non-empty file name.
                                        if (doc.DocumentID > 0 && doc.GetFilename() != "")
                                        {
                                            using var stream = caltaNo.MelbenixConnection.Instance.GetDocument(doc.DocumentID);
                                            if (stream != null)
                                            {
                                                byte[] data;
                                                using (var ms = new System.IO.MemoryStream())
                                                {
                                                    stream.CopyTo(ms);
                                                    data = ms.ToArray();
                                                }
                                                // Uses the CreditNoteID from the create response as
                                                // the attachment target.
                                                Attachments attachments = XeroCustom.XeroConnection.Instance.API.CreateCreditNoteAttachmentByFileNameAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, response._CreditNotes.First().CreditNoteID.Value, doc.Filename, data).GetAwaiter().GetResult();
                                                if (attachments != null && attachments._Attachments.Count() > 0)
                                                {
                                                    Log.Instance.Write($"Upload credit note document {doc.Filename} for credit note {invoice.InvoiceNo}");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                else
                {
                    // Reached only when no Xero contact matches the debtor ID.
                    Log.Instance.Write($"Can not locate contact with code {invoice.DebtorID}");
                }
            }
            catch (ApiException ex)
            {
                // Errors are logged and swallowed so the caller's loop continues.
                Log.Instance.Write($"Xero API Error: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// Voids in Xero every invoice the Melbenix side lists as deleted. Like the create step, it
        /// returns false only when the listing itself throws.
        /// </summary>
        public bool SyncDeletedInvoiceToXero()
        {
            bool result = true;
            Log.Instance.Write("Sync deleted sales invoice started");
            Log.Instance.Indent();
            try
            {
                // Each record is handled by DeletedInvoice, which catches its own errors, so one
                // failure does not stop the rest.
                foreach (SaleInvoice invoice in MelbenixConnector.Instance.SaleInvoice.ListDeleted())
                {
                    DeletedInvoice(invoice);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync deleted sales invoice ended");
            return result;
        }

        /// <summary>
        /// Finds the matching ACCREC invoice by contact number and invoice number, with no separate
        /// contact lookup. It sets that invoice's status to VOIDED and sends the change back to
        /// Xero, recording success only when Xero returns no validation errors.
        /// </summary>
        public void DeletedInvoice(SaleInvoice invoice)
        {
            Log.Instance.Write($"Delete Sale Invoice {invoice.InvoiceNo} for debtor {invoice.DebtorID}");
            try
            {
                // Uses the same three-part match as the duplicate check in CreateSaleInvoice, so
                // only an invoice that check would find can be voided.
                string opt = $"Type == \"ACCREC\" AND Contact.ContactNumber == \"{invoice.DebtorID}\" AND InvoiceNumber = \"{invoice.InvoiceNo}\"";
                Invoices retrieveInvoices = XeroCustom.XeroConnection.Instance.API.GetInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: opt).GetAwaiter().GetResult();
                if (retrieveInvoices != null && retrieveInvoices._Invoices.Count > 0)
                {
                    // The status is changed on the retrieved object, and that same collection is
                    // sent back as the update body. No new invoice object is built.
                    retrieveInvoices._Invoices.First().Status = Invoice.StatusEnum.VOIDED;
                    // The update is addressed by the first invoice's Xero ID, taken from the
                    // lookup result.
                    Invoices response = XeroCustom.XeroConnection.Instance.API.UpdateInvoiceAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, retrieveInvoices._Invoices.First().InvoiceID.Value, retrieveInvoices).GetAwaiter().GetResult();
                    if (response != null && response._Invoices.Count > 0)
                    {
                        // A null HasErrors counts as success. Validation errors are only logged,
                        // and no status is written for them.
                        if (Convert.ToBoolean(response._Invoices.First().HasErrors))
                        {
                            foreach (ValidationError error in response._Invoices.First().ValidationErrors)
                            {
                                Log.Instance.Write($"Validation Error: {error.Message}");
                            }
                        }
                        else
                        {
                            Log.Instance.Write($"Sales Invoice {invoice.InvoiceNo} deleted");
                            // Success is recorded under the void action name, which keeps it apart
                            // from the create status.
                            caltaNo.MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus
                            {
                                FormCaption = SALEINVOICEFORM,
                                ActionName = VOIDINVOICE,
                                RecordID = invoice.SaleInvoiceID,
                                Result = (int)StatusResult.Success
                            });
                        }
                    }
                }
                else
                {
                    // This branch runs when no matching invoice is found in Xero. No status is
                    // written.
                    Log.Instance.Write($"Can not locate contact with code {invoice.DebtorID}");
                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write($"Xero API Error: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// Pages through every receivable invoice dated on or after the configured start date that
        /// has any amount paid or credited. For each one it writes the total paid and the latest
        /// payment date back through UpdatePayment.
        /// </summary>
        public bool SyncInvoicePaymentFromXero()
        {
            bool result = true;
            Log.Instance.Write("Sync sales invoice payment started");
            Log.Instance.Indent();
            try
            {
                DateTime dateFrom = Settings.InvoiceStartDate();
                int page = 1;
                // The date is given as separate year, month and day parts in the DateTime(...)
                // form that the Xero where-filter accepts.
                string opt = $"TYPE == \"ACCREC\" AND (AMOUNTPAID > 0 OR AMOUNTCREDITED > 0) AND DATE >= DateTime({dateFrom.Year}, {dateFrom.Month}, {dateFrom.Day})";
                Invoices invoices = XeroCustom.XeroConnection.Instance.API.GetInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, page: page, where: opt).GetAwaiter().GetResult();
                // Pages are requested until Xero returns an empty page or null. The first request
                // sits outside the loop, and each later page is fetched at the bottom.
                while (invoices != null && invoices._Invoices.Count > 0)
                {
                    foreach (Invoice invoice in invoices._Invoices)
                    {
                        // The total is rebuilt from scratch on every run from all the invoice's
                        // payments and applied credits, so the amount passed on is the full total
                        // and not a change since the last run.
                        decimal paid = 0;
                        // The last paid date starts at the invoice date and only moves later. An
                        // invoice with no dated payments reports its own date. A null invoice date
                        // makes this cast throw, which ends the whole run through the catch.
                        DateTime lastPaidDate = (DateTime)invoice.Date;
                        foreach (Payment payment in invoice.Payments)
                        {
                            paid += Convert.ToDecimal(payment.Amount);
                            // Comparing against a null payment date is false, so undated payments
                            // add to the total but never move the date.
                            if (payment.Date > lastPaidDate)
                            {
                                lastPaidDate = Convert.ToDateTime(payment.Date);
                            }
                        }
                        // Applied credit notes count as payment. For example, payments of 100 and
                        // 50 made 5 and 20 days after the invoice date, plus 30 applied from a
                        // credit note dated 10 days after, give paid 180, dated at the 20-day
                        // payment.
                        if (invoice.CreditNotes != null)
                        {
                            foreach (CreditNote creditNote in invoice.CreditNotes)
                            {
                                // A null AppliedAmount converts to 0 and adds nothing.
                                paid += Convert.ToDecimal(creditNote.AppliedAmount);
                                if (creditNote.Date > lastPaidDate)
                                {
                                    lastPaidDate = Convert.ToDateTime(creditNote.Date);
                                }
                            }
                        }
                        Log.Instance.Write($"Payment {invoice.InvoiceNumber} - {lastPaidDate} {paid}");
                        SaleInvoicePayment payform = new SaleInvoicePayment();
                        payform.InvoiceNo = invoice.InvoiceNumber;
                        payform.PaidAmount = paid;
                        payform.PaidDate = lastPaidDate;
                        // One UpdatePayment call is made per invoice, keyed by the Xero invoice
                        // number.
                        MelbenixConnector.Instance.SaleInvoice.UpdatePayment(payform);
                    }
                    // The page number goes up before it is logged, so the log line names the page
                    // about to be fetched.
                    page++;
                    Log.Instance.Write($"Retrieve Payment Page {page}");
                    invoices = XeroCustom.XeroConnection.Instance.API.GetInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, page: page, where: opt).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync sales invoice payment ended");
            return result;
        }

        /// <summary>
        /// Reads receivable payments dated on or after LastMonthDate, skipping deleted and voided
        /// ones. For each payment it fetches the invoice and sends that invoice's full paid total
        /// and latest date, so invoices paid recently are refreshed without walking every page of
        /// invoices.
        /// </summary>
        public bool SyncRecentInvoicePaymentFromXero()
        {
            bool result = true;
            Log.Instance.Write("Sync sales invoice payment started");
            Log.Instance.Indent();
            try
            {
                DateTime dateFrom = Settings.LastMonthDate();
                string opt = $"PaymentType == \"ACCRECPAYMENT\" AND DATE >= DateTime({dateFrom.Year}, {dateFrom.Month}, {dateFrom.Day}) AND STATUS != \"DELETED\" AND STATUS != \"VOIDED\"";
                // One request is made with no page argument, so only what that single response
                // returns is processed.
                Payments payments = XeroCustom.XeroConnection.Instance.API.GetPaymentsAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: opt).GetAwaiter().GetResult();
                if (payments != null && payments._Payments.Count > 0)
                {
                    foreach (Payment acPayment in payments._Payments)
                    {
                        // Re-reads the invoice by the ID on the payment, because its full payment
                        // and credit-note lists are needed to rebuild the total. An invoice with
                        // several recent payments is re-read and updated once for each of them,
                        // with the same result each time.
                        Invoices invoices = XeroCustom.XeroConnection.Instance.API.GetInvoiceAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, acPayment.Invoice.InvoiceID.Value).GetAwaiter().GetResult();
                        // Only null is checked. An empty collection makes First throw, which ends
                        // the remaining payments through the catch.
                        if (invoices != null)
                        {
                            decimal paid = 0;
                            // Convert.ToDateTime gives DateTime.MinValue for a null date instead
                            // of throwing, so any dated payment then becomes the last paid date.
                            DateTime lastPaidDate = Convert.ToDateTime(invoices._Invoices.First().Date);
                            foreach (Payment payment in invoices._Invoices.First().Payments)
                            {
                                paid += Convert.ToDecimal(payment.Amount);
                                if (payment.Date > lastPaidDate)
                                {
                                    lastPaidDate = Convert.ToDateTime(payment.Date);
                                }
                            }
                            if (invoices._Invoices.First().CreditNotes != null)
                            {
                                foreach (CreditNote creditNote in invoices._Invoices.First().CreditNotes)
                                {
                                    // Applied credits add to the total the same way as in the full
                                    // sync. A null amount converts to 0.
                                    paid += Convert.ToDecimal(creditNote.AppliedAmount);
                                    if (creditNote.Date > lastPaidDate)
                                    {
                                        lastPaidDate = Convert.ToDateTime(creditNote.Date);
                                    }
                                }
                            }
                            Log.Instance.Write($"Payment {invoices._Invoices[0].InvoiceNumber} - {lastPaidDate} {paid}");
                            SaleInvoicePayment payform = new SaleInvoicePayment();
                            payform.InvoiceNo = invoices._Invoices[0].InvoiceNumber;
                            payform.PaidAmount = paid;
                            payform.PaidDate = lastPaidDate;
                            // UpdatePayment is keyed by invoice number here as well, so it
                            // receives the same kind of value as the full payment sync.
                            MelbenixConnector.Instance.SaleInvoice.UpdatePayment(payform);
                        }
                    }
                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write($"Xero API Error: {ex.Message}");
                result = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync sales invoice payment ended");
            return result;
        }

        /// <summary>
        /// Pages through receivable invoices since the start date that are voided, deleted or
        /// authorised, and mirrors those states back as the Voided or Approved flag.
        /// </summary>
        public bool SyncInvoiceStatusFromXero()
        {
            bool result = true;
            Log.Instance.Write("Sync sales invoice status started");
            Log.Instance.Indent();
            try
            {
                DateTime dateFrom = Settings.InvoiceStartDate();
                int page = 1;
                // Deleted invoices are included here even though the payment filters leave them
                // out, so that deletions made in Xero reach the Melbenix side.
                string opt = $"TYPE == \"ACCREC\" AND DATE >= DateTime({dateFrom.Year}, {dateFrom.Month}, {dateFrom.Day}) AND (STATUS == \"VOIDED\" OR STATUS == \"DELETED\" OR STATUS = \"AUTHORISED\")";
                Invoices invoices = XeroCustom.XeroConnection.Instance.API.GetInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, page: page, where: opt).GetAwaiter().GetResult();
                while (invoices != null && invoices._Invoices.Count > 0)
                {
                    foreach (Invoice invoice in invoices._Invoices)
                    {
                        // Invoices with an empty number are skipped because the update is keyed by
                        // number alone. A null number is not equal to "" and still passes.
                        if (invoice.InvoiceNumber != "")
                        {
                            // Deleted and voided are both reported as Voided, because the Melbenix
                            // record has only that one flag.
                            if (invoice.Status == Invoice.StatusEnum.VOIDED || invoice.Status == Invoice.StatusEnum.DELETED)
                            {
                                Log.Instance.Write($"Voided Invoice {invoice.InvoiceNumber} {invoice.Contact.ContactNumber}");
                                // The record sent to Update carries only the invoice number and
                                // the one flag; every other field is left at its default.
                                SaleInvoice iform = new SaleInvoice();
                                iform.InvoiceNo = invoice.InvoiceNumber;
                                iform.Voided = true;
                                MelbenixConnector.Instance.SaleInvoice.Update(iform);
                            }
                            // Written as a separate if, but the states are exclusive, so at most
                            // one update is sent per invoice.
                            if (invoice.Status == Invoice.StatusEnum.AUTHORISED)
                            {
                                Log.Instance.Write($"Invoice {invoice.InvoiceNumber} {invoice.Contact.ContactNumber} approved");
                                SaleInvoice iform = new SaleInvoice();
                                iform.InvoiceNo = invoice.InvoiceNumber;
                                iform.Approved = true;
                                MelbenixConnector.Instance.SaleInvoice.Update(iform);
                            }
                        }
                    }
                    page++;
                    // The page number has already been increased, so this logs the page about to
                    // be requested.
                    Log.Instance.Write($"Retrieve Payment Page {page}");
                    invoices = XeroCustom.XeroConnection.Instance.API.GetInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, page: page, where: opt).GetAwaiter().GetResult();
                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write($"Xero API Error: {ex.Message}");
                result = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write($"Sync sales invoice status ended");
            return result;
        }

        /// <summary>
        /// Collects refund payments and credit note allocations since the start date into one list
        /// keyed by credit note number. Only after both sources are merged is each entry written
        /// once with UpdatePayment.
        /// </summary>
        public bool SyncCreditNoteAllocationFromXero()
        {
            bool result = true;
            Log.Instance.Write("Sync credit note refund and allocation started");
            Log.Instance.Indent();
            try
            {
                DateTime dateFrom = Settings.InvoiceStartDate();
                // Entries are matched with List.Find on the number, which is a linear search
                // through the list for each lookup.
                List<SaleInvoicePayment> payments = new List<SaleInvoicePayment>();               
                // ARCREDITPAYMENT selects refunds paid out against receivable credit notes,
                // excluding deleted and voided ones.
                string payOpt = $"PaymentType == \"ARCREDITPAYMENT\" AND DATE >= DateTime({dateFrom.Year}, {dateFrom.Month}, {dateFrom.Day}) AND STATUS != \"DELETED\" AND STATUS != \"VOIDED\"";
                Payments refunds = XeroCustom.XeroConnection.Instance.API.GetPaymentsAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: payOpt).GetAwaiter().GetResult();
                if (refunds != null && refunds._Payments.Count > 0)
                {
                    foreach (Payment payment in refunds._Payments)
                    {
                        // Refund payments are merged into the entry with this refund's credit note
                        // number. Repeated refunds on the same credit note add up here, and the
                        // row keeps the latest payment date.
                        SaleInvoicePayment paymentItem = payments.Find(x => x.InvoiceNo == payment.Invoice.InvoiceNumber);
                        if (paymentItem != null)
                        {
                            // Refunds on the same credit note add up. For example, refunds of 40
                            // and 60 produce one row of 100.
                            paymentItem.PaidAmount += Convert.ToDecimal(payment.Amount);
                            var lastPaidDate = paymentItem.PaidDate;
                            if (payment.Date > lastPaidDate)
                            {
                                // The date only moves forward, so the row keeps the most recent
                                // refund date.
                                paymentItem.PaidDate = Convert.ToDateTime(payment.Date);
                            }
                        }
                        else
                        {
                            SaleInvoicePayment payform = new SaleInvoicePayment();
                            payform.InvoiceNo = payment.Invoice.InvoiceNumber;
                            payform.PaidDate = Convert.ToDateTime(payment.Date);
                            payform.PaidAmount = Convert.ToDecimal(payment.Amount);
                            payments.Add(payform);
                        }
                    }
                }

                // Reads every non-deleted, non-voided receivable credit note since the start date
                // in a single request.
                string opt = $"Type == \"ACCRECCREDIT\" AND DATE >= DateTime({dateFrom.Year}, {dateFrom.Month}, {dateFrom.Day}) AND STATUS != \"DELETED\" AND STATUS != \"VOIDED\"";
                CreditNotes creditNotes = XeroCustom.XeroConnection.Instance.API.GetCreditNotesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: opt).GetAwaiter().GetResult();
                if (creditNotes != null && creditNotes._CreditNotes.Count > 0)
                {
                    foreach (CreditNote creditNote in creditNotes._CreditNotes)
                    {
                        // Credit notes with no allocations add nothing, so a credit note that only
                        // had refunds keeps just its refund row.
                        if (creditNote.Allocations.Count() > 0)
                        {
                            decimal paid = 0;
                            // The last allocation date starts at the credit note's own date and
                            // only moves later.
                            var lastPaidDate = Convert.ToDateTime(creditNote.Date);
                            foreach (Allocation alloc in creditNote.Allocations)
                            {
                                // Allocations are summed before merging. For example, allocations
                                // of 25 and 15 give 40, and merged with the 100 refund row above
                                // they give 140.
                                paid += Convert.ToDecimal(alloc.Amount);
                                if (alloc.Date > lastPaidDate)
                                {
                                    lastPaidDate = Convert.ToDateTime(alloc.Date);
                                }
                            }

                            // Credit note allocations are merged into the same list as the refunds
                            // by the same number. One credit note with both a refund and
                            // allocations therefore produces a single row holding the sum, dated
                            // by the later of the two.
                            SaleInvoicePayment paymentItem = payments.Find(x => x.InvoiceNo == creditNote.CreditNoteNumber);
                            if (paymentItem != null)
                            {
                                paymentItem.PaidAmount += paid;
                                if (lastPaidDate > paymentItem.PaidDate)
                                    paymentItem.PaidDate = lastPaidDate;
                            }
                            else
                            {
                                SaleInvoicePayment payform = new SaleInvoicePayment();
                                payform.InvoiceNo = creditNote.CreditNoteNumber;
                                payform.PaidDate = lastPaidDate;
                                payform.PaidAmount = paid;
                                payments.Add(payform);
                            }
                        }
                    }
                }

                // Writes happen only after both sources are merged, so each credit note number
                // gets exactly one UpdatePayment call per run.
                foreach (SaleInvoicePayment payment in payments)
                {
                    Log.Instance.Write($"Update credit note payment {payment.InvoiceNo}");
                    MelbenixConnector.Instance.SaleInvoice.UpdatePayment(payment);
                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write($"Xero API Error: {ex.Message}");
                result = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync credit note refund and allocation ended");
            return result;
        }

        /// <summary>
        /// Mirrors voided and authorised receivable credit notes since the start date back as
        /// Voided or Approved flags. It uses the same SaleInvoice update as invoices, keyed by
        /// credit note number.
        /// </summary>
        public bool SyncCreditNoteStatusFromXero()
        {
            bool result = true;
            Log.Instance.Write("Sync credit note status started");
            Log.Instance.Indent();
            try
            {
                DateTime dateFrom = Settings.InvoiceStartDate();
                // Deleted credit notes are not selected here, unlike the invoice status filter, so
                // only voiding is reported for credit notes.
                string opt = $"TYPE == \"ACCRECCREDIT\" AND DATE >= DateTime({dateFrom.Year}, {dateFrom.Month}, {dateFrom.Day}) AND (STATUS == \"VOIDED\" OR STATUS == \"AUTHORISED\")";
                // One request is made with no page argument, so only the credit notes in that
                // single response are processed.
                CreditNotes creditNotes = XeroCustom.XeroConnection.Instance.API.GetCreditNotesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, where: opt).GetAwaiter().GetResult();
                if (creditNotes != null && creditNotes._CreditNotes.Count > 0)
                {
                    foreach (CreditNote creditNote in creditNotes._CreditNotes)
                    {
                        // An empty number is skipped, since the update would have no record to
                        // match.
                        if (creditNote.CreditNoteNumber != "")
                        {
                            if (creditNote.Status == CreditNote.StatusEnum.VOIDED)
                            {
                                Log.Instance.Write($"Voided Credit Note {creditNote.CreditNoteNumber}");
                                // Credit notes are written through the sale invoice update, keyed
                                // by their number, because they were created from SaleInvoice
                                // records using InvoiceNo as the credit note number.
                                SaleInvoice iform = new SaleInvoice();
                                iform.InvoiceNo = creditNote.CreditNoteNumber;
                                iform.Voided = true;
                                MelbenixConnector.Instance.SaleInvoice.Update(iform);
                            }
                            if (creditNote.Status == CreditNote.StatusEnum.AUTHORISED)
                            {
                                Log.Instance.Write($"Credit Note {creditNote.CreditNoteNumber} approved");
                                SaleInvoice iform = new SaleInvoice();
                                iform.InvoiceNo = creditNote.CreditNoteNumber;
                                iform.Approved = true;
                                MelbenixConnector.Instance.SaleInvoice.Update(iform);
                            }
                        }
                    }
                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write($"Xero API Error: {ex.Message}");
                result = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write($"Sync credit invoice status ended");
            return result;
        }


        /// <summary>
        /// Static and not called by Execute. It pages through every non-deleted, non-voided
        /// receivable invoice with no date or amount filter and writes each one's paid total and
        /// latest date.
        /// </summary>
        public static bool SyncAllInvoicePaymentFromXero()
        {
            bool result = true;
            Log.Instance.Write("Sync all sales invoice payment started");
            Log.Instance.Indent();
            try
            {
                Settings.InvoiceStartDate();
                int page = 1;
                // Without the amount filter, unpaid invoices are included too, and each of them is
                // written with paid 0 and its own invoice date.
                string opt = $"TYPE == \"ACCREC\" AND STATUS != \"DELETED\" AND STATUS != \"VOIDED\"";
                Invoices invoices = XeroCustom.XeroConnection.Instance.API.GetInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, page: page, where: opt).GetAwaiter().GetResult();
                while (invoices != null && invoices._Invoices.Count > 0)
                {
                    foreach (Invoice invoice in invoices._Invoices)
                    {
                        decimal paid = 0;
                        // .Value throws for an invoice with no date. The catch below ends the
                        // whole run when that happens.
                        DateTime lastPaidDate = invoice.Date.Value;
                        foreach (Payment payment in invoice.Payments)
                        {
                            paid += Convert.ToDecimal(payment.Amount);
                            if (payment.Date > lastPaidDate)
                            {
                                lastPaidDate = Convert.ToDateTime(payment.Date);
                            }
                        }
                        if (invoice.CreditNotes != null)
                        {
                            foreach (CreditNote creditNote in invoice.CreditNotes)
                            {
                                // Applied credit note amounts count as payment, the same as in the
                                // dated sync. Null amounts convert to 0.
                                paid += Convert.ToDecimal(creditNote.AppliedAmount);
                                if (creditNote.Date > lastPaidDate)
                                {
                                    lastPaidDate = Convert.ToDateTime(creditNote.Date);
                                }
                            }
                        }
                        Log.Instance.Write($"Payment {invoice.InvoiceNumber} - {lastPaidDate} {paid}");
                        SaleInvoicePayment payform = new SaleInvoicePayment();
                        payform.InvoiceNo = invoice.InvoiceNumber;
                        payform.PaidAmount = paid;
                        payform.PaidDate = lastPaidDate;
                        // Every invoice on every page is written, so a full run touches each
                        // matching invoice once.
                        MelbenixConnector.Instance.SaleInvoice.UpdatePayment(payform);
                    }
                    // The page number goes up before the next request. The loop stops on the first
                    // empty or null page.
                    page++;
                    Log.Instance.Write($"Retrieve Payment Page {page}");
                    invoices = XeroCustom.XeroConnection.Instance.API.GetInvoicesAsync(XeroCustom.XeroConnection.Instance.Client.AccessToken, XeroCustom.XeroConnection.Instance.Client.TenantID, page: page, where: opt).GetAwaiter().GetResult();
                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write($"Xero API Error: {ex.Message}");
                result = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                result = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync all sales invoice payment ended");
            return result;
        }
    }
}
