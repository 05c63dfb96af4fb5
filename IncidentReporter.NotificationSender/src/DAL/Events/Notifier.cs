/*
 * Sends the program's outgoing notifications: mobile push messages for general notices, new
 * incidents and resolutions, and template-based emails for demo, suggestion, support,
 * organisation, password and consent requests. The repositories these methods create mostly share
 * the one MySqlConnection held in _conn; the constructor uses it to load each active
 * organisation's sender settings once, and the support email later reads them. Push recipients
 * come either through per-module user preferences or straight from user ids, depending on whether
 * the event maps to any module. Incident sites can gain a checklist location when the
 * organisation's Tickets page flag asks for it. Portal links are built from configured base URLs
 * rewritten with the organisation's subdomain.
 */
using Dapper;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender;
using IncidentReporter.NotificationSender.Models;
using NLog;
using OsmMailer;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using System.Transactions;
using System.Web;
using Amazon.SQS;
using Amazon.SQS.Model;
using Newtonsoft.Json;
using Microsoft.Azure.Amqp.Framing;
using IncidentReporter.NotificationSender.Helpers;
using System.Configuration;
using Twilio.Clients;
using Twilio.Exceptions;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {

        /// <summary>
        /// Built in the constructor over _conn and reused by GetIncidentSiteWithChecklistLocation
        /// for preference lookups.
        /// </summary>
        private readonly OrganisationRepo _organisationRepo;
        /// <summary>
        /// Keyed by organisation id. Lookups use GetValueOrDefault, so an organisation with no
        /// entry gets the default value and no organisation-specific sender.
        /// </summary>
        private readonly Dictionary<int, IncidentReporter.DAL.Models.OrganisationFromConfig> organisationEmailFromMappings;
        /// <summary>
        /// General activity logger; GetIncidentSiteWithChecklistLocation and
        /// SendResolutionNotification write to it directly.
        /// </summary>
        private NLog.Logger _objLogger = LogManager.GetCurrentClassLogger();
        private NLog.Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        /// <summary>
        /// Most repositories in this class are built over this connection, so their calls run on
        /// it; SendResolutionNotification and SendSupportEmailRequest build some repositories from
        /// connectionString instead.
        /// </summary>
        public readonly MySqlConnection _conn = new MySqlConnection(connectionString);
        /// <summary>
        /// The Twilio account id and token are read from AppConfig each time an instance is
        /// created.
        /// </summary>
        private string _accountSid = AppConfig.Get("TWILIO_ACCOUNT_SID");
        private string _authToken = AppConfig.Get("TWILIO_AUTH_TOKEN");

        /// <summary>
        /// Construction blocks on the async organisation query, so a database failure here throws
        /// from the constructor. The sender mapping is loaded only once, so later changes to
        /// organisations are not seen by this instance.
        /// </summary>
        public Notifier()
        {
            _organisationRepo = new OrganisationRepo(_conn);
            organisationEmailFromMappings = _organisationRepo.GetFromAddressForActiveOrganisations().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Turns a JSON array of user ids into a list. A null, empty or whitespace string, or the
        /// JSON literal null, yields an empty list; malformed JSON makes the deserializer throw.
        /// </summary>
        private static List<int?> DeserializeUserIds(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<int?>();

            return Newtonsoft.Json.JsonConvert
                       .DeserializeObject<List<int?>>(json)
                   ?? new List<int?>();
        }

        /// <summary>
        /// Returns the site text, with the incident's checklist location added when the
        /// organisation turns that on for the Tickets module. Any missing input, flag or location
        /// returns site unchanged.
        /// </summary>
        private string GetIncidentSiteWithChecklistLocation(
            IncidentReporter.DAL.Models.IncidentDBO incident,
            string site)
        {
            // Both DivisionId and OrganisationId are needed by the lookups below, and a
            // non-positive id is treated as missing.
            if (incident == null ||
                incident.Id <= 0 ||
                !incident.DivisionId.HasValue ||
                incident.DivisionId <= 0 ||
                !incident.OrganisationId.HasValue ||
                incident.OrganisationId <= 0)
            {
                return site;
            }

            // Any failure in the preference, module or checklist lookups is logged as a warning
            // and the original site is returned, so a notification is never blocked by this step.
            try
            {
                var preferences = _organisationRepo
                    .GetOrganisationPreferences(incident.OrganisationId.Value)
                    .GetAwaiter()
                    .GetResult();

                if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags))
                {
                    return site;
                }

                // PageFlags holds a JSON array of objects, one per module, each with a module id
                // and optional settings.
                var flags =
                    Newtonsoft.Json.JsonConvert
                        .DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);

                if (flags == null)
                {
                    return site;
                }

                var ticketsRepo = new TaltetorRepo(_conn);

                // The flag entries refer to modules by id, so the id of the module named Tickets
                // is looked up to find the matching entry.
                int moduleId =
                    ticketsRepo.GetMimetoModuleIdByModuleName("Tickets");

                // Picks the first entry whose mimetoModuleId matches and that has an
                // AddChecklistLocationToSite key. The id is compared as text parsed to int, so a
                // JSON number 7 or a string "7" both match a module id of 7.
                var ticketFlag = flags.FirstOrDefault(flag =>
                    flag != null &&
                    flag.ContainsKey("mimetoModuleId") &&
                    flag["mimetoModuleId"] != null &&
                    int.TryParse(flag["mimetoModuleId"].ToString(), out int parsedModuleId) &&
                    parsedModuleId == moduleId &&
                    flag.ContainsKey("AddChecklistLocationToSite"));

                bool addChecklistLocation = false;

                // The flag value is read through ToString and bool.TryParse, which accepts "True"
                // and "true", so a JSON true or "true" enables it. Anything else leaves
                // addChecklistLocation false and falls through to return site.
                if (ticketFlag != null &&
                    ticketFlag["AddChecklistLocationToSite"] != null &&
                    bool.TryParse(
                        ticketFlag["AddChecklistLocationToSite"].ToString(),
                        out addChecklistLocation) &&
                    addChecklistLocation)
                {
                    var repo = new IncidentsRepo(_conn);
                
                    string checklistLocation =
                        repo.GetIncidentExactLocationFromChecklist(
                            Convert.ToInt32(incident.Id),
                            incident.DivisionId.Value);
                
                    if (string.IsNullOrWhiteSpace(checklistLocation))
                    {
                        return site;
                    }
                
                    // Both parts are trimmed: site " Plant A " with checklist location "Bay 3 "
                    // gives "Plant A - Bay 3", and an empty site gives just "Bay 3".
                    return string.IsNullOrWhiteSpace(site)
                        ? checklistLocation.Trim()
                        : $"{site.Trim()} - {checklistLocation.Trim()}";
                }

            }
            catch (Exception ex)
            {
                _objLogger.Warn(
                    ex,
                    "Unable to append checklist location to incident notification site.");
            }

            return site;
        }
        /// <summary>
        /// Picks the devices to push an event to for many users. A null or empty id list returns an
        /// empty list without touching the database.
        /// </summary>
        public List<UserDeviceDBO> GetTargetedUserDevices(string eventName, int orgId, List<int?> userIds)
        {
            if (userIds == null || !userIds.Any()) return new List<UserDeviceDBO>();

            var moduleIds = IncidentReporter.NotificationSender.Helpers.NotificationModuleMapper.GetModuleIdsForEvent(eventName, _conn);
            var userDeviceRepo = new UserDeviceRepo(_conn);

            // Preference filtering needs both at least one module for the event and a real
            // organisation id; otherwise every device of the listed users is returned.
            if (moduleIds.Any() && orgId > 0)
            {
                LogInfo("# Fetching devices honoring user preferences for Multiple Module IDs (Bulk) #");
                return userDeviceRepo.GetUserDevicesForModuleNotification(userIds, orgId, moduleIds);
            }

            LogInfo("# Fetching devices bypassing preferences (system event or unknown module) (Bulk) #");
            return userDeviceRepo.GetUserDevicesByUserIds(userIds);
        }

        /// <summary>
        /// Single-user form of the method above, with the same rule for choosing between
        /// preference-filtered and unfiltered devices.
        /// </summary>
        public List<UserDeviceDBO> GetTargetedUserDevices(string eventName, int orgId, int userId)
        {
            var moduleIds = IncidentReporter.NotificationSender.Helpers.NotificationModuleMapper.GetModuleIdsForEvent(eventName, _conn);
            var userDeviceRepo = new UserDeviceRepo(_conn);

            if (moduleIds.Any() && orgId > 0)
            {
                LogInfo("# Fetching devices honoring user preferences for Multiple Module IDs (Single) #");
                return userDeviceRepo.GetUserDeviceDetailsForModuleNotification(userId, orgId, moduleIds);
            }

            LogInfo("# Fetching devices bypassing preferences (Single System Fallback) #");
            return userDeviceRepo.GetUserDeviceDetails(userId);
        }

        /// <summary>
        /// Resolves a configured base URL for an organisation by applying its cached subdomain. A
        /// null organisation id looks up the cache with 0.
        /// </summary>
        private static string PortalLink(string configKey, long? organisationId)
        {
            var baseUrl = AppConfig.Get(configKey);
            var subDomain = SubDomainCache.Get(organisationId ?? 0L);
            var resolvedUrl = IncidentReporter.DAL.Helpers.SubDomainUrlHelper.Apply(baseUrl, subDomain, _subDomainHostPatterns);

            // When link tracing is on, each resolution is logged, and a warning is added when no
            // positive organisation id was given.
            if (_tracePortalLinks)
            {
                _linkTraceLogger.Info(IncidentReporter.DAL.Helpers.SubDomainUrlHelper.FormatTrace("notification-sender", configKey, organisationId, subDomain, baseUrl, resolvedUrl));
                if (!organisationId.HasValue || organisationId.Value <= 0)
                {
                    _linkTraceLogger.Warn($"PortalLink notification-sender key={configKey} was called without an organisation id");
                }
            }

            return resolvedUrl;
        }

        /// <summary>
        /// The organisation and incident ids are appended to the resolved base, so organisation 12
        /// and incident 345 give the base followed by "12/345".
        /// </summary>
        private static string BuildIncidentViewLink(long organisationId, long incidentId)
        {
            return PortalLink("INCIDENT_VIEW_LINK", organisationId) + string.Format("{0}/{1}", organisationId, incidentId);
        }

        private static string BuildPtwLink(long organisationId, long ptwId)
        {
            return PortalLink("PTW_VIEW_LINK", organisationId) + string.Format("{0}/{1}", organisationId, ptwId);
        }

        /// <summary>
        /// Pushes a stored general notification to devices and records the outcome per user. An
        /// empty petParentId list targets every device in the notification's organisation instead;
        /// the list itself must not be null.
        /// </summary>
        public void SendNotifcationsToUsers(long notificationId, List<int?> petParentId)
        {
            NotificationDBO notification = null;
            List<UserDeviceDBO> parentDevices = null;
            UserNotificationsDBO userNotification = null;
            NotificationStatus? status = null;
            bool isNotificationSent = false;
            try
            {
                var notificationsRepo = new NotificationsRepo(_conn);
                var userDeviceRepo = new UserDeviceRepo(_conn);
                var organisationRepo = new OrganisationRepo(_conn);

                LogInfo("### Calling GetNotificationDetails Function ###");
                notification = notificationsRepo.GetNotificationDetails(notificationId);

                PushNotificationProperties objPushNotificationProperties = new PushNotificationProperties();
                objPushNotificationProperties.NotificationType = NotificationType.GENERAL_NOTIFICATION;

                LogInfo("### Added petParentId : " + petParentId + "###");
                // A non-empty list restricts delivery to those users' devices.
                if (petParentId.Count > 0)
                {
                    LogInfo("### Calling GetUserDevicesbyUserIds Function ###");
                    parentDevices = userDeviceRepo.GetUserDevicesByUserIds(petParentId);
                }
                else
                {
                    parentDevices = userDeviceRepo.GetUserDeviceDetailsBasedonOrgId(notification.OrganisationId);
                }

                LogInfo("### Calling GetOrganisationname Function ###");
                var organisaionName = organisationRepo.GetOrganisationName(notification.OrganisationId);
                objPushNotificationProperties.OrganisationName = organisaionName;

                LogInfo("### Updating NotificationStatus ###");
                // The notification is marked Processing before any device is tried. If an
                // exception stops the run, the catch block only logs, so the status stays
                // Processing.
                status = NotificationStatus.Processing;

                LogInfo("### Calling UpdateNotificationStatus for NotificationId: " +
                        notification.Id.ToString() + "###");
                notificationsRepo.UpdateNotificationStatus(notification.Id, status);

                // Null entries are skipped. Each device gets its own user-notification row, so a
                // user with two devices gets two rows.
                foreach (var device in parentDevices)
                {
                    if (device != null)
                    {
                        LogInfo("### Calling SendAppNotification Function  ###");
                        isNotificationSent =
                            AwsHelper.SendAppNotification(device, notification, organisaionName, connectionString,
                                objPushNotificationProperties);
                        userNotification = new UserNotificationsDBO
                        {
                            NotificationId = notification.Id,
                            ReceiverId = Convert.ToInt64(device.UserId)
                        };
                        LogInfo("### Sending Notification to DeviceId: " +
                                device.DeviceId + "and UserId: " + device.UserId.ToString() + "###");
                        if (isNotificationSent)
                        {
                            LogInfo("### NotificationStatus Sent Sucessfully  ###");
                            userNotification.Status = NotificationStatus.Sent;
                        }
                        else
                        {
                            LogInfo("### Failed to Send NotificationStatus  ###");
                            userNotification.Status = NotificationStatus.Failed;

                        }

                        LogInfo("### Calling InsertUserNotification Function  ###");

                        notificationsRepo.InsertUserNotification(userNotification);
                    }
                }

                // The overall status becomes Sent once the loop completes, even when some devices
                // were recorded as Failed.
                status = NotificationStatus.Sent;
                notificationsRepo.UpdateNotificationStatus(notification.Id, status);
                LogInfo("### Notification Status Updated to Sent ###");
            }
            catch (Exception exception)
            {
                LogError(exception);
                LogInfo("### End Event Execution ###");
            }

        }

        /// <summary>
        /// Builds and pushes the new-incident notification, then runs the attachment report and
        /// WhatsApp history steps. An incident that is not found ends quietly, and any exception is
        /// logged and swallowed.
        /// </summary>
        public void SendNewIncidentNotification(long incidentId, long attachmentsCount)
        {
            try
            {
                IncidentDBO incidentDetails = null;
                var incidentsRepo = new IncidentsRepo(_conn);

                incidentDetails = incidentsRepo
                    .GetIncidentById(Convert.ToInt32(incidentId));

                if (incidentDetails == null)
                {
                    return;
                }

                // LocationName and Location are each extended separately, and each call repeats
                // the preference and checklist lookups.
                incidentDetails.LocationName =
                    GetIncidentSiteWithChecklistLocation(
                        incidentDetails,
                        incidentDetails.LocationName);

                incidentDetails.Location =
                    GetIncidentSiteWithChecklistLocation(
                        incidentDetails,
                        incidentDetails.Location);

                incidentDetails.IncidentAttachments =
                    incidentsRepo.GetIncidentAttachments(
                        Convert.ToInt32(incidentDetails.Id));

                var divisionsRepo = new DivisionsRepo(_conn);

                // DivisionId.Value throws when the incident has no division, which the catch block
                // logs, and the notification is then not pushed.
                var divisionDetails = 
                    divisionsRepo.GetDivisionById(
                        incidentDetails.DivisionId.Value);

                PushNewIncidentCreationNotification(incidentDetails);

                // The attachment report is sent only when the caller passes an attachment count of
                // zero.
                if (attachmentsCount == 0)
                {
                    SendIncidentAttachmentsReport(incidentId);
                }

                SendIncidentHistoryWhatsApp(incidentDetails);
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
                PelrivoHelper.LogInfo("### End Event Execution ###");
            }
        }

        /// <summary>
        /// Sends two emails built from the same model: one to the configured demo-request inbox
        /// with its CC list, and an acknowledgement to the requester. If the first send throws, the
        /// acknowledgement is not sent.
        /// </summary>
        public void SendDemoEmail(DemoRequest demoRequest)
        {
            try
            {
                string zoomLink = ConfigurationManager.AppSettings["DEMO_ZOOM_LINK"];
                var emailModel = new
                {
                    Name = demoRequest.Name,
                    Email = demoRequest.Email,
                    Country = demoRequest.Country,
                    Industry = demoRequest.IndustryType,
                    WhatsAppCountryCode = demoRequest.CountryCode,
                    WhatsAppNumber = demoRequest.PhoneNumber,
                    DemoMessage = demoRequest.Message
                };

                PelrivoHelper.LogInfo("Calling Send Email Function for Demo Request Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_DEMO_REQUEST_TEMPLATE"],
                    ConfigurationManager.AppSettings["NEW_DEMO_REQUEST_EMAIL_SUBJECT"], (object)emailModel,
                    ConfigurationManager.AppSettings["DEMO_REQUEST_EMAIL_TO_USERNAME"],
                    ConfigurationManager.AppSettings["DEMO_REQUEST_EMAIL_CC"],
                    null,
                    null,
                    null
                );
                PelrivoHelper.LogInfo("Calling Send Email Function for Demo Request Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_DEMO_ACKNOWLEDGEMENT_EMIAL_TEMPLATE"],
                    ConfigurationManager.AppSettings["NEW_DEMO_ACKNOWLEDGEMENT_REQUEST_EMAIL_SUBJECT"], (object)emailModel,
                    demoRequest.Email,
                    "",
                    null,
                    null,
                    null
                );
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
                PelrivoHelper.LogInfo("### End Event Execution ###");
            }
            

        }

        /// <summary>
        /// Emails a suggestion to the configured inbox. Blank department, site and organisation
        /// name are shown as "N/A".
        /// </summary>
        public void SendSuggestionEmail(SuggestionRequest suggestionRequest)
        {
            try
            {
                var emailModel = new
                {
                    Name = suggestionRequest.Name,
                    PhoneNumber = suggestionRequest.PhoneNumber,
                    Department = string.IsNullOrWhiteSpace(suggestionRequest.Department) ? "N/A" : suggestionRequest.Department,
                    Site = string.IsNullOrWhiteSpace(suggestionRequest.Site) ? "N/A" : suggestionRequest.Site,
                    Suggestion = suggestionRequest.Suggestion,
                    OrganisationId = suggestionRequest.OrganisationId,
                    OrganisationName = string.IsNullOrWhiteSpace(suggestionRequest.OrganisationName) ? "N/A" : suggestionRequest.OrganisationName,
                    SubmittedOn = suggestionRequest.SubmittedOn
                };

                // The configured subject is a format string; a {0} placeholder in it is replaced
                // by the submitter's name.
                string subject = string.Format(ConfigurationManager.AppSettings["SUGGESTION_REQUEST_EMAIL_SUBJECT"], suggestionRequest.Name);

                EmailHelper.SendEmail(
                    ConfigurationManager.AppSettings["SUGGESTION_REQUEST_EMAIL_TEMPLATE"],
                    subject,
                    (object)emailModel,
                    ConfigurationManager.AppSettings["SUGGESTION_REQUEST_EMAIL_TO_USERNAME"],
                    ConfigurationManager.AppSettings["SUGGESTION_REQUEST_EMAIL_CC"],
                    null,
                    null,
                    null
                );
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
                PelrivoHelper.LogInfo("### End Event Execution ###");
            }
        }

        /// <summary>
        /// Pushes an incident-resolved message to every device of one user. A device whose send
        /// throws is deactivated and the loop goes on to the next device.
        /// </summary>
        public void SendResolutionNotification(long userId, long incidentId)
        {
            var userDeviceRepo = new UserDeviceRepo(_conn);
            var deviceToken = string.Empty;
            try
            {
                var _incidentsRepo = new IncidentsRepo(connectionString);
                var incident = _incidentsRepo.GetIncidentById(Convert.ToInt32(incidentId));
                var ticketingUserDevice = new UserDeviceRepo(connectionString).GetUserDeviceDetails(Convert.ToInt32(userId));
                var incidentResolveNotificationSubjectTemplate = ConfigurationManager.AppSettings["INCIDENT_RESOLVE_NOTIFICATION_TEMPLATE_SUBJECT"];
                var incidentResolveNotificationBodyTemplate = ConfigurationManager.AppSettings["INCIDENT_RESOLVE_NOTIFICATION_TEMPLATE_BODY"];

                // A {0} placeholder in the subject template receives the incident's IncidentUid. A
                // missing incident fails here and is logged by the outer catch.
                incidentResolveNotificationSubjectTemplate =
                    string.Format(incidentResolveNotificationSubjectTemplate, incident.IncidentUid);
                foreach (var device in ticketingUserDevice)
                {
                    try
                    {
                        if (device != null)
                        {
                            AwsHelper.SendResolutionNotification(device, incident,
                                incidentResolveNotificationBodyTemplate, incidentResolveNotificationSubjectTemplate,
                                connectionString);
                        }
                    }
                    catch (Exception e)
                    {
                        // Deactivation uses the shared-connection repository created before the
                        // try block, unlike the lookups above, which use connectionString.
                        userDeviceRepo.DeactivateUserDeviceRecords(device.Id);
                        PelrivoHelper.LogError(e);
                    }
                }
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex);
            }
        }

        /// <summary>
        /// Emails a support request, with optional file attachments, to the product support inbox.
        /// There is no try/catch here, so lookup, file and email failures reach the caller.
        /// </summary>
        public void SendSupportEmailRequest(long orgId, long userId, string severity, string description, List<string> attachmentPaths)
        {
            var toEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];

            var attachments = new List<KeyValuePair<string, byte[]>>();
            OrganisationDBO organisation = null;
            organisation = new UsersRepo(connectionString).GetUserOrganisationDetailsByUserId(Convert.ToInt32(userId), Convert.ToInt32(orgId));
            var baseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var path = string.Empty;
            // Each path is combined with API_BASE_FOLDER; files that do not exist are skipped
            // without notice. Every attachment is added with an empty name.
            foreach (var attachmentPath in attachmentPaths)
            {
                path = Path.Combine(baseFolder, attachmentPath);
                if (File.Exists(path))
                {
                    attachments.Add(new KeyValuePair<string, byte[]>(string.Empty, File.ReadAllBytes(path)));
                }
            }

            // The organisation lookup result is used without a null check, so a user-organisation
            // pair that is not found throws here.
            var supportModel = new
            {
                Description = description,
                Email = organisation.Email,
                Name = organisation.DisplayName,
                OrganisationName = organisation.OrganisationName,
                OrganisationId = organisation.OrganisationUid,
                Severity = severity
            };

            PelrivoHelper.LogInfo("Calling Send Email Function for Support Email");
            // The sender settings come from the mapping loaded in the constructor; an organisation
            // not in it gets the default value.
            EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_EMAIL_SUPPORT_REQUEST"],
                ConfigurationManager.AppSettings["NEW_EMAIL_SUPPORT_REQUEST_SUBJECT"], (object)supportModel, toEmail,
                ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL_CC"],
                attachments,
                null,
                null,
                organisationEmailFromMappings.GetValueOrDefault((int)orgId));
        }

        /// <summary>
        /// Emails the login link to a new organisation's user. A non-empty password is put into the
        /// body as credentials; only String.Empty selects the use-existing-credentials text.
        /// </summary>
        public void SendNewOrganisationCreationEmail(string orgName, string email, string password, string displayName, long? organisationId = default)
        {
            var emailLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId);
            // A null password is not equal to String.Empty, so it also takes the credentials
            // branch.
            if (password != String.Empty)
            {
                var emailModel = new
                {
                    OrganisationName = orgName,
                    DisplayName = displayName,
                    Email = "Your Credentials are:<br><br>" + "Email: " + email + "<br>Password: " + password + "<br>",
                    LoginLink = emailLink
                };
                PelrivoHelper.LogInfo("Calling Send Email Function for New Organisation Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_ORGANISATION_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["NEW_ORGANISATION_EMAIL_SUBJECT"], (object)emailModel, email, "",
                    null,
                    null,
                    null
                );
            }
            else
            {
                var emailModel = new
                {
                    OrganisationName = orgName,
                    DisplayName = displayName,
                    Email = "Please use your existing credentials to login.<br><br>",
                    LoginLink = emailLink
                };
                PelrivoHelper.LogInfo("Calling Send Email Function for New Organisation Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_ORGANISATION_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["NEW_ORGANISATION_EMAIL_SUBJECT"], (object)emailModel, email, "",
                    null,
                    null,
                    null
                );
            }
        }

        /// <summary>
        /// The acknowledgement goes to the demo-request inbox and its CC list, not to the
        /// registering user's address.
        /// </summary>
        public void SendNewUserRegisterAcknowledgementEmail(string orgName, string email, string fName, string lName,
            string address)
        {
            var emailModel = new { OrganisationName = orgName, fName = fName, lName = lName, Email = email, Client_Address = address };
            PelrivoHelper.LogInfo("Calling Send Email Function for New User Registered Acknowledgement Email");
            EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_USER_REGISTER_ACKNOWLEDGEMENT_EMAIL_TEMPLATE"],
                ConfigurationManager.AppSettings["NEW_USER_REGISTER_ACKNOWLEDGEMENT_EMAIL_SUBJECT"], (object)emailModel,
                ConfigurationManager.AppSettings["DEMO_REQUEST_EMAIL_TO_USERNAME"],
                ConfigurationManager.AppSettings["DEMO_REQUEST_EMAIL_CC"],
                null,
                null,
                null
            );

        }

        /// <summary>
        /// Emails the given password together with the organisation's login link to the user.
        /// </summary>
        public void SendPasswordResetEmail(string displayName, string password, string email, long? organisationId = default)
        {
            var emailModel = new
            {
                DisplayName = displayName,
                Password = password,
                LoginLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
            };
            PelrivoHelper.LogInfo("Calling Send Email Function for Reset Password Email");
            EmailHelper.SendEmail(ConfigurationManager.AppSettings["PASSWORD_RESET_TEMPLATE"],
                ConfigurationManager.AppSettings["PASSWORD_RESET_SUBJECT"], (object)emailModel, email, "",
                null,
                null,
                null
            );
        }

        /// <summary>
        /// Only a medium equal to "Email", ignoring case, sends anything; any other medium,
        /// including null, does nothing.
        /// </summary>
        public void SendForgotPasswordResetNotification(string userName, string resetPasswordLink,
            int tokenValidityMinutes, string notificationMedium, string email)
        {
            var notificationModel = new
            {
                UserName = userName,
                ResetPasswordLink = resetPasswordLink,
                TokenValidityMinutes = tokenValidityMinutes
            };

            if (string.Equals(notificationMedium, "Email", StringComparison.OrdinalIgnoreCase))
            {
                PelrivoHelper.LogInfo("Calling Send Email Function for Forgot Password Reset Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["FORGOT_PASSWORD_RESET_TEMPLATE"],
                    ConfigurationManager.AppSettings["FORGOT_PASSWORD_RESET_SUBJECT"], (object)notificationModel, email, "", null, null, null);
            }
        }

        /// <summary>
        /// Emails the updated address, password and login link; there is no try/catch, so failures
        /// reach the caller.
        /// </summary>
        public void SendEmailPasswordUpdateEmail(string displayName, string password, string email, string orgName, long organisationId)
        {
            var emailModel = new
                    {
                        OrganisationName = orgName,
                        DisplayName = displayName,
                        Email = email,
                        Password = password,
                        LoginLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                    };
            EmailHelper.SendEmail(ConfigurationManager.AppSettings["PORTAL_USER_EMAIL_UPDATE_TEMPLATE"],
                ConfigurationManager.AppSettings["PORTAL_USER_EMAIL_UPDATE_TEMPLATE_SUBJECT"], (object)emailModel, email, "", null, null, null);
        }

        /// <summary>Send email to a user created from Admin Dashboard.</summary>
        public void SendAdminUserCreatedEmail(string name, string email, string password)
        {
            // Failures are logged and not rethrown. A null name falls back to the email address as
            // the display name.
            try
            {
                var emailModel = new
                {
                    DisplayName = name ?? email,
                    Email = email,
                    Password = password
                };
                PelrivoHelper.LogInfo("Calling SendEmail for Admin Dashboard User Created notification");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["ADMIN_USER_CREATED_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["ADMIN_USER_CREATED_EMAIL_SUBJECT"], emailModel, email, "", null, null, null);
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Emails consent accept and reject links and login details, then sends WhatsApp messages.
        /// The reference id is appended to the API base URL as it stands in both links.
        /// </summary>
        public void SendAddUserWithConsentEmail(string displayName, string password, string email, string orgName, string referenceId, string whatsAppNumber = null, long? organisationId = default)
        {
            var baseUrl = ConfigurationManager.AppSettings["TELMEVO_API_BASE_URL"];
            var emailLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId);
            var acceptUrl = baseUrl + "/Consent/Accept?token=" + referenceId;
            var rejectUrl = baseUrl + "/Consent/Reject?token=" + referenceId;
            // A hashed password gets the use-existing-credentials text. Any other value, including
            // null or blank, gets the credentials text with that value as the password.
            var emailModel = new
            {
                OrganisationName = orgName,
                DisplayName = displayName,
                AcceptUrl = acceptUrl,
                RejectUrl = rejectUrl,
                LoginLink = emailLink,
                UserEmail = email,
                Email = !string.IsNullOrWhiteSpace(password) && IncidentReporter.DAL.Helpers.PasswordHelper.IsHashedPassword(password)
                    ? "Please use your existing credentials to login.<br><br>"
                    : "Your Credentials for portal login are:<br><br>Email: " + email + "<br>Password: " + password + "<br><br>"
            };
            PelrivoHelper.LogInfo("Calling Send Email Function for Add User Email");
            EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_CREATED_USER_WITH_CONSENT_TEMPLATE"],
                ConfigurationManager.AppSettings["NEW_CREATED_USER_WITH_CONSENT_EMAIL_SUBJECT"], (object)emailModel, email, "", null, null, null);
            // The welcome WhatsApp is attempted on every call, whatever the password; it receives
            // whatsAppNumber even when it is null.
            SendWelcomeUserWhatsApp(displayName, orgName, whatsAppNumber);
            // The password goes out by WhatsApp only when it is non-blank and not already hashed.
            if (!string.IsNullOrWhiteSpace(password) && !IncidentReporter.DAL.Helpers.PasswordHelper.IsHashedPassword(password))
            {
                SendUserPasswordWhatsApp(password, whatsAppNumber);
            }
        }
    }
}
