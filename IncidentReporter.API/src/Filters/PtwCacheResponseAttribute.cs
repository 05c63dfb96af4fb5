/*
 * Caches PTW report responses per user in the process-wide MemoryCache. Before the action runs, it
 * derives a hashed key from orgId, the current user's id and the PtwReportFilter's site ids,
 * company ids and dates. A hit answers 200 with the stored object and skips the action; a miss
 * leaves the key in the request properties. After a successful action, the response's own object
 * value is stored under that key for the configured number of minutes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Linq;
using IncidentReporter.API.Controllers;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Filters
{
    public class PtwCacheResponseAttribute : ActionFilterAttribute
    {
        private static readonly MemoryCache _cache = MemoryCache.Default;
        private readonly int _ttlMinutes;
        private readonly string _dashboardName;

        public PtwCacheResponseAttribute(string dashboardName, int ttlMinutes = 15)
        {
            _dashboardName = dashboardName;
            _ttlMinutes = ttlMinutes;
        }

        public override async Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            // Extract arguments
            if (!actionContext.ActionArguments.TryGetValue("orgId", out var orgIdObj) || orgIdObj == null)
            {
                // With no orgId argument, or a null one, the filter does nothing: the action runs
                // and, because no CacheKey is stored, its result is not cached.
                return;
            }

            int orgId = (int)orgIdObj;
            PtwReportFilter filter = null;

            // Site ids, company ids and dates are the only filter fields that reach the key; other
            // fields and other action arguments do not, so requests that differ only in those are
            // served the same entry.
            if (actionContext.ActionArguments.ContainsKey("filter"))
            {
                filter = actionContext.ActionArguments["filter"] as PtwReportFilter;
            }

            // 🔥 Extract current user ID from controller's BaseController property for per-user cache separation
            int userId = 0;
            // userId stays 0 when the controller is not a BaseController or has no current user,
            // so all such requests with the same filter share one entry.
            if (actionContext.ControllerContext.Controller is BaseController baseCtrl && baseCtrl.CurrentUserDetails != null)
            {
                userId = baseCtrl.CurrentUserDetails.CurentUserId;
            }

            // Build cache key containing OrgID, UserID, SiteIds, CompanyIds and Dates
            string cacheKey = AsyncCacheHelper.BuildPtwCacheKey(
                orgId: orgId,
                dashboardName: _dashboardName,
                siteIds: filter?.SiteId,
                companyIds: filter?.CompanyId,
                fromDate: filter?.FromDate,
                toDate: filter?.ToDate,
                userId: userId
            );

            // Check cache
            if (_cache.Contains(cacheKey))
            {
                var cachedResult = _cache.Get(cacheKey);
                // A hit always answers 200 with the cached object and skips storing a CacheKey, so
                // nothing is written again afterwards.
                var response = actionContext.Request.CreateResponse(HttpStatusCode.OK, cachedResult);
                actionContext.Response = response;
                return;
            }

            // Store key in request properties so OnActionExecutedAsync can read it
            actionContext.Request.Properties["CacheKey"] = cacheKey;
        }

        public override async Task OnActionExecutedAsync(HttpActionExecutedContext actionExecutedContext, CancellationToken cancellationToken)
        {
            if (actionExecutedContext.Response != null &&
                actionExecutedContext.Response.IsSuccessStatusCode &&
                actionExecutedContext.Request.Properties.ContainsKey("CacheKey"))
            {
                string cacheKey = actionExecutedContext.Request.Properties["CacheKey"].ToString();

                try
                {
                    // Only ObjectContent with a non-null Value is cached; the stored item is that
                    // object reference itself, and responses with other content types are not
                    // cached.
                    if (actionExecutedContext.Response.Content is ObjectContent objectContent && objectContent.Value != null)
                    {
                        _cache.Set(
                            cacheKey,
                            objectContent.Value,
                            DateTimeOffset.Now.AddMinutes(_ttlMinutes)
                        );
                    }
                }
                catch
                {
                    // Silent failure; do not interrupt client response if caching serialization fails
                }
            }
        }
    }
}
