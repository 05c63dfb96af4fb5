/*
 * Imports incidents for one organisation from CSV files uploaded in the current HTTP request.
 * Every upload is checked and saved before any is read, and each saved file is turned into a
 * DataTable whose rows are checked one at a time against the organisation, its monthly limit, the
 * coordinates, the division, the site and the reporter. A row that passes becomes an incident with
 * checklist answers, an activity record, queue events and immediate escalation crons. A row that
 * fails is kept with one error message. The method shares ListOfValidIncidents,
 * ListOfInvalidIncidents and instructionLines across every file, and at the end the rejected rows
 * are written to a CSV error sheet that is uploaded and returned with the created incidents.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse whose Data carries the created incidents, keyed by their new id,
        /// and the path of the error sheet, if one was written. Rows are created one by one as they
        /// pass, so a later failure never rolls back an earlier row.
        /// </summary>
        public async Task<BaseResponse> ImportIncidents(int orgId)
        {
            // The status starts as Fail, so the two early returns below report failure without
            // further work.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var attachments = new List<Attachment>();
                Attachment file = null;

                // An organisation with no incident statuses is refused before any upload is
                // touched.
                var incidentStatuses = this._repo.GetIncidentStatusesByOrgId(orgId);
                if (!incidentStatuses.Any())
                {
                    response.Message = "No Incident Statuses found for the requested organisation.";
                    return response;
                }
                // The new incidents take the status at Position 1. FirstOrDefault yields the
                // default value when no status has that position, and the code goes on with it.
                var initialIncidentStatus = incidentStatuses.Where((IncidentOrgStatusDBO status) => status.Position == 1).Select((IncidentOrgStatusDBO status) => status.Id).FirstOrDefault();

                // Every uploaded file must convert to an attachment of type File. A single bad
                // upload aborts the whole request before anything is saved. Either every file is
                // added or the method returns, so attachments lines up index by index with
                // Request.Files, which the read loop below relies on.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    file = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                    if (file != null && file.AttachmentType != null && file.AttachmentType == AttachmentType.File)
                        attachments.Add(file);
                    else
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                }

                for (int i = 0; i < attachments.Count; i++)
                {
                    // Each file is saved under the EXPORTS_FOLDER setting, and the returned
                    // RelativePath is what the read loop maps back to a disk path.
                    attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], ConfigurationManager.AppSettings["EXPORTS_FOLDER"]);
                }

                // These holders are reused across rows and files. After the loops,
                // instructionLines holds the lines of the last file read, and those are the ones
                // copied into the error sheet.
                DataRow incident = null;
                ImportDBO import = null;
                DataTable incidentToImport = null;
                string[] instructionLines = null;
                var ListOfValidIncidents = new Dictionary<long, IncidentDBO>();
                var ListOfInvalidIncidents = new List<ImportDBO>();

                // Messages for the current row. The list is replaced for every row, and each
                // rejection adds a single message and moves on, so a rejected row's Errors holds
                // exactly one message.
                var errorMeassges = new List<string>();

                for (int j = 0; j < HttpContext.Current.Request.Files.Count; j++)
                {
                    // Maps "~" plus the saved relative path to a physical path on the server.
                    var fileLocation = HttpContext.Current.Server.MapPath(Path.Combine("~", attachments[j].RelativePath));
                    // Each file is read twice: once for the data rows and once for the instruction
                    // lines that are echoed at the top of the error sheet.
                    incidentToImport = ExcelHelper.ReadCSV(fileLocation, ImportFileType.Incidents);

                    //Instructions
                    instructionLines = ExcelHelper.GetInstructionLines(fileLocation, ImportFileType.Incidents);

                    // The column names are looked up by exact text. A file missing any of them
                    // makes the DataRow indexer throw, which ends the whole import in the catch
                    // block.
                    foreach (var row in incidentToImport.Rows)
                    {
                        // The ImportDBO keeps the row's values after FormatString. It is what goes
                        // into the error sheet when the row is rejected, so a rejected row comes
                        // back in the shape it was uploaded in.
                        incident = (DataRow)row;
                        import = new ImportDBO
                        {
                            Description = this.FormatString(incident["Description"].ToString()),
                            Division = this.FormatString(incident["Category"].ToString()),
                            ReportedBy = this.FormatString(incident["Reported by"].ToString()),
                            CountryCode = this.FormatString(incident["Country code"].ToString()),
                            MobileNumber = this.FormatString(incident["Phone number"].ToString()),
                            Latitude = this.FormatString(incident["Latitude"].ToString()),
                            Longitude = this.FormatString(incident["Longitude"].ToString()),
                            AnonymouslyReported = this.FormatString(incident["Anonymously Reported"].ToString()),
                            Site = this.FormatString(incident["Site"].ToString()),
                            Created = this.FormatString(incident["Created"].ToString())
                        };

                        // Resetting here keeps an earlier row's message out of this row's Errors.
                        errorMeassges = new List<string>();

                        // The plus sign is added only to the ImportDBO copy. For example, "44"
                        // becomes "+44" and "+44" is unchanged, while an empty field becomes "+".
                        // The emptiness checks further on read the raw cell, so this prefix never
                        // makes a blank country code count as filled.
                        if (!import.CountryCode.StartsWith("+"))
                        {
                            import.CountryCode = "+" + import.CountryCode;
                        }

                        // Category, Site, Created, Reported by, Latitude and Longitude are
                        // mandatory. Description, Country code, Phone number and Anonymously
                        // Reported may be blank.
                        if (string.IsNullOrWhiteSpace(incident["Category"].ToString()) ||
                            string.IsNullOrWhiteSpace(incident["Site"].ToString()) ||
                            string.IsNullOrWhiteSpace(incident["Created"].ToString()) ||
                            string.IsNullOrWhiteSpace(incident["Reported by"].ToString()) ||
                            string.IsNullOrWhiteSpace(incident["Latitude"].ToString()) ||
                            string.IsNullOrWhiteSpace(incident["Longitude"].ToString()))
                        {
                            // Each rejection below follows the same pattern: add one message from
                            // IncidentErrors, join it into Errors, queue the row for the error
                            // sheet, and continue with the next row.
                            errorMeassges.Add(this.IncidentErrors["MISSING_MANDATORY_VALUES"]);
                            import.Errors = string.Join(",", errorMeassges);
                            ListOfInvalidIncidents.Add(import);
                            continue;
                        }

                        // The organisation is fetched again for every row. The Inactive check runs
                        // first, so the orgId == 0 branch is reached only when the fetched record
                        // is not Inactive.
                        var orgRepo = new OrganisationRepo(_connectionString);
                        var organisationDBO = await orgRepo.GetOrgById(orgId);
                        if (organisationDBO.Status == RecordStatus.Inactive)
                        {
                            errorMeassges.Add(this.IncidentErrors["INVALID_ORGANISATION"]);
                            import.Errors = string.Join(",", errorMeassges);
                            ListOfInvalidIncidents.Add(import);
                            continue;
                        }
                        else if (orgId == 0)
                        {
                            errorMeassges.Add(this.IncidentErrors["INVALID_ORGANISATION"]);
                            import.Errors = string.Join(",", errorMeassges);
                            ListOfInvalidIncidents.Add(import);
                            continue;
                        }
                        else
                        {
                            // The count and the limit are read again for every row. The comparison
                            // is >=, so with a limit of 100 a count of 99 passes and a count of
                            // 100 is rejected.
                            var incidentsCount = this._repo.GetCurrentMonthIncidentsCount(orgId);
                            var incidentLimit = this._repo.GetIncidentsPerMonthLimit(orgId);

                            if (incidentsCount >= incidentLimit)
                            {
                                // Organisation limits reached
                                errorMeassges.Add(this.IncidentErrors["INCIDENT_LIMITS_REACHED"]);
                                import.Errors = string.Join(",", errorMeassges);
                                ListOfInvalidIncidents.Add(import);
                                continue;
                            }

                            //Validating Longitude and Latitude
                            decimal latitudeValue, longitudeValue;
                            // Coordinates must parse as decimal in the current culture and must
                            // not equal zero. For example, "51.5" passes, while "0", "0.00" and
                            // "abc" are rejected. The same strings are converted again with
                            // Convert.ToDecimal when the incident is built, and that succeeds
                            // because this check has already passed.
                            if (!decimal.TryParse(incident["Latitude"].ToString().Trim(), out latitudeValue)
                                || !decimal.TryParse(incident["Longitude"].ToString().Trim(), out longitudeValue)
                                || latitudeValue == 0
                                || longitudeValue == 0)
                            {
                                errorMeassges.Add(this.IncidentErrors["INVALID_LATITUDE/LONGITUDE"]);
                                import.Errors = string.Join(",", errorMeassges);
                                ListOfInvalidIncidents.Add(import);

                                continue;
                            }

                            //Validating Division
                            var divisionId = new DivisionsRepo(_connectionString).GetDivisionIdByDivisionName(incident["Category"].ToString().Trim(), orgId);
                            // The lookup by name is scoped to orgId and returns 0 when no division
                            // matches the Category text.
                            if (divisionId == 0)
                            {
                                errorMeassges.Add(this.IncidentErrors["INVALID_INCIDENT_TYPE"]);
                                import.Errors = string.Join(",", errorMeassges);
                                ListOfInvalidIncidents.Add(import);
                                continue;
                            }

                            //Validating Location
                            var locationId = this._repo.GetLocationIdByLocationName(incident["Site"].ToString().Trim(), orgId);
                            // The Site text is matched the same way, and 0 means there is no
                            // location with that name in the organisation.
                            if (locationId == 0)
                            {
                                errorMeassges.Add(this.IncidentErrors["INVALID_SITE"]);
                                import.Errors = string.Join(",", errorMeassges);
                                ListOfInvalidIncidents.Add(import);
                                continue;
                            }

                            //Validating Date
                            DateTime createdDate;
                            // A Created value that does not parse does not reject the row. The
                            // incident date falls back to the current UTC time, so text like
                            // "soon" passes both the mandatory check and this one.
                            if (!DateTime.TryParse(incident["Created"].ToString().Trim(), out createdDate))
                                createdDate = DateTime.UtcNow;

                            //Validating Anonymously Reported
                            bool anonymous = false;

                            // Only the exact text "TRUE" sets the flag. Values such as "true",
                            // "Yes" or "1" leave it false, as a blank does.
                            if (!string.IsNullOrWhiteSpace(incident["Anonymously Reported"].ToString()))
                            {
                                if (incident["Anonymously Reported"].ToString().Trim() == "TRUE")
                                {
                                    anonymous = true;
                                }
                                else if (incident["Anonymously Reported"].ToString().Trim() == "FALSE")
                                {
                                    anonymous = false;
                                }
                            }

                            // Validating UserId
                            var userId = 0;
                            var usersRepo = new UsersRepo(_connectionString);

                            // The reporter is resolved in one of three ways. With no country code
                            // and no phone, an existing user is looked up by display name in the
                            // organisation. With both present, a user is inserted and linked. With
                            // only one of the two, the row is rejected.
                            if (string.IsNullOrWhiteSpace(incident["Country code"].ToString()) && string.IsNullOrWhiteSpace(incident["Phone number"].ToString()))
                            {
                                // A display name that matches no user gives 0, which the userId
                                // check below rejects.
                                userId = usersRepo.GeUserIdByUserDisplayName(incident["Reported by"].ToString().Trim(), orgId);
                            }
                            else if (!string.IsNullOrWhiteSpace(incident["Country code"].ToString()) && !string.IsNullOrWhiteSpace(incident["Phone number"].ToString()))
                            {
                                // The display name is also used as the first name, and the country
                                // code comes from the plus-prefixed copy.
                                var userObj = new UserDBO
                                {
                                    DisplayName = incident["Reported by"].ToString().Trim(),
                                    FirstName = incident["Reported by"].ToString().Trim(),
                                    CountryCode = import.CountryCode,
                                    MobileNumber = incident["Phone number"].ToString().Trim()
                                };

                                // The user id returned by the insert is then tied to the
                                // organisation, the site and the division. Each link is written
                                // before the division ownership check further down, so a row
                                // rejected there still leaves these records behind.
                                userId = usersRepo.InsertUser(userObj);
                                var userOrganisation = usersRepo.GetUserOrganisation(userId, orgId);
                                // A missing membership is created as verified, non-portal
                                // FieldStaff.
                                if (userOrganisation == null)
                                {
                                    userOrganisation = new UserOrganisationDBO
                                    {
                                        OrganisationId = orgId,
                                        UserId = userId,
                                        VerificationStatus = VerificationStatus.Verified,
                                        IsPortalUser = false,
                                        Role = Role.FieldStaff
                                    };

                                    userOrganisation.Id = usersRepo.InsertUserOrganisation(userOrganisation);
                                }

                                // The site link is inserted only when the lookup finds none for
                                // this user and location.
                                if (usersRepo.GetIncidentSiteByUserIdAndLocationId(userId, locationId) == null)
                                {
                                    usersRepo.InsertIncidentSites(locationId, userId);
                                }

                                var divsRepo = new DivisionsRepo(_conn);
                                // The division FieldStaff record is written without a prior
                                // lookup.
                                divsRepo.CreateDivisionFieldStaffForUserIdAndDivisionId(userId, divisionId, (int)Role.FieldStaff);

                            }
                            else
                            {
                                // Reached when exactly one of Country code and Phone number is
                                // filled, for example a phone number with a blank country code.
                                errorMeassges.Add(this.IncidentErrors["INVALID_COUNTRY_CODE/PHONE_NUMBER"]);
                                import.Errors = string.Join(",", errorMeassges);
                                ListOfInvalidIncidents.Add(import);
                                continue;
                            }

                            // Zero here comes from a failed display-name lookup in the first
                            // branch.
                            if (userId == 0)
                            {
                                errorMeassges.Add(this.IncidentErrors["INVALID_USER"]);
                                import.Errors = string.Join(",", errorMeassges);
                                ListOfInvalidIncidents.Add(import);
                                continue;
                            }

                            // The division is loaded again by id, and both a missing record and
                            // one owned by another organisation reject the row.
                            var division = new DivisionsRepo(_connectionString).GetDivisionById(divisionId, null);
                            if (division == null || division.OrganisationId != orgId)
                            {
                                errorMeassges.Add(this.IncidentErrors["INVALID_DIVISION"]);
                                import.Errors = string.Join(",", errorMeassges);
                                ListOfInvalidIncidents.Add(import);
                                continue;
                            }

                            //Create Incident
                            var tempIncident = new IncidentDBO()
                            {
                                UserId = userId,
                                OwnerId = userId,
                                DivisionId = divisionId,
                                LocationId = locationId,
                                OrganisationId = orgId,
                                IncidentDateTime = createdDate,
                                Location = incident["Site"].ToString().Trim(),
                                IncidentDescription = incident["Description"].ToString().Trim() ?? string.Empty,
                                IncidentStatusId = (int)initialIncidentStatus,
                                Latitude = Convert.ToDecimal(incident["Latitude"].ToString().Trim()),
                                Longitude = Convert.ToDecimal(incident["Longitude"].ToString().Trim()),
                                AnonymouslyReported = anonymous,
                                CanEscalated = false
                            };

                            // Any positive EscalateAfter marks the incident as escalatable, while
                            // null or 0 leaves CanEscalated false.
                            if (division.EscalateAfter != null && (int)division.EscalateAfter > 0)
                            {
                                tempIncident.CanEscalated = true;
                            }

                            // When the division does not allow anonymous reporting, the stored
                            // flag is forced to false whatever the row said. The local anonymous
                            // value is left as it was.
                            if (division.AnonymousReporting == true)
                            {
                                tempIncident.AnonymouslyReported = tempIncident.AnonymouslyReported;
                            }
                            else
                            {
                                tempIncident.AnonymouslyReported = false;
                            }

                            // The short code feeds the ticket UID, which must be set before
                            // CreateIncident, and CreateIncident returns the new id that every
                            // later step keys on.
                            var shortCode = _repo.GetShortCodeByOrgId(tempIncident);
                            tempIncident.IncidentUid = await GenerateTicketUidAsync((int)tempIncident.OrganisationId, shortCode);
                            tempIncident.Id = _repo.CreateIncident(tempIncident);
                            // The date is cleared only on the in-memory object after the insert,
                            // so the incidents returned in the response carry a null
                            // IncidentDateTime.
                            tempIncident.IncidentDateTime = null;

                            // Incident CheckList Details
                            var questions = incidentToImport.Columns.Cast<DataColumn>().Where((column) => column.ColumnName.Contains("Question"))
                                .Select((column) => column.ColumnName).ToList();
                            // Question and answer columns are picked by name in column order and
                            // paired by position. Zip stops at the shorter list, so with
                            // Question1, Answer1, Question2, Answer2 and Question3 the pairs are
                            // Q1/A1 and Q2/A2, and Question3 is ignored.
                            var answers = incidentToImport.Columns.Cast<DataColumn>().Where((column) => column.ColumnName.Contains("Answer"))
                                .Select((column) => column.ColumnName).ToList();


                            var zipQA = questions.Zip(answers, (Q, A) => new { Questions = Q, Answers = A });
                            var incidentCheckList = new List<CheckListDetails>();

                            foreach (var qa in zipQA)
                            {
                                // A pair counts only when both cells are filled in this row.
                                if (!string.IsNullOrWhiteSpace(incident[qa.Questions].ToString()) && !string.IsNullOrWhiteSpace(incident[qa.Answers].ToString()))
                                {
                                    // The question text is matched to a checklist item of the
                                    // incident's division. When no item matches, the lookup gives
                                    // 0 and the answer is skipped without rejecting the row.
                                    var checkListId = new DivisionsRepo(_connectionString).GetCheckListIdByQuestion(incident[qa.Questions].ToString().Trim(), (int)tempIncident.DivisionId);
                                    if (checkListId != 0)
                                    {
                                        var checkList = new CheckListDetails
                                        {
                                            CheckListId = checkListId,
                                            Answer = incident[qa.Answers].ToString().Trim()
                                        };

                                        incidentCheckList.Add(checkList);
                                    }
                                }
                            }

                            tempIncident.CheckListData = incidentCheckList;
                            // The list assigned just above is never null, so this block runs even
                            // when no pair matched and the list is empty.
                            if (tempIncident.CheckListData != null)
                            {
                                foreach (CheckListDetails item in tempIncident.CheckListData)
                                {
                                    // The incident id exists only after CreateIncident, which is
                                    // why the checklist answers are stamped here rather than when
                                    // they are built.
                                    item.IncidentId = tempIncident.Id;
                                }

                                new DivisionsRepo(_connectionString).CreateCheckListResponse(tempIncident.CheckListData);
                            }

                            // Recording Incident Created activity
                            var user = anonymous ? string.Empty : incident["Reported by"].ToString().Trim();
                            // The organisation name is needed for the activity text, so the
                            // organisation is fetched once more through the _conn connection.
                            var organisation = new OrganisationDBO();
                            organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                            var organisationName = organisation.OrganisationName;
                            // The UID read back from the stored incident is passed as StatusUID.
                            var incidentStatus = this._repo.GetIncidentStatusAndUID((int)tempIncident.Id).IncidentUid;
                            // The parameters use the row's own anonymous flag rather than the
                            // division-adjusted flag on the incident. When the row says TRUE, the
                            // reporter name is blanked in the activity even if the incident itself
                            // was stored as not anonymous.
                            var additionalActivityParam = new { User = user, StatusUID = incidentStatus, OrgName = organisationName, Anonymous = anonymous };

                            // The activity is recorded against the resolved userId even when the
                            // reporter is shown as anonymous.
                            this.InsertIncidentActivity(tempIncident.Id, orgId, ActivityType.INCIDENT_CREATION, userId, additionalActivityParam);

                            //Inserting Cron tasks to queue
                            tempIncident.ImageCount = tempIncident.ImageCount ?? 0;
                            // Counts left unset become 0, so the sum below is never null. With no
                            // media it is 0 + 0 + 0 = 0.
                            tempIncident.AudioCount = tempIncident.AudioCount ?? 0;
                            tempIncident.VideoCount = tempIncident.VideoCount ?? 0;

                            // This total decides which email path runs: the per-contact email
                            // records need a value above 0, while the immediate email crons below
                            // need exactly 0.
                            int? attachmentCount = tempIncident.ImageCount + tempIncident.VideoCount + tempIncident.AudioCount;
                        
                            // Both queue calls take the new incident id, and the duplicate check
                            // is also given the organisation.
                            AddNewIncidentEventToQueue(tempIncident.Id, attachmentCount);
                            AddDuplicateIncidentEventToQueue(tempIncident.Id, orgId);
                            
                            // For each cron setting of the division, contacts are gathered by
                            // notification type. The user ids are de-duplicated, so contacts 5, 5
                            // and 7 give two records. Email records are built only when the
                            // incident has attachments, and a type that matches no case adds
                            // nothing.
                            var incidentEventCronDetails = new List<IncidentEventCronDBO>();
                            _repo.GetCronDetails((int)tempIncident.DivisionId).ForEach(cron =>
                            {
                                var notificationCrons = new List<CronInfo>();
                                switch (cron.NotificationTypeId)
                                {
                                    case (int)EscalateNotificationType.push_notification:
                                        notificationCrons = _repo.GetImmediateNotifDetails((int)tempIncident.DivisionId, (int)EscalateNotificationType.push_notification);
                                        if (notificationCrons.Any())
                                        {
                                            var incidentContactIDs = notificationCrons.Select(a => a.UserId).Distinct().ToList();
                                            foreach (var incidentContactId in incidentContactIDs)
                                            {
                                                var incidentCron = new IncidentEventCronDBO()
                                                {
                                                    IncidentId = tempIncident.Id,
                                                    OrganisationId = orgId,
                                                    UserOrganisationId = incidentContactId,
                                                    NotificationType = EscalateNotificationType.push_notification
                                                };

                                                incidentEventCronDetails.Add(incidentCron);
                                            }
                                        }
                                        break;
                                    case (int)EscalateNotificationType.email:
                                        // Check for attachment count
                                        if (attachmentCount > 0)
                                        {
                                            notificationCrons = _repo.GetImmediateNotifDetails((int)tempIncident.DivisionId, (int)EscalateNotificationType.email);
                                            if (notificationCrons.Any())
                                            {
                                                var incidentContactIDs = notificationCrons.Select(a => a.UserId).Distinct().ToList();
                                                foreach (var incidentContactId in incidentContactIDs)
                                                {
                                                    var incidentCron = new IncidentEventCronDBO()
                                                    {
                                                        IncidentId = tempIncident.Id,
                                                        OrganisationId = orgId,
                                                        UserOrganisationId = incidentContactId,
                                                        NotificationType = EscalateNotificationType.email,
                                                        IncidentAttachmentCount = (int)attachmentCount
                                                    };

                                                    incidentEventCronDetails.Add(incidentCron);
                                                }
                                            }
                                        }
                                        break;
                                    case (int)EscalateNotificationType.whats_app:
                                        notificationCrons = _repo.GetImmediateNotifDetails((int)tempIncident.DivisionId, (int)EscalateNotificationType.whats_app);
                                        if (notificationCrons.Any())
                                        {
                                            var incidentContactIDs = notificationCrons.Select(a => a.UserId).Distinct().ToList();
                                            foreach (var incidentContactId in incidentContactIDs)
                                            {
                                                var incidentCron = new IncidentEventCronDBO()
                                                {
                                                    IncidentId = tempIncident.Id,
                                                    OrganisationId = orgId,
                                                    UserOrganisationId = incidentContactId,
                                                    NotificationType = EscalateNotificationType.whats_app
                                                };

                                                incidentEventCronDetails.Add(incidentCron);
                                            }
                                        }
                                        break;

                                    case (int)EscalateNotificationType.sms:
                                        notificationCrons = _repo.GetImmediateNotifDetails((int)tempIncident.DivisionId, (int)EscalateNotificationType.sms);
                                        if (notificationCrons.Any())
                                        {
                                            var incidentContactIDs = notificationCrons.Select(a => a.UserId).Distinct().ToList();
                                            foreach (var incidentContactId in incidentContactIDs)
                                            {
                                                var incidentCron = new IncidentEventCronDBO()
                                                {
                                                    IncidentId = tempIncident.Id,
                                                    OrganisationId = orgId,
                                                    UserOrganisationId = incidentContactId,
                                                    NotificationType = EscalateNotificationType.sms
                                                };

                                                incidentEventCronDetails.Add(incidentCron);
                                            }
                                        }
                                        break;
                                   
                                }
                            });

                            // The immediate lists are fetched by channel. The email list is loaded
                            // only when the attachment total is 0, and otherwise the event reports
                            // CronCountEmail as 0 and no email keys are added.
                            var pushCrons = _repo.GetImmediateNotifDetails((int)tempIncident.DivisionId, (int)EscalateNotificationType.push_notification);
                            List<CronInfo> emailCrons = null;
                            if (attachmentCount == 0)
                            {
                                emailCrons = _repo.GetImmediateNotifDetails((int)tempIncident.DivisionId, (int)EscalateNotificationType.email);
                            }
                            var whatsAppCrons = _repo.GetImmediateNotifDetails((int)tempIncident.DivisionId, (int)EscalateNotificationType.whats_app);
                            var smsCrons = _repo.GetImmediateNotifDetails((int)tempIncident.DivisionId, (int)EscalateNotificationType.sms);

                            // The event is a flat key/value bag. The counts tell the consumer how
                            // many numbered key groups to read for each channel.
                            var immediateEvent = new Event(Events.ESCALATE_NOTIFICATION.ToString());
                            immediateEvent.Add("CronCountPush", pushCrons.Count);
                            if (emailCrons != null)
                                immediateEvent.Add("CronCountEmail", emailCrons.Count);
                            else
                                immediateEvent.Add("CronCountEmail", 0);
                            immediateEvent.Add("CronCountWhatsapp", whatsAppCrons.Count);
                            immediateEvent.Add("CronCountSMS", smsCrons.Count);
                            immediateEvent.Add("IsImmediate", "Yes");

                            // One CronDiffDBO is reused for every channel. Each pass overwrites
                            // its master id and time, inserts a new immediate escalation cron, and
                            // copies the returned id into the event before the next pass
                            // overwrites it.
                            var escalatedCron = new CronDiffDBO();
                            for (int i = 0; i < pushCrons.Count; i++)
                            {
                                // The keys are numbered from 1 for each channel, so two push crons
                                // give IncidentID1Push and IncidentID2Push, each with matching
                                // UID, UserID, type and cron-id keys.
                                immediateEvent.Add("IncidentID" + (i + 1) + "Push", tempIncident.Id);
                                immediateEvent.Add("IncidentUID" + (i + 1) + "Push", tempIncident.IncidentUid);
                                immediateEvent.Add("UserID" + (i + 1) + "Push", pushCrons[i].UserId);
                                escalatedCron.EscalatedMasterId = pushCrons[i].EscalatedMasterId;
                                escalatedCron.NotificationTime = pushCrons[i].NotificationTime;
                                escalatedCron.EscalateCronId = _repo.InsertEscaltedCron(escalatedCron, (int)tempIncident.Id, EscalateType.Immediate);
                                immediateEvent.Add("EscalateCronType" + (i + 1) + "Push", EscalateType.Immediate.ToString());
                                immediateEvent.Add("EscalateCronID" + (i + 1) + "Push", escalatedCron.EscalateCronId);
                            }

                            if (emailCrons != null)
                            {
                                for (int i = 0; i < emailCrons.Count; i++)
                                {
                                    immediateEvent.Add("IncidentID" + (i + 1) + "Email", tempIncident.Id);
                                    immediateEvent.Add("IncidentUID" + (i + 1) + "Email", tempIncident.IncidentUid);
                                    // Email entries take UserIds where the other channels take
                                    // UserId. They carry an attachmentCount key in place of
                                    // EscalateCronType, and the email list only exists when the
                                    // total is 0, so that key is always 0.
                                    immediateEvent.Add("UserID" + (i + 1) + "Email", emailCrons[i].UserIds);
                                    escalatedCron.EscalatedMasterId = emailCrons[i].EscalatedMasterId;
                                    escalatedCron.NotificationTime = emailCrons[i].NotificationTime;
                                    escalatedCron.EscalateCronId = _repo.InsertEscaltedCron(escalatedCron, (int)tempIncident.Id, EscalateType.Immediate);
                                    immediateEvent.Add("EscalateCronID" + (i + 1) + "Email", escalatedCron.EscalateCronId);
                                    immediateEvent.Add("attachmentCount" + (i + 1) + "Email", attachmentCount.Value);
                                }
                            }

                            for (int i = 0; i < whatsAppCrons.Count; i++)
                            {
                                immediateEvent.Add("IncidentID" + (i + 1) + "Whatsapp", tempIncident.Id);
                                immediateEvent.Add("IncidentUID" + (i + 1) + "Whatsapp", tempIncident.IncidentUid);
                                immediateEvent.Add("UserID" + (i + 1) + "Whatsapp", whatsAppCrons[i].UserId);
                                escalatedCron.EscalatedMasterId = whatsAppCrons[i].EscalatedMasterId;
                                escalatedCron.NotificationTime = whatsAppCrons[i].NotificationTime;
                                escalatedCron.EscalateCronId = _repo.InsertEscaltedCron(escalatedCron, (int)tempIncident.Id, EscalateType.Immediate);
                                immediateEvent.Add("EscalateCronID" + (i + 1) + "Whatsapp", escalatedCron.EscalateCronId);
                                immediateEvent.Add("EscalateCronType" + (i + 1) + "Whatsapp", EscalateType.Immediate.ToString());
                            }

                            for (int i = 0; i < smsCrons.Count; i++)
                            {
                                immediateEvent.Add("IncidentID" + (i + 1) + "SMS", tempIncident.Id);
                                immediateEvent.Add("IncidentUID" + (i + 1) + "SMS", tempIncident.IncidentUid);
                                immediateEvent.Add("UserID" + (i + 1) + "SMS", smsCrons[i].UserId);
                                escalatedCron.EscalatedMasterId = smsCrons[i].EscalatedMasterId;
                                escalatedCron.NotificationTime = smsCrons[i].NotificationTime;
                                escalatedCron.EscalateCronId = _repo.InsertEscaltedCron(escalatedCron, (int)tempIncident.Id, EscalateType.Immediate);
                                immediateEvent.Add("EscalateCronID" + (i + 1) + "SMS", escalatedCron.EscalateCronId);
                                immediateEvent.Add("EscalateCronType" + (i + 1) + "SMS", EscalateType.Immediate.ToString());
                            }

                            LogInfo("Pushing Immediate Notifications object to NSQ ", null, "ImportIncidents");
                            LogInfo("NotificationObject: {@Object}", immediateEvent, "ImportIncidents");

                            // One message carries the immediate notifications of every channel for
                            // this incident.
                            NsqHelper.AddToNSQ(immediateEvent, ConfigurationManager.AppSettings["ESCALATE_NOTIFICATION_TOPIC_NAME"], true);

                            // The incident is recorded as imported only after all of its records
                            // and queue messages are written.
                            ListOfValidIncidents.Add(tempIncident.Id, tempIncident);

                            //Dynamics
                            var integrationsRepo = new IntegrationsRepo(_conn);
                            var dynamicsOrgId = new List<int>() { (int)tempIncident.OrganisationId };

                            // Integrations are fetched for this organisation, and only the status
                            // of the first result decides whether the incident is sent on.
                            List<IntegrationsDBO> integrationsResult = integrationsRepo.GetIntegrations(dynamicsOrgId);
                            if (integrationsResult != null && integrationsResult.Count > 0 && integrationsResult[0].Status == RecordStatus.Active)
                            { // dynamics

                                this._logger.Debug("Pushing message into the dynamics queue.");

                                Event IncidentInfo = new Event(Events.NEW_INCIDENT.ToString());

                                IncidentInfo.Add("IncidentID", tempIncident.Id);

                                LogInfo("Pushing New Incident Notification object to NSQ ", null, "ImportIncidents");
                                LogInfo("NotificationObject: {@Object}", IncidentInfo, "ImportIncidents");

                                // The topic message carries only the incident id. The organisation
                                // passed with it comes from _currentUserDetails, not from the
                                // orgId parameter.
                                NsqHelper.AddToNSQ(IncidentInfo, ConfigurationManager.AppSettings["DYNAMICS_INTEGRATION_TOPIC_NAME"], false, _currentUserDetails.OrgId);
                            }
                        }
                    }
                }

                response.Status = ResponseStatus.Success;

                // Stays null when every row passed, and that null is what makes the final status
                // Success.
                string exportFileLocation = null;

                // Rejected rows from every file go into one sheet named ImportTickets_ plus a new
                // GUID plus .csv under INCIDENTS_IMPORTS_FOLDER. Its directory is created first so
                // the write cannot fail on a missing folder.
                if (ListOfInvalidIncidents != null && ListOfInvalidIncidents.Count > 0)
                {
                    var invalidIncidentsDataTable = ConvertIncidentsithErrorsToDataTable(ListOfInvalidIncidents);
                    exportFileLocation = Path.Combine(ConfigurationManager.AppSettings["INCIDENTS_IMPORTS_FOLDER"], $"{"ImportTickets_"}{Guid.NewGuid()}{".csv"}");
                    var tempLocation = HttpContext.Current.Server.MapPath(Path.Combine("~", exportFileLocation));
                    Directory.CreateDirectory(Path.GetDirectoryName(tempLocation));
                    // The instruction lines at the top of the sheet are those of the last file
                    // read.
                    ExcelHelper.WriteDataToCSVWithInstruction(invalidIncidentsDataTable, tempLocation, instructionLines);

                    // Uploading exported file to S3 server
                    AttachmentsHelper.UploadFileToS3(tempLocation, exportFileLocation);
                }

                // Any rejected row turns the status to Error even though the rows that passed were
                // created. For example, with 10 rows and 2 rejected, 8 incidents are returned
                // along with the sheet path and status Error.
                if (exportFileLocation != null)
                    response.Status = ResponseStatus.Error;
                else
                    response.Status = ResponseStatus.Success;

                // Data is filled in on both outcomes, so a caller gets the created incidents
                // together with a null FilePath when nothing was rejected.
                response.Data = new BaseResponseData
                {
                    ListOfIncidentsImported = ListOfValidIncidents,
                    ExportResponse = new ExportResponse
                    {
                        FilePath = exportFileLocation
                    }
                };
            }
            catch (Exception exc)
            {
                // Any throw, such as a missing column, loses the valid-list and
                // error-sheet data, though earlier rows stay created.
                response.Status = ResponseStatus.Error;
                // Only a generic message reaches the caller, and the exception itself goes to the
                // log.
                response.Message = "An unexpected error occurred.";
                LogError(exc, null, "ImportIncidents");
            }

            // Each path that does not return early ends here, with the status set by the end of
            // the import or by the catch block.
            return response;
        }
    }
}
