/*
 * Turns queued notification events into calls on Notifier. HandleMessage decodes each body as
 * UTF-8 JSON into an Event, finds its EventName in the static Calls table and runs that entry.
 * Most entries come from Call, which reads named event arguments in the target method's parameter
 * order. Others read the whole argument set as one typed request, collect numbered keys into a
 * list, or pick between methods and split one event into several calls. Every entry ends in
 * Invoke, which picks the Notifier method by name and parameter count, converts each value with
 * ToArgument and waits for a returned Task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NsqSharp;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using IncidentReporter.NotificationSender.DAL.Events;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class EventHandler : PelrivoHelper, IHandler
    {
        /// <summary>
        /// Activity messages go to this class's own logger; failures go to the separately named
        /// "ExceptionLogger" so the NLog configuration can route errors apart.
        /// </summary>
        Logger _objLogger = LogManager.GetCurrentClassLogger();
        Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Nothing is set up per instance. The Calls table is static and built once for the type,
        /// and HandleMessage creates a new Notifier for every message, so no Notifier instance is
        /// shared between messages.
        /// </summary>
        public EventHandler()
        {
        }

        /// <summary>
        /// Reads one queued Event{EventName, EventArgs} and calls the Notifier method for that
        /// event name. A failure is logged and the message is finished, so a broken event is not
        /// sent again and again.
        /// </summary>
        public void HandleMessage(IMessage message)
        {
            // The body is read as UTF-8 text. The same text is deserialized and is logged
            // unchanged when it carries no event name.
            string body = Encoding.UTF8.GetString(message.Body);
            // Declared outside the try so the catch can log the event name. It is still null there
            // when deserialization itself threw, and the log then records a null EventName.
            Event objEvent = null;
            try
            {
                // Malformed JSON throws here and goes straight to the catch, where it is logged
                // together with the message id.
                objEvent = JsonConvert.DeserializeObject<Event>(body);
                // A body that deserializes to null, such as the JSON literal null, cannot be
                // routed. Neither can an event whose name is empty or whitespace. Both only get a
                // warning.
                if (objEvent == null || string.IsNullOrWhiteSpace(objEvent.EventName))
                {
                    // The raw body goes into the warning so the unroutable message can be
                    // inspected from the log.
                    LogWarn("Message without an event name: " + body, null, nameof(HandleMessage));
                    // This is a normal return, not an exception, so this case never reaches the
                    // error log.
                    return;
                }

                LogInfo("### Handling event " + objEvent.EventName + " ###", null, nameof(HandleMessage));

                NotificationEvents eventName;
                Action<Notifier, Event> call;
                // Two checks run in order. First, the name must parse to a NotificationEvents
                // member, case-sensitively because ignoreCase is false, so "update_user" does not
                // match Update_USER. Second, that member must have an entry in Calls.
                // Enum.TryParse also accepts numeric text: a name like "5" parses to the value 5
                // and is dispatched only if Calls holds that value.
                if (!Enum.TryParse(objEvent.EventName, false, out eventName) || !Calls.TryGetValue(eventName, out call))
                {
                    // One warning covers both an unknown name and a known member that has no table
                    // entry. The event is then dropped.
                    LogWarn("No notification is sent for event " + objEvent.EventName, null, nameof(HandleMessage));
                    return;
                }

                // Runs the table entry synchronously. Invoke waits on any Task the Notifier method
                // returns, so when this line returns the work has finished or its exception has
                // come back to this try.
                call(new Notifier(), objEvent);
                // Logged only when the entry returned without throwing. For ESCALATE_NOTIFICATION
                // it is logged even when a channel failed, because Escalate catches channel
                // failures itself.
                LogInfo("### Handled event " + objEvent.EventName + " ###", null, nameof(HandleMessage));
            }
            catch (Exception ex)
            {
                // MethodInfo.Invoke wraps an exception thrown by a synchronous Notifier method in
                // TargetInvocationException, so unwrapping logs the real error. Exceptions from a
                // returned Task come out of GetResult unwrapped. JSON, lookup and conversion
                // errors are logged as thrown.
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                // The context pairs the event name with the queue message id, so a logged failure
                // can be matched to its message. The exception is not rethrown.
                LogError(inner, new { EventName = objEvent?.EventName, MessageId = message.Id }, nameof(HandleMessage));
            }
        }

        /// <summary>
        /// Logs as an error a message the consumer reports as failed. The entry holds the message
        /// id, how many delivery attempts it had and its body decoded as UTF-8.
        /// </summary>
        public void LogFailedMessage(IMessage message)
        {
            LogError("Message " + message.Id + " failed " + message.Attempts + " times: " + Encoding.UTF8.GetString(message.Body),
                null, nameof(LogFailedMessage));
        }

        /// <summary>
        /// Event name to Notifier call. An argument name is the key the publisher (API, 002) adds to
        /// the event; "@EventName" passes the event name itself and "=value" a fixed value.
        /// </summary>
        private static readonly Dictionary<NotificationEvents, Action<Notifier, Event>> Calls = new Dictionary<NotificationEvents, Action<Notifier, Event>>
        {
            // Sign-up, sign-in and users
            { NotificationEvents.SEND_OTP, Call("SendOTP", "MobileNumber", "OTP") },
            { NotificationEvents.SEND_OTP_WHATSAPP, Call("SendOTPWhatsApp", "WhatsappNumber", "OTP") },
            { NotificationEvents.ADD_USER, Call("SendAddUserEmail", "DisplayName", "Password", "Email", "OrganisationName", "UserDivisions", "UserIncidentSites", "OldEmail", "WhatsAppNumber", "OrganisationId", "MobileNumber") },
            { NotificationEvents.ADD_DOMAIN_USER, Call("SendAddDomainUserEmail", "DisplayName", "Password", "Email", "UserUid", "OrganisationName", "UserDivisions", "UserIncidentSites", "WhatsAppNumber", "OrganisationId", "MobileNumber") },
            { NotificationEvents.ADD_APP_USER, Call("SendAddAppUserEmail", "DisplayName", "Password", "Email", "OrganisationName", "UserUid", "MobileNumber", "UserDivisions", "UserIncidentSites", "WhatsAppNumber", "OrganisationId") },
            { NotificationEvents.ADD_USER_WITH_CONSENT, Call("SendAddUserWithConsentEmail", "DisplayName", "Password", "Email", "OrganisationName", "ReferenceId", "WhatsAppNumber", "OrganisationId") },
            { NotificationEvents.ADD_APP_USER_WITH_CONSENT, Call("SendWhatsAppNotificationForConsent", "OrgId", "UserId", "DisplayName", "Email", "OrganisationName", "MobileNumber") },
            { NotificationEvents.Update_USER, Call("SendUpdateUserEmail", "DisplayName", "Password", "Email", "OrganisationName", "UserDivisions", "UserIncidentSites", "OldEmail", "OrganisationId") },
            { NotificationEvents.UPDATE_DOMAIN_USER, Call("SendUpdateDomainUserEmail", "DisplayName", "Password", "Email", "UserUid", "OrganisationName", "UserDivisions", "UserIncidentSites", "WhatsAppNumber", "OrganisationId") },
            { NotificationEvents.Update_APP_USER, Call("SendUpdateAppUserEmail", "DisplayName", "Password", "Email", "OrganisationName", "UserUid", "MobileNumber", "UserDivisions", "UserIncidentSites", "OrganisationId") },
            { NotificationEvents.ADD_ADMIN_USER, Call("SendAdminUserCreatedEmail", "Name", "Email", "Password") },
            { NotificationEvents.NEW_REGISTRATION, Call("SendNewUserRegisterAcknowledgementEmail", "OrganisationName", "Email", "FirstName", "LastName", "Address") },
            { NotificationEvents.PASSWORD_RESET, Call("SendPasswordResetEmail", "DisplayName", "Password", "Email", "OrganisationId") },
            { NotificationEvents.FORGOT_PASSWORD_RESET, Call("SendForgotPasswordResetNotification", "UserName", "ResetPasswordLink", "TokenValidityMinutes", "NotificationMedium", "Email") },
            { NotificationEvents.NEW_ORGANISATION_OWNER, Call("SendNotificationForNewOrganisationOwner", "UserIds", "OrganisationName") },
            { NotificationEvents.DEMO_REQUEST, CallWithArgsAs<DemoRequest>("SendDemoEmail") },
            { NotificationEvents.SUGGESTION_REQUEST, CallWithArgsAs<SuggestionRequest>("SendSuggestionEmail") },
            { NotificationEvents.SUPPORT_EMAIL_NOTIFICATION, (notifier, e) => Invoke(notifier, "SendSupportEmailRequest", e.Get("OrganisationID"), e.Get("UserID"), e.Get("Severity"), e.Get("Description"), Numbered(e, "Attachment", "AttachmentsCount", "")) },
            { NotificationEvents.BULK_EXPORT_READY, Call("SendBulkExportReadyEmail", "UserId", "DownloadLink") },
            { NotificationEvents.OTA_UPDATE_NOTIFICATION, Call("PublishToSnsTopic", "CapawesomeEventType", "DeploymentId") },
            { NotificationEvents.TELMEVO_SERVICE_TEMPLATE, Call("SendMaintenanceNotifications", "OrgIds", "Message") },
            { NotificationEvents.EXPIRED_TODAY_MAIL, Call("SendExpiredOrganisationEmail", "OrganisationName", "@EventName") },
            { NotificationEvents.EXPIRED_TWO_TODAYS_MAIL, Call("SendExpiredOrganisationEmail", "OrganisationName", "@EventName") },
            { NotificationEvents.EXPIRED_ONE_WEEK_MAIL, Call("SendExpiredOrganisationEmail", "OrganisationName", "@EventName") },

            // Portal notifications
            { NotificationEvents.PORTAL_NOTIFICATION, (notifier, e) => Invoke(notifier, "SendNotifcationsToUsers", e.Get("NotificationID"), Numbered(e, "PetParentID", "PetParentIDCount", "")) },
            { NotificationEvents.PORTAL_SMS_NOTIFICATION, (notifier, e) => Invoke(notifier, "SendSmsNotifcationsToUsers", e.Get("NotificationID"), Numbered(e, "PetParentID", "PetParentIDCount", "")) },
            { NotificationEvents.PORTAL_WHATSAPP_NOTIFICATION, (notifier, e) => Invoke(notifier, "SendWhatsAppNotifcationsToUsers", e.Get("NotificationID"), Numbered(e, "PetParentID", "PetParentIDCount", "")) },

            // Incidents
            { NotificationEvents.NEW_INCIDENT, NewIncident },
            { NotificationEvents.ASSET_MAINTENANCE_TICKET_NOTIFICATION, Call("SendAssetMaintenanceTicketCreationNotification", "IncidentId", "UserIds") },
            { NotificationEvents.INCIDENT_MEDIA_REPORT, Call("SendIncidentAttachmentsReport", "IncidentID") },
            { NotificationEvents.NEW_INCIDENT_WHATSAPP, Call("SendIncidentCreationWhatsAppNotifcationsToAppUsers", "IncidentIDWhatsappToAppUsers") },
            { NotificationEvents.INCIDENT_RESOLUTION, Call("SendResolutionNotification", "UserID", "IncidentID") },
            { NotificationEvents.ESCLATED_MAIL, Call("SendEscalatedEmail", "IncidentId") },
            { NotificationEvents.ESCALATE_NOTIFICATION, Escalate },
            { NotificationEvents.ASSIGNED_TO_NOTIFICATION, Call("TriggerAssignedToNotification", "AssignedIncidentID", "AssignedToID", "@EventName") },
            { NotificationEvents.INFORM_TO_INCIDENT_CREATION_NOTIFICATION, Call("SendInformToNotificationAsync", "@EventName", "IncidentId", "InformToUserId") },
            { NotificationEvents.UPDATE_INCIDENT_NOTIFICATION, Call("SendUpdateIncidentNotification", "@EventName", "IncidentId", "IncidentHistoryId", "IsTicketAssigned") },
            { NotificationEvents.INFORM_TO_INCIDENT_UPDATE_NOTIFICATION, Call("SendInformToUpdateNotification", "IncidentId", "IncidentHistoryId", "IsTicketAssignedRecently", "CurrentLoggedInUserRoles") },
            { NotificationEvents.INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_1, Call("SendIncidentClosureNotification", "IncidentId", "ClosedById", "=1", "@EventName") },
            { NotificationEvents.INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_2, Call("SendIncidentClosureNotification", "IncidentId", "ClosedById", "=2", "@EventName") },
            { NotificationEvents.INCIDENT_REOPEN_NOTIFICATION, Call("SendIncidentReopenNotification", "@EventName", "IncidentId", "ClosedById") },
            { NotificationEvents.HEALTH_INCIDENT_CREATION_NOTIFICATION, Call("SendHealthIncidentFIRCreationNotificationAsync", "@EventName", "UserId", "IncidentId", "OrgId", "HealthId") },
            { NotificationEvents.TICKET_EXTENSION_REQUEST_NOTIFICATION, Call("SendIncidentExtensionRequestNotification", "UserIds", "OrganisationId", "IncidentId", "IncidentUid", "Comment", "RequestedExtensionDate", "RequestedByUserName") },
            { NotificationEvents.EXTERNAL_INCIDENT_FIRRELEASED_NOTIFICATION, Call("SendExternalIncidentFIRReleasedNotificationAsync", "EmailIds", "IncidentId", "OrgId") },
            { NotificationEvents.EXTERNAL_INVESTIGATION_FINAL_REPORT_RELEASED_NOTIFICATION, Call("SendExternalUserIncidentInvestigationFinalReportNotificationAsync", "EmailIds", "InvestigationId", "OrgId") },
            { NotificationEvents.SUPERVISOR_ALERT_WORKPLACE_INJURY_INCIDENT, Call("SendSupervisorAlertWorkplaceInjuryAsync", "UserId", "IncidentId", "OrgId") },
            { NotificationEvents.DRAFT_HEALTH_RECORD_REMINDER, Call("SendDraftHealthRecordReminderEmail", "OrgId", "UserId", "Email", "DraftHealthRecordIds") },
            { NotificationEvents.INCIDENT_SUBMITTED_NOTIFICATION, Call("SendIncidentSubmittedNotificationAsync", "@EventName", "UserId", "IncidentId", "OrgId", "InjuredCount") },
            { NotificationEvents.INCIDENT_VALIDATED_NOTIFICATION, Call("SendIncidentValidatedNotificationAsync", "@EventName", "UserId", "IncidentId", "OrgId", "PreviousApproverName", "InjuredCount") },
            { NotificationEvents.INCIDENT_INVESTIGATION_INPROGRESS_NOTIFICATION, Call("SendIncidentInvestigationInProgressNotificationAsync", "@EventName", "UserId", "IncidentId", "OrgId", "InjuredCount", "PreviousApproverName") },
            { NotificationEvents.INCIDENT_FIRRELEASED_NOTIFICATION, Call("SendIncidentFIRReleasedNotificationAsync", "@EventName", "UserId", "IncidentId", "OrgId", "PreviousApproverName", "InjuredCount") },
            { NotificationEvents.INCIDENT_REVERTED_NOTIFICATION, Call("SendIncidentRevertedNotificationAsync", "@EventName", "UserId", "IncidentId", "OrgId", "RevertComments") },
            { NotificationEvents.SAFETY_ALERT_ESCALATION_NOTIFICATION, Call("SendSafetyAlertEscalationNotification", "IncidentId", "IncidentUid", "OrgId", "UserId") },

            // Tasks
            { NotificationEvents.NOTIFICATION_TO_TASK_ASSIGNEES, Call("SendNotificationToTaskAssignees", "@EventName", "TaskId", "OrganisationId", "TaskUid", "TaskPriority", "TaskDescription", "DueDate", "AssigneeUserDetails", "CategoryName") },
            { NotificationEvents.TASK_CLOSURE_NOTIFICATION_VALIDATION_1, Call("SendTaskClosureNotification", "@EventName", "TaskId", "OrgId", "=1") },
            { NotificationEvents.TASK_CLOSURE_NOTIFICATION_VALIDATION_2, Call("SendTaskClosureNotification", "@EventName", "TaskId", "OrgId", "=2") },
            { NotificationEvents.TASK_REJECTED_NOTIFICATION, Call("SendTaskRejectionNotification", "@EventName", "TaskId", "OrgId") },
            { NotificationEvents.TASK_CREATE_EHS_NOTIFICATION, Call("SendTaskOpenDetailsToSiteEHS", "@EventName", "TaskId", "OrgId") },
            { NotificationEvents.TASK_EXTENSION_REQUEST_NOTIFICATION, Call("SendTaskExtensionRequestNotification", "@EventName", "UserIds", "OrganisationId", "TaskId", "TaskUid", "Comment", "RequestedExtensionDate", "RequestedByUserName") },
            { NotificationEvents.TASK_ESCLATION_NOTIFICATION, Call("SendTaskEscalationMail", "AssigneeIds", "OrgId", "TaskId", "EmailTemaplatePath", "CcUserEmails") },

            // Reminders and summaries sent by the RenewalReminder jobs
            { NotificationEvents.TASK_REMINDER_NOTIFICATION, Call("TaskReminderNotification", "TaskReminderNotification") },
            { NotificationEvents.INSPECTION_REMINDER_NOTIFICATION, Call("InspectionReminderNotification", "InspectionReminderNotification") },
            { NotificationEvents.NOTIFICATION_FOR_AUDIT_REMINDER, Call("AuditReminderNotification", "AuditReminderNotification") },
            { NotificationEvents.NOTIFICATION_FOR_HIRA_REMINDER, Call("HiraReminderNotification", "HiraReminderNotification") },
            { NotificationEvents.NOTIFICATION_FOR_PSSR_REMINDER, Call("PssrReminderNotification", "PSSRReminderNotification") },
            { NotificationEvents.NOTIFICATION_FOR_MOC_REMINDER, Call("MocReminderNotification", "MocReminderNotification") },
            { NotificationEvents.ASSET_CERTIFICATION_REMINDER_NOTIFICATION, Call("AssetCertificationReminderNotification", "AssetCertificationReminderNotification", "OrganisationId") },
            { NotificationEvents.CONTARACT_EXPIRY_NOTIFICATION, Call("ContractExpiryNotification", "ContractExpiryNotification") },
            { NotificationEvents.INSPECTION_NEXT_DUE_DATE_NOTIFICATION, Call("InspectionNextDueDateNotificationAsync", "InspectionNextDueDateNotification") },
            { NotificationEvents.NEXT_INSPECTION_CREATION_NOTIFICATION, Call("NextInspectionCreationReminderExecuteAsync", "NextInspectionCreationReminder", "AdditionalUserIds") },
            { NotificationEvents.NEXT_INSPECTION_V2_CREATION_NOTIFICATION, Call("NextInspectionV2CreationReminderExecuteAsync", "NextInspectionV2CreationReminder") },
            { NotificationEvents.WEEKLY_SUMMARY_EMAIL_NOTIFICATION, (notifier, e) => { if (e.Get("WeeklyReportNotifications") != null) Call("SendWeeklyReportNotificationAsync", "WeeklyReportNotifications")(notifier, e); else Call("SendWeeklySummaryNotificationAsync", "WeeklySummaryNotifications")(notifier, e); } },
            { NotificationEvents.WEEKLY_REPORT_EMAIL_NOTIFICATION, Call("SendWeeklyReportNotificationAsync", "WeeklyReportNotifications") },
            { NotificationEvents.MONTHLY_SUMMARY_EMAIL_NOTIFICATION, Call("SendMonthlySummaryNotificationAsync", "MonthlyReportNotifications") },
            { NotificationEvents.DAILY_REPORT_EMAIL_NOTIFICATION, Call("SendDailyReportNotificationAsync", "DailyReportNotifications") },
            { NotificationEvents.PTW_DAILY_SUMMARY_EMAIL_NOTIFICATION, Call("SendPtwDailySummaryEmailAsync", "PtwDailySummaryNotifications") },
            { NotificationEvents.SAFETY_ALERT_EHS_SUMMARY_EMAIL_NOTIFICATION, Call("SendSafetyAlertEhsSummaryEmailAsync", "SafetyAlertEhsSummaryNotifications") },
            { NotificationEvents.NOTIFICATION_FOR_WEEKLY_PRESENTATION_REPORT, Call("SendWeeklyPresentationReportEmail", "OrgId", "FromDate", "ToDate", "FilePath") },

            // Audits
            { NotificationEvents.AUDIT_CREATION_NOTIFICATION, Call("SendAuditCreationNotificationAsync", "@EventName", "AuditorsUserIds", "AuditId", "OrgId") },
            { NotificationEvents.AUDIT_CREATION_NOTIFICATION_SUBMIT, Call("SendAuditCreationNotificationSubmitAsync", "@EventName", "AuditorsUserIds", "AuditId", "OrgId") },

            // Inspections
            { NotificationEvents.NOTIFICATION_FOR_INSPECTION_ASSIGNEES, Call("SendNotificationForInspectionAssignees", "@EventName", "UserIds", "InspectionUID", "Name", "Type", "Site", "InspectionId", "Status", "CreatedBy", "CreatedOn", "OrganisationId") },
            { NotificationEvents.NOTIFICATION_FOR_INSPECTION_COMPLETION, Call("SendNotificationForInspectionCompletion", "@EventName", "UserId", "InspectionUID", "Name", "Type", "Site", "InspectionId", "Status", "CreatedOn", "OrganisationId") },
            { NotificationEvents.NOTIFICATION_FOR_INSPECTION_INFORM_TO_USERS, Call("SendNotificationForInspectionInformToUser", "UserIds", "InspectionUID", "Name", "Type", "Site", "InspectionId", "Status", "CreatedBy", "CreatedOn") },
            { NotificationEvents.ASSET_MAINTENANCE_INSPECTION_NOTIFICATION, Call("SendAssetMaintenanceInspectionCreationNotification", "@EventName", "UserIds", "InspectionUID", "Name", "Type", "Site", "InspectionId", "Status", "CreatedBy", "CreatedOn") },
            { NotificationEvents.NEW_INSPECTION_CREATED, Call("SendAssetMaintenanceInspectionCreationNotification", "@EventName", "UserIds", "InspectionUID", "Name", "Type", "Site", "InspectionId", "Status", "CreatedBy", "CreatedOn") },

            // Permits to work
            { NotificationEvents.NOTIFICATION_TO_ISSUER, Call("SendNotificationToIssuerForCreatingPermitToWork", "@EventName", "PtwId", "CompanyId", "StringIssuerIds", "StringReceieveAllPtwUserIds", "OrganisationId", "SiteName", "JobType", "StatusChangeByUserDisplayName", "RequestedOnTime", "PermitToWorkUID", "StartDate", "WorkLocation", "AssignedUserDisplayName", "NextStatus", "ModeOfNotifications", "CustomStatusNames") },
            { NotificationEvents.NOTIFICATION_TO_ALL_EXCEPT_REQUESTER, Call("SendNotificationOfValidationRequestedToAllExceptRequester", "@EventName", "PtwId", "StringUserIds", "StringPrevStateUserIds", "StringReceiveAllPtwUserIds", "OrganisationId", "SiteName", "JobType", "StatusChangeByUserDisplayName", "RequestedOnTime", "PermitToWorkUID", "StartDate", "WorkLocation", "AssignedUserDisplayName", "NextStatus", "ModeOfNotifications", "CustomStatusNames") },
            { NotificationEvents.NOTIFICATION_FOR_VALIDATION_ISSUED, Call("SendNotificationForValidationIssued", "@EventName", "PtwId", "PermitToWorkUID", "StringUserIds", "StringPrevStateUserIds", "StringReceiveAllPtwUserIds", "OrganisationId", "JobType", "StatusChangeByUserDisplayName", "StatusChangedTime", "StartDate", "WorkLocation", "SiteName", "AssignedUserDisplayName", "NextStatus", "ModeOfNotifications", "CustomStatusNames") },
            { NotificationEvents.NOTIFICATION_FOR_APPROVING_VALIDATION_PTW_TO_ALL_EXCEPT_APPROVER, Call("SendNotificationForApprovingValidationRequestToAllExceptApproved", "@EventName", "PtwId", "PermitToWorkUID", "StringUserIds", "StringPrevStateUserIds", "OrganisationId", "JobType", "StatusChangeByUserDisplayName", "StatusChangedTime", "StartDate", "WorkLocation", "SiteName", "ModeOfNotifications", "CustomStatusNames") },
            { NotificationEvents.NOTIFICATION_FOR_REJECTING_VALIDATION_PTW_TO_ALL_EXCEPT_APPROVER, Call("SendNotificationForRejectingValidationRequestToAllExceptApproved", "@EventName", "PtwId", "PermitToWorkUID", "StringUserIds", "StringPrevStateUserIds", "StringReceiveAllPtwUserIds", "OrganisationId", "JobType", "StatusChangeByUserDisplayName", "StatusChangedTime", "StartDate", "WorkLocation", "RejectionReason", "SiteName", "ModeOfNotifications", "CustomStatusNames") },
            { NotificationEvents.NOTIFICATION_TO_ISSUER_FOR_EXTENDED_PTW, Call("SendNotificationToIssuersForExtensionPTW", "@EventName", "StringUserIds", "StringReceiveAllPtwUserIds", "DurationInHours", "StatusChangeByUserDisplayName", "PermitToWorkUID", "PtwId", "StartDate", "StatusChangedTime", "SiteName", "JobType", "OrganisationId", "WorkLocation", "AssignedUserDisplayName", "NextStatus", "ModeOfNotifications", "CustomStatusNames") },
            { NotificationEvents.NOTIFICATION_TO_ALL_EXCEPT_REVIEWER_FOR_EXTENSION_PTW, Call("SendNotificationToAllExceptReviewerForExtendedPTW", "@EventName", "PtwId", "PermitToWorkUID", "StringUserIds", "StringPrevStateUserIds", "DurationInHours", "AssignedUserDisplayName", "OrganisationId", "JobType", "StatusChangeByUserDisplayName", "StatusChangedTime", "StartDate", "WorkLocation", "SiteName", "ModeOfNotifications", "CustomStatusNames") },
            { NotificationEvents.NOTIFICATION_TO_ALL_FOR_EXTENSION_REJECTED, Call("SendNotificationToAllForExtensionRejectedStatus", "@EventName", "PtwId", "PermitToWorkUID", "StringUserIds", "StringReceiveAllPtwUserIds", "DurationInHours", "OrganisationId", "JobType", "StatusChangeByUserDisplayName", "StatusChangedTime", "StartDate", "WorkLocation", "RejectionReason", "SiteName", "ModeOfNotifications", "CustomStatusNames") },
            { NotificationEvents.ASK_USER_CONSENT, Call("SendNotificationToAskUserConsent", "TwiWhatsappNumber", "UserInvolvedIds", "PtwId", "PtwUid", "Date", "JobType", "Site", "WorkLocation") },
            { NotificationEvents.PTW_CLOSURE_NOTIFICATION, Call("SendNotificationForPendingClosure", "@EventName", "PermitToWork", "OrganisationPreference") },
            { NotificationEvents.REMINDER_NOTIFICATION_FOR_PTW_CLOSURE, Call("SendNotificationForPtwClosureReminder", "PtwRecords") },
            { NotificationEvents.REMINDER_PUSH_NOTIFICATION_FOR_PTW_CLOSURE, Call("SendPtwEndTimeReminderPushNotification", "@EventName", "PtwRecords") },
            { NotificationEvents.REMINDER_PUSH_NOTIFICATION_FOR_PTW_PENDING_WITH, Call("SendPtwPendingWithReminderPushNotification", "@EventName", "PtwPendingWithRecords") },
            { NotificationEvents.WORK_PERMIT_STATUS_CHANGE_TO_APPROVERS, Call("SendNotificationToApproversForWorkPermitStatusChange", "@EventName", "ApproverIds", "WorkPermitId", "NewStatus", "ChangedByName", "OrganisationName", "SiteName", "CreatedBy", "WorkPermitUid", "OrgId") },
            { NotificationEvents.WORK_PERMIT_REJECTED_MAIL_TO_REQUESTOR, Call("SendNotificationToRequestorForWorkPermitRejection", "@EventName", "RecipientIds", "WorkPermitId", "RejectedByName", "NewStatus", "OrgId") },
            { NotificationEvents.NOTIFICATION_FOR_WORK_PERMIT_CREATION, Call("SendNotificationForWorkPermitCreation", "@EventName", "ApproverIds", "WorkPermitId", "OrganisationName", "SiteName", "CreatedBy", "WorkPermitUid", "OrgId") },
            { NotificationEvents.DEPARTMENT_INCHARGE_NOTIFICATION_FOR_WORK_PERMIT_CREATION, Call("SendDepartmentInchargeNotificationForWorkPermitCreation", "@EventName", "UserIds", "WorkPermitId", "OrganisationName", "SiteName", "CreatedBy", "WorkPermitUid", "OrgId") },
            { NotificationEvents.WORK_PERMIT_CREATOR_CLARIFICATION_NOTIFICATION, Call("SendNotificationToWorkPermitCreatorForClarification", "@EventName", "UserId", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "ApproverName", "Clarification", "RequestedOn", "OrgId") },
            { NotificationEvents.WORK_PERMIT_APPROVER_CLARIFICATION_ANSWER_NOTIFICATION, Call("SendNotificationToWorkPermitApproverForClarificationAnswer", "@EventName", "UserId", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "CreatorName", "Clarification", "Answer", "answeredOn", "OrgId") },
            { NotificationEvents.WORK_PERMIT_APPROVAL_INVITATION_NOTIFICATION, Call("SendWorkPermitApprovalInvitationNotification", "@EventName", "UserIds", "InitiatorName", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "OrgId", "NextStatusName") },
            { NotificationEvents.WORK_PERMIT_APPROVED_INFORM_TO_CREATOR_NOTIFICATION, Call("SendWorkPermitApprovedInformToCreatorNotification", "@EventName", "CreatorId", "ApproverName", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "ApprovedOn", "OrgId", "StatusPastTenseName") },
            { NotificationEvents.WORK_PERMIT_EXTENSION_APPROVAL_INVITATION_NOTIFICATION, Call("SendWorkPermitExtensionApprovalInvitationNotification", "@EventName", "UserIds", "InitiatorName", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "OrgId") },
            { NotificationEvents.WORK_PERMIT_EXTENSION_APPROVED_INFORM_TO_CREATOR_NOTIFICATION, Call("SendWorkPermitExtensionApprovedInformToCreatorNotification", "@EventName", "CreatorId", "ApproverName", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "ApprovedOn", "OrgId") },
            { NotificationEvents.WORK_PERMIT_APPROVED_INFORM_TO_ROLES_NOTIFICATION, Call("SendWorkPermitApprovedInformToRolesNotification", "@EventName", "UserId", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "ApprovedOn", "OrgId") },
            { NotificationEvents.WORK_PERMIT_APPROVED_CONTRACTOR_SUPERVISOR_NOTIFICATION, Call("SendWorkPermitApprovedToContractorSupervisor", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "ApprovedOn", "OrgId") },
            { NotificationEvents.WORK_PERMIT_EXTENSION_HANDOVER_NOTIFICATION, Call("SendWorkPermitExtensionHandoverInformationNotification", "@EventName", "UserId", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "ExtensionTakenOn", "OrgId") },
            { NotificationEvents.WORK_PERMIT_EXTENSION_INFORMATION_NOTIFICATION, Call("SendWorkPermitExtensionInformationNotification", "@EventName", "UserIds", "CreatorName", "WorkPermitId", "WorkPermitUid", "SiteName", "OrganisationName", "OrgId", "ExtensionTakenOn", "ExtensionHours") },

            // Management of change, HIRA, safety kaizen, KPI
            { NotificationEvents.MOC_STATUS_CHANGE_TO_APPROVERS, Call("SendNotificationToApproversForMocStatusChange", "@EventName", "ApproverIds", "MocId", "NewStatus", "ChangedByName", "OrganisationName", "SiteName", "CreatedBy", "MocUid", "OrgId") },
            { NotificationEvents.NOTIFICATION_FOR_MOC_CREATION, Call("SendNotificationForMocCreationNew", "@EventName", "ApproverIds", "MocId", "OrganisationName", "SiteName", "CreatedBy", "MocUid", "OrgId") },
            { NotificationEvents.MOC_CREATOR_CLARIFICATION_NOTIFICATION, Call("SendNotificationToMOCCreatorForClarification", "@EventName", "UserId", "MocId", "MocUid", "SiteName", "OrganisationName", "ApproverName", "Clarification", "RequestedOn", "OrgId") },
            { NotificationEvents.MOC_APPROVER_CLARIFICATION_ANSWER_NOTIFICATION, Call("SendNotificationToMOCApproverForClarificationAnswer", "@EventName", "UserId", "MocId", "MocUid", "SiteName", "OrganisationName", "CreatorName", "Clarification", "Answer", "answeredOn", "OrgId") },
            { NotificationEvents.MOC_APPROVAL_INVITATION_NOTIFICATION, Call("SendMOCApprovalInvitationNotification", "@EventName", "UserIds", "InitiatorName", "MocId", "MocUid", "SiteName", "OrganisationName", "OrgId") },
            { NotificationEvents.MOC_APPROVED_INFORM_TO_CREATOR_NOTIFICATION, Call("SendMOCApprovedInformToCreatorNotification", "@EventName", "CreatorId", "ApproverName", "MocId", "MocUid", "SiteName", "OrganisationName", "ApprovedOn", "OrgId") },
            { NotificationEvents.HIRA_APPROVED_INFORM_TO_CREATOR_NOTIFICATION, Call("SendHIRAApprovedInformToCreatorNotification", "@EventName", "CreatorId", "ApproverName", "HiraId", "HiraUid", "SiteName", "OrganisationName", "ApprovedOn", "OrgId") },
            { NotificationEvents.INFORM_ADMIN_FOR_HIRA_MODIFICATION, Call("SendNotificationToInformAdminForHiraModification", "@EventName", "UserIds", "HiraId", "HiraUid", "InitiatorName", "InitiatedOn", "OrgId") },
            { NotificationEvents.INFORM_TO_USERS_FOR_HIRA_CREATION_ALL_SITES, Call("SendNotificationToInformUsersForHiraCreationForAllSites", "@EventName", "UserIds", "HiraId", "HiraUid", "InitiatorName", "InitiatedOn", "OrgId") },
            { NotificationEvents.SEND_HIRA_STATUS_NOTIFICATION, Call("SendNotificationForHiraStatus", "@EventName", "UserIds", "HiraId", "HiraUid", "InitiatorName", "InitiatedOn", "OrgId", "ModifiedByName") },
            { NotificationEvents.HIRA_APPROVAL_INVITATION_NOTIFICATION, Call("SendHIRAApprovalInvitationNotification", "@EventName", "UserIds", "CreatorName", "HiraId", "HiraUid", "SiteName", "OrganisationName", "OrgId", "InitiatedById") },
            { NotificationEvents.NOTIFICATION_FOR_PSSR_ASSIGNMENT, Call("SendNotificationForPssrAssignmentAsync", "@EventName", "UserIds", "PssrId", "PssrUid", "OrganisationName", "SiteName", "CreatedByUserName", "OrgId") },
            { NotificationEvents.NOTIFICATION_FOR_SAFETY_KAIZEN_CREATED, Call("SendSafetyKaizenCreatedNotification", "@EventName", "RecipientIds", "SafetyKaizenId", "SiteName", "CreatedByName", "SafetyKaizenUid", "OrganisationName", "OrgId") },
            { NotificationEvents.NOTIFICATION_FOR_SAFETY_KAIZEN_VALIDATED, Call("SendSafetyKaizenValidatedNotification", "@EventName", "RecipientIds", "SafetyKaizenId", "SiteName", "CreatedByName", "SafetyKaizenUid", "Status", "OrgId", "Comment") },
            { NotificationEvents.NOTIFICATION_FOR_SAFETY_KAIZEN_REJECTED, Call("SendSafetyKaizenRejectedNotification", "@EventName", "RecipientIds", "SafetyKaizenId", "SiteName", "CreatedByName", "SafetyKaizenUid", "Status", "OrgId", "Comment") },
            { NotificationEvents.NOTIFICATION_FOR_KPI_MASTER_CREATED, Call("SendKpiMasterCreatedNotificationAsync", "@EventName", "RecipientIds", "OrgId", "KpiMasterId", "KpiMasterUid", "CreatedByName", "Priority") },
            { NotificationEvents.NOTIFICATION_FOR_KPI_MASTER_UPDATED, Call("SendKpiMasterUpdatedNotificationAsync", "@EventName", "RecipientIds", "OrgId", "KpiMasterId", "KpiMasterUid", "UpdatedByName", "Priority") },

            // PPE
            { NotificationEvents.NOTIFICATION_FOR_PPE_KIT_RETURN, Call("SendPPEReturnReminderNotification", "SiteName", "IssuedToUserId", "IssuedToUserName", "IssuedByUserId", "IssuedByUserName", "PPEIssueId", "PPEUid", "ReturnTime", "OrganisationId") },
            { NotificationEvents.NOTIFICATION_FOR_PPE_OVERDUE, Call("SendOverduePPENotification", "SiteName", "IssuedToUserName", "IssuedByUserId", "IssuedByUserName", "PPEIssueId", "PPEUid", "ReturnExpectedBy", "AllNotificationUserIds", "OrganisationId") },

            // Training: courses, batches, TNI
            { NotificationEvents.NEW_BATCH_CREATION, Call("SendNotificationToFacultyForBatchCreation", "@EventName", "AllBatchFacultyNotifications") },
            { NotificationEvents.WHATSAPP_TO_BATCH_PARTICIPANTS, Call("SendNotificationToBatchParticipants", "BatchParticipantIds", "BatchId") },
            { NotificationEvents.COMPLETED_BATCH, Call("SendNotificationToBatchParticipantsForCompletedStatus", "@EventName", "BatchId") },
            { NotificationEvents.STOPPED_BATCH, Call("SendNotificationToBatchParticipantsForStoppedStatus", "@EventName", "BatchId") },
            { NotificationEvents.NOTIFICATION_FOR_COURSE_COMPLETION, Call("SendNotificationForCourseCompletion", "OrganisationId", "ParticipantId", "SiteName", "OrganisationName", "CompletionDateTime", "QrCodeRelativePath") },
            { NotificationEvents.TRAINING_ATTENDANCE_DOCUMENT_EXTRACTOR, Call("SendBatchAttendanceDocumentExtractorEmail", "OrgId", "CourseId", "BatchId", "BatchName", "ParticipantTableRows") },
            { NotificationEvents.NOTIFICATION_FOR_TNI_CREATED, Call("SendTniCreatedNotification", "OrganisationId", "OrganisationName", "TniId", "TniName", "UserIds") },
            { NotificationEvents.NOTIFICATION_FOR_TNI_UPDATED, Call("SendTniUpdatedNotification", "OrganisationId", "OrganisationName", "TniId", "TniName", "UserIds") },
            { NotificationEvents.NOTIFICATION_FOR_NOMINATIONS_SUBMITTED, Call("SendNominationsSubmittedNotification", "OrganisationId", "TniId", "TniName", "NominationId", "SubmittedById", "UserIds") },
            { NotificationEvents.NOTIFICATION_FOR_BATCH_SCHEDULE_UPDATED, Call("SendBatchScheduleUpdatedNotification", "@EventName", "OrganisationId", "CourseId", "BatchId", "UpdaterId") },
            { NotificationEvents.NOTIFICATION_FOR_BATCH_SCHEDULING_COMPLETED, Call("SendBatchSchedulingCompletedNotification", "OrganisationId", "OrganisationName", "TniId", "TniName", "CourseId", "SiteId", "UserIds") },
            { NotificationEvents.NOTIFICATION_FOR_BATCH_REMINDER_1_DAY, (notifier, e) => BatchReminders(notifier, e, "SendBatchReminder1DayNotification") },
            { NotificationEvents.NOTIFICATION_FOR_BATCH_REMINDER_2_DAYS, (notifier, e) => BatchReminders(notifier, e, "SendBatchReminder2DaysNotification") },
            { NotificationEvents.NOTIFICATION_FOR_BATCH_PARTICIPANTS_MOVED, Call("SendBatchParticipantsMovedNotification", "@EventName", "OrganisationId", "TniId", "CourseId", "FromBatchId", "ToBatchId", "MovedById", "MovedUserIds") },
            { NotificationEvents.NOTIFICATION_FOR_BATCHES_FROZEN, Call("SendBatchesFrozenNotification", "@EventName", "OrganisationId", "BatchIds") },
            { NotificationEvents.NOTIFICATION_FOR_SCHEDULE_ACCEPTED, Call("SendScheduleAcceptedNotification", "@EventName", "OrganisationId", "BatchId", "ParticipantIds") },
            { NotificationEvents.NOTIFICATION_FOR_BATCH_COMPLETION_ROLE_USERS, Call("SendBatchCompletionRoleNotification", "OrganisationId", "BatchId") },
        };

        /// <summary>A call whose arguments are the named event arguments, in the method's parameter order.</summary>
        private static Action<Notifier, Event> Call(string methodName, params string[] argumentNames)
        {
            // Names are resolved to values on every message, not when the table is built, because
            // ToArray runs inside the lambda. "@EventName" becomes the event's own name, a name
            // starting with "=" becomes the text after it, and any other name is looked up with
            // Event.Get. Example: for INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_1 the values are
            // Get("IncidentId"), Get("ClosedById"), the string "1" and the event name. ToArgument
            // later turns "1" into a number if that parameter is numeric.
            return (notifier, objEvent) => Invoke(notifier, methodName, argumentNames.Select(name =>
                name == "@EventName" ? objEvent.EventName :
                name.StartsWith("=") ? name.Substring(1) :
                objEvent.Get(name)).ToArray());
        }

        /// <summary>A call with one argument: all event arguments read as the properties of a T.</summary>
        private static Action<Notifier, Event> CallWithArgsAs<T>(string methodName)
        {
            // Duplicate keys are grouped and the last value wins, because a Dictionary rejects
            // repeated keys. Null EventArgs gives an empty object, so T gets default property
            // values. The dictionary becomes a JSON object and Json.NET fills T's properties by
            // name, dropping keys that match no property. The single resulting T is Invoke's only
            // value.
            return (notifier, objEvent) => Invoke(notifier, methodName,
                JObject.FromObject((objEvent.EventArgs ?? new List<KeyValuePair<string, object>>())
                    .GroupBy(arg => arg.Key).ToDictionary(arg => arg.Key, arg => arg.Last().Value)).ToObject<T>());
        }

        /// <summary>The values of the numbered arguments prefix1..prefixN (N in countKey) + suffix.</summary>
        private static List<object> Numbered(Event objEvent, string prefix, string countKey, string suffix)
        {
            // The list is always created, so a count of zero or a missing count key gives an empty
            // list rather than null.
            var values = new List<object>();
            // A missing count reads as 0. Convert.ToInt32 also accepts numeric text, so "3" and 3
            // both give a count of 3.
            int count = Convert.ToInt32(objEvent.Get(countKey) ?? 0);
            // Numbering starts at 1 and includes the count. With PetParentIDCount = 2 and an empty
            // suffix, the keys read are PetParentID1 and PetParentID2. A negative count runs no
            // iterations.
            for (int i = 1; i <= count; i++)
            {
                // An absent key still adds an entry, holding whatever Event.Get returns for it. So
                // the list length equals the count and each position lines up with its number.
                values.Add(objEvent.Get(prefix + i + suffix));
            }
            // The list is passed to Invoke as one value. ToArgument passes it unchanged when the
            // parameter type already accepts a List<object>, and otherwise converts it to the
            // parameter's list type.
            return values;
        }

        /// <summary>
        /// NEW_INCIDENT comes from the API with IncidentID (and AttachmentCount) for a reported
        /// incident, and from the asset maintenance job with IncidentId and UserIds for a ticket.
        /// </summary>
        private static void NewIncident(Notifier notifier, Event objEvent)
        {
            // The ticket path is taken only when IncidentID reads as null and UserIds does not.
            // Anything else goes to the reported-incident path, including an event with neither
            // key.
            if (objEvent.Get("IncidentID") == null && objEvent.Get("UserIds") != null)
            {
                // This is the same Call entry as ASSET_MAINTENANCE_TICKET_NOTIFICATION, so both
                // event names reach the ticket notification with identical arguments.
                Call("SendAssetMaintenanceTicketCreationNotification", "IncidentId", "UserIds")(notifier, objEvent);
                // Returning here keeps the ticket event from also being sent as a reported
                // incident.
                return;
            }
            // AttachmentCount defaults to the boxed integer 0 when it is not sent. A null
            // IncidentID becomes the parameter type's default through ToArgument: 0 for a
            // non-nullable number, null otherwise.
            Invoke(notifier, "SendNewIncidentNotification", objEvent.Get("IncidentID"), objEvent.Get("AttachmentCount") ?? 0);
        }

        /// <summary>
        /// ESCALATE_NOTIFICATION carries, per channel, CronCount{Channel} numbered entries
        /// (IncidentID1Push, UserID1Push, ...); each channel's entries go to its cron sender.
        /// </summary>
        private static void Escalate(Notifier notifier, Event objEvent)
        {
            // Read once and passed, as text or null, to the sender of every channel.
            string isImmediate = objEvent.Get("IsImmediate")?.ToString();
            // Channels are processed in this order. The Channel text serves as both the suffix of
            // the event keys and the tag logged when that channel fails.
            var senders = new[]
            {
                new { Channel = "Push", Method = "SendCronNotifcationsToUsers" },
                new { Channel = "Email", Method = "SendCronEmail" },
                new { Channel = "Whatsapp", Method = "SendCronWhatsAppNotifcations" },
                new { Channel = "SMS", Method = "SendCronSMS" },
                new { Channel = "Call", Method = "SendCronCallNotifications" },
            };
            // The channels share only isImmediate and the Notifier instance. Each builds its own
            // entries and makes its own call.
            foreach (var sender in senders)
            {
                // CronCountPush, CronCountEmail and so on give the number of entries for each
                // channel. A missing count reads as 0, and numeric text is accepted.
                int count = Convert.ToInt32(objEvent.Get("CronCount" + sender.Channel) ?? 0);
                // A count of exactly zero skips the channel, so its sender is not called with an
                // empty list.
                if (count == 0)
                {
                    continue;
                }
                // A new list is created per channel, so entries never carry from one channel into
                // the next.
                var crons = new List<CronDBO>();
                for (int i = 1; i <= count; i++)
                {
                    // The number comes before the channel name. Entry 2 of the Email channel reads
                    // keys such as IncidentID2Email, UserID2Email and EscalateCronID2Email.
                    string suffix = i + sender.Channel;
                    // Read once because it feeds two fields below: UserId, and UserIds as the
                    // fallback.
                    object userId = objEvent.Get("UserID" + suffix);
                    // Numeric fields read a missing key as 0 and accept numeric text through
                    // Convert. UserId is kept only when the value is already a boxed long or int,
                    // so text like "7" gives 0 there. UserIds prefers the UserIDs key, falls back
                    // to the UserID value, is stored as text, and is null when both are absent.
                    crons.Add(new CronDBO
                    {
                        IncidentId = Convert.ToInt64(objEvent.Get("IncidentID" + suffix) ?? 0),
                        IncidentUID = objEvent.Get("IncidentUID" + suffix)?.ToString(),
                        UserId = userId is long || userId is int ? Convert.ToInt64(userId) : 0,
                        UserIds = (objEvent.Get("UserIDs" + suffix) ?? userId)?.ToString(),
                        EscalateCronId = Convert.ToInt64(objEvent.Get("EscalateCronID" + suffix) ?? 0),
                        EscalateCronType = objEvent.Get("EscalateCronType" + suffix)?.ToString(),
                        attachmentCount = Convert.ToInt64(objEvent.Get("attachmentCount" + suffix) ?? 0),
                    });
                }
                // The channels are sent independently: one channel failing does not hold back the others.
                try
                {
                    // Only the send is inside the try. An exception while building the entries
                    // above, such as text Convert cannot parse, leaves Escalate, skips the
                    // remaining channels and is logged by HandleMessage instead.
                    Invoke(notifier, sender.Method, crons, isImmediate);
                }
                catch (Exception ex)
                {
                    // Unwrapped the same way as in HandleMessage. The log context names the
                    // failing channel, and the loop continues with the next one.
                    LogError(ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex,
                        new { Channel = sender.Channel }, nameof(Escalate));
                }
            }
        }

        /// <summary>Batch reminders come as one event per organisation with the list of its batches ({TniId, BatchId}, as 002 writes BatchesList).</summary>
        private static void BatchReminders(Notifier notifier, Event objEvent, string methodName)
        {
            // ToArgument normalises BatchesList to a JArray whether it arrives as a JArray, as a
            // list object or as JSON text. When the key reads as null, the conversion gives null,
            // the loop runs over an empty JArray and nothing is sent.
            var batches = ToArgument(objEvent.Get("BatchesList"), typeof(JArray)) as JArray ?? new JArray();
            // Only object elements are used. Numbers, strings and nulls in the array are skipped.
            foreach (JObject batch in batches.OfType<JObject>())
            {
                // One call per batch, made one after another. An exception in one call stops the
                // remaining batches and is logged by HandleMessage. TniId and BatchId are matched
                // ignoring case, a missing one is passed as 0, and the JToken values are converted
                // to the parameter types by ToArgument.
                Invoke(notifier, methodName, objEvent.EventName, objEvent.Get("OrgId"),
                    (object)batch.GetValue("TniId", StringComparison.OrdinalIgnoreCase) ?? 0,
                    (object)batch.GetValue("BatchId", StringComparison.OrdinalIgnoreCase) ?? 0);
            }
        }

        /// <summary>
        /// Calls the Notifier method of that name whose parameters take the given values, each
        /// converted to the parameter's type (a number given as text, a JSON list given as text,
        /// and so on); a missing trailing argument takes the parameter's default. A method that
        /// returns a Task is waited for.
        /// </summary>
        private static void Invoke(Notifier notifier, string methodName, params object[] values)
        {
            // Candidates are public methods, instance or static, with this name, at least as many
            // parameters as there are values, and only optional parameters beyond those. The one
            // with the fewest parameters wins. Example: with three values, a four-parameter
            // overload whose last parameter is optional qualifies and a two-parameter one does
            // not. A three-parameter overload would win over the four-parameter one.
            var method = typeof(Notifier).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.Name == methodName)
                .Where(m => m.GetParameters().Length >= values.Length &&
                            m.GetParameters().Skip(values.Length).All(p => p.IsOptional))
                .OrderBy(m => m.GetParameters().Length)
                .FirstOrDefault();
            if (method == null)
            {
                // A missing method is an error, not a skip. The exception reaches HandleMessage's
                // catch, or Escalate's catch for a channel sender.
                throw new MissingMethodException(typeof(Notifier).FullName, methodName);
            }

            var parameters = method.GetParameters();
            // Sized to the method's full parameter list, so optional parameters beyond the
            // supplied values still get a slot.
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // Binding is by position: value i goes to parameter i. So the order of argument
                // names in a Call entry must follow the method signature. Slots past the supplied
                // values take DefaultValue, the default written in the method's declaration.
                arguments[i] = i < values.Length ? ToArgument(values[i], parameters[i].ParameterType)
                    : parameters[i].DefaultValue;
            }

            // Static methods are called without a target. A result that is not a Task, such as
            // void or a plain value, is ignored. A Task<T> is still a Task, so it is waited for
            // and its value is dropped.
            var result = method.Invoke(method.IsStatic ? null : notifier, arguments) as Task;
            if (result != null)
            {
                // Blocks the queue handler until the asynchronous work finishes. GetResult
                // rethrows the task's own exception rather than an AggregateException, so the
                // original error is what gets logged.
                result.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Converts one event value to one parameter type through Json.NET. Anything not yet a
        /// JToken is wrapped with JToken.FromObject and read back with ToObject. There are extra
        /// rules for string parameters, JSON held in text, and blank text for nullable types.
        /// </summary>
        private static object ToArgument(object value, Type type)
        {
            if (value == null)
            {
                // A missing value becomes the default of a non-nullable value type, for example 0
                // for long or false for bool. Reference types and Nullable<T> get null.
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            // A value that already fits is passed unchanged, such as a string for a string
            // parameter or Numbered's List<object> for a List<object> parameter. JTokens are
            // excluded, so they always go through the conversion below even when the parameter
            // type would accept the token itself.
            if (type.IsInstanceOfType(value) && !(value is JToken))
            {
                return value;
            }

            // From here on the value is a JToken: a long becomes an integer token, a list becomes
            // a JArray, and a string becomes a string token.
            JToken token = value as JToken ?? JToken.FromObject(value);
            if (type == typeof(string))
            {
                // A string parameter gets a string token's text without quotes. Any other token is
                // written as compact JSON, so 42 becomes "42" and a list of 1 and 2 becomes
                // "[1,2]".
                return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            }
            // For Nullable<T> the checks below look at T, so a long? parameter is treated like
            // long.
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            // These are the types whose text form is taken as the value itself rather than as
            // JSON: primitives such as int, long, bool and double, plus enums, decimal and
            // DateTime.
            bool simple = underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(decimal) || underlying == typeof(DateTime);
            // For any other type, text is treated as serialized JSON and parsed. So "[3,4]" for a
            // List<long> parameter becomes a two-element array before conversion, and text that is
            // not valid JSON makes Parse throw.
            if (token.Type == JTokenType.String && !simple)
            {
                // A list or object sent as JSON text.
                token = JToken.Parse((string)token);
            }
            // type differs from underlying only for Nullable<T>. So blank text for a parameter
            // such as int? gives null instead of trying to convert "" to a number.
            if (token.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)token) && type != underlying)
            {
                return null;
            }
            // The last step handles the remaining cases: numeric text to a number ("12" gives 12
            // for long), names or numbers to enums, and arrays or objects to collection and model
            // types. A value that cannot be converted throws to the caller.
            return token.ToObject(type);
        }
    }
}
