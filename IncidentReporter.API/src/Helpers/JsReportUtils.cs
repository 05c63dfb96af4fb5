/*
 * Posts report data to a JSReport server's /render endpoint and returns the rendered bytes.
 * RenderPdfAsync and RenderImageAsync are thin wrappers over one shared RenderAsync. The base URL,
 * API key and timeout come from app configuration. A missing template reference or a missing
 * setting throws InvalidOperationException before any request is made. Non-success responses and
 * empty bodies also throw.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    public static class JsReportUtils
    {
        /// <summary>
        /// Returns the bytes without checking the content type, unlike RenderImageAsync.
        /// </summary>
        public static async Task<byte[]> RenderPdfAsync(
            JsReportTemplateReference templateReference,
            JObject normalizedData)
        {
            JsReportRenderResult renderedResponse = await RenderAsync(templateReference, normalizedData).ConfigureAwait(false);
            return renderedResponse.Bytes;
        }

        public static async Task<byte[]> RenderImageAsync(
            JsReportTemplateReference templateReference,
            JObject normalizedData)
        {
            JsReportRenderResult renderedResponse = await RenderAsync(templateReference, normalizedData).ConfigureAwait(false);

            // A missing Content-Type header counts as failure here, the same as any media type
            // that does not start with "image/".
            if (renderedResponse.ContentType == null ||
                !renderedResponse.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"JSReport returned '{renderedResponse.ContentType ?? "unknown content type"}' instead of an image. " +
                    $"Check the template's recipe is chrome-image.");
            }

            return renderedResponse.Bytes;
        }

        private static async Task<JsReportRenderResult> RenderAsync(
            JsReportTemplateReference templateReference,
            JObject normalizedData)
        {
            if (templateReference == null || !templateReference.HasReference)
            {
                throw new InvalidOperationException("JSReport template reference is missing.");
            }

            string baseUrl = AppConfig.Get("JSREPORT_BASE_URL");
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException("Configuration missing: JSREPORT_BASE_URL");
            }

            string apiKey = AppConfig.Get("JSREPORT_API_KEY");
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("Configuration missing: JSREPORT_API_KEY");
            }

            string renderUrl = baseUrl.TrimEnd('/') + "/render";

            // Null data is sent as an empty object so the request body always has a "data" field.
            JObject renderRequest = new JObject
            {
                ["template_id"] = templateReference.TemplateId,
                ["data"] = normalizedData ?? new JObject()
            };

            // The "version" field is added only when a version is set. Otherwise the request
            // carries just the template id.
            if (templateReference.Version.HasValue)
            {
                renderRequest["version"] = templateReference.Version.Value;
            }

            // The timeout applies to the whole request, including reading the body.
            int timeoutSeconds = ResolveTimeoutInSeconds();

            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                client.DefaultRequestHeaders.Add("x-api-key", apiKey);

                using (StringContent content = new StringContent(renderRequest.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                {
                    HttpResponseMessage response = await client.PostAsync(renderUrl, content).ConfigureAwait(false);
                    // The body is read before the status check so that a failed render's server
                    // text can go into the exception message.
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        string errorText = Encoding.UTF8.GetString(bytes ?? new byte[0]);
                        throw new InvalidOperationException(
                            $"JSReport render failed. Status: {(int)response.StatusCode}. Response: {errorText}");
                    }

                    if (bytes == null || bytes.Length == 0)
                    {
                        throw new InvalidOperationException("JSReport returned an empty PDF response.");
                    }

                    return new JsReportRenderResult
                    {
                        Bytes = bytes,
                        ContentType = response.Content.Headers.ContentType?.MediaType
                    };
                }
            }
        }

        private class JsReportRenderResult
        {
            public byte[] Bytes { get; set; }
            public string ContentType { get; set; }
        }

        /// <summary>
        /// Missing, non-numeric, zero or negative values fall back to 120 seconds. For example,
        /// "abc" gives 120, "0" gives 120 and "45" gives 45.
        /// </summary>
        private static int ResolveTimeoutInSeconds()
        {
            string configuredTimeout = AppConfig.Get("JSREPORT_TIMEOUT_SECONDS");
            return int.TryParse(configuredTimeout, out int timeoutInSeconds) && timeoutInSeconds > 0
                ? timeoutInSeconds
                : 120;
        }
    }
}
