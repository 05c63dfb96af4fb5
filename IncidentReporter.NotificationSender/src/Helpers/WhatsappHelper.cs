/*
 * Sends WhatsApp messages in three ways: plain text posted to the 360_DIALOG_URL endpoint,
 * templates posted to the Alratec-x notifications route, and Twilio messages sent through a client
 * whose requests are redirected to TWILIO_API_URL. SendWhatsAppPlainMessage, SendWhatsAppMessage
 * and SendWhatsAppWithCustomBody check the SEND_WHATSAPP setting, build a JSON body and hand it to
 * SendMessage or SendAlratecXMessage, which perform the HTTP POST. Every public method catches its
 * own exceptions, logs them locally and through the inherited LogError, and reports failure as
 * false or null instead of throwing.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.NotificationSender.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Twilio.Clients;
using Twilio.Http;
using Twilio.Rest.Api.V2010.Account;

namespace IncidentReporter.NotificationSender.Helpers
{
    public class WhatsappHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Needs no template: the description is sent as free text in a single text message. Unlike
        /// SendWhatsAppMessage, the number is passed on without validation.
        /// </summary>
        public static bool SendWhatsAppPlainMessage(string mobileNumber, string description)
        {
            try
            {
                // Convert.ToBoolean treats a missing setting as false and "true" in any letter
                // case as true. Any other text throws a FormatException, which the catch turns
                // into a false return.
                if (!Convert.ToBoolean(ConfigurationManager.AppSettings["SEND_WHATSAPP"]))
                {
                    _logger.Warn("WhatsApp sending flag is disabled.");
                    return false;
                }

                var textBody = new
                {
                    recipient_type = "individual",
                    to = mobileNumber,
                    type = "text",
                    text = new
                    {
                        body = description
                    }
                };

                var requestBody = JsonConvert.SerializeObject(textBody).ToString();

                return SendMessage(requestBody);
            }
            catch (Exception ex)
            {
                // The fixed local line is followed by LogError, which records the exception itself
                // and may forward it, tagged with this method's name.
                _logger.Error("Error occurred while sending Message.");
                LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Builds a template message for the Alratec-x endpoint. args is any object whose public
        /// properties become the template's body variables, one per property, in the order
        /// GetProperties returns them.
        /// </summary>
        public static bool SendWhatsAppMessage(string templateName, object args, string mobileNumber, bool? isOtp = null)
        {
            try
            {
                // The number is validated before the SEND_WHATSAPP flag is checked, so an invalid
                // number is logged as info even while sending is disabled.
                if (!IsValidWhatsappNumber(mobileNumber))
                {
                    LogInfo("Invalid Mobile Number - " + mobileNumber);
                    return false;
                }
                if (!Convert.ToBoolean(ConfigurationManager.AppSettings["SEND_WHATSAPP"]))
                {
                    _logger.Warn("WhatsApp sending flag is disabled.");
                    return false;
                }

                AlratecX360WADBO messageData = new AlratecX360WADBO();
                // A missing or non-numeric provider id makes int.Parse throw; the catch logs it
                // and the method returns false.
                messageData.ProviderId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-360WA_PROVIDER_ID"]);
                messageData.Data = new WA360Args();
                messageData.Data.To = mobileNumber;
                messageData.Data.MessagingProduct = "whatsapp";
                messageData.Data.Type = "template";
                messageData.Data.Template = new WA360Template();
                messageData.Data.Template.Namespace = AppConfig.Get("360_DIALOG_NAME_SPACE");
                messageData.Data.Template.Name = templateName;
                messageData.Data.Template.Language = new WA360Language();
                messageData.Data.Template.Language.Code = "en";
                messageData.Data.Template.Language.Policy = "deterministic";
                List<WA360Component> components = new List<WA360Component>();
                WA360Component bodyComponent = new WA360Component();
                List<WA360Parameter> parameters = new List<WA360Parameter>();
                bodyComponent.Type = "body";

                // Null characters, carriage returns, line feeds and backslashes are stripped from
                // every variable value; for example, "Line1\r\nLine2" becomes "Line1Line2".
                var charactersToRemove = new string[] { "\0", "\r", "\n", "\\" };

                PropertyInfo[] props = args.GetType().GetProperties();
                String varData = string.Empty;
                foreach (var phoneProperty1 in props)
                {
                    WA360Parameter parameter1 = new WA360Parameter();
                    parameter1.Type = "text";
                    // A null property value becomes an empty parameter rather than being skipped,
                    // so the body always has as many parameters as args has properties.
                    varData = (phoneProperty1.GetValue(args) ?? "").ToString();
                    varData = charactersToRemove.Aggregate(varData, (current, character) => current.Replace(character, string.Empty));
                    parameter1.Text = varData;
                    parameters.Add(parameter1);
                }
                bodyComponent.Parameters = parameters;
                components.Add(bodyComponent);


                // A null isOtp counts as false; only true adds a URL button component at index 0.
                if (isOtp != null && isOtp.GetValueOrDefault())
                {
                    WA360Component OtpBodyComponent = new WA360Component();
                    OtpBodyComponent.Type = "button";
                    OtpBodyComponent.SubType = "url";
                    OtpBodyComponent.Index = 0;
                    OtpBodyComponent.Parameters = new List<WA360Parameter>();

                    // The button reuses every property value, so with two properties the button
                    // gets the same two parameters as the body.
                    foreach (var phoneProperty1 in props)
                    {
                        WA360Parameter parameter1 = new WA360Parameter();
                        parameter1.Type = "text";
                        varData = (phoneProperty1.GetValue(args) ?? "").ToString();
                        varData = charactersToRemove.Aggregate(varData, (current, character) => current.Replace(character, string.Empty));
                        // Apostrophes become "%" in the button text only; for example, "a'b" is
                        // sent as "a%b" in the button but unchanged in the body.
                        parameter1.Text = varData.Replace("'", "%");
                        OtpBodyComponent.Parameters.Add(parameter1);
                    }
                    components.Add(OtpBodyComponent);
                }

                messageData.Data.Template.Components = components;
                string body = JsonConvert.SerializeObject(messageData);
                // The full payload is logged at Warn level, except that OTP payloads are replaced
                // by a placeholder so their values stay out of the log.
                _logger.Warn("Alratec-x WhatsApp payload: " + (isOtp.GetValueOrDefault() ? "[OTP payload hidden]" : body));

                return SendAlratecXMessage(body);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending Message.");
                LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Unlike SendWhatsAppMessage, the caller supplies ready-made components, and the number is
        /// only checked for being blank, not validated.
        /// </summary>
        public static bool SendWhatsAppWithCustomBody(WhatsappBodyDBO info)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(info.MobileNumber))
                {
                    LogInfo("No Mobile Number passed.");
                    return false;
                }
                if (!Convert.ToBoolean(ConfigurationManager.AppSettings["SEND_WHATSAPP"]))
                {
                    _logger.Warn("WhatsApp sending flag is disabled.");
                    return false;
                }

                string nameSpace = AppConfig.Get("360_DIALOG_NAME_SPACE");
                int providerId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-360WA_PROVIDER_ID"]);

                string componentsJson = JsonConvert.SerializeObject(info.components);
                // Only components goes through the serializer. providerId is written as a bare
                // JSON number, and the mobile number, namespace and template name are inserted
                // into the string as they are.
                string requestBody = "{" +
                    $"  \"providerId\": {providerId}," +
                    "  \"data\": {" +
                    "    \"to\": \"" + info.MobileNumber + "\"," +
                    "    \"messaging_product\": \"whatsapp\"," +
                    "    \"type\": \"template\"," +
                    "    \"template\": {" +
                    "        \"namespace\": \"" + nameSpace + "\"," +
                    "        \"name\": \"" + info.TemplateName + "\"," +
                    "        \"language\": {" +
                    "            \"code\": \"en\"," +
                    "            \"policy\": \"deterministic\"" +
                    "        }," +
                    "        \"components\": " + componentsJson +
                    "    }" +
                    "   }" +
                    "}";

                // Sent through LogInfo, so the whole request body is always written locally but
                // leaves the process only when PELRIVO_LOG_LEVEL is ErrorWarningInfo.
                LogInfo($"RequestBody: {requestBody}");
                return SendAlratecXMessage(requestBody);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending Message.");
                LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Posts a ready JSON body to the 360_DIALOG_URL endpoint with the D360-API-KEY header and
        /// returns true once a response arrives.
        /// </summary>
        public static bool SendMessage(string apiBody)
        {
            try
            {
                // UTF-8, the encoding of JSON, keeps non-ASCII text of a plain message as written.
                byte[] data = new UTF8Encoding().GetBytes(apiBody);

                // Both settings live on ServicePointManager and are process-wide, so they affect
                // every later request in the process, not just this one.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["360_DIALOG_URL"]);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                webRequest.Headers["D360-API-KEY"] = AppConfig.Get("360_DIALOG_API_KEY");
                webRequest.Accept = "application/json";

                // The body must be fully written and the stream closed before GetResponse sends
                // the request and waits for the reply.
                Stream stream = webRequest.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                // An HTTP error status makes GetResponse throw a WebException, which the catch
                // turns into false. The response body is never read.
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    _logger.Debug("WhatsApp Message has been Sent");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while Whatsapp message.");
                LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Uses the same request flow as SendMessage, but against the Alratec-x URL, authenticated
        /// with the x-api-key header. The URL is formed by appending ALRATEC-X-NOTIFICATIONS_ROUTE
        /// to ALRATEC-X-URL with no separator added.
        /// </summary>
        public static bool SendAlratecXMessage(string apiBody)
        {
            try
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] data = encoding.GetBytes(apiBody);

                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["ALRATEC-X-URL"] + ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"]);
                var key = AppConfig.Get("ALRATEC-X-SERVER_API_KEY");
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json; charset=utf-8";
                webRequest.Headers["x-api-key"] = key;
                webRequest.Accept = "application/json";

                Stream stream = webRequest.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    _logger.Debug("Alratec-x WhatsApp Message has been Sent");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending Alratec-x Whatsapp message.");
                LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns the Sid Twilio assigns to the new message, or null when the send throws.
        /// </summary>
        public static string SendWhatsAppMessageUsingTwilio(CreateMessageOptions message)
        {
            try
            {
                var twilioMessage = MessageResource.Create(message, TwilioApiClient());
                _logger.Debug("Twilio WhatsApp Message has been Sent");
                return twilioMessage.Sid;
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending Twilio Whatsapp message.");
                LogError(ex);
            }
            return null;
        }

        // Twilio's library sends to its own fixed host; the requests go to TWILIO_API_URL instead (the same paths under
        // it), as the account of the TWILIO_ACCOUNT_SID and TWILIO_AUTH_TOKEN settings.
        private static ITwilioRestClient TwilioApiClient()
        {
            // A new HttpClient and handler chain is built on each call, with TwilioApiUrlHandler
            // placed in front of the default HttpClientHandler.
            var http = new System.Net.Http.HttpClient(new TwilioApiUrlHandler { InnerHandler = new System.Net.Http.HttpClientHandler() });
            return new TwilioRestClient(AppConfig.Get("TWILIO_ACCOUNT_SID"), AppConfig.Get("TWILIO_AUTH_TOKEN"), httpClient: new SystemNetHttpClient(http));
        }

        private class TwilioApiUrlHandler : System.Net.Http.DelegatingHandler
        {
            protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                // PathAndQuery starts with "/", so any trailing slash is trimmed from the setting
                // first; for example, a base of "X/" and a path of "/a?b=1" give "X/a?b=1" rather
                // than a double slash.
                request.RequestUri = new Uri(AppConfig.Get("TWILIO_API_URL").TrimEnd('/') + request.RequestUri.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>
        /// After trimming, accepts an optional leading "+" followed by 8 to 15 digits. For example,
        /// " +12345678 " passes with 8 digits, while "1234567" fails, as does a number containing
        /// spaces or dashes.
        /// </summary>
        private static bool IsValidWhatsappNumber(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
                return false;

            number = number.Trim();
            if (number.StartsWith("+"))
                number = number.Substring(1);

            // char.IsDigit accepts any Unicode decimal digit, not only the ASCII characters 0 to
            // 9.
            if (!number.All(char.IsDigit))
                return false;

            return number.Length >= 8 && number.Length <= 15;
        }
    }
}
