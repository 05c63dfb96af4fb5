/*
 * Sends JSON requests to the image-description service through one HttpClient and turns failed
 * calls into LorviRioApiException. Each verb method serializes its input if it has one, sends the
 * request and keeps the response text. On a success status that text is deserialized into T. On a
 * failure status the HttpRequestException is caught and replaced by LorviRioApiException, whose
 * message DetailOrBody picks from the body. The client is the only state the methods share.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using System.Web;
using System;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Carries the image-description service's HTTP status together with its error text.
    /// </summary>
    public class LorviRioApiException : Exception
    {
        /// <summary>
        /// The message holds the error text, and this holds the status of the failed response, such
        /// as 404 or 500.
        /// </summary>
        public HttpStatusCode StatusCode { get; }
        public LorviRioApiException(HttpStatusCode statusCode, string content) : base(content)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Every method reads the body before checking the status so that, on failure, the service's
    /// "detail" message can be put into the exception.
    /// </summary>
    public class LorviRioApiHelper
    {
        /// <summary>
        /// One client serves every call on every thread; it has no base address, so each url passed
        /// in must be absolute.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        public static async Task<T> GetAsync<T>(string url)
        {
            var response = await client.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            try
            {
                // Only a status outside 200–299 leads to the catch below; a JsonException from
                // deserializing a success body reaches the caller unchanged.
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (HttpRequestException)
            {
                throw new LorviRioApiException(response.StatusCode, DetailOrBody(content));
            }
        }

        // The "detail" field of an error body, or the raw body when it has none or is not a JSON
        // object.
        private static string DetailOrBody(string body)
        {
            // For {"detail":"Image too large"} the result is "Image too large"; for {"error":"x"}
            // it is the whole body; plain text such as Bad Gateway fails to parse and is returned
            // as it is.
            try { return JsonConvert.DeserializeObject<JObject>(body)?["detail"]?.ToString() ?? body; }
            catch (JsonException) { return body; }
        }
        public static async Task<T> PostAsync<T>(string url, object data)
        {
            // Request bodies are sent with camelCase property names, while responses are read with
            // the default property matching.
            var jsonSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            // A property OrderId is sent as "orderId"; this resolver camel-cases dictionary keys
            // as well.
            var json = JsonConvert.SerializeObject(data, jsonSettings);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync(url, content);
            var result = await response.Content.ReadAsStringAsync();
            try
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(result);
            }
            catch (HttpRequestException)
            {
                throw new LorviRioApiException(response.StatusCode, DetailOrBody(result));
            }
        }
        /// <summary>
        /// Works like PostAsync except for the HTTP verb.
        /// </summary>
        public static async Task<T> PutAsync<T>(string url, object data)
        {
            var jsonSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            var json = JsonConvert.SerializeObject(data, jsonSettings);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PutAsync(url, content);
            var result = await response.Content.ReadAsStringAsync();
            try
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(result);
            }
            catch (HttpRequestException)
            {
                throw new LorviRioApiException(response.StatusCode, DetailOrBody(result));
            }
        }
        /// <summary>
        /// Sends no body and handles errors as GetAsync does.
        /// </summary>
        public static async Task<T> DeleteAsync<T>(string url)
        {
            var response = await client.DeleteAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            try
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (HttpRequestException)
            {
                throw new LorviRioApiException(response.StatusCode, DetailOrBody(content));
            }
        }
    }
}
