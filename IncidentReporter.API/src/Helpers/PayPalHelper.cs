/*
 * Fetches an order from the PayPal REST API. GetOrderDetails sends a GET to
 * /v2/checkout/orders/{orderNumber} with a Bearer token and deserialises the JSON reply into
 * PayPalOrderResponse. GetAccessToken obtains that token through the OAuth2 client-credentials
 * grant. Both methods set TLS 1.2 process-wide through ServicePointManager. Any failure while
 * fetching the order is logged and yields null. The small classes at the end use snake_case
 * property names so Json.NET maps the response fields to them directly.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    public class PayPalHelper
    {
        private string _apiUrl = string.Empty;
        private string _accessToken = string.Empty;
        private string _clientId = string.Empty;
        private string _secret = string.Empty;
        private ILogger _logger = LogManager.GetCurrentClassLogger();

        public PayPalHelper(string apiUrl, string clientId, string secret)
        {
            _apiUrl = apiUrl;
            _clientId = clientId;
            _secret = secret;
        }

        public PayPalOrderResponse GetOrderDetails(string orderNumber)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create($"{_apiUrl}/v2/checkout/orders/{orderNumber}");
                req.Method = "GET";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                // The token is fetched before the request is sent, so a failure while getting the
                // token is caught by the same handler and also gives null.
                req.Headers["Authorization"] = $"Bearer {GetAccessToken()}";

                string json = string.Empty;

                // HttpWebRequest throws WebException for error status codes, so an HTTP error
                // likewise ends in the catch block with a null result.
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    var responseStream = response.GetResponseStream();
                    var reader = new StreamReader(responseStream);
                    json = reader.ReadToEnd();
                    reader.Close();
                    responseStream.Close();
                }

                if (!string.IsNullOrWhiteSpace(json))
                {
                    return JsonConvert.DeserializeObject<PayPalOrderResponse>(json);
                }
            }
            catch (Exception error)
            {
                _logger.Error("Error while obtaining payment record from paypal.");
                _logger.Error(error.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns _accessToken when it is non-blank. Otherwise it posts
        /// grant_type=client_credentials to /v1/oauth2/token relative to _apiUrl, using HTTP Basic
        /// credentials, and blocks on the async calls. An empty response body yields an empty
        /// string.
        /// </summary>
        private string GetAccessToken()
        {
            if (!string.IsNullOrWhiteSpace(_accessToken))
            {
                return _accessToken;
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var formFormat = new Dictionary<string, string>() { { "grant_type", "client_credentials" } };

            var authString = $"{_clientId}:{_secret}";
            // The ISO-8859-1 bytes of "clientId:secret" are Base64-encoded to form the Basic
            // authorization value.
            var authStringBase64Encoded = Encoding.GetEncoding("iso-8859-1").GetBytes(authString);

            var req = new HttpRequestMessage(HttpMethod.Post, "/v1/oauth2/token");
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authStringBase64Encoded));
            req.Content = new FormUrlEncodedContent(formFormat);

            var client = new HttpClient { BaseAddress = new Uri(_apiUrl), Timeout = TimeSpan.FromSeconds(30) };

            // Blocking on Result surfaces network failures as AggregateException, which propagates
            // to GetOrderDetails and its catch block.
            var task = client.SendAsync(req);
            var response = task.Result;
            var json = response.Content.ReadAsStringAsync().Result;

            if (!string.IsNullOrWhiteSpace(json))
            {
                PayPalAuthResponse objToken = JsonConvert.DeserializeObject<PayPalAuthResponse>(json);
                return objToken.access_token;
            }

            return string.Empty;
        }
    }

    public class PayPalAmount
    {
        /// <summary>
        /// The JSON amount value is read into a double.
        /// </summary>
        public double value { get; set; }
        public string currency_code { get; set; }
    }

    public class PayPalOrderResponse
    {
        public string id { get; set; }
        public List<PayPalPurchaseUnit> purchase_units { get; set; }
        public string status { get; set; }
    }

    public class PayPalPurchaseUnit
    {
        public PayPalAmount amount { get; set; }
    }

    public class PayPalAuthResponse
    {
        public string access_token { get; set; }
        public string nonce { get; set; }
    }
}
