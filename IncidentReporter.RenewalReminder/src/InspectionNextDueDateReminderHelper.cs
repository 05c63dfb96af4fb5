/*
 * Runs three scheduled inspection jobs. Each loops over every active organisation, with one try
 * per organisation, so a failure is logged and the loop moves on. Small static readers pull
 * settings from PageFlags; each matches on the wanted key as well as the module id and returns a
 * default when the key is absent. The due-date job clones each inspection due today, closes the
 * original, writes audit comments and sends one per-user event. The creation reminder job only
 * notifies. The auto-creation job clones inspections ahead of their due date and notifies the
 * assignees of each new inspection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using Events = IncidentReporter.RenewalReminder.Models.Events;
using AuditLogChangeType = IncidentReporter.DAL.Models.AuditLogChangeType;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Runs the daily inspection jobs for every active organisation. Each job reads its settings
    /// from the organisation's PageFlags JSON, using the entry whose mimetoModuleId matches the
    /// Inspections module.
    /// </summary>
    public class InspectionNextDueDateReminderHelper : PelrivoHelper
    {
        /// <summary>
        /// General log for job progress. Info messages from each job start with that job's event
        /// name, so runs can be filtered by job.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Named NLog logger used for caught exceptions; where its output goes depends on the NLog
        /// configuration, not on this class.
        /// </summary>
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        /// <summary>
        /// Day, abbreviated month name and four-digit year; used for every due date written into
        /// audit comment text.
        /// </summary>
        private const string DateFormat = "dd-MMM-yyyy";
        /// <summary>
        /// Connection string shared by every repository that each job creates.
        /// </summary>
        private readonly string _conn;

        public InspectionNextDueDateReminderHelper(string connectionString = null)
        {
            // Only null falls back to the CONNECTION_STRING setting; an empty string passed in is
            // kept as is.
            _conn = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        /// <summary>
        /// This method executes the inspection due date reminder notification process.
        /// </summary>
        public async Task InspectionNextDueDateReminderExecuteAsync()
        {
            // Both repositories are created once per run and reused for every organisation in the
            // loop.
            var inspectionsRepo = new InspectionsRepo(_conn);
            var organisationRepo = new OrganisationRepo(_conn);

            // Each organisation has its own try: an exception is logged and the loop goes on
            // with the next organisation.
            try
            {
                _logger.Info("INSPECTION_NEXT_DUE_DATE_NOTIFICATION - Fetching inspection reminders for current timestamp...");
                // The organisation list is loaded before any work starts. An exception here lands
                // in the outer catch and ends the run with no organisation processed.
                var organisationIds = organisationRepo.GetAllActiveOrganisations();
                foreach (var orgId in organisationIds)
                {
                    try
                    {
                        // Preferences carry the PageFlags JSON that every setting reader below
                        // parses; null preferences make each reader return its default.
                        var preferences = await organisationRepo.GetOrganisationPreferences(orgId);
                        var taltetorRepo = new TaltetorRepo(_conn);
                        // Looked up by name for every organisation; this is the value each
                        // PageFlags entry's mimetoModuleId is compared with.
                        var moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Inspections");

                        var enableNextInspectionTrackingFlag = await GetEnableNextInspectionTrackingFlagAsync(preferences, moduleId).ConfigureAwait(false);
                        // With tracking off or unset, the organisation is skipped silently:
                        // nothing is cloned, closed, audited or notified.
                        if (!enableNextInspectionTrackingFlag)
                        {
                            continue;
                        }

                        // Status ids the repository query uses for completed inspections; a
                        // non-empty PageFlags list replaces the repository's own list.
                        var completedInspectionStatusIds = await GetCompletedStatusIdsForTrackingAsync(preferences, moduleId, inspectionsRepo, orgId).ConfigureAwait(false);
                        var inspectionData = await inspectionsRepo.GetInspectionsDueTodayAsync(orgId, completedInspectionStatusIds).ConfigureAwait(false);
                        // Starts as the raw query result, so an empty list flows straight into
                        // MapInspectionsByUser and the 'none found' message is logged.
                        List<InspectionDueTodayResponseDto> notificationInspectionData = inspectionData;

                        if (inspectionData != null && inspectionData.Count > 0)
                        {
                            var autoInspectionCreatedStatusId = await AutoInspectionCreatedStatusIdAsync(preferences, moduleId).ConfigureAwait(false);
                            // The clone's starting status comes from PageFlags. A value of 0 means
                            // the setting is absent, and the status named Draft is looked up
                            // instead.
                            if (autoInspectionCreatedStatusId == 0)
                            {
                                autoInspectionCreatedStatusId = await inspectionsRepo.GetInspectionStatusIdByNameAsync(orgId, "Draft");
                            }

                            // Read once per organisation; every inspection due today is moved to
                            // this status after its successor has been attempted.
                            var closedStatusId = await inspectionsRepo.GetInspectionStatusIdByNameAsync(orgId, "Closed");
                            // Every status change and audit comment this job makes is attributed
                            // to user id 1.
                            var systemUserId = 1;
                            var requestParams = new RequestParams
                            {
                                CurentUserId = systemUserId,
                                OrgId = orgId
                            };
                            var assetMaintenanceHelper = new AssetMaintenanceHelper();
                            // Time zone used to turn UTC due dates into the organisation's local
                            // date for the audit text.
                            var timeZoneByOrgId = organisationRepo.GetTimeZoneByOrgId(orgId);
                            // When set, inspection names are left out of both audit snapshots and
                            // out of the clone's creation comment.
                            var hideInspectionNameFlag = GetHideInspectionNameFlag(preferences, moduleId);
                            // Rebuilt so each entry can point at the new clone instead of the
                            // original that is about to be closed.
                            notificationInspectionData = new List<InspectionDueTodayResponseDto>();

                            foreach (var inspection in inspectionData)
                            {
                                var inspectedInspection = await CreateNextInspectionCloneForDueDateAsync(inspection, inspectionsRepo, assetMaintenanceHelper, autoInspectionCreatedStatusId, systemUserId, timeZoneByOrgId, hideInspectionNameFlag).ConfigureAwait(false);
                                // A failed clone returns null, and the original inspection is
                                // reported instead. A due inspection is therefore still notified
                                // even when its successor could not be made.
                                notificationInspectionData.Add(inspectedInspection ?? inspection);

                                var existingRecord = default(AuditLogInspectionDTO);
                                // The 'before' snapshot is read ahead of the status change, so its
                                // status name is the one the inspection had while due.
                                var currentInspection = await inspectionsRepo.GetInspectionByOrgIdInspectionId(orgId, inspection.InspectionId).ConfigureAwait(false);
                                // Assignee names are read once and placed in both snapshots, so
                                // Assigned To never appears as changed in this comment.
                                string currentAssignedUsers = inspectionsRepo.GetInspectionAssigneeNames(inspection.InspectionId, orgId);
                                if (currentInspection != null)
                                {
                                    existingRecord = new AuditLogInspectionDTO
                                    {
                                        Site = currentInspection.SiteName,
                                        Department = currentInspection.DepartmentName,
                                        InspectionName = hideInspectionNameFlag ? null : currentInspection.Name,
                                        AssetType = currentInspection.AssetTypeName,
                                        InspectionType = currentInspection.InspectionType,
                                        Status = currentInspection.InspectionPastStatusName,
                                        Asset = currentInspection.AssetName,
                                        NonTelmevoAssets = currentInspection.NonTelmevoAssets,
                                        DueDate = currentInspection.DueDate != null ? TimeConverter.LocalTime(currentInspection.DueDate.Value, timeZoneByOrgId).ToString(DateFormat) : null,
                                        AssignedTo = currentAssignedUsers,
                                        Area = currentInspection.AreaName
                                    };
                                }

                                var createdOrModifiedByUserId = systemUserId > 0 ? systemUserId : inspection.CreatedByUserId;
                                // The original is closed whether or not cloning succeeded. Only
                                // the status id, modifier and modification time are sent.
                                var inspectionStatus = new InspectionStatusDBO
                                {
                                    Id = closedStatusId,
                                    ModifiedBy = createdOrModifiedByUserId,
                                    ModifiedOn = DateTime.UtcNow
                                };
                                await inspectionsRepo.UpdateInspectionStatus(inspection.InspectionId, inspectionStatus);

                                // Re-read after the update so the 'after' snapshot carries the
                                // closed status name. If the row cannot be read back, no audit
                                // comment is written.
                                var closedInspectionData = await inspectionsRepo.GetInspectionByOrgIdInspectionId(orgId, inspection.InspectionId).ConfigureAwait(false);
                                if (closedInspectionData != null)
                                {
                                    var newData = new AuditLogInspectionDTO
                                    {
                                        Site = closedInspectionData.SiteName,
                                        Department = closedInspectionData.DepartmentName,
                                        InspectionName = hideInspectionNameFlag ? null : closedInspectionData.Name,
                                        AssetType = closedInspectionData.AssetTypeName,
                                        InspectionType = closedInspectionData.InspectionType,
                                        Asset = closedInspectionData.AssetName,
                                        NonTelmevoAssets = closedInspectionData.NonTelmevoAssets,
                                        Status = closedInspectionData.InspectionPastStatusName,
                                        AssignedTo = currentAssignedUsers,
                                        DueDate = closedInspectionData.DueDate != null ? TimeConverter.LocalTime(closedInspectionData.DueDate.Value, timeZoneByOrgId).ToString(DateFormat) : null,
                                        Area = closedInspectionData.AreaName
                                    };
                                    var userId = systemUserId > 0 ? systemUserId : 0;
                                    // Written as an update comparing the two snapshots. When only
                                    // the status differs, the comment is a single 'Status has been
                                    // updated to ...' line.
                                    await AddInspectionAuditCommentAsync(inspectionsRepo, inspection.InspectionId, userId, AuditLogChangeType.Updated, newData, existingRecord).ConfigureAwait(false);
                                }
                                existingRecord = null;
                            }
                        }

                        // Keys are user ids, and each value holds the inspections that user should
                        // hear about; MapInspectionsByUser decides which users those are.
                        var inspectionsByUser = MapInspectionsByUser(notificationInspectionData);

                        if (inspectionsByUser == null || inspectionsByUser.Count == 0)
                        {
                            _logger.Info("INSPECTION_NEXT_DUE_DATE_NOTIFICATION - No inspection reminders found for the current Date.");
                        }
                        else
                        {
                            _logger.Info("INSPECTION_NEXT_DUE_DATE_NOTIFICATION - Fetched inspection reminders for {0} users.", inspectionsByUser.Count);
                            var nsqEvent = new Event(Events.INSPECTION_NEXT_DUE_DATE_NOTIFICATION.ToString());
                            // All users' reminders for the organisation travel in one event, as a
                            // JSON string of the whole user-to-inspections map.
                            nsqEvent.Add("InspectionNextDueDateNotification", JsonConvert.SerializeObject(inspectionsByUser));
                            // Sent on the topic named by the NOTIFICATIONS_TOPIC_NAME app setting,
                            // which both reminder jobs share.
                            NsqHelper.AddToNSQ(nsqEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                            _logger.Info("INSPECTION_NEXT_DUE_DATE_NOTIFICATION - Notification successfully pushed to NSQ.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures for one organisation, including malformed PageFlags JSON, are
                        // logged with its id. They go only to the exception logger, and the loop
                        // continues with the next organisation.
                        _exceptionLogger.Error(ex, $"Error while processing OrgId {orgId}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-organisation try, such as loading the
                // organisation list; logged to both loggers.
                _logger.Error(ex, "Error while executing InspectionReminderExecuteAsync");
                _exceptionLogger.Error(ex, "Error while executing InspectionReminderExecuteAsync");
            }
        }

        /// <summary>
        /// Returns false when PageFlags is missing or blank, or when no entry for the module holds
        /// EnableNextInspectionTrackingReminder.
        /// </summary>
        private static async Task<bool> GetEnableNextInspectionTrackingFlagAsync(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return false;
            }

            // PageFlags must be a JSON array of objects. Anything else throws here, and the
            // caller's per-organisation catch skips that organisation for this run.
            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            const string key = "EnableNextInspectionTrackingReminder";

            // Entries for the same module may each carry different keys, so the key test is part
            // of the match. With moduleId 4,
            // [{"mimetoModuleId":4,"HideInspectionName":true},{"mimetoModuleId":4,"EnableNextInspectionTrackingReminder":true}]
            // skips the first entry and picks the second. A mimetoModuleId that cannot be
            // converted to an int throws.
            var setting = jsonArray.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey(key));

            // Convert.ToBoolean accepts a JSON boolean, the strings true or false in any letter
            // case, or a number where non-zero is true; any other string throws FormatException.
            return setting != null ? Convert.ToBoolean(setting[key]) : false;
        }

        /// <summary>
        /// Returns PageFlags' InspectionCompletedStatusIds when that list is present and non-empty,
        /// otherwise the repository's list. For example, [3, 4] in PageFlags returns [3, 4], while
        /// [] or a missing key returns the repository's ids.
        /// </summary>
        private static async Task<List<int>> GetCompletedStatusIdsForTrackingAsync(OrganisationPreferences preferences, int moduleId, InspectionsRepo inspectionsRepo, int organisationId)
        {
            // Queried before PageFlags is examined, so the database is hit on every call even when
            // the PageFlags list ends up being used.
            var configuredStatusIds = await inspectionsRepo.GetInspectionStatusIdsForCompletedFlowAsync(organisationId).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return configuredStatusIds;
            }

            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            const string key = "InspectionCompletedStatusIds";

            var setting = jsonArray.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey(key));

            if (setting == null || setting[key] == null)
            {
                return configuredStatusIds;
            }

            // The value arrives as a Json.NET token, and serialising it and reading it back turns
            // it into a List<int>. An item such as "abc" that cannot be read as an integer throws,
            // and the caller's per-organisation catch handles it.
            var completedStatusIds = JsonConvert.DeserializeObject<List<int>>(JsonConvert.SerializeObject(setting[key]));
            return completedStatusIds != null && completedStatusIds.Count > 0 ? completedStatusIds : configuredStatusIds;
        }

        /// <summary>
        /// Builds the per-user reminder map: each inspection goes to its creator and also to its
        /// last inspector when one is set and differs. For example, A (created by 5, last inspected
        /// by 7) and B (created by 5, last inspected by 5) give {5: [A, B], 7: [A]}.
        /// </summary>
        private static Dictionary<int, List<InspectionDueTodayResponseDto>> MapInspectionsByUser(List<InspectionDueTodayResponseDto> inspectionData)
        {
            return inspectionData
                .SelectMany(i =>
                {
                    var mappings = new List<UserInspectionMappingDto>
                    {
                        // Created by user is always mapped
                        new UserInspectionMappingDto
                        {
                            UserId = i.CreatedByUserId,
                            Inspection = i,
                            RelationType = InspectionUserRelationType.Creator
                        }
                    };

                    // Add last inspected user only if available and different
                    if (i.LastInspectedByUserId.HasValue &&
                        i.LastInspectedByUserId.Value != i.CreatedByUserId)
                    {
                        mappings.Add(new UserInspectionMappingDto
                        {
                            UserId = i.LastInspectedByUserId.Value,
                            Inspection = i,
                            RelationType = InspectionUserRelationType.Inspector
                        });
                    }

                    return mappings;
                })
                // Ensure uniqueness per user + inspection
                .GroupBy(x => new { x.UserId, x.Inspection.InspectionId })
                .Select(g => new UserInspectionMappingDto
                {
                    UserId = g.Key.UserId,
                    Inspection = g.First().Inspection,
                    RelationType = g.Any(x => x.RelationType == InspectionUserRelationType.Inspector)
                        ? InspectionUserRelationType.Inspector
                        : InspectionUserRelationType.Creator
                })
                // Group final result by user
                .GroupBy(x => x.UserId)
                .ToDictionary(
                    g => g.Key,                // UserId
                    g => g.Select(x => x.Inspection)
                          .GroupBy(i => i.InspectionId)
                          .Select(g2 => g2.First())
                          .ToList()
                );
        }

        /// <summary>
        /// This method executes the inspection next creation reminder notification process.
        /// </summary>
        public async Task NextInspectionCreationReminderExecuteAsync()
        {
            // Same per-organisation shape as the due-date job, but nothing is created or closed.
            // Inspections coming up for next creation are only announced, together with extra
            // recipients configured on their inspection types.
            var inspectionsRepo = new InspectionsRepo(_conn);
            var organisationRepo = new OrganisationRepo(_conn);

            try
            {
                _logger.Info("NEXT_INSPECTION_CREATION_NOTIFICATION - Fetching inspection reminders for current timestamp...");
                var organisationIds = organisationRepo.GetAllActiveOrganisations();
                foreach (var orgId in organisationIds)
                {
                    try
                    {
                        var preferences = await organisationRepo.GetOrganisationPreferences(orgId);
                        var taltetorRepo = new TaltetorRepo(_conn);
                        var moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Inspections");

                        var enableNextInspectionReminder = await EnableNextInspectionReminderNotification(preferences, moduleId).ConfigureAwait(false);
                        // Gated by EnableNextInspectionReminderNotification in PageFlags; when it
                        // is off or missing, the organisation is skipped without logging.
                        if (!enableNextInspectionReminder)
                        {
                            continue;
                        }

                        // Lead time in days from DaysBeforeNextInspectionReminder, 0 when unset.
                        // It and the allowed status ids go straight to the repository query, which
                        // decides what counts as due.
                        var daysBeforeNextInspectionReminder = await GetDaysBeforeReminderFlagAsync(preferences, moduleId).ConfigureAwait(false);
                        var allowedNextInspectionCreationStatusIds = GetAllowedNextInspectionCreationStatusIds(preferences, moduleId);
                        var inspectionData = await inspectionsRepo.GetCreationInspectionsDueAsync(orgId, daysBeforeNextInspectionReminder, allowedNextInspectionCreationStatusIds).ConfigureAwait(false);
                    
                        // Built from the same inspection list before the extra users are
                        // collected. Creators and last inspectors land here, while type-level
                        // recipients go into UserIds.
                        var inspectionsByUser = MapInspectionsByUser(inspectionData);
                        List<int> UserIds = new List<int>();
                        if (inspectionData != null && inspectionData.Count > 0)
                        {
                            // Recipients are configured per inspection type, so each type is
                            // looked up once however many inspections share it.
                            var inspectionTypeGroups = inspectionData.GroupBy(i => i.InspectionTypeId);
                            var resolvedRoleIds = new HashSet<int>();
                            foreach (var group in inspectionTypeGroups)
                            {
                                var inspectionTypeId = group.Key;
                                var typeUserIds = await inspectionsRepo.GetInspectionTypeNotificationUserIds(inspectionTypeId);
                                var typeRoleIds = await inspectionsRepo.GetInspectionTypeNotificationRoleIds(inspectionTypeId);
                                // Direct user ids are appended for every type; duplicates across
                                // types are removed after the loop.
                                UserIds.AddRange(typeUserIds);

                                // Role members are looked up within the organisation of the first
                                // inspection in the group.
                                var orgIdForRole = group.First().OrganisationId;
                                foreach (var roleId in typeRoleIds)
                                {
                                    // HashSet.Add returns false for a role already handled, so a
                                    // role shared by several types is expanded into users only
                                    // once per organisation. For example, types 10 and 11 both
                                    // naming role 3 give one lookup for role 3.
                                    if (resolvedRoleIds.Add(roleId))
                                    {
                                        var roleUserIds = inspectionsRepo.GetUserIdsWithMimetoRoleIdOrgId(roleId, orgIdForRole);
                                        UserIds.AddRange(roleUserIds);
                                    }
                                }
                            }
                        }
                        // Removes users reached both directly and through a role, or through
                        // several types; for example, [8, 9, 8] becomes [8, 9].
                        UserIds = UserIds.Distinct().ToList();

                        // The event is sent only when the creator and inspector map has entries;
                        // type-level recipients alone never trigger it.
                        if (inspectionsByUser == null || inspectionsByUser.Count == 0)
                        {
                            _logger.Info("NEXT_INSPECTION_CREATION_NOTIFICATION - No inspection reminders found for the current Date.");
                        }
                        else
                        {
                            _logger.Info("NEXT_INSPECTION_CREATION_NOTIFICATION - Fetched inspection reminders for {0} users.", inspectionsByUser.Count);
                            var nsqEvent = new Event(Events.NEXT_INSPECTION_CREATION_NOTIFICATION.ToString());
                            nsqEvent.Add("NextInspectionCreationReminder", JsonConvert.SerializeObject(inspectionsByUser));
                            // Type-level recipients travel beside the per-user map as a separate
                            // JSON array of ids.
                            nsqEvent.Add("AdditionalUserIds", JsonConvert.SerializeObject(UserIds));
                            NsqHelper.AddToNSQ(nsqEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                            _logger.Info("NEXT_INSPECTION_CREATION_NOTIFICATION - Notification successfully pushed to NSQ.");
                        }
                    }
                    catch (Exception ex)
                    {
                        _exceptionLogger.Error(ex, $"Error while processing OrgId {orgId}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while executing NextInspectionCreationReminderExecuteAsync");
                _exceptionLogger.Error(ex, "Error while executing NextInspectionCreationReminderExecuteAsync");
            }
        }

        /// <summary>
        /// Returns DaysBeforeNextInspectionReminder for the module, or 0 when PageFlags is blank,
        /// parses to null, or has no matching entry. Convert.ToInt32 rounds a fractional value to
        /// the nearest integer, with ties going to the even one: 2.5 gives 2 and 3.5 gives 4. A
        /// non-numeric string throws.
        /// </summary>
        private static async Task<int> GetDaysBeforeReminderFlagAsync(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return 0;
            }

            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            const string key = "DaysBeforeNextInspectionReminder";

            var setting = jsonArray?.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey(key));

            return setting != null ? Convert.ToInt32(setting[key]) : 0;
        }

        /// <summary>
        ///Method to create automatic inspections for the inspections that are due for creation
        /// </summary>
        public async Task AutoInspectionCreationAsync()
        {
            // Creates next inspections ahead of their due date for organisations that enable it,
            // and sends one notification per created inspection. Unlike the due-date job, it never
            // closes the template inspection.
            var inspectionsRepo = new InspectionsRepo(_conn);
            var organisationRepo = new OrganisationRepo(_conn);

            try
            {
                _logger.Info("AUTO_INSPECTION_CREATION - Fetching inspection creation for current timestamp...");
                var organisationIds = organisationRepo.GetAllActiveOrganisations();
                foreach (var orgId in organisationIds)
                {
                    try
                    {
                        var preferences = await organisationRepo.GetOrganisationPreferences(orgId);
                        var taltetorRepo = new TaltetorRepo(_conn);
                        var moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Inspections");

                        // All four settings are read before the enable flag is checked, so
                        // malformed PageFlags makes the organisation fail even when auto creation
                        // is off.
                        var enableNextInspectionAutoCreationFlag = await GetEnableNextInspectionAutoCreationFlagAsync(preferences, moduleId).ConfigureAwait(false);
                        var daysBeforeAutoInspectionCreation = await DaysBeforeAutoInspectionFlagAsync(preferences, moduleId).ConfigureAwait(false);
                        var AutoInspectionCreatedStatusId = await AutoInspectionCreatedStatusIdAsync(preferences, moduleId).ConfigureAwait(false);
                        var allowedCreationStatusIds = GetAllowedNextInspectionCreationStatusIds(preferences, moduleId);

                        var organizationData = await organisationRepo.GetOrgById(orgId);
                        // Used both for audit due dates and for the CreatedOn text in each
                        // notification.
                        string timeZoneByOrgId = organisationRepo.GetTimeZoneByOrgId(orgId);

                        if (enableNextInspectionAutoCreationFlag)
                        {
                            // The repository decides which inspections are due for creation from
                            // the lead time in days and the allowed status ids.
                            var inspectionData = await inspectionsRepo.GetNewInspectionsDueCreationAsync(orgId, daysBeforeAutoInspectionCreation, allowedCreationStatusIds).ConfigureAwait(false);
                            // Both stay 0 and empty if no status matches below; in that case 0 is
                            // passed as the status of every new inspection.
                            int statusId = 0;
                            string statusName = string.Empty;
                            // With no configured status, a status named Draft or Planned is used.
                            // The loop does not stop at the first hit, so whichever of the two
                            // comes later in the returned list wins.
                            if (AutoInspectionCreatedStatusId == 0)
                            {
                                var statuses = await inspectionsRepo.GetAllInspectionStatus(orgId);
                                if (statuses != null)
                                {
                                    foreach (var status in statuses)
                                    {
                                        if (status.Name == "Draft")
                                        {
                                            statusId = status.Id;
                                            statusName = status.PastTenseName;
                                        }
                                        else if (status.Name == "Planned")
                                        {
                                            statusId = status.Id;
                                            statusName = status.PastTenseName;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A configured id is used only if the organisation's status list
                                // contains it. Its past-tense name becomes the Status text in the
                                // notification.
                                var statuses = await inspectionsRepo.GetAllInspectionStatus(orgId);
                                if (statuses != null)
                                {
                                    foreach (var status in statuses)
                                    {
                                        if (status.Id == AutoInspectionCreatedStatusId)
                                        {
                                            statusId = status.Id;
                                            statusName = status.PastTenseName;
                                            break;
                                        }
                                    }
                                }
                            }

                            var usersRepo = new UsersRepo(_conn);
                            // Resolves the system user for attribution; a lookup result of 0 or
                            // less is recorded as 0 on assignments and audit comments.
                            var systemUserId = usersRepo.GetUserIdByUserUid("SYSTEM_USER_001");
                            var requestParams = new RequestParams
                            {
                                CurentUserId = systemUserId > 0 ? systemUserId : 0,
                                OrgId = orgId
                            };
                            var assetMaintenanceHelper = new AssetMaintenanceHelper();
                            var hideInspectionNameFlag = GetHideInspectionNameFlag(preferences, moduleId);
                            foreach (var inspection in inspectionData)
                            {
                                int newInspectionCheckId = 0;
                                // Each new inspection gets a fresh UID, generated from the
                                // organisation and a short code for the template's site and
                                // inspection type.
                                var shortCode = inspectionsRepo.GetShortCodeAutoInspection(orgId, inspection.SiteId, inspection.InspectionTypeId);
                                var uid = await assetMaintenanceHelper.GenerateInspectionUidAsync(orgId, shortCode);
                                // The template's id, the new UID and the chosen status go to the
                                // repository. A returned id of 0 or less is treated as failure.
                                var newInspectionId = await inspectionsRepo.CreateNextInspectionAsync(inspection.InspectionId, uid, statusId).ConfigureAwait(false);
                                if (newInspectionId > 0)
                                {
                                    // Checks are copied from the inspection type only once the new
                                    // inspection row exists.
                                    newInspectionCheckId = await inspectionsRepo.CreateNextInspectionCheck(newInspectionId, inspection.InspectionTypeId).ConfigureAwait(false);
                                    _logger.Info("AUTO_INSPECTION_CREATION - New Inspection check created with ID {0} based on inspection type ID {1}.", newInspectionCheckId, inspection.InspectionTypeId);
                                }
                                // Success needs both ids to be positive. If the row was created
                                // but no checks were, only the warning below is logged: the new
                                // row stays, but the parent flag, assignees, audit and
                                // notification are skipped.
                                if (newInspectionId > 0 && newInspectionCheckId > 0)
                                {
                                    _logger.Info("AUTO_INSPECTION_CREATION - Successfully created new inspection with ID {0} based on template inspection ID {1}.", newInspectionId, inspection.InspectionId);
                                    // The template's parent flag is updated only after a successor
                                    // with checks exists.
                                    await inspectionsRepo.UpdateParentInspectionFlag(inspection.InspectionId).ConfigureAwait(false);
                                    var assignees = await inspectionsRepo.GetInspectionAssignees(inspection.InspectionId);
                                    // The template's assignees are copied onto the new inspection,
                                    // with the system user recorded as creator and modifier.
                                    var assignedUserIds = assignees.Select(u => u.AssignedToUserId).ToList();
                                    var assignedUsers = assignedUserIds.Select(userId => new InspectionAssignedToUser
                                    {
                                        InspectionId = newInspectionId,
                                        AssignedToUserId = userId,
                                        Status = (int)RecordStatus.Active,
                                        CreatedOn = DateTime.UtcNow,
                                        ModifiedOn = DateTime.UtcNow,
                                        CreatedBy = systemUserId > 0 ? systemUserId : 0,
                                        ModifiedBy = systemUserId > 0 ? systemUserId : 0
                                    }).ToList();
                                    await inspectionsRepo.InsertAssignedToUsers(assignedUsers);

                                    // The new row is re-read so the audit comment reflects stored
                                    // values and resolved names. If it cannot be read back, no
                                    // creation comment is written, but the notification still goes
                                    // out.
                                    var newInspectionData = await inspectionsRepo.GetInspectionByOrgIdInspectionId(orgId, newInspectionId).ConfigureAwait(false);
                                    if (newInspectionData != null)
                                    {
                                        string newAssigneeNames = inspectionsRepo.GetInspectionAssigneeNames(newInspectionId, orgId);
                                        var newData = new AuditLogInspectionDTO
                                        {
                                            InspectionName = hideInspectionNameFlag ? null : newInspectionData.Name,
                                            InspectionType = newInspectionData.InspectionType,
                                            Status = newInspectionData.InspectionPastStatusName,
                                            Site = newInspectionData.SiteName,
                                            Asset = newInspectionData.AssetName,
                                            AssetType = newInspectionData.AssetTypeName,
                                            NonTelmevoAssets = newInspectionData.NonTelmevoAssets,
                                            DueDate = newInspectionData.DueDate != null ? TimeConverter.LocalTime(newInspectionData.DueDate.Value, timeZoneByOrgId).ToString(DateFormat) : null,
                                            Department = newInspectionData.DepartmentName,
                                            AssignedTo = newAssigneeNames,
                                            Area = newInspectionData.AreaName
                                        };
                                        var userId = systemUserId > 0 ? systemUserId : 0;
                                        await AddInspectionAuditCommentAsync(inspectionsRepo, newInspectionId, userId, AuditLogChangeType.Created, newData, null).ConfigureAwait(false);
                                    }

                                    // With no assignees, the template's creator is notified
                                    // instead. This affects only the notification; no assignment
                                    // row is added for that user.
                                    if (!assignedUserIds.Any())
                                    {
                                        assignedUserIds.Add(inspection.CreatedByUserId);
                                    }

                                    string userIdsJson = JsonConvert.SerializeObject(assignedUserIds);

                                    // Name, type and site come from the template inspection. The
                                    // status text is the one chosen above, and the UID and id are
                                    // the new inspection's.
                                    var nsqEvent = new Event(Events.NOTIFICATION_FOR_INSPECTION_ASSIGNEES.ToString());
                                    nsqEvent.Add("UserIds", userIdsJson);
                                    nsqEvent.Add("InspectionUID", uid);
                                    nsqEvent.Add("Name", inspection.InspectionName);
                                    nsqEvent.Add("Type", inspection.InspectionTypeName);
                                    nsqEvent.Add("Site", inspection.SiteName);
                                    nsqEvent.Add("Status", statusName);
                                    nsqEvent.Add("CreatedBy", "System User");
                                    // The current time in the organisation's zone, in 12-hour form
                                    // with an AM/PM marker.
                                    nsqEvent.Add("CreatedOn", TimeConverter.LocalTime(DateTime.UtcNow, timeZoneByOrgId).ToString("dd-MMM-yyyy hh:mm:ss tt"));
                                    nsqEvent.Add("InspectionId", newInspectionId.ToString());
                                    nsqEvent.Add("OrganisationId", inspection.OrganisationId);

                                    _logger.Info("Pushing Inspection auto creation event to NSQ ");
                                    _logger.Info("NotificationObject: {@Object}", nsqEvent);
                                    // Sent on the topic named by
                                    // INSPECTION_NOTIFICATION_TOPIC_NAME, separate from the topic
                                    // the two reminder jobs use.
                                    NsqHelper.AddToNSQ(nsqEvent, ConfigurationManager.AppSettings["INSPECTION_NOTIFICATION_TOPIC_NAME"], true);
                                }
                                else
                                {
                                    _logger.Warn("AUTO_INSPECTION_CREATION - Failed to create new inspection based on template inspection ID {0}.", inspection.InspectionId);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure part-way through one organisation leaves the inspections
                        // already created in place; the next organisation is still processed.
                        _exceptionLogger.Error(ex, $"Error while processing OrgId {orgId}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while executing AutoInspectionCreationAsync");
                _exceptionLogger.Error(ex, "Error while executing AutoInspectionCreationAsync");
            }
        }

        /// <summary>
        /// Returns EnableNextInspectionAutoCreation for the module, or false when PageFlags is
        /// blank or no matching entry holds the key. The value follows the same Convert.ToBoolean
        /// rules as the tracking flag.
        /// </summary>
        private static async Task<bool> GetEnableNextInspectionAutoCreationFlagAsync(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return false;
            }

            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            const string key = "EnableNextInspectionAutoCreation";

            var setting = jsonArray.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey(key));

            return setting != null ? Convert.ToBoolean(setting[key]) : false;
        }

        /// <summary>
        /// Returns DaysBeforeAutoInspectionCreation for the module, or 0 when unset. The
        /// null-conditional lookup also yields 0 when PageFlags is the JSON literal null.
        /// </summary>
        private static async Task<int> DaysBeforeAutoInspectionFlagAsync(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return 0;
            }

            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            const string key = "DaysBeforeAutoInspectionCreation";

            var setting = jsonArray?.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey(key));

            return setting != null ? Convert.ToInt32(setting[key]) : 0;
        }

        /// <summary>
        /// Returns the configured status id for new inspections, or 0 when unset. Both callers
        /// treat 0 as not configured and fall back to a status chosen by name.
        /// </summary>
        private static async Task<int> AutoInspectionCreatedStatusIdAsync(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return 0;
            }

            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            const string key = "AutoInspectionCreatedStatusId";

            var setting = jsonArray?.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey(key));

            return setting != null ? Convert.ToInt32(setting[key]) : 0;
        }

        /// <summary>
        /// Returns AllowedNextInspectionCreationStatusIds for the module. It returns an empty list
        /// when PageFlags is blank, the key is missing, its value is null, or the value cannot be
        /// read as integers; for example, ["x"] gives an empty list rather than an exception.
        /// </summary>
        private static List<int> GetAllowedNextInspectionCreationStatusIds(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return new List<int>();
            }

            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            const string key = "AllowedNextInspectionCreationStatusIds";

            var setting = jsonArray?.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey(key));

            if (setting == null || setting[key] == null)
            {
                return new List<int>();
            }

            try
            {
                // Json.NET deserialises a nested array inside Dictionary<string, object> as a
                // JArray, so this branch handles the usual case. The round trip below covers any
                // other token shape.
                if (setting[key] is JArray jArray)
                {
                    return jArray.ToObject<List<int>>();
                }

                return JsonConvert.DeserializeObject<List<int>>(JsonConvert.SerializeObject(setting[key])) ?? new List<int>();
            }
            catch
            {
                return new List<int>();
            }
        }

        /// <summary>
        /// Returns true only when the module's entry holds HideInspectionName and that value
        /// converts to true; blank or null PageFlags gives false.
        /// </summary>
        private static bool GetHideInspectionNameFlag(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return false;
            }

            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var setting = jsonArray?.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey("HideInspectionName"));

            return setting != null && Convert.ToBoolean(setting["HideInspectionName"]);
        }

        /// <summary>
        /// Writes one history comment against the inspection. A blank comment, as produced for
        /// change types other than Created and Updated, writes nothing. Any exception is logged and
        /// swallowed, so an audit failure never stops the job loop.
        /// </summary>
        private static async Task AddInspectionAuditCommentAsync(InspectionsRepo inspectionsRepo, int entityId, int userId, AuditLogChangeType changeType, AuditLogInspectionDTO newData, AuditLogInspectionDTO oldData = null)
        {
            try
            {
                string comment = GenerateAuditComment(changeType, newData, oldData);

                if (!string.IsNullOrWhiteSpace(comment))
                {
                    // User ids of 0 or less are stored as 0 in CommentedById.
                    var historyRecord = new InspectionHistoryDBO
                    {
                        EntityId = entityId,
                        EntityType = InspectionCommentEntityType.Inspection,
                        Comments = comment,
                        CommentedById = userId > 0 ? userId : 0,
                        CreatedOn = DateTime.UtcNow,
                        Status = 1
                    };

                    await inspectionsRepo.AddInspectionComment(historyRecord).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex, "Failed to add inspection audit comment for " + $"inspection ID {entityId}");
            }
        }

        /// <summary>
        /// Builds multi-line audit text. Created lists each non-blank field as "Field set to
        /// 'value'". Updated lists fields whose values differ by ordinal comparison and whose new
        /// value is not blank, so a field cleared to blank is not reported. For example, old Status
        /// 'Open' and new Status 'Closed', with everything else equal, gives "Status has been
        /// updated to 'Closed'".
        /// </summary>
        private static string GenerateAuditComment(AuditLogChangeType changeType, AuditLogInspectionDTO newData, AuditLogInspectionDTO oldData = null)
        {
            // Both snapshots null gives an empty comment. The switch also yields an empty result
            // when newData alone is null.
            if (newData == null && oldData == null)
                return string.Empty;

            var comment = new StringBuilder();

            switch (changeType)
            {
                case AuditLogChangeType.Created:
                    if (newData != null)
                    {
                        comment.AppendLine("A new record was created:");
                        
                        var fields = new List<Tuple<string, string>>
                        {
                            Tuple.Create("Site", newData.Site),
                            Tuple.Create("Department", newData.Department),
                            Tuple.Create("Inspection Name", newData.InspectionName),
                            Tuple.Create("Asset Type", newData.AssetType),
                            Tuple.Create("Inspection Type", newData.InspectionType),
                            Tuple.Create("Status", newData.Status),
                            Tuple.Create("Asset", newData.Asset),
                            Tuple.Create("Non Telmevo Assets", newData.NonTelmevoAssets),
                            Tuple.Create("Assigned To", newData.AssignedTo),
                            Tuple.Create("Due Date", newData.DueDate),
                            Tuple.Create("Area", newData.Area)
                        };
                        
                        foreach (var field in fields)
                        {
                            if (!string.IsNullOrWhiteSpace(field.Item2))
                            {
                                comment.AppendLine($"{field.Item1} set to '{field.Item2}'");
                            }
                        }
                    }
                    break;

                case AuditLogChangeType.Updated:
                    if (newData != null)
                    {
                        if (oldData != null)
                        {
                            var fields = new List<Tuple<string, string, string>>
                            {
                                Tuple.Create("Site", oldData.Site, newData.Site),
                                Tuple.Create("Department", oldData.Department, newData.Department),
                                Tuple.Create("Inspection Name", oldData.InspectionName, newData.InspectionName),
                                Tuple.Create("Asset Type", oldData.AssetType, newData.AssetType),
                                Tuple.Create("Inspection Type", oldData.InspectionType, newData.InspectionType),
                                Tuple.Create("Status", oldData.Status, newData.Status),
                                Tuple.Create("Asset", oldData.Asset, newData.Asset),
                                Tuple.Create("Non Telmevo Assets", oldData.NonTelmevoAssets, newData.NonTelmevoAssets),
                                Tuple.Create("Assigned To", oldData.AssignedTo, newData.AssignedTo),
                                Tuple.Create("Due Date", oldData.DueDate, newData.DueDate),
                                Tuple.Create("Area", oldData.Area, newData.Area)
                            };
                            
                            bool hasChanges = false;
                            foreach (var field in fields)
                            {
                                var fieldName = field.Item1;
                                var oldValue = field.Item2;
                                var newValue = field.Item3;
                                if (!string.Equals(oldValue, newValue, StringComparison.Ordinal) && 
                                    !string.IsNullOrWhiteSpace(newValue))
                                {
                                    comment.AppendLine($"{fieldName} has been updated to '{newValue}'");
                                    hasChanges = true;
                                }
                            }
                            
                            // An update with no differing field still leaves a status line
                            // whenever the new Status is non-blank, for example when both
                            // snapshots show the same status.
                            if (!hasChanges && !string.IsNullOrWhiteSpace(newData.Status))
                            {
                                comment.AppendLine($"Status has been updated to '{newData.Status}'");
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(newData.Status))
                        {
                            comment.AppendLine($"Status has been updated to '{newData.Status}'");
                        }
                    }
                    break;
            }

            // TrimEnd drops the newline that AppendLine adds after the last line.
            return comment.ToString().TrimEnd();
        }

        /// <summary>
        /// Clones one due inspection into its successor and returns a DTO describing the new
        /// inspection for the notification map. It returns null if the inspection row or its checks
        /// could not be created. The DTO copies the original's name, type, site, frequency, due
        /// date and users, replacing only the id and UID, so notifications show the original's
        /// NextDueDate.
        /// </summary>
        private static async Task<InspectionDueTodayResponseDto> CreateNextInspectionCloneForDueDateAsync(InspectionDueTodayResponseDto inspection, InspectionsRepo inspectionsRepo, AssetMaintenanceHelper assetMaintenanceHelper, int statusId, int systemUserId, string timeZoneByOrgId, bool isHideInspectionNameEnabled)
        {
            var shortCode = inspectionsRepo.GetShortCodeAutoInspection(inspection.OrganisationId, inspection.SiteId, inspection.InspectionTypeId);
            var uid = await assetMaintenanceHelper.GenerateInspectionUidAsync(inspection.OrganisationId, shortCode);
            // The same repository call as the auto-creation job; a returned id of 0 or less stops
            // here with nothing created.
            var newInspectionId = await inspectionsRepo.CreateNextInspectionAsync(inspection.InspectionId, uid, statusId).ConfigureAwait(false);
            if (newInspectionId <= 0)
            {
                _logger.Warn("INSPECTION_NEXT_DUE_DATE_NOTIFICATION - Failed to create new inspection based on inspection ID {0}.", inspection.InspectionId);
                return null;
            }

            var copiedChecks = await inspectionsRepo.CreateNextInspectionCheck(newInspectionId, inspection.InspectionTypeId).ConfigureAwait(false);
            // Returning null here leaves the already created inspection row in place; the caller
            // then reports and closes the original.
            if (copiedChecks <= 0)
            {
                _logger.Warn("INSPECTION_NEXT_DUE_DATE_NOTIFICATION - Failed to clone inspection checks for inspection ID {0}.", inspection.InspectionId);
                return null;
            }

            // The original's parent flag is updated only once a successor with checks exists.
            await inspectionsRepo.UpdateParentInspectionFlag(inspection.InspectionId).ConfigureAwait(false);
            var assignees = await inspectionsRepo.GetInspectionAssignees(inspection.InspectionId);
            var assignedUserIds = assignees.Select(u => u.AssignedToUserId).ToList();
            // Copied assignee rows are recorded with creator and modifier 0 rather than the system
            // user id passed in.
            var assignedUsers = assignedUserIds.Select(userId => new InspectionAssignedToUser
            {
                InspectionId = newInspectionId,
                AssignedToUserId = userId,
                Status = (int)RecordStatus.Active,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                CreatedBy = 0,
                ModifiedBy = 0
            }).ToList();
            // The insert is skipped when the original had no assignees.
            if (assignedUsers.Any())
            {
                await inspectionsRepo.InsertAssignedToUsers(assignedUsers);
            }

            // The new row is re-read so the creation comment shows stored values; if it cannot be
            // read back, no comment is written but the DTO is still returned.
            var newInspectionData = await inspectionsRepo.GetInspectionByOrgIdInspectionId(inspection.OrganisationId, newInspectionId).ConfigureAwait(false);
            if (newInspectionData != null)
            {
                string newAssigneeNames = inspectionsRepo.GetInspectionAssigneeNames(newInspectionId, inspection.OrganisationId);
                var newData = new AuditLogInspectionDTO
                {
                    InspectionName = isHideInspectionNameEnabled ? null : newInspectionData.Name,
                    InspectionType = newInspectionData.InspectionType,
                    Status = newInspectionData.InspectionPastStatusName,
                    Site = newInspectionData.SiteName,
                    Asset = newInspectionData.AssetName,
                    AssetType = newInspectionData.AssetTypeName,
                    NonTelmevoAssets = newInspectionData.NonTelmevoAssets,
                    DueDate = newInspectionData.DueDate != null ? TimeConverter.LocalTime(newInspectionData.DueDate.Value, timeZoneByOrgId).ToString(DateFormat) : null,
                    Department = newInspectionData.DepartmentName,
                    AssignedTo = newAssigneeNames,
                    Area = newInspectionData.AreaName
                };
                var userId = systemUserId > 0 ? systemUserId : 0;
                await AddInspectionAuditCommentAsync(inspectionsRepo, newInspectionId, userId, AuditLogChangeType.Created, newData, null).ConfigureAwait(false);
            }

            return new InspectionDueTodayResponseDto
            {
                InspectionId = newInspectionId,
                OrganisationId = inspection.OrganisationId,
                InspectionUid = uid,
                InspectionName = inspection.InspectionName,
                InspectionTypeName = inspection.InspectionTypeName,
                SiteName = inspection.SiteName,
                Frequency = inspection.Frequency,
                NextDueDate = inspection.NextDueDate,
                CreatedByUserId = inspection.CreatedByUserId,
                LastInspectedByUserId = inspection.LastInspectedByUserId,
                InspectionTypeId = inspection.InspectionTypeId,
                DepartmentName = inspection.DepartmentName,
                AssetName = inspection.AssetName,
                InspectionStatusName = inspection.InspectionStatusName,
                SiteId = inspection.SiteId
            };
        }
        /// <summary>
        /// Returns EnableNextInspectionReminderNotification for the module, or false when PageFlags
        /// is blank or no matching entry holds the key. The value follows the same
        /// Convert.ToBoolean rules as the other flags.
        /// </summary>
        private static async Task<bool> EnableNextInspectionReminderNotification(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return false;
            }

            var jsonArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            const string key = "EnableNextInspectionReminderNotification";

            var setting = jsonArray.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                p.ContainsKey(key));

            return setting != null ? Convert.ToBoolean(setting[key]) : false;
        }
    }
}
