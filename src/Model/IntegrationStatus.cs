/*
 * Status record sent after a sync action: form caption, action name, record ID, numeric result and
 * link ID.
 */
namespace XeroSync.Model
{
    public class IntegrationStatus
    {
        public string FormCaption { get; set; }
        public string ActionName { get; set; }
        public int RecordID { get; set; }
        public int Result { get; set; }
        public string LinkID { get; set; }
    }
}
