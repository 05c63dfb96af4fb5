/*
 * Answers browser cross-origin traffic. Every header name comes from appSettings, so configuration
 * decides which headers are read and written. A request carrying the configured origin header
 * counts as CORS. An OPTIONS request of that kind is answered here with 200 and never reaches the
 * controllers. Other methods continue down the pipeline and get the allow-origin header added to
 * the reply, and requests without the origin header pass through untouched.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace IncidentReporter.API.Handlers
{
    public class CorsHandler : DelegatingHandler
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the presence of the origin header is checked; any origin value is accepted and
            // echoed back.
            var isCorsRequest = request.Headers.Contains(ConfigurationManager.AppSettings["ORIGIN"]);
            var isPreflight = request.Method == HttpMethod.Options;

            if (isCorsRequest)
            {
                if (isPreflight)
                {
                    var response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Headers.Add(ConfigurationManager.AppSettings["ACCESS_CONTROL_ALLOW_ORIGIN"], request.Headers.GetValues(ConfigurationManager.AppSettings["ORIGIN"]).First());
                    // The allowed method echoes whatever method the browser asked for in its
                    // preflight.
                    var MethodHeader = request.Headers.GetValues(ConfigurationManager.AppSettings["ACCESS_CONTROL_REQUEST_METHOD"]).FirstOrDefault();
                    if (MethodHeader != null)
                    {
                        response.Headers.Add(ConfigurationManager.AppSettings["ACCESS_CONTROL_ALLOW_METHODS"], MethodHeader);
                    }
                    // Requested header values are joined with ", ", so "content-type" and
                    // "authorization" become "content-type, authorization"; with none, no
                    // allow-headers header is added.
                    var requestedHeaders = request.Headers.Contains(ConfigurationManager.AppSettings["ACCESS_CONTROL_REQUEST_HEADERS"]) ? string.Join(", ", request.Headers.GetValues(ConfigurationManager.AppSettings["ACCESS_CONTROL_REQUEST_HEADERS"])) : string.Empty;
                    if (!string.IsNullOrEmpty(requestedHeaders))
                    {
                        response.Headers.Add(ConfigurationManager.AppSettings["ACCESS_CONTROL_ALLOW_HEADERS"], requestedHeaders);
                    }
                    // Wraps the ready response in an already completed task so the preflight
                    // returns without calling base.SendAsync.
                    var tsc = new TaskCompletionSource<HttpResponseMessage>();
                    tsc.SetResult(response);
                    return tsc.Task;
                }
                else
                {

                    // Runs after the inner handlers finish; reading t.Result rethrows any failure
                    // from them, wrapped in an AggregateException.
                    return base.SendAsync(request, cancellationToken).ContinueWith(t =>
                    {
                        var resp = t.Result;
                        resp.Headers.Add(ConfigurationManager.AppSettings["ACCESS_CONTROL_ALLOW_ORIGIN"], request.Headers.GetValues(ConfigurationManager.AppSettings["ORIGIN"]).First());
                        return resp;
                    });
                }
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
