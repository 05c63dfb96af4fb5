// Stand-in for WebApiThrottle's ThrottlingHandler: a message handler that answers 429 once a client
// has made more requests in a period than the policy admits.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace WebApiThrottle
{
    public class ThrottlingHandler : DelegatingHandler
    {
        public ThrottlePolicy Policy { get; set; }

        public IThrottleRepository Repository { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (Policy == null || Repository == null)
                return base.SendAsync(request, cancellationToken);

            var client = Policy.IpThrottling ? ClientIp(request) : "all";
            foreach (var rate in Policy.Rates.Where(r => r.Value > 0))
            {
                var count = Repository.Increment("throttle_" + client + "_" + rate.Key, ThrottlePolicy.Length(rate.Key));
                if (count > rate.Value)
                {
                    var response = request.CreateResponse((HttpStatusCode)429,
                        string.Format("API calls quota exceeded! maximum admitted {0} per {1}.", rate.Value, rate.Key));
                    // Real WebApiThrottle sets Retry-After to the seconds left in the current
                    // period. This stub always gives the whole length of the period.
                    response.Headers.Add("Retry-After", ((int)ThrottlePolicy.Length(rate.Key).TotalSeconds).ToString());
                    return Task.FromResult(response);
                }
            }

            return base.SendAsync(request, cancellationToken);
        }

        private static string ClientIp(HttpRequestMessage request)
        {
            object context;
            if (request.Properties.TryGetValue("MS_HttpContext", out context) && context is HttpContextBase)
                return ((HttpContextBase)context).Request.UserHostAddress;
            return HttpContext.Current?.Request.UserHostAddress ?? "unknown";
        }
    }
}
