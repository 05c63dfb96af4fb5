/*
 * Creates a ticket in one pass over the shared `_conn`, returning the response as soon as a check
 * fails. First it validates the input, resolves the category and the reporter, and reads the
 * organisation's ticket page flags, which decide whether an assignee is mandatory, whether default
 * assignees apply and whether the signed-in user is added to PendingWith. The category's
 * escalation masters are then copied per assignee, and the defaults, the open status and a UID are
 * set. The row, assignees, assets, checklists, escalations, notifications and task links are
 * written inside a MySqlTransaction. After the commit come FIR creation, queue events, the
 * activity, the audit log and the history. Any exception rolls back an uncommitted transaction and
 * returns Error, and `finally` always closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.POIFS.Properties;
using System.Collections.Concurrent;
using System.Web.SessionState;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        #region Create Incident
        /// <summary>
        /// Creates incident through V2 API
        /// </summary>
        /// <param name="incident">Incident details</param>
        /// <returns>Creation Success/Failure response</returns>
        public async Task<BaseResponse> CreateIncident(IncidentDBO incident)
        {
            // Starts as Fail, so every early return that leaves Status alone reports failure; only
            // the final step sets Success.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch can reach it. It stays null until
            // BeginTransaction and is set back to null after Commit, so the catch only rolls back
            // uncommitted work.
            MySqlTransaction transaction = null;

            try
            {
                // Opened once for the whole call. The OrganisationRepo and IntegrationsRepo built
                // on `_conn` use this open connection, and `finally` closes it on every path,
                // early returns included.
                _conn.Open();
                //Validate Incident model
                int reportingUserId;
                // Besides checking the category, the site and the coordinates, the call yields the
                // reporting user: the ticket's UserId, or else the signed-in user.
                if (!ValidateIncidentFields(incident, response, out reportingUserId))
                {
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                //Check if division details are provided and if provided convert them into id of division
                var division = GetAndValidateDivision(incident, response);
                // The helper has already written the message and BadRequest, and on success it has
                // stored the resolved id in incident.DivisionId.
                if (division == null)
                    return response;

                //Check if anyone is assigned to the incident, else set normal user as reporter and assigned user
                if (!ValidateAndSetAssignment(incident, response))
                {
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }
                // Overwrites UserId with the reporting user and fills OwnerId only when the caller
                // left it null.
                CreateOrGetReportingUser(incident, reportingUserId);

                //If Organisation id is not specified, get from current user session
                incident.OrganisationId = incident.OrganisationId ?? _currentUserDetails.OrgId;

                //Get incident details from database
                var incidentOrgStatuses = _repo.GetIncidentStatusesByOrgId((int)incident.OrganisationId);

                //If no statuses found we should not proceed further
                if (!incidentOrgStatuses.Any())
                {
                    // Unlike the validation failures, this return leaves HttpStatusCode unset and
                    // Status as Fail.
                    response.Message = $"No Incident Statuses found for the requested organisation.";
                    return response;
                }
                // The id of the "Tickets" module selects which page-flag entry applies below. It
                // also keys the default-assignee lookup and the PendingWith step.
                var ticketModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Tickets");

                var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(incident.OrganisationId.Value);
                // PageFlags is a JSON array of objects. Each object is read as a loose key/value
                // map, so values arrive as JSON tokens or primitives rather than typed fields.
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
                // Every flag starts false and stays false when the Tickets entry or its key is
                // missing, or when the value does not parse as a bool.
                var addPendingWithUsers = false;
                var ticketCreationAssignToMandatory = false;
                bool enableCreateFirFromTickets = false;
                bool hasPendingWithTicketStatuses = false;

                // Convert.ToInt32 accepts the JSON number whatever numeric type it was read as.
                // For example, an entry {"mimetoModuleId": 5, "AddPendingWithUsers": true} is
                // chosen when ticketModuleId is 5, and its true value reads back as "True", which
                // bool.TryParse accepts.
                var ticketPageFlags = pageFlags.FirstOrDefault(p =>
                    p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == ticketModuleId);

                if (ticketPageFlags != null)
                {
                    if (ticketPageFlags.ContainsKey("AddPendingWithUsers") &&
                        bool.TryParse(ticketPageFlags["AddPendingWithUsers"]?.ToString(), out var addPendingValue))
                    {
                        addPendingWithUsers = addPendingValue;
                    }

                    if (ticketPageFlags.ContainsKey("TicketCreationAssignToMandatory"))
                    {
                        if (bool.TryParse(ticketPageFlags["TicketCreationAssignToMandatory"]?.ToString(), out var assignToMandatory))
                        {
                            ticketCreationAssignToMandatory = assignToMandatory;
                        }
                    }

                    if (ticketPageFlags.ContainsKey("EnableCreateFirFromTickets"))
                    {
                        if (bool.TryParse(ticketPageFlags["EnableCreateFirFromTickets"]?.ToString(), out var enableCreateFir))
                        {
                            enableCreateFirFromTickets = enableCreateFir;
                        }
                    }

                    if(ticketPageFlags.ContainsKey("PendingWithTicketStatuses"))
                    {
                        var ticketStatuses = ticketPageFlags["PendingWithTicketStatuses"];

                        if(ticketStatuses != null)
                        {
                            // Only whether the array has any entries matters here: [3, 4] sets the
                            // flag, while [] or null leaves it false. The list itself is not kept.
                            var statusList = JsonConvert.DeserializeObject<List<int>>(ticketStatuses.ToString());
                            if(statusList != null && statusList.Any())
                            {
                                hasPendingWithTicketStatuses = true;
                            }
                        }
                    }

                }

                // A ticket has an assignee when the single AssignedToID is set or AssignedToUsers
                // has at least one id.
                var hasTicketAssignee = (incident.AssignedToID != null || ((incident.AssignedToUsers != null) && incident.AssignedToUsers.Count > 0));

                if (ticketCreationAssignToMandatory && !hasTicketAssignee)
                {
                    response.Message = "Ticket assignee is mandatory.";
                    return response;
                }

                if (!hasTicketAssignee)
                {
                    if (incident.OrganisationId != null)
                    {
                       // With no assignee and no mandatory rule, the organisation's default
                       // assignees for the Tickets module are used. If there are none, the ticket
                       // goes on unassigned.
                       var assignedToUsers = this._repo.GetDefaultAssignedUsersFromPreferences((int)incident.OrganisationId, ticketModuleId);

                        if (assignedToUsers != null && assignedToUsers.Count > 0)
                        {
                            incident.AssignedToUsers = assignedToUsers;
                        }
                    }
                    else
                    {
                        response.Message = "No Organisation found for given orgId";
                        return response;
                    }

                }

                // Holds the single assignee and the list together, not de-duplicated here.
                // AssignUsersToIncident removes duplicates later, but the escalation rows below
                // get one row per list entry.
                List<int> assigneeIds = new List<int>();

                if (incident.AssignedToID != null)
                {
                    assigneeIds.Add((int)incident.AssignedToID);
                }
                if (incident.AssignedToUsers != null && incident.AssignedToUsers.Count > 0)
                {
                    assigneeIds.AddRange(incident.AssignedToUsers);
                }

                //Fetch escalate records by division
                IncidentReporter.DAL.Repositories.DivisionsRepo repo2 = new DAL.Repositories.DivisionsRepo(_connectionString);
                // Reads the escalation masters of the resolved category. Each one then has its
                // notification types loaded by its ParentUuid before any rows are copied.
                List<EscalateDBO> escalateData = repo2.GetEscalateRecordsByDivisionId((int)division.Id);

                // Fetch the notification type IDs
                foreach (var item in escalateData)
                {
                    item.NotificationTypeIds = repo2.GetEscalateNotificationTypeByUUID(item.ParentUuid);
                }

                // For each escalate item, if it has AssignedToNotification enabled,
                // insert both email-based (parent UUID) and assignee-based (child UUID) records
                foreach (var item in escalateData)
                {
                    // Rows are copied only for masters with AssignedToNotification and only when
                    // at least one assignee exists. For example, assignees [7, 9] with type "2"
                    // enabled give one e-mail row with UserIds "7, 9" plus per-assignee rows for 7
                    // and for 9.
                    if (item.AssignedToNotification && assigneeIds.Count > 0)
                    {
                        // Email-based escalation - insert once with the parent UUID (with all assignee IDs joined)
                        // Only insert email notification if type 2 is enabled in the NotificationTypeIds
                        int emailNotificationTypeId = 2;
                        if (item.NotificationTypeIds.Contains(emailNotificationTypeId.ToString()))
                        {
                            var emailEscalate = new EscalateDBO
                            {
                                DivisionId = item.DivisionId,
                                Days = item.Days,
                                Hrs = item.Hrs,
                                Min = item.Min,
                                UserIds = string.Join(", ", assigneeIds), // All assignee IDs joined with commas
                                NotificationTypeIds = item.NotificationTypeIds,
                                ParentUuid = item.ParentUuid, // Email uses parent UUID
                                AssignedToNotification = item.AssignedToNotification
                            };
                            repo2.InsertEscalateMasterForEmailDivision(emailEscalate);
                        }

                        // Assignee-based Email escalation - insert one record per assignee with child UUID (UserId field set)
                        foreach (var assigneeId in assigneeIds)
                        {
                            var emailAssigneeEscalate = new EscalateDBO
                            {
                                DivisionId = item.DivisionId,
                                Days = item.Days,
                                Hrs = item.Hrs,
                                Min = item.Min,
                                UserId = assigneeId, // Single assignee ID - this marks it as assignee-based escalation for looping
                                NotificationTypeIds = item.NotificationTypeIds,
                                ParentUuid = item.ParentUuid, // Used as child UUID for tracking
                                AssignedToNotification = item.AssignedToNotification
                            };
                            // The per-assignee rows are written whether or not type 2 is enabled.
                            // Only the joined e-mail row depends on that type.
                            repo2.InsertEscalateMasterForDivision(emailAssigneeEscalate);
                        }
                    }
                }

                //Populate missing fields in Incident
                ApplyDefaultsToIncident(incident, division);

                //Set Incident Status to Open
                incident.IncidentStatusId = incidentOrgStatuses
                    .Where(status => status.Position == 1)
                    .Select(status => status.Id)
                    .FirstOrDefault();

                //Set Incident Status Position to 1
                incident.IncidentStatusPosition = 1;

                //Set Image,Audio,Video and File Count
                incident.ImageCount = incident.ImageCount ?? 0;
                // Nulls become 0 so the `.Value` reads below cannot throw. For example, 2 images
                // and 1 file give a filesCount of 3, and any non-zero count drops the immediate
                // e-mail channel in SendImmediateNotifications.
                incident.AudioCount = incident.AudioCount ?? 0;
                incident.VideoCount = incident.VideoCount ?? 0;
                incident.FileCount = incident.FileCount ?? 0;
                var filesCount = incident.ImageCount.Value + incident.AudioCount.Value +
                                        incident.VideoCount.Value + incident.FileCount.Value;

                //Generate Incident Unique Id
                var shortCodes = _repo.GetShortCodeByOrgId(incident);
                // The UID is built before the transaction starts. The same shortCodes are reused
                // if a FIR is created later.
                incident.IncidentUid = await GenerateTicketUidAsync((int)incident.OrganisationId, shortCodes);

                // Starts only after all the reads and checks above, so a failed check never leaves
                // a transaction open.
                transaction = _conn.BeginTransaction();

                var incidentId = PersistIncidentRecord(incident);
                // Later steps (assignees, assets, checklists, crons, task links) all key their
                // rows by incident.Id, so it must be set here.
                incident.Id = incidentId;

                SendInformToIncidentNotification(incident);

                //Assign Users to Incident
                AssignUsersToIncident(incident);

                // Add the currently logged-in user to PendingWith if configured (with status check)
                if (addPendingWithUsers)
                {
                    // Adds the signed-in user to PendingWith. The third argument tells whether the
                    // organisation lists any PendingWith statuses, and the result is saved
                    // straight to the ticket.
                    incident.PendingWith = AddPendingWithUser(incident, ticketModuleId, hasPendingWithTicketStatuses);
                    _repo.UpdatePendingWithOfTickets(incident);
                }

                //Attach Uploaded Assets to the Incident
                AttachAssetsToIncident(incident);

                //Save incident Check Lists if submitted
                SaveCheckListResponses(incident);

                //Schedule Escalations for Incident
                ScheduleIncidentEscalations(incident, division);

                //Send Notifications for Incident
                SendImmediateNotifications(incident, division, filesCount);

				// Associate the created incident with tasks
				if (incident.TaskIds != null && incident.TaskIds.Count > 0)
				{
					await _repo.InsertIncidentAssociatedTasks((int)incident.Id, incident.IncidentUid, incident.TaskIds, _currentUserDetails.CurentUserId);
				}

                transaction.Commit();
                // Cleared so an exception in the steps below never calls Rollback on a committed
                // transaction. From here on, a failure returns Error even though the ticket
                // exists.
                transaction = null;

                // Create FIR if Enable Create FIR is true and Incident Severity is High
                if (enableCreateFirFromTickets && incident.Severity != null && incident.Severity == Severity.Major)
                {
                    // Before the FIR is raised, the ticket's description is replaced by the
                    // checklist answer to the "Description" question.
                    incident.IncidentDescription = this._repo.GetChecklistAnswersByQuestion("Description", (int)incident.Id);
                    await CreateFirBasedOnTicketDetails(incident, shortCodes);
                }

                if (division.WhatsAppToAppUsers == true)
                {
                    AddNewIncidentWhatsapptoAppusersEventToQueue(incident.Id);
                }

                AddDuplicateIncidentEventToQueue(incident.Id, (int)incident.OrganisationId);
                
                // Publish integration event to EventQueue for async processing
                EnqueueIntegrationEvent(incident.Id);

                var userName = string.Empty;
                var isLoggedInUserReporter = true;

                // ApplyDefaultsToIncident turns a null flag into false. A named report records the
                // signed-in user's name with IsLoggedInUserReporter false; an anonymous one keeps
                // an empty name and true.
                if (incident.AnonymouslyReported == false)
                {
                    var usersRepo = new UsersRepo(_connectionString);
                    userName = usersRepo.GetUserNameById(_currentUserDetails.CurentUserId);
                    isLoggedInUserReporter = false;
                }

                var organisationRepo = new OrganisationRepo(_connectionString);
                // Reads the signed-in user's organisation name, not the name of
                // incident.OrganisationId.
                var organisationName = organisationRepo.GetOrganisationName(_currentUserDetails.OrgId);
                var activityText = new
                {
                    UserName = userName,
                    TicketUID = incident.IncidentUid,
                    OrganisationName = organisationName,
                    IsLoggedInUserReporter = isLoggedInUserReporter
                };

                InsertIncidentActivity((int)incident.Id, _currentUserDetails.OrgId,
                ActivityType.INCIDENT_CREATION
                , _currentUserDetails.CurentUserId
                , activityText, false);

                // Reloads the stored row to get the joined names (site, category, department,
                // assignee) that the audit entry needs.
                var incidentRecord = _repo.GetIncidentById((int)incident.Id);

                incidentRecord.AssetsInvolved = string.Join(", ", _repo.GetAssetInvolvedByIncidentId(incident.Id));

                string usersString = null;
                if (incident.Users != null && incident.Users.Count > 0)
                {
                    var usersRepoObj = new UsersRepo(_connectionString);
                    var usersList = usersRepoObj.GetUserNameByIds(incident.Users);
                    usersString = string.Join(", ", usersList);
                }

                var auditLogObject = new AuditLogTicketDTO
                {
                    Uid = incidentRecord.IncidentUid,
                    Site = incidentRecord.LocationName, //Areas
                    Category = incidentRecord.DivisionName, //Divisions
                    Department = incidentRecord.DepartmentName, //Department
                    Severity = incidentRecord.Severity.ToString(),
                    DueDate = incidentRecord.DueDate.HasValue ? incidentRecord.DueDate.Value.ToString("dd-MMM-yyyy") : string.Empty,
                    ReportedBy = incidentRecord.ReportedBy,
                    AssignedTo = incidentRecord.AssignedToName,
                    UsersInvolved = usersString,
                    OthersInvolved = incidentRecord.OthersInvolved,
                    AssetsInvolved = incidentRecord.AssetsInvolved,
                    Area = incidentRecord.AreaName, //Locations
                };

                // The description returned by the audit call is reused as the comment of the first
                // history row.
                var auditLogDescription = await LogAuditTicketsAsync((int)incident.Id, AuditLogEntityType.Tickets, AuditLogChangeType.Created, null, auditLogObject);

                var incidentHistoryComment = auditLogDescription;
                var currentUserId = _currentUserDetails.CurentUserId;
                _repo.CreateIncidentHistory(new IncidentHistoryDBO
                {
                    IncidentId = (int)incident.Id,
                    IncidentUpdateComments = incidentHistoryComment,
                    CreatedBy = currentUserId.ToString(),
                    ModifiedBy = currentUserId.ToString(),
                    IncidentStatusId = incident.IncidentStatusId
                });

                response.Data = new BaseResponseData { Incident = incident };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                // Rolls back only when the failure came between BeginTransaction and Commit;
                // earlier and later failures find it null.
                transaction?.Rollback();
                LogError(ex, null, "CreateIncident");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
            finally
            {
                // Runs on every return path, including the early validation returns.
                _conn.Close();
            }
        }

        #endregion
    }
}
