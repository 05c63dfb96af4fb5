/*
 * Post-processes every Web API response after the controller has produced it. The status-code
 * rewrite always runs for BaseResponse bodies. The diagnostics step only runs when
 * SHOW_ERROR_DETAILS is on, an exception was stored for the request, and the body is object
 * content.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web; // HttpContext for legacy handler access
using IncidentReporter.API.Models;

namespace IncidentReporter.API
{
    /// <summary>
    /// Maps BaseResponse.Status == Fail or Error to HTTP 400, unless the body sets an explicit HttpStatusCode.
    /// Also optionally includes error diagnostics when SHOW_ERROR_DETAILS is enabled.
    ///
    /// - BaseBLL.LogError(...) stores exception in HttpContext.Items["__last_exception"]
    /// - If SHOW_ERROR_DETAILS is true in config, Message and StackTrace are copied into the response.
    /// </summary>
    public class ErrorResponseHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The inner pipeline runs first, so everything below sees the controller's finished
            // response and can still change it before it is sent.
            var response = await base.SendAsync(request, cancellationToken);

            // Only ObjectContent bodies are inspected; string, stream or empty responses pass
            // through with their status unchanged.
            var objectContent = response.Content as ObjectContent;
            if (objectContent != null)
            {
                var baseResponse = objectContent.Value as BaseResponse;
                if (baseResponse != null)
                {
                    // Prefer explicit HttpStatusCode if provided in the body
                    if (baseResponse.HttpStatusCode.HasValue)
                    {
                        // An explicit code wins even when Status is Success; for example, a body
                        // with HttpStatusCode 404 is sent as 404.
                        response.StatusCode = (HttpStatusCode)baseResponse.HttpStatusCode.Value;
                    }
                    else if (baseResponse.Status == ResponseStatus.Fail ||
                             baseResponse.Status == ResponseStatus.Error)
                    {
                        // Fail and Error become 400; Success without an explicit code keeps
                        // whatever status the controller set.
                        response.StatusCode = HttpStatusCode.BadRequest;
                    }
                }
            }

            // Convert.ToBoolean treats a missing setting (null) as false and accepts "true" or
            // "false" in any case; any other text throws FormatException.
            var showErrors = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["SHOW_ERROR_DETAILS"]);
            if (!showErrors)
                return response;

            // This is the exception BaseBLL.LogError left for the current request; if nothing was
            // logged, the response is returned untouched.
            var ex = HttpContext.Current?.Items["__last_exception"] as Exception;
            if (ex == null)
                return response;

            if (objectContent == null)
                return response;

            // If BaseResponse with Error status, copy message/stack
            var br = objectContent.Value as BaseResponse;
            // Only the Error status gets the exception details; a BaseResponse with Fail goes on
            // to the reflection path, whose own Status check also requires "Error".
            if (br != null && br.Status == ResponseStatus.Error)
            {
                br.Message = ex.Message;
                br.StackTrace = ex.StackTrace;
                // Removed once used, so the same exception is not copied into another response
                // later in the same request.
                HttpContext.Current.Items.Remove("__last_exception");
                return response;
            }

            // Otherwise attempt to set diagnostics via reflection
            TrySetErrorViaReflection(objectContent.Value, ex);
            HttpContext.Current.Items.Remove("__last_exception");
            return response;
        }

        /// <summary>
        /// If the object has a "Status" property equal to "Error", sets by reflection when they exist:
        /// - "Error" -> ex.Message
        /// - "StackTrace" -> ex.StackTrace
        /// </summary>
        private static void TrySetErrorViaReflection(object value, Exception ex)
        {
            if (value == null || ex == null) return;

            var type = value.GetType();
            // GetProperty(string) finds public properties by exact name; a type without one of
            // them simply skips that step.
            var statusProp = type.GetProperty("Status");
            var errorProp = type.GetProperty("Error");
            var stackProp = type.GetProperty("StackTrace");

            try
            {
                if (statusProp != null)
                {
                    var statusVal = statusProp.GetValue(value, null);
                    // Comparing ToString() case-insensitively matches both an enum member named
                    // Error and the string "error".
                    if (statusVal != null && statusVal.ToString().Equals("Error", StringComparison.OrdinalIgnoreCase))
                    {
                        if (errorProp != null && errorProp.CanWrite)
                            errorProp.SetValue(value, ex.Message, null);
                        if (stackProp != null && stackProp.CanWrite)
                            stackProp.SetValue(value, ex.StackTrace, null);
                    }
                }
            }
            catch
            {
                // Never break the pipeline because of diagnostics enrichment
            }
        }
    }
}
