/*
 * Checks usage-based maintenance rules against each asset's latest recorded usage. When usage
 * since the rule's last service baseline reaches the rule's reminder point or its limit, it
 * records an alert and creates the rule's follow-up item (an incident, a task or an inspection) at
 * each of the asset's incident sites. ExecuteUsageIncidentCheck first loads rules, usage, assets,
 * organisations, sites, divisions, checklists and units in batches, then builds everything in
 * memory in parallel lists. Writes follow in a fixed order: incidents with their assets, checklist
 * answers, notifications and activities, then tasks and inspections one transaction each, then
 * alerts and updated rule baselines last. Incident ids from the batch insert are paired with the
 * built incidents by position, so every list matched against them must keep the same order.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static IncidentReporter.RenewalReminder.Helpers.PelrivoHelper;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Inherits from PelrivoHelper, whose static LogInfo is used for the per-asset and per-rule
    /// skip messages.
    /// </summary>
    public class UsageIncidentHelper:PelrivoHelper
    {
        /// <summary>
        /// Carries progress messages and per-item failures; skip messages go through
        /// PelrivoHelper.LogInfo instead.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Runs one full pass. Anything thrown inside the try block and not handled by an inner
        /// catch ends the pass in the outer catch, which logs it and does not rethrow.
        /// </summary>
        public async Task ExecuteUsageIncidentCheck()
        {
            var connectionString = AppConfig.Get("CONNECTION_STRING");

            // Not opened here; the task or inspection phase opens it on first use, and finally
            // closes it if it was opened.
            MySqlConnection conn = new MySqlConnection(connectionString);

            try
            {
                _logger.Debug("## Started Usage Incident Execution ##");

                AssetsRepo assetsRepo = new AssetsRepo(connectionString);
                IncidentsRepo incidentsRepo = new IncidentsRepo(connectionString);
                OrganisationRepo organisationRepo = new OrganisationRepo(connectionString);
                NotificationsRepo notificationsRepo = new NotificationsRepo(connectionString);
                UsersRepo usersRepo = new UsersRepo(connectionString);
                TaskRepo taskRepo = new TaskRepo(connectionString);
                InspectionsRepo inspectionsRepo = new InspectionsRepo(connectionString);
                TaskBLL taskBLL = new TaskBLL(connectionString, null);
                IncidentsBLL incidentsBLL = new IncidentsBLL(connectionString);

                DivisionsRepo divisionsRepo = new DivisionsRepo(connectionString);

                // The rule list drives the whole pass. An early return still runs finally but
                // skips the closing debug log.
                var usageMaintenancesList = await assetsRepo.GetAllUsageMaintenanceAsync();

                if (usageMaintenancesList == null || !usageMaintenancesList.Any())
                {
                    _logger.Info("## No usage maintenance list found for processing ##");
                    return;
                }

                // Rules with no AssetId are left out of both the asset set and the per-asset rule
                // dictionary, so they are never evaluated. Their organisation and category ids
                // still take part in the batch lookups.
                var uniqueAssetIds = usageMaintenancesList.Where(u => u.AssetId.HasValue).Select(u => u.AssetId.Value).Distinct().ToList();
                var uniqueOrgIds = usageMaintenancesList.Select(u => u.OrganisationId).Distinct().ToList();
                // ModuleCategoryId serves as the division for incidents, the task category for
                // tasks and the inspection type for inspections, depending on the rule's target
                // module.
                var uniqueDivisionIds = usageMaintenancesList.Select(u => u.ModuleCategoryId).Distinct().ToList();

                // Pre-fetch all needed data in batches
                var latestAssetUsageMap = assetsRepo.GetLatestAssetUsageByAssetAndOrgIdBatch(uniqueAssetIds, uniqueOrgIds);

                var assetsMap = assetsRepo.GetAssetsByIds(uniqueAssetIds);
                var orgMap = organisationRepo.GetOrgsByIds(uniqueOrgIds);

                // Get all incident sites for assets and their locations
                var incidentSitesList = assetsRepo.GetIncidentSitesForAssets(uniqueAssetIds);
                // Holds each asset's location entries; the loop below keeps the incident sites
                // whose Id equals one of those location ids.
                var assetLocationMap = assetsRepo.GetAssetToLocationMap(uniqueAssetIds);

                // Map assetId to its incident sites (by matching locations)
                var incidentSitesMap = new Dictionary<int, List<IncidentSitesDBO>>();

                var divisionsMap = divisionsRepo.GetDivisionsByIds(uniqueDivisionIds);
                var divisionChecklistDictionary = divisionsRepo.GetCheckListIdByDivisionIds(uniqueDivisionIds);

                // One asset can carry several rules, for example one per unit or per target
                // module, so each key maps to a list.
                var usageMaintenanceDictionary = usageMaintenancesList
                .Where(u => u.AssetId.HasValue)
                .GroupBy(um => um.AssetId.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

                var orgUsageUnitsMap = assetsRepo.GetGroupedUsageUnitsByOrgId(uniqueOrgIds);

                // Every incident, task, inspection, task-asset link and activity created in this
                // pass is attributed to this user.
                int systemUserId = usersRepo.GetUserIdByUserUid("SYSTEM_USER_001");

                foreach (var assetId in uniqueAssetIds)
                {
                    if (assetLocationMap.TryGetValue(assetId, out var assetLocations))
                    {
                        var locationIds = assetLocations.Select(m => m.LocationId).Distinct().ToList();

                        // Sites are de-duplicated by Id, keeping the first row, so one site yields
                        // at most one item per rule.
                        var matchingSites = incidentSitesList
                            .Where(site => locationIds.Contains(site.Id))
                            .GroupBy(site => site.Id)
                            .Select(g => g.First())
                            .ToList();

                        incidentSitesMap[assetId] = matchingSites;
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"No site mapping found for AssetId: {assetId}",null, nameof(ExecuteUsageIncidentCheck));
                        // An asset without locations still gets an empty list. Its rules are still
                        // evaluated and its alerts and baselines still saved, but no incident,
                        // task or inspection is created for it.
                        incidentSitesMap[assetId] = new List<IncidentSitesDBO>();
                    }
                }

                // incidentsToInsert, incidentAssetsList and checkListResponses each gain exactly
                // one entry per incident, in the same order. This lets them be paired by index
                // with the ids returned from the batch insert.
                List<IncidentDBO> incidentsToInsert = new List<IncidentDBO>();
                List<int> incidentAssetsList = new List<int>();
                List<long> incidentIdsList = new List<long>();
                List<TasksDBO> tasksToInsert = new List<TasksDBO>();
                // Parallel to tasksToInsert by index. TaskId starts at 0 and is replaced with the
                // stored id once that task is written.
                var tasksToInsert_AssetIdMap = new List<(int TaskId, int AssetId)>();
                List<InspectionDBO> inspectionsToInsert = new List<InspectionDBO>();
                List<ActivityDBO> activitiesToInsert = new List<ActivityDBO>();
                List<UsageMaintenanceAlertDBO> usageMaintenanceAlertsToInsert = new List<UsageMaintenanceAlertDBO>();
                List<CheckListDetails> checkListResponses = new List<CheckListDetails>();
                List<UsageMaintenanceDBO> usageMaintenanceToUpdate = new List<UsageMaintenanceDBO>();
                // Holds the asset, site, category and rule combinations already handled in this
                // pass, so a combination never produces two items.
                HashSet<string> seenEntries = new HashSet<string>();

                foreach (var assetId in uniqueAssetIds)
                {
                    // An asset needs both recorded usage and an asset row. Without either, all its
                    // rules are skipped and none of their baselines change.
                    if (!latestAssetUsageMap.TryGetValue(assetId, out var recordedAssetUsage) ||
                        !assetsMap.TryGetValue(assetId, out var asset))
                    {
                        PelrivoHelper.LogInfo($"## No recorded usage found for asset {assetId}, skipping ##", null,nameof(ExecuteUsageIncidentCheck));
                        continue;
                    }

                    // Queried once per asset inside the loop. asset.OrganisationId must have a
                    // value, and orgMap is indexed directly, so it is expected to hold that
                    // organisation.
                    int openStatusId = incidentsRepo.GetOpentIncidentStatus(asset.OrganisationId.Value);
                    OrganisationDBO org = orgMap[asset.OrganisationId.Value];
                    string orgName = org.OrganisationName;

                    List<IncidentSitesDBO> matchingSites =
                        incidentSitesMap.ContainsKey(assetId)
                            ? incidentSitesMap[assetId]
                            : new List<IncidentSitesDBO>();

                    if (!usageMaintenanceDictionary.TryGetValue(assetId, out var usageLimitList))
                    {
                        PelrivoHelper.LogInfo($"## No usage limits found for asset {assetId}, skipping ##", null, nameof(ExecuteUsageIncidentCheck));
                        continue;
                    }

                    foreach (var usageLimit in usageLimitList)
                    {

                        // Filter usage by same unit as usage limit
                        AssetsUsageDBO latestUsageBasedOnUsageLimitUnit = recordedAssetUsage
                            .Where(u => u.UnitId == usageLimit.UnitId).FirstOrDefault();


                        // A rule with no target module is skipped before evaluation, so it gets
                        // neither an alert nor a baseline change.
                        if (usageLimit.MimetoModuleId == 0)
                        {
                            PelrivoHelper.LogInfo($"## No MIMETO module found in usage maintenance ID {usageLimit.Id} for asset {assetId}, skipping ##", null, nameof(ExecuteUsageIncidentCheck));
                            continue;
                        }

                        // The usage reading at which the rule's counter last restarted; a null
                        // baseline counts from zero.
                        decimal dynamicOldestUsage = usageLimit.LastServicedAt ?? 0;

                        var shouldCreateEntry = false;
                        var markAsSent = false;

                        if (latestUsageBasedOnUsageLimitUnit != null)
                        {
                            // Handle reminder alert
                            if (!usageLimit.IsReminderAlertSent)
                            {
                                if (usageLimit.ReminderAlertBefore != null)
                                {
                                    // Example: baseline 1000, reading 1460, limit 500, reminder
                                    // 50. The difference is 460 and the reminder point is 450; 460
                                    // / 450 truncates to 1, so a reminder fires. A reading of 1440
                                    // gives 440 / 450, which truncates to 0, so nothing fires.
                                    var currentUsageDiff = latestUsageBasedOnUsageLimitUnit.AssetUsage - dynamicOldestUsage;
                                    var limitMinusReminder = usageLimit.UsageLimit - usageLimit.ReminderAlertBefore.Value;

                                    // The truncated quotient is positive once the difference
                                    // reaches the reminder point. The zero check avoids a decimal
                                    // division by zero when the reminder equals the limit.
                                    if (limitMinusReminder != 0 && (int)(currentUsageDiff / limitMinusReminder) > 0)
                                    {
                                        shouldCreateEntry = true;
                                        markAsSent = true;
                                    }
                                }
                            }

                            // Handle limit exceeded alert  
                            if ((int)((latestUsageBasedOnUsageLimitUnit.AssetUsage - dynamicOldestUsage) / usageLimit.UsageLimit) > 0)
                            {
                                shouldCreateEntry = true;

                                // An exceeded limit takes precedence over the reminder
                                if (markAsSent)
                                {
                                    // Clearing the flag turns the entry into a Raised alert, moves
                                    // the baseline and resets IsReminderAlertSent, so the next
                                    // cycle can remind again.
                                    markAsSent = false;
                                }
                            }
                        }

                        // shouldCreateEntry is only set when a same-unit reading exists, so that
                        // reading is non-null throughout this block.
                        if (shouldCreateEntry)
                        {
                            usageMaintenanceAlertsToInsert.Add(new UsageMaintenanceAlertDBO
                            {
                                OrganisationId = org.Id.Value,
                                AssetId = assetId,
                                UsageMaintenanceId = usageLimit.Id,
                                MimetoModuleId = usageLimit.MimetoModuleId,
                                UsageValue = latestUsageBasedOnUsageLimitUnit.AssetUsage,
                                UnitId = latestUsageBasedOnUsageLimitUnit.UnitId,
                                AlertStatus = markAsSent ? UsageMaintenanceAlertStatus.ReminderAlert : UsageMaintenanceAlertStatus.Raised,
                                AlertTime = DateTime.UtcNow,
                                CreatedOn = DateTime.UtcNow,
                                ModifiedOn = DateTime.UtcNow,
                                Status = RecordStatus.Active
                            });

                            usageLimit.ModifiedOn = DateTime.UtcNow;
                            // A reminder leaves the baseline in place so the limit keeps counting
                            // from the last service. An exceeded limit restarts counting at the
                            // current reading: with baseline 1000 and reading 1520, the baseline
                            // becomes 1520 and the next limit of 500 is reached at 2020.
                            usageLimit.LastServicedAt = markAsSent ? usageLimit.LastServicedAt : latestUsageBasedOnUsageLimitUnit.AssetUsage;
                            // Staying true after a reminder suppresses further reminders until an
                            // exceeded limit sets it back to false.
                            usageLimit.IsReminderAlertSent = markAsSent;

                            // The changed rule is held in memory and saved only at the very end of
                            // the pass.
                            usageMaintenanceToUpdate.Add(usageLimit);

                            string unitName = string.Empty;

                            // unitName stays empty when the organisation has no units. It becomes
                            // null when no unit matches the reading's UnitId, and both render as
                            // nothing in the messages.
                            orgUsageUnitsMap.TryGetValue(org.Id.Value, out var orgUsageUnits);

                            if (orgUsageUnits != null && orgUsageUnits.Any())
                            {
                                unitName = orgUsageUnits.Where(u => u.Id == latestUsageBasedOnUsageLimitUnit.UnitId).FirstOrDefault()?.Unit;
                            }

                            foreach (var site in matchingSites)
                            {
                                // Including the rule id means only a repeated rule or site for the
                                // same asset can hit an existing key.
                                var key = $"{assetId}|{site.Id}|{usageLimit.ModuleCategoryId}|{usageLimit.Id}";

                                if (seenEntries.Contains(key))
                                {
                                    continue;
                                }

                                seenEntries.Add(key);

                                // markAsSent already reflects the exceeded override here, so the
                                // message agrees with the alert status recorded above.
                                string lastServiceDate = markAsSent
                                    ? $"Asset \"{asset.Name}\" is due for service in less than {usageLimit.ReminderAlertBefore} {unitName} for usage limit of {usageLimit.UsageLimit} {unitName}. Current usage: {latestUsageBasedOnUsageLimitUnit.AssetUsage} {unitName}"
                                    : $"Asset \"{asset.Name}\" exceeded usage limit {usageLimit.UsageLimit} {unitName}. Current usage: {latestUsageBasedOnUsageLimitUnit.AssetUsage} {unitName}";

                                // The alert and rule update above happen whatever the module. This
                                // switch only decides which extra item each site receives.
                                switch (usageLimit.MimetoModuleId)
                                {

                                    case (int)AssetMimetoModules.TICKET:

                                        IncidentDBO incident = new IncidentDBO
                                        {
                                            LocationId = site.Id,
                                            IncidentStatusId = openStatusId,
                                            OwnerId = systemUserId,
                                            DivisionId = usageLimit.ModuleCategoryId,
                                            OrganisationId = org.Id,
                                            UserId = systemUserId,
                                            AnonymouslyReported = false,
                                            Location = site.LocationName,
                                            Longitude = (decimal)site.Longitude,
                                            Latitude = (decimal)site.Latitude,
                                            AssetsInvolved = assetId.ToString(),
                                            IncidentDescription = lastServiceDate
                                        };

                                        incidentsToInsert.Add(incident);
                                        // Holds one asset id per incident, at the same position,
                                        // for AddIncidentAssetsBatch.
                                        incidentAssetsList.Add(assetId);

                                        // Get checklist dynamically for this module division

                                        divisionChecklistDictionary.TryGetValue(usageLimit.ModuleCategoryId, out var divisionCheckLists);

                                        // Picks the first checklist question of the division whose
                                        // text contains "description" in any letter case. No
                                        // checklists, or no matching question, gives null.
                                        int? descriptionCheckListId = (divisionCheckLists == null || !divisionCheckLists.Any()) ? null : 
                                            divisionCheckLists.Where(c => c.Question.ToLower().Contains("Description".ToLower()))
                                            ?.FirstOrDefault()?.Id;

                                        // Added even with CheckListId 0 when nothing matched, so
                                        // there is still one response per incident in step with
                                        // the incident ids.
                                        checkListResponses.Add(new CheckListDetails
                                        {
                                            CheckListId = descriptionCheckListId == null ? 0 : descriptionCheckListId.Value,
                                            Answer = lastServiceDate
                                        });

                                        break;

                                    case (int)AssetMimetoModules.TASK:

                                        string taskUid;
                                        
                                        // Repeats generation until the uid is not already stored.
                                        // Each attempt re-reads the site and category short codes
                                        // and blocks on the async calls with
                                        // GetAwaiter().GetResult().
                                        do
                                        {
                                            taskUid = taskBLL.GenerateTaskUidAsync(org.Id.Value, new TaskShortCodesDTO
                                            {
                                                OrganisationShortCode = org.OrganisationShortCode,
                                                SiteShortCode = incidentsRepo.GetLocationByOrgIdAndId(org.Id.Value, site.Id)?.SiteShortCode,
                                                TaskCategoryShortCode = taskRepo.GetTaskCategoryShortCodeById(org.Id.Value, usageLimit.ModuleCategoryId).GetAwaiter().GetResult()
                                            }).GetAwaiter().GetResult();

                                        } while (taskRepo.VerifyWhetherTaskUIDExists(taskUid));

                                        // Due seven days from now, medium priority, with the
                                        // status returned by GetFirstTaskStatus for the
                                        // organisation.
                                        var task = new TasksDBO
                                        {
                                            TaskUid = taskUid,
                                            OrganisationId = org.Id.Value,
                                            SiteId = site.Id,
                                            CompanyId = null,
                                            DueDate = DateTime.UtcNow.AddDays(7),
                                            Priority = (byte)Priority.Medium,
                                            TaskTitle = $"Asset Scheduled Maintenance Task",
                                            TaskDescription = lastServiceDate,
                                            TaskStatus = taskRepo.GetFirstTaskStatus(org.Id.Value),
                                            TaskCategoryId = usageLimit.ModuleCategoryId,
                                            CreatedBy = systemUserId,
                                            CreatedOn = DateTime.UtcNow,
                                            Status = RecordStatus.Active
                                        };

                                        tasksToInsert.Add(task);
                                        // Placeholder entry at the same index as the task just
                                        // added; the asset link is written together with the task
                                        // later.
                                        tasksToInsert_AssetIdMap.Add((0, assetId));

                                        break;

                                    case (int)AssetMimetoModules.INSPECTION:

                                        // Gets a fresh GUID as Uid and carries the asset directly
                                        // in AssetId, with no separate link write.
                                        // InspectionStatusId is set to the fixed value 1.
                                        var inspection = new InspectionDBO
                                        {
                                            OrganisationId = org.Id.Value,
                                            Name = "Asset Scheduled Maintenance Inspection",
                                            Uid = Guid.NewGuid().ToString(),
                                            InspectionTypeId = usageLimit.ModuleCategoryId,
                                            SiteId = site.Id,
                                            AssetId = asset.Id.Value,
                                            InspectionStatusId = 1,
                                            DueDate = DateTime.UtcNow.AddDays(7),
                                            CreatedBy = systemUserId,
                                            CreatedOn = DateTime.UtcNow,
                                            Status = RecordStatus.Active
                                        };

                                        inspectionsToInsert.Add(inspection);

                                        break;
                                    default:
                                        // Moves on to the next site. For an unrecognised module id
                                        // nothing is created, although the key is already marked
                                        // as seen and the alert and rule update are kept.
                                        continue;
                                }

                            }
                        }

                    }
                }

                // Batch insert incidents and get generated IDs
                if (incidentsToInsert.Any())
                {
                    // Later steps pair the returned ids by index with incidentsToInsert, so they
                    // must come back in insertion order.
                    incidentIdsList = incidentsRepo.CreateIncidentsBatch(incidentsToInsert);
                }

                // Batch insert incident assets
                if (incidentAssetsList.Any() && incidentIdsList.Any())
                {
                    // Pairs each asset id with the incident id at the same position.
                    incidentsRepo.AddIncidentAssetsBatch(incidentAssetsList, incidentIdsList);
                }

                // Batch insert checklist responses
                if (checkListResponses.Any() && checkListResponses.Any())
                {
                    // Responses are matched to incident ids by position, one response per
                    // incident.
                    divisionsRepo.InsertBulkCheckListResponses(checkListResponses, incidentIdsList);
                }

                // incidentIdsList needs at least one id per incident. A shorter list throws here
                // and ends the pass before tasks, inspections, alerts or baselines are written.
                for (int i = 0; i < incidentsToInsert.Count; i++)
                {
                    activitiesToInsert.Add(new ActivityDBO
                    {
                        OrganisationId = incidentsToInsert[i].OrganisationId,
                        IncidentId = incidentIdsList[i],
                        CreatedBy = systemUserId,
                        ActivityType = ActivityType.INCIDENT_CREATION,
                        Data = JsonConvert.SerializeObject(new
                        {
                            user = "System User",
                            issueId = incidentsToInsert[i].IncidentUid
                        })
                    });
                }

                // Any exception stops the remaining notifications but is caught here, so
                // activities, tasks, inspections, alerts and baselines are still written.
                if (incidentsToInsert.Any())
                {
                    try
                    {
                        for (int i = 0; i < incidentsToInsert.Count; i++)
                        {
                            // The id is copied onto the incident object first because escalation
                            // and notification receive the whole object.
                            incidentsToInsert[i].Id = incidentIdsList[i];

                            // An incident whose division was not loaded gets no escalations and no
                            // immediate notifications.
                            if (divisionsMap.TryGetValue(incidentsToInsert[i].DivisionId.Value, out var divisionDBO))
                            {
                                incidentsBLL.ScheduleIncidentEscalations(incidentsToInsert[i], divisionDBO);
                                incidentsBLL.SendImmediateNotifications(incidentsToInsert[i], divisionDBO, 0);
                            }

                        }
                    }
                    catch(Exception exc)
                    {
                        _logger.Error(exc,"Failed to raise notifications for the asset usage alerts");
                    }
                }

                //Batch insert activities
                if (activitiesToInsert.Any())
                {
                    // One activity per created incident, inserted after notifications have been
                    // attempted.
                    notificationsRepo.InsertActivitiesBatch(activitiesToInsert);
                }

                // Create tasks
                if (tasksToInsert.Any())
                {
                    // Tracks the position in tasksToInsert_AssetIdMap, which was filled in the
                    // same order as tasksToInsert.
                    int taskIndex = -1;
                    foreach (var tk in tasksToInsert)
                    {
                        taskIndex++;
                        // The shared connection is opened once and reused. Each task gets its own
                        // transaction, so a failure rolls back only that task and its asset link.
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        var transaction = conn.BeginTransaction();

                        try
                        {
                            int taskId = taskRepo.CreateTask(tk, transaction);

                            // Takes the mapping added alongside this task.
                            var mapping = tasksToInsert_AssetIdMap[taskIndex];

                            // A task whose mapped asset id is not positive is stored without an
                            // asset link.
                            if (mapping.AssetId > 0)
                            {
                                taskRepo.InsertIntoTaskAssets(taskId, mapping.AssetId, systemUserId, transaction);
                                // Update map so retry doesn't recreate the same task
                                var idx = taskIndex;
                                if (idx >= 0) tasksToInsert_AssetIdMap[idx] = (taskId, mapping.AssetId);
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Logs the asset of the failed task, then continues with the next
                            // task.
                            var mapping = tasksToInsert_AssetIdMap[taskIndex];
                            _logger.Error(ex, $"Failed to create task for AssetId: {mapping.AssetId}");
                            transaction.Rollback();
                        }
                    }
                }

                // Insert inspections
                if (inspectionsToInsert.Any())
                {
                    foreach (var inspection in inspectionsToInsert)
                    {

                        // Reuses the same shared connection, opening it only if the task phase did
                        // not already do so. Each inspection and its checks commit or roll back
                        // together.
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        var tx = conn.BeginTransaction();
                        
                        try
                        {
                            // Get inspection id
                            int inspectionId = await inspectionsRepo.CreateInspection(inspection, tx);

                            // The type's ConfigJson is serialised unchanged into the starting
                            // checks of the new inspection.
                            var inspectionTypeConfigs = inspectionsRepo.GetInspectionTypeByOrgId(inspection.OrganisationId, inspection.InspectionTypeId);

                            // Initiate empty default checks -> need to be updated by issuer
                            var inspectionChecksResponse = new InspectionCheckDBO
                            {
                                InspectionId = inspectionId,
                                ConfigChecks = JsonConvert.SerializeObject(inspectionTypeConfigs.ConfigJson),
                                CreatedBy = systemUserId,
                                CreatedOn = DateTime.UtcNow,
                                Status = RecordStatus.Active
                            };

                            _logger.Info($"InsertInspectionCheck: InspectionId={inspectionChecksResponse.InspectionId}, ConfigChecksLength={inspectionChecksResponse.ConfigChecks?.Length}, CreatedBy={inspectionChecksResponse.CreatedBy}, CreatedOn={inspectionChecksResponse.CreatedOn}, Status={(int)inspectionChecksResponse.Status}");

                            inspectionsRepo.InsertInspectionCheck(inspectionChecksResponse, tx);
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            tx.Rollback();
                            _logger.Error(ex, $"Failed to create inspection for AssetId: {inspection.AssetId}");
                        }
                    }

                    // Sits inside the inspection block, so it is written only on passes that
                    // processed at least one inspection.
                    PelrivoHelper.LogInfo("## Usage-based maintenance execution completed successfully ##",null,nameof(ExecuteUsageIncidentCheck));
                }

                // Alerts and rule updates are written last. If an earlier step throws to the outer
                // catch, neither is saved, so the same readings cross the same thresholds again on
                // the next pass.
                if (usageMaintenanceAlertsToInsert.Any())
                {
                    assetsRepo.InsertUsageMaintenanceAlerts(usageMaintenanceAlertsToInsert);
                }

                if (usageMaintenanceToUpdate.Any())
                {
                    // Each rule is saved by its own awaited call, outside any transaction,
                    // carrying the baseline, reminder flag and ModifiedOn set above.
                    foreach (var usageMaintenanceUpdate in usageMaintenanceToUpdate)
                    {
                        await assetsRepo.UpdateServiceValueForUsageMaintenance(usageMaintenanceUpdate);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner handlers let through; work already written before the
                // failure is kept.
                _logger.Error("## Error in Usage Maintenance Execution ##", ex);
            }
            finally
            {
                // The connection is open only if the task or inspection phase opened it.
                if (conn.State == ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            _logger.Debug("## Ended Usage Maintenance Execution ##");

        }

        
    }
}
