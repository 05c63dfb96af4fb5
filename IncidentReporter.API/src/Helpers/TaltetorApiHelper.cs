/*
 * Calls the access-control service through four generic verb helpers and ValidateAccess. The
 * helpers share one HttpClient and deserialize JSON bodies into T. They check the status before
 * reading the body, so the text of an error response is dropped. ValidateAccess builds its own
 * client from the TALTETOR_API_URL app setting on each call and waits for the answer. It maps a
 * 200 response to the flag the service returns and a 401 to false.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using System.Web;
using System;
using System.Configuration;

using System.Threading.Tasks;
using IncidentReporter.API.Models;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Wraps calls to the access-control service; the generic methods throw HttpRequestException on
    /// any non-success status.
    /// </summary>
    public class TaltetorApiHelper
    {
        
        /// <summary>
        /// Shared by the generic helpers; it has no base address, so their urls must be absolute.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        public static async Task<T> GetAsync<T>(string url)
        {
            var response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(content);
        }
        public static async Task<T> PostAsync<T>(string url, object data)
        {
            // Default settings keep the declared property names, so OrderId goes out as OrderId,
            // unlike the camelCase names of the other helper.
            var json = JsonConvert.SerializeObject(data);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(result);
        }
        public static async Task<T> PutAsync<T>(string url, object data)
        {
            var json = JsonConvert.SerializeObject(data);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PutAsync(url, content);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(result);
        }
        public static async Task<T> DeleteAsync<T>(string url)
        {
            var response = await client.DeleteAsync(url);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(content);
        }
        /// <summary>
        /// The call is synchronous: it blocks on Result, so it must not run where
        /// blocking an async context can deadlock.
        /// </summary>
        public static Boolean ValidateAccess(int roleId, int? moduleId, string moduleName, int? read, int? create, int? update)
        {
            // A missing key gives null, and new Uri(null) then throws ArgumentNullException; the
            // value must be an absolute URI.
            string MimetoURL = ConfigurationManager.AppSettings["TALTETOR_API_URL"];
            HttpClientHandler handler = new HttpClientHandler();
            // The client and its handler exist only for this call and are disposed when the using
            // block ends.
            using (HttpClient client = new HttpClient(handler))
            {
                client.BaseAddress = new Uri(MimetoURL);
                // A slower reply cancels the request, and Result then throws an AggregateException
                // that wraps the cancellation.
                client.Timeout = TimeSpan.FromSeconds(30);
                HttpResponseMessage Res;
                // For roleId 3, moduleId 7, moduleName Reports, read 1 and the others null, the
                // request path is
                // /api/access-control/modules/validate-access/roles/3?moduleId=7&moduleName=Reports&read=1&create=&update=.
                Task<HttpResponseMessage> task = null;
                // The module name goes into the query string without encoding, and null ids become
                // empty values.
                task = client.GetAsync($"/api/access-control/modules/validate-access/roles/{roleId}?moduleId={moduleId}&moduleName={moduleName}&read={read}&create={create}&update={update}");


                // The body is read inside this block, before the response is disposed.
                using (Res = task.Result)
                {
                    var responseBody = Res.Content.ReadAsStringAsync().Result;
                    if (Res.StatusCode == HttpStatusCode.OK)
                    {
                        // A 200 response carries the verdict in Data, 401 means access is denied, and any
                        // other status throws.
                        return JsonConvert.DeserializeObject<MimetoBaseResponse<bool>>(responseBody).Data;
                    }
                    if (Res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 from the service counts as a denial. Any other status, such as 403
                        // or 500, throws a plain Exception that leaves out the response body.
                        return false;
                    }
                    else { throw new Exception("Error returned from access module"); }
                }
            }

        }
    }
}
