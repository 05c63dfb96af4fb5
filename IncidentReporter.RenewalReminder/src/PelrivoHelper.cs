/*
 * Subclasses call LogError, LogInfo and LogWarn, which write to local NLog loggers. Depending on a
 * level fixed in the static constructor, each also serializes a JSON envelope of caller name,
 * message and additional data to the logger named PelrivoCustomApiTarget. That JSON is the text
 * PelrivoCustomApiTarget.Write deserializes into LogPayload, so the property names must stay in
 * step. CallerMemberName fills in the calling method's name when callers leave that argument out.
 */
using IncidentReporter.API.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Web;


namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Base for helpers that write to the local log and, depending on PELRIVO_LOG_LEVEL, forward to
    /// the central target.
    /// </summary>
    public abstract class PelrivoHelper
    {
        /// <summary>
        /// Logging through a logger with this name lets NLog rules route these envelopes to the
        /// custom target.
        /// </summary>
        private static Logger _apiLogger = LogManager.GetLogger("PelrivoCustomApiTarget");
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once per process in the static constructor, so a change to the setting takes effect
        /// only after a restart.
        /// </summary>
        private static readonly PelrivoLogLevel _pelrivoLogLevel;
        private const string entryPoint = "RenewalReminder";

        static PelrivoHelper()
        {
            // A missing or unparsable setting falls back to ErrorOnly, so only errors are forwarded
            // by default.
            if (Enum.TryParse(ConfigurationManager.AppSettings["PELRIVO_LOG_LEVEL"], out PelrivoLogLevel level))
            {
                _pelrivoLogLevel = level;
            }
            else
            {
                _pelrivoLogLevel = PelrivoLogLevel.ErrorOnly;
            }
        }

        /// <summary>
        /// Exceptions are forwarded at every level except None, and passing ex along lets the
        /// target fill in its stack trace and inner exception fields.
        /// </summary>
        protected static void LogError(Exception ex, object additionalData = null, [CallerMemberName] string methodNameOrCallerName = null)
        {
            _exceptionLogger.Error(ex);
            if (_pelrivoLogLevel == PelrivoLogLevel.None) return;
            string message = JsonConvert.SerializeObject(
                new
                {
                    MethodName = methodNameOrCallerName,
                    Message = ex.Message,
                    AdditionalData = new { entryPoint, additionalData }
                }, Formatting.Indented);
            _apiLogger.Error(ex, message);
            // HttpContext.Current is null outside a web request, so the exception is stored in the
            // request items only when this runs during one.
            var context = HttpContext.Current;
            if (context != null)
                context.Items["__last_exception"] = ex;
        }

        /// <summary>
        /// Without an exception object, the target's exception, stack trace and inner exception
        /// fields arrive as null.
        /// </summary>
        protected static void LogError(string message, object additionalData = null, [CallerMemberName] string methodNameOrCallerName = null)
        {
            _exceptionLogger.Error(message);
            if (_pelrivoLogLevel == PelrivoLogLevel.None) return;
            string logMessage = JsonConvert.SerializeObject(
                new
                {
                    MethodName = methodNameOrCallerName,
                    Message = message,
                    AdditionalData = new { entryPoint, additionalData }
                }, Formatting.Indented);
            _apiLogger.Error(logMessage);
        }

        protected static void LogInfo(string message, object additionalData = null, [CallerMemberName] string methodNameOrCallerName = null)
        {
            // additionalData is passed to NLog as a formatting argument, so it shows in the local
            // log only if the message contains a placeholder for it.
            if (additionalData != null)
                _logger.Info(message, additionalData);
            else
                _logger.Info(message);
            // Only ErrorWarningInfo forwards info messages; ErrorAndWarning and ErrorOnly keep them
            // local.
            if (_pelrivoLogLevel != PelrivoLogLevel.ErrorWarningInfo)
                return;
            string logMessage = JsonConvert.SerializeObject(
                new LogPayload
                {
                    MethodName = methodNameOrCallerName,
                    Message = message,
                    AdditionalData = new { entryPoint, additionalData }
                }, Formatting.Indented);
            _apiLogger.Info(logMessage);
        }

        protected static void LogWarn(string message, Dictionary<string, object> additionalData = null, [CallerMemberName] string callerName = null)
        {
            // The dictionary goes to NLog as a formatting argument even when null, as in LogInfo.
            _logger.Warn(message, additionalData);
            // Warnings are forwarded at ErrorAndWarning or ErrorWarningInfo, never at None or
            // ErrorOnly.
            if (_pelrivoLogLevel == PelrivoLogLevel.None || _pelrivoLogLevel == PelrivoLogLevel.ErrorOnly)
                return;
            string logMessage = JsonConvert.SerializeObject(
                new LogPayload
                {
                    MethodName = callerName,
                    Message = message,
                    AdditionalData = new { entryPoint, additionalData }
                }, Formatting.Indented);
            _apiLogger.Warn(logMessage);
        }
    }
}
