/*
 * Serves ticket-related requests for an organisation and provides helpers that the rest of the
 * class uses when writing tickets. The read endpoints look up the organisation first and wrap
 * their results in BaseResponse. GetTicketStatusesByOrgId lets exceptions propagate, while the
 * other three catch them and return an Error status. Organisation preferences hold a PageFlags
 * JSON array, which decides which optional ticket statuses are offered and whether site dropdowns
 * fall back to the current user. The private task helpers write task, link and assignee rows on a
 * MySqlTransaction supplied by the caller. The audit helpers turn old and new values into a
 * comment that is either stored as site history or returned.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.CSharp;
using System.Data;
using MySql.Data.MySqlClient;
using System.Dynamic;
using System.Web;
using System.Web.Hosting;
using DocumentService;
using Amazon.SimpleNotificationService.Model;
using static IncidentReporter.DAL.Repositories.IncidentsRepo;
using IncidentReporter.API.Helpers;
using System.Text.RegularExpressions;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Returns the statuses in workflow order: Open, Pending, InProgress, Closed. Assigned,
        /// PendingWithUser and InProgressWithOthers are each slotted in after their neighbour when
        /// the page flags ask for them. Example: PageFlags [{"ShowAssignedStatus": true}] yields
        /// seven statuses, while missing preferences or flags yield four. An unknown organisation
        /// returns Fail with OrganisationNotFound.
        /// </summary>
        public async Task<BaseResponse> GetTicketStatusesByOrgId(int orgId)
        {
            // The response starts as Fail and becomes Success only after the whole list is built.
            var response = new BaseResponse(ResponseStatus.Fail);

            var orgRepo = new OrganisationRepo(_connectionString);
            var org = await orgRepo.GetOrgById(orgId);

            if (org == null)
            {
                response.ErrorCode = ErrorCode.OrganisationNotFound;
                return response;
            }

            // Preferences may be missing; the optional statuses are then left out.
            var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            // Each status takes its Id from the enum's numeric value and its Name from the enum
            // member name.
            var statuses = new List<StatusDTO>();
            statuses.Add(new StatusDTO() { Id = (int)IncidentStatus.Open, Name = IncidentStatus.Open.ToString() });
            // The same flag check guards each optional status and gets the same input every time,
            // so the three optional statuses appear together or not at all.
            if (ShouldShowAssignedStatus(organisationPreferences?.PageFlags))
            {
                statuses.Add(new StatusDTO() { Id = (int)IncidentStatus.Assigned, Name = IncidentStatus.Assigned.ToString() });
            }

            statuses.Add(new StatusDTO() { Id = (int)IncidentStatus.Pending, Name = IncidentStatus.Pending.ToString() });

            if (ShouldShowAssignedStatus(organisationPreferences?.PageFlags))
            {
                statuses.Add(new StatusDTO() { Id = (int)IncidentStatus.PendingWithUser, Name = IncidentStatus.PendingWithUser.ToString() });
            }
            statuses.Add(new StatusDTO() { Id = (int)IncidentStatus.InProgress, Name = IncidentStatus.InProgress.ToString() });

            if (ShouldShowAssignedStatus(organisationPreferences?.PageFlags))
            {
                statuses.Add(new StatusDTO() { Id = (int)IncidentStatus.InProgressWithOthers, Name = IncidentStatus.InProgressWithOthers.ToString() });
            }
            statuses.Add(new StatusDTO() { Id = (int)IncidentStatus.Closed, Name = IncidentStatus.Closed.ToString() });

            response.Status = ResponseStatus.Success;
            response.Data = new BaseResponseData
            {
                TicketStatuses = statuses
            };

            return response;
        }

        /// <summary>
        /// Returns true as soon as any element of the PageFlags array has a ShowAssignedStatus
        /// value that bool.TryParse reads as true, such as a JSON true or the string "True". Values
        /// that do not parse are skipped rather than treated as errors. Null or blank input gives
        /// false, and JSON that is not an array makes JArray.Parse throw, uncaught here.
        /// </summary>
        private bool ShouldShowAssignedStatus(string pageFlagsJson)
        {

            if (string.IsNullOrWhiteSpace(pageFlagsJson))
            {
                return false;
            }
            var pageFlagsArray = JArray.Parse(pageFlagsJson);
            foreach (var item in pageFlagsArray)
            {
                if (bool.TryParse(item["ShowAssignedStatus"]?.ToString(), out bool showAssignedStatus) && showAssignedStatus)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a page of incidents associated with userId, narrowed by the filter. The filter
        /// object is changed in place: PageLimit is capped and PageNumber is turned into a row
        /// offset before it reaches the repository. Exceptions are logged and reported as Error
        /// with a generic message.
        /// </summary>
        public async Task<BaseResponse> GetAssociatedIncidents(int organisationId, int userId, IncidentsFilter objIncidentFilter)
        {
            // The response starts as Success; only the organisation-not-found and exception paths
            // change it.
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // Convert.ToInt32 turns a missing MAX_PAGE_LIMIT setting into 0, which then caps
                // every positive PageLimit to 0.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int recordCount = 0;
                List<IncidentDBO> lstIncidentDBO = null;
                if (objIncidentFilter == null)
                {
                    objIncidentFilter = new IncidentsFilter();
                }
                // org check
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(organisationId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // check orgid empty list then will return empty result
                if (!objIncidentFilter.OrgId.Any())
                {
                    lstIncidentDBO = new List<IncidentDBO>();
                    response.Data = new BaseResponseData
                    {
                        Incidents = lstIncidentDBO,
                        TotalNumberOfRecords = recordCount
                    };
                    return response;
                }

                // setting pagination when values bigger than given value
                objIncidentFilter.PageLimit = objIncidentFilter.PageLimit > maxPageLimit ? maxPageLimit : objIncidentFilter.PageLimit;
                // From here on PageNumber holds an offset, not a page number. Example: page 3 with
                // limit 20 gives (3 - 1) * 20 = 40 rows to skip, and page 1 gives 0.
                objIncidentFilter.PageNumber = (objIncidentFilter.PageNumber - 1) * objIncidentFilter.PageLimit;
                var usersRepo = new UsersRepo(_connectionString);
                List<int> divisionList = new List<int>();
                bool defaultFunction = true;
                // API - filter restriction for app users
                if (objIncidentFilter.DivisionId == null || objIncidentFilter.DivisionId.Count == 0)
                {
                    bool isAppUserOnly = usersRepo.IsAppUser(_currentUserDetails.CurentUserId, organisationId);
                    var flag = await usersRepo.GetShowAllIncidentsFlag(_currentUserDetails.CurentUserId, organisationId);

                    if (isAppUserOnly && flag)
                    {
                        List<int> getDivisionByRoleId = _repo.GetDivisionIdByRoleIdUserId(_currentUserDetails.CurentUserId, organisationId);
                        divisionList.AddRange(getDivisionByRoleId);
                        defaultFunction = false;
                    }

                }

                // Both branches make the same repository call. The first differs only in having
                // DivisionId replaced by the role-based list.
                if (!defaultFunction)
                {
                    objIncidentFilter.DivisionId = divisionList;
                    lstIncidentDBO = _repo.GetAssociatedTicketsDataAsync(userId, objIncidentFilter, out recordCount);
                }
                else
                {
                    lstIncidentDBO = _repo.GetAssociatedTicketsDataAsync(userId, objIncidentFilter, out recordCount);
                }

                // Because PageNumber now holds an offset, the total count is returned only when
                // the offset or the limit is above zero. Example: page 1 with limit 0 gives offset
                // 0, and the response omits TotalNumberOfRecords.
                if (objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0)
                    response.Data = new BaseResponseData
                    {
                        Incidents = lstIncidentDBO,
                        TotalNumberOfRecords = recordCount
                    };
                else
                    response.Data = new BaseResponseData
                    {
                        Incidents = lstIncidentDBO
                    };
            }
            catch (Exception _ex)
            {
                LogError(_ex);
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Creates the follow-up task for an incident and links it to the incident and its
        /// assignees. The status, module, category, description, organisation and site lookups take
        /// no transaction. The task row, the ticket link and the assignee rows are written through
        /// the given transaction, in that order, because the later rows need the id returned by the
        /// task insert. Assignee notifications are sent at the end, after those writes.
        /// </summary>
        private async Task CreateIncidentTaskAsync(IncidentDBO incident, int orgId, bool pendingWithuser, MySqlTransaction transaction)
        {
            // The Assigned status is looked up by name within the organisation and becomes the new
            // task's status.
            var taskStatusId = _repo.GetTaskStatusIdByName(orgId, "Assigned");

            // Step 1: Get the module ID for the "Tickets" module
            var taltetorRepo = new TaltetorRepo(_connectionString);
            // The Tickets module id is found by its fixed name, stored on the task as
            // MimetoModuleId and passed to the ticket link row.
            int ticketModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");

            // Step 2: Get the custom name for the "Tickets" module
            var ticketModuleCustomName = await _repo.GetModuleCustomNameAsync(orgId, ticketModuleId);
            // The module's custom name feeds the task title, the category lookup and the
            // notification's category name. Example: a custom name Cases gives the title "Follow
            // up on Cases" and looks up the category named Cases. A blank name falls back to
            // Tickets.
            if (string.IsNullOrWhiteSpace(ticketModuleCustomName))
            {
                LogInfo("Custom name for Tickets module not found. Falling back to default name 'Tickets'.");
                ticketModuleCustomName = "Tickets";
            }
            // Step 3: Get Task-Category
            int CategoryId = _repo.GetTaskCategoryIdByName(orgId, ticketModuleCustomName);

            // Step 3: Create the IncidentTask object
            var taskDescription = _repo.GetChecklistAnswersByQuestion("Description", (int)incident.Id);
            // A null UserId on the incident is filled with the current user, which changes the
            // caller's object; that id then serves as both creator and modifier of the task.
            incident.UserId = incident.UserId ?? _currentUserDetails.CurentUserId;
            var task = new IncidentTasksDBO
            {
                OrganisationId = orgId,
                SiteId = (int)incident.LocationId,
                DueDate = incident.DueDate,
                Priority = (byte)Priority.Medium,
                TaskTitle = $"Follow up on {ticketModuleCustomName}",
                TaskDescription = taskDescription,
                TaskStatus = taskStatusId,
                CreatedBy = (int)incident.UserId,
                CreatedOn = DateTime.UtcNow,
                ModifiedBy = (int)incident.UserId,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active,
                TaskCategoryId = CategoryId,
                CreatedSource = CreatedSource.System.ToString(),
                MimetoModuleId = ticketModuleId
            };

            // Step 4: Get details for generating the task UID
            var orgRepo = new OrganisationRepo(_conn);
            var org = await orgRepo.GetOrgById(task.OrganisationId);
            var site = _repo.GetLocationByOrgIdAndId(task.OrganisationId, task.SiteId);
            string taskCategoryShortCode = null;
            // Only a positive category id needs a short code. A category with no short code stops
            // task creation with InvalidOperationException, while no category leaves the code null
            // for UID generation.
            if (task.TaskCategoryId != null && task.TaskCategoryId > 0)
            {
                taskCategoryShortCode = await _taskRepo.GetTaskCategoryShortCodeById(orgId, (int)task.TaskCategoryId);
                if (string.IsNullOrWhiteSpace(taskCategoryShortCode))
                {
                    throw new InvalidOperationException("Task Category short code not found for the given ID.");
                }
            }
            // The site short code is null when the site lookup finds nothing.
            var taskShortCodes = new TaskShortCodesDTO
            {
                OrganisationShortCode = org.OrganisationShortCode,
                SiteShortCode = site?.SiteShortCode,
                TaskCategoryShortCode = taskCategoryShortCode
            };

            // Step 4: Generate and assign the Task UID
            task.TaskUid = await _taskBLL.GenerateTaskUidAsync(orgId, taskShortCodes);

            // Step 5: Insert the task into the database using the provided transaction
            task.Id = _taskRepo.CreateIncidentTask(task, transaction);

            // Step 6: Insert into TicketTasks table
            _taskRepo.InsertIntoTicketTasks((int)incident.Id, incident.IncidentUid, task.Id, _currentUserDetails.CurentUserId, ticketModuleId, transaction);
            // Each assignee gets its own row linked to the new task; a null or empty list writes
            // none.
            if (incident.AssignedToUsers != null && incident.AssignedToUsers.Any())
            {
                foreach (var assigneeUserId in incident.AssignedToUsers)
                {
                    _taskRepo.InsertIntoTaskIncidentAssignees(task, assigneeUserId, transaction);
                }
            }

            // The notification payload copies the new task's fields into a TasksDBO and uses the
            // module's display name as the category name.
            var notificationData = new TasksDBO
            {
                Id = task.Id,
                TaskUid = task.TaskUid,
                OrganisationId = task.OrganisationId,
                Priority = task.Priority,
                TaskTitle = task.TaskTitle,
                TaskDescription = task.TaskDescription,
                DueDate = task.DueDate,
                CategoryName = ticketModuleCustomName
            };

            _taskBLL.SendTaskAssigneeNotifications(notificationData, incident.AssignedToUsers, orgId);
        }

        /// <summary>
        /// Returns true when the text contains any surrogate pair, which is how UTF-16 stores
        /// characters outside the Basic Multilingual Plane. So U+1F600, stored as D83D DE00,
        /// matches. Non-emoji characters from those planes match too, while emoji inside the BMP,
        /// such as U+2764, do not.
        /// </summary>
        private bool ContainsEmoji(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }
            // Regular expression to match surrogate pairs (emojis)
            var emojiPattern = @"[\uD800-\uDBFF][\uDC00-\uDFFF]";
            return Regex.IsMatch(input, emojiPattern);
        }

        /// <summary>
        /// Lists sites for a dropdown after filling defaults into the filter object in place.
        /// IsActive defaults to active only, the module to Tickets, and the user to the current
        /// user unless the module's page flag enables all sites. Errors, including a null filter,
        /// are logged and returned as Error.
        /// </summary>
        public BaseResponse GetDropdownLocations(int orgId, SitesFilterParam sitesFilterParam)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {

                if (!sitesFilterParam.IsActive.HasValue)
                {
                    sitesFilterParam.IsActive = 1;
                }

                // This synchronous method blocks on the async preference read with
                // GetAwaiter().GetResult(), so a failure surfaces as the original exception rather
                // than an AggregateException.
                var whiteList = new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).GetAwaiter().GetResult();
                var osmRepo = new TaltetorRepo(_conn);
                if (sitesFilterParam.MimetoModuleId == null)
                {
                    sitesFilterParam.MimetoModuleId = osmRepo.GetMimetoModuleIdByModuleName("Tickets");
                }
                bool enableAllSites = false;
                if (whiteList != null && !string.IsNullOrWhiteSpace(whiteList.PageFlags))
                {
                    // PageFlags must be a JSON array of objects. The first flag whose mimetoModuleId
                    // equals the requested module decides enableAllSites, and later duplicates are
                    // ignored.
                    var flagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(whiteList.PageFlags);
                    // Example: PageFlags [{"mimetoModuleId": 5, "enableAllSites": true}] with
                    // module 5 sets enableAllSites. A flag for module 7, or a matching flag
                    // without enableAllSites, leaves it false, and entries without mimetoModuleId
                    // never match.
                    var matchingFlag = flagsList.FirstOrDefault(flag =>
                                        flag.ContainsKey("mimetoModuleId") && Convert.ToInt32(flag["mimetoModuleId"]) == sitesFilterParam.MimetoModuleId);

                        if (matchingFlag != null && matchingFlag.ContainsKey("enableAllSites"))
                        {
                            enableAllSites = Convert.ToBoolean(matchingFlag["enableAllSites"]);
                        }

                }


                // Unless all sites are enabled, a missing UserId is set to the current user before
                // GetDropdownLocation runs. A UserId supplied by the caller is never replaced, and
                // with enableAllSites true the UserId stays null.
                if (!sitesFilterParam.UserId.HasValue && _currentUserDetails != null && !enableAllSites)
                {
                    sitesFilterParam.UserId = _currentUserDetails.CurentUserId;
                }

                var locationDTOs = _repo.GetDropdownLocation(orgId, sitesFilterParam);

                response.Data = new BaseResponseData
                {
                    Sites = locationDTOs
                };

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex);
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Replaces the assignees of every task linked to the incident. The existing rows are
        /// soft-deleted first, on the transaction's connection, so if the later insert fails the
        /// deletion is rolled back with it. An empty user list leaves the tasks with no active
        /// assignees.
        /// </summary>
        private async Task UpdateTaskAssigneesForIncident(int incidentId, List<int> assignedUserIds, int orgId, MySqlTransaction transaction)
        {
            // Get task IDs associated with the incident
            var taskIds = _repo.GetTaskIdsByIncidentId(incidentId);
            // The writes run on the transaction's connection, so they take part in it.
            var transactionRepo = new IncidentsRepo(transaction.Connection);

            // Soft delete existing task assignees
            transactionRepo.SoftDeleteTaskAssignees(taskIds, _currentUserDetails.CurentUserId);
            // Prepare task assignees for insertion
            var newAssignees = new List<TaskAssigneeDBO>();
            // The task ids come from _repo rather than the transaction repo. Each task gets one
            // row per user, so 2 tasks and 3 users give 6 rows, all stamped with the same
            // organisation and the current user.
            foreach (var taskId in taskIds)
            {
                newAssignees.AddRange(assignedUserIds.Select(userId => new TaskAssigneeDBO
                {
                    OrganisationId = orgId,
                    TaskId = taskId,
                    UserId = userId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = (int)RecordStatus.Active
                }));
            }

            // Bulk insert new task assignees
            if (newAssignees.Any())
            {
                // The insert is skipped when there are no tasks or no users, leaving only the soft
                // delete.
                transactionRepo.BulkInsertTaskAssignees(newAssignees, transaction);
            }
        }

        /// <summary>
        /// Returns the history entries for an entity of the given type, keyed by entityId in a
        /// KeyValuePair. Only the Site type is checked for existence first, and a missing site
        /// returns 404 with Error. Other types go straight to the history query.
        /// </summary>
        public async Task<BaseResponse> GetSitesHistoryAsync(int orgId, int entityId, IncidentReporter.DAL.Models.SiteEntityType type)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Fetch organization details
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                if (type == IncidentReporter.DAL.Models.SiteEntityType.Site)
                {
                    var locationExists = _repo.GetLocationByOrgIdAndId(orgId, entityId);
                    if (locationExists == null)
                    {
                        response.Message = "Site not found or inactive for given site Id";
                        response.HttpStatusCode = 404;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                }
                // Fetch site history for the given site ID
                var siteHistory = _repo.GetSiteHistoryByEntityIdAndType(entityId, type);
                response.Status = ResponseStatus.Success;
                response.Data = new KeyValuePair<int, List<SitesHistoryDBO>>(
                    entityId,
                    siteHistory
                );
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Records a change for an entity as a site history row. AuditLogHelper.LogAuditAsync
        /// receives the old and new values and the acting user, and GenerateAuditComment turns its
        /// result into text; a blank comment writes nothing. The stored row's EntityType is Site
        /// whatever entityType was audited.
        /// </summary>
        private async Task LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            var userId = this._currentUserDetails.CurentUserId;
            var userName = new UsersRepo(_connectionString).GetUserNameById(userId);
            var user = new AuditLogUser(userId, userName);
            var resultData = await new AuditLogHelper().LogAuditAsync(
                entityId,
                entityType,
                changeType,
                oldValue,
                newValue,
                user
            );
            var resultDtop = resultData;
            string comment = new AuditLogHelper().GenerateAuditComment(resultDtop);
            if (!string.IsNullOrWhiteSpace(comment))
            {
                SitesHistoryDBO dto = new SitesHistoryDBO
                {
                    EntityId = entityId,
                    Comments = comment,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = IncidentReporter.DAL.Models.RecordStatus.Active,
                    EntityType = IncidentReporter.DAL.Models.SiteEntityType.Site
                };

                await _repo.InsertSiteHistory(dto);
            }
        }

        /// <summary>
        /// Builds the site audit snapshot from a location. Coordinates are rounded to nine decimal
        /// places and converted to strings in the current culture's number format.
        /// </summary>
        private IncidentReporter.DAL.Models.SiteAuditLogDBO SetSiteAuditLogData(LocationDBO location)
        {
            return new IncidentReporter.DAL.Models.SiteAuditLogDBO
            {
                Address = location.LocationAddress,
                Latitude = Math.Round(location.Latitude, 9).ToString(),
                Longitude = Math.Round(location.Longitude, 9).ToString(),
                LocationName = location.LocationName,
                SiteShortCode = location.SiteShortCode,
            };
        }

        /// <summary>
        /// Works like LogAuditAsync but stores nothing: it returns the generated comment, or an
        /// empty string when the comment is blank, and the caller decides where the text goes. One
        /// AuditLogHelper instance serves both the log call and the comment.
        /// </summary>
        private async Task<string> LogAuditTicketsAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            int userId = this._currentUserDetails.CurentUserId;
            string userName = new UsersRepo(_conn).GetUserNameById(userId);
            var user = new AuditLogUser(userId, userName);
            AuditLogHelper auditLoghelper = new AuditLogHelper();
            var resultData = await auditLoghelper.LogAuditAsync(
                entityId,
                entityType,
                changeType,
                oldValue,
                newValue,
                user
            );
            AuditLogResponseDTO resultDtop = resultData;
            string comment = auditLoghelper.GenerateAuditComment(resultDtop);
            if (!string.IsNullOrWhiteSpace(comment))
            {
                return comment;
            }
            return "";
        }
    }
}
