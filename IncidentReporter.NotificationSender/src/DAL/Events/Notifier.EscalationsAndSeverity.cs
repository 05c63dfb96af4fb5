/*
 * Sends escalation and severity notifications for incident jobs from the escalate_cron table:
 * voice calls and text messages for escalation jobs, and for severity jobs an email with a
 * generated incident PDF plus text and chat messages. The three escalation senders follow one
 * pattern. Each re-reads the job row by id and skips it when it is missing or its retry count has
 * reached 3. It then looks up the user, sends, and writes status, response text and a JSON of user
 * id and number back through UpdateEscalatedCronById. The severity sender builds a full incident
 * report per job and deletes the job row afterwards. Each method opens its own repositories over
 * the shared _conn connection.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Places a voice call per escalation job and records the outcome on the fetched job row.
        /// The status and retry count set here are written back with UpdateEscalatedCronById.
        /// Any exception ends the whole batch and is only logged.
        /// </summary>
        public void SendCronCallNotifications(List<CronDBO> cronData, string isImmediateNotification = null)
        {
            // Declared outside the try and the loop, so both keep the previous job's value until
            // they are overwritten.
            string mobileNumber = null;
            bool isTagged = false;
            try
            {
                IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
                NotificationsRepo notificationRepo = new NotificationsRepo(_conn);
                UserDeviceRepo deviceRepo = new UserDeviceRepo(_conn);
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                UsersRepo userRepo = new UsersRepo(_conn);
                UserDBO userDetails = new UserDBO();
                IncidentDBO incident = null;

                for (int i = 0; i < cronData.Count; i++)
                {
                    LogInfo("# Fetching details from escalate_cron table for escalate_cron id " + (int)cronData[i].EscalateCronId + " #");
                    // The row is re-read rather than trusting the passed-in list, so the retry
                    // count and status checked and later written back are the current database
                    // values.
                    var fetchedCronData = incidentsRepo.GetEscalatedCronById((int)cronData[i].EscalateCronId);
                    if (fetchedCronData == null)
                    {
                        LogInfo("# Cron record not exists in DB, moving to next notification #");
                        continue;
                    }

                    // A job that fails with RetryCount 2 is bumped to 3 and saved; on the next
                    // batch this check skips it without sending.
                    if (fetchedCronData.RetryCount >= 3)
                    {
                        LogInfo("Retry limit reached. Skipping.");
                        continue;
                    }

                    // When no user is found, nothing is sent and the job row is left untouched, so
                    // it keeps its old status and retry count.
                    userDetails = userRepo.GetUserById((int)cronData[i].UserId);
                    if (userDetails != null)
                    {
                        // A missing incident makes the incident.Id access below throw, which the
                        // outer catch turns into the end of the whole batch.
                        incident = incidentsRepo.GetIncidentById(Convert.ToInt32(cronData[i].IncidentId));
                        // The chat-app number is used with every '+' removed, e.g. country code
                        // "+1" and number "5550100" give "15550100".
                        mobileNumber = (userDetails.CountryCode + userDetails.WhatsAppNumber).Replace("+", "");
                        string incidentDescription = incidentsRepo.GetChecklistAnswersByQuestion(CheckListSmsBody.Description.ToString(), (int)incident.Id);
                        // CreatedOn must have a value, otherwise .Value throws and the batch
                        // stops.
                        DateTime incidentCreatedOn = incident.CreatedOn.Value;

                        // A null or empty reporter is replaced with "a user", so the call script
                        // always has a reporter phrase.
                        if (incident.ReportedBy == null || incident.ReportedBy == string.Empty)
                        {
                            incident.ReportedBy = "a user";
                        }

                        // Any non-null flag, even an empty string or "false", forces this branch.
                        // Jobs that are neither flagged nor of Immediate type fall through, with
                        // no call placed and no row update.
                        if (isImmediateNotification != null || cronData[i].EscalateCronType == EscalateType.Immediate.ToString())
                        {
                            // Blank description or location values become a single space, so the
                            // call payload never carries an empty field for them.
                            var valuesString = new
                            {
                                name = userDetails.DisplayName,
                                incident_id = cronData[i].IncidentUID,
                                description = !string.IsNullOrWhiteSpace(incidentDescription) ? incidentDescription : " ",
                                location = !string.IsNullOrWhiteSpace(incident.LocationName) ? incident.LocationName : " ",
                                division = incident.DivisionName,
                                reporter = incident.ReportedBy,
                                company = incident.OrganisationName
                            };
                            // The helper's boolean result alone decides pass or fail; the helper's
                            // own errors are not inspected here.
                            isTagged = CalloutHelper.SendTwilioCallOut(valuesString, mobileNumber);

                            // Stored as "True" or "False", the text form of the call result.
                            fetchedCronData.Response = isTagged.ToString();
                            var userDetailsJson = new
                            {
                                UserId = cronData[i].UserId.ToString(),
                                MobileNumber = mobileNumber
                            };

                            fetchedCronData.UserDetails = JsonConvert.SerializeObject(userDetailsJson);
                            if (isTagged)
                            {
                                fetchedCronData.Status = Status.Passed;
                                LogInfo("# Updating escalate cron : " + cronData[i].EscalateCronId.ToString() + " Status to Passed #");
                            }
                            else
                            {
                                // Only failures count toward the retry limit of 3; a passed job
                                // keeps its count.
                                fetchedCronData.RetryCount++;
                                fetchedCronData.Status = Status.Failed;
                                LogError("Escalate_cron failed for id " + cronData[i].EscalateCronId.ToString() + " Response : " + fetchedCronData.Response);
                                LogInfo("Updating escalate_cron to failed for id " + cronData[i].EscalateCronId.ToString());
                            }
                            // Reached only inside the immediate branch, so this is the only place
                            // this method persists a job.
                            incidentsRepo.UpdateEscalatedCronById(fetchedCronData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Error in SendCronCallNotifications: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the same fetch, skip, send and record cycle as the call sender, but sends a text
        /// message with the immediate or escalated message template. No principal entity id is
        /// passed to the helper. The body has no await, so the work finishes on the caller's thread
        /// before the task is returned. There is no try/catch, so an exception propagates to the
        /// caller and the remaining jobs in the list are not processed.
        /// </summary>
        public async Task SendCronEmail(List<CronDBO> cronData, string isImmediateNotification = null)
        {
            NotificationsRepo notificationRepo = new NotificationsRepo(_conn);
            UserDeviceRepo deviceRepo = new UserDeviceRepo(_conn);
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            UsersRepo userRepo = new UsersRepo(_conn);
            UserDBO userDetails = new UserDBO();
            IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
            List<IncidentHistoryDBO> incidentHistory;

            for (int i = 0; i < cronData.Count; i++)
            {
                LogInfo("# Fetching details from escalate_cron table for escalate_cron id " + (int)cronData[i].EscalateCronId + " #");
                // Re-reading the row means the retry count checked and saved is the database
                // value, not the one in cronData.
                var fetchedCronData = incidentsRepo.GetEscalatedCronById((int)cronData[i].EscalateCronId);
                if (fetchedCronData == null)
                {
                    LogInfo("# Cron record not exists in DB, moving to next notification #");
                    continue;
                }
                else if (fetchedCronData.RetryCount >= 3)
                {
                    LogInfo("Retry limit reached. Skipping.");
                    continue;
                }

                userDetails = userRepo.GetUserById((int)cronData[i].UserId);
                // Unlike the call path, the '+' in the country code is kept here.
                string mobileNumber = userDetails != null ? userDetails.CountryCode + userDetails.MobileNumber : null;
                if (userDetails != null)
                {
                    // The message template gets only the user's display name and the incident UID.
                    var dynamicData = new
                    {
                        name = userDetails.DisplayName,
                        incident_id = cronData[i].IncidentUID
                    };

                    bool sent = false;

                    // Immediate type or any non-null flag picks the immediate template pair; every
                    // other type uses the escalated pair.
                    if (cronData[i].EscalateCronType == EscalateType.Immediate.ToString() || isImmediateNotification != null)
                    {
                        string immidiateEmailTemplate = ConfigurationManager.AppSettings["IMMEDIATE_SMS_TEMPLATE"];
                        string templateIdFormobile = ConfigurationManager.AppSettings["IMMEDIATE_SMS_TEMPLATE_ID"];
                        // The final argument is null, while SendCronSMS passes the principal
                        // entity id setting for the same helper call.
                        sent = EmailHelper.SendSMS(immidiateEmailTemplate, dynamicData, mobileNumber, templateIdFormobile, null);
                    }
                    else
                    {
                        string escalationEmailTemplate = ConfigurationManager.AppSettings["ESCALATED_SMS_TEMPLATE"];
                        string templateIdFormobile = ConfigurationManager.AppSettings["ESCALATED_SMS_TEMPLATE_ID"];
                        sent = EmailHelper.SendSMS(escalationEmailTemplate, dynamicData, mobileNumber, templateIdFormobile, null);
                    }

                    // A pass sets status and the "True" response but leaves RetryCount unchanged.
                    if (sent)
                    {
                        fetchedCronData.Status = Status.Passed;
                        fetchedCronData.Response = sent.ToString();

                        var userDetailsJson = new
                        {
                            UserId = cronData[i].UserId.ToString(),
                            MobileNumber = mobileNumber
                        };

                        string userDetailsString = JsonConvert.SerializeObject(userDetailsJson);
                        fetchedCronData.UserDetails = userDetailsString;

                        // The row is saved before the log line, so the log only records an update
                        // that already happened.
                        incidentsRepo.UpdateEscalatedCronById(fetchedCronData);
                        LogInfo("# Updating escalate cron : " + cronData[i].EscalateCronId.ToString() + " Status to Passed #");
                    }
                    else
                    {
                        // Each failure adds one to RetryCount; after three saved failures the skip
                        // check above excludes the job.
                        fetchedCronData.RetryCount++;
                        fetchedCronData.Status = Status.Failed;
                        fetchedCronData.Response = sent.ToString();

                        var userDetailsJson = new
                        {
                            UserId = cronData[i].UserId.ToString(),
                            MobileNumber = mobileNumber
                        };

                        string userDetailsString = JsonConvert.SerializeObject(userDetailsJson);
                        fetchedCronData.UserDetails = userDetailsString;
                        LogError("Escalate_cron failed for id " + cronData[i].EscalateCronId.ToString() + "Response : " + fetchedCronData.Response);
                        LogInfo("Updating escalte_cron to failed for id " + cronData[i].EscalateCronId.ToString());
                        // Failed jobs are saved as well, so the retry count increase survives to
                        // the next batch.
                        incidentsRepo.UpdateEscalatedCronById(fetchedCronData);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the immediate or escalated text message for each job and records the result on the
        /// job row, in the same way as SendCronEmail. It differs in passing the
        /// INDIA_DLT_PRINCIPAL_ENTITY_ID setting to the helper. Exceptions are not caught and stop
        /// the loop.
        /// </summary>
        public void SendCronSMS(List<CronDBO> cronData, string isImmediateNotification = null)
        {
            // Read once per batch and reused for every job.
            string DLTPrincipalEntityid = ConfigurationManager.AppSettings["INDIA_DLT_PRINCIPAL_ENTITY_ID"];
            string templateIdFormobile;
            UsersRepo userRepo = new UsersRepo(_conn);
            UserDBO userDetails = new UserDBO();
            IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);

            for (int i = 0; i < cronData.Count; i++)
            {
                LogInfo("# Fetching details from escalate_cron table for escalate_cron id " + (int)cronData[i].EscalateCronId + " #");
                // A deleted job row returns null here and is skipped without any send.
                var fetchedCronData = incidentsRepo.GetEscalatedCronById((int)cronData[i].EscalateCronId);
                if (fetchedCronData == null)
                {
                    LogInfo("# Cron record not exists in DB, moving to next notification #");
                    continue;
                }
                else if (fetchedCronData.RetryCount >= 3)
                {
                    LogInfo("Retry limit reached. Skipping.");
                    continue;
                }

                userDetails = userRepo.GetUserById((int)cronData[i].UserId);
                // The number is country code plus mobile number with any '+' kept, e.g. "+1" and
                // "5550100" give "+15550100".
                string mobileNo = userDetails != null ? userDetails.CountryCode + userDetails.MobileNumber : null;
                if (userDetails != null)
                {
                    var dynamicSMS = new
                    {
                        name = userDetails.DisplayName,
                        incident_id = cronData[i].IncidentUID
                    };
                    bool sent = false;

                    // Same selection rule as the other senders: Immediate type or any non-null
                    // flag.
                    if (cronData[i].EscalateCronType == EscalateType.Immediate.ToString() || isImmediateNotification != null)
                    {
                        string immidiateSMSTemplate = ConfigurationManager.AppSettings["IMMEDIATE_SMS_TEMPLATE"];
                        templateIdFormobile = ConfigurationManager.AppSettings["IMMEDIATE_SMS_TEMPLATE_ID"];
                        // The helper's boolean result is the only success signal recorded.
                        sent = EmailHelper.SendSMS(immidiateSMSTemplate, dynamicSMS, mobileNo, templateIdFormobile, DLTPrincipalEntityid);
                    }
                    else
                    {
                        string escalationSMSTemplate = ConfigurationManager.AppSettings["ESCALATED_SMS_TEMPLATE"];
                        templateIdFormobile = ConfigurationManager.AppSettings["ESCALATED_SMS_TEMPLATE_ID"];
                        sent = EmailHelper.SendSMS(escalationSMSTemplate, dynamicSMS, mobileNo, templateIdFormobile, DLTPrincipalEntityid);
                    }

                    if (sent)
                    {
                        fetchedCronData.Status = Status.Passed;
                        fetchedCronData.Response = sent.ToString();

                        var userDetailsJson = new
                        {
                            UserId = cronData[i].UserId.ToString(),
                            MobileNumber = mobileNo
                        };
                        string userDetailsString = JsonConvert.SerializeObject(userDetailsJson);
                        fetchedCronData.UserDetails = userDetailsString;

                        // The pass outcome is written back immediately, one database update per
                        // job.
                        incidentsRepo.UpdateEscalatedCronById(fetchedCronData);
                        LogInfo("# Updating escalate cron : " + cronData[i].EscalateCronId.ToString() + " Status to Passed #");
                    }
                    else
                    {
                        // A failed send raises RetryCount by one; once it reaches 3 the job is
                        // skipped in later batches.
                        fetchedCronData.RetryCount++;
                        fetchedCronData.Status = Status.Failed;
                        fetchedCronData.Response = sent.ToString();

                        var userDetailsJson = new
                        {
                            UserId = cronData[i].UserId.ToString(),
                            MobileNumber = mobileNo
                        };
                        string userDetailsString = JsonConvert.SerializeObject(userDetailsJson);
                        fetchedCronData.UserDetails = userDetailsString;
                        LogError("Escalate_cron failed for id " + cronData[i].EscalateCronId.ToString() + "Response : " + fetchedCronData.Response);
                        LogInfo("Updating escalte_cron to failed for id " + cronData[i].EscalateCronId.ToString());
                        incidentsRepo.UpdateEscalatedCronById(fetchedCronData);
                    }
                }
            }
        }

        /// <summary>
        /// For each job, loads the incident with its checklists, history and attachments and
        /// converts its times to the organisation's time zone. It then renders a PDF and emails it,
        /// sends a text when the organisation allows it, and sends a chat message when the user has
        /// a number. Finally it deletes the job row. There is no try/catch, so an exception stops
        /// the remaining jobs and leaves the current job's row in place.
        /// </summary>
        public async Task SendSeverityNotifications(List<CronDBO> crons)
        {
            IncidentsRepo incidentsRepo = new IncidentsRepo(this._conn);
            OrganisationRepo organisationRepo = new OrganisationRepo(this._conn);
            TaltetorRepo taltetorRepo = new TaltetorRepo(this._conn);

            foreach (var cron in crons)
            {
                LogInfo("## Fetching details for Severity escalation for IncidentUID: " + cron.IncidentUID + " ##");
                // The incident must exist and have an OrganisationId, because the next lines
                // dereference both.
                var incident = incidentsRepo.GetIncidentById((int)cron.IncidentId);
                var orgDetails = await organisationRepo.GetOrgById(incident.OrganisationId.Value);
                // The organisation's custom name for the tickets module is used in the PDF and
                // chat message; a blank result falls back to "Ticket".
                string ticketModuleCustomName = taltetorRepo.GetCustomNameForModuleByModuleName(incident.OrganisationId.Value, IncidentReporter.API.Models.ModuleNameEnum.Tickets.ToString());
                if(string.IsNullOrWhiteSpace(ticketModuleCustomName))
                    ticketModuleCustomName = "Ticket";

                string googleMapsLink = ConfigurationManager.AppSettings["GOOGLE_MAPS_LINK"];
                // The link is the configured base plus "latitude,longitude", e.g. base +
                // "12.5,77.3".
                string mapLink = googleMapsLink + incident.Latitude.ToString() + "," + incident.Longitude.ToString();

                string incidentViewLink = BuildIncidentViewLink(Convert.ToInt64(incident.OrganisationId), Convert.ToInt64(incident.Id));
                string timezone = organisationRepo.GetTimeZoneByOrgId(incident.OrganisationId.Value);
                // CreatedOn and ModifiedOn must have values or .Value throws. The conversion only
                // changes the in-memory incident used for the report and messages.
                incident.CreatedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(incident.CreatedOn.Value, timezone);
                incident.ModifiedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(incident.ModifiedOn.Value, timezone);
                // ResolvedOn is optional, so it is converted only when set.
                if (incident.ResolvedOn.HasValue)
                {
                    incident.ResolvedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(incident.ResolvedOn.Value, timezone);
                }

                var checkListData = incidentsRepo.GetCheckListsByIncidentId(Convert.ToInt32(cron.IncidentId));
                var incidentHistoryList = incidentsRepo.GetIncidentHistory((int)incident.Id);

                // An empty or null checklist result leaves CheckListData as it came from
                // GetIncidentById.
                if (checkListData != null && checkListData.Any())
                {
                    incident.CheckListData = checkListData;
                }

                if (incidentHistoryList != null && incidentHistoryList.Any())
                {
                    // History attachments are loaded once per incident and then split per history
                    // entry below, rather than queried for each entry.
                    var incidentHistryAttachments = incidentsRepo.GetIncidentHistroyAttachments((int)incident.Id);
                    foreach (var incidentHistory in incidentHistoryList)
                    {
                        // Each entry gets the attachments whose EntityId matches its Id. An entry
                        // with no match gets an empty list, while an incident with no attachments
                        // at all gives every entry null.
                        incidentHistory.Attachments = incidentHistryAttachments != null && incidentHistryAttachments.Any() ? incidentHistryAttachments
                            .Where(x => x.EntityId == incidentHistory.Id).ToList() : null;

                        if (incidentHistory.Created.HasValue)
                            incidentHistory.Created = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(incidentHistory.Created.Value, timezone);
                        if (incidentHistory.Modified.HasValue)
                            incidentHistory.Modified = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(incidentHistory.Modified.Value, timezone);
                    }

                    incident.IncidentHistory = incidentHistoryList;
                }

                // Incident-level attachments are loaded last, so the PDF gets checklists, history
                // and attachments together.
                incident.IncidentAttachments = incidentsRepo.GetIncidentAttachments(Convert.ToInt32(incident.Id));

                _objLogger.Debug("Generating report.");

                // Without organisation details the PDF is rendered with an empty banner path.
                string orgBannerPath = orgDetails != null ? orgDetails.OrganisationBanner : string.Empty;

                // PageFlags is parsed as a list of dictionaries. A missing preferences row or empty
                // PageFlags gives no flags.
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(
                    (await organisationRepo.GetOrganisationPreferences(incident.OrganisationId.Value))?.PageFlags ?? ""
                ) ?? new List<Dictionary<string, object>>();


                var enableReportedByTypeAboveIncidentDescribe = false;
                // Only the first dictionary containing the key is used; later duplicates are
                // ignored.
                var enableReportedByTypeAboveIncidentDescribeValue = pageFlags.FirstOrDefault(p => p.ContainsKey("EnableReportedByType"));
                // The value is parsed from its text form. A JSON true becomes "True" and parses,
                // while a value such as "yes" fails the parse and leaves the flag false.
                if (enableReportedByTypeAboveIncidentDescribeValue != null && enableReportedByTypeAboveIncidentDescribeValue["EnableReportedByType"] != null &&
                      bool.TryParse(enableReportedByTypeAboveIncidentDescribeValue["EnableReportedByType"].ToString(), out bool boolValue))
                {
                    enableReportedByTypeAboveIncidentDescribe = boolValue;
                }

                // The rendered PDF bytes become the email attachment below.
                byte[] incidentByte = API.Helpers.ExportIncidentPDFHelper.ExportIncidentPDFAsByteArray(incident, orgBannerPath, ticketModuleCustomName, enableReportedByTypeAboveIncidentDescribe);

                // Slashes are replaced so the UID is usable in a file name, e.g. UID "AB/12" gives
                // "Ticket_AB_12.pdf".
                string replaceOccuranceInIncidentUID = incident.IncidentUid.Replace('/', '_');
                string incidentPdfName = "Ticket_" + replaceOccuranceInIncidentUID + ".pdf";
                var attachmentList = new List<KeyValuePair<string, byte[]>>()
                {
                    new KeyValuePair<string, byte[]>(incidentPdfName, incidentByte)
                };

                string incidentDescription = incidentsRepo.GetChecklistAnswersByQuestion(CheckListSmsBody.Description.ToString(), (int)incident.Id);
                // Whitespace-only answers are reduced to an empty string for the email template.
                if (string.IsNullOrWhiteSpace(incidentDescription))
                {
                    incidentDescription = string.Empty;
                }
                UsersRepo userRepo = new UsersRepo(_conn);
                UserDBO userDetails = userRepo.GetUserById((int)cron.UserId);
                // The email is sent only when the user exists and has an email address; text and
                // chat sending below do not depend on this.
                if (userDetails != null && userDetails.Email != null)
                {
                    var valuesString = new
                    {
                        name = userDetails.DisplayName,
                        incident_id = cron.IncidentUID,
                        description = incidentDescription,
                        location = incident.LocationName,
                        division = incident.DivisionName,
                        company = incident.OrganisationName,
                        reporter = incident.ReportedBy,
                        orgId = incident.OrganisationId,
                        incidentId = cron.IncidentId,
                        incidentCreatedOn = incident.CreatedOn,
                        mapLink = "<a href = \"" + mapLink + "\">Click here</a>",
                        viewLink = "<a href = \"" + incidentViewLink + "\">Click to open</a>",
                        mobileNumber = incident.MobileNumber,
                        severity = incident.Severity.ToString()
                    };

                    string templateSeverityPath = ConfigurationManager.AppSettings["SEVERITY_EMAIL_TEMPLATE"];
                    // Path.Combine builds folder, organisation id and template name, e.g.
                    // "Tickets", 5 and "severity.html" become "Tickets\5\severity.html" on
                    // Windows.
                    string orgSpecificTemplate = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], incident.OrganisationId.ToString(), templateSeverityPath);
                    // The directory setting is joined by plain concatenation, so no separator is
                    // added between it and the organisation path.
                    string templateActualPath = ConfigurationManager.AppSettings["DIRECTORy_PATH"] + orgSpecificTemplate;
                    
                    // When no organisation-specific file exists, the shared template name is used
                    // and a null actual path is passed to the helper.
                    if(!File.Exists(templateActualPath))
                    {
                        orgSpecificTemplate = ConfigurationManager.AppSettings["SEVERITY_EMAIL_TEMPLATE"];
                        templateActualPath = null;
                    }
                    // The configured subject is a format string filled with the incident UID as
                    // {0} and the division name as {1}.
                    string severityTemplateSubject = string.Format(ConfigurationManager.AppSettings["SEVERITY_EMAIL_TEMPLATE_SUBJECT"], incident.IncidentUid, incident.DivisionName);
                    LogInfo("##Calling SendEmail function for sending Severity Email for IncidentUID : " + incident.IncidentUid + "##");
                    // The helper's result is not checked, so a failed email does not stop the
                    // text, chat or deletion steps.
                    EmailHelper.SendEmail(orgSpecificTemplate, severityTemplateSubject, valuesString, userDetails.Email,
                        "", attachmentList, null, templateActualPath);
                }
                if (orgDetails.AllowSms) // If AllowSms is False then Severity SMS should not be sent even if it is true at user level.
                {
                    string templateIdFormobile = ConfigurationManager.AppSettings["SEVERITY_SMS_TEMPLATE_ID"];
                    string DLTPrincipalEntityid = ConfigurationManager.AppSettings["INDIA_DLT_PRINCIPAL_ENTITY_ID"];
                    string smsTemplate = ConfigurationManager.AppSettings["INCIDENT_SEVERITY_SMS_TEMPLATE"];
                    // The '+' in the country code is kept for the text message, unlike the chat
                    // number below.
                    string mobileNo = userDetails != null ? userDetails.CountryCode + userDetails.MobileNumber : null;
                    if (userDetails != null)
                    {
                        var dynamicSMS = new
                        {
                            name = userDetails.DisplayName,
                            incidentID = incident.IncidentUid,
                            severity = incident.Severity.ToString(),
                            divisionName = incident.DivisionName
                        };

                        _objLogger.Debug("Sending Severity SMS for IncidentId:" + incident.Id.ToString());
                        // The send result is ignored; nothing records a failed text for this job.
                        EmailHelper.SendSMS(smsTemplate, dynamicSMS, mobileNo, templateIdFormobile, DLTPrincipalEntityid);
                    }
                }
                else
                {
                    _objLogger.Debug("Stopped Assigned To SMS as Org Level setting is set to false ");
                }
                // The chat message depends only on the user having a chat-app number, not on the
                // organisation's text setting.
                if (userDetails != null && userDetails.WhatsAppNumber != null)
                {
                    // Every '+' is removed, e.g. "+1" and "5550100" give "15550100".
                    string mobileNo = (userDetails.CountryCode + userDetails.WhatsAppNumber).Replace("+", "");
                    var dynamicWhatsAPp = new
                    {
                        name = userDetails.DisplayName,
                        ticket_module_name = ticketModuleCustomName,
                        incidentID = incident.IncidentUid,
                        severity = incident.Severity.ToString(),
                        divisionName = incident.DivisionName,
                        reporter = incident.ReportedBy,
                        company = incident.OrganisationName,
                        viewLink = incidentViewLink
                    };
                    _objLogger.Debug("Sending Severity Whatsapp for IncidentId:" + incident.Id.ToString());
                    // The enum member's name is passed as the event key for the chat helper.
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_incident_severity_v2.ToString(), dynamicWhatsAPp, mobileNo);
                }

                // The null-conditional keeps this log line from throwing when no user was found.
                LogInfo("## Email Sent to " + userDetails?.DisplayName + "##");
                // The job row is deleted whatever the send results were, so severity jobs are
                // never retried by a later batch.
                new IncidentsRepo(this._conn).DeleteEsclatedCron((int)cron.EscalateCronId);
                LogInfo("# Deleted escalate cron : " + cron.EscalateCronId.ToString() + " #");
            }

            return;
        }

        /// <summary>
        /// Loads the incident and its attachments, then hands it to
        /// SendNewIncidentWhatsAppToDivisionWhatsAppUsers, which sends the new-incident chat
        /// messages.
        /// </summary>
        public void SendIncidentCreationWhatsAppNotifcationsToAppUsers(long incidentId)
        {
            IncidentsRepo incidentsRepo = new IncidentsRepo(this._conn);
            // Convert.ToInt32 throws OverflowException for ids beyond the int range, and a missing
            // incident makes the next line throw on incident.Id.
            IncidentDBO incident = incidentsRepo.GetIncidentById(Convert.ToInt32(incidentId));
            // Attachments are set on the incident before it is passed on, so the sender receives
            // them with it.
            incident.IncidentAttachments = new IncidentsRepo(this._conn).GetIncidentAttachments(Convert.ToInt32(incident.Id));
            SendNewIncidentWhatsAppToDivisionWhatsAppUsers(incident);
        }
    }
}
