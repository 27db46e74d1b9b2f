namespace XeroSync.Model
{
    /// <summary>
    /// Result codes written to IntegrationStatus.Result; 0 is what success writes.
    /// </summary>
    public enum StatusResult
    {
        Success = 0
    }
}
