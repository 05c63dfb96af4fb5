/*
 * Registers MVC routing: requests for .axd handlers are ignored, and other URLs map to
 * controller/action/id, which defaults to Pages/Index with id optional.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace IncidentReporter.API
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Pages", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
