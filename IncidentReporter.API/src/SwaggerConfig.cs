/*
 * Turns on Swagger document generation and the Swagger UI. The WebActivatorEx attribute makes
 * Register run before the application starts. The API is documented as a single version, "v1", and
 * each operation is given the Authorization header parameter.
 */
using System.Web.Http;
using WebActivatorEx;
using IncidentReporter.API;
using Swashbuckle.Application;
using System.Linq;
using System.Reflection;

[assembly: PreApplicationStartMethod(typeof(SwaggerConfig), "Register")]
namespace IncidentReporter.API
{
    public class SwaggerConfig
    {
        public static void Register()
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;

            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                {
                    c.SingleApiVersion("v1", "IncidentReporter.API");
                    // When several actions map to the same route and method, only the first
                    // description is documented, instead of failing.
                    c.ResolveConflictingActions(apiDescription => apiDescription.First());
                    c.OperationFilter<AddRequiredHeaderParameter>(); // Add custom header parameter to all operations
                })
                .EnableSwaggerUi(c =>
                {
                });
        }

    }
}
