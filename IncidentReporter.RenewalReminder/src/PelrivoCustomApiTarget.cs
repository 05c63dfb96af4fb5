/*
 * Acts as an NLog target that forwards each log event to an HTTP logging endpoint.
 * InitializeTarget reads the endpoint, key and base address once. Write then expects the event
 * message to be JSON shaped like LogPayload, as PelrivoHelper produces it, and wraps it with
 * level, severity, timestamp and exception details. It sends the result through SendLogAsync,
 * waiting at most five seconds. Send failures are reported only to the ExceptionLogger.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using Newtonsoft.Json;
using System.Net.Http;
using NLog;
using NLog.Targets;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// This name is how NLog configuration refers to the target type.
    /// </summary>
    [Target("PelrivoCustomApiTarget")]
    public class PelrivoCustomApiTarget : TargetWithLayout
    {
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private string _apiUrl;
        private string _apiKey;
        private string _baseAddress;

        /// <summary>
        /// NLog calls this before any Write, so the settings are read once, not on every event.
        /// </summary>
        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            _apiUrl = ConfigurationManager.AppSettings["SLOGERR_API_END_POINT"];
            _apiKey = AppConfig.Get("SLOGERR_API_KEY_TELMEVO");
            _baseAddress = ConfigurationManager.AppSettings["SLOGERR_API_BASE_ADDRESS"];
        }
        protected override void Write(LogEventInfo logEvent)
        {
            // A message that is not valid JSON makes this throw, and Write has no catch of its
            // own.
            LogPayload logPayload = JsonConvert.DeserializeObject<LogPayload>(logEvent.Message);

            // TimeStamp is taken in UTC when Write runs rather than from the event, and the
            // exception fields stay null when the event carries no exception.
            var payload = new
            {
                ApplicationName = logEvent.CallerClassName ?? "Unknown",
                Title = logPayload.Message,
                Type = logEvent.Level.Name.ToLower(),
                TimeStamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                Severity = GetSeverityFromLogLevel(logEvent.Level),
                AdditionalData = new Dictionary<string, object>
                {
                    { "additionalData", logPayload.AdditionalData },
                    { "exceptionMessage", logEvent.Exception?.Message },
                    { "stackTrace", logEvent.Exception?.StackTrace },
                    { "innerException", logEvent.Exception?.InnerException?.Message }
                }
            };

            // Write blocks the logging call for up to five seconds; if the post takes longer, Wait
            // returns and the send continues in the background.
            Task.Run(() => SendLogAsync(payload)).Wait(TimeSpan.FromSeconds(5));
        }
        private string GetSeverityFromLogLevel(LogLevel level)
        {
            // Debug and Trace map to "Unknown"; only these four levels get a named
            // severity.
            if (level == LogLevel.Fatal) return "Critical";
            // Error shares "Critical" with Fatal, so the receiver cannot tell the two apart by
            // severity.
            if (level == LogLevel.Error) return "Critical";
            if (level == LogLevel.Warn) return "Moderate";
            if (level == LogLevel.Info) return "Low";
            return "Unknown";
        }

        private async Task SendLogAsync(object payload)
        {
            try
            {
                // A new HttpClient is created and disposed for every event sent.
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(_baseAddress);
                    client.DefaultRequestHeaders.Add("slogerr-secure-api-key", _apiKey);

                    var jsonPayload = new StringContent(
                        JsonConvert.SerializeObject(payload, Formatting.Indented),
                        System.Text.Encoding.UTF8,
                        "application/json"
                    );

                    // _apiUrl is resolved against the base address set above.
                    var response = await client.PostAsync(_apiUrl, jsonPayload);

                    if (!response.IsSuccessStatusCode)
                    {
                        // A non-success status is logged once and the log entry is not retried.
                        _exceptionLogger.Error($"Failed to send log: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; the stack trace of the send failure is not
                // logged.
                _exceptionLogger.Error("Exception in HTTP POST logging: " + ex.Message);
            }
        }
    }
}
