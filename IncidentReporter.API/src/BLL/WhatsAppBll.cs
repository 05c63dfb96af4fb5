using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The WhatsApp consent bot. A consent request for a permit's users is handed to the notification sender as an
    /// ASK_USER_CONSENT event (it sends the Twilio consent template and keeps a conversation per user under the message's
    /// SID); a reply that Twilio posts back is matched to its conversation, or to a registration consent, through the SID
    /// of the message it answers, and the answer (Yes/No) is recorded.
    /// </summary>
    public class WhatsAppBll : BaseBLL
    {
        private readonly string _connectionString;
        private readonly RequestParams _currentUserDetails;

        public WhatsAppBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
        }

        public BaseResponse CreateConversation(PtwConsentMessage message)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (message == null || message.PtwId <= 0 || message.UserInvolvedIds == null || !message.UserInvolvedIds.Any(id => id.HasValue))
                {
                    response.Message = "PtwId and UserInvolvedIds are required.";
                    return response;
                }

                var consentEvent = new Event(Events.ASK_USER_CONSENT.ToString());
                consentEvent.Add("UserInvolvedIds", JsonConvert.SerializeObject(message.UserInvolvedIds));
                consentEvent.Add("TwiWhatsappNumber", AppConfig.Get("TWI_WA_NUMBER") ?? string.Empty);
                consentEvent.Add("PtwId", message.PtwId.ToString());
                consentEvent.Add("PtwUid", message.PtwUid ?? string.Empty);
                consentEvent.Add("Date", message.Date ?? string.Empty);
                consentEvent.Add("JobType", message.JobType ?? string.Empty);
                consentEvent.Add("Site", message.Site ?? string.Empty);
                // A single space rather than an empty location, as the permit's own consent event sends.
                consentEvent.Add("WorkLocation", !string.IsNullOrWhiteSpace(message.WorkLocation) ? message.WorkLocation : " ");
                LogInfo("NotificationObject: {@Object}", consentEvent);
                NsqHelper.AddToNSQ(consentEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                response.Status = ResponseStatus.Success;
                response.Message = "Consent request queued.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(CreateConversation));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Twilio's incoming-message form: the reply's text (ButtonText for a quick-reply button, else Body) and the SID
        /// of the message it answers (OriginalRepliedMessageSid).
        /// </summary>
        public BaseResponse HandleIncomingMessage(NameValueCollection formData)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                string repliedSid = formData?["OriginalRepliedMessageSid"];
                string answer = (formData?["ButtonText"] ?? formData?["Body"] ?? string.Empty).Trim();
                bool? agreed = answer.Equals("Yes", StringComparison.OrdinalIgnoreCase) ? true
                    : answer.Equals("No", StringComparison.OrdinalIgnoreCase) ? false : (bool?)null;
                if (string.IsNullOrWhiteSpace(repliedSid) || agreed == null)
                {
                    response.Message = "The message answers no consent request.";
                    return response;
                }

                var repo = new WhatsAppRepo(_connectionString);
                var conversation = repo.GetConversationByMessageSid(repliedSid);
                if (conversation != null)
                {
                    int updated = repo.UpdateMessageStatus(new ConversationResponse
                    {
                        UserInvolvedId = conversation.UserInvolvedId,
                        PtwId = conversation.PtwId,
                        MessageStatus = WhatsAppMessageStatus.Completed,
                        UserResponse = agreed.Value ? UserResponse.Yes : UserResponse.No
                    });
                    response.Status = updated > 0 ? ResponseStatus.Success : ResponseStatus.Fail;
                    response.Message = updated > 0 ? "Consent recorded." : "The consent was already answered.";
                    return response;
                }

                var consent = repo.GetUserConsentByMessageSid(repliedSid);
                if (consent != null)
                {
                    repo.UpdateUserRegistrationConsentRecord(consent.UserId, consent.OrgId,
                        agreed.Value ? UserConsentStatus.Approved : UserConsentStatus.Rejected);
                    response.Status = ResponseStatus.Success;
                    response.Message = "Consent recorded.";
                    return response;
                }

                response.Message = "The message answers no consent request.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(HandleIncomingMessage));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }
    }
}
