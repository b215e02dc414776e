namespace LandaLin.Core
{
    /// <summary>
    /// Event ids written with the log entries, passed as plain ints.
    /// </summary>
    public static class LogEvent
    {
        public const int VellevanServerError = (int)EventId.EvdalinServerGeneralError;
        public const int VellevanServerErrorPostFormat = (int)EventId.EvdalinServerGeneralError;
        public const int METHOD_EXIT = (int)EventId.EvdalinServerGeneralError;
    }
}
