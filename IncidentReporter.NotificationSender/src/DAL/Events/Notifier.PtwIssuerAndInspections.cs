/*
 * Sends permit-to-work and inspection-creation notifications to users by WhatsApp, e-mail and app
 * push. For a permit, user ids come from two JSON lists. Issuers are filtered to those active in
 * the organisation, and status labels come from custom statuses or enum fallbacks. Each issuer is
 * then messaged, successful e-mail recipients are recorded as module notifications, and devices
 * for both lists are pushed. For an inspection, each active associated user gets e-mail and
 * WhatsApp, then a private helper pushes per user. Both paths use the class's connectionString,
 * _objLogger and organisationEmailFromMappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using System.Configuration;
using IncidentReporter.NotificationSender.DAL.Events;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using NLog;
using Newtonsoft.Json;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Messages issuers about a permit to work in three stages: per-issuer WhatsApp and e-mail,
        /// then a module-notification record for e-mail recipients, then a push to every targeted
        /// device. Nothing is returned, and send failures are only logged.
        /// </summary>
        public void SendNotificationToIssuerForCreatingPermitToWork(string eventName, long ptwId, long companyId, string stringIssuerIds, string stringReceieveAllPtwUserIds, long orgId, string siteName, string jobType, string statusChangeUserDisplayName
            , string requestedOnTime, string permitToWorkUId, string forDate, string workLocation, string assignToUserDisplayName, string nextStatus, string modeOfNotifications, string customStatusJson)
        {
            // Set either by the TryParse below or by the Requested fallback, so it always holds a
            // value before the custom-status lookup.
            WorkPermitStatus nextStatusEnum;
            PtwRepo dbContext = new PtwRepo(connectionString);
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo dcudContext = new UserDeviceRepo(connectionString);
            // A null mode is treated below as WhatsApp allowed and e-mail not allowed.
            var mode = JsonConvert.DeserializeObject<IncidentReporter.DAL.Models.PreferredCommunication>(modeOfNotifications);
            var taltetorRepo = new TaltetorRepo(connectionString);
            // The module id is used only when recording the e-mail notifications after the issuer
            // loop.
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Permit to work");

            List<int?> stringIssuerIdsDeserialized = DeserializeUserIds(stringIssuerIds);
            var receiveAllUserIdsDeserialized = DeserializeUserIds(stringReceieveAllPtwUserIds);
            // The union is taken before the active-user filter, so push targets include
            // receive-all users and are not filtered by activity here. Union also drops
            // duplicates: issuers [3,5] and receive-all [5,9] give [3,5,9].
            var targetedUsers = stringIssuerIdsDeserialized.Union(receiveAllUserIdsDeserialized).ToList();
            // Only the issuer list is narrowed to active users; it drives the WhatsApp and e-mail
            // loop, not the push.
            stringIssuerIdsDeserialized = GetActiveUserIdsForOrganisation(stringIssuerIdsDeserialized, (int)orgId);

            List<UserDBO> issuersDetail = usersRepo.GetUserDetailsByIds((from userId in stringIssuerIdsDeserialized select userId).ToList());
            // Devices are looked up for the whole union at once, keyed by the event name.
            List<UserDeviceDBO> userDevices = GetTargetedUserDevices(eventName, (int)orgId, targetedUsers);
            string linkUrl = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));
            // Used as a three-argument format: the Requested label, the acting user's display name
            // and the requested time.
            string ptwStatusFormat = ConfigurationManager.AppSettings["PTW_STATUS_FORMAT"];
            // Parse custom statuses
            var customStatuses = string.IsNullOrWhiteSpace(customStatusJson) 
                ? new List<PtwCustomStatus>() 
                : JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson);

            // Determine status names using custom statuses if available
            string mailToIssuersPtwStatus = "Requested";

            var presentTenseStatus = nextStatus; // Initialize with status value
            var pastTenseStatus = nextStatus; // Initialize with status value
            // Enum.TryParse is case-sensitive here and also accepts numeric strings, so "2" parses
            // even though it is not a name.
            bool isValidStatus = Enum.TryParse(nextStatus, out nextStatusEnum);

            if (!isValidStatus)
            {
                // An unparsable status is logged and the labels continue as if the permit were
                // Requested.
                _objLogger.Error("Invalid PTW status received: " + nextStatus + ". Defaulting to Requested.");
                nextStatusEnum = WorkPermitStatus.Requested;
            }

            // Custom statuses match on StatusId against the enum's value cast to byte.
            var customStatus = customStatuses.FirstOrDefault(s => s.StatusId == (byte)nextStatusEnum);
            // When a custom entry exists for the next status, the Requested label becomes the
            // past-tense name of the custom Requested entry. That label is null if no such entry
            // exists, which is why the subject below uses ?. on it. Otherwise the label stays
            // "Requested".
            if (customStatus != null)
            {
                // Use custom status names
                mailToIssuersPtwStatus = customStatuses.Where(c => c.StatusId == (byte)WorkPermitStatus.Requested)
                    .Select(p => p.PastTenseName).FirstOrDefault();
                pastTenseStatus = customStatus.PastTenseName;
                presentTenseStatus = customStatus.PresentTenseName;
            }
            else
            {
                // Fallback to enum defaults
                switch (nextStatusEnum)
                {
                    // Fallback labels give a verb form for Issued, Approved and Reviewed, such as
                    // "Approve" in messages and "Approved" in the push body.
                    case WorkPermitStatus.Issued:
                        presentTenseStatus = "Issue";
                        pastTenseStatus = "Issued";
                        break;
                    case WorkPermitStatus.Approved:
                        presentTenseStatus = "Approve";
                        pastTenseStatus = "Approved";
                        break;
                    case WorkPermitStatus.Reviewed:
                        presentTenseStatus = "Review";
                        pastTenseStatus = "Reviewed";
                        break;
                    // Any other status uses the enum name for both forms, so Requested yields
                    // "Requested" twice.
                    default:
                        presentTenseStatus = nextStatusEnum.ToString();
                        pastTenseStatus = nextStatusEnum.ToString();
                        break;
                }
            }

            _objLogger.Debug("Executing sending notification to issuers through whatsapp");
            // Only issuers whose e-mail reports isSent are collected. The map, keyed by user id,
            // holds the rendered e-mail template content despite its name.
            var receivedUserIds = new List<int>();
            var whatsappContentMap = new Dictionary<int, string>();
            foreach (var issuerDetail in issuersDetail)
            {
                // Prefers the WhatsApp number over the mobile number, prefixes the country code
                // and strips '+'. For example, "+91" and "12345" give "9112345". Concatenating
                // nulls yields an empty string, so a user with no numbers gets a blank value.
                string whatsappNumber = !string.IsNullOrWhiteSpace(issuerDetail.WhatsAppNumber) ? (issuerDetail.CountryCode + issuerDetail.WhatsAppNumber).Replace("+", "") : (issuerDetail.CountryCode + issuerDetail.MobileNumber).Replace("+", "");
                // E-mail is also sent inside this check, so the check also lets through an issuer
                // with e-mail enabled; WhatsApp is sent only when a number exists.
                if (!string.IsNullOrWhiteSpace(whatsappNumber) || (mode != null && mode.Email))
                {
                    // The two branches differ in template, subject label and whether the
                    // assignee's name is in the model; the channel rules are the same.
                    if (!string.IsNullOrWhiteSpace(assignToUserDisplayName))
                    {
                        // A blank work location becomes a single space, so the template always
                        // receives a non-empty value.
                        var model = new
                        {
                            permitToWorkNumber = permitToWorkUId,
                            validFrom = forDate,
                            workType = jobType,
                            site = siteName,
                            workLocation = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            statusChange = string.Format(ptwStatusFormat, mailToIssuersPtwStatus, statusChangeUserDisplayName, requestedOnTime),
                            nextStatus = presentTenseStatus,
                            AssignedUserDisplayName = assignToUserDisplayName,
                            linkUrl = linkUrl
                        };
                        _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + ptwId.ToString());
                        // WhatsApp needs a number and either no mode or the Whatsapp flag.
                        if((mode == null || mode.Whatsapp) && !string.IsNullOrWhiteSpace(whatsappNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_assigned_to_generic_template_v4.ToString(), model, whatsappNumber);
                        }
                        // E-mail needs an explicit mode with Email set and an address on the
                        // issuer.
                        if (mode != null && mode.Email && !string.IsNullOrWhiteSpace(issuerDetail.Email))
                        {
                            // The subject lower-cases the possibly custom Requested label. The
                            // from-address is the organisation's mapping, or the default value
                            // when the organisation has none.
                            var mailResponse = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_ASSIGNED_TO_GENERIC_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUId, mailToIssuersPtwStatus?.ToLower(), statusChangeUserDisplayName),
                                model, issuerDetail.Email, string.Empty, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                            if (mailResponse != null && mailResponse.isSent)
                            {
                                // Recording relies on the issuer's Id having a value.
                                receivedUserIds.Add(issuerDetail.Id.Value);
                                if (!string.IsNullOrWhiteSpace(mailResponse.TemplateContent))
                                {
                                    // Blank template content is not stored, so such a recipient is
                                    // recorded without content.
                                    whatsappContentMap[issuerDetail.Id.Value] = mailResponse.TemplateContent;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Same model as the assigned branch, minus the assignee name.
                        var model = new
                        {
                            permitToWorkNumber = permitToWorkUId,
                            validFrom = forDate,
                            workType = jobType,
                            site = siteName,
                            workLocation = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            statusChange = string.Format(ptwStatusFormat, mailToIssuersPtwStatus, statusChangeUserDisplayName, requestedOnTime),
                            nextStatus = presentTenseStatus,
                            linkUrl = linkUrl
                        };
                        _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + ptwId.ToString());
                        if ((mode == null || mode.Whatsapp) && !string.IsNullOrWhiteSpace(whatsappNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), model, whatsappNumber);
                        }
                        if (mode != null && mode.Email && !string.IsNullOrWhiteSpace(issuerDetail.Email))
                        {
                            // Unlike the assigned branch, this subject always uses the literal
                            // "requested", not the custom label.
                            var mailResponse = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUId, "Requested".ToLower(), statusChangeUserDisplayName),
                                model, issuerDetail.Email, string.Empty, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                            if(mailResponse != null && mailResponse.isSent)
                            {
                                receivedUserIds.Add(issuerDetail.Id.Value);
                                if (!string.IsNullOrWhiteSpace(mailResponse.TemplateContent))
                                {
                                    whatsappContentMap[issuerDetail.Id.Value] = mailResponse.TemplateContent;
                                }
                            }
                        }
                    }
                }
            }
            // Recording happens only if at least one e-mail was sent; the first recipient's id is
            // passed as an extra argument.
            if (receivedUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), receivedUserIds, whatsappContentMap, moduleId, UserModuleNotificationType.Email, receivedUserIds.FirstOrDefault(), connectionString, linkUrl);
            }

            _objLogger.Debug("Executing sending push notification to the issuers");

            // One notification, subject and property set are built once and shared by every device
            // below.
            var notification = new NotificationDBO();
            LogInfo(" # Push Subject for Issuer " + permitToWorkUId);
            string subject = ConfigurationManager.AppSettings["PERMIT_TO_WORK_CREATE_SUBJECT"];
            string text = ConfigurationManager.AppSettings["PERMIT_TO_WORK_CREATE_TEMPLATE_BODY"];

            LogInfo("# Preparing notification body #");
            // The subject takes the permit's UId, and the body takes the date and past-tense
            // label, such as "Approved".
            subject = string.Format(subject, permitToWorkUId);
            text = string.Format(text, forDate, pastTenseStatus);
            notification.Description = text;
            notification.LinkUrl = linkUrl;
            PushNotificationProperties properties = new PushNotificationProperties()
            {
                PermitToWorkId = ptwId,
                OrganisationId = (int)orgId,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };

            // Null device entries are logged and skipped; a failed send is logged and does not
            // stop the loop.
            foreach (var user in userDevices)
            {
                LogInfo("# Checking for device existence #");
                if (user != null)
                {
                    LogInfo("# User device exists #");
                    _objLogger.Debug("Sending notification for permit to work: " + ptwId.ToString());
                    if (!AwsHelper.SendAppNotification(user, notification, subject, connectionString, properties))
                    {
                        LogInfo("# Push notification did not send #");
                    }
                    else
                    {
                        LogInfo("# Push notification sent #");
                    }
                }
                else
                {
                    LogInfo("# No device exists #");
                }
            }
        }

        /// <summary>
        /// Notifies the users in a JSON id list about a new inspection. E-mail and WhatsApp are
        /// sent whenever contact details exist, with no preferred-mode check, and push is sent per
        /// user through the helper below.
        /// </summary>
        public void SendNotificationForInspectionCreation(string userIds, string inspectionUID, string name, string type, string organisation, string site, string department, string asset, string status, string createdBy, string createdOn, long organisationId)
        {
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo dcudContext = new UserDeviceRepo(connectionString);

            // The same filtered list feeds both the detail lookup and the push helper.
            List<int?> associatedUserDeserialized = JsonConvert.DeserializeObject<List<int?>>(userIds);
            associatedUserDeserialized = GetActiveUserIdsForOrganisation(associatedUserDeserialized, (int)organisationId);

            List<UserDBO> associatedUsersDetail = usersRepo.GetUserDetailsByIds((from userId in associatedUserDeserialized select userId).ToList());

            // Blocks on the asynchronous lookup so the method stays synchronous.
            var organisationDetail = _organisationRepo.GetOrgById((int)organisationId).GetAwaiter().GetResult();
            // The footer comes from the organisation's additional settings under "emailFooter",
            // and the ?. lets the lookup receive null.
            string footerContent = GetValueFromAdditionalSettings(organisationDetail?.AdditionalSettings, "emailFooter");

            foreach (var associatedUser in associatedUsersDetail)
            {
                // Same number rule as the permit path: WhatsApp number first, then mobile, with
                // country code and '+' removed.
                string associatedUserWhatsApp = !string.IsNullOrWhiteSpace(associatedUser.WhatsAppNumber) ? (associatedUser.CountryCode + associatedUser.WhatsAppNumber).Replace("+", "") : (associatedUser.CountryCode + associatedUser.MobileNumber).Replace("+", "");
                // Falls back from DisplayName to first and last name joined by a space, then to
                // "User". A single present name keeps the space, so First "Ana" with no last name
                // gives "Ana ".
                var displayName = !string.IsNullOrWhiteSpace(associatedUser.DisplayName) ? associatedUser.DisplayName : !string.IsNullOrWhiteSpace(associatedUser.FirstName) || !string.IsNullOrWhiteSpace(associatedUser.LastName) ?
                    (associatedUser.FirstName + " " + associatedUser.LastName) : "User";


                _objLogger.Info("Executing email notifications to Users about inspection creation");
                // The e-mail result is not checked, and no notification record is written for
                // inspections.
                if (!string.IsNullOrWhiteSpace(associatedUser.Email))
                {
                    var emailModel = new
                    {
                        name = displayName,
                        inspectionUID = inspectionUID,
                        inspectionTemplateName = name,
                        type = type,
                        organisation = organisation,
                        site = site,
                        department = department,
                        asset = asset,
                        status = status,
                        createdBy = createdBy,
                        createdOn = createdOn,
                        footer = footerContent
                    };
                    _objLogger.Info("Sending Inspection creation email to user: " + associatedUser.Email);
                    string inspectionEmailTemplate = ConfigurationManager.AppSettings["INSPECTION_CREATION_EMAIL_TEMPLATE"];
                    string emailSubject = string.Format(ConfigurationManager.AppSettings["INSPECTION_CREATION_EMAIL_SUBJECT"], inspectionUID);
                    EmailHelper.SendEmail(inspectionEmailTemplate, emailSubject, emailModel, associatedUser.Email, "",  organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)organisationId));
                }

                _objLogger.Debug("Executing sending notification to associated user through whatsapp");
                // WhatsApp goes out whenever a number exists, independent of whether e-mail was
                // sent.
                if (!string.IsNullOrWhiteSpace(associatedUserWhatsApp))
                {
                    var model = new
                    {
                        name = displayName,
                        inspectionUID = inspectionUID,
                        inspectionTemplateName = name,
                        type = type,
                        organisation = organisation,
                        site = site,
                        department = department,
                        asset = asset,
                        status = status,
                        createdBy = createdBy,
                        createdOn = createdOn,
                        footer = footerContent
                    };
                    _objLogger.Debug("Sending notifications for inspection creation to associated user" + associatedUser.Id.ToString());
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_inspection_template_v1.ToString(), model, associatedUserWhatsApp);
                }
            }

            // Built once and reused for every associated user's devices.
            var notification = new NotificationDBO();

            string pushNotificationSubject = ConfigurationManager.AppSettings["INSPECTION_CREATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string pushNotificationText = ConfigurationManager.AppSettings["INSPECTION_CREATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            LogInfo("# Preparing push notification body for inspection creation #");
            pushNotificationSubject = string.Format(pushNotificationSubject, inspectionUID);
            // The body is formatted with the inspection UId and site name.
            pushNotificationText = string.Format(pushNotificationText, inspectionUID, site);
            // The formatted subject goes into TitleOverride below, while the helper passes the
            // organisation name as the push subject argument.
            notification.Description = pushNotificationText;

            // Build push notification properties
            var notificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.NEW_INSPECTION_CREATED,
                OrganisationId = (int)organisationId,
                InspectionId = 0,
                TitleOverride = pushNotificationSubject
            };

            // Send push notification to associated users for NEW_INSPECTION_CREATED event
            SendInspectionPushNotifications(
                NotificationEvents.NOTIFICATION_FOR_INSPECTION_CREATION.ToString(),
                associatedUserDeserialized,
                (int)organisationId,
                organisationDetail.OrganisationName,
                notification,
                notificationProperties);
        }

        /// <summary>
        /// Sends push notifications to users for inspection-related events,
        /// filtered by their event-level notification permissions.
        /// </summary>
        /// <param name="eventName">Notification event name (e.g., NOTIFICATION_FOR_INSPECTION_CREATION)</param>
        /// <param name="issuerIds">List of user IDs to notify</param>
        /// <param name="organisationId">Organisation ID for filtering user devices</param>
        /// <param name="organisationName">Organisation name for the notification</param>
        /// <param name="notification">NotificationDBO containing the description</param>
        /// <param name="notificationProperties">PushNotificationProperties with event metadata</param>
        private void SendInspectionPushNotifications(string eventName, List<int?> issuerIds, int organisationId, string organisationName, NotificationDBO notification, PushNotificationProperties notificationProperties)
        {
            // Devices are fetched one user at a time with the event name, unlike the permit path's
            // single lookup. Each id must be non-null for .Value.
            foreach (var issuerId in issuerIds)
            {
                int userId = issuerId.Value;
                var userDevices = GetTargetedUserDevices(eventName, organisationId, userId);

                foreach (var userDevice in userDevices)
                {
                    LogInfo("# Checking for device existence #");
                    if (userDevice != null)
                    {
                        LogInfo("# User device exists #");
                        _objLogger.Debug(string.Format("Sending push notification [{0}] to user: {1}", eventName, userId));
                        // The organisation name is passed where the permit path passes its
                        // formatted subject, so the title comes from TitleOverride in the
                        // properties.
                        bool pushSent = AwsHelper.SendAppNotification(userDevice, notification, organisationName, connectionString, notificationProperties);
                        LogInfo(pushSent
                            ? "# Push notification sent #"
                            : "# Push notification did not send #");
                    }
                    else
                    {
                        LogInfo("# No device exists #");
                    }
                }
            }
        }
    }
}
