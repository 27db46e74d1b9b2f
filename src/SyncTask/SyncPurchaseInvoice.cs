/*
 * Moves supplier bills and credit notes between MelbenixConnection's purchase invoice store and
 * Xero, in both directions. Records the store lists as approved are pushed to Xero as authorised
 * ACCPAY invoices or ACCPAYCREDIT credit notes, and the record's stored documents are uploaded as
 * attachments. Records Xero already holds go to the approve methods instead, and each success is
 * written back through UpdateStatus. The pull methods read Xero invoices, payments and credit
 * notes dated from a configured start date. They write paid totals, latest paid dates and voided
 * or approved flags back through the store's Update and UpdatePayment. Every Xero call blocks on
 * the async API and uses the token and tenant of the shared XeroConnection singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XeroSync.Model;
using Xero.NetStandard.OAuth2.Client;
using Xero.NetStandard.OAuth2.Model.Accounting;
using XeroSync.XeroCustom;
using XeroSync.caltaNo;

namespace XeroSync.SyncTask
{
    /// <summary>
    /// The bool-returning sync methods return false only when an exception reaches their own outer
    /// catch. Failures inside the per-record create, approve and attach methods are logged and
    /// swallowed there, so they never change that result.
    /// </summary>
    public class SyncPurchaseInvoice : Task
    {
        /// <summary>
        /// Form caption carried by every status row this class writes, for bills and credit notes
        /// alike.
        /// </summary>
        private const string PURCHASEINVOICEFORM = "Purchase Invoice Details";
        /// <summary>
        /// Action name on the status row written after a new bill or credit note has been created
        /// in Xero.
        /// </summary>
        private const string CREATEPURCHASEINVOICE = "Approve Purchase Invoice";
        /// <summary>
        /// Action name on the status rows written by ApproveInvoice and ApproveCreditNote. This
        /// includes the case where the Xero record was found already authorised and no update was
        /// sent.
        /// </summary>
        private const string APPROVEPURCHASEINVOICE = "Approve Purchase Invoice";

        /// <summary>
        /// Pushes approved records first. It then pulls recent payments, invoice statuses, credit
        /// note allocations and credit note statuses, so a record created earlier in the same run
        /// can already match the later pulls when its date falls within their range.
        /// </summary>
        public override bool Execute()
        {
            SyncApprovedInvoiceToXero();
            SyncRecentInvoicePaymentFromXero();
            SyncInvoiceStatusFromXero();
            SyncCreditNoteAllocationFromXero();
            SyncCreditNoteStatusFromXero();
            // The results of the steps are discarded, so Execute reports true even when one or
            // more steps returned false.
            return true;
        }

        /// <summary>
        /// Sends records from ListRecommended through the same create-or-approve routing as
        /// SyncApprovedInvoiceToXero. Only an exception from the listing itself gives false. The
        /// create methods catch their own errors, so one bad record does not stop the loop.
        /// </summary>
        public bool SyncRecommendedInvoiceToXero()
        {
            bool success = true;

            Log.Instance.Write("Sync recommended purchase invoice started");
            Log.Instance.Indent();

            try
            {
                var invoices = MelbenixConnection.Instance.PurchaseInvoice.ListRecommended();

                foreach (var invoice in invoices)
                {
                    // Only the credit note type routes the record to credit note creation; every
                    // other value creates a bill.
                    if (invoice.PurchaseInvoiceType == XeroSync.Model.PurchaseInvoice.INVOICETYPE_CREDITNOTE)
                        CreateCreditNote(invoice);
                    else
                        CreatePurchaseInvoice(invoice);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                success = false;
            }

            // Outdent sits after the catch, so the log indentation is restored whether or not the
            // run failed.
            Log.Instance.Outdent();
            Log.Instance.Write("Sync recommended purchase invoice ended");

            return success;
        }

        /// <summary>
        /// The push step of Execute. Each approved record goes to CreateCreditNote or
        /// CreatePurchaseInvoice. Each of those decides for itself whether to create a new Xero
        /// record or approve the existing one. Only a failure in ListApproved makes this return
        /// false.
        /// </summary>
        public bool SyncApprovedInvoiceToXero()
        {
            bool success = true;

            Log.Instance.Write("Sync approved purchase invoice started");
            Log.Instance.Indent();

            try
            {
                var invoices =  MelbenixConnection.Instance.PurchaseInvoice.ListApproved();

                foreach (var invoice in invoices)
                {
                    // Only the credit note type routes the record to credit note creation; every
                    // other value creates a bill.
                    if (invoice.PurchaseInvoiceType == XeroSync.Model.PurchaseInvoice.INVOICETYPE_CREDITNOTE)
                        CreateCreditNote(invoice);
                    else
                        CreatePurchaseInvoice(invoice);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                success = false;
            }

            Log.Instance.Outdent();
            Log.Instance.Write("Sync approved purchase invoice ended");

            return success;
        }

        /// <summary>
        /// Creates an authorised ACCPAY bill for the record. If Xero already holds a bill with the
        /// same supplier contact number and invoice number, it hands the record to ApproveInvoice
        /// instead, so a rerun does not post the same bill twice. The supplier must exist in Xero
        /// as a contact whose ContactNumber equals VendorID; otherwise nothing is sent. All errors
        /// are logged and swallowed, so the caller's loop carries on.
        /// </summary>
        public void CreatePurchaseInvoice(XeroSync.Model.PurchaseInvoice invoice)
        {
            // Each line goes to Xero as one unit priced at the line total. A line totalling 250.00
            // ex GST therefore posts as 1 × 250.00, and the Xero line amount equals the source
            // total.
            int quantity = 1;

            Log.Instance.Write(string.Format("Create Purchase Invoice {0} for supplier {1}", invoice.InvoiceNo, invoice.VendorID));

            try
            {
                // The filter uses Xero's where syntax with VendorID placed between quotes as is. A
                // VendorID of V100 gives ContactNumber == "V100".
                string where = string.Format("ContactNumber == \"{0}\"", invoice.VendorID);
                var purchaseContact = XeroConnection.Instance.API.GetContactsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                // A null or empty contact result ends work on this record, with only the log line
                // in the else branch below.
                if (purchaseContact != null && purchaseContact._Contacts.Count > 0)
                {
                    where = string.Format("Type == \"ACCPAY\" AND Contact.ContactNumber == \"{0}\" AND InvoiceNumber = \"{1}\"", invoice.VendorID, invoice.InvoiceNo);
                    // Looks for an existing bill with the same supplier and number before building
                    // a new one. Any match is treated as already created, and only approval is
                    // attempted.
                    var purchaseInvoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                    if (purchaseInvoices != null && purchaseInvoices._Invoices.Count > 0)
                    {
                        // ApproveInvoice runs the same query again and writes the status row
                        // itself, so nothing more is needed here.
                        ApproveInvoice(invoice);
                    }
                    else
                    {
                        Invoice newInvoice = new Invoice();
                        newInvoice.Type = Invoice.TypeEnum.ACCPAY;
                        // If several contacts share the number, the first one returned is used.
                        newInvoice.Contact = purchaseContact._Contacts.First<Contact>();
                        newInvoice.Date = invoice.InvoiceDate;

                        // DueDate is set only when the source has a payment due date; otherwise it
                        // is left unset on the new invoice.
                        if (invoice.PaymentDueDate != null)
                            newInvoice.DueDate = invoice.PaymentDueDate;

                        newInvoice.InvoiceNumber = invoice.InvoiceNo;
                        // The bill is created directly as AUTHORISED, so it needs no separate
                        // approval call afterwards.
                        newInvoice.Status = Invoice.StatusEnum.AUTHORISED;
                        newInvoice.LineItems = new List<LineItem>();

                        foreach (PurchaseInvoiceItem item in invoice.InvoiceItems)
                        {
                            LineItem invoiceItem = new LineItem();
                            invoiceItem.Description = item.Description;
                            invoiceItem.Quantity = quantity;
                            invoiceItem.UnitAmount = item.TotalExcGST;
                            invoiceItem.AccountCode = item.AccountCode;
                            invoiceItem.TaxType = item.TaxCode;

                            newInvoice.LineItems.Add(invoiceItem);
                        }

                        // The create call takes a collection, so the single bill is wrapped in an
                        // Invoices list. The false argument turns off summarised errors, so
                        // validation problems come back on the returned invoice, where the
                        // HasErrors check below reads them.
                        Invoices invoices = new Invoices();
                        invoices._Invoices = new List<Invoice>();
                        invoices._Invoices.Add(newInvoice);

                        var importedInvoices = XeroConnection.Instance.API.CreateInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, invoices, false).GetAwaiter().GetResult();

                        // Only the first returned invoice is examined, matching the single invoice
                        // sent.
                        if (importedInvoices != null && importedInvoices._Invoices.Count > 0)
                        {
                            Log.Instance.Write(String.Format("Purchase Invoice import result returned for {0}", invoice.InvoiceNo));

                            // HasErrors is nullable. Convert.ToBoolean turns a boxed null into
                            // false, so a missing flag counts as success.
                            if (Convert.ToBoolean(importedInvoices._Invoices.First().HasErrors))
                            {
                                // When there are validation errors, each message is logged. No
                                // status row is written and no documents are uploaded.
                                foreach( ValidationError err in importedInvoices._Invoices.First().ValidationErrors)
                                {
                                    Log.Instance.Write(String.Format("Validation Error: {0}", err.Message ));
                                }
                            }
                            else
                            {
                                Log.Instance.Write(String.Format("Purchase Invoice {0} for supplier {1} imported", invoice.InvoiceNo, invoice.VendorID));
                                // The success row is written before the attachments are uploaded.
                                // A later upload failure is therefore only logged by the catch
                                // blocks and does not undo the recorded success.
                                MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus { FormCaption = PURCHASEINVOICEFORM, ActionName = CREATEPURCHASEINVOICE, RecordID = invoice.PurchaseInvoiceID, Result = (int)StatusResult.Success });

                                foreach (Document doc in invoice.Documents)
                                {
                                    // Documents are skipped if they have no positive ID or if
                                    // GetFilename returns an empty name.
                                    if (doc.DocumentID > 0 && doc.GetFilename() != "")
                                    {
                                        using Stream documentStream = MelbenixConnection.Instance.GetDocument(doc.DocumentID);

                                        // A null stream from GetDocument skips that document
                                        // without a log line.
                                        if (documentStream != null)
                                        {
                                            byte[] data;
                                            // The attachment call takes a byte array, so the whole
                                            // stream is copied into memory first. The using
                                            // declaration above closes the source stream when this
                                            // block ends.
                                            using (MemoryStream memoryStream = new MemoryStream())
                                            {
                                                documentStream.CopyTo(memoryStream);
                                                data = memoryStream.ToArray();
                                            }

                                            // The file is attached to the invoice ID returned by
                                            // the create call, under the document's Filename.
                                            var attachments = XeroConnection.Instance.API.CreateInvoiceAttachmentByFileNameAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, importedInvoices._Invoices.First().InvoiceID.Value, doc.Filename, data).GetAwaiter().GetResult();

                                            if (attachments != null && attachments._Attachments.Count() > 0)
                                                Log.Instance.Write(String.Format("Upload invoice document {0} for invoice {1} for supplier {2}", doc.Filename, invoice.InvoiceNo, invoice.VendorID));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A null or empty create result is logged as a failed import, and no
                            // status row is written.
                            Log.Instance.Write(String.Format("Purchase Invoice import failed for invoice {0} for supplier {1}", invoice.InvoiceNo, invoice.VendorID));
                        }
                    }
                }
                else
                    Log.Instance.Write(String.Format("Can not locate contact with code {0}", invoice.VendorID));
            }
            catch (ApiException ex)
            {
                // Xero API failures are logged with their message only. Any other exception goes
                // to the general catch below. Neither catch rethrows, so the caller goes on to the
                // next record.
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// Mirrors CreatePurchaseInvoice for supplier credits. It looks up the contact and checks
        /// for an ACCPAYCREDIT credit note with the same contact number and CreditNoteNumber. If
        /// one is found, it approves it through ApproveCreditNote. Otherwise it creates an
        /// authorised credit note and uploads the record's documents to it. Unlike the bill path,
        /// it uses the absolute value of each line amount and writes no log line when the create
        /// call returns nothing.
        /// </summary>
        public void CreateCreditNote(XeroSync.Model.PurchaseInvoice invoice)
        {
            int quantity = 1;

            Log.Instance.Write(String.Format("Create Credit Note {0} for supplier {1}", invoice.InvoiceNo, invoice.VendorID));

            try
            {
                string where = string.Format("ContactNumber == \"{0}\"", invoice.VendorID);
                var purchaseContact = XeroConnection.Instance.API.GetContactsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                if (purchaseContact != null && purchaseContact._Contacts.Count > 0)
                {
                    where = string.Format("Type == \"ACCPAYCREDIT\" AND Contact.ContactNumber == \"{0}\" AND CreditNoteNumber = \"{1}\"", invoice.VendorID, invoice.InvoiceNo);
                    // Same check for an existing record as the bill path, against credit notes
                    // instead of invoices.
                    var creditNotes = XeroConnection.Instance.API.GetCreditNotesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                    if (creditNotes != null && creditNotes._CreditNotes.Count > 0)
                    {
                        // ApproveCreditNote runs its own lookup and writes the status row.
                        ApproveCreditNote(invoice);
                    }
                    else
                    {
                        CreditNote newCreditNote = new CreditNote();
                        newCreditNote.Type = CreditNote.TypeEnum.ACCPAYCREDIT;
                        newCreditNote.Contact = purchaseContact._Contacts.First<Contact>();
                        newCreditNote.Date = invoice.InvoiceDate;

                        if (invoice.PaymentDueDate != null)
                            newCreditNote.DueDate = invoice.PaymentDueDate;

                        newCreditNote.CreditNoteNumber = invoice.InvoiceNo;
                        newCreditNote.Status = CreditNote.StatusEnum.AUTHORISED;
                        newCreditNote.LineItems = new List<LineItem>();

                        foreach (PurchaseInvoiceItem item in invoice.InvoiceItems)
                        {
                            LineItem creditNoteItem = new LineItem();
                            creditNoteItem.Description = item.Description;
                            creditNoteItem.Quantity = quantity;
                            // The absolute value is taken, so a source line of -120.50 posts as 1
                            // × 120.50 and a positive 80.00 stays 80.00. The ACCPAYCREDIT type
                            // carries the direction of the amount.
                            creditNoteItem.UnitAmount = Math.Abs(item.TotalExcGST);
                            creditNoteItem.AccountCode = item.AccountCode;
                            creditNoteItem.TaxType = item.TaxCode;

                            newCreditNote.LineItems.Add(creditNoteItem);
                        }

                        CreditNotes newCreditNotes = new CreditNotes();
                        newCreditNotes._CreditNotes = new List<CreditNote>();
                        newCreditNotes._CreditNotes.Add(newCreditNote);

                        // As for bills, the single credit note is wrapped in a collection, and
                        // summarised errors are turned off so that validation errors arrive per
                        // item.
                        var creditNotesPosted = XeroConnection.Instance.API.CreateCreditNotesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, newCreditNotes, false).GetAwaiter().GetResult();

                        if (creditNotesPosted != null && creditNotesPosted._CreditNotes.Count > 0)
                        {
                            // As for bills, a null HasErrors counts as no errors.
                            if (Convert.ToBoolean(creditNotesPosted._CreditNotes.First().HasErrors))
                            {
                                foreach (ValidationError err in creditNotesPosted._CreditNotes.First().ValidationErrors)
                                {
                                    Log.Instance.Write(String.Format("Validation Error: {0}", err.Message ));
                                }
                            }
                            else
                            {
                                Log.Instance.Write(String.Format("Credit Note {0} for supplier {1} imported", invoice.InvoiceNo, invoice.VendorID));
                                // The status row carries the same caption and action name as for a
                                // bill. Only RecordID tells which source record it belongs to.
                                MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus { FormCaption = PURCHASEINVOICEFORM, ActionName = CREATEPURCHASEINVOICE, RecordID = invoice.PurchaseInvoiceID, Result = (int)StatusResult.Success });

                                foreach (Document doc in invoice.Documents)
                                {
                                    if (doc.DocumentID > 0 && doc.GetFilename() != "")
                                    {
                                        using Stream documentStream = MelbenixConnection.Instance.GetDocument(doc.DocumentID);

                                        if (documentStream != null)
                                        {
                                            byte[] data;
                                            using (MemoryStream memoryStream = new MemoryStream())
                                            {
                                                documentStream.CopyTo(memoryStream);
                                                data = memoryStream.ToArray();
                                            }

                                            // The file is attached to the CreditNoteID returned by
                                            // the create call.
                                            var attachments = XeroConnection.Instance.API.CreateCreditNoteAttachmentByFileNameAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, creditNotesPosted._CreditNotes.First().CreditNoteID.Value, doc.Filename, data).GetAwaiter().GetResult();

                                            if (attachments != null && attachments._Attachments.Count > 0)
                                                Log.Instance.Write(String.Format("Upload credit note document {0} for credit note {1} for supplier {2}", doc.Filename, invoice.InvoiceNo, invoice.VendorID));
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                else
                    Log.Instance.Write(String.Format("Can not locate contact with code {0}", invoice.VendorID));
            }
            catch (ApiException ex)
            {
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// Finds the ACCPAY bill by supplier contact number and invoice number. It sets the bill to
        /// AUTHORISED unless the bill already is, or has money paid against it. A successful
        /// update, the already-authorised case and the paid case all write a success status row. A
        /// missing bill writes nothing beyond the opening log line.
        /// </summary>
        public void ApproveInvoice(XeroSync.Model.PurchaseInvoice invoice)
        {
            Log.Instance.Write(String.Format("Approve Purchase Invoice {0} for supplier {1}", invoice.InvoiceNo, invoice.VendorID));

            try
            {
                string where = string.Format("Type == \"ACCPAY\" AND Contact.ContactNumber == \"{0}\" AND InvoiceNumber = \"{1}\"", invoice.VendorID, invoice.InvoiceNo);
                var localInvoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                if (localInvoices != null && localInvoices._Invoices.Count > 0)
                {
                    // The update is skipped when the status is already AUTHORISED or when
                    // AmountPaid is above zero; a null AmountPaid counts as unpaid. For example,
                    // DRAFT with AmountPaid null is updated, while DRAFT with AmountPaid 25 falls
                    // to the else branch.
                    if (localInvoices._Invoices.First().Status != Invoice.StatusEnum.AUTHORISED && !(localInvoices._Invoices.First().AmountPaid != null && localInvoices._Invoices.First().AmountPaid > 0))
                    {
                        // Only the first match is changed, and the whole fetched collection is
                        // then sent back as the update body.
                        localInvoices._Invoices.First().Status = Invoice.StatusEnum.AUTHORISED;

                        // The ID in the call is that of the first match, the same invoice whose
                        // status was just changed.
                        var invoices = XeroConnection.Instance.API.UpdateInvoiceAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, localInvoices._Invoices.First().InvoiceID.Value, localInvoices).GetAwaiter().GetResult();

                        if (invoices != null && invoices._Invoices.Count > 0)
                        {
                            // A null HasErrors counts as success here too. When there are
                            // validation errors, no status row is written.
                            if (Convert.ToBoolean(invoices._Invoices.First().HasErrors))
                            {
                                foreach (ValidationError err in invoices._Invoices.First().ValidationErrors)
                                {
                                    Log.Instance.Write(String.Format("Validation Error: {0}", err.Message ));
                                }
                            }
                            else
                            {
                                Log.Instance.Write(String.Format("Purchase Invoice {0} for supplier {1} approved", invoice.InvoiceNo, invoice.VendorID));
                                MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus { FormCaption = PURCHASEINVOICEFORM, ActionName = APPROVEPURCHASEINVOICE, RecordID = invoice.PurchaseInvoiceID, Result = (int)StatusResult.Success });
                            }
                        }
                    }
                    else
                    {
                        // Reached both when Xero already shows AUTHORISED and when payments exist.
                        // The source record is marked done in either case, even though no update
                        // was sent.
                        MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus { FormCaption = PURCHASEINVOICEFORM, ActionName = APPROVEPURCHASEINVOICE, RecordID = invoice.PurchaseInvoiceID, Result = (int)StatusResult.Success });
                        Log.Instance.Write(String.Format("Purchase Invoice {0} already authorised for supplier {1}", invoice.InvoiceNo, invoice.VendorID));
                    }
                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// Same shape as ApproveInvoice, but for ACCPAYCREDIT credit notes and with no paid-amount
        /// test. A credit note already AUTHORISED or PAID counts as done. Any other status is
        /// changed to AUTHORISED through UpdateCreditNoteAsync.
        /// </summary>
        public void ApproveCreditNote(XeroSync.Model.PurchaseInvoice invoice)
        {
            Log.Instance.Write(String.Format("Approve Credit Note {0} for supplier {1}", invoice.InvoiceNo, invoice.VendorID));

            try
            {
                string where = string.Format("Type == \"ACCPAYCREDIT\" AND Contact.ContactNumber == \"{0}\" AND CreditNoteNumber = \"{1}\"", invoice.VendorID, invoice.InvoiceNo);
                var localCreditNotes = XeroConnection.Instance.API.GetCreditNotesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                if (localCreditNotes != null && localCreditNotes._CreditNotes.Count > 0)
                {
                    // PAID also counts as done, so only other statuses, such as DRAFT or
                    // SUBMITTED, lead to an update.
                    if (localCreditNotes._CreditNotes.First().Status == CreditNote.StatusEnum.AUTHORISED || localCreditNotes._CreditNotes.First().Status == CreditNote.StatusEnum.PAID)
                    {
                        MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus { FormCaption = PURCHASEINVOICEFORM, ActionName = APPROVEPURCHASEINVOICE, RecordID = invoice.PurchaseInvoiceID, Result = (int)StatusResult.Success });
                        Log.Instance.Write(String.Format("Credit Note {0} already authorised for supplier {1}", invoice.InvoiceNo, invoice.VendorID));
                    }
                    else
                    {
                        // Only the first match is changed, and the whole fetched collection is
                        // sent as the update body under that match's ID.
                        localCreditNotes._CreditNotes.First().Status = CreditNote.StatusEnum.AUTHORISED;

                        var creditNotes = XeroConnection.Instance.API.UpdateCreditNoteAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, localCreditNotes._CreditNotes.First().CreditNoteID.Value, localCreditNotes).GetAwaiter().GetResult();

                        if (creditNotes != null && creditNotes._CreditNotes.Count > 0)
                        {
                            if (Convert.ToBoolean(creditNotes._CreditNotes.First().HasErrors))
                            {
                                foreach (ValidationError err in creditNotes._CreditNotes.First().ValidationErrors)
                                {
                                    Log.Instance.Write(String.Format("Validation Error: {0}", err.Message));
                                }
                            }
                            else
                            {
                                Log.Instance.Write(String.Format("Credit Note {0} for supplier {1} approved", invoice.InvoiceNo, invoice.VendorID));
                                MelbenixConnection.Instance.UpdateStatus(new IntegrationStatus { FormCaption = PURCHASEINVOICEFORM, ActionName = APPROVEPURCHASEINVOICE, RecordID = invoice.PurchaseInvoiceID, Result = (int)StatusResult.Success });
                            }
                        }
                    }
                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// Pages through ACCPAY invoices dated on or after Settings.InvoiceStartDate that have
        /// payments or credits. For each one it writes the paid total and the latest paid date back
        /// through UpdatePayment.
        /// </summary>
        public bool SyncInvoicePaymentFromXero()
        {
            bool success = true;

            Log.Instance.Write("Sync purchase invoice payment started");
            Log.Instance.Indent();

            try
            {
                DateTime startDate = Settings.InvoiceStartDate();
                int page = 1;

                // Year, month and day go into Xero's DateTime(y, m, d) filter form, so any time of
                // day on the setting is dropped.
                string where = string.Format("TYPE == \"ACCPAY\" AND (AMOUNTPAID > 0 OR AMOUNTCREDITED > 0) AND DATE >= DateTime({0}, {1}, {2})", startDate.Year, startDate.Month, startDate.Day);
                // The nulls fill the optional parameters that come before the page number, so only
                // the filter and the page shape the request. The first request asks for page 1.
                var invoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null , where, null, null, null, null, null, page).GetAwaiter().GetResult();

                
                // The loop ends at the first page that comes back null or empty, so each page is
                // read once in order.
                while(invoices != null && invoices._Invoices.Count > 0)
                {
                    foreach (Invoice invoice in invoices._Invoices)
                    {
                        // Invoices with an empty number or an empty contact number are skipped,
                        // because the payment written below is keyed by those two values.
                        if (invoice.InvoiceNumber != "" && invoice.Contact.ContactNumber != "")
                        {
                            decimal paidAmount = 0;

                            // The total starts from the credited amount and adds every payment.
                            // For example, AmountCredited 50 with payments of 100 and 30 gives
                            // 180.
                            if (invoice.AmountCredited != null)
                                paidAmount = (decimal)invoice.AmountCredited;

                            // The paid date starts at the invoice date and moves to the latest
                            // payment date, so an invoice with no later payment reports its own
                            // date.
                            DateTime paidDate = (DateTime)invoice.Date;

                            foreach (Payment payment in invoice.Payments)
                            {
                                paidAmount += Convert.ToDecimal(payment.Amount);
                                if (payment.Date > paidDate)
                                    paidDate = Convert.ToDateTime(payment.Date);
                            }

                            Log.Instance.Write(String.Format("Payment {0} ({1}) - {2} {3}", invoice.InvoiceNumber, invoice.Contact.ContactNumber, paidDate, paidAmount));

                            PurchaseInvoicePayment payMade = new PurchaseInvoicePayment();
                            payMade.InvoiceNo = invoice.InvoiceNumber;
                            payMade.VendorCode = invoice.Contact.ContactNumber;
                            payMade.PaidAmount = paidAmount;
                            payMade.PaidDate = paidDate;

                            // The amount sent is the invoice's full total of credits and payments,
                            // not only the payments made since the last run.
                            MelbenixConnection.Instance.PurchaseInvoice.UpdatePayment(payMade);
                        }
                    }
                    // The page counter moves on after processing, so the log line shows the number
                    // of the page about to be fetched.
                    page++;
                    Log.Instance.Write(String.Format("Retrieve Payment Page {0}", page));
                    invoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where, null, null, null, null, null, page).GetAwaiter().GetResult();
                }

            }
            catch (ApiException ex)
            {
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
                success = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                success = false;
            }

            Log.Instance.Outdent();
            Log.Instance.Write("Sync purchase invoice payment ended");

            return success;
        }

        /// <summary>
        /// The payment step of Execute. Instead of paging invoices, it lists ACCPAYPAYMENT payments
        /// dated on or after Settings.LastMonthDate that are neither deleted nor voided. It then
        /// fetches each paid invoice to write its full paid total and latest paid date. A single
        /// GetPaymentsAsync call is made, with no page number.
        /// </summary>
        public bool SyncRecentInvoicePaymentFromXero()
        {
            bool success = true;

            Log.Instance.Write("Sync purchase invoice payment started");
            Log.Instance.Indent();

            try
            {
                DateTime startDate = Settings.LastMonthDate();

                string where = string.Format("PaymentType == \"ACCPAYPAYMENT\" AND DATE >= DateTime({0}, {1}, {2}) AND STATUS != \"DELETED\" AND STATUS != \"VOIDED\"", startDate.Year, startDate.Month, startDate.Day);
                var payments = XeroConnection.Instance.API.GetPaymentsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                // A null payment result skips the loop, and the method still returns true.
                if (payments != null)
                {
                    foreach (Payment payment in payments._Payments)
                    {
                        // Payments whose invoice has an empty number are skipped.
                        if (payment.Invoice.InvoiceNumber != "")
                        {
                            // The totals come from the full invoice fetched by ID. They therefore
                            // include every payment on it, not only the recent one that led here.
                            // An invoice with several recent payments is written once for each of
                            // them, with the same values every time.
                            var invoice = XeroConnection.Instance.API.GetInvoiceAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, payment.Invoice.InvoiceID.Value).GetAwaiter().GetResult();

                            if (invoice != null && invoice._Invoices.First().Contact.ContactNumber != "")
                            {
                                decimal paidAmount = 0;

                                // Same arithmetic as SyncInvoicePaymentFromXero: the credited
                                // amount plus all payments, dated at the latest of the invoice
                                // date and the payment dates.
                                if (invoice._Invoices.First().AmountCredited != null)
                                    paidAmount = (decimal)invoice._Invoices.First().AmountCredited;

                                DateTime paidDate = (DateTime)invoice._Invoices.First().Date;

                                foreach (Payment p in invoice._Invoices.First().Payments)
                                {
                                    paidAmount += Convert.ToDecimal(p.Amount);
                                    if (p.Date > paidDate)
                                        paidDate = Convert.ToDateTime(p.Date);
                                }

                                Log.Instance.Write(String.Format("Payment {0} ({1}) - {2} {3}", invoice._Invoices.First().InvoiceNumber, invoice._Invoices.First().Contact.ContactNumber, paidDate, paidAmount));

                                PurchaseInvoicePayment payMade = new PurchaseInvoicePayment();
                                payMade.InvoiceNo = invoice._Invoices.First().InvoiceNumber;
                                payMade.VendorCode = invoice._Invoices.First().Contact.ContactNumber;
                                payMade.PaidAmount = paidAmount;
                                payMade.PaidDate = paidDate;

                                MelbenixConnection.Instance.PurchaseInvoice.UpdatePayment(payMade);
                            }
                        }
                    }
                }

            }
            catch (ApiException ex)
            {
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
                success = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                success = false;
            }

            Log.Instance.Outdent();
            Log.Instance.Write("Sync purchase invoice payment ended");

            return success;
        }

        /// <summary>
        /// The invoice status step of Execute. It pages through ACCPAY invoices dated from
        /// Settings.InvoiceStartDate whose status is VOIDED, DELETED or AUTHORISED, and flags each
        /// matching source record as voided or approved.
        /// </summary>
        public bool SyncInvoiceStatusFromXero()
        {
            bool success = true;

            Log.Instance.Write("Sync purchase invoice status started");
            Log.Instance.Indent();

            try
            {
                DateTime startDate = Settings.InvoiceStartDate();
                int page = 1;

                // The filter admits only these three statuses, so invoices in any other status,
                // such as DRAFT or PAID, leave their source records untouched here.
                string where = string.Format("TYPE == \"ACCPAY\" AND DATE >= DateTime({0}, {1}, {2}) AND (STATUS == \"VOIDED\" OR STATUS == \"DELETED\" OR STATUS == \"AUTHORISED\")", startDate.Year, startDate.Month, startDate.Day);
                var invoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where, null, null, null, null, null, page).GetAwaiter().GetResult();

                while (invoices != null && invoices._Invoices.Count > 0)
                {
                    foreach (Invoice invoice in invoices._Invoices)
                    {
                        if (invoice.InvoiceNumber != "" && invoice.Contact.ContactNumber != "")
                        {
                            // DELETED is handled the same as VOIDED: both set Voided on the source
                            // record.
                            if (invoice.Status == Invoice.StatusEnum.VOIDED || invoice.Status == Invoice.StatusEnum.DELETED)
                            {
                                Log.Instance.Write(String.Format("Voided Invoice {0} {1}", invoice.InvoiceNumber, invoice.Contact.ContactNumber));

                                // A fresh PurchaseInvoice carrying only InvoiceNo, VendorID and
                                // one flag is passed to Update. Every other field keeps its
                                // default value.
                                XeroSync.Model.PurchaseInvoice newInvoice = new XeroSync.Model.PurchaseInvoice();
                                newInvoice.InvoiceNo = invoice.InvoiceNumber;
                                newInvoice.VendorID = invoice.Contact.ContactNumber;
                                newInvoice.Voided = true;

                                MelbenixConnection.Instance.PurchaseInvoice.Update(newInvoice);
                            }
                            else if (invoice.Status == Invoice.StatusEnum.AUTHORISED)
                            {
                                // AUTHORISED sets Approved instead of Voided, through the same
                                // kind of key-only record.
                                Log.Instance.Write(String.Format("Invoice {0} {1} Approved", invoice.InvoiceNumber, invoice.Contact.ContactNumber));
                                XeroSync.Model.PurchaseInvoice newInvoice = new XeroSync.Model.PurchaseInvoice();
                                newInvoice.InvoiceNo = invoice.InvoiceNumber;
                                newInvoice.VendorID = invoice.Contact.ContactNumber;
                                newInvoice.Approved = true;

                                MelbenixConnection.Instance.PurchaseInvoice.Update(newInvoice);
                            }
                        }
                    }
                    // Same paging as the payment pull: the loop stops at the first null or empty
                    // page.
                    page++;
                    Log.Instance.Write(String.Format("Retrieve Payment Page {0}", page));
                    invoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where, null, null, null, null, null, page).GetAwaiter().GetResult();
                }

            }
            catch (ApiException ex)
            {
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
                success = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                success = false;
            }

            Log.Instance.Outdent();
            Log.Instance.Write("Sync purchase invoice status ended");

            return success;
        }

        /// <summary>
        /// The allocation step of Execute. It combines two Xero sources dated on or after
        /// Settings.InvoiceStartDate: APCREDITPAYMENT refunds and the allocations on ACCPAYCREDIT
        /// credit notes. The result is one PurchaseInvoicePayment per credit note number and
        /// supplier. Nothing is written until both sources are gathered, so an exception in either
        /// fetch means no UpdatePayment call at all.
        /// </summary>
        public bool SyncCreditNoteAllocationFromXero()
        {
            bool success = true;

            Log.Instance.Write("Sync credit note refund and allocation started");
            Log.Instance.Indent();

            try
            {
                DateTime startDate = Settings.InvoiceStartDate();
                // This list is the merge table, keyed by number and contact number. Lookups use a
                // linear Find.
                List<PurchaseInvoicePayment> payAllocs = new List<PurchaseInvoicePayment>();

                string where = string.Format("PaymentType == \"APCREDITPAYMENT\" AND DATE >= DateTime({0}, {1}, {2}) AND STATUS != \"DELETED\" AND STATUS != \"VOIDED\"", startDate.Year, startDate.Month, startDate.Day);
                var apCreditPayments = XeroConnection.Instance.API.GetPaymentsAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                if (apCreditPayments != null)
                {
                    foreach (Payment payment in apCreditPayments._Payments)
                    {
                        // Refunds of the same credit note number and supplier land on the same
                        // entry and their amounts are combined.
                        var existingAlloc = payAllocs.Find(x => x.InvoiceNo == payment.Invoice.InvoiceNumber && x.VendorCode == payment.Invoice.Contact.ContactNumber);

                        if (existingAlloc != null)
                        {
                            // Refunds of 40 and then 25 on the same credit note give one entry of
                            // 65, dated at the later refund.
                            existingAlloc.PaidAmount += Convert.ToDecimal(payment.Amount);

                            if (payment.Date > existingAlloc.PaidDate)
                            {
                                existingAlloc.PaidDate = Convert.ToDateTime(payment.Date);
                            }
                        }
                        else
                        {
                            PurchaseInvoicePayment cnAlloc = new PurchaseInvoicePayment();
                            cnAlloc.InvoiceNo = payment.Invoice.InvoiceNumber;
                            cnAlloc.VendorCode = payment.Invoice.Contact.ContactNumber;
                            // A new entry takes the date and amount of its first refund. Later
                            // refunds on the same key add to it.
                            cnAlloc.PaidDate = Convert.ToDateTime(payment.Date);
                            cnAlloc.PaidAmount = Convert.ToDecimal(payment.Amount);

                            payAllocs.Add(cnAlloc);
                        }
                    }

                }

                where = string.Format("Type == \"ACCPAYCREDIT\" AND DATE >= DateTime({0}, {1}, {2}) AND STATUS != \"DELETED\" AND STATUS != \"VOIDED\"", startDate.Year, startDate.Month, startDate.Day);
                var creditNotes = XeroConnection.Instance.API.GetCreditNotesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                if (creditNotes != null)
                {
                    foreach (CreditNote creditNote in creditNotes._CreditNotes)
                    {
                        // Credit notes with no allocations add nothing, and any entry they already
                        // have from refunds stays as it is.
                        if (creditNote.Allocations.Count() > 0)
                        {
                            // The allocated amounts are summed and dated at the latest of the
                            // credit note date and its allocation dates.
                            decimal appliedAmount = 0;
                            DateTime paidDate = Convert.ToDateTime(creditNote.Date);

                            foreach (Allocation allocation in creditNote.Allocations)
                            {
                                appliedAmount += Convert.ToDecimal(allocation.Amount);

                                if (allocation.Date > paidDate)
                                {
                                    paidDate = Convert.ToDateTime(allocation.Date);
                                }
                            }

                            // Matches on CreditNoteNumber and contact number, the same key the
                            // refund entries use. A credit note that was both refunded and
                            // allocated ends with one combined total: for example, a refund of 40
                            // plus allocations of 60 gives 100.
                            var cnAlloc = payAllocs.Find(x => x.InvoiceNo == creditNote.CreditNoteNumber && x.VendorCode == creditNote.Contact.ContactNumber);

                            if (cnAlloc != null)
                            {
                                cnAlloc.PaidAmount += appliedAmount;

                                // When the entry already exists, the later of its date and the
                                // allocation date is kept.
                                if (paidDate > cnAlloc.PaidDate)
                                {
                                    cnAlloc.PaidDate = paidDate;
                                }
                            }
                            else
                            {
                                PurchaseInvoicePayment invAlloc = new PurchaseInvoicePayment();
                                invAlloc.InvoiceNo = creditNote.CreditNoteNumber;
                                invAlloc.VendorCode = creditNote.Contact.ContactNumber;
                                invAlloc.PaidDate = paidDate;
                                invAlloc.PaidAmount = appliedAmount;

                                payAllocs.Add(invAlloc);
                            }
                        }
                    }
                }

                // Runs only after both sources are merged, so each credit note gets a single
                // UpdatePayment call with its combined total.
                foreach (PurchaseInvoicePayment cnAlloc in payAllocs)
                {
                    Log.Instance.Write(String.Format("Update credit note payment {0} {1}", cnAlloc.InvoiceNo, cnAlloc.VendorCode));
                    MelbenixConnection.Instance.PurchaseInvoice.UpdatePayment(cnAlloc);
                }

            }
            catch (ApiException ex)
            {
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
                success = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                success = false;
            }


            Log.Instance.Outdent();
            Log.Instance.Write("Sync credit note refund and allocation ended");

            return success;
        }

        /// <summary>
        /// The last step of Execute. It reads ACCPAYCREDIT credit notes dated from
        /// Settings.InvoiceStartDate whose status is VOIDED or AUTHORISED, in one request without
        /// paging. It flags the matching source records as voided or approved through the same
        /// Update used for invoices.
        /// </summary>
        public bool SyncCreditNoteStatusFromXero()
        {
            bool success = true;

            Log.Instance.Write("Sync credit note status started");
            Log.Instance.Indent();

            try
            {
                DateTime startDate = Settings.InvoiceStartDate();

                // Only VOIDED and AUTHORISED are requested; DELETED is not, unlike the invoice
                // status filter.
                string where = string.Format("TYPE == \"ACCPAYCREDIT\" AND DATE >= DateTime({0}, {1}, {2}) AND (STATUS == \"VOIDED\" OR STATUS == \"AUTHORISED\")", startDate.Year, startDate.Month, startDate.Day);
                var creditNotes = XeroConnection.Instance.API.GetCreditNotesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                if (creditNotes != null)
                {
                    foreach (CreditNote creditNote in creditNotes._CreditNotes)
                    {
                        // Credit notes with an empty number or an empty contact number are
                        // skipped.
                        if (creditNote.CreditNoteNumber != "" && creditNote.Contact.ContactNumber != "")
                        {
                            if (creditNote.Status == CreditNote.StatusEnum.VOIDED)
                            {
                                Log.Instance.Write(String.Format("Voided Credit Note {0} {1}", creditNote.CreditNoteNumber, creditNote.Contact.ContactNumber));

                                // The credit note number goes into InvoiceNo, the same field that
                                // holds a bill's number.
                                XeroSync.Model.PurchaseInvoice newCreditNote = new XeroSync.Model.PurchaseInvoice();
                                newCreditNote.InvoiceNo = creditNote.CreditNoteNumber;
                                newCreditNote.VendorID = creditNote.Contact.ContactNumber;
                                newCreditNote.Voided = true;

                                MelbenixConnection.Instance.PurchaseInvoice.Update(newCreditNote);
                            }
                            else if (creditNote.Status == CreditNote.StatusEnum.AUTHORISED)
                            {
                                Log.Instance.Write(String.Format("Credit Note {0} {1} approved", creditNote.CreditNoteNumber, creditNote.Contact.ContactNumber));

                                XeroSync.Model.PurchaseInvoice newCreditNote = new XeroSync.Model.PurchaseInvoice();
                                newCreditNote.InvoiceNo = creditNote.CreditNoteNumber;
                                newCreditNote.VendorID = creditNote.Contact.ContactNumber;
                                newCreditNote.Approved = true;

                                MelbenixConnection.Instance.PurchaseInvoice.Update(newCreditNote);
                            }
                        }
                    }

                }
            }
            catch (ApiException ex)
            {
                Log.Instance.Write(String.Format("Xero API Error: {0}", ex.Message));
                success = false;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                success = false;
            }

            Log.Instance.Outdent();
            Log.Instance.Write("Sync credit note status ended");

            return success;
        }

        /// <summary>
        /// Uploads documents for records from ListRecommended onto their existing Xero bills. It
        /// creates and approves nothing and writes no status rows. Only a failure in the listing
        /// returns false, since AttachInvoiceDocument catches its own errors.
        /// </summary>
        public bool SyncInvoiceDocumentToXero()
        {
            bool success = true;

            Log.Instance.Write("Sync invoice document started");
            Log.Instance.Indent();

            try
            {
                var invoices = MelbenixConnection.Instance.PurchaseInvoice.ListRecommended();

                foreach (var invoice in invoices)
                {
                    AttachInvoiceDocument(invoice);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                success = false;
            }

            Log.Instance.Outdent();
            Log.Instance.Write("Sync invoice document ended");

            return success;
        }

        /// <summary>
        /// Finds the ACCPAY bill by supplier contact number and invoice number. It then uploads
        /// each of the record's documents that has a positive ID, a non-empty file name and a
        /// non-null stream. When no bill matches, only a log line is written. A single catch
        /// handles every exception, so API errors are logged the same way as any other error.
        /// </summary>
        public void AttachInvoiceDocument(XeroSync.Model.PurchaseInvoice invoice)
        {
            Log.Instance.Write(String.Format("Attach document to invoice {0} for supplier {1}", invoice.InvoiceNo, invoice.VendorID));

            try
            {
                string where = string.Format("Type == \"ACCPAY\" AND Contact.ContactNumber == \"{0}\" AND InvoiceNumber == \"{1}\"", invoice.VendorID, invoice.InvoiceNo);
                var purchaseInvoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where).GetAwaiter().GetResult();

                if (purchaseInvoices != null && purchaseInvoices._Invoices.Count > 0)
                {
                    foreach (Document doc in invoice.Documents)
                    {
                        // The skip rules are the same as in the create methods: no positive ID or
                        // an empty GetFilename result means the document is not sent.
                        if (doc.DocumentID > 0 && doc.GetFilename() != "")
                        {
                            using Stream documentStream = MelbenixConnection.Instance.GetDocument(doc.DocumentID);

                            if (documentStream != null)
                            {
                                byte[] data;
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    documentStream.CopyTo(memoryStream);
                                    data = memoryStream.ToArray();
                                }

                                // Documents are attached to the first matching bill, under the
                                // document's Filename.
                                var attachments = XeroConnection.Instance.API.CreateInvoiceAttachmentByFileNameAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, purchaseInvoices._Invoices.First().InvoiceID.Value, doc.Filename, data).GetAwaiter().GetResult();

                                if (attachments != null && attachments._Attachments.Count() > 0)
                                    Log.Instance.Write(String.Format("Upload invoice document {0} for invoice {1}", doc.Filename, invoice.InvoiceNo));
                            }
                        }
                    }
                }
                else
                    Log.Instance.Write(String.Format("Can not locate contact with code {0}", invoice.VendorID));

            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
            }
        }

        /// <summary>
        /// A static full refresh. It pages through every ACCPAY invoice that is neither deleted nor
        /// voided, with no date limit, and writes each invoice's paid total and latest paid date.
        /// Its credit handling differs from the other payment pulls: when AmountCredited is null,
        /// it sums AppliedAmount over the invoice's CreditNotes and lets their dates move the paid
        /// date.
        /// </summary>
        public static bool SyncAllInvoicePaymentFromXero()
        {
            bool success = true;

            Log.Instance.Write("Sync all purchase invoice payment started");
            Log.Instance.Indent();

            try
            {
                Settings.InvoiceStartDate();
                int page = 1;

                string where = "TYPE == \"ACCPAY\" AND STATUS != \"DELETED\" AND STATUS != \"VOIDED\"";
                var invoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where, null, null, null, null, null, page).GetAwaiter().GetResult();


                while (invoices != null && invoices._Invoices.Count > 0)
                {
                    foreach (Invoice invoice in invoices._Invoices)
                    {
                        if (invoice.InvoiceNumber != "" && invoice.Contact.ContactNumber != "")
                        {
                            decimal paidAmount = 0;
                            DateTime paidDate = (DateTime)invoice.Date;

                            // With AmountCredited null, credit notes applied at 20 and 30 and a
                            // payment of 100 give 150. When AmountCredited is set, its value alone
                            // stands for the credits, and credit note dates are not considered.
                            if (invoice.AmountCredited != null)
                            {
                                paidAmount = (decimal) invoice.AmountCredited;
                            }
                            else
                            {
                                foreach (CreditNote cn in invoice.CreditNotes)
                                {
                                    paidAmount += Convert.ToDecimal(cn.AppliedAmount);
                                    if (cn.Date > paidDate)
                                        paidDate = Convert.ToDateTime(cn.Date);
                                }
                            }

                            // Payments always add to the credit part, and they can move the paid
                            // date later.
                            foreach (Payment payment in invoice.Payments)
                            {
                                paidAmount += Convert.ToDecimal(payment.Amount);
                                if (payment.Date > paidDate)
                                    paidDate = Convert.ToDateTime(payment.Date);
                            }

                            Log.Instance.Write(String.Format("Payment {0} ({1}) - {2} {3}", invoice.InvoiceNumber, invoice.Contact.ContactNumber, paidDate, paidAmount));

                            PurchaseInvoicePayment payMade = new PurchaseInvoicePayment();
                            payMade.InvoiceNo = invoice.InvoiceNumber;
                            payMade.VendorCode = invoice.Contact.ContactNumber;
                            payMade.PaidAmount = paidAmount;
                            payMade.PaidDate = paidDate;

                            MelbenixConnection.Instance.PurchaseInvoice.UpdatePayment(payMade);
                        }
                    }
                    // Same paging as the other invoice pulls: the loop stops at the first null or
                    // empty page.
                    page++;
                    Log.Instance.Write(String.Format("Retrieve Payment Page {0}", page));
                    invoices = XeroConnection.Instance.API.GetInvoicesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID, null, where, null, null, null, null, null, page).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // This method has only a general catch, so an ApiException is logged like any
                // other exception and the method returns false.
                Log.Instance.Write(ex.Message, true);
                success = false;
            }

            Log.Instance.Outdent();
            Log.Instance.Write("Sync all purchase invoice payment ended");

            return success;
        }
    }
}
