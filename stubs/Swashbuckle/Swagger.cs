// Stand-in for Swashbuckle (Swashbuckle.Swagger namespace): the operation model that operation
// filters change, and the document generator that builds a Swagger 2.0 document from Web API's
// ApiExplorer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Description;

namespace Swashbuckle.Swagger
{
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    public class Operation
    {
        public string operationId;
        public IList<Parameter> parameters;
    }

    public class Parameter
    {
        public string name;
        public string @in;
        public string description;
        public bool? required;
        public string type;
    }

    /// <summary>Holds the definitions of the types that operations refer to.</summary>
    public class SchemaRegistry
    {
        public SchemaRegistry()
        {
            Definitions = new Dictionary<string, object>();
        }

        public IDictionary<string, object> Definitions { get; private set; }
    }

    internal class SwaggerGenerator
    {
        private readonly IApiExplorer _apiExplorer;
        private readonly Application.SwaggerDocsConfig _config;

        public SwaggerGenerator(IApiExplorer apiExplorer, Application.SwaggerDocsConfig config)
        {
            _apiExplorer = apiExplorer;
            _config = config;
        }

        public object GetSwagger(string rootUrl, string apiVersion)
        {
            var registry = new SchemaRegistry();
            var paths = new SortedDictionary<string, Dictionary<string, Operation>>();

            var groups = _apiExplorer.ApiDescriptions
                .GroupBy(d => new { Path = "/" + d.RelativePath.Split('?')[0], Method = d.HttpMethod.Method.ToLowerInvariant() });
            foreach (var group in groups)
            {
                // Where several actions share a path and a method and no resolver is set, this
                // stub silently takes the first one. Swashbuckle instead throws a
                // NotSupportedException that points to ResolveConflictingActions.
                var description = group.Count() > 1 && _config.ConflictResolver != null
                    ? _config.ConflictResolver(group)
                    : group.First();

                var operation = new Operation
                {
                    operationId = description.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + description.ActionDescriptor.ActionName,
                    parameters = description.ParameterDescriptions.Select(p => ToParameter(p, group.Key.Path)).ToList()
                };
                foreach (var filter in _config.OperationFilters)
                    filter.Apply(operation, registry, description);

                Dictionary<string, Operation> pathItem;
                if (!paths.TryGetValue(group.Key.Path, out pathItem))
                    paths[group.Key.Path] = pathItem = new Dictionary<string, Operation>();
                pathItem[group.Key.Method] = operation;
            }

            var uri = new Uri(rootUrl);
            return new Dictionary<string, object>
            {
                { "swagger", "2.0" },
                { "info", new { version = apiVersion, title = _config.Title } },
                { "host", uri.Authority },
                { "basePath", uri.AbsolutePath.TrimEnd('/') == string.Empty ? "/" : uri.AbsolutePath.TrimEnd('/') },
                { "schemes", new[] { uri.Scheme } },
                { "paths", paths },
                { "definitions", registry.Definitions }
            };
        }

        private static Parameter ToParameter(ApiParameterDescription description, string path)
        {
            var inPath = path.IndexOf("{" + description.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0;
            var location = description.Source == ApiParameterSource.FromBody ? "body" : inPath ? "path" : "query";
            // Body parameters get neither a type nor a schema here. Swashbuckle generates a schema
            // for the body type in the schema registry and refers to it; in this stub the registry
            // stays empty unless a filter fills it.
            return new Parameter
            {
                name = description.Name,
                @in = location,
                description = description.Documentation,
                required = location == "path" || (description.ParameterDescriptor != null && !description.ParameterDescriptor.IsOptional && location == "body"),
                type = location == "body" ? null : TypeName(description.ParameterDescriptor?.ParameterType)
            };
        }

        private static string TypeName(Type type)
        {
            if (type == null) return "string";
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(int) || type == typeof(long) || type == typeof(short)) return "integer";
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return "number";
            if (type == typeof(bool)) return "boolean";
            if (type != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type)) return "array";
            return "string";
        }
    }
}
