/*
 * Configures Web API with CORS and a global BearerRefreshTokenAttribute filter. Attribute routes
 * are mapped first, then the api/{controller}/{action}/{id} convention route with optional id.
 */
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using WebApiThrottle;

namespace IncidentReporter.API
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.EnableCors();
            config.Filters.Add(new BearerRefreshTokenAttribute());
            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute(
                name: "DefaultApi2",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
            // With the XML formatter removed, responses are serialized as JSON, and reference
            // loops are skipped rather than raising an error.
            config.Formatters.Remove(config.Formatters.XmlFormatter);
            config.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
        }
    }
}
