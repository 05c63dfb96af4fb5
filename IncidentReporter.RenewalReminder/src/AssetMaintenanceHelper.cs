/*
 * Runs the scheduled asset-maintenance job. It fetches the maintenance logs returned by the
 * repository's current date-and-hour query and, for each site linked to the log's asset, creates
 * one record of the kind the maintenance's module id selects: a ticket, task, inspection,
 * preventive maintenance or version-2 inspection. It then marks the log complete and adds the next
 * log from the maintenance frequency. Ticket, task and inspection creation go through repositories
 * sharing one MySQL connection and build UIDs from organisation preference flags plus a five-digit
 * serial. The preventive-maintenance and version-2 inspection paths pick a startable workflow
 * state, pre-fill checks from category configuration and pass creation to business-logic classes.
 * New tickets and inspections trigger events published through NsqHelper.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using AppEvents = IncidentReporter.API.Models.Events;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// An instance keeps one MySQL connection and a fixed set of repositories on it, so every
    /// handler in a run works against the same connection object. The preventive-maintenance and
    /// version-2 inspection handlers build further repositories and business classes from the
    /// connection string.
    /// </summary>
    public class AssetMaintenanceHelper : IncidentReporter.RenewalReminder.Helpers.PelrivoHelper
    {
        private readonly DAL.Repositories.AssetsRepo assetsRepo;
        private readonly DAL.Repositories.IncidentsRepo incidentsRepo;
        private readonly DAL.Repositories.DivisionsRepo divisionsRepo;
        private readonly DAL.Repositories.OrganisationRepo organisationRepo;
        private readonly DAL.Repositories.NotificationsRepo notificationsRepo;
        private readonly DAL.Repositories.UsersRepo usersRepo;
        private readonly DAL.Repositories.TaskRepo taskRepo;
        private readonly DAL.Repositories.InspectionsRepo inspectionsRepo;
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private static readonly string _connectionString = AppConfig.Get("CONNECTION_STRING");
        /// <summary>
        /// Shared by every repository built in the constructor and by the transactions the task and
        /// inspection handlers start. BeginTransaction needs an open connection, so those handlers
        /// open it first whenever its State is not Open; nothing in this class closes it.
        /// </summary>
        private MySql.Data.MySqlClient.MySqlConnection _conn;
        private RequestParams _currentUserDetails;

        public AssetMaintenanceHelper()
        {
            // Every repository below receives this same connection instance, so a transaction
            // begun on it by one handler is on the connection the other repositories use while it
            // is open.
            this._conn = new MySql.Data.MySqlClient.MySqlConnection(_connectionString);
            this.assetsRepo = new AssetsRepo(_conn);
            this.incidentsRepo = new IncidentsRepo(_conn);
            this.divisionsRepo = new DivisionsRepo(_conn);
            this.organisationRepo = new OrganisationRepo(_conn);
            this.notificationsRepo = new NotificationsRepo(_conn);
            this.usersRepo = new UsersRepo(this._conn);
            this.taskRepo = new TaskRepo(this._conn);
            this.inspectionsRepo = new InspectionsRepo(this._conn);
        }

        /// <summary>
        /// Entry point of the job. For each fetched log it loads the maintenance, the system user,
        /// the asset's sites, the asset and its organisation, creates one entity per site, records
        /// the created ids on the log, marks it complete and, if that update touched a row, inserts
        /// the follow-up log. Any exception from any step or handler is caught once around the
        /// whole loop, so it stops processing of every remaining log for this run.
        /// </summary>
        public async Task AssetMaintenanceExecution()
        {
            try
            {
                _logger.Debug("## Started Asset Maintenance Execution ##");
                LogInfo("## Fetching all the asset maintenance logs that are scheduled on the defined date fall on the current hour ##", methodNameOrCallerName: "AssetMaintenanceExecution");
                // The result drives the whole run; an empty result means the loop body never
                // executes and only the start and end debug lines are written.
                var givenDateLogs = this.assetsRepo.GetAssetsMaintenanceLogsOnCurrentDateAndHour();

                foreach (var assetMaintenanceLog in givenDateLogs)
                {
                    // Built up alongside processing of the current log and inserted only if a next
                    // ScheduledOn could be computed; it copies the maintenance id and module id
                    // from the processed log.
                    var newAssetMaintenanceLog = new AssetMaintenanceLogDBO();
                    LogInfo("## Get Asset Maintenance details ##", methodNameOrCallerName: "AssetMaintenanceExecution");
                    // AssetMaintenanceId, AssetId and OrganisationId are read with .Value here and
                    // below, so a log or record missing them throws InvalidOperationException,
                    // which the outer catch turns into the end of the run.
                    var assetMaintenance = this.assetsRepo.GetAssetMaintenanceByAssetMaintenanceId(assetMaintenanceLog.AssetMaintenanceId.Value);
                    // The system user id is the creator, owner and modifier of every record made
                    // in this run; it is looked up again for each log.
                    var systemUserId = usersRepo.GetUserIdByUserUid("SYSTEM_USER_001");
                    // One entity is created per returned site, so an asset linked to three sites
                    // produces three tickets, tasks or inspections for a single log, and an asset
                    // with no sites produces none while its log is still completed and
                    // rescheduled.
                    var incidentLocations = this.assetsRepo.GetIncidentSitesByAssetId(assetMaintenance.AssetId.Value);
                    var asset = this.assetsRepo.GetAssetById(assetMaintenance.AssetId.Value);
                    var org = await this.organisationRepo.GetOrgById(asset.OrganisationId.Value);
                    var orgName = org.OrganisationName;
                    // Collects the id each handler returns, in site order, and is later stored on
                    // the log as a comma-separated list.
                    var entityIds = new List<string>();

                    // Handling each incident location
                    foreach (var incidentLocation in incidentLocations)
                    {
                        // The status is re-checked for every site, but it is only changed after
                        // the site loop ends, so within one log it has the same value for every
                        // site.
                        if (assetMaintenanceLog.Status == 0)
                        {
                            // Delegate to specific functions based on MimetoModuleId
                            var mimetoModule = (AssetMimetoModules)assetMaintenance.MimetoModuleId;
                            
                            // The integer module id is cast to the enum; a value that matches none
                            // of the cases falls to the default branch, which only logs and adds
                            // nothing to the id list.
                            switch (mimetoModule)
                            {
                                case AssetMimetoModules.TICKET:
                                    // The ticket handler is synchronous; it is the only one that
                                    // also needs the organisation name, which goes into the
                                    // activity record it writes.
                                    var ticketId = this.HandleTicketCreation(incidentLocation, assetMaintenanceLog, assetMaintenance, systemUserId, asset, orgName);
                                    entityIds.Add(ticketId);
                                    break;
                                case AssetMimetoModules.TASK:
                                    var taskId = await this.HandleTaskCreation(incidentLocation, assetMaintenanceLog, assetMaintenance, systemUserId, asset);
                                    entityIds.Add(taskId);
                                    break;
                                case AssetMimetoModules.INSPECTION:
                                    var inspectionId = await this.HandleInspectionCreation(incidentLocation, assetMaintenanceLog, assetMaintenance, systemUserId, asset);
                                    entityIds.Add(inspectionId);
                                    break;
                                case AssetMimetoModules.PREVENTIVE_MAINTENANCE:
                                    var maintenanceId = await this.HandlePreventiveMaintenanceCreation(
                                        incidentLocation, assetMaintenanceLog, assetMaintenance, systemUserId, asset);
                                    entityIds.Add(maintenanceId);
                                    break;
                                case AssetMimetoModules.INSPECTION_V2:
                                    var inspectionV2Id = await this.HandleInspectionV2Creation(
                                        incidentLocation, assetMaintenanceLog, assetMaintenance, systemUserId, asset);
                                    entityIds.Add(inspectionV2Id);
                                    break;
                                // Unsupported module ids still lead to the log being marked
                                // complete with an empty EntityIds string and rescheduled below.
                                default:
                                    LogInfo($"Unsupported MIMETO Module ID: {assetMaintenance.MimetoModuleId}", methodNameOrCallerName: "AssetMaintenanceExecution");
                                    break;
                            }
                        }
                    }
                    // string.Join writes a null element as an empty string, so a handler that
                    // returned null leaves a blank slot; for example ids "41", null and "43"
                    // become "41,,43", and three nulls become ",,".
                    var entityIdsString = string.Join(",", entityIds);
                    assetMaintenanceLog.EntityIds = entityIdsString;
                    assetMaintenanceLog.Status = 1; // Complete
                    // The log is only updated after every site for it has been handled, so an
                    // exception in any handler leaves this log at status 0 with no EntityIds, and
                    // ids of entities already made for earlier sites are not recorded on it.
                    var updateAssetLog = this.assetsRepo.UpdateAssetMaintenanceLogs(assetMaintenanceLog);

                    newAssetMaintenanceLog.AssetMaintenanceId = assetMaintenanceLog.AssetMaintenanceId;
                    newAssetMaintenanceLog.MimetoModuleId = assetMaintenanceLog.MimetoModuleId;
                    // The next occurrence is computed only when the update reports at least one
                    // affected row; otherwise ScheduledOn stays null and the check further down
                    // skips creating a follow-up log.
                    if (updateAssetLog > 0) 
                    {
                        // The next date is counted from the processed log's ScheduledOn, not from
                        // the current time, so a late run does not shift the schedule. A Frequency
                        // value with no case leaves ScheduledOn null and ends the series for that
                        // maintenance.
                        switch (assetMaintenance.Frequency) 
                        {
                            case Frequency.daily : 
                                newAssetMaintenanceLog.ScheduledOn = assetMaintenanceLog.ScheduledOn.Value.AddDays(1);
                                break;
                            case Frequency.weekly:
                                newAssetMaintenanceLog.ScheduledOn = assetMaintenanceLog.ScheduledOn.Value.AddDays(7);
                                break;
                            case Frequency.monthly:
                                // DateTime.AddMonths clamps to the end of shorter months, so a
                                // monthly log scheduled on 31 January gives 28 or 29 February, and
                                // the next one is computed from that earlier day.
                                newAssetMaintenanceLog.ScheduledOn = assetMaintenanceLog.ScheduledOn.Value.AddMonths(1);
                                break;
                            case Frequency.half_yearly:
                                newAssetMaintenanceLog.ScheduledOn = assetMaintenanceLog.ScheduledOn.Value.AddMonths(6);
                                break;
                            case Frequency.yearly:
                                newAssetMaintenanceLog.ScheduledOn = assetMaintenanceLog.ScheduledOn.Value.AddYears(1);
                                break;
                            case Frequency.quarterly:
                                newAssetMaintenanceLog.ScheduledOn = assetMaintenanceLog.ScheduledOn.Value.AddMonths(3);
                                break;
                            case Frequency.fortnightly:
                                newAssetMaintenanceLog.ScheduledOn = assetMaintenanceLog.ScheduledOn.Value.AddDays(14);
                                break;
                        }
                    }
                    // This is the only place a follow-up log is created, so each processed log
                    // adds at most one new log.
                    if (newAssetMaintenanceLog.ScheduledOn.HasValue)
                    {
                        LogInfo($"## Creating asset maintenance logs for asset maintenance id: {assetMaintenance.Id} with asset id: {asset.Id} ##", methodNameOrCallerName: "AssetMaintenanceExecution");
                        this.assetsRepo.CreateAssetMaintenanceLog(newAssetMaintenanceLog);
                    }                  
                }
            }
            catch (Exception ex)
            {
                // Reached for any failure in any log; the method returns straight away, so the
                // closing debug line is not written for a failed run.
                _logger.Error("Could not process asset mainetenance");
                IncidentReporter.RenewalReminder.Helpers.PelrivoHelper.LogError(ex, methodNameOrCallerName:"AssetMaintenanceExecution");
                return;
            }

            _logger.Debug("## Ended asset maintenance execution ##");
        }

        /// <summary>
        /// Handles creation of a Task for Asset Maintenance.
        /// </summary>
        private async Task<string> HandleTaskCreation(
            IncidentSitesDBO incidentLocation,
            AssetMaintenanceLogDBO assetMaintenanceLog,
            AssetMaintenanceDBO assetMaintenance,
            int systemUserId,
            AssetDBO asset)
        {
            // The task's CreatedOn is the log's scheduled time while ModifiedOn is the current UTC
            // time; its status is the one the task repository reports as first for the
            // organisation, and ModuleCategoryId becomes the task category.
            var newTask = new TasksDBO
            {
                OrganisationId = assetMaintenance.OrganisationId.Value,
                SiteId = incidentLocation.Id,
                TaskStatus = this.taskRepo.GetFirstTaskStatus(assetMaintenance.OrganisationId.Value),
                CompanyId = null,
                Priority = (byte)Priority.Medium,
                TaskTitle = "Asset Scheduled Maintenance Task",
                TaskDescription = $"A task has been created for asset '{asset.Name}' as per its maintenance schedule.",
                TaskCategoryId = assetMaintenance.ModuleCategoryId,
                CreatedBy = systemUserId,
                ModifiedBy = systemUserId,
                CreatedOn = assetMaintenanceLog.ScheduledOn.Value,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active
            };
            // The maintenance comment is appended after a blank line only when it has
            // non-whitespace text, so an empty or null comment leaves the fixed description
            // unchanged.
            newTask.TaskDescription += !string.IsNullOrWhiteSpace(assetMaintenance.Comment) ? "\n\nComments: " + assetMaintenance.Comment : string.Empty;

            // For a log being processed in this run EntityIds is still null and Status is 0,
            // because the caller sets both only after every site is done; a log that already
            // carries entity ids yields null and no task.
            if (assetMaintenanceLog.EntityIds == null && assetMaintenanceLog.Status == 0)
            {
                LogInfo($"## Creating task for asset maintenance for asset id: {asset.Id}##", methodNameOrCallerName: "HandleTaskCreation");

                // The connection has to be open before BeginTransaction; it stays open afterwards
                // for the rest of the run.
                if (this._conn.State != System.Data.ConnectionState.Open)
                {
                    this._conn.Open();
                }
                // The task insert and its asset link take this transaction, so both are committed
                // together by the Commit below.
                var transaction = _conn.BeginTransaction();

                // Short codes are looked up from the unsaved task, whose organisation, site and
                // category are already set, and feed the UID prefix.
                var taskUidParameters = this.taskRepo.GetTaskShortCodes(newTask);
                // The UID is generated before the insert because the task row is created with it.
                newTask.TaskUid = await GenerateTaskUidAsync(newTask.OrganisationId, taskUidParameters);
                // The id returned by the insert is used for the asset link, the history comment
                // and the method's return value.
                newTask.Id = this.taskRepo.CreateTask(newTask, transaction);

                LogInfo($"## Mapping Task id: {newTask.Id} with asset id: {asset.Id}##", methodNameOrCallerName: "HandleTaskCreation");
                // Links the new task to the maintained asset with the system user as creator,
                // within the same transaction as the task row.
                this.taskRepo.InsertIntoTaskAssets(newTask.Id, asset.Id.Value, systemUserId, transaction);

                // Adding history of the task
                var historyModel = new TaskHistoryDBO
                {
                    EntityId = newTask.Id,
                    EntityType = TaskCommentEntityType.Task,
                    Comments = $"A new record is created during asset maintenance of {asset.Name} by system",
                    CommentedBy = systemUserId,
                    CreatedBy = systemUserId,
                    CreatedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };
                // Records a history comment so the task shows it was created by the system during
                // maintenance of the named asset.
                this.taskRepo.InsertTaskComment(historyModel);
                // Nothing is visible to other connections until this commit; an exception before
                // it leaves the transaction uncommitted and propagates to the caller's catch.
                transaction.Commit();                

                // The task id is returned as text so it can join the comma-separated EntityIds on
                // the log.
                return newTask.Id.ToString();
            }

            // Returning null here makes the caller add an empty entry to the log's id list.
            return null;
        }

        /// <summary>
        /// Handles creation of an Inspection for Asset Maintenance.
        /// </summary>
        private async Task<string> HandleInspectionCreation(
            IncidentSitesDBO incidentLocation,
            AssetMaintenanceLogDBO assetMaintenanceLog,
            AssetMaintenanceDBO assetMaintenance,
            int systemUserId,
            AssetDBO asset)
        {
            // The inspection is created already Published, with ModuleCategoryId as its inspection
            // type and the asset's type copied from the asset record; the cast from
            // asset.AssetTypeId throws if that value is null.
            var newInspection = new InspectionDBO
            {
                Name = "Asset Scheduled Maintenance Inspection",
                InspectionTypeId = assetMaintenance.ModuleCategoryId,
                SiteId = incidentLocation.Id,
                OrganisationId = assetMaintenance.OrganisationId.Value,
                AssetId = assetMaintenance.AssetId.Value,
                AssetTypeId = (int)asset.AssetTypeId,
                SaveStatus = SaveStatus.Published,
                CreatedBy = systemUserId,
                CreatedOn = DateTime.UtcNow,
                Status = RecordStatus.Active
            };
            // The connection and the transaction are both set up before the guard below is
            // checked.
            if (this._conn.State != System.Data.ConnectionState.Open)
            {
                this._conn.Open();
            }
            // The inspection row, its checks and the short-code lookup all run under this
            // transaction.
            var transaction = this._conn.BeginTransaction();

            // Same guard as the task path: within a run a fresh log has null EntityIds and status
            // 0, otherwise nothing is created and null is returned.
            if (assetMaintenanceLog.EntityIds == null && assetMaintenanceLog.Status == 0)
            {
                // Fetching list of inspection status
                var statusData = await this.inspectionsRepo.GetAllInspectionStatus(newInspection.OrganisationId);
                // Short codes are read within the transaction and become the prefix of the
                // inspection UID.
                var inspectionUidParameters = this.inspectionsRepo.GetShortCodeByOrgId(newInspection, transaction);
                // Unlike the ticket path, this UID generator throws when the organisation has no
                // inspection UID format configured, which ends the run through the caller's catch.
                newInspection.Uid = await GenerateInspectionUidAsync(newInspection.OrganisationId, inspectionUidParameters);
                // The status is the organisation's status whose PastTenseName equals the text
                // "Completed"; First throws if no such status exists, before any row is written.
                newInspection.InspectionStatusId = statusData.First(x => x.PastTenseName == InspectionStatusEnum.Completed.ToString()).Id;
                
                LogInfo($"## Creating inspection for asset maintenance for asset id: {asset.Id}##", methodNameOrCallerName: "HandleInspectionCreation");
                // The returned id is used by the checks record, the history comment, the assignee
                // rows and the notifications.
                newInspection.Id = await this.inspectionsRepo.CreateInspection(newInspection, transaction);

                // Creating inspection Checks data
                var existingInspectionType = this.inspectionsRepo.GetInspectionTypeByOrgId(assetMaintenance.OrganisationId.Value, assetMaintenance.ModuleCategoryId);
                // The checks start as a copy of the inspection type's ConfigJson, so the
                // inspection is created with its type's check configuration.
                var newInspectionCheck = new InspectionCheckDBO
                {
                    InspectionId = newInspection.Id,
                    ConfigChecks = existingInspectionType.ConfigJson,
                    CreatedBy = systemUserId,
                    CreatedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };
                // Last insert inside the transaction, before the history comment, the time-zone
                // lookup and the commit.
                await this.inspectionsRepo.InsertInspectionChecks(newInspectionCheck, transaction);

                // Adding history of the inspection
                var historyModel = new InspectionHistoryDBO
                {
                    EntityId = newInspection.Id,
                    EntityType = InspectionCommentEntityType.Inspection,
                    Comments = $"A new record is created during asset maintenance of {asset.Name} by system",
                    CommentedById = systemUserId,
                    CreatedOn = DateTime.UtcNow,
                    Status = (int)RecordStatus.Active
                };
                // Records who created the inspection and why, for the inspection's history view.
                await this.inspectionsRepo.AddInspectionComment(historyModel);

                // Sending push notification to Inform-To user's
                var timeZone = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn).GetTimeZoneByOrgId(newInspection.OrganisationId);
                // Everything after this commit, including assignee rows and notifications, runs
                // outside the transaction, so a failure there leaves the inspection saved.
                transaction.Commit();
                // Inform-to users for this maintenance, filtered by organisation and site; the
                // assignee query below ignores the site.
                var userIds = assetsRepo.GetUserIdsBasedOnAssetMaintenanceId(assetMaintenance.Id, newInspection.OrganisationId, newInspection.SiteId);
                var assigneeUserIds = assetsRepo.GetAssignedUsersBasedOnAssetMaintenanceId(assetMaintenance.Id, newInspection.OrganisationId);
                // If there are no inform-to users, neither assignments nor the creation
                // notification happen, even when assignees exist.
                if (userIds != null && userIds.Any())
                {
                    if (assigneeUserIds != null && assigneeUserIds.Any())
                    {
                        // When assignees exist they replace the inform-to users as recipients; for
                        // example inform-to [4, 9] and assignees [12] notify only user 12.
                        userIds = assigneeUserIds;
                        // Track the assignee users

                        var assignedToUsers = new List<InspectionAssignedToUser>();

                        if (assigneeUserIds != null && assigneeUserIds.Any())
                        {
                            assignedToUsers = assigneeUserIds.Select(userId => new InspectionAssignedToUser
                            {
                                InspectionId = newInspection.Id,
                                AssignedToUserId = userId,
                                Status = (int)RecordStatus.Active,
                                CreatedOn = DateTime.UtcNow,
                                ModifiedOn = DateTime.UtcNow,
                                CreatedBy = systemUserId,
                                ModifiedBy = systemUserId
                            }).ToList();

                            // Each assignee gets one active assignment row with the system user as
                            // creator and modifier.
                            await this.inspectionsRepo.InsertAssignedToUsers(assignedToUsers);
                        }
                    }

                    // The notification reports the inspection type name and the site's location
                    // name, with recipients from the step above.
                    SendInspectionCreationNotification(newInspection, existingInspectionType.InspectionTypeName, incidentLocation.LocationName, timeZone, userIds);
                }

                // The organisation preferences hold the role-based notification switch; PageFlags
                // is deserialized without an empty check, so a null or blank value fails the parse
                // or the lookup below.
                var jsonData = await this.organisationRepo.GetOrganisationPreferences(newInspection.OrganisationId);
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(jsonData.PageFlags);

                // Check if role-based inspection notifications are enabled
                bool roleBasedInspectionNotificationsEnabled = false;
                bool enabled = false;
                // The key is matched exactly as spelled here, so the stored preference must use
                // the same spelling to take effect.
                var roleBasedInspectionConfig = pageFlags.FirstOrDefault(p => p.ContainsKey("RoleBasedScheduledInpsectionNotifications"));
                // The flag value is turned into text and parsed as a boolean, so both a JSON true
                // and the string "true" enable it; a missing key, a null or any non-boolean text
                // leaves the flag off.
                if (roleBasedInspectionConfig != null &&
                    roleBasedInspectionConfig["RoleBasedScheduledInpsectionNotifications"] != null &&
                    bool.TryParse(roleBasedInspectionConfig["RoleBasedScheduledInpsectionNotifications"].ToString(), out enabled))
                {
                    // Only a successful parse can set this; a failed parse leaves the default of
                    // false.
                    roleBasedInspectionNotificationsEnabled = enabled;
                }

                // Send inspection inform users notifications only if role-based notifications are enabled
                if (roleBasedInspectionNotificationsEnabled)
                {
                    // This second notification goes to users chosen from preferences by module and
                    // site, separate from the inform-to or assignee recipients above.
                    SendInspectionInformUsers(newInspection, existingInspectionType, incidentLocation, timeZone);
                }
                else
                {
                    LogInfo("## Skipping role-based scheduled inspection notification as flag is disabled ##", methodNameOrCallerName: "HandleInspectionCreation");
                }

                 // The inspection id becomes this site's entry in the log's EntityIds.
                 return newInspection.Id.ToString();
            }

            // Returned when the log was already processed; the caller then adds an empty entry.
            return null;
        }

        /// <summary>
        /// Handles creation of a Ticket (Incident) for Asset Maintenance.
        /// </summary>
        private string HandleTicketCreation(
            IncidentSitesDBO incidentLocation,
            AssetMaintenanceLogDBO assetMaintenanceLog,
            AssetMaintenanceDBO assetMaintenance,
            int systemUserId,
            AssetDBO asset,
            string orgName)
        {
            // The open status is looked up per ticket using the asset's organisation.
            var incidentStatusId = this.incidentsRepo.GetOpentIncidentStatus(asset.OrganisationId.Value);
            // ModuleCategoryId becomes the division, the system user is both owner and reporter,
            // and the site's coordinates are cast to decimal, which throws if either is null.
            var newIncident = new IncidentDBO
            {
                LocationId = incidentLocation.Id,
                IncidentStatusId = incidentStatusId,
                OwnerId = systemUserId,
                DivisionId = assetMaintenance.ModuleCategoryId,
                OrganisationId = asset.OrganisationId,
                UserId = systemUserId,
                AnonymouslyReported = false,
                Location = incidentLocation.LocationName,
                Longitude = (decimal)incidentLocation.Longitude,
                Latitude = (decimal)incidentLocation.Latitude,
                AssetsInvolved = asset.Id.ToString(),
                IncidentDescription = $"Maintenance for {asset.Name} is scheduled today"
            };
            // Short codes come from the unsaved incident's organisation and location.
            var ticketUidShortCodes = this.incidentsRepo.GetShortCodeByOrgId(newIncident);
            // The method itself is synchronous, so .Result waits for the UID task on this thread;
            // a failure inside it surfaces wrapped in an AggregateException. The UID is generated
            // even when the guard below then returns null.
            newIncident.IncidentUid = GenerateTicketUidAsync(newIncident.OrganisationId.Value, ticketUidShortCodes).Result;
            // The comment is appended after the UID step so the description written to the
            // incident and the checklist answer both contain it.
            newIncident.IncidentDescription += !string.IsNullOrWhiteSpace(assetMaintenance.Comment) ? "\n\nComments: " + assetMaintenance.Comment : string.Empty;
            // Same once-per-log guard as the other handlers: a fresh log in this run passes, a log
            // with entity ids does not.
            if (assetMaintenanceLog.EntityIds == null && assetMaintenanceLog.Status == 0)
            {
                LogInfo($"## Creating incidents for asset maintenance for asset id: {asset.Id}##", methodNameOrCallerName: "HandleTicketCreation");

                // Unlike the task path, the ticket inserts here run without an explicit
                // transaction, so each write stands on its own.
                newIncident.Id = this.incidentsRepo.CreateIncident(newIncident);

                LogInfo($"## Mapping Incident id: {newIncident.Id} with asset id: {asset.Id}##", methodNameOrCallerName: "HandleTicketCreation");
                // Links the asset to the new incident, in addition to the asset id already stored
                // as text in AssetsInvolved.
                this.incidentsRepo.AddIncidentAssets(asset.Id.Value, newIncident.Id);

                // Looks for a checklist question labelled "Description" in the division given by
                // ModuleCategoryId; a positive id means one exists.
                var descriptionCheckListId = this.divisionsRepo.GetCheckListIdByQuestion("Description", assetMaintenance.ModuleCategoryId);
                // Either branch stores the full incident description as a checklist answer, so the
                // ticket always has a description response.
                if (descriptionCheckListId > 0)
                {
                    var checklist = new CheckListDetails
                    {
                        CheckListId = descriptionCheckListId,
                        Answer = newIncident.IncidentDescription,
                        IncidentId = newIncident.Id
                    };
                    this.divisionsRepo.InsertCheckListResponse(checklist);
                }
                else
                {
                    // The new question is placed after the existing ones; with 4 checklist items
                    // in the division it gets DisplayOrder 5.
                    var divisionCheckListCount = this.divisionsRepo.GetCountOfChecklist(assetMaintenance.ModuleCategoryId);
                    // A free-text, optional, single-select question is added to the division so
                    // the description has somewhere to be stored; later tickets for a division
                    // only find it through the "Description" lookup above if that lookup matches
                    // this question.
                    var checklist = new CheckListDBO
                    {
                        DivisionId = assetMaintenance.ModuleCategoryId,
                        CheckListType = CheckListType.Checklist,
                        IsMandatory = false,
                        MultiSelect = false,
                        DisplayOrder = divisionCheckListCount + 1,
                        Question = "Describe the incident",
                        QuestionType = QuestionType.FREETEXT,
                        Status = RecordStatus.Active
                    };
                    // The id returned by the insert links the description answer below to the new
                    // question.
                    checklist.Id = this.divisionsRepo.CreateDefaultChecklist(checklist);

                    var incidentChecklist = new CheckListDetails
                    {
                        CheckListId = checklist.Id.Value,
                        Answer = newIncident.IncidentDescription,
                        IncidentId = newIncident.Id
                    };
                    this.divisionsRepo.InsertCheckListResponse(incidentChecklist);
                }

                // Creating activity log
                LogInfo($"## Creating activity for Incident: {newIncident.Id}##", methodNameOrCallerName: "HandleTicketCreation");
                // The activity's Data is a JSON object with the creator shown as "System User",
                // the ticket UID and the organisation name passed in from the caller.
                var incidentUpdate = new ActivityDBO
                {
                    OrganisationId = asset.OrganisationId,
                    IncidentId = newIncident.Id,
                    CreatedBy = systemUserId,
                    ActivityType = ActivityType.INCIDENT_CREATION,
                    Data = JsonConvert.SerializeObject(new
                    {
                        CreatedBy = "System User",
                        TicketId = newIncident.IncidentUid,
                        OrgName = orgName
                    })
                };
                // Written after the incident and its checklist answer exist, so the activity
                // refers to a saved incident id.
                this.notificationsRepo.InsertActivity(incidentUpdate);

                LogInfo($"## New Activity Id: {asset.Id} for incident id: {newIncident.Id}##", methodNameOrCallerName: "HandleTicketCreation");

                // The history rows store the creator and modifier ids as strings.
                var incidentHistory = new IncidentHistoryDBO
                {
                    IncidentId = (int?)newIncident.Id,
                    CreatedBy = systemUserId.ToString(),
                    ModifiedBy = systemUserId.ToString(),
                    Comments = $"A new record is created during asset maintenance of {asset.Name} by system"
                };
                // Records that the ticket was made by the system during maintenance of the named
                // asset.
                this.incidentsRepo.CreateIncidentHistory(incidentHistory);

                // Sending push notification to Inform-To user's
                var userIds = assetsRepo.GetUserIdsBasedOnAssetMaintenanceId(assetMaintenance.Id, newIncident.OrganisationId.Value, newIncident.LocationId.Value);
                // Recipients are the inform-to users for this maintenance at the incident's
                // location; with none, no event is published.
                if (userIds != null && userIds.Count > 0)
                    this.SendTicketCreationNotification(newIncident, userIds);

                // The incident id becomes this site's entry in the log's EntityIds.
                return newIncident.Id.ToString();
            }

            // Reached for an already-processed log; the incident UID was computed but no rows were
            // written.
            return null;
        }
        /// <summary>
        /// Builds a ticket UID from the organisation's "TicketUIDFormatOptions" page flag: the
        /// configured attributes joined by the separator, then a five-digit serial one above the
        /// highest serial already used under that prefix. Without that flag it instead returns a
        /// random UID that no existing incident uses.
        /// </summary>
        public async Task<string> GenerateTicketUidAsync(int orgId, TicketShortCodesDTO shortCodes)
        {
            var organisationRepository = new OrganisationRepo(this._conn);
            var jsonData = await organisationRepository.GetOrganisationPreferences(orgId);

            var pageFlags = new List<Dictionary<string, dynamic>>();

            // Deserialize if not empty
            if (!string.IsNullOrWhiteSpace(jsonData.PageFlags))
            {
                // Only non-blank PageFlags are deserialized; otherwise the empty list leads to the
                // random-UID fallback below.
                pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(jsonData.PageFlags);
            }

            // Check for "TicketUIDFormatOptions"
            var uidFormatObject = pageFlags.FirstOrDefault(p => p.ContainsKey("TicketUIDFormatOptions"));

            // If missing or null, fallback to 5-digit serial only
            if (pageFlags == null || pageFlags.Count == 0 || uidFormatObject == null)
            {
                string fallbackUid;
                bool uidExists;

                // Keeps drawing random UIDs until the repository reports one that no incident
                // already has, so the result is unique at the time of the check.
                do
                {
                    fallbackUid = RandomGenerationHelper.GenerateRandomUID();
                    uidExists = this.incidentsRepo.VerifyWhetherIncidentUIDExists(fallbackUid);
                }
                while (uidExists);

                return fallbackUid;
            }

            // Proceed to parse format options
            var formatOptionsJToken = uidFormatObject["TicketUIDFormatOptions"] as JObject;
            var formatOptions = formatOptionsJToken?.ToObject<InspectionUIDFormatOptions>();

            // A format with no attributes cannot build a prefix, so it is rejected instead of
            // producing a bare serial.
            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Ticket UID format configuration.");
            }

            // The separator defaults to "/" and the optional list to empty when the configuration
            // leaves them out.
            var separator = formatOptions.Separator ?? "/";
            var optionalAttrs = formatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            // Build UID parts based on attributes
            foreach (var attr in formatOptions.Attributes)
            {
                // Only an optional SiteShortCode can be skipped, and only when the site has no
                // short code; any other attribute is always processed.
                if (optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                // Attribute order sets part order, but the serial is always appended last whatever
                // its position in the list; an unknown attribute name aborts with an exception.
                switch (attr)
                {
                    case "FiveDigitSerialNumber":
                        break; // handled later

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "TicketCategoryShortCode":
                        parts.Add(shortCodes.TicketCategoryShortCode);
                        break;

                    case "CurrentYear":
                        // Two-digit year from the four-digit UTC year, for example 2025 gives
                        // "25".
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    case "T_SSC":
                        parts.Add("T");
                        break;

                    default:
                        throw new InvalidOperationException($"Unknown Ticket UID attribute: {attr}");
                }
            }

            // Example: attributes OrganisationShortCode, CurrentYear, FiveDigitSerialNumber with
            // separator "/" and short code "ORG" in 2025 give the prefix "ORG/25".
            var basePrefix = string.Join(separator, parts);
            // All ticket UIDs of the organisation are loaded and filtered here, not in the query.
            var existingUids = await this.incidentsRepo.GetExistingTicketUids(orgId);

            var existingSerialNumbers = new List<int>();
            foreach (var uid in existingUids)
            {
                // The separator is added to the prefix so "ORG/25" matches "ORG/25/00041" but not
                // "ORG/251/00003".
                if (uid.StartsWith(basePrefix + separator))
                {
                    // Only a fully numeric remainder counts; "ORG/25/SITE/00003" leaves
                    // "SITE/00003", which fails TryParse and is ignored.
                    if (int.TryParse(uid.Substring((basePrefix + separator).Length), out int serial))
                    {
                        existingSerialNumbers.Add(serial);
                    }
                }
            }

            var startSerial = 1;
            // Continuing the example, existing serials 7 and 41 give 42; with no match the series
            // starts at 1.
            var nextSerial = existingSerialNumbers.Any() ? existingSerialNumbers.Max() + 1 : startSerial;

            // D5 zero-pads to five digits, so 42 becomes "00042"; serials above 99999 print with
            // more digits.
            parts.Add(nextSerial.ToString("D5"));
            return string.Join(separator, parts);
        }
        /// <summary>
        /// Builds an inspection UID the same way as the ticket UID, but from
        /// "InspectionUIDFormatOptions", with "I" for the I_SSC attribute and the inspection type
        /// short code. There is no random fallback when the configuration is missing, and the first
        /// serial can be raised through SerialNumberMin.
        /// </summary>
        public async Task<string> GenerateInspectionUidAsync(int orgId, InspectionShortCodesDTO shortCodes)
        {
            var organisationRepository = new OrganisationRepo(this._conn);
            var jsonData = await organisationRepository.GetOrganisationPreferences(orgId);
            // PageFlags is deserialized without a blank check, so the organisation must have page
            // flags stored for inspection UIDs to be generated.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(jsonData.PageFlags);

            var uidFormatObject = pageFlags
                .FirstOrDefault(p => p.ContainsKey("InspectionUIDFormatOptions"));

            // A missing format is an error here, which stops the inspection handler before
            // anything is inserted.
            if (uidFormatObject == null)
                throw new InvalidOperationException("InspectionUIDFormatOptions not found in PageFlags");

            var formatOptionsJToken = uidFormatObject["InspectionUIDFormatOptions"] as JObject;
            var formatOptions = formatOptionsJToken?.ToObject<InspectionUIDFormatOptions>();

            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid UID format options for inspection.");
            }

            var separator = formatOptions.Separator ?? "/";
            var optionalAttributes = formatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            // Build UID string
            foreach (var attr in formatOptions.Attributes)
            {
                // As for tickets, only an optional SiteShortCode with no value is left out of the
                // prefix.
                if (optionalAttributes.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                // FiveDigitSerialNumber adds nothing inside the loop; the serial is appended after
                // the loop.
                switch (attr)
                {
                    case "FiveDigitSerialNumber":
                        break; // To be processed later

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "InspectionTypeShortCode":
                        parts.Add(shortCodes.InspectionTypeShortCode);
                        break;

                    case "CurrentYear":
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    case "I_SSC":
                        parts.Add("I");
                        break;

                    default:
                        throw new InvalidOperationException($"Unknown UID attribute: {attr}");
                }
            }

            // Get existing UIDs
            var basePrefix = string.Join(separator, parts);
            // All inspection UIDs of the organisation are compared against the built prefix.
            var existingUids = await this.inspectionsRepo.GetExistingInspectionUids(orgId);

            // Extract the serial numbers from matching UIDs
            var existingSerialNumbers = new List<int>();
            foreach (var uid in existingUids)
            {
                if (uid.StartsWith(basePrefix + separator))
                {
                    // Matching UIDs whose remainder is not a whole integer are skipped.
                    if (int.TryParse(uid.Substring((basePrefix + separator).Length), out int serial))
                    {
                        existingSerialNumbers.Add(serial);
                    }
                }
            }

            // Determine next serial number
            if (!int.TryParse(formatOptions.SerialNumberMin, out int startSerial))
                startSerial = 1;

            // SerialNumberMin applies only when no UID with this prefix exists yet: with "100"
            // configured and no matches the serial is 100, shown as "00100". Once serials exist
            // the next one is the highest plus one, whatever the minimum; a missing or non-numeric
            // minimum means 1.
            var nextSerial = existingSerialNumbers.Any()
                ? existingSerialNumbers.Max() + 1
                : startSerial;

            parts.Add(nextSerial.ToString("D5")); // 5-digit padded serial

            return string.Join(separator, parts);
        }
        /// <summary>
        /// Builds a task UID in three steps: read the organisation's task format, turn its
        /// attributes into prefix parts, then append the next five-digit serial for that prefix.
        /// Unlike the ticket and inspection generators, a blank task category short code is always
        /// left out.
        /// </summary>
        public async Task<string> GenerateTaskUidAsync(int orgId, TaskShortCodesDTO shortCodes)
        {
            // Throws when the organisation has no valid task UID format, which stops task creation
            // before the transaction's inserts.
            var formatOptions = await GetTaskUidFormatOptions(orgId);
            var separator = formatOptions.Separator ?? "/";
            var optionalAttributes = formatOptions.OptionalAttributes ?? new List<string>();

            // The parts list is the one that receives the serial below, so the prefix used to
            // search for serials and the final UID share the same parts.
            var parts = BuildTaskUidParts(formatOptions.Attributes, shortCodes, optionalAttributes);
            var basePrefix = string.Join(separator, parts);

            // Example: prefix "ORG/TA" with existing "ORG/TA/00009" gives 10 and the UID
            // "ORG/TA/00010".
            var nextSerial = await GetNextSerialNumber(orgId, basePrefix, separator);
            parts.Add(nextSerial.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Reads and validates the "TaskUIDFormatOptions" page flag; a missing flag, a non-object
        /// value or an empty attribute list all raise InvalidOperationException.
        /// </summary>
        private async Task<TaskUIDFormatOptions> GetTaskUidFormatOptions(int orgId)
        {
            var organisationRepository = new OrganisationRepo(this._conn);
            var jsonData = await organisationRepository.GetOrganisationPreferences(orgId);
            // PageFlags is parsed without a blank check, so an organisation without stored page
            // flags fails here.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(jsonData.PageFlags);

            var uidFormatObject = pageFlags.FirstOrDefault(p => p.ContainsKey("TaskUIDFormatOptions"));

            if (uidFormatObject == null)
            {
                throw new InvalidOperationException("Task UID format configuration not found for this organisation.");
            }

            var formatOptionsJToken = uidFormatObject["TaskUIDFormatOptions"] as JObject;
            var formatOptions = formatOptionsJToken?.ToObject<TaskUIDFormatOptions>();

            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Task UID format. Please verify UID format configuration in organisation preferences.");
            }

            return formatOptions;
        }

        /// <summary>
        /// Resolves each attribute in order, skipping those the rules below drop; any attribute
        /// that resolves to null, not only the serial marker, is left out of the parts.
        /// </summary>
        private static List<string> BuildTaskUidParts(List<string> attributes, TaskShortCodesDTO shortCodes, List<string> optionalAttrs)
        {
            var parts = new List<string>();

            foreach (var attr in attributes)
            {
                if (ShouldSkipTaskUidAttribute(attr, shortCodes, optionalAttrs))
                {
                    continue;
                }

                var uidPart = ResolveTaskUidAttribute(attr, shortCodes);
                if (uidPart != null)
                {
                    parts.Add(uidPart);
                }
            }

            return parts;
        }

        private static bool ShouldSkipTaskUidAttribute(string attr, TaskShortCodesDTO shortCodes, List<string> optionalAttrs)
        {
            // SiteShortCode is skipped only when listed as optional and the site has no short
            // code; when required and missing it resolves to null and is dropped by the null check
            // instead.
            var isOptionalSiteMissing = optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode);
            // The task category short code is dropped whenever it is blank, whether or not it is
            // listed as optional, so tasks without a category still get a UID.
            var isTaskCategoryMissing = attr == "TaskCategoryShortCode" && string.IsNullOrWhiteSpace(shortCodes.TaskCategoryShortCode);

            return isOptionalSiteMissing || isTaskCategoryMissing;
        }

        /// <summary>
        /// Maps an attribute name to its UID text; "At_SSC" gives the fixed "TA", CurrentYear gives
        /// the two-digit UTC year, and an unknown name throws.
        /// </summary>
        private static string ResolveTaskUidAttribute(string attr, TaskShortCodesDTO shortCodes)
        {
            switch (attr)
            {
                case "OrganisationShortCode":
                    return shortCodes.OrganisationShortCode;
                case "SiteShortCode":
                    return shortCodes.SiteShortCode;
                case "TaskCategoryShortCode":
                    return shortCodes.TaskCategoryShortCode;
                case "CurrentYear":
                    return DateTime.UtcNow.Year.ToString().Substring(2);
                case "At_SSC":
                    return "TA";
                // Returning null marks the serial position; the serial itself is appended by the
                // caller after the prefix is built.
                case "FiveDigitSerialNumber":
                    return null;
                default:
                    throw new InvalidOperationException($"Unknown UID attribute: {attr}");
            }
        }

        /// <summary>
        /// Scans the organisation's task UIDs for the prefix followed by the separator and returns
        /// one more than the highest serial found, or 1 if none match.
        /// </summary>
        private async Task<int> GetNextSerialNumber(int orgId, string basePrefix, string separator)
        {
            var existingUids = await this.taskRepo.GetExistingTaskUids(orgId);
            var prefixWithSeparator = basePrefix + separator;

            // Matching UIDs with a non-numeric remainder count as serial 0 instead of being
            // skipped, so for "ORG/TA/X1" alone the result is 0 + 1 = 1.
            var existingSerialNumbers = existingUids
                .Where(uid => uid.StartsWith(prefixWithSeparator))
                .Select(uid => ParseSerialFromUid(uid, prefixWithSeparator))
                .ToList();

            return existingSerialNumbers.Any() ? existingSerialNumbers.Max() + 1 : 1;
        }

        private static int ParseSerialFromUid(string uid, string prefixWithSeparator)
        {
            // int.TryParse accepts a leading sign and surrounding whitespace, so a remainder like
            // " 12" still parses to 12.
            return int.TryParse(uid.Substring(prefixWithSeparator.Length), out int serial) ? serial : 0;
        }

        /// <summary>
        /// Sends push notification for a newly scheduled inspection if the user configured Inform To users so that the users
        /// will be informed when there an inspection due
        /// </summary>
        /// <param name="inspection"> Inspection Details</param>
        /// <param name="inspectionTypeName"> Inspection type name</param>
        /// <param name="siteName"> Site name</param>
        /// <param name="timeZoneByOrgId"> Time zone of the organisation</param>
        /// <param name="userIds"> Users to notify</param>
        public void SendInspectionCreationNotification(InspectionDBO inspection, string inspectionTypeName, string siteName, string timeZoneByOrgId, List<int> userIds)
        {
            // Both log lines run even when the list is empty, so the recipients are recorded
            // before the empty check.
            LogInfo($"## Sending notification to Inform-to users for Inspection ##", methodNameOrCallerName: "SendInspectionCreationNotification");
            LogInfo("## Notification to be sent for these users: " + JsonConvert.SerializeObject(userIds), methodNameOrCallerName: nameof(SendInspectionCreationNotification));

            if (userIds != null && userIds.Count() > 0)
            {
                // Recipients travel as one JSON array string such as "[12,15]", not as separate
                // values.
                var UserIds = JsonConvert.SerializeObject(userIds);
                // The event name comes from this project's own Events enum, while the ticket and
                // role-based events use the API enum under the AppEvents alias.
                var notificationObject = new Event(IncidentReporter.RenewalReminder.Models.Events.NEW_INSPECTION_CREATED.ToString());
                notificationObject.Add("UserIds", UserIds);
                notificationObject.Add("InspectionUID", inspection.Uid);
                notificationObject.Add("Name", inspection.Name);
                notificationObject.Add("Type", inspectionTypeName);
                notificationObject.Add("Site", siteName);
                // The status field is always the text "Completed", matching the status the
                // inspection handler assigns.
                notificationObject.Add("Status", InspectionStatusEnum.Completed.ToString());
                notificationObject.Add("CreatedBy", "System");
                // CreatedOn is UTC when set, so it is converted to the organisation's time zone
                // and formatted as day, short month, year and 12-hour time, such as "05-Mar-2025
                // 02:30:00 PM".
                notificationObject.Add("CreatedOn", TimeConverter.LocalTime(inspection.CreatedOn, timeZoneByOrgId).ToString("dd-MMM-yyyy hh:mm:ss tt"));
                notificationObject.Add("InspectionId", inspection.Id.ToString());

                // The event goes to the topic named by the INSPECTION_NOTIFICATION_TOPIC_NAME app
                // setting.
                LogInfo("Pushing Inspection Inform Users event to NSQ ", methodNameOrCallerName: "SendInspectionCreationNotification");
                LogInfo("NotificationObject: {@Object}", notificationObject, methodNameOrCallerName: "SendInspectionCreationNotification");

                // Publishing to NSQ
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["INSPECTION_NOTIFICATION_TOPIC_NAME"], true);
            }
        }

        /// <summary>
        /// Sends push notification for a newly created ticket to the configured Inform To users
        /// </summary>
        /// <param name="incident"> Incident details</param>
        /// <param name="userIds"> Users to notify</param>
        public void SendTicketCreationNotification(IncidentDBO incident, List<int> userIds)
        {
            // Publishes only when at least one recipient is given; a null or empty list just logs.
            LogInfo($"## Sending notification to Inform-to users for Ticket ##", methodNameOrCallerName: "SendTicketCreationNotification");
            LogInfo("## Notification to be sent for these users: " + JsonConvert.SerializeObject(userIds), methodNameOrCallerName: nameof(SendTicketCreationNotification));
            if (userIds != null && userIds.Count() > 0)
            {
                var UserIds = JsonConvert.SerializeObject(userIds);
                // This event carries only the incident id and the recipients; the rest of the
                // ticket is not part of the payload.
                var notificationObject = new Event(AppEvents.NEW_INCIDENT.ToString());
                notificationObject.Add("IncidentId", incident.Id);
                notificationObject.Add("UserIds", UserIds);

                LogInfo("Pushing Inspection Inform Users event to NSQ ", methodNameOrCallerName: "SendTicketCreationNotification");
                LogInfo("NotificationObject: {@Object}", notificationObject, methodNameOrCallerName: "SendTicketCreationNotification");
                // The ticket event goes to the NOTIFICATIONS_TOPIC_NAME topic, unlike the two
                // inspection events.
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
            }
        }

        /// <summary>
        ///  Sends push notification for a newly scheduled inspection if the user configured Inform To users so that the users
        ///will be informed when there an inspection due
        /// </summary>
        /// <param name="inspection"> Inspection Details</param>
        /// <param name="existingInspectionType"> Inspection Type Details</param>
        /// <param name="incidentLocation"> Incident Location Details</param>
        /// <param name="timeZoneByOrgId"> timezone Details</param>
        public void SendInspectionInformUsers(InspectionDBO inspection, InspectionTypeDBO existingInspectionType, IncidentSitesDBO incidentLocation, string timeZoneByOrgId)
        {
            // The module id for "Inspections" selects which stored inform-user preferences apply.
            var taltetorRepo = new TaltetorRepo(this._conn);
            var mimetoId = taltetorRepo.GetMimetoModuleIdByModuleName("Inspections");

            LogInfo($"## Sending notification to Inform-to users for Inspection ##", methodNameOrCallerName: "SendInspectionInformUsers");
            // Recipients come from preferences for the organisation, that module and the
            // inspection's site, so they can differ from the inform-to users of the maintenance.
            var userIds = inspectionsRepo.GetInformUsersFromPreferences(inspection.OrganisationId, mimetoId, incidentLocation.Id);

            LogInfo("## Notification to be sent for these users: " + JsonConvert.SerializeObject(userIds), methodNameOrCallerName: nameof(SendInspectionInformUsers));

            // With no matching preferences nothing is published.
            if (userIds != null && userIds.Count() > 0)
            {
                var userIdsString = JsonConvert.SerializeObject(userIds);

                // The payload matches the creation notification field for field, but the event
                // name is the assignee notification from the API enum.
                var notificationObject = new Event(AppEvents.NOTIFICATION_FOR_INSPECTION_ASSIGNEES.ToString());
                notificationObject.Add("UserIds", userIdsString);
                notificationObject.Add("InspectionUID", inspection.Uid);
                notificationObject.Add("Name", inspection.Name);
                notificationObject.Add("Type", existingInspectionType.InspectionTypeName);
                notificationObject.Add("Site", incidentLocation.LocationName);
                notificationObject.Add("Status", InspectionStatusEnum.Completed.ToString());
                notificationObject.Add("CreatedBy", "System");
                // Converted from UTC to the organisation's time zone with the same format as the
                // other inspection event.
                notificationObject.Add("CreatedOn", TimeConverter.LocalTime(inspection.CreatedOn, timeZoneByOrgId).ToString("dd-MMM-yyyy hh:mm:ss tt"));
                notificationObject.Add("InspectionId", inspection.Id.ToString());

                LogInfo("Pushing Inspection Inform Users event to NSQ ", methodNameOrCallerName: "SendInspectionInformUsers");
                LogInfo("NotificationObject: {@Object}", notificationObject, methodNameOrCallerName: "SendInspectionInformUsers");

                // Publishing to NSQ
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["INSPECTION_NOTIFICATION_TOPIC_NAME"], true);
            }
        }

        /// <summary>
        /// Creates a preventive-maintenance record through the preventive-maintenance business
        /// class. It picks a startable workflow state for the category, pre-fills checks from the
        /// category configuration with the asset linked in, and sets the due date to the log's
        /// scheduled time. Every failure is raised as an exception instead of returning null, and
        /// it does not check the log's EntityIds or status itself.
        /// </summary>
        private async Task<string> HandlePreventiveMaintenanceCreation(
            IncidentSitesDBO incidentLocation,
            AssetMaintenanceLogDBO assetMaintenanceLog,
            AssetMaintenanceDBO assetMaintenance,
            int systemUserId,
            AssetDBO asset)
        {
            LogInfo(
                $"Creating Preventive Maintenance. Asset Id: {asset.Id}, SiteId: {incidentLocation.Id}",
                methodNameOrCallerName: "HandlePreventiveMaintenanceCreation");

            // Get user role
            var userRepo = new UsersRepo(_connectionString);
            // This repository is built from the connection string, not the shared connection; a
            // missing user gives role 0.
            var user = userRepo.GetUserById(systemUserId);
            int userRole = (int)(user?.Role ?? 0);

            // Fetch startable states like Inspection V2
            var startableRequest = new IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow.GetStartableStatesRequestDto
            {
                UserId = systemUserId,
                UserRoles = new List<int> { userRole }
            };
            // The category id is sent as a dimension, so the workflow handler can return states
            // specific to that category.
            startableRequest.Dimensions = new Dictionary<string, List<string>>
            {
                { "CategoryTypeId", new List<string> { assetMaintenance.ModuleCategoryId.ToString() } }
            };

            // The module id is resolved by name on each call and is used for both the state lookup
            // and the configuration lookup.
            int mimetoModuleId = new TaltetorRepo(this._conn).GetMimetoModuleIdByModuleName("Preventive Maintenance");
            List<IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow.GetWorkflowStateResponseDto> startableStates = null;

            var stateHandler = new IncidentReporter.API.Handlers.EntityStateWorkflowHandler();
            // A null result or one without IsSuccess leaves startableStates null, which leads to
            // the exception below.
            var startableResult = await stateHandler.GetStartableWorkflowStatesAsync(assetMaintenance.OrganisationId.Value, mimetoModuleId, startableRequest);

            if (startableResult != null && startableResult.IsSuccess)
            {
                startableStates = startableResult.Data;
            }

            // PICK DRAFT STATE
            if (startableStates == null || !startableStates.Any())
            {
                // Without a startable state no trigger can be chosen, so creation stops and the
                // caller's catch ends the run.
                throw new InvalidOperationException(
                    $"No startable states found for Preventive Maintenance module {mimetoModuleId} for org {assetMaintenance.OrganisationId.Value}");
            }

            // A state named "Draft", in any letter case, is preferred.
            var selectedState = startableStates.FirstOrDefault(s =>
                string.Equals(s.StateName, "Draft", StringComparison.OrdinalIgnoreCase));

            if (selectedState == null)
            {
                // Otherwise the state with the lowest StateOrder is used; for orders 3, 1 and 2
                // that is the state with order 1.
                selectedState = startableStates.OrderBy(s => s.StateOrder).FirstOrDefault();
            }

            // The due date is the log's scheduled time, so the record is due when the maintenance
            // was scheduled, not when the job ran.
            DateTime? assetMaintenanceDueDate = assetMaintenanceLog.ScheduledOn;

            string startTrigger = selectedState?.StartTrigger;

            // Fetch preventive maintenance configuration
            var pmConfigRepo = new CategoryConfigurationsRepo(_connectionString);
            // The configuration is looked up by organisation, module and category; when none
            // exists or it is blank the request is sent with null checks.
            var pmCategoryConfig = await pmConfigRepo.GetCategoryConfigurationByIdAsync(
                assetMaintenance.OrganisationId.Value,
                mimetoModuleId,
                assetMaintenance.ModuleCategoryId);
            JToken pmConfiguration = null;
            if (pmCategoryConfig != null && !string.IsNullOrWhiteSpace(pmCategoryConfig.Configuration))
            {
                // The parsed configuration becomes the request's checks, so the edits below change
                // what is sent.
                pmConfiguration = JToken.Parse(pmCategoryConfig.Configuration);
                // Link the asset to module-association checks that target the assets module
                int assetModuleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(_connectionString)
                    .GetMimetoModuleIdByModuleName("Assets");
                // Expects Sections as an array whose items each hold a Checks array; other shapes
                // are left unchanged.
                var sections = pmConfiguration["Sections"] as JArray;
                if (sections != null)
                {
                    foreach (var section in sections)
                    {
                        var checks = section["Checks"] as JArray;
                        if (checks != null)
                        {
                            foreach (var check in checks)
                            {
                                if (string.Equals(check["Type"]?.ToString(), "module-association", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The association settings are read under either a PascalCase
                                    // or a camelCase key, so both spellings stored in
                                    // configuration are handled.
                                    var mac = check["CheckConfiguration"]?["ModuleAssociationConfiguration"] ?? check["CheckConfiguration"]?["moduleAssociationConfiguration"];
                                    // The target module id is likewise read in camelCase first,
                                    // then PascalCase; a missing id counts as 0 and only a match
                                    // with the Assets module id qualifies.
                                    if ((mac?["targetModuleId"]?.Value<int?>() ?? mac?["TargetModuleId"]?.Value<int?>() ?? 0) == assetModuleId)
                                    {
                                        // The check's value becomes a one-element array holding
                                        // the asset id, replacing any earlier value, so each
                                        // matching check points at this asset.
                                        check["Value"] = new JArray(asset.Id.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // SiteId comes from the current site, so the caller's loop creates one record per
            // linked site.
            var createPmRequest = new IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance.CreatePreventiveMaintenanceRequestDto
            {
                SiteId = incidentLocation.Id,
                CategoryId = assetMaintenance.ModuleCategoryId,
                DueDate = assetMaintenanceDueDate,
                StartTrigger = startTrigger,
                Checks = pmConfiguration  // Initialize checks from category configuration
            };

            // The business class runs as the system user, taken from this request parameter.
            var pmRequestParams = new IncidentReporter.API.Models.RequestParams
            {
                CurentUserId = systemUserId
            };

            var pmBll = new IncidentReporter.API.BLL.PreventiveMaintenanceBll(_connectionString, pmRequestParams);

            var result = await pmBll.CreatePreventiveMaintenanceAsync(
                assetMaintenance.OrganisationId.Value,
                createPmRequest);

            // Any non-success status becomes an exception that carries the returned message.
            if (result.Status != IncidentReporter.API.Models.ResponseStatus.Success)
            {
                throw new InvalidOperationException(
                    $"Failed to create Preventive Maintenance: {result.Message}");
            }

            // The result data is read through JSON because its shape is not typed here.
            var pmDataObj = JObject.FromObject(result.Data);
            // The id is taken from PreventiveMaintenanceId, then MaintenanceId, and becomes 0 when
            // neither is present, so "0" can be recorded in the log's EntityIds.
            int pmId = pmDataObj["PreventiveMaintenanceId"]?.Value<int>()
                      ?? pmDataObj["MaintenanceId"]?.Value<int>()
                      ?? 0;

            LogInfo(
                $"Successfully created Preventive Maintenance. ID: {pmId}, Org ID: {assetMaintenance.OrganisationId.Value}",
                methodNameOrCallerName: "HandlePreventiveMaintenanceCreation");

            return pmId.ToString();
        }

        /// <summary>
        /// Creates a version-2 inspection through the same steps as the preventive-maintenance
        /// path, with the "Inspection V2" module: pick a startable state, preferring "Draft" and
        /// then the lowest StateOrder, pre-fill checks with the asset linked in, and create through
        /// the version-2 business class. No due date is sent, and failures are raised as
        /// exceptions.
        /// </summary>
        private async Task<string> HandleInspectionV2Creation(
            IncidentSitesDBO incidentLocation,
            AssetMaintenanceLogDBO assetMaintenanceLog,
            AssetMaintenanceDBO assetMaintenance,
            int systemUserId,
            AssetDBO asset)
        {
            LogInfo(
                $"Creating Inspection V2. Asset Id: {asset.Id}, SiteId: {incidentLocation.Id}",
                methodNameOrCallerName: "HandleInspectionV2Creation");

            // Get user role
            var userRepo = new UsersRepo(_connectionString);
            // Built from the connection string like the other repositories in this path; an
            // unknown user gives role 0.
            var user = userRepo.GetUserById(systemUserId);
            int userRole = (int)(user?.Role ?? 0);

            // Fetch startable states
            var startableRequest = new IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow.GetStartableStatesRequestDto
            {
                UserId = systemUserId,
                UserRoles = new List<int> { userRole }
            };
            startableRequest.Dimensions = new Dictionary<string, List<string>>
            {
                { "CategoryTypeId", new List<string> { assetMaintenance.ModuleCategoryId.ToString() } }
            };

            // This module id drives the state lookup and the category configuration lookup.
            int mimetoModuleId = new TaltetorRepo(this._conn).GetMimetoModuleIdByModuleName("Inspection V2");
            List<IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow.GetWorkflowStateResponseDto> startableStates = null;

            var stateHandler = new IncidentReporter.API.Handlers.EntityStateWorkflowHandler();
            // Unless the result is non-null and successful, no states are taken and the exception
            // below follows.
            var startableResult = await stateHandler.GetStartableWorkflowStatesAsync(assetMaintenance.OrganisationId.Value, mimetoModuleId, startableRequest);

            if (startableResult != null && startableResult.IsSuccess)
            {
                startableStates = startableResult.Data;
            }

            // PICK DRAFT STATE
            if (startableStates == null || !startableStates.Any())
            {
                throw new InvalidOperationException(
                    $"No startable states found for Inspection V2 module {mimetoModuleId} for org {assetMaintenance.OrganisationId.Value}");
            }

            // A state named "Draft", ignoring case, is preferred when it is among the startable
            // states.
            var selectedState = startableStates.FirstOrDefault(s =>
                string.Equals(s.StateName, "Draft", StringComparison.OrdinalIgnoreCase));

            if (selectedState == null)
            {
                // Falls back to the lowest StateOrder when no Draft state is returned.
                selectedState = startableStates.OrderBy(s => s.StateOrder).FirstOrDefault();
            }

            string startTrigger = selectedState?.StartTrigger;

            // Fetch inspection configuration from CategoryConfigurations table
            var configRepo = new CategoryConfigurationsRepo(_connectionString);
            // With no configuration row, or a blank one, the inspection is created with null
            // checks.
            var categoryConfig = await configRepo.GetCategoryConfigurationByIdAsync(
                assetMaintenance.OrganisationId.Value,
                mimetoModuleId,
                assetMaintenance.ModuleCategoryId);

            JToken inspectionConfiguration = null;
            // Walks Sections[].Checks[] and links the asset in every module-association check
            // aimed at the Assets module, accepting either key casing.
            if (categoryConfig != null && !string.IsNullOrWhiteSpace(categoryConfig.Configuration))
            {
                inspectionConfiguration = JToken.Parse(categoryConfig.Configuration);
                
                // Link the asset to module-association checks that target the assets module
                int assetModuleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(_connectionString)
                    .GetMimetoModuleIdByModuleName("Assets");
                var sections = inspectionConfiguration["Sections"] as JArray;
                if (sections != null)
                {
                    foreach (var section in sections)
                    {
                        var checks = section["Checks"] as JArray;
                        if (checks != null)
                        {
                            foreach (var check in checks)
                            {
                                if (string.Equals(check["Type"]?.ToString(), "module-association", StringComparison.OrdinalIgnoreCase))
                                {
                                    var mac = check["CheckConfiguration"]?["ModuleAssociationConfiguration"] ?? check["CheckConfiguration"]?["moduleAssociationConfiguration"];
                                    if ((mac?["targetModuleId"]?.Value<int?>() ?? mac?["TargetModuleId"]?.Value<int?>() ?? 0) == assetModuleId)
                                    {
                                        // Overwrites the check value with a one-element array
                                        // holding this asset's id.
                                        check["Value"] = new JArray(asset.Id.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Create inspection request with all required fields
            var createInspectionRequest = new IncidentReporter.DAL.Models.DTOs.InspectionV2.CreateInspectionV2RequestDto
            {
                SiteId = incidentLocation.Id,
                CategoryId = assetMaintenance.ModuleCategoryId,
                StartTrigger = startTrigger,
                Checks = inspectionConfiguration  // Initialize checks from category configuration
            };

            // Create RequestParams with system user ID
            var inspectionRequestParams = new IncidentReporter.API.Models.RequestParams
            {
                CurentUserId = systemUserId
            };

            // Create inspection using V2 BLL
            var inspectionBll = new IncidentReporter.API.BLL.InspectionV2Bll(_connectionString, inspectionRequestParams);

            // Runs as the system user through the request parameters built just above.
            var result = await inspectionBll.CreateInspectionV2Async(
                assetMaintenance.OrganisationId.Value,
                createInspectionRequest);

            // Any status other than success is raised with the returned message and ends the run
            // through the caller's catch.
            if (result.Status != IncidentReporter.API.Models.ResponseStatus.Success)
            {
                throw new InvalidOperationException(
                    $"Failed to create Inspection V2: {result.Message}");
            }

            var inspectionData = JObject.FromObject(result.Data);
            // The id is read from InspectionId in the serialized result; if absent it is 0, and
            // "0" is added to the log's EntityIds.
            int inspectionId = inspectionData["InspectionId"]?.Value<int>() ?? 0;

            LogInfo(
                $"Successfully created Inspection V2. ID: {inspectionId}, Org ID: {assetMaintenance.OrganisationId.Value}",
                methodNameOrCallerName: "HandleInspectionV2Creation");

            return inspectionId.ToString();
        }
    }
}
