namespace MelviRix.Log
{
    /// <summary>
    /// Kind of a log entry.
    /// </summary>
    public enum EventLogEntryType
    {
        Information,
        Warning,
        Success,
    }
}
