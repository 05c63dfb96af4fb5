namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Log Levels to store
    /// </summary>
    public enum PelrivoLogLevel
    {
        /// <summary>
        /// Log only errors.
        /// </summary>
        ErrorOnly = 1,
        /// <summary>
        /// Log errors and warnings
        /// </summary>
        ErrorAndWarning = 2,
        /// <summary>
        /// Log errors, warnings and informational messages
        /// </summary>
        ErrorWarningInfo = 3,
        /// <summary>
        /// Do not log any logs.
        /// </summary>
        None
    }
}
