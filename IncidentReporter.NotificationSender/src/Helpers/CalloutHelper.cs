/*
 * Places a voice call through a notification gateway. SendTwilioCallOut pulls four values from an
 * arbitrary args object by reflection, escapes them into spoken XML text, and wraps them with the
 * configured caller number and provider id in a payload. That payload is serialized to JSON and
 * handed to SendAlratecXCallOut, which POSTs it with an API key header. Both public methods catch
 * every exception, log it and return false, so callers only ever see a bool. They need the gateway
 * settings in the app configuration; a missing or non-numeric provider id makes int.Parse throw,
 * which ends in false.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Net;
using System.IO;
using NLog;
using IncidentReporter.API.Handlers;
using IncidentReporter.NotificationSender.Models;
using System.Security;
using System.Text;

namespace IncidentReporter.NotificationSender.Helpers
{
    public class CalloutHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public static bool SendTwilioCallOut(
            object args,
            string mobileNumber,
            string url = null,
            string twiml = null)
        {
            try
            {
                // Whitespace-only numbers are rejected here before any gateway call, with false as
                // the result.
                if (string.IsNullOrWhiteSpace(mobileNumber))
                {
                    _logger.Info("No phone number provided.");
                    return false;
                }

                // A property that is absent, or an args value that is null, yields an empty string
                // rather than an error, so the call still goes out with blank fields in the spoken
                // text.
                var userName = GetValueFromArgs(args, "UserName");
                var incidentUid = GetValueFromArgs(args, "IncidentUId");
                var divisionName = GetValueFromArgs(args, "DivisionName");
                var site = GetValueFromArgs(args, "Site");

                // Values are XML-escaped because they are placed inside the TwiML Say element.
                var twimlXml = 
                $"<Response><Say>This call is from Telmevo. " +
                $"Hello {SecurityElement.Escape(userName)}, A ticket has been escalated to you, "+
                $"Ticket UID : {SecurityElement.Escape(incidentUid)}, Ticket Category: {SecurityElement.Escape(divisionName)}, Site: {SecurityElement.Escape(site)} , "+
                $"Thank you for your attention.</Say></Response>";

                var payload = new CallOutDBO
                {
                    ProviderId =int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-TWILIO_CALL_PROVIDER_ID"]),
                    Data = new CallOutData
                    {
                        From = ConfigurationManager.AppSettings["TWILIO_CALL_Number"],
                        To = mobileNumber,
                        Url = string.IsNullOrWhiteSpace(url) ? string.Empty : url,
                        Twiml = !string.IsNullOrWhiteSpace(url) ? string.Empty : (string.IsNullOrWhiteSpace(twiml) ? twimlXml : twiml)
                    }
                };

                var requestBody = JsonConvert.SerializeObject(payload);
                // The logged body includes the phone number and user name at Warn level.
                _logger.Warn("Alratec-x Twilio call payload: " + requestBody);

                // The gateway result is passed back unchanged, so false covers both a rejected
                // request and a network failure.
                return SendAlratecXCallOut(requestBody);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending Twilio call.");
                _exceptionLogger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// GetProperty matches only public instance properties and is case-sensitive, so anonymous
        /// objects work but a property spelled "userName" is not found.
        /// </summary>
        private static string GetValueFromArgs(object args, string propertyName)
        {
            try
            {
                var prop = args.GetType().GetProperty(propertyName);
                if (prop != null)
                {
                    // Null property values become empty; NUL, CR, LF and backslashes are removed
                    // before the value reaches the call text.
                    return (prop.GetValue(args)?.ToString() ?? string.Empty)
                        .Replace("\0", "") // Null char
                        .Replace("\r", "") // Carriage return
                        .Replace("\n", "") // Newline
                        .Replace("\\", ""); // Backslash
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error extracting property '{propertyName}' from args: {ex.Message}");
            }

            return string.Empty;
        }

        public static bool SendAlratecXCallOut(string requestBody)
        {
            try
            {
                // UTF-8 keeps non-ASCII characters in names or sites intact.
                byte[] data = Encoding.UTF8.GetBytes(requestBody);
                // Like the protocol setting below, this applies to the whole process: later
                // requests send headers first and wait for a 100 Continue reply before the body.
                ServicePointManager.Expect100Continue = true;
                // Sets process-wide protocol settings, affecting every later request in the
                // process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The two settings are joined with no separator, so the slash between base address
                // and route must already be in one of them.
                string url = ConfigurationManager.AppSettings["ALRATEC-X-URL"] + ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"];
                string connApiKey = AppConfig.Get("ALRATEC-X-SERVER_API_KEY");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Headers["x-api-key"] = connApiKey;
                request.Accept = "application/json";

                // The body length is known in full before writing, so the whole JSON is sent in
                // one write and the request goes out when GetResponse is called.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // GetResponse throws on non-success status codes, so reaching this line means the
                // gateway accepted the request.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    _logger.Debug("Alratec-x CallOut has been successfully sent.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending Alratec-x CallOut.");
                _exceptionLogger.Error(ex);
            }

            return false;
        }
    }
}
