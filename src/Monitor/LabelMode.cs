namespace MelviRix.Monitor
{
    /// <summary>
    /// What a channel's label shows.
    /// </summary>
    public enum LabelMode
    {
        ShowTagNo,
    }
}
