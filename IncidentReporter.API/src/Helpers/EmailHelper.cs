/*
 * Sends an HTML email through Mailgun's messages endpoint using RestSharp. SendEmail splits the
 * semicolon-separated recipients and returns early if there are none or if SEND_EMAILS is off. It
 * then loads a template through ReadFile, fills its placeholders with BindDataToTemplate, and adds
 * recipients, attachments, subject and body to one POST request. Any exception is logged and
 * swallowed, so callers get no sign of success or failure.
 */
using IncidentReporter.API.Handlers;
using Newtonsoft.Json.Linq;
using NLog;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    public class EmailHelper
    {
        static private Logger _logger = LogManager.GetCurrentClassLogger();
        static private Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        public static void SendEmail(string template, string subject, object args, string toAddress, string ccAddress, List<KeyValuePair<string, byte[]>> reportAttachments = null, List<string> additionalAttachmentsFilePath = null)
        {
            try
            {
                _logger.Info("*--- Sending Email Serice Initiated ---*");

                // Ensure TLS 1.2 is used if needed for your email service
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                List<string> emailIds = toAddress.Split(';').Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
                if (emailIds == null || emailIds.Count == 0)
                {
                    _logger.Info("No email addresses passed.");
                    return;
                }

                // A null ccAddress is treated as empty, giving an empty list and no cc parameters.
                List<string> ccEmailIds = (ccAddress ?? string.Empty).Split(';').Where(x => !String.IsNullOrWhiteSpace(x)).ToList();

                // A missing setting converts to false and skips sending, while a value other than
                // "true" or "false" throws FormatException, which the catch logs.
                var sendEmailsFlag = Convert.ToBoolean(ConfigurationManager.AppSettings["SEND_EMAILS"]);
                if (!sendEmailsFlag)
                {
                    _logger.Warn("Email sending flag is disabled.");
                    return;
                }

                _logger.Info("Reading and binding data to Email Template");
                var templateBody = ReadFile(template);
                templateBody = BindDataToTemplate(templateBody, args);

                _logger.Info("Initializing Email Service Client");

                var client = new RestClient();
                client.BaseUrl = new Uri(ConfigurationManager.AppSettings["MAILGUN_BASE_URL"]);
                client.Authenticator = new HttpBasicAuthenticator("api", AppConfig.Get("MAILGUN_API_KEY"));

                _logger.Info("Generating Email Request");

                var request = new RestRequest();
                // The UrlSegment value fills the {domain} token in Resource, so the request posts
                // to the base URL followed by the registered domain and "/messages".
                request.AddParameter("domain", AppConfig.Get("MAILGUN_REGISTERED_DOMAIN"), ParameterType.UrlSegment);
                request.Resource = "{domain}/messages";
                request.AddParameter("from", $"TELMEVO <{ConfigurationManager.AppSettings["MAILGUN_FROM_EMAIL"]}>");
                request.AddParameter("h:sender", $"TELMEVO<{ConfigurationManager.AppSettings["MAILGUN_FROM_EMAIL"]}>");
                // Each address becomes its own repeated "to" field rather than one joined string.
                foreach (string id in emailIds)
                {
                    request.AddParameter("to", $"{id}");
                }

                if (ccEmailIds != null && ccEmailIds.Count > 0)
                {
                    foreach (string id in ccEmailIds)
                    {
                        request.AddParameter("cc", $"{id}");
                    }
                }

                if (reportAttachments != null && reportAttachments.Count > 0)
                {
                    foreach (KeyValuePair<string, byte[]> item in reportAttachments)
                    {
                        // The pair's key is used as the attachment file name and its value as the
                        // file content, all under the same "attachment" field name.
                        request.AddFile("attachment", item.Value, item.Key);
                    }
                }
                if (additionalAttachmentsFilePath != null && additionalAttachmentsFilePath.Count > 0)
                {
                    foreach (string item in additionalAttachmentsFilePath)
                    {
                        request.AddFile("attachment", item);
                    }
                }

                request.AddParameter("subject", subject);

                request.AddParameter("html", templateBody);
                request.Method = Method.POST;
                // An HTTP error status does not throw; it comes back in the response, so
                // IsSuccessful decides which log line is written.
                IRestResponse response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    _logger.Info(
                        $"--- Email Sent Successfully to={toAddress} status={(int)response.StatusCode} ---");
                }
                else
                {
                    _logger.Error(
                        $"--- Email Failed to={toAddress} status={(int)response.StatusCode} response={response.Content} ---");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending email.");
                _exceptionLogger.Error(ex);
            }
        }

        public static string ReadFile(string template)
        {
            // The path is plain concatenation, so DIRECTORY_PATH must end with a separator, e.g.
            // "C:\\mail\\" + "welcome.html".
            var filePath = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + template;
            return File.ReadAllText(filePath);
        }
        /// <summary>
        /// Each public property of args replaces every "{PropertyName}" in the template, matching
        /// names case-sensitively, and null values become empty text; e.g. new { Count = 3 } turns
        /// "{Count} items" into "3 items". Placeholders with no matching property stay in the
        /// output unchanged.
        /// </summary>
        private static string BindDataToTemplate(string templateBody, object args)
        {
            StringBuilder body = new StringBuilder(templateBody);
            if (args == null) return body.ToString();

            var properties = args.GetType().GetProperties();
            string value = string.Empty;

            for (int i = 0; i < properties.Count(); i++)
            {
                value = properties[i].GetValue(args)?.ToString() ?? "";
                body = body.Replace("{" + properties[i].Name + "}", value);
            }
            return body.ToString();
        }

    }
}
