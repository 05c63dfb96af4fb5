namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// The JSON that PelrivoHelper hands to the "PelrivoCustomApiTarget" logger as the log message,
    /// and that PelrivoCustomApiTarget reads back before posting to the log sink.
    /// </summary>
    public class LogPayload
    {
        public string MethodName { get; set; }
        public string Message { get; set; }
        public object AdditionalData { get; set; }
    }
}
