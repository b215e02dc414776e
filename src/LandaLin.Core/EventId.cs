namespace LandaLin.Core
{
    /// <summary>
    /// Event ids written with the log entries.
    /// </summary>
    public enum EventId
    {
        EvdalinServerGeneralError = 0x1001,
    }
}
