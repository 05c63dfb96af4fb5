using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using IncidentReporter.API.Helpers;
using NLog;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// Lets an action run only for a client whose address (ClientIpHelper, which trusts
    /// X-Forwarded-For only from TRUSTED_PROXY_IPS) is listed in ALLOWED_SOURCE_IPS, a comma-separated
    /// setting. With the setting empty or missing no address is allowed.
    /// </summary>
    public class SourceIpAuthoriseAttribute : ActionFilterAttribute
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var allowed = (AppConfig.Get("ALLOWED_SOURCE_IPS") ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ip => ip.Trim());

            var clientIp = HttpContext.Current == null ? null : ClientIpHelper.GetClientIp(HttpContext.Current.Request);
            if (string.IsNullOrEmpty(clientIp) || !allowed.Contains(clientIp))
            {
                _logger.Warn($"SourceIpAuthorise: {clientIp} refused for {actionContext.Request.RequestUri.AbsolutePath}.");
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
        }
    }
}
