/*
 * Talks to a Superset server over HTTP for the embedded dashboards. One shared instance caches a
 * service-account access token. MintGuestTokenAsync gets that token through AccessTokenAsync and
 * posts the guest-token request with it; on a 401 it signs in again once and retries.
 * GetAsGuestAsync and PostAsGuestAsync send dashboard calls that carry only the guest token. Every
 * response goes through ReadAsync, which throws on a non-success status and otherwise parses the
 * body as a JSON object; the base URL is read from configuration on each call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The Superset server the embedded dashboards come from (SUPERSET_URL): guest tokens are minted
    /// with the service account (SUPERSET_USERNAME / SUPERSET_PASSWORD, signed in once and again
    /// when Superset refuses the access token), and the dashboard endpoints are called as the guest
    /// (X-GuestToken). A call Superset does not answer with success throws.
    /// </summary>
    public sealed class SupersetClient
    {
        /// <summary>
        /// The constructor is private, so every caller shares this instance's cached access token
        /// and its lock.
        /// </summary>
        public static readonly SupersetClient Instance = new SupersetClient();

        /// <summary>
        /// One HttpClient for the process. Its own timeout is disabled so that each call sets its
        /// own limit through a CancellationTokenSource.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Allows one sign-in at a time, so concurrent callers wait for a single login instead of
        /// each posting their own, and _accessToken is only read and written under it.
        /// </summary>
        private readonly SemaphoreSlim _loginLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The cached service-account token; null until the first successful login.
        /// </summary>
        private string _accessToken;

        private SupersetClient()
        {
        }

        public async Task<string> MintGuestTokenAsync(SupersetGuestTokenRequest request)
        {
            // At most two tries. Attempt 0 uses the cached token, and a 401 on it makes attempt 1
            // sign in again. A 401 on attempt 1 reaches ReadAsync and throws.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string accessToken = await AccessTokenAsync(attempt > 0).ConfigureAwait(false);
                // The request is built anew in each iteration because an HttpRequestMessage can
                // only be sent once.
                var message = new HttpRequestMessage(HttpMethod.Post, Url("/api/v1/security/guest_token/"))
                {
                    Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")
                };
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // After MetadataTimeout (15 seconds) the send is cancelled, which surfaces as an
                // exception to the caller.
                using (var cts = new CancellationTokenSource(SupersetMobileOptions.MetadataTimeout))
                using (var response = await Http.SendAsync(message, cts.Token).ConfigureAwait(false))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
                    {
                        continue;
                    }
                    // A success body without a "token" property gives null.
                    return (string)(await ReadAsync(response).ConfigureAwait(false))["token"];
                }
            }
            return null;
        }

        /// <summary>
        /// The caller picks the timeout, for example MetadataTimeout or QueryTimeout.
        /// </summary>
        public async Task<JObject> GetAsGuestAsync(string path, string guestToken, TimeSpan timeout)
        {
            return await SendAsGuestAsync(new HttpRequestMessage(HttpMethod.Get, Url(path)), guestToken, timeout).ConfigureAwait(false);
        }

        /// <summary>
        /// body must not be null; it is sent as compact JSON.
        /// </summary>
        public async Task<JObject> PostAsGuestAsync(string path, string guestToken, JObject body, TimeSpan timeout)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, Url(path))
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };
            return await SendAsGuestAsync(message, guestToken, timeout).ConfigureAwait(false);
        }

        /// <summary>
        /// No service-account Authorization header is added here, so Superset sees only
        /// X-GuestToken. The token source cancels the whole send, which by default includes
        /// buffering the response body.
        /// </summary>
        private static async Task<JObject> SendAsGuestAsync(HttpRequestMessage message, string guestToken, TimeSpan timeout)
        {
            message.Headers.Add("X-GuestToken", guestToken);
            using (var cts = new CancellationTokenSource(timeout))
            using (var response = await Http.SendAsync(message, cts.Token).ConfigureAwait(false))
            {
                return await ReadAsync(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// When renew is true a new login runs even if a token is cached. A failed login throws
        /// from ReadAsync and keeps the previous token. The finally releases the lock in every
        /// case.
        /// </summary>
        private async Task<string> AccessTokenAsync(bool renew)
        {
            await _loginLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_accessToken != null && !renew)
                {
                    return _accessToken;
                }
                // "db" signs in against Superset's own user store, and refresh false asks for no
                // refresh token.
                var login = new JObject
                {
                    ["username"] = AppConfig.Get("SUPERSET_USERNAME"),
                    ["password"] = AppConfig.Get("SUPERSET_PASSWORD"),
                    ["provider"] = "db",
                    ["refresh"] = false
                };
                var message = new HttpRequestMessage(HttpMethod.Post, Url("/api/v1/security/login"))
                {
                    Content = new StringContent(login.ToString(Formatting.None), Encoding.UTF8, "application/json")
                };
                using (var cts = new CancellationTokenSource(SupersetMobileOptions.MetadataTimeout))
                using (var response = await Http.SendAsync(message, cts.Token).ConfigureAwait(false))
                {
                    // Stored before returning, so the next caller reuses it without signing in.
                    _accessToken = (string)(await ReadAsync(response).ConfigureAwait(false))["access_token"];
                    return _accessToken;
                }
            }
            finally
            {
                _loginLock.Release();
            }
        }

        private static async Task<JObject> ReadAsync(HttpResponseMessage response)
        {
            // The body is read before the status check so that the exception message carries
            // Superset's answer. A success body that is not a JSON object makes JObject.Parse
            // throw.
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException("Superset answered " + (int)response.StatusCode + ": " + body);
            }
            return JObject.Parse(body);
        }

        private static string Url(string path)
        {
            // Trailing slashes are trimmed, so a base ending in "/" joined to
            // "/api/v1/security/login" gives a single slash. A missing setting leaves only the
            // path.
            return (AppConfig.Get("SUPERSET_URL") ?? string.Empty).TrimEnd('/') + path;
        }
    }

    /// <summary>How long the mobile embed endpoints wait for Superset and keep its answers.</summary>
    public static class SupersetMobileOptions
    {
        /// <summary>
        /// Bounds the login and guest-token calls in SupersetClient.
        /// </summary>
        public static readonly TimeSpan MetadataTimeout = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan DashboardTtl = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan FiltersTtl = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan ChartDataTtl = TimeSpan.FromMinutes(2);
    }
}
