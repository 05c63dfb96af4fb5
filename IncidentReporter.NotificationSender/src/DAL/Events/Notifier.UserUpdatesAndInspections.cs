/*
 * Sends account-update emails to users, and inspection and incident notifications by email,
 * WhatsApp and push. The update methods build an HTML credentials block from HTML-encoded values
 * and hand an anonymous argument object to a configured template. The inspection methods turn a
 * JSON array of user ids into active users of the organisation, load the organisation's email
 * footer and build one portal link that every channel reuses. The inform-to method loads an
 * incident, converts its time zone, then sends one user WhatsApp, an email with a generated Safety
 * Alert PDF and media files, and push notifications. Templates, subjects and format strings come
 * from AppSettings, so their placeholders must match the arguments given to string.Format.
 */
using Dapper;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using IncidentReporter.NotificationSender.Service;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        public void SendUpdateDomainUserEmail(string displayName, string password, string email, string userUid, string orgName, string userDivisions, string userIncidentSites, string whatsAppNumber = null, long? organisationId = null)
        {
            // A whitespace-only email counts as missing. The WhatsApp path gets only the name,
            // user id, raw password and number, so organisation, site and division details are not
            // sent on that channel.
            if (string.IsNullOrWhiteSpace(email))
            {
                LogInfo("Email is not set, falling back to WhatsApp for domain user updated credentials.", null, "SendUpdateDomainUserEmail");
                SendDomainUserCredentialsWhatsApp(displayName, userUid, password, whatsAppNumber);
                return;
            }

            // Only an exactly empty string gets the placeholder text. Null or whitespace values
            // pass through unchanged into the template.
            userDivisions = userDivisions == string.Empty ? "No incident types available" : userDivisions;
            userIncidentSites = userIncidentSites == string.Empty ? "No incident sites available" : userIncidentSites;
            // The password is shown only when it is non-blank and PasswordHelper does not treat it
            // as hashed, so a stored hash never reaches the email. For example, "abc123" gives
            // both the ID and Password lines, while a hashed value gives only the ID line.
            string credentialsString = !string.IsNullOrWhiteSpace(password) && !IncidentReporter.DAL.Helpers.PasswordHelper.IsHashedPassword(password)
                ? $"Your Credentials for portal login are:<br><br>Unique user ID: {WebUtility.HtmlEncode(userUid)}<br>Password: {WebUtility.HtmlEncode(password)}<br>"
                : $"Your unique user ID for portal login is:<br><br>Unique user ID: {WebUtility.HtmlEncode(userUid)}<br>";
            // PortalLink resolves the login link for the given organisation. organisationId may be
            // null here.
            var emailArgs = new { OrganisationName = orgName, DisplayName = displayName, Sites = userIncidentSites, IncidentDivisions = userDivisions, Credentials = credentialsString, LoginLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId) };
            LogInfo("Calling Send Email Function for Update Domain User Email", null, "SendUpdateDomainUserEmail");
            // Both update methods use the same template and subject keys, so the template must
            // accept the Credentials text from either method.
            EmailHelper.SendEmail(ConfigurationManager.AppSettings["UPDATE_USER_TEMPLATE"], ConfigurationManager.AppSettings["UPDATE_EMAIL_SUBJECT"], emailArgs, email, "", null, null, null, null);
        }
        /// <summary>
        /// Unlike the domain-user variant, this method has no WhatsApp fallback and sends to the
        /// given email even when it is blank. The credentials list the email, then whichever of
        /// user id, mobile number and password are non-blank.
        /// </summary>
        public void SendUpdateAppUserEmail( string displayName, string password, string email, string orgName, string userUid, string mobileNumber, string userDivisions, string userIncidentSites, long? organisationId = null)
        {
        // Each optional line begins with "<br>", so an absent value leaves no empty line. For
        // example, uid "U1", a blank mobile and password "p" give "Email: x<br>Unique user ID:
        // U1<br>Password: p". The password here is not checked for hashing.
        string userUidString = string.IsNullOrWhiteSpace(userUid) ? string.Empty : "<br>Unique user ID: " + WebUtility.HtmlEncode(userUid);
        string mobilenumber = string.IsNullOrWhiteSpace(mobileNumber) ? string.Empty : "<br>Mobile number: " + WebUtility.HtmlEncode(mobileNumber);
        string Password = string.IsNullOrWhiteSpace(password) ? string.Empty : "<br>Password: " + WebUtility.HtmlEncode(password);
            // Same defaulting as the domain-user email: only exactly empty strings are replaced.
            userDivisions = userDivisions == string.Empty ? "No incident types available" : userDivisions;
            userIncidentSites = userIncidentSites == string.Empty ? "No incident sites available" : userIncidentSites;
            // The email, uid, mobile and password are HTML-encoded inside Credentials. The
            // organisation name, display name, sites and divisions go to the template as given.
            var emailArgs = new { OrganisationName = orgName, DisplayName = displayName, Sites = userIncidentSites, IncidentDivisions = userDivisions, Credentials = $"Your Credentials for app login are:<br><br>Email: {WebUtility.HtmlEncode(email)}{userUidString}{mobilenumber}{Password}",  LoginLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId) };
            LogInfo("Calling Send Email Function for Update User Email", null, "SendUpdateAppUserEmail");
            EmailHelper.SendEmail(ConfigurationManager.AppSettings["UPDATE_USER_TEMPLATE"], ConfigurationManager.AppSettings["UPDATE_EMAIL_SUBJECT"], emailArgs, email, "", null, null, null, null);
        }
        
        public void SendNotificationForInspectionAssignees(string eventName, string userIds, string inspectionUID, string name, string type, string site, string inspectionId, string status, string createdBy, string createdOn, long organisationId)
        {
            
            UsersRepo usersRepo = new UsersRepo(connectionString);
            Dictionary<int, string> userIdToDeviceTokenMap = new Dictionary<int, string>();
            List<int> notificationUserIds = new List<int>();
            // Module id for the name "Inspections". It is used only when in-app notification
            // records are written below.
            int inspectionsModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Inspections");

            // userIds must be a JSON array of integers, e.g. "[3,7]". The filtered list drives
            // both the user lookup and the later push loop, so push goes only to the ids that
            // GetActiveUserIdsForOrganisation keeps.
            List<int?> userIdsList = JsonConvert.DeserializeObject<List<int?>>(userIds);
            userIdsList = GetActiveUserIdsForOrganisation(userIdsList, (int)organisationId);

            List<UserDBO> users = usersRepo.GetUserDetailsByIds(userIdsList);
            // The asynchronous lookup is blocked on with GetAwaiter().GetResult(). The
            // organisation may be null, which the null-conditional accesses below tolerate.
            var organisation = _organisationRepo.GetOrgById((int)organisationId).GetAwaiter().GetResult();
            var footerContent = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            // Link suffix carrying the inspection id, a deep-link type and the organisation id.
            // For example, inspectionId "42" and organisation 5 give
            // "42?dlType=viewInspection&orgID=5".
            string inspectionIdEncrypted = $"{inspectionId}?dlType=viewInspection&orgID={organisationId}";

            // The INSPECTION_VIEW_LINK value must contain a {0} placeholder, which receives the
            // suffix built above.
            var linkUrl = string.Format(PortalLink("INSPECTION_VIEW_LINK", organisationId), inspectionIdEncrypted);

            foreach (UserDBO user in users)
            {
                // The same argument object feeds both the WhatsApp message and the email for this
                // user.
                var emailArgs = new { displayName = GetDisplayName(user), inspectionUID, name, type, site, createdBy, createdOn, status, PortalLink = linkUrl, footerContent };

                SendWhatsappIfPossible(user, emailArgs);
                // The collection and map are passed into SendEmailIfPossible. In this method, that
                // call is the only place they can be filled before the check below.
                SendEmailIfPossible(user, emailArgs, inspectionUID, organisationId, notificationUserIds, userIdToDeviceTokenMap);
            }


            // In-app records are written only when at least one user id was collected.
            // inspectionId must be numeric, because Convert.ToInt32 throws FormatException
            // otherwise.
            if (notificationUserIds.Any())
            {
                // The first collected user id is passed as an extra argument, alongside the whole
                // list and the view link.
                AddUserModuleNotificationHelper.AddUserModuleNotification((int)organisationId, Convert.ToInt32(inspectionId), notificationUserIds, userIdToDeviceTokenMap, inspectionsModuleId, UserModuleNotificationType.Email, notificationUserIds.FirstOrDefault(), connectionString, linkUrl);
            }

            var dbo = new NotificationDBO();
            // The title template takes {0} as the inspection name; the body takes {0} as the UID
            // and {1} as the site. A missing setting makes string.Format throw
            // ArgumentNullException.
            string strTitle = ConfigurationManager.AppSettings["INSPECTION_ASSIGNEES_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string strBody = ConfigurationManager.AppSettings["INSPECTION_ASSIGNEES_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            UserDeviceRepo usrDeviceRepo = new UserDeviceRepo(connectionString);
            PelrivoHelper.LogInfo($"# Preparing notification body #", null, nameof(SendNotificationForInspectionAssignees));
            strTitle = string.Format(strTitle, name);
            strBody = string.Format(strBody, inspectionUID, site);
            dbo.Description = strBody;
            dbo.LinkUrl = linkUrl;
            // One properties object is shared by every device. TitleOverride carries the formatted
            // title, while dbo carries the body and link.
            PushNotificationProperties notificationProperties = new PushNotificationProperties()
            {
                NotificationType = NotificationType.NEW_INSPECTION_CREATED,
                OrganisationId = (int) organisationId,
                InspectionId = Convert.ToInt32(inspectionId),
                TitleOverride = strTitle
            };
            // This loop iterates the filtered ids, not the loaded users. An id with no user record
            // still gets a device lookup, and each entry must be non-null, because casting a null
            // int? throws InvalidOperationException.
            foreach (var assigneeId in userIdsList)
            {
                var notificationUserId = (int)assigneeId;
                // eventName is passed through so GetTargetedUserDevices can choose which of the
                // user's devices receive this event.
                var userDevices =  GetTargetedUserDevices(eventName, (int)organisationId, notificationUserId);
                foreach (var device in userDevices)
                {
                    PelrivoHelper.LogInfo($"# Checking for device existence #", null, nameof(SendNotificationForInspectionAssignees));
                    // Null device entries are logged and skipped rather than sent.
                    if (device != null)
                    {
                        PelrivoHelper.LogInfo($"# User device exists #", null, nameof(SendNotificationForInspectionAssignees));
                        _objLogger.Debug("Sending Assigned To Notification for Inspection Id:" + inspectionId);
                        // The send result is only logged. A failed device does not stop delivery
                        // to the remaining devices or users.
                        if (!AwsHelper.SendAppNotification(device, dbo, organisation?.OrganisationName, connectionString, notificationProperties))
                        {
                            PelrivoHelper.LogInfo($"# Push notification did not send #", null, nameof(SendNotificationForInspectionAssignees));
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# Push notification sent #", null, nameof(SendNotificationForInspectionAssignees));
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# No device exists #", null, nameof(SendNotificationForInspectionAssignees));
                    }
                }
                
            }

            

        }

        /// <summary>
        /// The organisation comes from the stored inspection, not from a parameter. This method
        /// sends only WhatsApp and email, with no push and no in-app records.
        /// </summary>
        public void SendNotificationForInspectionInformToUser(string userIds, string inspectionUID, string name, string type, string site, string inspectionId, string status, string createdBy, string createdOn)
        {
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo usrdeviceRepo = new UserDeviceRepo(connectionString);
            List<int?> userIdsList = JsonConvert.DeserializeObject<List<int?>>(userIds);
            int insId = Convert.ToInt32(inspectionId);
            // The inspection must exist; a null result would fail on the OrganisationId access in
            // the next line.
            InspectionDBO inspectionObject = new InspectionsRepo(_conn).GetInspectionDetailsByInspectionId(insId);
            userIdsList = GetActiveUserIdsForOrganisation(userIdsList, inspectionObject.OrganisationId);
            List<UserDBO> users = usersRepo.GetUserDetailsByIds(userIdsList);
            // The organisation lookup is awaited synchronously. A null organisation only leaves
            // the footer empty.
            var organisation = new OrganisationRepo(_conn).GetOrgById(inspectionObject.OrganisationId).GetAwaiter().GetResult();
            var footerContent = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            string inspectionIdEncrypted = $"{inspectionId}?dlType=viewInspection&orgID={inspectionObject.OrganisationId}";
            var linkUrl = string.Format(PortalLink("INSPECTION_VIEW_LINK", inspectionObject.OrganisationId), inspectionIdEncrypted);

            foreach (UserDBO user in users)
            {
                // WhatsAppNumber is preferred over MobileNumber, prefixed with the country code,
                // and every '+' is removed. For example, code "+44" and number "7700" give
                // "447700".
                string assigneeNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");

                // Name fallback order is DisplayName, then "First Last", then "User". When only
                // one name part is set, the result keeps a leading or trailing space.
                string displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : !string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName) ? user.FirstName + " " + user.LastName : "User";

                _objLogger.Debug("Executing sending notification to associated user through whatsapp");

                // WhatsApp is attempted only when the combined number string is non-blank.
                if (!string.IsNullOrWhiteSpace(assigneeNumber))
                {
                    var whatsAppModel = new { displayName, inspectionUID, name, type, site, createdBy, createdOn, status, PortalLink = linkUrl, footerContent };
                    _objLogger.Debug("Sending notifications for inspection creation to associated user" + user.Id.ToString());
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_notification_for_inspection_asset_v1.ToString(), whatsAppModel, assigneeNumber);
                }
                _objLogger.Info("Executing email notifications to Inform-to Users about inspection created from Asset Schedule Maintenance");
                // Email is sent independently of WhatsApp, so a user with both a number and an
                // address receives both.
                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                   
                    // Send Email for Inform to User
                    var emailArgs = new { displayName, inspectionUID, name, type, site, createdBy, createdOn, status, PortalLink = linkUrl, footerContent };
                    _objLogger.Info("Sending Inspection Asset creation email notification to user: " + user.Email);
                    string strTemplate = ConfigurationManager.AppSettings["INSPECTION_ASSET_EMAIL_TEMPLATE"];
                    // The subject setting takes {0} as the inspection UID.
                    string strSubject = string.Format(ConfigurationManager.AppSettings["INSPECTION_ASSET_EMAIL_SUBJECT"], inspectionUID);
                    // GetValueOrDefault yields the default value when the organisation has no
                    // entry in organisationEmailFromMappings.
                    EmailHelper.SendEmail(strTemplate, strSubject, emailArgs, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault(inspectionObject.OrganisationId));
                }
            }
        }

        public async Task SendInformToNotificationAsync(string eventName, long incidentId, int userId)
        {
            var incidentRepo = new IncidentsRepo(_conn);
            var usersRepo = new UsersRepo(_conn);
            var organisationRepo = new OrganisationRepo(_conn);

            // The long incident id is cast to int for the repository call.
            IncidentDBO incident = incidentRepo.GetIncidentById((int)incidentId);

            if (incident == null)
            {
                LogInfo("Incident not found for Inform-To Notification.", null, nameof(SendInformToNotificationAsync));
                return;
            }
            // The location name is replaced with the site-plus-checklist location before any
            // channel uses it.
            incident.LocationName = GetIncidentSiteWithChecklistLocation(incident, incident.LocationName);
            // Attachments loaded here are used twice: as email file attachments and as the push
            // poster image.
            incident.IncidentAttachments = incidentRepo.GetIncidentAttachments((int)incident.Id);
            IncidentsBLL incidentsBLL = new IncidentsBLL(connectionString);
            // The returned incident replaces the original, so CreatedOn in the email reflects this
            // conversion.
            incident = incidentsBLL.GetConvertedTimeZone(incident);

            // The user is checked only after the incident work, and a missing user ends the method
            // without sending anything.
            UserDBO user = usersRepo.GetUserById(userId);
            if (user == null)
            {
                LogInfo("User not found for Inform-To Notification.", null, nameof(SendInformToNotificationAsync));
                return;
            }

            // incident.OrganisationId must have a value, because .Value throws otherwise. A blank
            // custom module name falls back to "Ticket".
            string ticketModuleCustomName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(incident.OrganisationId.Value, "Tickets");
            if (string.IsNullOrWhiteSpace(ticketModuleCustomName)) ticketModuleCustomName = "Ticket";

            // The description comes from the checklist answer to the question "Description", not
            // from an incident field.
            var description = incidentRepo.GetChecklistAnswersByQuestion("Description", (int)incidentId);
            var organisation = organisationRepo.GetOrgById(incident.OrganisationId.Value).GetAwaiter().GetResult();
            var footerContent = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            string incidentViewLink = BuildIncidentViewLink(Convert.ToInt64(incident.OrganisationId), Convert.ToInt64(incident.Id));

            // The GOOGLE_MAPS_LINK setting is followed by "latitude,longitude", e.g. "51.5,-0.12".
            string googleMapPath = ConfigurationManager.AppSettings["GOOGLE_MAPS_LINK"] + incident.Latitude.ToString() + "," + incident.Longitude.ToString();
            // A null or empty reporter becomes "a user" for both WhatsApp and email.
            if (incident.ReportedBy == null || incident.ReportedBy == string.Empty)
                incident.ReportedBy = "a user";

            // WhatsApp
            if (user.WhatsAppNumber != null)
            {
                // The number is the country code plus the WhatsApp number, with '+' removed. This
                // branch runs whenever WhatsAppNumber is non-null.
                string whatsAppNumber = (user.CountryCode + user.WhatsAppNumber).Replace("+", "");

                // Blank description and site are replaced with a single space in this model only.
                // The email model below passes them through as they are.
                var whatsAppModel = new
                {
                    displayName = user.DisplayName,
                    ticketModuleCustomName = ticketModuleCustomName,
                    incidentUid = incident.IncidentUid,
                    description = !string.IsNullOrWhiteSpace(description) ? description : " ",
                    siteName = !string.IsNullOrWhiteSpace(incident.LocationName) ? incident.LocationName : " ",
                    incidentType = incident.DivisionName,
                    reportedBy = incident.ReportedBy,
                    organisationName = incident.OrganisationName,
                    incidentStatus = incident.IncidentStatusName,
                    link1 = incidentViewLink,
                    footerContent = footerContent
                };

                _objLogger.Debug("Sending Inform-To WhatsApp for IncidentId: " + incident.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_ticket_inform_to_template_v3.ToString(), whatsAppModel, whatsAppNumber);
            }

            // Email (SafetyAlert)
            if (!string.IsNullOrWhiteSpace(user.Email))
            {
                // The map and view links are wrapped in HTML anchors. logDateTime uses a 12-hour
                // clock with AM/PM and is empty when CreatedOn is null.
                var emailArgs = new
                {
                    displayName = user.DisplayName,
                    incidentUid = incident.IncidentUid,
                    description = description,
                    siteName = incident.LocationName,
                    incidentType = incident.DivisionName,
                    organisationName = incident.OrganisationName,
                    reportedBy = incident.ReportedBy,
                    logDateTime = incident.CreatedOn?.ToString("dd-MMM-yyyy hh:mm:ss tt") ?? string.Empty,
                    googleMapPath = $"<a href = \"{googleMapPath}\">Click here</a>",
                    pageUrl = $"<a href = \"{incidentViewLink}\">Click to open</a>",
                    footerContent = footerContent
                };

                // strBodyTemplate and defaultEmailTemplate read the same key. One is joined under
                // the organisation folder, and the other is used directly as the fallback.
                var strBodyTemplate = ConfigurationManager.AppSettings["INCIDENT_INFORM_TO_EMAIL_TEMPLATE"];
                var orgRelativeFolderPath = ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"];
                var directoryPath = ConfigurationManager.AppSettings["DIRECTORY_PATH"];
                var defaultEmailTemplate = ConfigurationManager.AppSettings["INCIDENT_INFORM_TO_EMAIL_TEMPLATE"];

                string emailTemplate = Path.Combine(orgRelativeFolderPath, incident.OrganisationId.ToString(), strBodyTemplate);
                string rootPath = Path.Combine(directoryPath, emailTemplate);
                // For example, folder "Orgs", organisation 12 and template "inform.html" check
                // DIRECTORY_PATH/Orgs/12/inform.html. If that file is missing,
                // DIRECTORY_PATH/inform.html is used.
                if (!File.Exists(rootPath))
                {
                    emailTemplate = defaultEmailTemplate;
                    rootPath = Path.Combine(directoryPath, emailTemplate);
                }

                string strSubject = string.Empty;
                var strSubjectTemplate = ConfigurationManager.AppSettings["INCIDENT_INFORM_TO_EMAIL_SUBJECT"];
                // The subject setting takes {0} as the module custom name and {1} as the incident
                // UID.
                strSubject = string.Format(strSubjectTemplate, ticketModuleCustomName, incident.IncidentUid);

                _objLogger.Debug("Generating Safety Alert report.");

                string orgBannerPath = organisation != null ? organisation.OrganisationBanner : string.Empty;
                var response = await organisationRepo.GetOrganisationPreferences(incident.OrganisationId.Value);
                // PageFlags is a JSON array of objects. A null response or null PageFlags becomes
                // "", which deserializes to null and then to an empty list.
                var prefListJson = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response?.PageFlags ?? "") ?? new List<Dictionary<string, object>>();
                var enableReportedByType = false;
                // Only the first object that has the key is read. Its value goes through ToString,
                // so a JSON true or the string "true" both parse, and anything unparseable leaves
                // the flag false.
                var enableReportedByTypeDictObj = prefListJson.FirstOrDefault(p => p.ContainsKey("EnableReportedByType"));
                if (enableReportedByTypeDictObj != null && enableReportedByTypeDictObj["EnableReportedByType"] != null &&
                                       bool.TryParse(enableReportedByTypeDictObj["EnableReportedByType"].ToString(), out bool parseResult))
                {
                    enableReportedByType = parseResult;
                }
                // The Safety Alert PDF is built in memory from the converted incident, the banner
                // path and the flag above.
                var safetyAlertPdfBytes = ExportIncidentPDFHelper.ExportIncidentPDFAsByteArray(incident, orgBannerPath, ticketModuleCustomName, enableReportedByType);
                
                // '/' in the UID is replaced so it is valid in a file name. For example, "T/12"
                // gives "SafetyAlert_T_12.pdf".
                string safeUid = incident.IncidentUid.Replace('/', '_');
                string safetyAlertFileName = "SafetyAlert_" + safeUid + ".pdf";

                var attachmentsList = new List<KeyValuePair<string, byte[]>>
                {
                    new KeyValuePair<string, byte[]>(safetyAlertFileName, safetyAlertPdfBytes)
                };

                List<string> mediaFilePaths = new List<string>();
                string apiBasePath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                // Each MediaUrl is resolved under API_BASE_FOLDER. Files not found on disk are
                // skipped without logging.
                foreach (var attachment in incident.IncidentAttachments)
                {
                    string fullPath = Path.Combine(apiBasePath, attachment.MediaUrl);
                    if (File.Exists(fullPath))
                    {
                        mediaFilePaths.Add(fullPath);
                    }        
                }

                PelrivoHelper.LogInfo($"## Safety Alert Email Sent to {user.DisplayName}##", null, nameof(SendInformToNotificationAsync));
                _objLogger.Debug("Sending Inform-To Email (with Safety Alert PDF) for IncidentId: " + incident.Id.ToString());

                // rootPath is the template file chosen above, either organisation-specific or the
                // default.
                EmailHelper.SendEmail(emailTemplate, strSubject, emailArgs, user.Email, string.Empty, attachmentsList, mediaFilePaths, rootPath);
            }

            UserDeviceRepo usrDeviceRepo = new UserDeviceRepo(_conn);
            NotificationDBO dbo = new NotificationDBO();
            // The title takes {0} as the module name and {1} as the UID. The body takes {0} as the
            // module name and {1} as the site, or "your assigned site" when the site is blank.
            string strTitle = ConfigurationManager.AppSettings["INCIDENT_INFORM_TO_PUSH_NOTIFICATION_SUBJECT"];
            string strBody = ConfigurationManager.AppSettings["INCIDENT_INFORM_TO_PUSH_NOTIFICATION_BODY"];

            strTitle = string.Format(strTitle, ticketModuleCustomName, incident.IncidentUid);
            string siteNameToUse = !string.IsNullOrWhiteSpace(incident.LocationName) ? incident.LocationName : "your assigned site";
            strBody = string.Format(strBody, ticketModuleCustomName, siteNameToUse);
            dbo.Description = strBody;
            dbo.LinkUrl = incidentViewLink;

            // Only the first attachment becomes the push poster image, combined with the
            // MEDIA_SERVER_URL base.
            if (incident.IncidentAttachments != null && incident.IncidentAttachments.Any())
            {
                string posterImage = incident.IncidentAttachments[0].MediaUrl;
                dbo.FileUrl = Path.Combine(AppConfig.Get("MEDIA_SERVER_URL"), posterImage);
            }

            PushNotificationProperties notificationProperties = new PushNotificationProperties()
            {
                NotificationType = NotificationType.NEW_INCIDENT_REPORTED,
                DivisionName = incident.DivisionName,
                OrganisationId = incident.OrganisationId,
                IncidentId = incident.Id
            };
            // Push goes to the devices selected for this event and user. Null entries are skipped,
            // and send results are not checked.
            var targetedUserDevices = GetTargetedUserDevices(eventName, incident.OrganisationId.Value, (int)user.Id);
            foreach (var userDevice in targetedUserDevices)
            {
                if (userDevice != null)
                {
                    _objLogger.Debug("Sending Inform-To Push Notification for IncidentId: " + incident.Id.ToString());
                    AwsHelper.SendAppNotification(userDevice, dbo, strTitle, connectionString, notificationProperties);
                }

            }
        }
    }

}
