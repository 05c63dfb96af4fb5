/*
 * Gives business-logic classes one way to write Info, Warn and Error events through NLog, each
 * carrying the same set of properties. Every event is built by BuildLogEvent and always goes to
 * the class logger (Info, Warn) or the exception logger (Error). It is copied to the API text
 * logger only when the PELRIVO_LOG_LEVEL setting, read in the constructor, allows it. LogError
 * also leaves the exception in the current HttpContext, where ErrorResponseHandler reads it later
 * in the same request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Configuration;
using NLog;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using MySql.Data.MySqlClient;

using System.Net.Http;
using Newtonsoft.Json;
using IncidentReporter.API.Models;
using IncidentReporter.API.Helpers;
using System.Web;

namespace IncidentReporter.API
{
    public abstract class BaseBLL
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        // Separate logger for the API text log; what it receives depends on PELRIVO_LOG_LEVEL

        private readonly Logger _apiLogger = LogManager.GetLogger("SlogerrApiCustomTarget");

        //ExceptionLogger

        private readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Set once per instance in the constructor and never changed afterwards; it is the only
        /// input to the text-log gating in the Log methods.
        /// </summary>
        private readonly PelrivoLogLevel _pelrivoLogLevel;

        private const string entryPoint = "API";

        protected BaseBLL()
        {
            PelrivoLogLevel parsedLevel;

            // Parse PELRIVO_LOG_LEVEL from the app settings

            var configValue = ConfigurationManager.AppSettings["PELRIVO_LOG_LEVEL"];

            // Enum.TryParse is case-sensitive here and returns false for a missing (null) setting,
            // so a misspelt or absent value falls back to ErrorOnly.
            if (Enum.TryParse(configValue, out parsedLevel))

            {
                _pelrivoLogLevel = parsedLevel;

            }

            else

            {

                _pelrivoLogLevel = PelrivoLogLevel.ErrorOnly;

            }
        }

        protected List<int> ResolveAccessibleModuleTypeIds(string connectionString, int userId, int orgId, int moduleId, List<int> requestedIds = null, bool isV2Module = false)
        {
            return requestedIds;
        }

        /// <summary>
        /// Shared by all three Log methods, so every event carries MethodName, EntryPoint,
        /// InputData and TraceId; callerName is filled by CallerMemberName in the public methods
        /// unless a caller passes it explicitly.
        /// </summary>
        private LogEventInfo BuildLogEvent(
            LogLevel level,
            string message,
            object additionalData,
            string callerName)
        {
            var traceId = LogContext.GetTraceId();
            var logEvent = new LogEventInfo(level, _logger.Name, message);

            // Standard properties
            logEvent.Properties["MethodName"] = callerName;
            logEvent.Properties["EntryPoint"] = entryPoint;
            logEvent.Properties["InputData"] = additionalData;

            // Add TraceId to all logs for complete request tracing
            logEvent.Properties["TraceId"] = traceId;

            // For WARNING and ERROR logs, include the full API request details
            if (level >= LogLevel.Warn)
            {
                // Only Warn and Error reach this branch, so Info events never carry ApiInputJson.
                string apiInput = LogContext.GetApiInput();
                logEvent.Properties["ApiInputJson"] = apiInput;
            }

            return logEvent;
        }

        protected void LogInfo(
            string message,
            object additionalData = null,
            [CallerMemberName] string callerName = null)
        {
            // Info is copied to the API text log only at ErrorWarningInfo; every other level,
            // including the ErrorOnly default, leaves it out.
            var logEvent = BuildLogEvent(LogLevel.Info, message, additionalData, callerName);

            // Always write to the class logger
            _logger.Log(logEvent);

            // Write to slogger TXT ONLY IF "ErrorWarningInfo"

            if (_pelrivoLogLevel == PelrivoLogLevel.ErrorWarningInfo)

            {

                _apiLogger.Log(logEvent);

            }
        }

        protected void LogWarn(
            string message,
            Dictionary<string, object> additionalData = null,
            [CallerMemberName] string callerName = null)
        {
            // Warn is copied to the API text log at every level except None and ErrorOnly.
            var logEvent = BuildLogEvent(LogLevel.Warn, message, additionalData, callerName);

            // Always write to the class logger
            _logger.Log(logEvent);

            // Write to slogger TXT unless server is set to only log "nothing" or "only error"

            if (_pelrivoLogLevel != PelrivoLogLevel.None &&
                _pelrivoLogLevel != PelrivoLogLevel.ErrorOnly)

            {

                _apiLogger.Log(logEvent);

            }
        }

        protected void LogError(
            Exception ex,
            object additionalData = null,
            [CallerMemberName] string callerName = null)
        {
            // ex must not be null, because its Message becomes the event message; the exception
            // object itself is attached on the next line.
            var logEvent = BuildLogEvent(LogLevel.Error, ex.Message, additionalData, callerName);
            logEvent.Exception = ex;

            // Always write to the exception logger
            _exceptionLogger.Log(logEvent);

            // Write to slogger TXT unless PELRIVO_LOG_LEVEL = nothing
            if (_pelrivoLogLevel != PelrivoLogLevel.None)
            {
                // Errors reach the API text log at every level except None, so the ErrorOnly
                // default still records them.
                _apiLogger.Log(logEvent);
            }

            // Store exception in HttpContext so ErrorResponseHandler can map it
            var context = HttpContext.Current;
            if (context != null)
            {
                // Overwrites any exception logged earlier in the same request, so
                // ErrorResponseHandler only sees the last one; outside a request there is no
                // HttpContext and nothing is stored.
                context.Items["__last_exception"] = ex;
            }
        }
    }
}
