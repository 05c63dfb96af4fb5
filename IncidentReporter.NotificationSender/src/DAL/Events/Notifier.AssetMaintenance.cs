/*
 * Sends notifications for three kinds of newly created records: an asset inspection, an asset
 * maintenance ticket, and a work permit for department in-charge users. Each method takes
 * recipients as a JSON array of user ids, narrows it to active users of the record's organisation
 * and loads their details. It then reads the organisation's email footer and builds a portal view
 * link. For each user it sends a WhatsApp message and an email through helper classes. The
 * inspection and work-permit methods then send push notifications to every targeted device of
 * every remaining user id. The work-permit method also records the emails that were successfully
 * sent as user module notifications.
 */
using Amazon.SimpleNotificationService;
using Amazon.SimpleNotificationService.Model;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System; 
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using IncidentReporter.API.BLL;
using System.IO;
using OsmMailer;
using System.IO.Compression;



namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {

        /// <summary>
        /// Looks up the inspection first because its OrganisationId drives recipient filtering, the
        /// view link, the footer and the sender address. Every argument arrives as a string, and
        /// inspectionId must parse as an integer.
        /// </summary>
        public void SendAssetMaintenanceInspectionCreationNotification(string eventName, string userIds, string inspectionUID, string name, string type, string site, string inspectionId, string status, string createdBy, string createdOn)
        {
            UsersRepo _usersRepo = new UsersRepo(connectionString);
            // A payload such as "[12,15]" becomes a list of nullable ints.
            var userIdsList = JsonConvert.DeserializeObject<List<int?>>(userIds);
            // Convert.ToInt32 returns 0 for a null string and throws FormatException for
            // non-numeric text, which aborts the method before anything is sent.
            int inspID = Convert.ToInt32(inspectionId);
            var objInspectionRepo = new InspectionsRepo(_conn);
            var inspectionDetails = objInspectionRepo.GetInspectionDetailsByInspectionId(inspID);
            // The filtered list is reused by the push loop at the end, so a user removed here gets
            // no WhatsApp, email or push.
            userIdsList = GetActiveUserIdsForOrganisation(userIdsList, inspectionDetails.OrganisationId);
            List<UserDBO> users = _usersRepo.GetUserDetailsByIds(userIdsList);
            // Generate view link with organization ID
            string viewLink = PortalLink("INSPECTION_VIEW_LINK", inspectionDetails.OrganisationId);
            // For inspectionId "451" in organisation 9 this yields
            // "451?dlType=viewInspection&orgID=9", which replaces the format placeholder of the
            // configured view link.
            var currentUrl = $"{inspectionId}?dlType=viewInspection&orgID={inspectionDetails.OrganisationId}";
            string incidentUrl = string.Format(viewLink, currentUrl);
            var objOrgRepo = new OrganisationRepo(_conn);
            // The async organisation lookup is blocked on synchronously, and its result may be
            // null, hence the null-conditional access when reading settings and the organisation
            // name.
            var organisationDbo = objOrgRepo.GetOrgById(inspectionDetails.OrganisationId).GetAwaiter().GetResult();
            var emailFooter = GetValueFromAdditionalSettings(organisationDbo?.AdditionalSettings, "emailFooter");

            foreach (var user in users)
            {
                // Prefers the WhatsApp number over the mobile number, prefixes the country code
                // and strips every "+". For example, CountryCode "+91" and WhatsAppNumber "98765"
                // give "9198765". The string is blank only when the country code and the chosen
                // number are both blank.
                var whatsAppNumber = !String.IsNullOrWhiteSpace(user.WhatsAppNumber) ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") : $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");
                // Falls back from DisplayName to "FirstName LastName", then to "User". When only
                // one name part is set, the result keeps a leading or trailing space.
                string userDisplayNameOrName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName) ? user.FirstName + " " + user.LastName : "User");

                if (!string.IsNullOrWhiteSpace(whatsAppNumber))
                {
                    // Unlike the email model below, the WhatsApp model carries no emailFooter.
                    var models = new
                    {
                        userDisplayNameOrName,
                        inspectionUID,
                        name,
                        type,
                        site,
                        createdBy,
                        createdOn,
                        status,
                        incidentUrl
                    };
                    _objLogger.Debug("Sending notifications for inspection creation to associated user" + user.Id.ToString());
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_notification_for_inspection_asset.ToString(), models, whatsAppNumber);
                }
                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    var modal = new
                    {
                        userDisplayNameOrName,
                        inspectionUID,
                        name,
                        type,
                        site,
                        createdBy,
                        createdOn,
                        status,
                        incidentUrl,
                        emailFooter
                    };
                    _objLogger.Info("Sending Inspection Asset creation email notification to user: " + user.Email);

                    var templatePath = ConfigurationManager.AppSettings["INSPECTION_ASSET_EMAIL_TEMPLATE"];
                    var emailSubject = ConfigurationManager.AppSettings["INSPECTION_ASSET_EMAIL_SUBJECT"];

                    // The configured subject's first placeholder receives the inspection UID.
                    var emailSubjectWithTitleAndUid = string.Format(emailSubject, inspectionUID);

                    // The sender address comes from a per-organisation mapping; GetValueOrDefault
                    // yields null when the organisation has no entry.
                    EmailHelper.SendEmail(templatePath, emailSubjectWithTitleAndUid, modal, user.Email,  organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(inspectionDetails.OrganisationId));
                }
            }
            // One notification model and one property set are built once and shared by every
            // device send below.
            var genericNotificationModal = new NotificationDBO();

            var pushNotificationSubject = ConfigurationManager.AppSettings["INSPECTION_ASSET_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var pushNotificationContent = ConfigurationManager.AppSettings["INSPECTION_ASSET_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var objUserDeviceRepo = new UserDeviceRepo(connectionString);

            LogInfo($"# Preparing notification body #");
            // The subject's placeholder takes the inspection name; the body takes the UID and then
            // the site.
            pushNotificationSubject = string.Format(pushNotificationSubject, name);
            pushNotificationContent = string.Format(pushNotificationContent, inspectionUID, site);

            genericNotificationModal.Description = pushNotificationContent;
            genericNotificationModal.LinkUrl = incidentUrl;

            var notificationProperties = new PushNotificationProperties();

            notificationProperties.NotificationType = NotificationType.NEW_INSPECTION_CREATED;
            notificationProperties.OrganisationId = inspectionDetails.OrganisationId;
            notificationProperties.InspectionId = Convert.ToInt32(inspectionId);
            notificationProperties.TitleOverride = pushNotificationSubject;

            // Iterates the filtered ids rather than the loaded users, so push targeting depends
            // only on ids. A null entry in the list would throw at .Value.
            foreach (var userID in userIdsList)
            {
                var currentUserId = userID.Value;
                // Devices are selected by event name, organisation and user.
                var userDevices = GetTargetedUserDevices(eventName, inspectionDetails.OrganisationId, currentUserId);
                foreach (var userDevice in userDevices)
                {
                    LogInfo($"# Checking for device existence #");
                    if (userDevice != null)
                    {
                        LogInfo($"# User device exists #");

                        _objLogger.Debug("Sending Assigned To Notification for Inspection Id:" + inspectionId);
                        // The send result is only logged, so a failed device does not stop the
                        // remaining devices or users.
                        if (!AwsHelper.SendAppNotification(userDevice, genericNotificationModal, organisationDbo?.OrganisationName, connectionString, notificationProperties))
                        {
                            LogInfo($"# Push notification did not send #");
                        }
                        else
                        {

                            LogInfo($"# Push notification sent #");
                        }
                    }
                    else
                    {
                        LogInfo($"# No device exists #");
                    }
                }
            }
        }

        /// <summary>
        /// Sends a WhatsApp message and an email per recipient for an asset maintenance ticket,
        /// which is stored as an incident. This method sends no push notification.
        /// </summary>
        public void SendAssetMaintenanceTicketCreationNotification(long incidentId, string userIds)
        {
            var _incidentRepo = new IncidentsRepo(_conn);
            UsersRepo _usersRepo = new UsersRepo(_conn);
            OrganisationRepo _organisationRepo = new OrganisationRepo(_conn);
            IncidentDBO incident = _incidentRepo.GetIncidentById((int)incidentId);

            // A missing incident ends the method after logging, before any recipient parsing.
            if (incident == null)
            {
                LogInfo("Incident not found for Inform-To Notification.");
                return;
            }

            var userIdsList = JsonConvert.DeserializeObject<List<int?>>(userIds);
            // incident.OrganisationId is nullable, and the cast throws if it has no value.
            userIdsList = GetActiveUserIdsForOrganisation(userIdsList, (int)incident.OrganisationId);
            List<UserDBO> users = _usersRepo.GetUserDetailsByIds(userIdsList);

            // Converts the incident's times into the organisation's time zone before CreatedOn is
            // formatted for the email.
            incident = new IncidentsBLL(connectionString).GetConvertedTimeZone(incident);
            var objTaltetorRepo = new TaltetorRepo(_conn);
            // The organisation may rename the "Tickets" module. That name feeds the WhatsApp model
            // and the email subject, and it falls back to "Ticket" when blank.
            var customModuleName = objTaltetorRepo.GetCustomNameForModuleByModuleName((int)incident.OrganisationId, "Tickets");
            customModuleName = string.IsNullOrWhiteSpace(customModuleName) ? "Ticket" : customModuleName;

            // The description is not a field on the incident; it is read from the checklist answer
            // to the "Description" question.
            var description = _incidentRepo.GetChecklistAnswersByQuestion("Description", (int)incidentId);

            var organisationDbo = _organisationRepo.GetOrgById((int)incident.OrganisationId).GetAwaiter().GetResult();
            var emailFooter = GetValueFromAdditionalSettings(organisationDbo?.AdditionalSettings, "emailFooter");

            // Generate view link with organization ID
            var incidentUrl = BuildIncidentViewLink(Convert.ToInt64(incident.OrganisationId), Convert.ToInt64(incident.Id));

            // Create the Google Maps link using latitude and longitude
            var googleMapsLink = $"{ConfigurationManager.AppSettings["GOOGLE_MAPS_LINK"]}{incident.Latitude.ToString()},{incident.Longitude.ToString()}";

            // Only null or empty reporters become "System"; a whitespace-only value is kept.
            if (incident.ReportedBy == null || incident.ReportedBy == string.Empty)
            {
                incident.ReportedBy = "System";
            }
            foreach (var user in users)
            {

                var whatsAppNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") : $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");
                // Same name fallback as the inspection method, written as a nested ternary with
                // the DisplayName test inverted.
                string userDisplayNameOrName = string.IsNullOrWhiteSpace(user.DisplayName) ? (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)) ? user.FirstName + " " + user.LastName : "User" : user.DisplayName;


                if (!string.IsNullOrWhiteSpace(whatsAppNumber))
                {
                    // Blank description and location are replaced by a single space here, while
                    // the email model passes them through unchanged.
                    var models = new
                    {
                        UserName = userDisplayNameOrName,
                        ModuleName = customModuleName,
                        incident.IncidentUid,
                        Description = !string.IsNullOrWhiteSpace(description) ? description : " ",
                        LocationName = !string.IsNullOrWhiteSpace(incident.LocationName) ? incident.LocationName : " ",
                        incident.DivisionName,
                        incident.ReportedBy,
                        incident.OrganisationName,
                        incident.IncidentStatusName,
                        incidentUrl,
                        emailFooter
                    };
                    _objLogger.Debug("Sending Asset Maintenance WhatsApp for IncidentId: " + incident.Id.ToString());
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_asset_maintenance_ticket_notification.ToString(), models, whatsAppNumber);

                }
                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    var modal = new
                    {
                        UserName = userDisplayNameOrName,
                        incident.IncidentUid,
                        Description = description,
                        incident.LocationName,
                        incident.DivisionName,
                        incident.OrganisationName,
                        incident.ReportedBy,
                        CreatedOn = incident.CreatedOn.HasValue ? incident.CreatedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty,
                        MapLink = "<a href = \"" + googleMapsLink + "\">Click here</a>",
                        IncidentLink = "<a href = \"" + incidentUrl + "\">Click to open</a>",
                        emailFooter
                    };

                    var defaultEmailTemplate = ConfigurationManager.AppSettings["TICKET_ASSET_EMAIL_TEMPLATE"];
                    // Builds an organisation-specific template path as ticket folder /
                    // organisation id / default template file name.
                    var templatePath = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], incident.OrganisationId.ToString(), defaultEmailTemplate);

                    // Set a default template path
                    if (!File.Exists(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + templatePath))
                    {
                        // The existence check joins DIRECTORY_PATH and the relative path by plain
                        // string concatenation. When no file is found there, the bare default
                        // template setting is used instead.
                        templatePath = ConfigurationManager.AppSettings["TICKET_ASSET_EMAIL_TEMPLATE"];
                    }

                    var emailSubject = string.Empty;
                    // The subject's placeholders take the custom module name first and then the
                    // incident UID.
                    emailSubject = string.Format(ConfigurationManager.AppSettings["TICKET_ASSET_EMAIL_SUBJECT"], customModuleName, incident.IncidentUid);

                    LogInfo($"## Safety Alert Email Sent to {user.DisplayName}##");
                    _objLogger.Debug("Sending Asset Maintenance for Ticket Email for IncidentId: " + incident.Id.ToString());

                    // OrganisationId.Value is safe here only because the earlier cast already
                    // required a value.
                    EmailHelper.SendEmail(templatePath, emailSubject, modal, user.Email,  organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(incident.OrganisationId.Value));
                }
            }
        }

        /// <summary>
        /// Emails and messages every active recipient about a new work permit. It then records
        /// successful emails against the "Work Permit" module and pushes to each targeted device.
        /// </summary>
        public void SendDepartmentInchargeNotificationForWorkPermitCreation(string eventName, string userIdsJson, string workPermitId, string organisationName, string siteName, string createdByUserName, string workPermitUid, long orgId)
        {
            _objLogger.Info("Executing email and WhatsApp notifications to WorkPermit approvers");

            // A JSON payload of "null" deserialises to null, and the null-coalescing operator
            // turns that into an empty list so the later loops simply do nothing.
            var userIds = JsonConvert.DeserializeObject<List<int?>>(userIdsJson) ?? new List<int?>();

            var workPermitIdInt = Convert.ToInt32(workPermitId);
            // Module id used when recording the sent emails as user module notifications.
            var userNotificationmoduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Work Permit");


            // Maps a user id to the rendered email content; it is filled only for successful sends
            // with non-empty content.
            Dictionary<int, string> userNotificationSmsDict = new Dictionary<int, string>();

            // Collects the ids of users whose email was reported as sent.
            var userNotificationSmsList = new List<int>();
            // First, get all user details in a single query
            UsersRepo _usersRepo = new UsersRepo(connectionString);
            userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);
            List<UserDBO> users = _usersRepo.GetUserDetailsByIds(userIds);
            var objOrgRepo = new OrganisationRepo(_conn);
            var organisationDbo = objOrgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            var emailFooter = GetValueFromAdditionalSettings(organisationDbo?.AdditionalSettings, "emailFooter");
            // After PortalLink picks the organisation's link format, its placeholders take the
            // organisation id first and the work permit id second.
            string viewLink = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            // Process each user
            foreach (var user in users)
            {
                string username = "User";
                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    username = user.DisplayName;
                }
                else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                {
                    // Unlike the other two methods, the joined name is trimmed, so a missing first
                    // or last name leaves no stray space.
                    username = (user.FirstName + " " + user.LastName).Trim();
                }

                // Prepare email model
                object emailModel = new
                {
                    username,
                    workPermitUid,
                    siteName,
                    organisationName,
                    createdByUserName,
                    viewLink,
                    emailFooter
                };
                _objLogger.Info("Sending WorkPermit creation email to: " + user.Email);

                // Send email
                var response = EmailHelper.SendEmail(
                    ConfigurationManager.AppSettings["DEPARTMENT_INCHARGE_WORK_PERMIT_CREATE_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["DEPARTMENT_INCHARGE_WORK_PERMIT_CREATE_EMAIL_SUBJECT"],
                    emailModel,
                    user.Email,
                   organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId)
                );

                // A null response or one not marked sent leaves the user out of the record. An id
                // can be in the list without being in the dictionary when the template content is
                // blank.
                if (response != null && response.isSent)
                {
                    // Assumes every loaded user has an Id; a null Id would throw here.
                    userNotificationSmsList.Add(user.Id.Value);
                    if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                    {
                        userNotificationSmsDict[user.Id.Value] = response.TemplateContent;
                    }
                }

                // Prepare WhatsApp model
                var whatsAppNumber = (!string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                    ? $"{user.CountryCode}{user.WhatsAppNumber}"
                    : $"{user.CountryCode}{user.MobileNumber}")
                    .Replace("+", "");

                // Carries the same fields as the email model.
                object whatsAppModel = new
                {
                    username,
                    workPermitUid,
                    siteName,
                    organisationName,
                    createdByUserName,
                    viewLink,
                    emailFooter
                };
                _objLogger.Info("Sending WorkPermit creation WhatsApp message to: " + whatsAppNumber);

                // Send WhatsApp message
                WhatsappHelper.SendWhatsAppMessage(
                    WhatsAppEvents.telmevo_new_work_permit_department_incharge.ToString(),
                    whatsAppModel,
                    whatsAppNumber
                );
            }

            // The record call is skipped entirely when no email succeeded. The first successful id
            // is passed as a separate argument alongside the full list.
            if (userNotificationSmsList.Any())
            {
                // User Module Notification
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), workPermitIdInt, userNotificationSmsList, userNotificationSmsDict, userNotificationmoduleId, UserModuleNotificationType.Email, userNotificationSmsList.FirstOrDefault(), connectionString, viewLink);
            }
            var genericNotificationModal = new NotificationDBO();

            var pushNotificationSubject = ConfigurationManager.AppSettings["DEPARTMENT_INCHARGE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var pushNotificationContent = ConfigurationManager.AppSettings["DEPARTMENT_INCHARGE_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var objUserDeviceRepo = new UserDeviceRepo(connectionString);

            LogInfo($"# Preparing notification body #");
            // Only the body is formatted, taking the UID and then the site; the subject setting is
            // used verbatim as the title override.
            pushNotificationContent = string.Format(pushNotificationContent, workPermitUid, siteName);

            genericNotificationModal.Description = pushNotificationContent;
            genericNotificationModal.LinkUrl = viewLink;

            var notificationProperties = new PushNotificationProperties();

            notificationProperties.NotificationType = NotificationType.NEW_WORK_PERMIT_CREATED;
            notificationProperties.OrganisationId = Convert.ToInt32(orgId);
            notificationProperties.WorkPermitId = workPermitIdInt;
            notificationProperties.SiteName = siteName;
            notificationProperties.TitleOverride = pushNotificationSubject;

            // Iterates the active-filtered ids, including users whose email or WhatsApp send
            // failed.
            foreach (var userID in userIds)
            {
                var currentUserId = userID.Value;
                var userDevices = GetTargetedUserDevices(eventName, (int)orgId, currentUserId);
                foreach (var userDevice in userDevices)
                {
                    LogInfo($"# Checking for device existence #");
                    if (userDevice != null)
                    {
                        LogInfo($"# User device exists #");

                        _objLogger.Debug("Sending Department Incharge Notification for Work Permit Id:" + workPermitIdInt.ToString());
                        // Uses the organisationName argument rather than the loaded organisation
                        // record.
                        if (!AwsHelper.SendAppNotification(userDevice, genericNotificationModal, organisationName, connectionString, notificationProperties))
                        {
                            LogInfo($"# Push notification did not send #");
                        }
                        else
                        {

                            LogInfo($"# Push notification sent #");
                        }
                    }
                    else
                    {
                        LogInfo($"# No device exists #");
                    }
                }
            }
        }
    }
}
