/*
 * Sends HTTP requests through one process-wide HttpClient and turns JSON response bodies into
 * typed objects. The static constructor runs once, before the first call. It forces TLS 1.2, sets
 * a 30-second timeout and a default Accept of application/json, and registers disposal of the
 * client and handler at process exit. SendRequestAsync builds a fresh request per call, copies
 * caller headers and attaches either multipart form data or a JSON body. Callers then pass the
 * returned response to DeserializeHttpResponseAsync.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Helpers
{
    public class HttpRequestHelper
    {
        private static readonly HttpClientHandler _httpClientHandler;
        private static readonly HttpClient _httpClient;

        static HttpRequestHelper()
        {
            // This assignment is process-wide, so it changes the protocol for every
            // ServicePointManager-based connection in the process, not only this client.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

            _httpClientHandler = new HttpClientHandler();

            // Passing false means disposing the client leaves the handler alive, so the
            // ProcessExit handler disposes both explicitly.
            _httpClient = new HttpClient(_httpClientHandler, false)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            _httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                _httpClient.Dispose();
                _httpClientHandler.Dispose();
            };
        }

        public static async Task<HttpResponseMessage> SendRequestAsync(
            string url,
            HttpMethod method,
            Dictionary<string, string> headers = null,
            object jsonPayload = null,
            bool convertJsonPayloadToCamelCase = false,
            MultipartFormDataContent formData = null)
        {
            // Disposing the request also disposes its content, so a formData object passed in
            // cannot be reused after the call. The returned response is not disposed here and
            // belongs to the caller.
            using (var request = new HttpRequestMessage(method, url))
            {
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        // The boolean result is ignored. A header the request-header collection
                        // refuses, such as a content header like Content-Type, is dropped
                        // silently.
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                // Form data wins over jsonPayload: if both are given, the JSON payload is never
                // serialized.
                if (formData != null)
                {
                    request.Content = formData;
                }
                else if (jsonPayload != null)
                {
                    var json = string.Empty;

                    if (convertJsonPayloadToCamelCase)
                    {
                        var jsonSettings = new JsonSerializerSettings();
                        // OverrideSpecifiedNames makes even names fixed with JsonProperty
                        // camel-cased, while ProcessDictionaryKeys false keeps dictionary keys as
                        // written. For example, property UserName becomes userName but key
                        // "UserName" in a dictionary stays unchanged.
                        jsonSettings.ContractResolver = new DefaultContractResolver
                        {
                            NamingStrategy = new CamelCaseNamingStrategy
                            {
                                ProcessDictionaryKeys = false,
                                OverrideSpecifiedNames = true
                            }
                        };

                        json = JsonConvert.SerializeObject(jsonPayload, jsonSettings);
                    }
                    else
                    {
                        json = JsonConvert.SerializeObject(jsonPayload);
                    }

                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                // ✅ IMPORTANT: ConfigureAwait prevents deadlocks
                return await _httpClient
                    .SendAsync(request)
                    .ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Reads the whole body as text regardless of status code, so an error body is deserialized
        /// the same way. An empty body yields null.
        /// </summary>
        public static async Task<T> DeserializeHttpResponseAsync<T>(HttpResponseMessage httpResponse) where T : class
        {
            var content = await httpResponse.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(content);
        }
    }
}
