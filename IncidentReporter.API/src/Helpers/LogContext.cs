/*
 * Keeps a trace id and the API input JSON in the logical call context, so values set earlier flow
 * into later awaited or child calls; each getter returns null when nothing was stored.
 */
using System.Runtime.Remoting.Messaging;

namespace IncidentReporter.API.Helpers
{
    public static class LogContext
    {
        /// <summary>
        /// The two keys must differ, or each setter would overwrite the other's value.
        /// </summary>
        private const string TraceIdKey = "LOG_CTX_TRACE_ID";
        private const string ApiInputKey = "LOG_CTX_API_INPUT_JSON";

        public static void SetTraceId(string traceId)
        {
            CallContext.LogicalSetData(TraceIdKey, traceId);
        }

        public static string GetTraceId()
        {
            return CallContext.LogicalGetData(TraceIdKey) as string;
        }

        public static void SetApiInput(string apiInputJson)
        {
            CallContext.LogicalSetData(ApiInputKey, apiInputJson);
        }

        public static string GetApiInput()
        {
            return CallContext.LogicalGetData(ApiInputKey) as string;
        }
    }
}
