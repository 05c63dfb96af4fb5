using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using System.Configuration;
using IncidentReporter.API.Handlers;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Members the other parts of UsersBLL call that the first commit does not hold, written from
    /// their callers: the user export's column helpers, a company's short code, and the module type
    /// helpers of the user's module associations.
    /// </summary>
    public sealed partial class UsersBLL
    {
        /// <summary>One column of the user export: its header and how a user's cell is read (the second argument is the organisation's time zone).</summary>
        private sealed class ColumnDefinition
        {
            public string Header { get; }
            public Func<UserDBO, string, object> Value { get; }

            public ColumnDefinition(string header, Func<UserDBO, string, object> value)
            {
                Header = header;
                Value = value;
            }
        }

        /// <summary>A date column shown in the organisation's local time in the export date format; empty when no date.</summary>
        private static ColumnDefinition CreateDateColumn(string header, Func<UserDBO, DateTime?> getDate, string dateFormat)
        {
            return new ColumnDefinition(header, (u, timeZone) =>
            {
                var date = getDate(u);
                if (!date.HasValue)
                    return string.Empty;
                var local = string.IsNullOrWhiteSpace(timeZone) ? date.Value : TimeConverter.LocalTime(date.Value, timeZone);
                return Utils.FormatDateTime(local, dateFormat);
            });
        }

        /// <summary>A name as exported: trimmed, inner runs of white space made one space.</summary>
        private static string CleanName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            return Regex.Replace(name.Trim(), @"\s+", " ");
        }

        private static string GetUserStatus(bool? isActiveUser)
        {
            return isActiveUser == true ? "Active" : "Inactive";
        }

        /// <summary>A company's short code from its name: the initials of its words, upper case (the first three letters for a one-word name).</summary>
        private static string CreateShortCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            var words = Regex.Split(name.Trim(), @"[^A-Za-z0-9]+").Where(w => w.Length > 0).ToList();
            if (words.Count == 0)
                return string.Empty;
            var code = words.Count == 1
                ? words[0].Substring(0, Math.Min(3, words[0].Length))
                : string.Concat(words.Select(w => w[0]));
            return code.ToUpperInvariant();
        }
            /// <summary>
        /// The WhatsApp message carrying a one-time password: the notification gateway's 360Dialog
        /// template message (as VisitorManagementBll builds its PWA link), template
        /// OTP_WHATSAPP_TEMPLATE_NAME with the code as its one body parameter.
        /// </summary>
        public string BuildOtpWhatsappPayload(string fullPhone, string otp)
        {
            int channelId = Convert.ToInt32(ConfigurationManager.AppSettings["ALRATEC-X-360WA_PROVIDER_ID"]);
            var payload = new
            {
                channelId = channelId,
                message = new
                {
                    to = fullPhone.Replace("+", string.Empty),
                    channel = "whatsapp",
                    type = "template",
                    template = new
                    {
                        @namespace = AppConfig.Get("360_DIALOG_NAME_SPACE"),
                        name = ConfigurationManager.AppSettings["OTP_WHATSAPP_TEMPLATE_NAME"],
                        language = new { policy = "deterministic", code = "en" },
                        components = new object[]
                        {
                            new
                            {
                                type = "body",
                                sub_type = default(string),
                                parameters = new object[] { new { type = "text", text = otp } }
                            }
                        }
                    }
                }
            };
            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>Posts a message payload to the notification gateway (ALRATEC-X-URL + ALRATEC-X-NOTIFICATIONS_ROUTE); true when it took it.</summary>
        public bool SendMessage(string payload)
        {
            try
            {
                var client = new RestClient { BaseUrl = new Uri(ConfigurationManager.AppSettings["ALRATEC-X-URL"]) };
                var request = new RestRequest(ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"], Method.POST);
                request.AddHeader("x-api-key", AppConfig.Get("ALRATEC-X-SERVER_API_KEY"));
                request.AddParameter("application/json; charset=utf-8", payload, ParameterType.RequestBody);
                request.RequestFormat = DataFormat.Json;
                var result = client.Execute(request);
                _logger.Info("Message gateway answered {0}", (int)result.StatusCode);
                return result.IsSuccessful;
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex);
                return false;
            }
        }
    }
}
