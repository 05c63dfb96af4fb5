/*
 * Handles a signed webhook call. It checks an HMAC-SHA256 of the raw body against a configured
 * secret, deserialises the payload, and queues an OTA update notification event on an NSQ topic
 * named in app settings. The signature is checked before any parsing, so bodies with a missing or
 * mismatched signature are never deserialised. Each rejection or failure returns an Error response
 * with a message rather than throwing.
 */
using NLog;
using System;
using IncidentReporter.API.Models;
using System.Text;
using Newtonsoft.Json;
using System.Configuration;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net.Http;
using Task = System.Threading.Tasks.Task;
using Event = IncidentReporter.DAL.Models.Event;

namespace IncidentReporter.API.BLL
{
    public class CapawesomeWebhookBll : BaseBLL
    {
        /// <summary>
        /// Static, so the secret is read once when the class is first used and shared by all
        /// instances.
        /// </summary>
        private static readonly string _webhookSecret = Handlers.AppConfig.Get("CAPAWESOME_WEBHOOK_SECRET");
        private Logger _logger = LogManager.GetCurrentClassLogger();

        public CapawesomeWebhookBll()
        {
        }
        
        /// <summary>
        /// rawBody must be the exact text that was signed, since any reformatting changes the
        /// computed hash.
        /// </summary>
        public BaseResponse ProcessWebhook(string rawBody, string signature)
        {
            var response = new BaseResponse(ResponseStatus.Success);

            try
            {
                if (string.IsNullOrWhiteSpace(signature))
                {
                    _logger.Warn("Capawesome webhook rejected : Missing signature");
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unauthorized: Missing Signature";
                    return response;
                }

                if (!VerifyWebhookSignature(rawBody,signature, _webhookSecret))
                {
                    _logger.Warn("Capawesome webhook rejected : Invalid signature");
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unauthorized: Invalid Signature";
                    return response;
                }

                var capawesomeWebhookEvent = JsonConvert.DeserializeObject<CapawesomeWebhookDto>(rawBody);

                if (capawesomeWebhookEvent == null)
                {
                    _logger.Warn("Capawesome webhook payload is null");
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid Payload";

                    return response;
                }

                // The event carries the webhook event type name and the deployment id; a payload
                // with no Data throws here and is caught as an Error response.
                var notificationObject = new Event(Events.OTA_UPDATE_NOTIFICATION.ToString());

                notificationObject.Add("CapawesomeEventType", capawesomeWebhookEvent.Event.ToString());
                notificationObject.Add("DeploymentId", capawesomeWebhookEvent.Data.Id);

                LogInfo("Pushing SNS Topic Notification to NSQ ");
                LogInfo("NotificationObject: {@Object}", notificationObject);

                // The topic name comes from the app settings, not from AppConfig like the secret.
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                
                response.Message = "SNS Topic Publish Event Fired";
                response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while processing Capawesome webhook");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex,callerName:nameof(ProcessWebhook));
            }

            return response;
        }

        /// <summary>
        /// Hashes the UTF-8 payload with the UTF-8 secret as key, then renders the 32-byte hash as
        /// 64 lowercase hex characters with the dashes removed. The received value must be bare
        /// hex, in either case; any prefix changes its length and fails the comparison.
        /// </summary>
        private bool VerifyWebhookSignature(string payload, string receivedSignature, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                var computedHash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                var computedHex = BitConverter.ToString(computedHash)
                    .Replace("-", "")
                    .ToLower();

                return FixedTimeEquals(computedHex, receivedSignature.ToLower());
            }
        }

        /// <summary>
        /// Returns false at once on a length mismatch. Otherwise it ORs the XOR of every character
        /// pair into diff, so the loop always runs the full length instead of stopping at the first
        /// differing character, and diff stays zero only when all pairs match.
        /// </summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            int diff = 0;
            for (int i = 0; i < a.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }

            return diff == 0;
        }
    }
}
