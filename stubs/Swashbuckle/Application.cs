// Stand-in for Swashbuckle (Swashbuckle.Application namespace): EnableSwagger serves the Swagger 2.0
// document at swagger/docs/{apiVersion}; EnableSwaggerUi serves a page at swagger/ui/index that lists
// the documented operations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Routing;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var config = new SwaggerDocsConfig();
            configure?.Invoke(config);

            httpConfig.Routes.MapHttpRoute(
                "swagger_docs",
                "swagger/docs/{apiVersion}",
                null,
                null,
                new SwaggerDocsHandler(httpConfig, config));

            return new SwaggerEnabledConfiguration(httpConfig, config);
        }
    }

    public class SwaggerDocsConfig
    {
        internal SwaggerDocsConfig()
        {
            OperationFilters = new List<IOperationFilter>();
            Version = "v1";
        }

        internal string Version { get; private set; }
        internal string Title { get; private set; }
        internal Func<IEnumerable<ApiDescription>, ApiDescription> ConflictResolver { get; private set; }
        internal List<IOperationFilter> OperationFilters { get; private set; }

        /// <summary>
        /// Real Swashbuckle returns an info builder from this call for further settings such as a
        /// description or contact. This stub returns nothing and keeps only the version and the
        /// title.
        /// </summary>
        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> conflictingActionsResolver)
        {
            ConflictResolver = conflictingActionsResolver;
        }

        public void OperationFilter<TFilter>() where TFilter : IOperationFilter, new()
        {
            OperationFilters.Add(new TFilter());
        }
    }

    public class SwaggerUiConfig
    {
        internal SwaggerUiConfig()
        {
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _docsConfig;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            _httpConfig = httpConfig;
            _docsConfig = docsConfig;
        }

        /// <summary>
        /// Real Swashbuckle serves the interactive swagger-ui page and its assets under swagger/ui
        /// and applies the UI settings. This stub ignores the configuration object and maps only
        /// swagger/ui/index, which answers a plain HTML list of operations.
        /// </summary>
        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            configure?.Invoke(new SwaggerUiConfig());

            _httpConfig.Routes.MapHttpRoute(
                "swagger_ui",
                "swagger/ui/index",
                null,
                null,
                new SwaggerUiHandler(_httpConfig, _docsConfig));
        }
    }

    internal class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _config;

        public SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            _httpConfig = httpConfig;
            _config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var apiVersion = request.GetRouteData().Values["apiVersion"]?.ToString();
            if (apiVersion != _config.Version)
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));

            var rootUrl = request.RequestUri.GetLeftPart(UriPartial.Authority) + request.GetRequestContext().VirtualPathRoot;
            var swagger = new SwaggerGenerator(_httpConfig.Services.GetApiExplorer(), _config).GetSwagger(rootUrl, apiVersion);
            var json = JsonConvert.SerializeObject(swagger, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            });
        }
    }

    internal class SwaggerUiHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _config;

        public SwaggerUiHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            _httpConfig = httpConfig;
            _config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
                .Append(WebUtility.HtmlEncode(_config.Title)).Append("</title></head><body><h1>")
                .Append(WebUtility.HtmlEncode(_config.Title)).Append("</h1><p><a href=\"../docs/")
                .Append(WebUtility.HtmlEncode(_config.Version)).Append("\">Swagger document</a></p><ul>");
            foreach (var description in _httpConfig.Services.GetApiExplorer().ApiDescriptions
                .OrderBy(d => d.RelativePath).ThenBy(d => d.HttpMethod.Method))
            {
                html.Append("<li>").Append(description.HttpMethod.Method).Append(" /")
                    .Append(WebUtility.HtmlEncode(description.RelativePath)).Append("</li>");
            }
            html.Append("</ul></body></html>");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(html.ToString(), Encoding.UTF8, "text/html")
            });
        }
    }
}
