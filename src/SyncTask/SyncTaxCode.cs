/*
 * Copies Xero tax rates into local tax codes. Execute loads the local list once, fetches every
 * Xero tax rate and pairs each rate with the first local code whose LinkCode equals the rate's
 * TaxType: a match is updated by its TaxCodeID, otherwise a code is created. Local codes with no
 * Xero rate are left alone. Any exception stops the remaining rates and makes Execute return
 * false.
 */
using System;
using System.Collections.Generic;
using Xero.NetStandard.OAuth2.Model.Accounting;
using XeroSync.caltaNo;
using XeroSync.Model;
using XeroSync.XeroCustom;

namespace XeroSync.SyncTask
{
    public class SyncTaxCode : Task
    {
        public override bool Execute()
        {
            var isSuccess = true;
            Log.Instance.Write("Sync tax code started");
            Log.Instance.Indent();
            try
            {
                List<TaxCode> listTaxCode = MelbenixConnection.Instance.TaxCode.List();

                TaxRates taxRates = XeroConnection.Instance.API.GetTaxRatesAsync(XeroConnection.Instance.Client.AccessToken, XeroConnection.Instance.Client.TenantID).GetAwaiter().GetResult();
                if (taxRates != null)
                {
                    foreach (var taxRate in taxRates._TaxRates)
                    {
                        // Find returns the first match, so of local codes sharing a LinkCode only
                        // the first is ever updated.
                        var tax = listTaxCode.Find(x => x.LinkCode == taxRate.TaxType);
                        if (tax != null)
                        {
                            UpdateTaxCode(tax.TaxCodeID, taxRate);
                        }
                        else
                        {
                            CreateTaxCode(taxRate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(ex.Message, true);
                isSuccess = false;
            }
            Log.Instance.Outdent();
            Log.Instance.Write("Sync tax code ended");
            return isSuccess;
        }

        public void CreateTaxCode(TaxRate taxRate)
        {
            Log.Instance.Write(string.Format("Create Tax Code {0} - {1}", taxRate.TaxType, taxRate.Name));

            // Only the first tax component's rate is kept, e.g. components of 10 and 2 give 10; no
            // components, or a null rate, give 0.
            decimal? rate = 0;
            if (taxRate.TaxComponents.Count > 0)
            {
                rate = taxRate.TaxComponents[0].Rate;
            }

            var taxCode = new TaxCode();
            taxCode.Description = taxRate.Name;
            taxCode.LinkCode = taxRate.TaxType;
            taxCode.Rate = rate.HasValue ? rate.Value : Decimal.Zero;
            // New codes always start active; only UpdateTaxCode derives InActive from the rate's
            // status.
            taxCode.InActive = false;
            MelbenixConnection.Instance.TaxCode.Create(taxCode);
        }

        public void UpdateTaxCode(int taxCodeID, TaxRate taxRate)
        {
            Log.Instance.Write(string.Format("Update Tax Code {0} - {1}", taxRate.TaxType, taxRate.Name));

            decimal? rate = 0;
            if (taxRate.TaxComponents.Count > 0)
            {
                rate = taxRate.TaxComponents[0].Rate;
            }
            // A DELETED rate marks the code inactive; every other status makes it active again.
            var inActive = taxRate.Status == TaxRate.StatusEnum.DELETED;

            var taxCode = new TaxCode();
            taxCode.TaxCodeID = taxCodeID;
            taxCode.Description = taxRate.Name;
            taxCode.LinkCode = taxRate.TaxType;
            taxCode.Rate = rate.HasValue ? rate.Value : Decimal.Zero;
            taxCode.InActive = inActive;
            MelbenixConnection.Instance.TaxCode.Update(taxCode);
        }
    }
}
