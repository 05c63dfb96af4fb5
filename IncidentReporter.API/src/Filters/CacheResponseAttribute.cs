/*
 * Caches dashboard responses in the process-wide MemoryCache. Before the action runs, it builds a
 * key and, on a hit, answers with the stored value without running the action. On a miss it
 * stashes the key in the request properties, so the after-action step can store a successful
 * result under it for the configured number of minutes.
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
    /// <summary>
    /// Dashboard response cache keyed by org, dashboard, sites, duration, dates and all of the
    /// action's arguments, with no user in the key, so all users of an org share entries.
    /// </summary>
    public class CacheResponseAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// MemoryCache.Default is one process-wide instance, also used by the PTW attribute and
        /// AsyncCacheHelper, so keys from all of them share one namespace.
        /// </summary>
        private static readonly MemoryCache _cache = MemoryCache.Default;
        private readonly int _ttlMinutes;
        private readonly string _dashboardName;

        public CacheResponseAttribute(string dashboardName, int ttlMinutes = 15)
        {
            _dashboardName = dashboardName;
            _ttlMinutes = ttlMinutes;
        }

        public override async Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            // Extract orgId and filter from arguments
            int orgId = (int)actionContext.ActionArguments["orgId"];
            // The as-cast yields null when the argument has another type; the key then falls back
            // to AllSites, NoDuration, NoFrom and NoTo.
            var filter = actionContext.ActionArguments.ContainsKey("filter")
                ? actionContext.ActionArguments["filter"] as DashboardReportFilter
                : null;

            // For example, with orgId 5, dashboard name Sales and no filter, the key is
            // 5_Sales_AllSites_NoDuration_NoFrom_NoTo_ followed by the JSON of the argument
            // dictionary.
            string cacheKey = AsyncCacheHelper.BuildCacheKey(
                orgId,
                _dashboardName,
                filter?.SiteIds,
                filter?.FromDate,
                filter?.ToDate,
                filter?.Duration
            ) + "_" + Newtonsoft.Json.JsonConvert.SerializeObject(actionContext.ActionArguments);

            // Check cache
            if (_cache.Contains(cacheKey))
            {
                var cachedResult = _cache.Get(cacheKey);
                // A hit always answers 200 with the cached object, and no CacheKey is stored, so
                // the after-action step does not write it again.
                var response = actionContext.Request.CreateResponse(HttpStatusCode.OK, cachedResult);
                actionContext.Response = response;
                return;
            }

            // Store key in request properties so OnActionExecutedAsync can read it
            actionContext.Request.Properties["CacheKey"] = cacheKey;
        }

        public override async Task OnActionExecutedAsync(HttpActionExecutedContext actionExecutedContext, CancellationToken cancellationToken)
        {
            // The stored value is the body read back through ReadAsAsync<object>, not the action's
            // original object.
            if (actionExecutedContext.Response != null &&
                actionExecutedContext.Response.IsSuccessStatusCode &&
                actionExecutedContext.Request.Properties.ContainsKey("CacheKey"))
            {
                string cacheKey = actionExecutedContext.Request.Properties["CacheKey"].ToString();

                // Extract result to cache
                var result = await actionExecutedContext.Response.Content.ReadAsAsync<object>();

                _cache.Set(
                    cacheKey,
                    result,
                    DateTimeOffset.Now.AddMinutes(_ttlMinutes)
                );
            }
        }
    }
}
