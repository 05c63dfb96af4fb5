/*
 * Swashbuckle operation filter that adds an optional string "Authorization" header parameter to
 * each documented operation, so the Swagger UI shows a field for it. SwaggerConfig registers it.
 */
using System.Collections.Generic;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace IncidentReporter.API
{
    //Add custom header parameter to all operations
    public class AddRequiredHeaderParameter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            // Operations without parameters come with a null list, and Add would throw on it.
            if (operation.parameters == null)
            {
                operation.parameters = new List<Parameter>();
            }

            operation.parameters.Add(new Parameter
            {
                name = "Authorization",
                @in = "header",
                type = "string",
                description = "My header field",
                required = false
            });
        }
    }
}
