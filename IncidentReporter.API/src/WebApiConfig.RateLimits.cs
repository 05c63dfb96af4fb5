/*
 * Sets up the Web API pipeline at startup: CORS through a custom policy provider, attribute
 * routes, an IP-based throttling handler and a global RateLimitFilter. The throttle policy allows
 * each client IP 5 requests per second, 75 per minute, 2000 per hour and 10000 per day. The
 * counters are held by CacheRepository in the application's cache, so each server process keeps
 * its own counts.
 */
using IncidentReporter.API.Filters;
using IncidentReporter.API.Handlers;
using System;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Net.Http;
using WebApiThrottle;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace IncidentReporter.API
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services

            // Enable CORS in ASP.NET Web API 
            CorsPolicyProvider corsPolicyProvider = new CorsPolicyProvider();

            // Register both configuration methods for maximum compatibility
#pragma warning disable CS0618 // Type or member is obsolete
            config.EnableCors(corsPolicyProvider);
#pragma warning restore CS0618 // Type or member is obsolete
            // Registers the same provider instance as the ICorsPolicyProvider service, so both
            // ways of resolving CORS policy use one object.
            config.Services.Replace(typeof(System.Web.Http.Cors.ICorsPolicyProvider), corsPolicyProvider);

            // Web API routes
            config.MapHttpAttributeRoutes();

            // Throttling handler for IP rate limiting
            config.MessageHandlers.Add(new ThrottlingHandler()
            {
                Policy = new ThrottlePolicy(perSecond: 5, perMinute: 75, perHour: 2000, perDay: 10000, ipThrottling: true)
                {
                    IpThrottling = true
                },
                Repository = new CacheRepository()
            });

            // Added as a global filter, so it runs for every action in addition to the
            // message-level throttling above.
            config.Filters.Add(new RateLimitFilter());




        }
    }
}
