/*
 * Sends notifications about work permits and tasks to users of one organisation, using email,
 * WhatsApp and mobile push. The permit-approval routine builds a full permit export and renders it
 * as a PDF. It emails that PDF to each active contractor company user and sends the same users a
 * WhatsApp message that links to the PDF. The task-extension and handover routines notify listed
 * users and log successful emails through AddUserModuleNotification before sending push messages.
 * Each routine loads the organisation to read its email footer and formats a portal link. Template
 * paths and subjects come from app settings, and the sender address comes from
 * organisationEmailFromMappings.
 */
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Loads the permit, its approvers, checks, history with attachments, extensions and
        /// closure checks, and renders them once into a PDF. It then contacts every active
        /// contractor company user through email and WhatsApp. No push message is sent and no
        /// notification record is written here. There is no try/catch in this method, so any
        /// exception reaches the caller and stops the remaining sends.
        /// </summary>
        public async Task SendWorkPermitApprovedToContractorSupervisor(string workPermitId, string workPermitUid, string siteName,  string organisationName, string approvedOn, long orgId)
        {
            _objLogger.Info("Executing email notifications to Contractor Supervisor about the approval of Work Permit by all Approver");

            // Convert.ToInt32 turns a null string into 0 and throws FormatException on non-numeric
            // text, which aborts the method before anything is sent.
            int intWorkPermitId = Convert.ToInt32(workPermitId);
            var moduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Work Permit");
            Dictionary<int, string> emailTemplatesByUserId = new Dictionary<int, string>();

            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            // GetAwaiter().GetResult() blocks until the organisation is loaded. The organisation
            // may be null, so the reads below use null-conditional access and the banner falls
            // back to an empty string.
            var organisation = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string orgBannerPath = organisation?.OrganisationBanner ?? string.Empty;

            string orgName = organisation?.OrganisationName;
            // The footer comes from the organisation's additional settings under the key
            // "emailFooter" and is used in both the email and the WhatsApp placeholders.
            string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

            WorkPermitRepo workPermitRepo = new WorkPermitRepo(_conn);

            // This is the recipient list and may be null or empty. It is only checked after the
            // PDF has been built, so the export is still produced when nobody is notified.
            var contractorSupervisor = await workPermitRepo.GetActiveWorkPermitCompanyUserIds(intWorkPermitId, (int)orgId);
            
            // PortalLink returns a per-organisation format string: {0} receives orgId and {1}
            // receives the raw workPermitId string. For example, a pattern ending
            // "/{0}/permit/{1}" with orgId 7 and id "42" gives ".../7/permit/42".
            var link = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            // permitDetails is dereferenced directly in the initializer below, so a permit with
            // this id must exist under orgId.
            WorkPermitDBO permitDetails = await workPermitRepo.GetWorkPermitById((int)orgId, intWorkPermitId);
            List<WorkPermitExtensionDetailsDTO> extensions = await workPermitRepo.GetWorkPermitExtensionDetailsById(intWorkPermitId);

            //Fetch all closure checks
            List<WorkPermitSectionCheck> closureChecks = await workPermitRepo.GetClosureCheckByWorkPermitId(intWorkPermitId);

            // Copies the database record into the DTO that the PDF exporter reads. Approvers
            // default to an empty list when the repository returns null. ChecksConfig is
            // deserialised only when ChecksJson is non-blank; otherwise it stays null and the
            // time-zone pass below is skipped.
            WorkPermitResponseDTO permit = new WorkPermitResponseDTO
            {
                SiteName = permitDetails.SiteName,
                DepartmentName = permitDetails.DepartmentName,
                Approvers = await workPermitRepo.GetWorkPermitApproversWithStatusById(permitDetails.Id) ?? new List<WorkPermitApproverResponseDTO>(),
                ChecksConfig = !string.IsNullOrWhiteSpace(permitDetails.ChecksJson) ? JsonConvert.DeserializeObject<WorkPermitCheckConfig>(permitDetails.ChecksJson) : null,
                CreatedBy = permitDetails.CreatedBy,
                CreatedOn = permitDetails.CreatedOn,
                Description = permitDetails.Description,
                DueDate = permitDetails.DueDate,
                InitiatedBy = permitDetails.InitiatedBy,
                InitiatedByName = permitDetails.InitiatedByName,
                EndDate = permitDetails.EndDate,
                Id = permitDetails.Id,
                OrganisationId = permitDetails.OrganisationId,
                Uid = permitDetails.Uid,
                StartDate = permitDetails.StartDate,
                StartTime = permitDetails.StartTime,
                EndTime = permitDetails.EndTime
            };

            permit.CategoryNameString = workPermitRepo.GetCategoryNamesByWorkPermitId((int)orgId, intWorkPermitId);

            // This time zone is applied to the section, check and permit timestamps and is also
            // handed to the PDF exporter.
            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId((int)orgId);

            // Sections and checks are changed in place so the PDF shows organisation-local times.
            // Null sections and null check lists are skipped.
            if (permit.ChecksConfig?.Sections != null)
            {
                foreach (var section in permit.ChecksConfig.Sections)
                {
                    if (section == null)
                        continue;

                    section.CreatedOn = TimeConverter.LocalTime(section.CreatedOn, timeZone);

                    if (section.Checks != null)
                    {
                        foreach (var check in section.Checks)
                        {
                            // ConvertCheckDates also walks every nested sub-check of this check.
                            ConvertCheckDates(check, timeZone, (int)orgId);
                        }
                    }
                }
            }

            // The source values are read from permitDetails rather than from permit, so each
            // timestamp is converted exactly once.
            permit.CreatedOn = TimeConverter.LocalTime(permitDetails.CreatedOn, timeZone);
            permit.ModifiedOn = TimeConverter.LocalTime(permitDetails.ModifiedOn, timeZone);

            // The filter is left at its defaults, so the repository decides which history rows are
            // returned.
            var filter = new IncidentReporter.DAL.Models.WorkPermitHistoryFilterDTO();

            int totalCount = 0;
            List<WorkPermitHistoryDBO> workPermitHistoryDetails = workPermitRepo.GetWorkPermitHistoryByEntityIdAndType(filter, intWorkPermitId, WorkPermitCommentEntityType.WorkPermit, out totalCount);
            // Loads the attachments of every history entry at the same time through Task.WhenAll.
            // Each task writes only to its own entry's Attachments property, and a null result is
            // replaced with an empty list.
            await Task.WhenAll(workPermitHistoryDetails.Select(async history =>
            {
                var permitHistoryAttachments = await workPermitRepo.GetWorkPermitHistoryAttachments(history.Id, EntityType.WorkPermit);
                history.Attachments = permitHistoryAttachments ?? new List<WorkPermitHistoryAttachmentDBO>();
            }));

            // exportData feeds the PDF bytes here and is reused later to work out the PDF file
            // path for the WhatsApp document link.
            var exportData = new WorkPermitExportDTO()
            {
                WorkPermitDetails = permit,
                WorkPermitHistoryDetails = workPermitHistoryDetails,
                WorkPermitExtensionDetails = extensions,
                ClosureChecks = closureChecks
            };

            // The PDF is rendered once, and the same bytes are attached to every contractor email.
            var pdfBytes = ExportWorkPermitPDFHelper.ExportWorkPermitPDFAsByteArray(exportData, orgBannerPath, orgName, timeZone);
            
            // Slashes in the Uid are replaced so it can be used as a file name. For example,
            // "WP/12/7" becomes "Work_Permit_WP_12_7.pdf". This same name is used as the email
            // attachment name and the WhatsApp document name.
            string uid = exportData.WorkPermitDetails.Uid.Replace("/", "_");
            string fileName = "Work_Permit_" + uid + ".pdf";

            // Each entry pairs an attachment file name with its content. The same list instance is
            // passed to every SendEmail call.
            var filesToAttach = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>(fileName, pdfBytes)
            };

            _objLogger.Debug("PDF generation successfull");

            // When the list is null or empty, nothing is sent, but the PDF has already been
            // generated.
            if (contractorSupervisor != null && contractorSupervisor.Any())
            {
                foreach (var CS in contractorSupervisor)
                {
                    // Step 1: Send email if CS.UserEmail is available
                    var contractorSuvervisorName = !string.IsNullOrWhiteSpace(CS.CompanyName) ? CS.CompanyName : "Contractor Supervisor";
                    // The Name placeholder is the company name, not a person's name, and falls
                    // back to "Contractor Supervisor". Email and WhatsApp are decided
                    // independently, so a user without an email can still get WhatsApp.
                    if (!string.IsNullOrWhiteSpace(CS.UserEmail))
                    {
                        var placeholders = new
                        {
                            Name = contractorSuvervisorName,
                            UID = workPermitUid,
                            SiteName = siteName,
                            OrgName = organisationName,
                            approvedOn = approvedOn,
                            Link = link,
                            EmailFooter = emailFooter
                        };
                        _objLogger.Info("Sending WorkPermit Approver email to Contractor Supervisor: " + CS.UserEmail);
                        // The template path and subject come from app settings. The subject's {0}
                        // receives workPermitUid.
                        var emailTemplatePath = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_TO_ROLES_EMAIL_TEMPLATE"];
                        var emailSubject = string.Format(ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_TO_ROLES_EMAIL_SUBJECT"], workPermitUid);
                        // The sender address is looked up by orgId and is the type's default when
                        // the organisation has no mapping. The send result is not checked, so this
                        // routine writes no notification record.
                        EmailHelper.SendEmail(emailTemplatePath, emailSubject, args: placeholders, toAddress: CS.UserEmail, reportAttachments: filesToAttach, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                    }

                    // Step 2: Send WhatsApp if the mobile number is available
                    #region
                    _objLogger.Info("Executing WhatsApp notifications to Contractor Supervisor about the approval of Work Permit");

                    // Joins the country code and the number, then removes every plus sign. For
                    // example, "+91" and "9876543210" give "919876543210". When both parts are
                    // null, the result is an empty string and the WhatsApp step is skipped.
                    string WhatsappNumber = (CS.CountryCode + CS.MobileNumber).Replace("+", "");

                    if (!string.IsNullOrWhiteSpace(WhatsappNumber))
                    {
                        // A custom body is built here instead of anonymous-object placeholders
                        // because this template needs a document header in addition to text
                        // parameters.
                        var whatsappBody = new WhatsappBodyDBO { MobileNumber = WhatsappNumber };
                        
                        // Define placeholders in the required order: Name, UID, SiteName, OrgName, approvedOn, Link, EmailFooter
                        var placeholdersStrings = new List<string>
                        {
                            contractorSuvervisorName,
                            workPermitUid, 
                            siteName,
                            organisationName,
                            approvedOn,
                            link,
                            emailFooter
                        };

                        // Get actual PDF file path and construct URL
                        string pdfFilePath = ExportWorkPermitPDFHelper.GenerateWorkPermitPDFAbsolutePath(exportData);
                        // Turns the local PDF path into a public URL. The path is split on
                        // backslashes, and everything before the first segment equal to
                        // "attachments" (ignoring case) is dropped. For example,
                        // C:\app\Attachments\wp\x.pdf becomes Attachments\wp\x.pdf.
                        string marker = @"attachments";
                        string pathFromMarker = string.Join(@"\", pdfFilePath.Split('\\').SkipWhile(p => !p.Equals(marker, StringComparison.OrdinalIgnoreCase)));
                        // No separator is added, so MEDIA_SERVER_URL must end with a slash.
                        // Backslashes then become forward slashes, giving MEDIA_SERVER_URL +
                        // "Attachments/wp/x.pdf". If no "attachments" segment exists, the URL is
                        // just the base address.
                        string pdfUrl = (ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + pathFromMarker).Replace("\\", "/");

                        // The template name is the enum member's name, so renaming that member
                        // changes the template that is requested.
                        whatsappBody.TemplateName = WhatsAppEvents.telmevo_work_permit_approved_contractor_supervisor.ToString();
                        whatsappBody.components.Add(whatsappBody.GetFileHeaderComponent("document", fileName, pdfUrl));
                        // Body parameters are positional, so the list order above must match the
                        // template's variable order.
                        whatsappBody.components.Add(whatsappBody.GetBodyComponentWithTextParams(placeholdersStrings));
                        _objLogger.Debug("Sending WhatsApp for WorkPermit to Contractor Supervisor: " + WhatsappNumber);
                        WhatsappHelper.SendWhatsAppWithCustomBody(whatsappBody);
                    }
                    #endregion
                }
            }

        }

        /// <summary>
        /// Converts DateTime fields in the check object from UTC to organization timezone
        /// </summary>
        private void ConvertCheckDates(WorkPermitSectionCheck check, string timeZone, int orgId)
        {
            // Null entries can appear in check and sub-check lists, so the method returns silently
            // for them.
            if (check == null)
                return;

            // Convert Value if this is a datetime check
            if (check.Type == "datetime" && check.Value != null)
            {
                // Convert Value to DateTime (it might be string or DateTime)
                if (check.Value is DateTime dateTimeValue)
                {
                    // Value is typed loosely. It is converted directly when it is already a
                    // DateTime; otherwise its string form is parsed with the current culture.
                    // Values that cannot be parsed are left unchanged. The type match is
                    // case-sensitive, so only exactly "datetime" is converted.
                    check.Value = TimeConverter.LocalTime(dateTimeValue, timeZone);
                }
                else if (DateTime.TryParse(check.Value.ToString(), out var parsedDate))
                {
                    // The parsed result replaces the original value, so Value holds a DateTime
                    // after conversion.
                    check.Value = TimeConverter.LocalTime(parsedDate, timeZone);
                }
            }

            // Convert SignedDateAndTime if it exists
            if (check.SignatureConfiguration != null)
            {
                // SignedDateAndTime is nullable, so it is converted only when it holds a value. An
                // empty signature stays null.
                if (check.SignatureConfiguration.SignedDateAndTime.HasValue)
                {
                    // Convert SignedDateAndTime to DateTime (it might be string or DateTime)
                    if (check.SignatureConfiguration.SignedDateAndTime is DateTime dateSignature)
                    {
                        check.SignatureConfiguration.SignedDateAndTime =
                            TimeConverter.LocalTime(dateSignature, timeZone);
                    }
                    else if (DateTime.TryParse(check.SignatureConfiguration.SignedDateAndTime.ToString(),
                                 out var parsedDate))
                    {
                        check.SignatureConfiguration.SignedDateAndTime = TimeConverter.LocalTime(parsedDate, timeZone);
                    }
                }
            }

            // Recursively convert all SubChecks
            if (check.SubChecks != null)
            {
                foreach (var subCheck in check.SubChecks)
                {
                    // Recursion goes as deep as the sub-check nesting, and every level uses the
                    // same time zone.
                    ConvertCheckDates(subCheck, timeZone, orgId);
                }
            }
        }
        /// <summary>
        /// Sends a task extension request to the listed users who are active in the organisation:
        /// WhatsApp unless an organisation flag disables it, then email. Successful emails are
        /// logged as module notifications, and push messages go to every filtered user's devices.
        /// The whole body is wrapped in one try/catch, so an error only gets logged and ends all
        /// remaining sends.
        /// </summary>
        public void SendTaskExtensionRequestNotification(string eventName, string userIdsJson, long organisationId, long taskId, string taskUid, string comment, string requestedExtensionDate, string requestedByUserName)
        {
            try
            {
                // Expects a JSON array of nullable ints, for example "[3,null,8]".
                var userIds = JsonConvert.DeserializeObject<List<int?>>(userIdsJson);
                var userRepo = new UsersRepo(connectionString);
                // The filtered list replaces the original and drives both the detail lookup and
                // the later push loop.
                userIds = GetActiveUserIdsForOrganisation(userIds, (int)organisationId);
                var approvers = userRepo.GetUserDetailsByIds(userIds);
                var taskParams = string.Format("&orgID={0}", organisationId);
                // Here {0} of the link pattern receives taskId and {1} receives a query fragment
                // such as "&orgID=5".
                var link = string.Format(PortalLink("TASK_VIEW_LINK", organisationId), taskId, taskParams);
                var moduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Tasks");
                Dictionary<int, string> emailTemplatesByUserId = new Dictionary<int, string>();
                var notifiedUserIds = new List<int>();
                // This is the organisation's custom label for the Tasks module, defaulting to
                // "Task". It is used in placeholders, the email subject and the push text.
                var taskName = new TaltetorRepo(connectionString).GetCustomNameForModuleByModuleName((int)organisationId, "Tasks") ?? "Task";

                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var organisation = organisationRepo.GetOrgById((int)organisationId).GetAwaiter().GetResult();
                string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                var disableEHSWhatsAppActionTrackerNotification = false;
                var orgPageFlagInfo = new OrganisationRepo(_conn);
                OrganisationPreferences orgPageFlag = orgPageFlagInfo.GetOrganisationPreferencesByOrgId((int)organisationId);
                // PageFlags is a JSON array of objects, and the first object that has the key
                // decides the setting. bool.TryParse accepts "true" in any casing. Anything it
                // cannot parse leaves the flag false, so WhatsApp stays enabled. For example,
                // [{"DisableEHSWhatsAppActionTrackerNotification":true}] disables it.
                if (!string.IsNullOrWhiteSpace(orgPageFlag?.PageFlags))
                {
                    var featureFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPageFlag.PageFlags);
                    var ehsFeatureFlag = featureFlags?.FirstOrDefault(p => p.ContainsKey("DisableEHSWhatsAppActionTrackerNotification"));
                    if (ehsFeatureFlag != null && ehsFeatureFlag["DisableEHSWhatsAppActionTrackerNotification"] != null)
                    {
                        bool.TryParse(ehsFeatureFlag["DisableEHSWhatsAppActionTrackerNotification"].ToString(), out disableEHSWhatsAppActionTrackerNotification);
                    }
                }

                // Send email and WhatsApp notifications
                foreach (var approver in approvers)
                {
                    // Send WhatsApp
                    var whatsappNumber = !string.IsNullOrWhiteSpace(approver.WhatsAppNumber) ? (approver.CountryCode + approver.WhatsAppNumber).Replace("+", "") : (approver.CountryCode + approver.MobileNumber).Replace("+", "");
                    // The number prefers WhatsAppNumber and falls back to MobileNumber. Either one
                    // is prefixed with the country code and stripped of plus signs.
                    if (!disableEHSWhatsAppActionTrackerNotification && !string.IsNullOrWhiteSpace(whatsappNumber))
                    {
                        // Blank extension dates and comments are shown as "N/A" so the template
                        // never receives an empty field.
                        var placeholders = new
                        {
                            Name = approver.DisplayName,
                            UserName = requestedByUserName,
                            TaskUID = taskUid,
                            RequestedDueDate = string.IsNullOrWhiteSpace(requestedExtensionDate) ? "N/A" : requestedExtensionDate,
                            Comment = string.IsNullOrWhiteSpace(comment) ? "N/A" : comment,
                            Link = link,
                            ModuleName = taskName,
                            EmailFooter = emailFooter
                        };
                        _objLogger?.Debug(string.Format("Sending WhatsApp Task Extension Request Notification to user ID: {0}", approver.Id));
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_task_extension_request_notification_v1.ToString(), placeholders, whatsappNumber);
                    }

                    // Send email
                    if (!string.IsNullOrWhiteSpace(approver.Email))
                    {
                        var placeholders = new
                        {
                            Name = approver.DisplayName,
                            UserName = requestedByUserName,
                            TaskUID = taskUid,
                            RequestedDueDate = string.IsNullOrWhiteSpace(requestedExtensionDate) ? "N/A" : requestedExtensionDate,
                            Comment = string.IsNullOrWhiteSpace(comment) ? "N/A" : comment,
                            Link = link,
                            ModuleName = taskName,
                            EmailFooter = emailFooter
                        };
                        var emailTemplatePath = ConfigurationManager.AppSettings["TASK_EXTENSION_REQUEST_EMAIL_TEMPLATE"];
                        // Subject placeholders are {0} for the module label and {1} for the task
                        // Uid.
                        var emailSubject = string.Format(ConfigurationManager.AppSettings["TASK_EXTENSION_REQUEST_EMAIL_SUBJECT"], taskName, taskUid);
                        _objLogger?.Debug(string.Format("Sending Task Extension Request Email for TaskId: {0}, UserId: {1}", taskId, approver.Id));
                        var ResponseDb = EmailHelper.SendEmail(emailTemplatePath, emailSubject, args: placeholders, toAddress: approver.Email, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)organisationId));
                        // Only emails reported as sent are recorded. Their rendered template
                        // content is kept per user id and stored with the record.
                        if (ResponseDb != null && ResponseDb.isSent)
                        {
                            notifiedUserIds.Add((int)approver.Id);
                            if (!string.IsNullOrWhiteSpace(ResponseDb.TemplateContent))
                            {
                                emailTemplatesByUserId[(int)approver.Id] = ResponseDb.TemplateContent;
                            }
                        }
                    }
                }

                if (notifiedUserIds.Any())
                {
                    // All notified users are stored in a single call. The first notified user's id
                    // is passed as the second-to-last argument.
                    IncidentReporter.NotificationSender.Helpers.AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(organisationId), Convert.ToInt32(taskId), notifiedUserIds, emailTemplatesByUserId, moduleId, UserModuleNotificationType.Email, notifiedUserIds.FirstOrDefault(), connectionString, link);
                }

                // Send push notification
                var dbObj = new NotificationDBO();
                // The header's {0} receives the module label. The body's {0} and {1} receive the
                // module label and the task Uid.
                var notificationHeaderTemplate = ConfigurationManager.AppSettings["TASK_EXTENSION_REQUEST_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                var notificationBodyTemplate = ConfigurationManager.AppSettings["TASK_EXTENSION_REQUEST_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                var deviceRepo = new UserDeviceRepo(_conn);
                PelrivoHelper.LogInfo("# Preparing notification body #", null, "SendTaskExtensionRequestNotification");
                notificationHeaderTemplate = String.Format(notificationHeaderTemplate, taskName);
                notificationBodyTemplate = String.Format(notificationBodyTemplate, taskName, taskUid);
                dbObj.Description = notificationBodyTemplate;
                dbObj.LinkUrl = link;
                var properties = new PushNotificationProperties();
                properties.NotificationType = NotificationType.TASK_STATUS_UPDATE;
                properties.OrganisationId = Convert.ToInt32(organisationId);
                properties.TaskId = taskId;
                properties.TitleOverride = notificationHeaderTemplate;
                // Push targets are all filtered user ids, whether or not they had an email
                // address.
                foreach (var userId in userIds)
                {
                    // Device lookup depends on eventName, and the list may contain null entries,
                    // which are only logged.
                    var targetedUsers = GetTargetedUserDevices(eventName, (int)organisationId, (int)userId);
                    foreach (var device in targetedUsers)
                    {
                        PelrivoHelper.LogInfo("# Checking for device existence #", null, "SendTaskExtensionRequestNotification");
                        if (device != null)
                        {
                            PelrivoHelper.LogInfo("# User device exists #", null, "SendTaskExtensionRequestNotification");
                            //send push message
                            _objLogger.Debug("Sending Task Extension Request Notification for Task Id:" + taskId.ToString());
                            // The result is only logged. A failed push does not stop the remaining
                            // devices or users.
                            var sendPushAppNotification = AwsHelper.SendAppNotification(device, dbObj, organisation?.OrganisationName, connectionString, properties);
                            if (!sendPushAppNotification)
                            {
                                PelrivoHelper.LogInfo("# Push notification did not send #", null, "SendTaskExtensionRequestNotification");
                            }
                            else
                            {
                                PelrivoHelper.LogInfo("# Push notification sent #", null, "SendTaskExtensionRequestNotification");
                            }
                        }
                        else
                        {
                            PelrivoHelper.LogInfo("# No device exists #", null, "SendTaskExtensionRequestNotification");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so callers cannot see partial failure.
                _objLogger?.Error(ex, "Error in SendTaskExtensionRequestNotification");
            }
        }
        /// <summary>
        /// Notifies one user about a work permit extension handover by email, then WhatsApp, then a
        /// module-notification record, then push. This method has no try/catch.
        /// </summary>
        public void SendWorkPermitExtensionHandoverInformationNotification(string eventName, long userId, string workPermitId, string workPermitUid, string siteName, string organisationName, string extensionTakenOn, long orgId)
        {
            _objLogger.Info("Executing email notifications to WorkPermit Extension Handover");
            
            var intUserIds = Convert.ToInt32(userId);
            var intWorkPermitIds = Convert.ToInt32(workPermitId);

            var moduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Work Permit");
            Dictionary<int, string> emailTemplatesByUserId = new Dictionary<int, string>();

            UsersRepo userRepo = new UsersRepo(connectionString);
            // user is dereferenced without checks below, so the id must match an existing user.
            var user = userRepo.GetUserById(intUserIds);

            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            var organisation = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            var link = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            // The name falls back from DisplayName to the trimmed first and last name, then to
            // "User". For example, FirstName "Ana" with LastName null gives "Ana". The same name
            // goes into both the email and the WhatsApp placeholders.
            string WhatsappUserDisplayName = "User";
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
            {
                WhatsappUserDisplayName = user.DisplayName;
            }
            else if(!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
            {
                WhatsappUserDisplayName = (user.FirstName + " " + user.LastName).Trim();
            }
            // Send email
            if (!string.IsNullOrWhiteSpace(user.Email))
            {
                var placeholders = new
                {
                    Name = WhatsappUserDisplayName,
                    UID = workPermitUid,
                    SiteName = siteName,
                    OrgName = organisationName,
                    extensionTakenOn = extensionTakenOn,
                    Link = link,
                    EmailFooter = emailFooter
                };
                _objLogger.Info("Sending WorkPermit Extension Handover email: " + user.Email);
                var emailTemplatePath = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_HANDOVER_EMAIL_TEMPLATE"];
                var emailSubject = string.Format(ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_HANDOVER_EMAIL_SUBJECT"], workPermitUid);
                var responseObj = EmailHelper.SendEmail(emailTemplatePath, emailSubject, args: placeholders, toAddress: user.Email, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                // The rendered template content is kept so it can be stored with the notification
                // record below.
                if (!string.IsNullOrWhiteSpace(responseObj.TemplateContent))
                {
                    emailTemplatesByUserId[user.Id.Value] = responseObj.TemplateContent;
                }
            }

            //send whatsapp
            _objLogger.Info("Executing whatsapp notifications to WorkPermit Extension Creator about the approval by an Approver");

            // This uses the same rule as the task routine: WhatsAppNumber before MobileNumber,
            // with the country code prefixed and plus signs removed.
            string whatsappNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
            if (!string.IsNullOrWhiteSpace(whatsappNumber))
            {
                var placeholders = new
                {
                    Name = WhatsappUserDisplayName,
                    UID = workPermitUid,
                    SiteName = siteName,
                    OrgName = organisationName,
                    extensionTakenOn = extensionTakenOn,
                    Link = link,
                    EmailFooter = emailFooter
                };
                var templateName = WhatsAppEvents.telmevo_work_permit_handover_template.ToString();
                _objLogger.Debug("Sending WhatsApp for WorkPermit Extension to user: " + user.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(templateName, placeholders, whatsappNumber);
            }

            // The record is written even when no email was sent, in which case the template
            // dictionary is empty.
            IncidentReporter.NotificationSender.Helpers.AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(workPermitId), new List<int> { user.Id.Value }, emailTemplatesByUserId, moduleId, UserModuleNotificationType.Email, user.Id.Value, connectionString, link);
            //Send Push Notification

            var dbObj = new NotificationDBO();
            // The header is used unformatted as the push title. The body's {0} receives the work
            // permit Uid.
            var notificationHeaderTemplate = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_HANDOVER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var notificationBodyTemplate = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_HANDOVER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var deviceRepo = new UserDeviceRepo(connectionString);
            PelrivoHelper.LogInfo("# Preparing notification body #", null, "SendWorkPermitExtensionHandoverInformationNotification");
            notificationBodyTemplate = String.Format(notificationBodyTemplate, workPermitUid);
            dbObj.Description = notificationBodyTemplate;
            dbObj.LinkUrl = link;
            var properties = new PushNotificationProperties();
            // The push carries the permit id and site name along with the organisation id.
            properties.NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE;
            properties.OrganisationId = Convert.ToInt32(orgId);
            properties.WorkPermitId = intWorkPermitIds;
            properties.SiteName = siteName;
            properties.TitleOverride = notificationHeaderTemplate;
            // Devices are looked up only for the single handover user.
            var targetedUsers = GetTargetedUserDevices(eventName, (int)orgId, intUserIds);
            foreach (var device in targetedUsers)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #", null, "SendWorkPermitExtensionHandoverInformationNotification");
                if (device != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #", null, "SendWorkPermitExtensionHandoverInformationNotification");
                    //send push message
                    _objLogger.Debug("Sending Extension Handover Notification for Work Permit Id:" + intWorkPermitIds.ToString());
                    // The organisationName parameter is passed here, not the name of the
                    // organisation that was loaded.
                    var sendPushAppNotification = AwsHelper.SendAppNotification(device, dbObj, organisationName, connectionString, properties);
                    if (!sendPushAppNotification)
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #", null, "SendWorkPermitExtensionHandoverInformationNotification");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# Push notification sent #", null, "SendWorkPermitExtensionHandoverInformationNotification");
                    }
                }
                else
                {
                    PelrivoHelper.LogInfo("# No device exists #", null, "SendWorkPermitExtensionHandoverInformationNotification");
                }
            }
        }
    }
}
