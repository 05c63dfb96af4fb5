/*
 * Sends notifications for four events: a finished inspection (email, WhatsApp and app push),
 * monthly HSE summaries (email per JSON entry), ticket extension requests (WhatsApp and email,
 * with a record of delivered emails) and an external incident FIR release (email with a generated
 * incident PDF). Each public method loads users or organisations from repositories, reads template
 * paths and subjects from app settings, and hands the work to EmailHelper, WhatsappHelper or
 * AwsHelper. For the FIR email, the incident's ConfigChecks JSON is parsed, its section and check
 * dates are converted to the organisation's time zone before the PDF is rendered, and the level of
 * injury is read from the same JSON.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using System.Linq;
using RestSharp;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Notifies one user that an inspection finished, over up to three channels. Email goes out
        /// when the user has an address, WhatsApp when a phone number can be built, and an app push
        /// goes to each device returned for the event, organisation and user. All three share the
        /// same deep link and recipient name. An unknown user ends the call before anything is
        /// sent.
        /// </summary>
        public async Task SendNotificationForInspectionCompletion(string eventName, long userId, string inspectionUID, string name, string type, string site, string inspectionId, string status, string createdOn, long organisationId)
        {
            // Convert.ToInt32 throws OverflowException when userId is outside the int range, so
            // such ids fail here before any lookup.
            var userIdInt = Convert.ToInt32(userId);
            var usersRepo = new UsersRepo(connectionString);
            var user = usersRepo.GetUserById(userIdInt);
            if (user == null)
            {
                return;
            }

            // The inspection id plus query string fills the portal link template. For inspectionId
            // "15" and organisation 7, the inserted text is "15?dlType=viewInspection&orgID=7".
            // The same link is used in the email, WhatsApp and push messages.
            var paramString = $"{inspectionId}?dlType=viewInspection&orgID={organisationId}";
            var inspectionViewLink = string.Format(PortalLink("INSPECTION_VIEW_LINK", organisationId), paramString);

            var organisation = new OrganisationRepo(_conn);
            var organisationDetails = await organisation.GetOrgById((int)organisationId).ConfigureAwait(false);

            // Null-conditional access lets a missing organisation pass null settings into the
            // lookup instead of throwing here.
            var footerText = GetValueFromAdditionalSettings(organisationDetails?.AdditionalSettings, "emailFooter");

            // The recipient name falls back in order: display name, then first and last name
            // joined and trimmed, then the literal "User". A user with only FirstName "Ana" gets
            // "Ana", because the trailing space is trimmed.
            var individualName = "User";
            if (!string.IsNullOrWhiteSpace(user.DisplayName))            
                individualName = user.DisplayName;            
            else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))            
                individualName = (user.FirstName + " " + user.LastName).Trim();
            

            _objLogger.Info("Executing email notifications to Inspection Completion");
            if (!string.IsNullOrWhiteSpace(user.Email))
            {
                var arguments = new
                {
                    IndividualName = individualName,
                    InspectionUID = inspectionUID,
                    InspectionName = name,
                    InspectionType = type,
                    InspectionLocation = site,
                    CreatedOn = createdOn,
                    Status = status,
                    RedirectLink = inspectionViewLink,
                    Footer = footerText
                };
                _objLogger.Info("Sending Inspection Completion notification email to user: " + user.Email);
                string templatePath = ConfigurationManager.AppSettings["INSPECTION_COMPLETION_EMAIL_TEMPLATE"];
                // The configured subject is a format string whose {0} receives the inspection UID.
                string subject = string.Format(ConfigurationManager.AppSettings["INSPECTION_COMPLETION_EMAIL_SUBJECT"], inspectionUID);
                // The sender comes from the per-organisation mapping; GetValueOrDefault yields the
                // type's default when the organisation has no entry.
                EmailHelper.SendEmail(templatePath, subject, arguments, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)organisationId));
            }
            _objLogger.Debug("Executing sending notification to user through whatsapp for inspection completion");
            // The WhatsApp number wins over the mobile number. The country code is prefixed and
            // every "+" is removed, so CountryCode "+44" with WhatsAppNumber "7000" gives
            // "447000".
            var phNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
            if (!string.IsNullOrWhiteSpace(phNumber))
            {
                var parameters = new
                {
                    IndividualName = individualName,
                    InspectionUID = inspectionUID,
                    InspectionName = name,
                    InspectionType = type,
                    InspectionLocation = site,
                    CreatedOn = createdOn,
                    Status = status,
                    RedirectLink = inspectionViewLink,
                    Footer = footerText
                };
                _objLogger.Debug("Sending notifications for inspection completion to initiator" + user.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_inspection_completion_template.ToString(), parameters, phNumber);
            }

            // The push payload is split in two. The DBO carries the body text and link, while the
            // properties carry the type, organisation, inspection id and a title that overrides
            // the default.
            var notificationDBO = new NotificationDBO();
            var inspectionSubject = ConfigurationManager.AppSettings["INSPECTION_COMPLETION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var inspectionDescription = ConfigurationManager.AppSettings["INSPECTION_COMPLETION_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDeviceRepo = new UserDeviceRepo(connectionString);
            PelrivoHelper.LogInfo("# Preparing notification body #", null, "SendNotificationForInspectionCompletion");

            // The subject template takes the inspection name as {0}; the body template takes the
            // UID as {0} and the site as {1}.
            inspectionSubject = string.Format(inspectionSubject, name);
            inspectionDescription = string.Format(inspectionDescription, inspectionUID, site);

            notificationDBO.Description = inspectionDescription;
            notificationDBO.LinkUrl = inspectionViewLink;

            var properties = new PushNotificationProperties();
            properties.NotificationType = NotificationType.INSPECTION_COMPLETED;
            properties.OrganisationId = (int?)organisationId;
            // Convert.ToInt32 on the string id throws FormatException if inspectionId is not
            // numeric, which stops push delivery after email and WhatsApp have already been sent.
            properties.InspectionId = Convert.ToInt32(inspectionId);
            properties.TitleOverride = inspectionSubject;

            // Null entries in the device list are logged and skipped. A failed send is logged and
            // the loop moves on to the next device, so one device does not stop the rest.
            var userDevices = GetTargetedUserDevices(eventName, (int)organisationId, userIdInt);
            foreach (var userDevice in userDevices)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #", null, "SendNotificationForInspectionCompletion");
                if (userDevice != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #", null, "SendNotificationForInspectionCompletion");
                    _objLogger.Debug("Sending Assigned To Notification for Inspection Id:" + inspectionId);
                    var notificationSent = AwsHelper.SendAppNotification(userDevice, notificationDBO, organisationDetails?.OrganisationName, connectionString, properties);
                    if (!notificationSent)
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #", null, "SendNotificationForInspectionCompletion");
                        continue;
                    }
                    PelrivoHelper.LogInfo("# Push notification sent #", null, "SendNotificationForInspectionCompletion");
                    continue;
                }
                PelrivoHelper.LogInfo("# No device exists #", null, "SendNotificationForInspectionCompletion");
            }
        }

        /// <summary>
        /// Emails a monthly HSE report for each entry in a JSON array. A null or empty array
        /// returns without sending. Sends are awaited one after another, so an exception from one
        /// entry stops the entries after it.
        /// </summary>
        public async Task SendMonthlySummaryNotificationAsync(string notificationsBody)
        {
            List<MonthlyReportNotification> notifications = JsonConvert.DeserializeObject<List<MonthlyReportNotification>>(notificationsBody);

            if (notifications == null || !notifications.Any())
            {
                return;
            }

            foreach (var notification in notifications)
            {
                // The subject is fixed text followed by the entry's Month value; the body is sent
                // as supplied, without a template.
                string subject = "Monthly HSE Report - " + notification.Month;

                // string.Join builds a comma-separated recipient string from the entry's email
                // value or values.
                await EmailHelper.SendEmailViaAlratecXAsync(
                    string.Join(",", notification.UserEmail),
                    subject,
                    notification.EmailBody,
                    organisationEmailFromMappings.GetValueOrDefault(notification.OrganisationId)
                );
            }
        }

        /// <summary>
        /// Tells each active user named in the JSON id list about an extension request on a ticket,
        /// by WhatsApp and email. Every exception is caught and logged, so callers never see a
        /// failure. The delivery record at the end is written only if the loop finishes.
        /// </summary>
        public void SendIncidentExtensionRequestNotification(string userIdsJson, long organisationId, long incidentId, string incidentUid, string comment, string requestedExtensionDate, string requestedByUserName)
        {
            try
            {
                var userIds = JsonConvert.DeserializeObject<List<int?>>(userIdsJson);

                var usersRepo = new UsersRepo(connectionString);
                
                // Ids are filtered to users active in the organisation before details are fetched,
                // so inactive or out-of-organisation ids receive nothing.
                userIds = GetActiveUserIdsForOrganisation(userIds, (int)organisationId);

                var assigneeUsers = usersRepo.GetUserDetailsByIds(userIds);

                var talteTorRepo = new TaltetorRepo(connectionString);
                var moduleId = talteTorRepo.GetMimetoModuleIdByModuleName("Tickets");
                var sentEmailMessages = new Dictionary<int, string>();
                var sentUserIds = new List<int>();
                // Uses the organisation's custom name for the Tickets module when one exists,
                // otherwise "Tickets". This name appears in both messages and in the email
                // subject.
                var moduleName = talteTorRepo.GetCustomNameForModuleByModuleName((int)organisationId, "Tickets") ?? "Tickets";
                
                var organisationRepo = new OrganisationRepo(_conn);
                // The method is synchronous, so it blocks on the async organisation lookup with
                // GetAwaiter().GetResult().
                var organisation = organisationRepo.GetOrgById((int)organisationId).GetAwaiter().GetResult();
                var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

                var incidentViewLink = BuildIncidentViewLink(Convert.ToInt64(organisationId), Convert.ToInt64(incidentId));
                
                foreach (var user in assigneeUsers)
                {
                    // This uses the same phone rule as for inspections: the WhatsApp number is
                    // preferred, the country code is prefixed and "+" is stripped.
                    var phnNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
                    if (!string.IsNullOrWhiteSpace(phnNumber))
                    {
                        var whatsappParameters = new
                        {
                            RecipientName = user.DisplayName,
                            RequestedByName = requestedByUserName,
                            IncidentCode = incidentUid,
                            ExtendedToDate = string.IsNullOrWhiteSpace(requestedExtensionDate) ? "N/A" : requestedExtensionDate,
                            ChangeReference = string.IsNullOrWhiteSpace(comment) ? "N/A" : comment,
                            RedirectLink = incidentViewLink,
                            ModuleName = moduleName,
                            Footer = emailFooter
                        };
                        _objLogger?.Debug($"Sending WhatsApp Incident Extension Request Notification to user ID: {user.Id}");
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_ticket_task_extension_request_notification_v1.ToString(), whatsappParameters, phnNumber);
                    }

                    if (!string.IsNullOrWhiteSpace(user.Email))
                    {
                        var emailArguments = new
                        {
                            RecipientName = user.DisplayName,
                            RequestedByName = requestedByUserName,
                            IncidentCode = incidentUid,
                            ExtendedToDate = string.IsNullOrWhiteSpace(requestedExtensionDate) ? "N/A" : requestedExtensionDate,
                            ChangeReference = string.IsNullOrWhiteSpace(comment) ? "N/A" : comment,
                            RedirectLink = incidentViewLink,
                            ModuleName = moduleName,
                            Footer = emailFooter
                        };

                        string templatePath = ConfigurationManager.AppSettings["INCIDENT_EXTENSION_REQUEST_EMAIL_TEMPLATE"];
                        // The subject format receives the module name as {0} and the incident UID
                        // as {1}.
                        string emailSubject = string.Format(ConfigurationManager.AppSettings["INCIDENT_EXTENSION_REQUEST_EMAIL_SUBJECT"], moduleName, incidentUid);

                        _objLogger?.Debug($"Sending Incident Extension Request Email for IncidentId: {incidentUid}, UserId: {user.Id}");
                        // Unlike the other email sends in this class, this one passes no
                        // organisation sender mapping.
                        var emailResult = EmailHelper.SendEmail(templatePath, emailSubject, emailArguments, user.Email, "", null, null, null, null);
                        // Only users whose email reports isSent are recorded; WhatsApp sends are
                        // not tracked. The rendered template text is stored per user id when it is
                        // non-blank, so the record can keep the message body.
                        if (emailResult != null && emailResult.isSent)
                        {
                            sentUserIds.Add(user.Id.Value);
                            if (!string.IsNullOrWhiteSpace(emailResult.TemplateContent))
                            {
                                sentEmailMessages[user.Id.Value] = emailResult.TemplateContent;
                            }
                        }
                    }
                }

                // The module notification record is written once for all emailed users, with the
                // Tickets module id and the incident link. Nothing is written when no email went
                // out.
                if (sentUserIds.Any())
                {
                    AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(organisationId), Convert.ToInt32(incidentId), sentUserIds, sentEmailMessages, moduleId, UserModuleNotificationType.Email, sentUserIds.FirstOrDefault(), connectionString, incidentViewLink);
                }
            }
            catch (Exception ex)
            {
                _objLogger?.Error(ex, "Error in SendIncidentExtensionRequestNotification");
            }
        }

        /// <summary>
        /// Emails the given addresses that an external incident's FIR was released, with a PDF of
        /// the incident attached. It picks a template and loads the incident rows, organisation and
        /// history. It then converts the form dates to the organisation's time zone, renders the
        /// PDF and sends the email.
        /// </summary>
        public async Task SendExternalIncidentFIRReleasedNotificationAsync(string emailIds, string incidentIdString, string orgIdString)
        {
            var talteTorRepo = new TaltetorRepo(connectionString);
            var moduleId = talteTorRepo.GetMimetoModuleIdByModuleName("Incident Management");
            var sentEmailMessages = new Dictionary<int, string>();

            var organisationRepo = new OrganisationRepo(_conn);
            var repo = new IncidentManagementRepo(_conn);

            // Convert.ToInt32 throws FormatException for a non-numeric id; a null string converts
            // to 0.
            int orgId = Convert.ToInt32(orgIdString);
            var preferences = await organisationRepo.GetOrganisationPreferences(orgId);

            int incidentId = Convert.ToInt32(incidentIdString);

            string templatePath = GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["INCIDENT_FIRRELEASED_EMAIL_TEMPLATE"]);
            // An organisation without its own template shows up as a blank result or as the
            // general FIR template path coming back unchanged; either case switches to the
            // external FIR template. A genuinely organisation-specific path is kept.
            if (string.IsNullOrWhiteSpace(templatePath) || templatePath == ConfigurationManager.AppSettings["INCIDENT_FIRRELEASED_EMAIL_TEMPLATE"])
            {
                templatePath = ConfigurationManager.AppSettings["EXTERNAL_INCIDENT_FIRRELEASED_EMAIL_TEMPLATE"];
            }

            var incidentDetailsRaw = await repo.GetIncidentManagementIncidentDetails(orgId, incidentId);
            // First throws InvalidOperationException when the repository returns no rows. The
            // incident fields are copied from that first row.
            var firstRow = incidentDetailsRaw.First();
            // Only rows with a MimetoRoleId become approvers, ordered by Sequence. Missing user
            // id, approval and sequence values become 0 or false. Rows without a role id add no
            // approver.
            var incidentDetails = new IncidentManagementIncidentResponseDTO
            {
                Id = firstRow.Id,
                IncidentDateTime = firstRow.IncidentDateTime,
                SiteId = firstRow.SiteId,
                Uid = firstRow.Uid,
                CategoryId = firstRow.CategoryId,
                DepartmentId = firstRow.DepartmentId,
                TreatmentOfInjury = firstRow.TreatmentOfInjury,
                IncidentDescription = firstRow.IncidentDescription,
                OrganisationId = firstRow.OrganisationId,
                ReportedByID = firstRow.ReportedByID,
                StatusId = firstRow.StatusId,
                CreatedOn = firstRow.CreatedOn,
                ModifiedOn = firstRow.ModifiedOn,
                CreatedBy = firstRow.CreatedBy,
                ModifiedBy = firstRow.ModifiedBy,
                Status = firstRow.Status,
                ConfigChecks = firstRow.ConfigChecks,
                SiteName = firstRow.SiteName,
                CategoryName = firstRow.CategoryName,
                DepartmentName = firstRow.DepartmentName,
                ReportedByName = firstRow.ReportedByName,
                StatusName = firstRow.StatusName,
                IncidentApprovers = incidentDetailsRaw
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => new IncidentManagementIncidentResponseApproverDTO
                    {
                        ApproverId = r.ApproverId,
                        IncidentManagementIncidentId = firstRow.Id,
                        MimetoRoleId = r.MimetoRoleId.GetValueOrDefault(),
                        ApproverUserId = r.UserId.GetValueOrDefault(),
                        IsApproved = r.IsApproved.GetValueOrDefault(),
                        Sequence = r.Sequence.GetValueOrDefault(),
                        Status = RecordStatus.Active,
                        ApproverCreatedBy = r.ApproverCreatedBy,
                        ApproverName = r.ApproverName,
                        LevelOfApprover = r.LevelOfApprover
                    })
                    .OrderBy(r => r.Sequence)
                    .ToList()
            };

            var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            // The time zone is used three ways: for the section and check dates in the JSON, for
            // the PDF export, and for the two date strings in the email.
            var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

            _objLogger.Info("Executing email notifications to Incident Approvers about the Pending approval");

            // Export details
            string orgBannerPath = organisation != null
    ? organisation.OrganisationBanner
    : string.Empty;
            var orgName = organisation?.OrganisationName;

            // The literal string "null" is treated like missing JSON, so ConfigChecksJson stays
            // unset instead of holding a JSON null token.
            if (!string.IsNullOrWhiteSpace(incidentDetails.ConfigChecks) &&  incidentDetails.ConfigChecks != "null")
            {
                incidentDetails.ConfigChecksJson = JToken.Parse(incidentDetails.ConfigChecks);
            }

            // This reads the raw ConfigChecks string rather than the converted JSON. The injury
            // lookup involves no dates, so the conversion below does not affect it.
            var levelOfInjuryText = GetLevelOfInjuryText(incidentDetails.ConfigChecks);

            var incidentHistory = repo.GetIncidentManagementIncidentHistoryByEntityIdAndType(incidentId, IncidentManagementIncidentCommentEntityType.IncidentManagementIncident);

            if (incidentHistory != null && incidentHistory.Any())
            {
                // All attachment queries run concurrently, and each one writes only to its own
                // history entry. A null result becomes an empty list, so the PDF export always
                // gets a collection.
                await Task.WhenAll(incidentHistory.Select(async history =>
                {
                    history.Attachments = await repo.GetIncidentManagementIncidentHistoryAttachments(history.Id, EntityType.IncidentManagementIncidentHistory) ?? new List<IncidentManagementHistoryAttachmentDBO>();
                }));
            }

            // The indexer yields null when ConfigChecksJson is unset or has no Sections key. A
            // Sections value that is not an array is skipped.
            var sections = incidentDetails.ConfigChecksJson?["Sections"];

            if (sections != null && sections.Type == JTokenType.Array)
            {
                // The loop iterates a copied list because each section token is replaced inside
                // ConfigChecksJson during the loop.
                foreach (var section in sections.ToList())
                {
                    // ToObject creates a separate IncidentSection from the JSON token. Timezone
                    // changes go to that object, which then replaces the token in ConfigChecksJson.
                    var incidentSection = section.ToObject<IncidentSection>();
                    if (incidentSection != null)
                    {
                        // The section's creation time is moved to the organisation's local time
                        // before the token is written back.
                        incidentSection.CreatedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(incidentSection.CreatedOn, timeZone);
                        if (incidentSection.Checks != null)
                        {
                            foreach (var check in incidentSection.Checks)
                            {
                                ConvertIncidentCheckDates(check, timeZone, orgId);
                            }
                        }
                        // Replacing the token is what puts the converted dates into
                        // ConfigChecksJson, which reaches the PDF export inside incidentDetails.
                        section.Replace(JToken.FromObject(incidentSection));
                    }
                }
            }

            var incidentExportData = new IncidentManagementExportDBO
            {
                IncidentDetails = incidentDetails,
                IncidentHistoryDetails = incidentHistory
            };

            // All date conversion has finished before this call, so the PDF is built from the
            // local-time section data.
            var pdfBytes = IncidentReporter.API.Helpers.ExportIncidentManagementPDFHelper.ExportIncidentPDFAsByteArray(incidentExportData, orgBannerPath, orgName, timeZone, false);

            // Name is fixed text plus the incident's numeric Id, so incident 42 gives
            // "TELMEVO_Incident_Management_Incident_42.pdf".
            var pdfFileName = $"{"TELMEVO_Incident_Management_Incident_"}{incidentExportData.IncidentDetails.Id}{".pdf"}";
            // The attachment list pairs the file name with the PDF bytes and holds only that one
            // file.
            var attachments = new List<KeyValuePair<string, byte[]>>()
    {
        new KeyValuePair<string, byte[]>(pdfFileName, pdfBytes)
    };
            _objLogger.Debug("Incident PDF generation successfull");

            // A blank injury text or description shows as "NA". The occurrence and report times
            // are formatted in the organisation's time zone.
            var parameters = new
            {
                IncidentCode = incidentDetails.Uid,
                ReportedBy = incidentDetails.ReportedByName,
                LevelOfInjury = string.IsNullOrEmpty(levelOfInjuryText) ? "NA" : levelOfInjuryText,
                IncidentClassification = incidentDetails.CategoryName,
                OccuranceDateTime = IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(incidentDetails.IncidentDateTime, timeZone),
                LocationOfIncident = incidentDetails.SiteName,
                IncidentDescription = string.IsNullOrWhiteSpace(incidentDetails.IncidentDescription) ? "NA" : incidentDetails.IncidentDescription,
                Footer = emailFooter,
                ReportedOn = IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(incidentDetails.CreatedOn, timeZone)
            };

            // The subject is chosen from the organisation's preferences and the incident status.
            // The external FIR subject setting, UID and site name are passed in for building it.
            var dynamicSubject = GetIncidentEmailSubjectByKey(preferences,
                incidentDetails.StatusId,
                ConfigurationManager.AppSettings["EXTERNAL_INCIDENT_FIRRELEASED_EMAIL_SUBJECT"],
                incidentDetails.Uid,
                incidentDetails.SiteName);

            // The caller's emailIds string is passed unchanged as the recipient, and the generated
            // PDF is the attachment.
            EmailHelper.SendEmail(templatePath, dynamicSubject, parameters, emailIds, "", attachments, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));
        }

        /// <summary>
        /// Gets the level of injury text from the "Level of Injury" check value.
        /// Parses dynamically: looks for a check whose "Check" is "Level of Injury" (case-insensitive), containing a "Value" (selected option id)
        /// and a "CheckOptions" list; returns the matching "OptionText" for that id.
        /// Returns null if nothing is found so callers can fall back to "NA".
        /// </summary>
        private string GetLevelOfInjuryText(string configChecksJson)
        {
            if (string.IsNullOrWhiteSpace(configChecksJson) || configChecksJson == "null") return null;

            // JObject.Parse throws if the text is not valid JSON or its root is not an object;
            // nothing catches that here.
            var root = JObject.Parse(configChecksJson);

            // Use SelectTokens with filter — case-insensitive, matches Check value exactly
            var injurySeverityCheck = root
                .SelectTokens("$.Sections[*].Checks[?(@.Check =~ /^Level of Injury$/i)]")
                .FirstOrDefault();

            if (injurySeverityCheck == null) return null;

            var selectedOptionIdToken = injurySeverityCheck["Value"];
            if (selectedOptionIdToken == null) return null;

            // The selected option id may be a number or a numeric string, since both pass through
            // ToString and TryParse. Anything else returns null.
            if (!int.TryParse(selectedOptionIdToken.ToString(), out int selectedOptionId)) return null;

            var checkOptions = injurySeverityCheck["CheckOptions"];
            // For example, Value 2 with CheckOptions
            // [{OptionId:1,...},{OptionId:2,OptionText:"Minor"}] matches the second option and
            // returns "Minor".
            var selectedOption = checkOptions?.FirstOrDefault(o => (int)o["OptionId"] == selectedOptionId);
            if (selectedOption == null) return null;

            return selectedOption["OptionText"]?.ToString();
        }


        /// <summary>
        /// Converts the dates inside one check, and recursively its sub-checks, to local time in
        /// place. A null check is ignored.
        /// </summary>
        private void ConvertIncidentCheckDates(IncidentSectionCheck check, string timeZone, int orgId)
        {
            if (check == null)
                return;

            // Only checks typed "datetime" are changed. Their value may already be a DateTime or a
            // string that parses as one; any other value is left as it is.
            if (check.Type == "datetime" && check.Value != null)
            {
                if (check.Value is DateTime dt)
                {
                    check.Value = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(dt, timeZone);
                }
                else if (DateTime.TryParse(check.Value.ToString(), out DateTime parsedValue))
                {
                    check.Value = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(parsedValue, timeZone);
                }
            }

            // A signature's signed time is converted whether or not the check itself is a datetime
            // check.
            if (check.SignatureConfiguration != null)
            {
                if (check.SignatureConfiguration.SignedDateAndTime.HasValue)
                {
                    if (check.SignatureConfiguration.SignedDateAndTime is DateTime signedDateTime)
                    {
                        check.SignatureConfiguration.SignedDateAndTime =IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(signedDateTime, timeZone);
                    }
                    else if (DateTime.TryParse(check.SignatureConfiguration.SignedDateAndTime.ToString(), out DateTime parsedSignedDateTime))
                    {
                        check.SignatureConfiguration.SignedDateAndTime =  IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(parsedSignedDateTime, timeZone);
                    }
                }
            }

            // Recursion follows SubChecks to any depth, so nested checks get the same conversion.
            if (check.SubChecks != null)
            {
                foreach (var subCheck in check.SubChecks)
                {
                    ConvertIncidentCheckDates(subCheck, timeZone, orgId);
                }
            }
        }
    }
}
