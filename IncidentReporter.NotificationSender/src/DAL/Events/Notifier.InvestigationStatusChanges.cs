/*
 * Sends investigation status notices (submitted, validated, reverted) about one incident to one
 * user by email, by WhatsApp for submitted and validated, and by app push to each device returned
 * for the event. Each public method first parses its string ids. It then loads the incident's
 * notification details, the organisation, its preferences, email footer and time zone, and the
 * user, and stops with an info log when the incident or user is missing. A sent email is recorded
 * as a user module notification together with the rendered template. The private helpers serve the
 * reverted path and pick an org-specific email template when one exists on disk.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;
using static IncidentReporter.NotificationSender.Helpers.AddUserModuleNotificationHelper;
using static IncidentReporter.NotificationSender.Helpers.DictionaryExtensions;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Notifies the user identified by userId that an investigation was submitted.
        /// Convert.ToInt32 throws FormatException for non-numeric id strings and turns a null
        /// string into 0. The incident check runs before any organisation query, but the user check
        /// runs only after the organisation lookups and the view link are done. Email, WhatsApp and
        /// push are attempted one after another, and none depends on another's success.
        /// </summary>
        public async Task SendInvestigationSubmittedNotificationAsync(string eventName, string userId, string incidentIdString, string orgIdString, string injuredCount)
        {
            // The module id is looked up once and is only used when a sent email is recorded.
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Incident Management");
            // Holds rendered email content keyed by user database id; here it can only ever hold
            // this one user's entry.
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            int orgId = Convert.ToInt32(orgIdString);
            int userIdInt = Convert.ToInt32(userId);
            UsersRepo usersRepo = new UsersRepo(_conn);
            UserDBO user = usersRepo.GetUserById(userIdInt);
            int incidentId = Convert.ToInt32(incidentIdString);
            IncidentManagementRepo repo = new IncidentManagementRepo(_conn);
            var incidentNotificationDetails = await repo.GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);
            // Nothing is sent for an incident without notification details, so the push and
            // WhatsApp steps below never see a null details object.
            if (incidentNotificationDetails == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }
            // Returns "<EMAIL_TEMPLATE_BASE_PATH>/<orgId>/<template>" when that file exists under
            // DIRECTORY_PATH, otherwise the configured template name unchanged.
            string templatePath = GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["INVESTIGATION_SUBMITTED_EMAIL_TEMPLATE"]);
            var organisationRepo = new OrganisationRepo(_conn);
            OrganisationDBO orgDetails = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            // The preferences feed only the email subject choice below.
            var orgAdditionalPreferences = await organisationRepo.GetOrganisationPreferences(orgId);
            // orgDetails may be null here, and the footer is then whatever
            // GetValueFromAdditionalSettings returns for null settings. The push loop below
            // then passes a null organisation name.
            string emailFooter = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");
            // The time zone converts the incident date and time for both the email and the
            // WhatsApp text.
            string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

            _objLogger.Info("Executing email notifications to Investigation Approvers about the Pending approval");

            // The portal format string receives orgId as {0} and the investigation id from the
            // details as {1}; with org 7 and investigation 15 a format like ".../{0}/inv/{1}"
            // gives ".../7/inv/15".
            string viewLink = string.Format(PortalLink("INCIDENT_MANAGEMENT_INVESTIGATION_VIEW_LINK", orgId), orgId, incidentNotificationDetails.InvestigationId);
            if (user == null)
            {
                _objLogger.Info($"User {userIdInt} not found for incident {incidentId}.");
                return;
            }
            // WhatsAppNumber wins over MobileNumber, the country code is put in front, and every
            // '+' is stripped: "+91" and "98765" give "9198765". String concatenation treats null
            // parts as empty, so all-null fields give "", which skips WhatsApp.
            string approverPhoneNum = (!string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? user.CountryCode + user.WhatsAppNumber : user.CountryCode + user.MobileNumber).Replace("+", "");
            // Falls back to first and last name joined by a space and trimmed, so "Ann" with an
            // empty last name gives "Ann" and two empty names give "".
            string userDisplayName = !String.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
            // A blank description becomes "NA", while the other fields are passed through as
            // stored, and injuredCount is the caller's string as given.
            var mailArguments = new
            {
                recipient = userDisplayName,
                incidentUid = incidentNotificationDetails.Uid,
                reportedBy = incidentNotificationDetails.ReportedByName,
                incidentDateTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZone),
                siteName = incidentNotificationDetails.SiteName,
                shortDescription = string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? "NA" : incidentNotificationDetails.IncidentDescription,
                injuryCount = injuredCount,
                viewLink = viewLink,
                emailFooter = emailFooter,
                incidentType = incidentNotificationDetails.CategoryName
            };
            // The org preferences and the investigation status id pick the subject, together with
            // the configured subject and Uid and SiteName as format arguments.
            string emailSubject = GetInvestigationEmailSubjectByKey(orgAdditionalPreferences, incidentNotificationDetails.InvestigationStatusId,
                ConfigurationManager.AppSettings["INVESTIGATION_SUBMITTED_EMAIL_SUBJECT"],
                new object[] { incidentNotificationDetails.Uid, incidentNotificationDetails.SiteName });
            // The sender comes from the per-organisation from-address mapping looked up by orgId.
            ResponseDBO resp = EmailHelper.SendEmail(templatePath, emailSubject, mailArguments, user.Email, "",
                null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));

            // Only a sent email is recorded; the entry is added even when no template content came
            // back, in which case the dictionary stays empty.
            if (resp != null && resp.isSent)
            {
                if (!String.IsNullOrWhiteSpace(resp.TemplateContent))
                {
                    userTemplateContent[(int)user.Id] = resp.TemplateContent;
                }
                // The (int) casts of the nullable user.Id need it to hold a value, which this path
                // does not check beforehand, unlike the reverted path.
                AddUserModuleNotification(Convert.ToInt32(orgId), incidentId, new List<int> { (int)user.Id }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, (int)user.Id, connectionString, viewLink);
            }

            _objLogger.Info("Executing whatsapp notifications to Investigation Approvers about the Pending approval");
            // WhatsApp is attempted whatever the email result was, as long as a number string was
            // built.
            if (!string.IsNullOrWhiteSpace(approverPhoneNum))
            {
                var whatsAppParams = new
                {
                    name = userDisplayName,
                    event_ref_id = incidentNotificationDetails.Uid,
                    reported_by = incidentNotificationDetails.ReportedByName,
                    occurred_on = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZone),
                    site = incidentNotificationDetails.SiteName,
                    description = string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? "NA" : incidentNotificationDetails.IncidentDescription,
                    injured = injuredCount,
                    view_url = viewLink,
                    email_footer = emailFooter
                };

                _objLogger.Debug("Sending WhatsApp for Investigation Approval to User: " + user.Id.ToString());
                // The send result is kept but not acted on; the template name is the enum member's
                // name.
                bool isWhatsAppSent = WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_investigation_submission_v2.ToString(), whatsAppParams, approverPhoneNum);
            }

            NotificationDBO notificationMessage = new NotificationDBO();
            string notificationTitle = ConfigurationManager.AppSettings["INVESTIGATION_SUBMITTED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string notificationBody = ConfigurationManager.AppSettings["INVESTIGATION_SUBMITTED_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, nameof(SendInvestigationSubmittedNotificationAsync));
            // The configured body gets the incident Uid as {0}.
            notificationBody = string.Format(notificationBody, incidentNotificationDetails.Uid);
            notificationMessage.Description = notificationBody;
            notificationMessage.LinkUrl = viewLink;

            // All three status notices share the same notification type; only the title and body
            // differ per event.
            var notificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.INVESTIGATION_STATUS_UPDATE,
                OrganisationId = orgId,
                IncidentId = incidentId,
                InvestigationId = incidentNotificationDetails.InvestigationId,
                SiteName = incidentNotificationDetails.SiteName,
                TitleOverride = notificationTitle
            };            

            // Devices are chosen by eventName, org and user; null entries are only logged, and a
            // failed push is logged without stopping the loop, so every other device is still
            // tried.
            var userDevices = GetTargetedUserDevices(eventName, orgId, userIdInt);
            foreach (var userDevice in userDevices)
            {
                LogInfo("# Checking for device existence #", null, nameof(SendInvestigationSubmittedNotificationAsync));
                if (userDevice != null)
                {
                    LogInfo("# User device exists #", null, nameof(SendInvestigationSubmittedNotificationAsync));
                    _objLogger.Debug("Sending Investigation Submitted Notification for Investigation Id:" + incidentNotificationDetails.InvestigationId.ToString());
                    var result = AwsHelper.SendAppNotification(userDevice, notificationMessage, orgDetails?.OrganisationName, connectionString, notificationProperties);

                    if (!result)
                    {
                        LogInfo("# Push notification did not send #", null, nameof(SendInvestigationSubmittedNotificationAsync));
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", null, nameof(SendInvestigationSubmittedNotificationAsync));
                    }
                }
                else
                {
                    LogInfo("# No device exists #", null, nameof(SendInvestigationSubmittedNotificationAsync));
                }
            }
        }

        /// <summary>
        /// Same flow as the submitted notice with these differences: the user is loaded after the
        /// incident check, the email template is the configured name with no per-org lookup, the
        /// mail arguments have no incidentType, and WhatsApp uses the validation template.
        /// </summary>
        public async Task SendInvestigationValidatedNotificationAsync(string eventName, string userId, string incidentIdString, string orgIdString, string injuredCount)
        {
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Incident Management");
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            int orgId = Convert.ToInt32(orgIdString);
            int userIdInt = Convert.ToInt32(userId);
            int incidentId = Convert.ToInt32(incidentIdString);

            IncidentManagementRepo repo = new IncidentManagementRepo(_conn);
            var incidentNotificationDetails = await repo.GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);
            if (incidentNotificationDetails == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }
            var organisationRepo = new OrganisationRepo(_conn);
            OrganisationDBO orgDetails = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            var orgAdditionalPreferences = await organisationRepo.GetOrganisationPreferences(orgId);
            string emailFooter = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");
            string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

            _objLogger.Info("Executing email notifications to Investigation Approvers about the Pending approval");

            // Built before the user check, so an unknown user still costs the incident and
            // organisation queries.
            string viewLink = string.Format(PortalLink("INCIDENT_MANAGEMENT_INVESTIGATION_VIEW_LINK", orgId), orgId, incidentNotificationDetails.InvestigationId);
            UsersRepo usersRepo = new UsersRepo(_conn);
            UserDBO user = usersRepo.GetUserById(userIdInt);
            if (user == null)
            {
                _objLogger.Info($"User {userIdInt} not found for incident {incidentId}.");
                return;
            }

            string approverPhoneNum = (!string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? user.CountryCode + user.WhatsAppNumber : user.CountryCode + user.MobileNumber).Replace("+", "");
            string userDisplayName = !String.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
            var mailArguments = new
            {
                recipient = userDisplayName,
                incidentUid = incidentNotificationDetails.Uid,
                reportedBy = incidentNotificationDetails.ReportedByName,
                incidentDateTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZone),
                siteName = incidentNotificationDetails.SiteName,
                shortDescription = string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? "NA" : incidentNotificationDetails.IncidentDescription,
                injuryCount = injuredCount,
                viewLink = viewLink,
                emailFooter = emailFooter
            };
            string emailSubject = GetInvestigationEmailSubjectByKey(orgAdditionalPreferences, incidentNotificationDetails.InvestigationStatusId,
                ConfigurationManager.AppSettings["INVESTIGATION_VALIDATED_EMAIL_SUBJECT"],
                new object[] { incidentNotificationDetails.Uid, incidentNotificationDetails.SiteName });

            // Unlike the submitted and reverted paths, this template never goes through
            // GetOrgSpecificTemplatePath, so org-specific copies are not picked up.
            ResponseDBO resp = EmailHelper.SendEmail(ConfigurationManager.AppSettings["INVESTIGATION_VALIDATED_EMAIL_TEMPLATE"], emailSubject, mailArguments, user.Email, "",
                null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));

            if (resp != null && resp.isSent)
            {
                if (!String.IsNullOrWhiteSpace(resp.TemplateContent))
                {
                    userTemplateContent[(int)user.Id] = resp.TemplateContent;
                }
                // Same recording as the submitted path, including the unchecked casts of user.Id.
                AddUserModuleNotification(Convert.ToInt32(orgId), incidentId, new List<int> { (int)user.Id }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, (int)user.Id, connectionString, viewLink);
            }


            _objLogger.Info("Executing whatsapp notifications to Investigation Approvers about the Pending approval");
            if (!string.IsNullOrWhiteSpace(approverPhoneNum))
            {
                var whatsAppParams = new
                {
                    name = userDisplayName,
                    event_ref_id = incidentNotificationDetails.Uid,
                    reported_by = incidentNotificationDetails.ReportedByName,
                    occurred_on = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZone),
                    site = incidentNotificationDetails.SiteName,
                    description = string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? "NA" : incidentNotificationDetails.IncidentDescription,
                    injured = injuredCount,
                    view_url = viewLink,
                    email_footer = emailFooter
                };

                _objLogger.Debug("Sending WhatsApp for Incident Approval to User: " + user.Id.ToString());
                // The send result is not used, so a WhatsApp failure leaves no trace here.
                bool isWhatsAppSent = WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_investigation_validation_v2.ToString(), whatsAppParams, approverPhoneNum);
            }

            NotificationDBO notificationMessage = new NotificationDBO();
            string notificationTitle = ConfigurationManager.AppSettings["INVESTIGATION_VALIDATED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string notificationBody = ConfigurationManager.AppSettings["INVESTIGATION_VALIDATED_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, nameof(SendInvestigationValidatedNotificationAsync));
            notificationBody = string.Format(notificationBody, incidentNotificationDetails.Uid);
            notificationMessage.Description = notificationBody;
            notificationMessage.LinkUrl = viewLink;

            var notificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.INVESTIGATION_STATUS_UPDATE,
                OrganisationId = orgId,
                IncidentId = incidentId,
                InvestigationId = incidentNotificationDetails.InvestigationId,
                SiteName = incidentNotificationDetails.SiteName,
                TitleOverride = notificationTitle
            };

            // Push targets follow the same rules as the submitted path: null devices are skipped
            // and failures only logged.
            var userDevices = GetTargetedUserDevices(eventName, orgId, userIdInt);
            foreach (var userDevice in userDevices)
            {
                LogInfo("# Checking for device existence #", null, nameof(SendInvestigationValidatedNotificationAsync));
                if (userDevice != null)
                {
                    LogInfo("# User device exists #", null, nameof(SendInvestigationValidatedNotificationAsync));
                    _objLogger.Debug("Sending Investigation Validated Notification for Investigation Id:" + incidentNotificationDetails.InvestigationId.ToString());
                    var result = AwsHelper.SendAppNotification(userDevice, notificationMessage, orgDetails?.OrganisationName, connectionString, notificationProperties);

                    if (!result)
                    {
                        LogInfo("# Push notification did not send #", null, nameof(SendInvestigationValidatedNotificationAsync));
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", null, nameof(SendInvestigationValidatedNotificationAsync));
                    }
                }
                else
                {
                    LogInfo("# No device exists #", null, nameof(SendInvestigationValidatedNotificationAsync));
                }
            }
        }

        /// <summary>
        /// Notifies a user that an investigation was reverted, carrying the reviewer's comments
        /// into the email. Unlike the other two notices it takes the investigation id as a
        /// parameter, sends no WhatsApp message, and validates the user through
        /// TryGetValidUserForEmail before building anything to send.
        /// </summary>
        public async Task SendInvestigationRevertedNotificationAsync(string eventName, string userId, string investigationIdString, string incidentIdString, string orgIdString, string revertedComments)
        {
            int orgId = Convert.ToInt32(orgIdString);
            int userIdInt = Convert.ToInt32(userId);
            int investigationId = Convert.ToInt32(investigationIdString);
            int incidentId = Convert.ToInt32(incidentIdString);
            var repo = new IncidentManagementRepo(_conn);
            var details = await repo.GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);
            if (details == null)
            {
                _objLogger.Info($"Incident {incidentId} not found for org {orgId}.");
                return;
            }
            var organisationRepo = new OrganisationRepo(_conn);
            // Preferences and organisation are loaded before the user, so they are fetched even
            // when the user later fails validation.
            var orgPreferences = await organisationRepo.GetOrganisationPreferences(orgId);
            OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
            var usersRepo = new UsersRepo(_conn);
            var user = usersRepo.GetUserById(userIdInt);
            // The reverted path checks the user before sending: it stops with a log line when the
            // user is missing, has no email, or has no database Id. The submitted and validated
            // paths check only that the user is not missing.
            if (!TryGetValidUserForEmail(user, userIdInt, investigationId, orgId,
                out int recipientUserDbId, out string displayName))
            {
                return;
            }
            // The link comes straight from the config value, with orgId as {0} and the passed
            // investigationId as {1}, while the push properties below use the details'
            // InvestigationId.
            string viewLink = string.Format(ConfigurationManager.AppSettings["INCIDENT_MANAGEMENT_INVESTIGATION_VIEW_LINK"], orgId, investigationId);
            string templatePath = GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["INVESTIGATION_REVERTED_EMAIL_TEMPLATE"]);
            // Blank incident fields are replaced by "NA" in these arguments; see
            // BuildInvestigationRevertedEmailArgs.
            var mailArgs = BuildInvestigationRevertedEmailArgs(displayName, details, timeZone, viewLink, emailFooter, revertedComments);
            string emailSubject = GetInvestigationEmailSubjectByKey(orgPreferences, details.InvestigationStatusId,
                ConfigurationManager.AppSettings["INVESTIGATION_REVERTED_EMAIL_SUBJECT"],
                new object[] { details.Uid, details.SiteName });

            // user.Email is known to be non-blank here because TryGetValidUserForEmail returned
            // true.
            var resp = EmailHelper.SendEmail(templatePath, emailSubject, mailArgs, user.Email, string.Empty,
                null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));
            // The module id lookup happens inside AddEmailNotificationEntry, so it runs only after
            // a successful send.
            if (resp != null && resp.isSent) { AddEmailNotificationEntry(orgId, incidentId, recipientUserDbId, resp.TemplateContent, viewLink); }
            NotificationDBO notificationMessage = new NotificationDBO();
            string notificationTitle = ConfigurationManager.AppSettings["INVESTIGATION_REVERTED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string notificationBody = ConfigurationManager.AppSettings["INVESTIGATION_REVERTED_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, nameof(SendInvestigationRevertedNotificationAsync));
            // The configured body gets the details' Uid as {0}, as in the other two notices.
            notificationBody = string.Format(notificationBody, details.Uid);
            notificationMessage.Description = notificationBody;
            notificationMessage.LinkUrl = viewLink;

            var notificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.INVESTIGATION_STATUS_UPDATE,
                OrganisationId = orgId,
                IncidentId = incidentId,
                InvestigationId = details.InvestigationId,
                SiteName = details.SiteName,
                TitleOverride = notificationTitle
            };

            // Same device loop as the other notices: null devices are logged and skipped, and a
            // failed push does not stop the rest.
            var userDevices = this.GetTargetedUserDevices(eventName, orgId, userIdInt);
            foreach (var userDevice in userDevices)
            {
                LogInfo("# Checking for device existence #", null, nameof(SendInvestigationRevertedNotificationAsync));
                if (userDevice != null)
                {
                    LogInfo("# User device exists #", null, nameof(SendInvestigationRevertedNotificationAsync));
                    _objLogger.Debug("Sending Investigation Reverted Notification for Investigation Id:" + details.InvestigationId.ToString());
                    // organisation can be null after the lookup above, in which case a null
                    // organisation name is passed for every device that exists.
                    var result = AwsHelper.SendAppNotification(userDevice, notificationMessage, organisation?.OrganisationName, connectionString, notificationProperties);

                    if (!result)
                    {
                        LogInfo("# Push notification did not send #", null, nameof(SendInvestigationRevertedNotificationAsync));
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", null, nameof(SendInvestigationRevertedNotificationAsync));
                    }
                }
                else
                {
                    LogInfo("# No device exists #", null, nameof(SendInvestigationRevertedNotificationAsync));
                }
            }
        }

        /// <summary>
        /// Both out values are set before any check, so on false the caller sees 0 and "" rather
        /// than unassigned values.
        /// </summary>
        private bool TryGetValidUserForEmail(UserDBO user, int userId, int investigationId, int orgId,
        out int userDbId, out string displayName)
        {
            userDbId = 0;
            displayName = string.Empty;

            // A user without an email is treated like a missing user, since the email is the only
            // channel that needs this check.
            if (user == null || string.IsNullOrWhiteSpace(user.Email))
            {
                _objLogger.Info($"User {userId} invalid for investigation {investigationId}.");
                return false;
            }

            // user.Id is nullable; on this path it must hold a value because it becomes the
            // notification record's user id.
            if (!user.Id.HasValue)
            {
                _objLogger.Info($"UserId null for user {userId}, org {orgId}.");
                return false;
            }

            userDbId = user.Id.Value;
            // The same display-name fallback as the other two notices: first and last name joined
            // and trimmed when DisplayName is blank.
            displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
            return true;
        }

        /// <summary>
        /// Returns an anonymous object for the reverted template. reportedBy, incidentType,
        /// siteName and shortDescription become "NA" when blank, which is more than the submitted
        /// path replaces. reviewComments passes revertedComments unchanged, even when it is null.
        /// </summary>
        private object BuildInvestigationRevertedEmailArgs(string displayName,
                                                           IncidentNotificationDetailsDTO details,
                                                           string timeZone, string viewLink,
                                                           string emailFooter, string revertedComments)
        {
            return new
            {
                recipient = displayName,
                incidentUid = details.Uid,
                reportedBy = string.IsNullOrWhiteSpace(details.ReportedByName) ? "NA" : details.ReportedByName,
                incidentType = string.IsNullOrWhiteSpace(details.CategoryName) ? "NA" : details.CategoryName,
                incidentDateTime = DateConversionHelper.ConvertDateTimeToLocalString(details.IncidentDateTime, timeZone),
                siteName = string.IsNullOrWhiteSpace(details.SiteName) ? "NA" : details.SiteName,
                shortDescription = string.IsNullOrWhiteSpace(details.IncidentDescription) ? "NA" : details.IncidentDescription,
                viewLink = viewLink,
                emailFooter = emailFooter,
                reviewComments = revertedComments
            };
        }

        /// <summary>
        /// Records one sent email for one user. It is static, so it relies only on the static
        /// connectionString and builds a fresh repository on each call.
        /// </summary>
        private static void AddEmailNotificationEntry(int orgId, int incidentId, int userDbId,
                                                      string templateContent, string viewLink)
        {
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Incident Management");

            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            // Blank content is left out of the dictionary, but the notification entry below is
            // still added.
            if (!string.IsNullOrWhiteSpace(templateContent))
                userTemplateContent[userDbId] = templateContent;

            AddUserModuleNotification(orgId, incidentId,
                                      new List<int> { userDbId },
                                      userTemplateContent,
                                      mimetoModuleId,
                                      UserModuleNotificationType.Email,
                                      userDbId, connectionString, viewLink);
        }

        /// <summary>
        /// Chooses between an org-specific copy of an email template and the shared one. For org
        /// 42, EMAIL_TEMPLATE_BASE_PATH "Templates" and template "a.html", it checks
        /// "&lt;DIRECTORY_PATH&gt;/Templates/42/a.html" on disk. It returns "Templates/42/a.html"
        /// when that file exists, otherwise "a.html". The templateKey argument is the configured
        /// template name itself, not a settings key.
        /// </summary>
        private string GetOrgSpecificTemplatePath(int orgId, string templateKey)
        {
            string defaultTemplateName = templateKey;
            string basePath = ConfigurationManager.AppSettings["EMAIL_TEMPLATE_BASE_PATH"];
            string basePhysicalPath = ConfigurationManager.AppSettings["DIRECTORY_PATH"];

            // Path.Combine throws ArgumentNullException for a null part, so
            // EMAIL_TEMPLATE_BASE_PATH and the template name must both be set.
            string orgTemplateRelative = Path.Combine(basePath, string.Format("{0}", orgId), defaultTemplateName);
            string orgTemplatePhysical = null;
            // With a blank DIRECTORY_PATH the physical path stays null, and the shared template is
            // always used.
            if (!string.IsNullOrEmpty(basePhysicalPath) && !string.IsNullOrEmpty(orgTemplateRelative))
            {
                // If the relative part is rooted, Path.Combine drops basePhysicalPath and checks
                // the relative part as given.
                orgTemplatePhysical = Path.Combine(basePhysicalPath, orgTemplateRelative);
            }
            if (!string.IsNullOrEmpty(orgTemplatePhysical) && File.Exists(orgTemplatePhysical))
            {
                _objLogger.Info($"Using org-specific template for Org {orgId}:" + " " + orgTemplateRelative);
                // The caller gets the relative form, not the physical path that was checked, so it
                // has the same shape as the shared template name.
                return orgTemplateRelative;
            }

            _objLogger.Info($"Using default template for Org {orgId}:" + " " + defaultTemplateName);
            // Falls back to the name the caller passed in, which covers both a missing org file
            // and an unset DIRECTORY_PATH.
            return defaultTemplateName;
        }
    }
}
