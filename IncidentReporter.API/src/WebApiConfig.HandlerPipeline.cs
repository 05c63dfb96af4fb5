/*
 * Builds the Web API pipeline, called from Application_Start through
 * GlobalConfiguration.Configure. It maps routes, adds the message handlers, adds the filters and
 * sets up JSON-only output. Message handlers see requests in the order they are added and
 * responses in reverse order. Log enrichment and the optional encryption handler therefore wrap
 * everything after them, and throttling sits innermost.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Web.Http;
using System.Web.Http.Cors;
using WebApiThrottle;

namespace IncidentReporter.API
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();
            // The conventional route fills up to three optional segments after the controller, for
            // example "incidents/5/notes/2" binds id=5, category=notes, categoryId=2.
            config.Routes.MapHttpRoute("DefaultApi", "{controller}/{id}/{category}/{categoryId}", new { id = RouteParameter.Optional, category = RouteParameter.Optional, categoryId = RouteParameter.Optional });

            // Add Log enrichment handler
            config.MessageHandlers.Add(new LogEnrichmentHandler());

            // Add Request/Response Encryption/Decryption handler
            // based on toggle value in app settings
            if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["AES_ENCRYPTION_ENABLED"]))
            {
                config.MessageHandlers.Add(new RequestResponseEncryptionDecryptionHandler());
            }

            // Add Request/Response logger
            config.MessageHandlers.Add(new RequestResponseLogger());

            var corsHandler = new CorsHandler();
            config.MessageHandlers.Add(corsHandler);


            config.MessageHandlers.Add(new ErrorResponseHandler());
            config.Filters.Add(new ModelValidationHandler());


            // Json encoder setup
            var formatter = config.Formatters.JsonFormatter;
            formatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            formatter.SerializerSettings.Converters.Add(new StringEnumConverter());
            // T and Z are not .NET format specifiers, so they appear in each date as literal
            // characters.
            formatter.SerializerSettings.DateFormatString = "yyyy-MM-ddTHH:mm:ssZ"; // ISO 8601 with Z suffix
            formatter.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            // With the XML formatter removed, every response is serialized as JSON.
            config.Formatters.Remove(config.Formatters.XmlFormatter);


            // Add throttle handler
            config.MessageHandlers.Add(new ThrottlingHandler
            {
                Policy = ThrottlePolicy.FromStore(new PolicyConfigurationProvider()),
                Repository = new CacheRepository()
            });

            //for handle global exception
            config.Filters.Add(new Filters.GlobalExceptionFilter());
        }
    }
}
