/*
 * Builds and sends notifications of four kinds: PPE WhatsApp messages, a batch attendance email, a
 * weekly presentation report email with an attachment, and work permit reassignment alerts. The
 * PPE helpers pair an event-type string with a message-argument object and a WhatsApp template
 * name. Both emails load the organisation, fall back to a default name and footer, read the
 * subject and template from app settings, and send from the organisation's mapped sender address.
 * Work permit reassignment runs in a fixed order: parse the approver ids, load shared data for
 * active approvers, run the approver notification processing, save module notifications, then push
 * to every device of each remaining approver. All paths share the inherited connection, logger and
 * sender-address mapping.
 */
using NLog;
using System;
using System.IO;
using System.Web;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using IncidentReporter.API.Models;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System.Threading.Tasks;
using IncidentReporter.NotificationSender.Models;
using System.Net.Http;
using RestSharp;
using MySql.Data.MySqlClient;
using System.Configuration;
using IncidentReporter.NotificationSender.Helpers;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {

        /// <summary>
        /// Returns a different anonymous object for each PPE event type, so the template for that
        /// event finds its fields by name. REQUESTED and APPROVED carry IssuedTo, only APPROVED,
        /// ISSUED and REJECTED carry ChangedBy, and an unknown event gets an empty object. PPEId
        /// falls back to the numeric issue id as text, so PPEUid null with PPEIssueId 42 gives
        /// "42". contextData is dynamic, so its members are resolved only at run time. Its
        /// OrganisationName is emitted under the key OrganizationName.
        /// </summary>
        private static object BuildMessageArgs(string userName, PPEIssueDetailsDTO ppeDetails, dynamic contextData, string eventType)
        {
            switch (eventType)
            {
                case "NOTIFICATION_FOR_PPE_REQUESTED":
                    return new
                    {
                        AssignedUserName = userName,
                        PPEId = ppeDetails.PPEUid ?? ppeDetails.PPEIssueId.ToString(),
                        IssuedTo = contextData.IssuedTo,
                        SiteName = ppeDetails.SiteName ?? string.Empty,
                        CurrentDateTime = contextData.CurrentDateTime,
                        Link = contextData.Link,
                        OrganizationName = contextData.OrganisationName ?? string.Empty
                    };

                case "NOTIFICATION_FOR_PPE_APPROVED":
                    return new
                    {
                        AssignedUserName = userName,
                        PPEId = ppeDetails.PPEUid ?? ppeDetails.PPEIssueId.ToString(),
                        IssuedTo = contextData.IssuedTo,
                        SiteName = ppeDetails.SiteName ?? string.Empty,
                        CurrentDateTime = contextData.CurrentDateTime,
                        ChangedBy = contextData.ChangedBy,
                        Link = contextData.Link,
                        OrganizationName = contextData.OrganisationName ?? string.Empty
                    };

                case "NOTIFICATION_FOR_PPE_ISSUED":
                    return new
                    {
                        AssignedUserName = userName,
                        PPEId = ppeDetails.PPEUid ?? ppeDetails.PPEIssueId.ToString(),
                        SiteName = ppeDetails.SiteName ?? string.Empty,
                        CurrentDateTime = contextData.CurrentDateTime,
                        ChangedBy = contextData.ChangedBy,
                        Link = contextData.Link,
                        OrganizationName = contextData.OrganisationName ?? string.Empty
                    };

                case "NOTIFICATION_FOR_PPE_REJECTED":
                    return new
                    {
                        AssignedUserName = userName,
                        PPEId = ppeDetails.PPEUid ?? ppeDetails.PPEIssueId.ToString(),
                        SiteName = ppeDetails.SiteName ?? string.Empty,
                        CurrentDateTime = contextData.CurrentDateTime,
                        ChangedBy = contextData.ChangedBy,
                        Link = contextData.Link,
                        OrganizationName = contextData.OrganisationName ?? string.Empty
                    };

                default:
                    return new { };
            }
        }

        private void SendPpeWhatsappIfPossible(UserDBO user, object messageArgs, string eventType)
        {
            // Uses the WhatsApp number when it is set and the mobile number otherwise, prefixed
            // with the country code, with every '+' removed. For example, "+44" and "7700900" give
            // "447700900".
            string mobileNumber = string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                ? (user.CountryCode + user.MobileNumber).Replace("+", "")
                : (user.CountryCode + user.WhatsAppNumber).Replace("+", "");

            // Null parts concatenate as empty strings, so this stops only when the combined text
            // is blank. A country code on its own passes the check.
            if (string.IsNullOrWhiteSpace(mobileNumber))
            {
                _objLogger.Debug($"No mobile number found for user: {user.Id}");
                return;
            }

            _objLogger.Debug($"Sending PPE {eventType} WhatsApp notification to user: {user.Id}");

            // The template comes from the same event type as the arguments, so an unknown event
            // sends an empty template name with an empty argument object.
            WhatsappHelper.SendWhatsAppMessage(
                GetPpeWhatsAppTemplate(eventType),
                messageArgs,
                mobileNumber
            );
        }

        /// <summary>
        /// Maps each PPE event to the name of a WhatsAppEvents enum member through ToString. Any
        /// other event yields an empty string.
        /// </summary>
        private static string GetPpeWhatsAppTemplate(string eventType)
        {
            switch (eventType)
            {
                case "NOTIFICATION_FOR_PPE_REQUESTED":
                    return Models.WhatsAppEvents.telmevo_ppe_requested_template_v1.ToString();
                case "NOTIFICATION_FOR_PPE_APPROVED":
                    return Models.WhatsAppEvents.telmevo_ppe_approved_template_v1.ToString();
                case "NOTIFICATION_FOR_PPE_ISSUED":
                    return Models.WhatsAppEvents.telmevo_ppe_issued_template_v1.ToString();
                case "NOTIFICATION_FOR_PPE_REJECTED":
                    return Models.WhatsAppEvents.telmevo_ppe_rejected_template_v1.ToString();
                default:
                    return "";
            }
        }


        // Send Batch Attendance doc extractor email
        public async Task SendBatchAttendanceDocumentExtractorEmail(
            int orgId,
            int courseId,
            int batchId,
            string batchName,
            string participantTableRows)
        {
            // Every failure, including a missing config value in the internal send, is logged here
            // and not rethrown, so callers never see an exception.
            try
            {
                _objLogger.Info($"Sending Batch Attendance Email | OrgId={orgId}, BatchId={batchId}");

                // Checked before any database call, so a batch with no rendered rows costs no
                // organisation lookup.
                if (string.IsNullOrWhiteSpace(participantTableRows))
                {
                    _objLogger.Warn($"No participants found for batch '{batchName}'. Skipping email.");
                    return;
                }

                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);

                // Appends the org, course and batch path to the portal base link. For org 5,
                // course 7 and batch 9 this gives base + "5/7/9?dlType=viewBatch".
                var batchLink =
                    PortalLink("BATCH_VIEW_LINK", orgId) +
                    $"{orgId}/{courseId}/{batchId}?dlType=viewBatch";

                SendBatchAttendanceEmailInternal(org, orgId, batchId, batchName, participantTableRows, batchLink);
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex, $"Error sending Batch Attendance Email | BatchId={batchId}");
            }
        }

        // Actual doc extractor email sending  
        private void SendBatchAttendanceEmailInternal(
            OrganisationDBO org,
            int orgId,
            int batchId,
            string batchName,
            string participantTableRows,
            string batchLink)
        {
            // A null organisation or a blank name both fall back to "Organisation", so the
            // template always gets a name.
            var organisationName = !string.IsNullOrWhiteSpace(org?.OrganisationName)
                ? org.OrganisationName
                : "Organisation";

            // A missing footer becomes an empty string, so the template never receives null.
            var emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter") ?? "";

            var messageArgs = new
            {
                OrganisationName = organisationName,
                BatchName = batchName,
                participantTableRows = participantTableRows,
                batchLink = batchLink,
                emailFooter = emailFooter,
            };

            // The subject setting must exist, because Replace is called on it directly. Only the
            // {BatchName} placeholder is filled.
            string subject = ConfigurationManager.AppSettings["BATCH_ATTENDANCE_DOCUMENT_EXTRACTOR_EMAIL_SUBJECT"]
                .Replace("{BatchName}", batchName);

            // Success means a non-null result whose isSent is true, so a null result is logged as
            // a failure. The recipient is fixed by config, and the sender comes from the org's
            // mapping, or the mapping's default when the org has no entry.
            if (EmailHelper.SendEmail(
                ConfigurationManager.AppSettings["BATCH_ATTENDANCE_DOCUMENT_EXTRACTOR_EMAIL_TEMPLATE"],
                subject,
                messageArgs,
                AppConfig.Get("BATCH_ATTENDANCE_DOCUMENT_EXTRACTOR_TO_EMAIL"),
                "",
                null,
                null,
                null,
                organisationEmailFromMappings.GetValueOrDefault(orgId)
            )?.isSent == true)
            {
                _objLogger.Info($"Batch Attendance Email Sent | BatchId={batchId}");
            }
            else
            {
                _objLogger.Warn($"Failed to send Batch Attendance Email | BatchId={batchId}");
            }
        }

        // Send Weekly Presentation Report email with attachment
        public async Task SendWeeklyPresentationReportEmail(
            int orgId,
            string fromDate,
            string toDate,
            string filePath)
        {
            // Unlike the batch email, this method has no try/catch, so repository, config or send
            // exceptions reach the caller.
            var orgRepo = new OrganisationRepo(_conn);
            var org = await orgRepo.GetOrgById(orgId);

            var organisationName = !string.IsNullOrWhiteSpace(org?.OrganisationName)
                ? org.OrganisationName
                : "Organisation";

            var emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter") ?? "";

            var messageArgs = new
            {
                OrganisationName = organisationName,
                FromDate = fromDate,
                ToDate = toDate,
                ReportFilePath = filePath,
                emailFooter = emailFooter
            };

            // Both {FromDate} and {ToDate} in the configured subject are replaced with the
            // caller's strings unchanged.
            string subject = ConfigurationManager.AppSettings["WEEKLY_PRESENTATION_EMAIL_SUBJECT"]
                .Replace("{FromDate}", fromDate)
                .Replace("{ToDate}", toDate);

            // Call the Email helper
            if (EmailHelper.SendEmail(
                ConfigurationManager.AppSettings["WEEKLY_PRESENTATION_EMAIL_TEMPLATE"],
                subject,
                messageArgs,
                AppConfig.Get("WEEKLY_PRESENTATION_TO_EMAIL"),
                "",
                null,
                new List<string> { filePath },      // attachments
                null,
                organisationEmailFromMappings.GetValueOrDefault(orgId)
            )?.isSent == true)
            {
                _objLogger.Info($"Weekly Presentation Report Email Sent | File={filePath}");
            }
            else
            {
                _objLogger.Warn($"Failed to send Weekly Presentation Report Email | File={filePath}");
            }
        }

        /// <summary>
        /// Notifies reassigned work permit approvers. Invalid input at each guard ends the method
        /// quietly, before anything is saved or sent.
        /// </summary>
        public void SendNotificationToReAssignedApproversForWorkPermit(
            string eventName,
            string approverIdsJson,
            string workPermitId,
            string organisationName,
            string siteName,
            string createdByUserName,
            string workPermitUid,
            long orgId)
        {
            _objLogger.Info("Executing email and WhatsApp notifications to WorkPermit approvers");

            // Blank JSON gives an empty list, which stops the method at the next check. Malformed
            // JSON makes JsonConvert throw, and nothing here catches it.
            var approverIds = GetApproverIds(approverIdsJson);
            if (!approverIds.Any())
                return;

            // A non-numeric id becomes 0, so "abc" and "0" both stop here, as does any negative
            // id.
            var workPermitIdInt = SafeConvertToInt(workPermitId);
            if (workPermitIdInt <= 0)
                return;

            // Approvers are filtered to active users of the organisation inside this call, so an
            // empty result means none of them are active there.
            var notificationData = InitializeNotificationData(orgId, workPermitId, approverIds);
            if (notificationData == null || notificationData.ApproversInfo == null || !notificationData.ApproversInfo.Any())
                return;

            // Build notification context
            var notificationContext = new WorkPermitNotificationContext
            {
                OrgId = orgId,
                WorkPermitId = workPermitIdInt,
                OrganisationName = organisationName,
                SiteName = siteName,
                CreatedByUserName = createdByUserName,
                WorkPermitUid = workPermitUid,
                EmailFooter = notificationData.EmailFooter,
                Link = notificationData.Link
            };

            // Both collections start empty and go first to the approver processing and then to the
            // module-notification save. The second call therefore sees whatever the first one
            // recorded.
            var approversForEmail = new Dictionary<int, string>();
            var approverIdsForNotification = new List<int>();

            // Process approvers
            ProcessApproverNotifications(
                notificationData.ApproversInfo,
                notificationContext,
                approverIdsForNotification,
                approversForEmail
            );


            // Save module notifications
            SaveModuleNotifications(
                notificationContext,
                approverIdsForNotification,
                approversForEmail,
                notificationData.MimetoModuleId
            );


       
            // One notification object is built and reused for every device of every approver.
            var notificationDetails = new NotificationDBO();
            var notificationTempateSubject = ConfigurationManager.AppSettings["WORK_PERMIT_REASSIGN_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var notificationTemplateBody = ConfigurationManager.AppSettings["WORK_PERMIT_REASSIGN_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDeviceRepo = new UserDeviceRepo(connectionString);
            PelrivoHelper.LogInfo("# Preparing notification body #");


            // The configured body takes the permit UID as {0} and the site name as {1}.
            notificationTemplateBody = String.Format(notificationTemplateBody, workPermitUid, siteName);
            notificationDetails.Description = notificationTemplateBody;
            notificationDetails.LinkUrl = notificationData.Link;


      

            // These properties are shared by every push sent in the loop below. The title comes
            // from the configured subject setting.
            var properties = new PushNotificationProperties
            {
                NotificationType = IncidentReporter.NotificationSender.Models.NotificationType.WORK_PERMIT_REASSIGN,
                OrganisationId = Convert.ToInt32(orgId),
                WorkPermitId = workPermitIdInt,
                SiteName = siteName,
                TitleOverride = notificationTempateSubject,
            };

            // This loops over the filtered ApproversInfo, so devices are looked up for active
            // approvers only.
            foreach (var targetedApprover in notificationData.ApproversInfo.Select(a => a.Id))
            {
                int userId= (int)targetedApprover;
                // Devices are looked up by event name, organisation and user, so one approver may
                // receive several pushes.
                List<UserDeviceDBO> userDevices = GetTargetedUserDevices(eventName, (int)orgId, userId);
                foreach (UserDeviceDBO userDevice in userDevices)
                {
                    PelrivoHelper.LogInfo("# Checking for device existence #");
                    // Null device entries are skipped with a log line and do not stop the loop.
                    if (userDevice != null)
                    {
                        PelrivoHelper.LogInfo("# User device exists #");
                        _objLogger.Debug("Sending ReAssigned To Notification for Work Permit Id:" + workPermitIdInt);

                        // The push result is only logged. A failed push is not retried and does
                        // not stop the other devices.
                        var isPushNotificationSent = AwsHelper.SendAppNotification(
                            userDevice,
                            notificationDetails,
                            organisationName,
                            connectionString,
                            properties
                        );
                        if (!isPushNotificationSent)
                        {
                            PelrivoHelper.LogInfo("# Push notification did not send #");
                        }
                        else
                        {
                            PelrivoHelper.LogInfo("# Push notification sent #");
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# No device exists #");
                    }
                }
            }
        }

        /// <summary>
        /// Gathers everything the reassignment needs in one place: the module id, the organisation
        /// footer, the permit link and the details of the active approvers.
        /// </summary>
        private NotificationInitResult InitializeNotificationData(
        long orgId,
        string workPermitId,
        List<int?> approverIds)
        {
            var taltetorRepo = new TaltetorRepo(_conn);
            var usersRepo = new UsersRepo(_conn);
            var orgRepo = new OrganisationRepo(_conn);

            // The module id is looked up by the literal name "Work Permit", so that name must
            // match the stored module name.
            var mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");
            // Returns null on any lookup failure, and the footer lookup then receives null
            // settings.
            var organisation = GetOrganisation(orgRepo, orgId);
            var emailFooter = GetEmailFooter(organisation);
            var link = BuildWorkPermitLink(orgId, workPermitId);


            // Replaces the caller's id list with only those approvers active in this organisation
            // before their details are loaded.
            approverIds = GetActiveUserIdsForOrganisation(approverIds, (int)orgId);
            var approversInfo = usersRepo.GetUserDetailsByIds(approverIds);

            return new NotificationInitResult
            {
                MimetoModuleId = mimetoModuleId,
                EmailFooter = emailFooter,
                Link = link,
                ApproversInfo = approversInfo
            };
        }

        /// <summary>
        /// Null or whitespace input gives an empty list instead of a deserialisation call. A JSON
        /// null literal also becomes an empty list through the ?? fallback.
        /// </summary>
        private static List<int?> GetApproverIds(string approverIdsJson)
        {
            if (string.IsNullOrWhiteSpace(approverIdsJson))
                return new List<int?>();

            return JsonConvert.DeserializeObject<List<int?>>(approverIdsJson) ?? new List<int?>();
        }

        /// <summary>
        /// Returns 0 for null, empty, non-numeric or out-of-range text. Callers treat 0 as invalid.
        /// </summary>
        private static int SafeConvertToInt(string value)
        {
            return int.TryParse(value, out int result) ? result : 0;
        }

        /// <summary>
        /// Blocks on the async repository call and turns any exception into null, so a failed
        /// lookup never stops the notification flow.
        /// </summary>
        private static OrganisationDBO GetOrganisation(OrganisationRepo orgRepo, long orgId)
        {
            try
            {
                return orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the email methods, this has no empty-string fallback, so the footer may be null
        /// when the setting is absent.
        /// </summary>
        private string GetEmailFooter(OrganisationDBO organisation)
        {
            return GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
        }

        /// <summary>
        /// The WORK_PERMIT_VIEW_LINK setting takes orgId as {0} and the permit id text as {1}.
        /// string.Format throws if the setting is missing.
        /// </summary>
        private static string BuildWorkPermitLink(long orgId, string workPermitId)
        {
            return string.Format(
                ConfigurationManager.AppSettings["WORK_PERMIT_VIEW_LINK"],
                orgId,
                workPermitId
            );
        }

        
    }

}
