using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.Helpers
{
    /// <summary>
    /// NLog target that reshapes each event into the JSON shape the central logging API expects and
    /// posts it in the background, so logging never waits on the network.
    /// </summary>
    [Target("PelrivoCustomApiTarget")]
    public class PelrivoCustomApiTarget : TargetWithLayout
    {
        private readonly static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private string _apiUrl;
        private string _apiKey;
        private string _baseAddress;

        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            _apiUrl = ConfigurationManager.AppSettings["SLOGERR_API_END_POINT"];
            _apiKey = AppConfig.Get("SLOGERR_API_KEY_TELMEVO");
            _baseAddress = ConfigurationManager.AppSettings["SLOGERR_API_BASE_ADDRESS"];
        }

        protected override void Write(LogEventInfo logEvent)
        {
            var eventName = NLog.MappedDiagnosticsLogicalContext.Get("EventName") ?? "Unknown";

            // The message is expected to be the JSON built by PelrivoHelper; a plain-text message
            // makes deserialization throw here, and a null result makes the next reads throw.
            LogPayload? messageObject = JsonConvert.DeserializeObject<LogPayload?>(logEvent.Message);

            var payload = new
            {
                eventName = eventName,
                error = messageObject.Message,
                severity = logEvent.Level.Name.ToLower(),
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                severityType = GetSeverityFromLogLevel(logEvent.Level),  // Critical, Moderate, Low, Unknown
                additionalData = new Dictionary<string, object>
                {
                    { "additionalData", messageObject.AdditionalData },
                    { "exceptionMessage", logEvent.Exception?.Message },
                    { "stackTrace", logEvent.Exception?.StackTrace },
                    { "innerException", logEvent.Exception?.InnerException?.Message }
                }
            };

            // Fire-and-forget with error handling
            Task.Run(() => SendLogAsync(payload));
        }

        /// <summary>
        /// Maps NLog LogLevel to service severity type.
        /// </summary>
        private string GetSeverityFromLogLevel(LogLevel level)
        {
            // Fatal and Error map to "Critical", Warn and Info have their own mapping; Debug and
            // Trace report as "Unknown".
            if (level == LogLevel.Fatal || level == LogLevel.Error)
                return "Critical";

            if (level == LogLevel.Warn)
                return "Moderate";

            if (level == LogLevel.Info)
                return "Low";

            return "Unknown";
        }

        /// <summary>
        /// Sends the log payload to the API endpoint with error handling.
        /// </summary>
        private async Task SendLogAsync(object payload)
        {
            try
            {
                // A new client per event; the base address and key header are applied per request,
                // so config read at initialization is reused without shared mutable state.
                using var client = new System.Net.Http.HttpClient();
                client.BaseAddress = new Uri(_baseAddress);
                client.DefaultRequestHeaders.Add("slogerr-secure-api-key", _apiKey);

                var content = new System.Net.Http.StringContent(
                    JsonConvert.SerializeObject(payload, Formatting.Indented),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await client.PostAsync(_apiUrl, content);

                // Failures go to the exception logger rather than this target, so a failing API
                // cannot trigger another post to itself.
                if (!response.IsSuccessStatusCode)
                {
                    _exceptionLogger.Error($"Failed to send log to API: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // Any exception stops here; it would otherwise go unobserved on the detached task.
                _exceptionLogger.Error("Exception in HTTP POST logging: " + ex.Message);
            }
        }
    }
}
