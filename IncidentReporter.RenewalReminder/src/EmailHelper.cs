/*
 * Sends an HTML email by posting JSON to an HTTP notifications service. SendEmail splits the
 * semicolon-separated recipient strings and checks the SEND_EMAILS switch. It then loads a
 * template file through ReadFile, fills its placeholders from args through BindDataToTemplate, and
 * posts the message with an API key header. Progress is logged through the LogInfo inherited from
 * PelrivoHelper. Any exception inside SendEmail, including one from a null toAddress at Split, is
 * logged and swallowed, so callers get no return value or exception to show whether the email went
 * out.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using NLog;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
namespace IncidentReporter.RenewalReminder.Helpers
{
    public class EmailHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public static void SendEmail(string template, string subject, object args, string toAddress, string ccAddress = null, List<byte[]> attachments = null, string filename = null)
        {
            try
            {
                LogInfo("*--- Sending Email Service Initiated ---*");

                // Sets the protocol for the whole process, not just this request, so every later
                // connection made by the process uses TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                List<string> to = toAddress.Split(';').Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                if (to == null || to.Count == 0)
                {
                    LogInfo("No email addresses passed.");
                    return;
                }

                List<string> cc = new List<string>();
                if (ccAddress != null)
                {
                    cc = ccAddress.Split(';').Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                }

                // Convert.ToBoolean treats a missing setting as false, which disables sending;
                // "true" in any letter case enables it, and any other text throws FormatException
                // into the catch below.
                if (!Convert.ToBoolean(ConfigurationManager.AppSettings["SEND_EMAILS"]))
                {
                    _logger.Warn("Email sending flag is disabled.");
                    return;
                }

                LogInfo("Reading and binding data to Email Template");
                string body = ReadFile(template);

                // Placeholders take the form {PropertyName}, matching the public property names of
                // args.
                body = BindDataToTemplate(body, args);

                LogInfo("Initializing Email Service Client");
                var client = new RestClient
                {
                    BaseUrl = new Uri(ConfigurationManager.AppSettings["ALRATEC-X-URL"])
                };

                LogInfo("Generating Email Request");
                var request = new RestRequest(ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"], Method.POST);

                AlratecXMailgunDBO mailGunData = new AlratecXMailgunDBO();
                // A missing or non-numeric provider id makes int.Parse throw before anything is
                // sent.
                mailGunData.ProviderId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-MAILGUN_PROVIDER_ID"]);

                mailGunData.Data = new MailgunArgs();
                mailGunData.Data.From = ConfigurationManager.AppSettings["MAILGUN_FROM_EMAIL"];

                foreach (string s in to)
                {
                    if (!string.IsNullOrWhiteSpace(mailGunData.Data.To))
                    {
                        mailGunData.Data.To += ", " + s;
                    }
                    else
                    {
                        mailGunData.Data.To = s;

                    }
                }

                // When ccAddress is null, cc stays an empty list and Data.Cc is never assigned.
                if (cc != null && cc.Count > 0)
                {
                    foreach (string s in cc)
                    {
                        if (!string.IsNullOrWhiteSpace(mailGunData.Data.Cc))
                        {
                            mailGunData.Data.Cc += ", " + s;
                        }
                        else
                        {
                            mailGunData.Data.Cc = s;

                        }
                    }

                }


                mailGunData.Data.Subject = subject;
                mailGunData.Data.Html = body;

                string jsonSerializedObject = JsonConvert.SerializeObject(mailGunData, Newtonsoft.Json.Formatting.Indented);
                request.AddParameter("application/json; charset=utf-8", jsonSerializedObject, ParameterType.RequestBody);

                var apikey = AppConfig.Get("ALRATEC-X-SERVER_API_KEY");
                request.AddHeader("x-api-key", apikey);

                request.RequestFormat = DataFormat.Json;
                var response = client.Execute(request);
                LogInfo(response.Content.ToString());
                LogInfo("--- Email created using Alratec-x ---");

                // The outcome is only logged here; a failed status neither throws nor changes what
                // the caller sees.
                if (response.StatusCode == HttpStatusCode.Created || response.IsSuccessful)
                {
                    if (response.ErrorException is null)
                    {
                        LogInfo("--- Email response from Alratec-x is 201");
                    }
                    else
                    {
                        LogInfo("--- Email response from Alratec-x is " + response.StatusCode.ToString());
                    }

                }
                else
                {
                    LogInfo("--- Email response from Alratec-x is " + response.StatusCode.ToString());
                }




            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending renewal email.");
                _exceptionLogger.Error(ex);
            }
        }

        /// <summary>
        /// The directory setting and template name are concatenated with no separator, so
        /// "templates/" plus "renewal.html" reads "templates/renewal.html"; the setting must
        /// therefore end with a separator.
        /// </summary>
        public static string ReadFile(string template)
        {
            return File.ReadAllText(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + template);
        }

        /// <summary>
        /// Replaces each "{Name}" with the value of the public property Name on args. Null values
        /// become empty text, and placeholders with no matching property are left untouched. For
        /// example, new { Name = "Ann" } turns "Hi {Name}" into "Hi Ann".
        /// </summary>
        private static string BindDataToTemplate(string templateBody, object args)
        {
            StringBuilder stringBuilder = new StringBuilder(templateBody);

            // With null args the template text comes back unchanged.
            if (args == null)
            {
                return stringBuilder.ToString();
            }

            var properties = args.GetType().GetProperties();
            string result = string.Empty;

            for (int i = 0; i < properties.Length; i++)
            {
                result = (properties[i].GetValue(args) ?? "").ToString();

                stringBuilder = stringBuilder.Replace("{" + properties[i].Name + "}", result);
            }

            return stringBuilder.ToString();
        }
    }
}
