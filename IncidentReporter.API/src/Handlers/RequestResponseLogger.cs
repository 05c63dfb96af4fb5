using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using NLog;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// Logs each request (method, URL, body) and its response (status, body, time taken) with the
    /// request's trace id. It runs after the decryption handler, so it sees the plain bodies.
    /// </summary>
    public class RequestResponseLogger : DelegatingHandler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var traceId = LogContext.GetTraceId();
            string requestBody = request.Content != null ? await request.Content.ReadAsStringAsync() : null;
            _logger.Info("Request {0} {1} {2} {3}", traceId, request.Method, request.RequestUri, requestBody);

            var watch = Stopwatch.StartNew();
            var response = await base.SendAsync(request, cancellationToken);
            watch.Stop();

            string responseBody = response.Content != null ? await response.Content.ReadAsStringAsync() : null;
            _logger.Info("Response {0} {1} {2} {3}ms {4}", traceId, (int)response.StatusCode, request.RequestUri, watch.ElapsedMilliseconds, responseBody);

            return response;
        }
    }
}
