/*
 * Builds and sends two kinds of notification for incident management: an investigation final
 * report emailed to external addresses with a generated PDF attached, and a workplace injury alert
 * sent to one supervisor by email and WhatsApp. The final report path collects the investigation,
 * its incident, approvers, history, attachments and preventive action tasks into one export
 * object, then renders it as a PDF. Before rendering, dates inside the investigation check JSON
 * are rewritten in place to the organisation's local time. Both paths fill anonymous template data
 * objects whose property names must match the placeholders in the configured templates.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.NotificationSender.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.API.Helpers;
using System.Net.Http;
using RestSharp;
using System.Security.Cryptography;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Sends the final report to the comma-free recipient string passed in as emailIds; if the
        /// PDF cannot be built, the exception is rethrown after logging and no email goes out.
        /// </summary>
        public async Task SendExternalUserIncidentInvestigationFinalReportNotificationAsync(string emailIds, string investigationIdString, string orgIdString)
        {
            // Convert.ToInt32 throws on non-numeric text and gives 0 for a null string, so bad
            // queue input fails here before any data is loaded.
            int orgId = Convert.ToInt32(orgIdString);
            int investigationId = Convert.ToInt32(investigationIdString);
            var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // The IsTwoColumnQaEnabled page flag is the value later passed to the PDF export as
            // the row-wise section layout switch.
            bool isRowWiseSectionLayoutEnabled = API.Helpers.Utils.GetValueFromPageFlags<bool>(preferences, "IsTwoColumnQaEnabled");
            var mimetoModuleIdIncMgmt = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Incident Management");
            var userTemplateContent = new Dictionary<int, string>();
            IncidentManagementRepo repo = new IncidentManagementRepo(_conn);
            var organisationRepo = new OrganisationRepo(_conn);
            // The organisation may be missing; the footer lookup and the banner and name below all
            // tolerate null, with the banner falling back to an empty string and the name to null.
            var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            string timeZoneOfOrg = organisationRepo.GetTimeZoneByOrgId(orgId);
            string orgBannerPath = organisation != null ? organisation.OrganisationBanner : string.Empty;
            string orgName = organisation?.OrganisationName;
            _objLogger.Info("Executing email notifications to external users about the final report release");

            // The investigation is loaded first because its IncidentId is needed to fetch the
            // parent incident.
            var investigationDetails = await repo.GetInvestigationByIdAsync(orgId, investigationId);
            var incidentDetails = await repo.GetIncidentManagementIncidentDetails(orgId, investigationDetails.IncidentId);
            // The incident query returns one row per approver joined to the incident, so
            // incident-level fields are read from the first row; First throws if no row comes
            // back.
            var firstRow = incidentDetails.First();
            // IncidentApprovers keeps only rows with a role id, maps missing ids, approval flags
            // and sequences to 0 or false, and orders by Sequence, so an approver with no sequence
            // sorts before sequence 1.
            var incidentManagementIncidentDetails = new IncidentManagementIncidentResponseDTO
            {
                Uid = firstRow.Uid,
                TreatmentOfInjury = firstRow.TreatmentOfInjury,
                IncidentDescription = firstRow.IncidentDescription,
                CreatedOn = firstRow.CreatedOn,
                ModifiedOn = firstRow.ModifiedOn,
                CreatedBy = firstRow.CreatedBy,
                ModifiedBy = firstRow.ModifiedBy,
                Status = firstRow.Status,
                IncidentDateTime = firstRow.IncidentDateTime,
                ConfigChecks = firstRow.ConfigChecks,
                SiteName = firstRow.SiteName,
                CategoryName = firstRow.CategoryName,
                DepartmentName = firstRow.DepartmentName,
                ReportedByName = firstRow.ReportedByName,
                StatusName = firstRow.StatusName,
                IncidentApprovers = incidentDetails
                    .Where(r => r.MimetoRoleId != null)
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
                        ApproverName = r.ApproverName
                    })
                    .OrderBy(r => r.Sequence)
                    .ToList()
            };
            // This is the same object as investigationDetails, not a copy, so every change made
            // below through either name lands in the export data.
            var investigationDTO = investigationDetails;

            // Check data is reloaded by investigation id and overwrites ConfigChecks before it is
            // parsed, so the parsed token reflects this query rather than the one used when
            // loading the investigation.
            string configChecksJson = await repo.GetInvestigationChecksByInvestigationIdAsync(investigationId);
            investigationDTO.ConfigChecks = configChecksJson;
            // Blank check data leaves ConfigChecksJson unset, which later skips date conversion
            // and preventive action lookup.
            if (!string.IsNullOrWhiteSpace(investigationDetails.ConfigChecks))
            {
                investigationDetails.ConfigChecksJson = JToken.Parse(investigationDetails.ConfigChecks);
            }

            // The category is read from the raw string, so it is unaffected by the date rewriting
            // done on the parsed token below.
            string categoryOfIncidentText = GetCategoryOfIncidentText(investigationDetails.ConfigChecks);

            investigationDTO.InvestigationApprovers = await repo.GetInvestigationApproversByInvestigationIdAsync(investigationId);

            // Approvers without a user id are left out, and names are only looked up when at least
            // one id remains.
            var approverUserIds = investigationDetails.InvestigationApprovers
                .Where(i => i.UserId.HasValue)
                .Select(i => i.UserId.Value)
                .ToList();
            if (approverUserIds.Any() && approverUserIds.Count > 0)
            {
                var names = new UsersRepo(_conn)
                    .GetUserNames(approverUserIds);
                investigationDetails.InvestigationApproverNames = names;
            }

            // Dates are converted on the parsed token in place, so both the typed copy made below
            // and the PDF see organisation local times.
            if (investigationDetails.ConfigChecksJson != null)
            {
                var sections = investigationDetails.ConfigChecksJson["Sections"];
                if (sections != null && sections.Type == JTokenType.Array)
                {
                    foreach (var section in sections)
                    {
                        // A section CreatedOn that does not parse as a date is left as it is.
                        var createdOnToken = section["CreatedOn"];
                        if (createdOnToken != null && DateTime.TryParse(createdOnToken.ToString(), out DateTime date))
                        {
                            section["CreatedOn"] = TimeConverter.LocalTime(date, timeZoneOfOrg);
                        }
                        // Each check is handled recursively, which also reaches nested sub-checks
                        // and signature dates.
                        var checks = section["Checks"];
                        if (checks != null && checks.Type == JTokenType.Array)
                        {
                            foreach (var dcs in checks)
                            {
                                ConvertInvestigationCheckDates(dcs, timeZoneOfOrg, orgId);
                            }
                        }
                    }
                }
            }

            // History entries are for the investigation itself; each gets its attachments filled
            // in below.
            var historyList = repo.GetIncidentManagementInvestigationHistoryByEntityIdAndType(investigationId, InvestigationCommentEntityType.Investigation);
            if (historyList != null)
            {
                // Attachment lookups for all history entries run concurrently and the method waits
                // for all of them; a null result is replaced by an empty list so the PDF never
                // sees null.
                await Task.WhenAll(historyList.Select(async history =>
                {
                    history.Attachments = await repo.GetIncidentManagementIncidentHistoryAttachments(history.Id, EntityType.InvestigationHistory) ?? new List<IncidentManagementHistoryAttachmentDBO>();
                }));
            }

            // Deserialised after the date rewrite, so section data here already carries local
            // times.
            var configChecks = investigationDetails.ConfigChecksJson?.ToObject<InvestigationCheckConfig>();
            var preventiveActionsData = new PreventiveActionSections();

            if (configChecks?.Sections != null)
            {
                // Maps a fixed key to a section id; if several sections share a name, the last one
                // wins because later assignments overwrite earlier ones.
                var preventiveActionsSectionIds = new Dictionary<string, int>();

                foreach (var section in configChecks.Sections)
                {
                    // Names are trimmed and lowercased, so extra spaces or capitals in the
                    // configured section titles still match; both spellings of the within-site
                    // title map to the same key.
                    var sectionName = section.SectionName?.Trim().ToLowerInvariant();
                    if (string.Equals(sectionName, "preventive actions", StringComparison.OrdinalIgnoreCase))
                    {
                        preventiveActionsSectionIds["PreventiveActions"] = section.SectionId;
                    }
                    else if (string.Equals(sectionName, "horizontal deployment of preventive actions with in the site", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(sectionName, "horizontal deployment of preventive actions within the site", StringComparison.OrdinalIgnoreCase))
                    {
                        preventiveActionsSectionIds["PreventiveActionsWithinSite"] = section.SectionId;
                    }
                    else if (string.Equals(sectionName, "horizontal deployment of preventive actions across the sites", StringComparison.OrdinalIgnoreCase))
                    {
                        preventiveActionsSectionIds["PreventiveActionsAcrossSite"] = section.SectionId;
                    }
                }

                var taskRepo = new TaskRepo(_conn);

                // Tasks are fetched per preventive action section that was found; a missing
                // section leaves that list at whatever PreventiveActionSections starts with.
                if (preventiveActionsSectionIds.ContainsKey("PreventiveActions"))
                {
                    var taskFilter = new TaskFilterParam
                    {
                        InvestigationId = investigationId,
                        SectionId = preventiveActionsSectionIds["PreventiveActions"],
                        OrgId = orgId
                    };
                    // Tasks are filtered by investigation, section and organisation together.
                    var taskResult = await taskRepo.GetAllTask(taskFilter);
                    if (taskResult != null)
                    {
                        // A result with a null task list becomes an empty list, but a null result
                        // leaves the property untouched.
                        preventiveActionsData.PreventiveActions = taskResult.TaskList ?? new List<TaskDTO>();
                    }
                }

                if (preventiveActionsSectionIds.ContainsKey("PreventiveActionsWithinSite"))
                {
                    var taskFilter = new TaskFilterParam
                    {
                        InvestigationId = investigationId,
                        SectionId = preventiveActionsSectionIds["PreventiveActionsWithinSite"],
                        OrgId = orgId
                    };
                    var taskResult = await taskRepo.GetAllTask(taskFilter);
                    if (taskResult != null)
                    {
                        preventiveActionsData.PreventiveActionsWithinSite = taskResult.TaskList ?? new List<TaskDTO>();
                    }
                }

                if (preventiveActionsSectionIds.ContainsKey("PreventiveActionsAcrossSite"))
                {
                    var taskFilter = new TaskFilterParam
                    {
                        InvestigationId = investigationId,
                        SectionId = preventiveActionsSectionIds["PreventiveActionsAcrossSite"],
                        OrgId = orgId
                    };
                    var taskResult = await taskRepo.GetAllTask(taskFilter);
                    if (taskResult != null)
                    {
                        preventiveActionsData.PreventiveActionsAcrossSite = taskResult.TaskList ?? new List<TaskDTO>();
                    }
                }
            }
            
            // A null attachment result becomes an empty list before being placed in the export
            // object.
            var attachments = await repo.GetAttachmentsByEntityAsync(investigationId, EntityType.Investigation)
                             ?? new List<InvestigationAttachmentDBO>();
            var investigationExportData = new InvestigationExportDBO
            {
                InvestigationDetails = investigationDTO,
                IncidentDetails = incidentManagementIncidentDetails,
                InvestigationHistoryDetails = historyList,
                InvestigationAttachments = attachments,
                PreventiveActionsData = preventiveActionsData
            };
            byte[] fileBytes = null;
            // PDF rendering is synchronous; on failure the error is logged and rethrown so the
            // caller sees it and nothing is emailed.
            try
            {
                fileBytes = API.Helpers.ExportIncidentManagementPDFHelper
                    .ExportInvestigationPDFAsByteArray(investigationExportData, orgBannerPath, orgName, timeZoneOfOrg, isRowWiseSectionLayoutEnabled, false);
                _objLogger.Info("PDF generation completed successfully.");
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex, "PDF generation failed.");
                throw;
            }

            // For an investigation with Id 42 this gives
            // "TELMEVO_Incident_Management_Investigation_42.pdf".
            string attachmentName = "TELMEVO_" + "" + "Incident_Management_" + "Investigation_" + $"{investigationExportData.InvestigationDetails.Id}" + ".pdf";
            // The PDF is the only attachment, paired with its file name as the key.
            List<KeyValuePair<string, byte[]>> attachments1 = new List<KeyValuePair<string, byte[]>> { new KeyValuePair<string, byte[]>(attachmentName, fileBytes) };
            _objLogger.Debug("Incident PDF generation successfull");
            
            // The configured portal link is a format string; orgId and investigationId fill
            // placeholders 0 and 1 in that order.
            string investigationLink = string.Format(PortalLink("INCIDENT_MANAGEMENT_INVESTIGATION_VIEW_LINK", orgId), orgId, investigationId);
            // Property names here are the template placeholders; the incident time is shown in the
            // organisation time zone, and a blank description or category is shown as NA.
            var data = new { incidentManagementIncidentDetails.Uid, incidentManagementIncidentDetails.ReportedByName, incidentManagementIncidentDetails.CategoryName, IncidentDateTime = IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(incidentManagementIncidentDetails.IncidentDateTime, timeZoneOfOrg) , incidentManagementIncidentDetails.SiteName, IncidentDescription = string.IsNullOrWhiteSpace(incidentManagementIncidentDetails.IncidentDescription) ? "NA" : incidentManagementIncidentDetails.IncidentDescription, categoryOfIncidentText=string.IsNullOrWhiteSpace(categoryOfIncidentText) ? "NA" : categoryOfIncidentText, emailFooter, investigationLink };
            // The template path comes from app settings and is then resolved per organisation.
            string templateName = GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["EXTERNAL_INCIDENT_INVESTIGATION_FINAL_REPORT_EMAIL_TEMPLATE"]);
            // The subject is chosen from organisation preferences by investigation status, falling
            // back to the app-settings subject, and is filled with the incident Uid and site name
            // in that order.
            string emailSubject = GetInvestigationEmailSubjectByKey(preferences, investigationDetails.StatusId, ConfigurationManager.AppSettings["EXTERNAL_INCIDENT_INVESTIGATION_FINAL_REPORT_EMAIL_SUBJECT"], new object[] { incidentManagementIncidentDetails.Uid, incidentManagementIncidentDetails.SiteName});
            // The sender comes from the per-organisation mapping; an organisation without a
            // mapping passes the default value.
            EmailHelper.SendEmail(templateName, emailSubject, data, emailIds, "", attachments1, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));
        }

        /// <summary>
        /// Returns the selected option text of the Category of Incident check, or null when the
        /// data, the check, a usable selection or a matching option is absent. For a check with
        /// Value "3" and an option whose OptionId is 3 and OptionText is "Slip", the result is
        /// "Slip".
        /// </summary>
        private string GetCategoryOfIncidentText(string configChecksJson)
        {
            // The literal text null is treated like empty input, since parsing it as an object
            // would fail.
            if (string.IsNullOrWhiteSpace(configChecksJson) || configChecksJson == "null") return null;

            var jsonDoc = JObject.Parse(configChecksJson);
            // The JSONPath filter matches a check whose Check text is exactly Category of Incident
            // in any letter case, across all sections; only the first match is used.
            var categoryCheck = jsonDoc.SelectTokens("$.Sections[*].Checks[?(@.Check =~ /^Category of Incident$/i)]").FirstOrDefault();
            if (categoryCheck == null) return null;

            var valueToken = categoryCheck["Value"];
            // A value that is missing, not an integer or 0 means no selection was made.
            if (valueToken == null || !int.TryParse(valueToken.ToString(), out int selectedId) || selectedId == 0) return null;

            // Options are compared by integer OptionId against the selected value.
            var matchingOption = categoryCheck["CheckOptions"]?
                .FirstOrDefault(o => (int)o["OptionId"] == selectedId);

            return matchingOption?["OptionText"]?.ToString();
        }

        /// <summary>
        /// Rewrites date values of one check token to local time in place, then recurses into its
        /// SubChecks so nested checks at any depth are converted.
        /// </summary>
        private void ConvertInvestigationCheckDates(JToken checkToken, string timeZone, int orgId)
        {
            if (checkToken == null || checkToken.Type != JTokenType.Object) return;

            var checkTypeToken = checkToken["Type"];
            var checkValueToken = checkToken["Value"];

            // A check value is converted only when its Type is exactly the lowercase string
            // datetime and the value parses as a date; other types keep their values.
            if (checkTypeToken != null && checkTypeToken.Type == JTokenType.String && checkTypeToken.ToString() == "datetime" &&
                checkValueToken != null && DateTime.TryParse(checkValueToken.ToString(), out DateTime checkDate))
            {
                checkToken["Value"] = TimeConverter.LocalTime(checkDate, timeZone);
            }

            // A signature timestamp is converted whatever the check type is, whenever it parses as
            // a date.
            var signatureConfigToken = checkToken["SignatureConfiguration"];
            if (signatureConfigToken != null && signatureConfigToken.Type == JTokenType.Object)
            {
                var signedDateAndTimeToken = signatureConfigToken["SignedDateAndTime"];
                if (signedDateAndTimeToken != null && DateTime.TryParse(signedDateAndTimeToken.ToString(), out DateTime signedDate))
                {
                    signatureConfigToken["SignedDateAndTime"] = TimeConverter.LocalTime(signedDate, timeZone);
                }
            }

            var subChecksToken = checkToken["SubChecks"];
            if (subChecksToken != null && subChecksToken.Type == JTokenType.Array)
            {
                foreach (var subCheck in subChecksToken)
                {
                    ConvertInvestigationCheckDates(subCheck, timeZone, orgId);
                }
            }
        }

        #region [Event for Supervisor Alert]
        /// <summary>
        /// Alerts one supervisor about a workplace injury incident by email and then by WhatsApp;
        /// the two channels are attempted independently, so a failed or skipped email does not stop
        /// the WhatsApp message.
        /// </summary>
        public async Task SendSupervisorAlertWorkplaceInjuryAsync(string userId, string incidentIdString, string orgIdString)
        {
            var mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Incident Management");
            var userTemplateContent = new Dictionary<int, string>();
            // The userId argument is the supervisor's user id and is loaded before the
            // organisation or incident.
            var supervisorId = Convert.ToInt32(userId);
            UserDBO user = new UsersRepo(_conn).GetUserById(supervisorId);
            int orgId = Convert.ToInt32(orgIdString);
            int incidentId = Convert.ToInt32(incidentIdString);
            var incidentRepo = new IncidentManagementRepo(_conn);
            var organisationRepo = new OrganisationRepo(_conn);
            var incident = await incidentRepo.GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);

            // An incident that is not returned ends the method after logging, before any message
            // is sent.
            if (incident == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }
            var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            string timeZoneOfOrg = organisationRepo.GetTimeZoneByOrgId(orgId);
            _objLogger.Info($"Executing email alert to supervisor about the Workplace injury incident");
            string linkString = string.Format(PortalLink("INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK", orgId), orgId, incidentId);
            // The WhatsApp number is the country code followed by the WhatsApp number, or by the
            // mobile number when no WhatsApp number is set, with every plus sign removed; for
            // example "+91" and "9876543210" give "919876543210".
            string whatsAppNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
            // The display name is preferred; otherwise first and last name are joined and trimmed
            // so a missing part leaves no stray space.
            string approverName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
            // 1. Prepare Email
            if (!string.IsNullOrWhiteSpace(user.Email))
            {
                var data = new { approverName, incident.Uid, incident.ReportedByName, IncidentDateTime = IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(incident.IncidentDateTime, timeZoneOfOrg), incident.SiteName, IncidentDescription = string.IsNullOrWhiteSpace(incident.IncidentDescription) ? "NA" : incident.IncidentDescription, linkString, emailFooter };
                string templateName = ConfigurationManager.AppSettings["SUPERVISOR_ALERT_WORKINJURY_INCIDENT_EMAIL_TEMPLATE"];
                string emailSubject = string.Format(ConfigurationManager.AppSettings["SUPERVISOR_ALERT_WORKINJURY_INCIDENT_EMAIL_SUBJECT"], incident.Uid);
                var emailRes = EmailHelper.SendEmail(templateName, emailSubject, data, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));
                // The in-app notification record is written only when the email reports it was
                // sent.
                if (emailRes != null && emailRes.isSent)
                {
                    // Stored template content is kept per user id and only when non-blank, so the
                    // record may be written without content.
                    if (!string.IsNullOrWhiteSpace(emailRes.TemplateContent))
                    {
                        userTemplateContent[user.Id.Value] = emailRes.TemplateContent;
                    }
                    // Records an email-type module notification for the supervisor, who is both
                    // the single recipient and the user passed after the notification type, with
                    // the incident link.
                    AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), incidentId, new List<int> { user.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, user.Id.Value, connectionString, linkString);
                }
            }

             // 2. Prepare WhatsApp
            _objLogger.Info($"Executing whatsapp alert to supervisor about the Workplace injury incident");
            // The number is non-blank whenever any of country code or chosen number has text, so
            // the message is attempted in those cases.
            if (!string.IsNullOrWhiteSpace(whatsAppNumber))
            {
                var data = new { approverName, incident.Uid, incident.ReportedByName, IncidentDateTime = IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(incident.IncidentDateTime, timeZoneOfOrg), incident.SiteName, IncidentDescription = string.IsNullOrWhiteSpace(incident.IncidentDescription) ? "NA" : incident.IncidentDescription, linkString, emailFooter };
                // The event name is the enum member's name as text, which selects the WhatsApp
                // template; the data object has the same fields as the email data.
                string eventName = WhatsAppEvents.telmevo_supervisor_alert_work_injury_incident.ToString();
                _objLogger.Debug($"Sending WhatsApp Notification for workplace injury incident to User: " + user.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(eventName, data, whatsAppNumber);
            }
        }
        #endregion
    }
}
