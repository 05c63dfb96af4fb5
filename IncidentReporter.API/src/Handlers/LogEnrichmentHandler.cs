using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using Newtonsoft.Json;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// First handler of the pipeline: gives each request a trace id and keeps the request's details
    /// (method, URL, body) in the LogContext, so every log written while the request is handled
    /// (BaseBLL.LogInfo/LogWarn/LogError) carries the TraceId and, for warnings and errors, the API input.
    /// </summary>
    public class LogEnrichmentHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LogContext.SetTraceId(Guid.NewGuid().ToString("N"));

            string body = null;
            if (request.Content != null)
            {
                body = await request.Content.ReadAsStringAsync();
            }

            LogContext.SetApiInput(JsonConvert.SerializeObject(new
            {
                Method = request.Method.Method,
                Url = request.RequestUri?.ToString(),
                Body = body
            }));

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
