/*
 * Base sync step; Execute returns true unless a subclass overrides it.
 */
namespace XeroSync.SyncTask
{
    public class Task
    {
        public virtual bool Execute()
        {
            return true;
        }
    }
}
