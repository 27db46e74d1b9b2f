/*
 * One petty cash line: date, description, quantity, tax-inclusive cost, tax and account codes, and
 * an attached document's ID and filename.
 */
using System;

namespace XeroSync.Model
{
    public class PettyCashItem
    {
        public int PettyCashItemID { get; set; }
        public DateTime CostDate { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public decimal CostIncTax { get; set; }
        public string TaxCode { get; set; }
        public string AccountCode { get; set; }
        public int DocumentID { get; set; }
        public string Filename { get; set; }

        /// <summary>
        /// Replaces each space with an underscore, as Document does; Filename must not be null.
        /// </summary>
        public string GetFilename()
        {
            return Filename.Replace(" ", "_");
        }
    }
}
