/*
 * Builds and sends notifications through an HTTP notification gateway whose base URL, route,
 * provider ids and API key all come from configuration. SendEmail reads a template file, fills its
 * {Property} tokens through BindDataToTemplate, then posts a Mailgun-shaped JSON body with
 * recipients and base64 attachments. SendEmailViaAlratecXAsync posts ready-made HTML with
 * recipient lists normalized by BuildEmailAddressList. SendSMS fills a template the same way and,
 * for each number, picks the KAPS or Plivo provider from SMS_PROVIDERS before handing the
 * serialized body to SendAlratecXSMS. SendPlivoSMS skips the gateway and calls the Plivo client
 * directly. SendEmail and both SMS senders return a failure result without sending when
 * SEND_EMAILS or SEND_SMS is false.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OsmMailer.SMS.Plivo;
using OsmMailer.SMS.Plivo.Models;
using RestSharp;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using IncidentReporter.DAL.Models;
using NLog;
using System.Linq;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.NotificationSender
{
    /// <summary>
    /// All members are static, and each gateway call builds a new RestClient from configuration, so
    /// settings are read again on every call rather than cached.
    /// </summary>
    public class EmailHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Sends one email through the Alratec-X notification gateway using its Mailgun provider.
        /// Failures never throw; every path returns a ResponseDBO with isSent false and a reason in
        /// Response. A null toAddress or ccAddress throws on Split and is reported through the
        /// catch.
        /// </summary>
        public static ResponseDBO SendEmail(string template, string subject, object args, string toAddress, string ccAddress = "", List<KeyValuePair<string, Byte[]>> reportAttachments = null, List<string> additionalAttachmentsFilePath = null, string rootEmailTemplatePath = null, OrganisationFromConfig organisationFromAddress = null, string organisationLogo = null)
        {
            // The result is created before the try so the catch can fill and return the same
            // object, which keeps TemplateContent if it was already set.
            ResponseDBO responseModel = new ResponseDBO();
            try
            {
                LogInfo("*--- Sending Email Serice Initiated ---*", null, "SendEmail");

                // ServicePointManager is process-wide, so this forces TLS 1.2 for every later HTTP
                // connection in the process, not only this request.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var toAddresses = toAddress.Split(';').Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
                if (toAddresses == null || toAddresses.Count == 0)
                {
                    LogInfo("No email addresses passed.", null, "SendEmail");
                    responseModel.Response = "No email addresses passed.";
                    responseModel.isSent = false;
                    return responseModel;
                }
                var ccAddresses = ccAddress.Split(';').Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
                // Convert.ToBoolean gives false for a missing key and throws for text other than
                // true or false, which the catch turns into a failed result. The recipient check
                // runs first, so an empty To list is reported even when sending is off, and this
                // check runs before any file is read.
                if (!Convert.ToBoolean(ConfigurationManager.AppSettings["SEND_EMAILS"]))
                {
                    _logger.Warn("Email sending flag is disabled.");
                    responseModel.Response = "Email sending flag is disabled.";
                    responseModel.isSent = false;
                    return responseModel;
                }
                LogInfo("Reading and binding data to Email Template", null, "SendEmail");
                string templateBody = ReadFile(template, rootEmailTemplatePath);
                // Binding runs before the logo replacement, so an args property named
                // OrganisationLogo wins over the organisationLogo parameter; a null logo just
                // removes the token.
                templateBody = BindDataToTemplate(templateBody, args);
                templateBody = templateBody.Replace("{OrganisationLogo}", organisationLogo ?? string.Empty);
                // Stored before the request, so callers get the rendered HTML even when sending
                // later fails or throws.
                responseModel.TemplateContent = templateBody;

                LogInfo("Initializing Email Service Client", null, "SendEmail");
                var alratecXApiClient = new RestClient { BaseUrl = new Uri(ConfigurationManager.AppSettings["ALRATEC-X-URL"]) };
                LogInfo("Generating Email Request", null, "SendEmail");
                var request = new RestRequest(ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"], Method.POST);
                var dbo = new AlratecXMailgunDBO();
                // int.Parse throws on a missing or non-numeric provider id, and the catch reports
                // that as not sent.
                dbo.ProviderId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-MAILGUN_PROVIDER_ID"]);
                dbo.Data = new MailgunArgs();
                // The organisation's sender email and name override the configured defaults
                // independently, each only when it is non-empty.
                var mailgunFromEmail = string.IsNullOrEmpty(organisationFromAddress?.FromEmail) ? ConfigurationManager.AppSettings["MAILGUN_FROM_EMAIL"] : organisationFromAddress.FromEmail;
                var mailgunFromName = string.IsNullOrEmpty(organisationFromAddress?.FromName) ? ConfigurationManager.AppSettings["MAILGUN_FROM_NAME"] : organisationFromAddress.FromName;
                dbo.Data.From = (string.IsNullOrEmpty(mailgunFromName)) ? mailgunFromEmail : $"\"{mailgunFromName}\" <{mailgunFromEmail}>";

                // Joins the recipients into one comma-separated string: [a, b] becomes "a, b".
                foreach (var add in toAddresses)
                {
                    if (!string.IsNullOrWhiteSpace(dbo.Data.To))
                    {
                        dbo.Data.To += $", {add}";
                    }
                    else
                    {
                        dbo.Data.To = add;
                    }
                }
                // Cc stays unset when no cc address survives the filtering.
                if (ccAddresses != null && ccAddresses.Count > 0)
                {
                    foreach (var add in ccAddresses)
                    {
                        if (!string.IsNullOrWhiteSpace(dbo.Data.Cc))
                        {
                            dbo.Data.Cc += $", {add}";
                        }
                        else
                        {
                            dbo.Data.Cc = add;
                        }
                    }
                }

                var attachments = new List<MailgunAttachment>();
                if (reportAttachments != null && reportAttachments.Count > 0)
                {
                    foreach (var attachment in reportAttachments)
                    {
                        var attach = new MailgunAttachment();
                        // Each report attachment's key becomes the file name and its bytes are
                        // base64-encoded into the JSON body.
                        attach.Content = Convert.ToBase64String(attachment.Value);
                        attach.Filename = attachment.Key;
                        attachments.Add(attach);
                    }
                }
                if (additionalAttachmentsFilePath != null && additionalAttachmentsFilePath.Count > 0)
                {
                    foreach (var item in additionalAttachmentsFilePath)
                    {
                        // Each file is read whole into memory; a missing or unreadable path
                        // throws, and the email is reported as not sent.
                        var fileContent = File.ReadAllBytes(item);
                        var attach = new MailgunAttachment();
                        attach.Content = Convert.ToBase64String(fileContent);
                        attach.Filename = Path.GetFileName(item);
                        attachments.Add(attach);
                    }
                }
                // Attachment stays null when there is nothing to attach.
                dbo.Data.Attachment = attachments != null && attachments.Any() ? attachments : null;

                dbo.Data.Subject = subject;
                dbo.Data.Html = templateBody;

                // The API key comes from AppConfig rather than appSettings and travels in the
                // x-api-key header.
                var xApiKey = AppConfig.Get("ALRATEC-X-SERVER_API_KEY");
                string bodyText = JsonConvert.SerializeObject(dbo, Formatting.Indented);
                request.AddParameter("application/json; charset=utf-8", bodyText, ParameterType.RequestBody);
                request.AddHeader("x-api-key", xApiKey);
                request.RequestFormat = DataFormat.Json;
                // RestSharp's Execute does not throw on transport failures; they show up as
                // ErrorException and a non-success status, which the check below treats as not
                // sent.
                var response = alratecXApiClient.Execute(request);

                LogInfo($"{response.Content.ToString()}", null, "SendEmail");
                LogInfo("--- Email created using Alratec-x ---", null, "SendEmail");
                // Success needs either 201 or a status RestSharp counts as successful, and also no
                // captured exception; every other outcome falls through to the failure result.
                // Response holds the response object's string form, not its body.
                if (response.StatusCode == HttpStatusCode.Created || response.IsSuccessful)
                {
                    if (response.ErrorException == null)
                    {
                        responseModel.Response = $"{response}";
                        responseModel.isSent = true;
                        LogInfo("--- Email response from Alratec-x is 201", null, "SendEmail");
                        return responseModel;
                    }
                }
                responseModel.Response = $"{response}";
                responseModel.isSent = false;
                LogInfo($"--- Email response from Alratec-x is {response.StatusCode.ToString()}", null, "SendEmail");
                return responseModel;
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending email using Alratec-x.");
                LogError(ex, null, "SendEmail");
                responseModel.Response = $"{ex}";
                responseModel.isSent = false;
                return responseModel;
            }
        }
        /// <summary>
        /// When rootEmailTemplatePath is given, the template name is ignored and that path is read
        /// as is. Otherwise DIRECTORY_PATH and template are joined with no separator, so
        /// DIRECTORY_PATH must end with one: "templates/" + "welcome.html" gives
        /// "templates/welcome.html". A missing file throws to the caller.
        /// </summary>
        public static string ReadFile(string template, string rootEmailTemplatePath = null)
        {
            if (rootEmailTemplatePath != null)
                return File.ReadAllText(rootEmailTemplatePath);
            else
                return File.ReadAllText(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + template);
        }

        /// <summary>
        /// Replaces each {Name} token with the ToString of the args property Name, and null values
        /// become empty. For example, args new { UserName = "Ann", Count = 3 } turns "Hi {UserName}
        /// ({Count})" into "Hi Ann (3)". Matching is case-sensitive and tokens with no matching
        /// property stay in place. Properties are applied in reflection order over the whole text,
        /// so a value that contains a later property's token gets replaced too. Null args returns
        /// the template unchanged.
        /// </summary>
        private static string BindDataToTemplate(string templateBody, object args)
        {
            StringBuilder stbTemplateReplace = new StringBuilder(templateBody);

            if (args == null)
                return stbTemplateReplace.ToString();

            var properties = args.GetType().GetProperties();

            string value = string.Empty;

            for (int i = 0; i < properties.Length; i++)
            {
                value = (properties[i].GetValue(args) ?? "").ToString();
                stbTemplateReplace = stbTemplateReplace.Replace("{" + properties[i].Name + "}", value);
            }
            return stbTemplateReplace.ToString();
        }

        /// <summary>
        /// Returns the result of the last send attempted, not a combined result: with two numbers
        /// where the first fails and the second succeeds, true is returned. Exceptions, including
        /// any thrown by SendAlratecXSMS, are logged and give false.
        /// </summary>
        public static bool SendSMS(string templateName, object args, string mobileNumber, string indiaDltContentTemplate = null, string indiaDltPrincipalEntity = null)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                bool globalSendSMS = Convert.ToBoolean(ConfigurationManager.AppSettings["SEND_SMS"]);
                LogInfo($"SEND_SMS global level flag set to : {globalSendSMS.ToString()}", null, "SendSMS");
                bool isSendSms = false;
                if (!globalSendSMS)
                {
                    LogInfo($"SEND_SMS global level flag set to FALSE so dropping SMS sending ", null, "SendSMS");
                    return false;
                }
                // Reads DIRECTORY_PATH + templateName; SMS has no root-path override.
                string templateBody = ReadFile(templateName);
                templateBody = BindDataToTemplate(templateBody, args);

                // Segments are not filtered, so "a;b;" also yields an empty number that still goes
                // through the provider logic.
                string[] mobileNumbers = mobileNumber.Split(';');

                string providersSMS = ConfigurationManager.AppSettings["SMS_PROVIDERS"];
                // Any comma switches to routing each number by its country prefix. Otherwise the
                // whole value must equal "KAPS" or "PILVO" exactly, and any other value sends
                // nothing and returns false. A missing key makes Contains throw, which the catch
                // turns into false.
                bool   providersCommaSeparated = providersSMS.Contains(",") ;
                LogInfo($"SMS providers are : {providersSMS}", null, "SendSMS");
                LogInfo("Initializing SMS Service Client", null, "SendSMS");
                // Ids passed by the caller take precedence; null or whitespace-only arguments fall
                // back to configuration.
                var dltTemplateId = !string.IsNullOrWhiteSpace(indiaDltContentTemplate) ? indiaDltContentTemplate : ConfigurationManager.AppSettings["INDIA_DLT_CONTENT_TEMPLATE_ID"];
                var dltEntityId = !string.IsNullOrWhiteSpace(indiaDltPrincipalEntity) ? indiaDltPrincipalEntity : ConfigurationManager.AppSettings["INDIA_DLT_PRINCIPAL_ENTITY_ID"];
                // One body object per provider is reused across all numbers. Data is replaced and
                // serialized at once, so each request carries only the current number.
                var plivoSms = new AlratecXPlivoDBO();
                var kapsSms = new AlratecXKAPsDBO();
                kapsSms.ProviderId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-KAPS_PROVIDER_ID"]);
                plivoSms.ProviderId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-PLIVO_PROVIDER_ID"]);
                foreach (var number in mobileNumbers)
                {
                  if(providersCommaSeparated)
                  {
                        // Logic to use KAPS for India as per DLT India mandates
                        if (number.StartsWith("91") || number.StartsWith("+91"))
                        {
                            // Numbers starting with "91" or "+91" go to KAPS with the DLT ids, so
                            // "+91…" goes to KAPS and "+44…" to Plivo. A number written with a
                            // leading 0 or 0091 does not match.
                            LogInfo($"SMS sent using KAPS service for mobile number : {number}", null, "SendSMS");
                            kapsSms.Data = new KAPsArgs() { Text = templateBody, To = number, IndiaDltContentTemplateId = dltTemplateId, IndiaDltPrincipalEntityId = dltEntityId };
                            isSendSms = SendAlratecXSMS(JsonConvert.SerializeObject(kapsSms, Formatting.Indented));
                        }
                        else
                        {
                            LogInfo($"SMS sent using PLIVO service for mobile number : {number}", null, "SendSMS");
                            plivoSms.Data = new PlivoArgs() { Text = templateBody, Destination = number };
                            isSendSms = SendAlratecXSMS(JsonConvert.SerializeObject(plivoSms, Formatting.Indented));
                        }
                  }
                  else if(providersSMS == "KAPS")
                  {
                      kapsSms.Data = new KAPsArgs() { Text = templateBody, To = number, IndiaDltContentTemplateId = dltTemplateId, IndiaDltPrincipalEntityId = dltEntityId };
                      LogInfo($"Caling SMS Osmox KAPS API for mobile number : {number}", null, "SendSMS");
                      isSendSms = SendAlratecXSMS(JsonConvert.SerializeObject(kapsSms, Formatting.Indented));
                  }
                  else if(providersSMS == "PILVO")
                  {
                      plivoSms.Data = new PlivoArgs() { Text = templateBody, Destination = number };
                      LogInfo($"Calling SMS Osmox PLIVO API for mobile number : {number}", null, "SendSMS");
                      isSendSms = SendAlratecXSMS(JsonConvert.SerializeObject(plivoSms, Formatting.Indented));
                  }
                }
                return isSendSms;
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending SMS.");
                LogError(ex, null, "SendSMS");
                return false;
            }
        }

        /// <summary>
        /// Posts an already-serialized SMS body to the same gateway route used for email, with the
        /// same API key header and success test. It has no try/catch, so configuration or
        /// request-building errors propagate to the caller.
        /// </summary>
        public static bool SendAlratecXSMS(string osmoxArgsAsString)
        {
                var alratecXApiClient = new RestClient();
                alratecXApiClient.BaseUrl = new Uri(ConfigurationManager.AppSettings["ALRATEC-X-URL"]);
                LogInfo("Generating SMS Request", null, "SendAlratecXSMS");
                var request = new RestRequest(ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"], Method.POST);
                request.AddParameter("application/json; charset=utf-8", osmoxArgsAsString, ParameterType.RequestBody);
                var xApiKey = AppConfig.Get("ALRATEC-X-SERVER_API_KEY");
                request.AddHeader("x-api-key", xApiKey);
                request.RequestFormat = DataFormat.Json;
                var response = alratecXApiClient.Execute(request);
                LogInfo($"{response.Content.ToString()}", null, "SendAlratecXSMS");
                LogInfo("--- SMS created using Alratec-x ---", null, "SendAlratecXSMS");
                if (response.StatusCode == HttpStatusCode.Created || response.IsSuccessful)
                {
                        if (response.ErrorException == null)
                        {
                            LogInfo("--- SMS response from Alratec-x is 201", null, "SendAlratecXSMS");
                            return true;
                        }
                }
                LogInfo($"--- SMS response from Alratec-x is {response.StatusCode.ToString()}", null, "SendAlratecXSMS");
                return false;
        }

        /// <summary>
        /// Calls Plivo directly through PlivoSmsSender, using credentials and a sender number from
        /// appSettings instead of the gateway, and is gated on SEND_SMS like SendSMS. templateName
        /// goes straight into the message with no template reading or binding. A null number
        /// becomes a single empty recipient, and any exception is logged and gives false.
        /// </summary>
        public static bool SendPlivoSMS(string templateName, string mobileNumber)
        {
            try
            {
                bool sendSms = Convert.ToBoolean(ConfigurationManager.AppSettings["SEND_SMS"]);
                LogInfo($"SEND_SMS flag set to : {sendSms.ToString()}", null, "SendPlivoSMS");
                if (!sendSms)
                {
                    LogInfo($"SEND_SMS flag set to FALSE so dropping SMS sending ", null, "SendPlivoSMS");
                    return false;
                }
                string authId = ConfigurationManager.AppSettings["PLIVO_AUTH_ID"];
                string authToken = ConfigurationManager.AppSettings["PLIVO_AUTH_TOKEN"];
                string phoneNumber = ConfigurationManager.AppSettings["PLIVO_PHONE_NUMBER"];
                PlivoSmsSender messageSender = new PlivoSmsSender(authId, authToken);

                LogInfo($"SMS sent using PLIVO service for mobile number : {mobileNumber}", null, "SendPlivoSMS");
                PlivoMessage message = new PlivoMessage(templateName, new List<String>() { mobileNumber ?? "" }, "sms", phoneNumber);
                return messageSender.SendSms(message);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while sending OTP.");
                LogError(ex, null, "SendPlivoSMS");
            }
            return false;
        }

        /// <summary>
        /// Sends caller-supplied HTML with no template, no attachments and no SEND_EMAILS check.
        /// Recipients pass through BuildEmailAddressList, so ';' and ',' both separate addresses
        /// and duplicates are removed. There is no try/catch, so configuration, parse and request
        /// errors surface through the returned task.
        /// </summary>
        public static async Task<ResponseDBO> SendEmailViaAlratecXAsync(string toEmail, string subject, string bodyHtml, OrganisationFromConfig organisationFromConfig, string ccEmail = null)
        {
            ResponseDBO responseModel = new ResponseDBO();

            LogInfo("Generating Email Request", null, "SendEmailViaAlratecXAsync");
            var normalizedToEmails = BuildEmailAddressList(toEmail);
            if (string.IsNullOrWhiteSpace(normalizedToEmails))
            {
                LogInfo("No email addresses passed.", null, "SendEmailViaAlratecXAsync");
                responseModel.Response = "No email addresses passed.";
                responseModel.isSent = false;
                return responseModel;
            }

            // A null or blank cc gives an empty Cc string rather than null.
            var normalizedCcEmails = BuildEmailAddressList(ccEmail);

            var alratecXApiClient = new RestClient(ConfigurationManager.AppSettings["ALRATEC-X-URL"]);
            var request = new RestRequest(ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"], Method.POST);
            var mailgunFromEmail = string.IsNullOrEmpty(organisationFromConfig?.FromEmail) ? ConfigurationManager.AppSettings["MAILGUN_FROM_EMAIL"] : organisationFromConfig.FromEmail;
            var mailgunFromName = string.IsNullOrEmpty(organisationFromConfig?.FromName) ? ConfigurationManager.AppSettings["MAILGUN_FROM_NAME"] : organisationFromConfig.FromName;
            var requestBody = new AlratecXMailgunDBO
            {
                ProviderId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-MAILGUN_PROVIDER_ID"]),
                Data = new MailgunArgs
                {
                    From = string.IsNullOrEmpty(mailgunFromName) ? mailgunFromEmail : $"\"{mailgunFromName}\" <{mailgunFromEmail}>",
                    To = normalizedToEmails,
                    Subject = subject,
                    Html = bodyHtml,
                    Cc = normalizedCcEmails
                }
            };

            string bodyText = JsonConvert.SerializeObject(requestBody, Formatting.Indented);
            request.AddParameter("application/json; charset=utf-8", bodyText, ParameterType.RequestBody);

            var xApiKey = AppConfig.Get("ALRATEC-X-SERVER_API_KEY");
            request.AddHeader("x-api-key", xApiKey);
            request.RequestFormat = DataFormat.Json;
            var response = await alratecXApiClient.ExecuteAsync(request);

            LogInfo(response.Content ?? "Empty response", null, "SendEmailViaAlratecXAsync");
            LogInfo("--- Email created using Alratec-x ---", null, "SendEmailViaAlratecXAsync");
            if (response.StatusCode == HttpStatusCode.Created || response.IsSuccessful)
            {
                if (response.ErrorException == null)
                {
                    responseModel.Response = response.Content;
                    responseModel.isSent = true;
                    LogInfo("--- Email response from Alratec-x is 201", null, "SendEmailViaAlratecXAsync");
                    return responseModel;
                }
            }
            // Failure results carry the response body, or the response's string form when the body
            // is null.
            responseModel.Response = response.Content ?? response.ToString();
            responseModel.isSent = false;
            LogInfo($"--- Email response from Alratec-x is {response.StatusCode.ToString()}", null, "SendEmailViaAlratecXAsync");

            return responseModel;
        }
        private static string BuildEmailAddressList(string emailAddresses)
        {
            if (string.IsNullOrWhiteSpace(emailAddresses))
            {
                return string.Empty;
            }

            var normalizedEmails = emailAddresses
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(email => email.Trim())
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return string.Join(", ", normalizedEmails);
        }
    }
}
