/*
 * Names an attached document; GetFilename turns "tax invoice.pdf" into "tax_invoice.pdf" and needs
 * a non-null Filename.
 */
using System;

namespace XeroSync.Model
{
    public class Document
    {
        public int DocumentID { get; set; }
        public string Filename { get; set; }

        public string GetFilename()
        {
            return Filename.Replace(" ", "_");
        }
    }
}
