// Stand-in for OsmMailer.SMS.Plivo.PlivoSmsSender and OsmMailer.SMS.Plivo.Models.PlivoMessage (the
// maker's SMS client, not in this repository), as EmailHelper.SendPlivoSMS uses them. It sends the
// message the way Plivo's message API takes it: POST {base}/v1/Account/{authId}/Message/ with basic
// authentication and a JSON body {src, dst, text, type}, dst being the numbers joined by "<".
// The base address is the app setting PLIVO_API_URL (this machine: the outside-services stand-in).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using OsmMailer.SMS.Plivo.Models;

namespace OsmMailer.SMS.Plivo.Models
{
    public class PlivoMessage
    {
        public PlivoMessage(string text, List<string> destinations, string type, string source)
        {
            Text = text;
            Destinations = destinations ?? new List<string>();
            Type = type;
            Source = source;
        }

        public string Text { get; private set; }
        public List<string> Destinations { get; private set; }
        public string Type { get; private set; }
        public string Source { get; private set; }
    }
}

namespace OsmMailer.SMS.Plivo
{
    public class PlivoSmsSender
    {
        private readonly string _authId;
        private readonly string _authToken;

        public PlivoSmsSender(string authId, string authToken)
        {
            _authId = authId;
            _authToken = authToken;
        }

        /// <summary>True when the message API accepted the message (a 2xx answer).</summary>
        public bool SendSms(PlivoMessage message)
        {
            string baseUrl = ConfigurationManager.AppSettings["PLIVO_API_URL"];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ConfigurationErrorsException("PLIVO_API_URL is not set");
            }

            var body = JsonConvert.SerializeObject(new
            {
                src = message.Source,
                dst = string.Join("<", message.Destinations),
                text = message.Text,
                type = message.Type
            });

            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post,
                    baseUrl.TrimEnd('/') + "/v1/Account/" + Uri.EscapeDataString(_authId ?? string.Empty) + "/Message/");
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes((_authId ?? string.Empty) + ":" + (_authToken ?? string.Empty))));
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (var response = client.SendAsync(request).GetAwaiter().GetResult())
                {
                    return response.IsSuccessStatusCode;
                }
            }
        }
    }
}
