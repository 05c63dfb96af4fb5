/*
 * Gives derived helpers static LogError, LogInfo and LogWarn calls that always write to local NLog
 * loggers and may also send an indented JSON payload through the logger named
 * PelrivoCustomApiTarget. Whether a call is sent on depends on a level read once from
 * PELRIVO_LOG_LEVEL in the static constructor. The payload carries the calling method name, the
 * message, and an AdditionalData object holding the fixed entry point plus the caller's extra
 * data. PelrivoCustomApiTarget.Write parses such a payload back into a LogPayload. Because the
 * level is static readonly, changing the setting takes effect only after the process restarts.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Web;

namespace IncidentReporter.NotificationSender.Helpers
{
    /// <summary>
    /// Base for helpers that log locally and, depending on PELRIVO_LOG_LEVEL, also forward a JSON
    /// payload to the API target.
    /// </summary>
    public abstract class PelrivoHelper
    {
        /// <summary>
        /// _apiLogger receives only the JSON payloads, while _exceptionLogger takes errors and
        /// _logger takes info and warnings in plain form.
        /// </summary>
        private static Logger _apiLogger;
        private static Logger _exceptionLogger;
        private static Logger _logger;
        private static readonly PelrivoLogLevel _pelrivoLogLevel;
        /// <summary>
        /// Written as AdditionalData.entryPoint in every forwarded payload.
        /// </summary>
        private const string entryPoint = "NotificationSender";

        static PelrivoHelper()
        {
            _apiLogger = LogManager.GetLogger("PelrivoCustomApiTarget");
            _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
            _logger = LogManager.GetCurrentClassLogger();

            // An absent or unparsable setting falls back to ErrorOnly, so only errors are forwarded by
            // default.
            if (Enum.TryParse<PelrivoLogLevel>(ConfigurationManager.AppSettings["PELRIVO_LOG_LEVEL"], out var logLevel))
            {
                _pelrivoLogLevel = logLevel;
            }
            else
            {
                _pelrivoLogLevel = PelrivoLogLevel.ErrorOnly;
            }
        }

        /// <summary>
        /// The compiler fills callerName with the calling member's name; for example, LogError(ex)
        /// inside SendMessage forwards MethodName "SendMessage".
        /// </summary>
        protected static void LogError(Exception ex,
            object? additionalData = null,
            [CallerMemberName] string callerName = default)
        {
            // The local exception log is written before the level check, so the exception is
            // recorded even at None.
            _exceptionLogger.Error(ex);
            if (_pelrivoLogLevel == PelrivoLogLevel.None)
                return;

            var jsonLog = JsonConvert.SerializeObject(new
            {
                MethodName = callerName,
                Message = ex.Message,
                AdditionalData = new
                {
                    entryPoint,
                    data = additionalData
                }
            }, Formatting.Indented);

            // Passing ex along with the JSON lets the target fill exceptionMessage, stackTrace and
            // innerException from the log event.
            _apiLogger.Error(ex, jsonLog);

            // HttpContext.Current is null outside an ASP.NET request, so the exception is stored
            // under "__last_exception" only while a request is in progress. This happens only when
            // forwarding is enabled, because the None check returns earlier.
            var context = HttpContext.Current;
            if (context != null)
            {
                context.Items["__last_exception"] = ex;
            }
        }

        /// <summary>
        /// This overload follows the same flow as the exception overload, but no exception is
        /// attached. The target's exception fields therefore come out null, and nothing is stored
        /// in HttpContext.
        /// </summary>
        protected static void LogError(string message,
            object? additionalData = null,
            [CallerMemberName] string callerName = default)
        {
            _exceptionLogger.Error(message);

            if (_pelrivoLogLevel == PelrivoLogLevel.None)
                return;

            var jsonLog = JsonConvert.SerializeObject(new
            {
                MethodName = callerName,
                Message = message,
                AdditionalData = new
                {
                    entryPoint,
                    data = additionalData
                }
            }, Formatting.Indented);

            _apiLogger.Error(jsonLog);
        }

        protected static void LogInfo(string message,
            object? additionalData = null,
            [CallerMemberName] string callerName = default)
        {
            // Info is forwarded only at ErrorWarningInfo, so ErrorAndWarning and ErrorOnly settings keep informational
            // traffic local.
            if (additionalData != null)
            {
                // additionalData goes to NLog as a format argument of message, not as a separate
                // field.
                _logger.Info(message, additionalData);
            }
            else
            {
                _logger.Info(message);
            }

            if (_pelrivoLogLevel != PelrivoLogLevel.ErrorWarningInfo)
                return;

            LogPayload payload = new LogPayload
            {
                MethodName = callerName,
                Message = message,
                AdditionalData = new
                {
                    entryPoint,
                    data = additionalData
                }
            };

            var jsonLog = JsonConvert.SerializeObject(payload, Formatting.Indented);

            _apiLogger.Info(jsonLog);
        }

        protected static void LogWarn(string message,
            Dictionary<string, object>? additionalData = null,
            [CallerMemberName] string callerName = default)
        {
            // Unlike LogInfo, additionalData is always passed as a format argument, even when it
            // is null.
            _logger.Warn(message, additionalData);

            // Warnings are forwarded at every level except None and ErrorOnly.
            if (_pelrivoLogLevel == PelrivoLogLevel.None || _pelrivoLogLevel == PelrivoLogLevel.ErrorOnly)
                return;

            LogPayload payload = new LogPayload
            {
                MethodName = callerName,
                Message = message,
                AdditionalData = new
                {
                    entryPoint,
                    data = additionalData
                }
            };

            var jsonLog = JsonConvert.SerializeObject(payload, Formatting.Indented);

            _apiLogger.Warn(jsonLog);
        }
    }
}
