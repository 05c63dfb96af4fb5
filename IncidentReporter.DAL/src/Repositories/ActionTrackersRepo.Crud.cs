/*
 * Reads and writes action trackers with Dapper against MySQL, building the SELECTs from shared
 * column and join fragments so that single-record reads and the filtered list return the same
 * shape. Reads go through the class's own query helpers and match only Active rows; the list path
 * hands its filters to ModuleListQuery and waits for the result. Insert and update methods take
 * the caller's connection and transaction, so a tracker, its checks row and its assignees can be
 * committed together. Removal sets status to Inactive everywhere except attachments, whose rows
 * are deleted.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Action trackers as ActionTrackersBll reads and writes them (Organisations/{orgId}/Action-Trackers routes):
    /// the action_trackers row, its one active checks row in action_tracker_checks (checks, action checks, list-page
    /// checks, transition history), its assignees in action_tracker_assignees, its attachments (attachments rows
    /// of the ActionTrackers entity type) and its departments (module_record_associations rows from the tracker to
    /// the Departments module).
    /// </summary>
    public partial class ActionTrackersRepo
    {
        /// <summary>
        /// Columns are aliased to the property names of the tracker models, since Dapper maps by
        /// column name. The string opens with a line break so it can follow "SELECT" or a comma
        /// directly, and it reads the joined tables through the il, cc and ru aliases declared in
        /// TrackerJoins.
        /// </summary>
        private const string TrackerColumns = @"
                at.id AS Id, at.uid AS Uid, at.organisation_id AS OrganisationId, at.site_id AS SiteId,
                at.category_id AS CategoryId, at.description AS Description, at.action_tracker_state AS ActionTrackerState,
                at.action_tracker_state_type_id AS ActionTrackerStateTypeId, at.reported_by AS ReportedBy,
                at.action_tracker_timestamp AS ActionTrackerTimestamp, at.due_date AS DueDate, at.priority AS Priority,
                at.created_on AS CreatedOn, at.modified_on AS ModifiedOn, at.created_by AS CreatedBy,
                at.modified_by AS ModifiedBy, at.status AS Status,
                il.location_name AS LocationName, cc.name AS CategoryName, ru.display_name AS ReportedByName";

        /// <summary>
        /// LEFT JOINs keep a tracker whose site, category or reporter row is absent, and the
        /// matching name column is then null.
        /// </summary>
        private const string TrackerJoins = @"
            FROM action_trackers at
            LEFT JOIN incident_locations il ON il.id = at.site_id
            LEFT JOIN category_configurations cc ON cc.id = at.category_id
            LEFT JOIN users ru ON ru.id = at.reported_by";

        private const string LatestChecks = @"
                (SELECT atc.action_checks FROM action_tracker_checks atc WHERE atc.action_tracker_id = at.id AND atc.status = @Status ORDER BY atc.id DESC LIMIT 1) AS ActionChecks,
                (SELECT atc.list_page_checks FROM action_tracker_checks atc WHERE atc.action_tracker_id = at.id AND atc.status = @Status ORDER BY atc.id DESC LIMIT 1) AS ListPageChecksString";

        /// <summary>One active tracker of the organisation (its own columns); null when there is none.</summary>
        public async Task<ActionTrackersDbo> GetActionTrackerByIdAsync(int orgId, int actionTrackerId)
        {
            // No checks columns are selected, unlike the details read, so any check properties of
            // the result stay at their defaults.
            return await QueryFirstOrDefaultAsync<ActionTrackersDbo>(
                "SELECT" + TrackerColumns + TrackerJoins + @"
                WHERE at.organisation_id = @OrgId AND at.id = @Id AND at.status = @Status;",
                new { OrgId = orgId, Id = actionTrackerId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>
        /// One active tracker with its names and its latest checks row (checks, action checks, list-page checks);
        /// null when there is none.
        /// </summary>
        public async Task<ActionTrackersResponseDto> GetActionTrackersDetailsByIdAsync(int orgId, int moduleId, int actionTrackerId)
        {
            // Three correlated subqueries each pick the newest active checks row; action_checks is
            // aliased ActionChecksString here, unlike in LatestChecks, to match this DTO's
            // property name.
            return await QueryFirstOrDefaultAsync<ActionTrackersResponseDto>(
                "SELECT" + TrackerColumns + @",
                (SELECT atc.checks FROM action_tracker_checks atc WHERE atc.action_tracker_id = at.id AND atc.status = @Status ORDER BY atc.id DESC LIMIT 1) AS Checks,
                (SELECT atc.action_checks FROM action_tracker_checks atc WHERE atc.action_tracker_id = at.id AND atc.status = @Status ORDER BY atc.id DESC LIMIT 1) AS ActionChecksString,
                (SELECT atc.list_page_checks FROM action_tracker_checks atc WHERE atc.action_tracker_id = at.id AND atc.status = @Status ORDER BY atc.id DESC LIMIT 1) AS ListPageChecksString"
                + TrackerJoins + @"
                WHERE at.organisation_id = @OrgId AND at.id = @Id AND at.status = @Status;",
                new { OrgId = orgId, Id = actionTrackerId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The tracker's latest active checks row; null when it has none.</summary>
        public async Task<ActionTrackerChecksDbo> GetActionTrackerChecksByIdAsync(int actionTrackerId)
        {
            // ORDER BY id DESC LIMIT 1 picks the newest active row when several exist; a tracker
            // whose checks rows are all Inactive yields null.
            return await QueryFirstOrDefaultAsync<ActionTrackerChecksDbo>(@"
                SELECT id AS Id, action_tracker_id AS ActionTrackerId, organisation_id AS OrganisationId, checks AS Checks,
                       action_checks AS ActionChecks, list_page_checks AS ListPageChecks, created_on AS CreatedOn,
                       modified_on AS ModifiedOn, created_by AS CreatedBy, modified_by AS ModifiedBy, status AS Status
                FROM action_tracker_checks
                WHERE action_tracker_id = @Id AND status = @Status
                ORDER BY id DESC LIMIT 1;",
                new { Id = actionTrackerId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The JSON transition history of the tracker's checks row; null when there is none.</summary>
        public async Task<string> GetActionTrackerTransitionHistoryAsync(int actionTrackerId)
        {
            // Reads the same newest active row as GetActionTrackerChecksByIdAsync; the result is
            // also null when that row's transition_history column is null.
            return await QueryFirstOrDefaultAsync<string>(@"
                SELECT transition_history FROM action_tracker_checks
                WHERE action_tracker_id = @Id AND status = @Status
                ORDER BY id DESC LIMIT 1;",
                new { Id = actionTrackerId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>
        /// The organisation's active trackers that pass the filter (sites, categories, the creation period, pending
        /// with the current user, the reporter when only one's own may be seen), newest first and, when PageLimit is
        /// set, paged from the row offset in PageNumber, with the full match count.
        /// </summary>
        public List<ActionTrackersDbo> Get(ActionTrackerListFilter filter, out int recordCount)
        {
            // A null filter is replaced by a default ActionTrackerListFilter, so Query can read
            // its fields without null checks.
            var result = Query(filter ?? new ActionTrackerListFilter(), true);
            // recordCount is taken from the query's own count rather than from Rows.Count.
            recordCount = result.Count;
            return result.Rows;
        }

        /// <summary>Every tracker that passes the filter (no paging), for the list export.</summary>
        public List<ActionTrackersDbo> GetForExport(ActionTrackerListFilter filter)
        {
            // Uses the same filters as Get, but passes zero offset and zero limit to turn paging
            // off, and the count is discarded.
            return Query(filter ?? new ActionTrackerListFilter(), false).Rows;
        }

        /// <summary>
        /// Shared by Get and GetForExport; filter must not be null. The list run is waited on with
        /// GetAwaiter().GetResult(), which blocks the calling thread until the query completes.
        /// </summary>
        private (List<ActionTrackersDbo> Rows, int Count) Query(ActionTrackerListFilter filter, bool paged)
        {
            // Column names carry the at alias because the conditions are placed inside
            // TrackerColumns and TrackerJoins, where action_trackers is aliased at.
            var list = new ModuleListQuery("at", filter.OrgId);
            list.In("at.site_id", "SiteIds", filter.SiteId);
            list.AccessibleCategories("at.category_id", filter.CategoryId);
            list.Period("at.created_on", filter.StartDate, filter.EndDate);
            list.Owner("at.reported_by", filter.ShowOwnUserId);

            // ShowPendingWithMe has no effect unless CurrentUserId is set, since the pending ids
            // are worked out for that one user.
            if (filter.ShowPendingWithMe && filter.CurrentUserId.HasValue)
            {
                // The module id is looked up by the name "Action Trackers" on every such call, so
                // that name must match the stored one.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Action Trackers");
                // The table and column names passed here must match those in GetPendingWithNames,
                // so that the pending filter and the pending names describe the same state.
                list.PendingWithMe("at.id", true, PendingWithMeIds(filter.OrgId, moduleId, filter.CurrentUserId.Value,
                    "action_trackers", "action_tracker_checks", "action_tracker_id", "action_tracker_state", "action_tracker_state_type_id"));
            }

            // TrackerColumns and LatestChecks are joined with a comma into one column list, and
            // rows come newest first by id; when paged is false, both offset and limit are zero.
            return list.RunAsync<ActionTrackersDbo>(_conn, TrackerColumns + "," + LatestChecks, TrackerJoins,
                "at.id DESC", paged ? filter.PageNumber : 0, paged ? filter.PageLimit : 0).GetAwaiter().GetResult();
        }

        /// <summary>The names of whoever each tracker is pending with, by tracker id.</summary>
        public Dictionary<int, string> GetPendingWithNames(int orgId, int moduleId, List<int> actionTrackerIds)
        {
            // Delegates to the shared helper with this module's tables and state columns, the same
            // ones Query passes to PendingWithMeIds.
            return PendingWithNames(orgId, moduleId, actionTrackerIds, "action_trackers", "action_tracker_checks", "action_tracker_id", "action_tracker_state", "action_tracker_state_type_id");
        }

        /// <summary>The active assignees of one tracker (user id and display name).</summary>
        public async Task<List<ActionTrackersAssignedUsersDto>> GetActionTrackerAssigneesAsync(int actionTrackerId)
        {
            // The inner join drops assignee rows whose user no longer exists, and ORDER BY ata.id
            // returns the rest in row id order.
            return await QueryListAsync<ActionTrackersAssignedUsersDto>(@"
                SELECT ata.user_id AS UserId, u.display_name AS UserName
                FROM action_tracker_assignees ata
                INNER JOIN users u ON u.id = ata.user_id
                WHERE ata.action_tracker_id = @Id AND ata.status = @Status
                ORDER BY ata.id;",
                new { Id = actionTrackerId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The active assignees of several trackers, with their display names.</summary>
        public List<ActionTrackersAssigneesDbo> GetActionTrackerAssigneesByActionTrackerIds(List<int> actionTrackerIds)
        {
            // A null or empty id list returns an empty list without touching the database.
            if (actionTrackerIds == null || !actionTrackerIds.Any())
                return new List<ActionTrackersAssigneesDbo>();

            // Rows are ordered by tracker and then by row id, so each tracker's assignees arrive
            // together; Dapper expands @Ids into an IN list.
            return QueryList<ActionTrackersAssigneesDbo>(@"
                SELECT ata.id AS Id, ata.action_tracker_id AS ActionTrackerId, ata.user_id AS AssignedTo,
                       u.display_name AS AssignedToDisplayName
                FROM action_tracker_assignees ata
                INNER JOIN users u ON u.id = ata.user_id
                WHERE ata.action_tracker_id IN @Ids AND ata.status = @Status
                ORDER BY ata.action_tracker_id, ata.id;",
                new { Ids = actionTrackerIds, Status = RecordStatus.Active });
        }

        /// <summary>The users with the given ids (id and display name), for the audit of new assignees.</summary>
        public async Task<List<ActionTrackersAssignedUsersDto>> GetUsersByIdsAsync(List<int> userIds)
        {
            // Null or empty input returns an empty list without a query; ids that have no user row
            // are simply absent from the result.
            if (userIds == null || !userIds.Any())
                return new List<ActionTrackersAssignedUsersDto>();

            return await QueryListAsync<ActionTrackersAssignedUsersDto>(
                "SELECT id AS UserId, display_name AS UserName FROM users WHERE id IN @Ids;",
                new { Ids = userIds }).ConfigureAwait(false);
        }

        /// <summary>The ids of the departments a tracker is linked to.</summary>
        public async Task<List<int>> GetActionTrackerDepartmentIdsAsync(int orgId, int actionTrackerId, int actionTrackerModuleId, int departmentsModuleId)
        {
            // Links run from the tracker module to the departments module, so swapping the two
            // module ids finds nothing; only Active links count, returned in link row order.
            return await QueryListAsync<int>(@"
                SELECT mra.target_record_id
                FROM module_record_associations mra
                WHERE mra.organisation_id = @OrgId AND mra.source_module_id = @SourceModuleId
                  AND mra.source_record_id = @Id AND mra.target_module_id = @TargetModuleId AND mra.status = @Status
                ORDER BY mra.id;",
                new { OrgId = orgId, SourceModuleId = actionTrackerModuleId, Id = actionTrackerId, TargetModuleId = departmentsModuleId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The departments (id and name) several trackers are linked to, one row per link.</summary>
        public List<ActionTrackerDepartmentDbo> GetDepartmentsByActionTrackerIds(int orgId, List<int> actionTrackerIds, int actionTrackerModuleId, int departmentsModuleId)
        {
            if (actionTrackerIds == null || !actionTrackerIds.Any())
                return new List<ActionTrackerDepartmentDbo>();

            // One row per active link; the inner join drops links to departments that no longer
            // exist, and rows are grouped by tracker and sorted by department name within each.
            return QueryList<ActionTrackerDepartmentDbo>(@"
                SELECT mra.source_record_id AS ActionTrackerId, d.id AS DepartmentId, d.name AS DepartmentName
                FROM module_record_associations mra
                INNER JOIN departments d ON d.id = mra.target_record_id
                WHERE mra.organisation_id = @OrgId AND mra.source_module_id = @SourceModuleId
                  AND mra.source_record_id IN @Ids AND mra.target_module_id = @TargetModuleId AND mra.status = @Status
                ORDER BY mra.source_record_id, d.name;",
                new { OrgId = orgId, SourceModuleId = actionTrackerModuleId, Ids = actionTrackerIds, TargetModuleId = departmentsModuleId, Status = RecordStatus.Active });
        }

        /// <summary>The attachments kept for a tracker under the given entity type.</summary>
        public List<IncidentHistoryAttachmentDBO> GetActionTrackerAttachments(int actionTrackerId, EntityType entityType)
        {
            // IFNULL(status, 1) = 1 counts a row with no status as active; the entity type is sent
            // as its int value to match the stored column.
            return QueryList<IncidentHistoryAttachmentDBO>(@"
                SELECT id AS Id, entity_type AS EntityType, entity_id AS EntityId, attachment_type AS AttachmentTypeName,
                       path AS Path, created_by AS CreatedBy, created AS Created, file_name AS FileName
                FROM attachments WHERE entity_id = @Id AND entity_type = @EntityType AND IFNULL(status, 1) = 1
                ORDER BY id;",
                new { Id = actionTrackerId, EntityType = (int)entityType });
        }

        /// <summary>One attachment by id; null when there is none.</summary>
        public async Task<IncidentHistoryAttachmentDBO> GetActionTrackerAttachmentById(int attachmentId)
        {
            // Selects the same columns as GetActionTrackerAttachments, matching on the attachment
            // id only.
            return await QueryFirstOrDefaultAsync<IncidentHistoryAttachmentDBO>(@"
                SELECT id AS Id, entity_type AS EntityType, entity_id AS EntityId, attachment_type AS AttachmentTypeName,
                       path AS Path, created_by AS CreatedBy, created AS Created, file_name AS FileName
                FROM attachments WHERE id = @Id;",
                new { Id = attachmentId }).ConfigureAwait(false);
        }

        /// <summary>Removes one attachment row of a tracker.</summary>
        public int DeleteAttachments(int id, int actionTrackerId, EntityType entityType)
        {
            // isOpened records what OpenConnection returned, and CloseConnection receives it in
            // finally, on normal return and on exception alike.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Deletes the row outright, unlike the status updates used elsewhere; id, entity
                // type and tracker must all match, so the id of another tracker's attachment
                // deletes nothing and returns 0.
                return _conn.Execute("DELETE FROM attachments WHERE id = @Id AND entity_type = @EntityType AND entity_id = @EntityId;",
                    new { Id = id, EntityType = (int)entityType, EntityId = actionTrackerId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>The uids the organisation's trackers already have (for the next serial number).</summary>
        public async Task<List<string>> GetExistingActionTrackerUids(int orgId)
        {
            // Delegates to the shared ExistingUids helper with the action_trackers table.
            return await ExistingUids("action_trackers", orgId).ConfigureAwait(false);
        }

        /// <summary>
        /// The short codes a new tracker's uid is made of: the organisation's, the category's and each site's;
        /// null when the category is not one of the organisation's action tracker categories.
        /// </summary>
        public async Task<ActionTrackerShortCodesDto> GetActionTrackerShortCodesAsync(int orgId, int moduleId, int categoryId, List<int> siteIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The category must be Active and belong to this organisation and module; it is
                // read first, and when it is absent the method returns before the other reads.
                var categoryShortCode = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT short_code FROM category_configurations
                    WHERE id = @CategoryId AND organisation_id = @OrgId AND module_id = @ModuleId AND status = @Status
                    LIMIT 1;",
                    new { CategoryId = categoryId, OrgId = orgId, ModuleId = moduleId, Status = RecordStatus.Active }).ConfigureAwait(false);
                if (categoryShortCode == null)
                    return null;

                // An absent organisation row leaves OrganisationShortCode null rather than
                // failing.
                var orgShortCode = await _conn.QueryFirstOrDefaultAsync<string>(
                    "SELECT short_code FROM organisations WHERE id = @OrgId;", new { OrgId = orgId }).ConfigureAwait(false);
                // DefaultIfEmpty(-1) turns an empty site list into the single value -1, so the IN
                // list is never empty; siteIds must not be null, since DefaultIfEmpty throws on
                // null. Ids outside the organisation are filtered out and so are absent from the
                // map.
                var sites = (await _conn.QueryAsync<(int Id, string ShortCode)>(
                    "SELECT id, short_code FROM incident_locations WHERE organisation_id = @OrgId AND id IN @SiteIds;",
                    new { OrgId = orgId, SiteIds = siteIds.DefaultIfEmpty(-1) }).ConfigureAwait(false)).ToList();

                // SiteShortCodes is keyed by site id; for sites 3 and 7, where only 3 belongs to
                // the organisation, the map holds just 3.
                return new ActionTrackerShortCodesDto
                {
                    OrganisationShortCode = orgShortCode,
                    ActionTrackerCategoryShortCode = categoryShortCode,
                    SiteShortCodes = sites.ToDictionary(s => s.Id, s => s.ShortCode)
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>Inserts one tracker row inside the caller's transaction and returns its id.</summary>
        public async Task<int> InsertActionTrackerAsync(ActionTrackersDbo actionTracker, MySqlConnection conn, MySqlTransaction transaction)
        {
            // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same connection, so
            // the scalar returned is the new row's id; parameters bind by name from the
            // ActionTrackersDbo properties, and the transaction must belong to conn.
            return await conn.ExecuteScalarAsync<int>(@"
                INSERT INTO action_trackers
                    (organisation_id, site_id, category_id, uid, description, action_tracker_state, action_tracker_state_type_id,
                     reported_by, action_tracker_timestamp, due_date, priority, module_id, entity_id, section_id, check_id,
                     created_by, created_on, modified_by, modified_on, status)
                VALUES
                    (@OrganisationId, @SiteId, @CategoryId, @Uid, @Description, @ActionTrackerState, @ActionTrackerStateTypeId,
                     @ReportedBy, @ActionTrackerTimestamp, @DueDate, @Priority, @ModuleId, @EntityId, @SectionId, @CheckId,
                     @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                SELECT LAST_INSERT_ID();", actionTracker, transaction).ConfigureAwait(false);
        }

        /// <summary>Updates a tracker's own columns inside the caller's transaction; the rows changed.</summary>
        public async Task<int> UpdateActionTrackerAsync(ActionTrackersDbo actionTracker, MySqlConnection conn, MySqlTransaction transaction)
        {
            // Only rows that are Active and in the tracker's organisation change, so 0 comes back
            // for a soft-deleted tracker or a wrong organisation; the uid, module and entity
            // columns are not touched, and Status is pinned to Active rather than read from the
            // model.
            return await conn.ExecuteAsync(@"
                UPDATE action_trackers
                SET site_id = @SiteId, category_id = @CategoryId, description = @Description, reported_by = @ReportedBy,
                    action_tracker_timestamp = @ActionTrackerTimestamp, due_date = @DueDate, priority = @Priority,
                    action_tracker_state = @ActionTrackerState, action_tracker_state_type_id = @ActionTrackerStateTypeId,
                    resolved_on = @ResolvedOn, resolved_by = @ResolvedBy, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE id = @Id AND organisation_id = @OrganisationId AND status = @Status;",
                new
                {
                    actionTracker.SiteId, actionTracker.CategoryId, actionTracker.Description, actionTracker.ReportedBy,
                    actionTracker.ActionTrackerTimestamp, actionTracker.DueDate, actionTracker.Priority,
                    actionTracker.ActionTrackerState, actionTracker.ActionTrackerStateTypeId, actionTracker.ResolvedOn,
                    actionTracker.ResolvedBy, actionTracker.ModifiedOn, actionTracker.ModifiedBy, actionTracker.Id,
                    actionTracker.OrganisationId, Status = RecordStatus.Active
                }, transaction).ConfigureAwait(false);
        }

        /// <summary>Inserts a tracker's checks row inside the caller's transaction.</summary>
        public async Task InsertTrackerChecksAsync(ActionTrackerChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction)
        {
            // transition_history is not in the column list, so a new row starts with that column's
            // default.
            await conn.ExecuteAsync(@"
                INSERT INTO action_tracker_checks
                    (action_tracker_id, organisation_id, checks, action_checks, list_page_checks,
                     created_by, created_on, modified_by, modified_on, status)
                VALUES
                    (@ActionTrackerId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                     @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);", checks, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the tracker's checks, action checks and list-page checks into its active checks row inside the
        /// caller's transaction, inserting the row when it has none.
        /// </summary>
        public async Task UpdateTrackerChecksAsync(ActionTrackerChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction)
        {
            // Every Active checks row of the tracker is overwritten, not only the newest one that
            // the reads pick.
            int updated = await conn.ExecuteAsync(@"
                UPDATE action_tracker_checks
                SET checks = @Checks, action_checks = @ActionChecks, list_page_checks = @ListPageChecks,
                    modified_by = @ModifiedBy, modified_on = @ModifiedOn
                WHERE action_tracker_id = @ActionTrackerId AND status = @Status;", checks, transaction).ConfigureAwait(false);
            // Zero updated rows is taken to mean the tracker has no active checks row, so one is
            // inserted in the same transaction; transition_history is left alone either way.
            if (updated == 0)
                await InsertTrackerChecksAsync(checks, conn, transaction).ConfigureAwait(false);
        }

        /// <summary>Ends every active assignee row of a tracker inside the caller's transaction.</summary>
        public async Task DeleteActionTrackerAssigneesByActionTrackerIdAsync(int actionTrackerId, int modifiedBy, MySqlConnection conn, MySqlTransaction transaction)
        {
            // Sets the rows Inactive instead of deleting them and stamps modified_on from the
            // database's UTC clock; when followed by InsertActionTrackerAssigneesAsync in the same
            // transaction, this replaces a tracker's whole assignee set.
            await conn.ExecuteAsync(@"
                UPDATE action_tracker_assignees
                SET status = @Deleted, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                WHERE action_tracker_id = @Id AND status = @Status;",
                new { Id = actionTrackerId, ModifiedBy = modifiedBy, Deleted = RecordStatus.Inactive, Status = RecordStatus.Active }, transaction).ConfigureAwait(false);
        }

        /// <summary>Inserts assignee rows inside the caller's transaction.</summary>
        public async Task InsertActionTrackerAssigneesAsync(List<ActionTrackersAssigneesDbo> assignees, MySqlConnection conn, MySqlTransaction transaction)
        {
            if (assignees == null || !assignees.Any())
                return;

            // Given a list, Dapper runs the INSERT once per element and binds AssignedTo to
            // user_id; a null or empty list returns before any command is sent.
            await conn.ExecuteAsync(@"
                INSERT INTO action_tracker_assignees
                    (action_tracker_id, user_id, organisation_id, created_by, created_on, modified_by, modified_on, status)
                VALUES
                    (@ActionTrackerId, @AssignedTo, @OrganisationId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);",
                assignees, transaction).ConfigureAwait(false);
        }

        /// <summary>Ends the tracker's checks rows (before the tracker itself is soft-deleted).</summary>
        public async Task DeleteActionTrackerChecksByFirIdAsync(int orgId, int actionTrackerId, int deletedBy)
        {
            // Takes no connection or transaction, so it is not part of a caller's transaction; it
            // stamps modified_on from the database's UTC clock, while
            // SoftDeleteActionTrackerByIdAsync uses the caller's time.
            await ExecuteAsync(@"
                UPDATE action_tracker_checks
                SET status = @Deleted, modified_by = @DeletedBy, modified_on = UTC_TIMESTAMP()
                WHERE action_tracker_id = @Id AND organisation_id = @OrgId AND status = @Status;",
                new { Id = actionTrackerId, OrgId = orgId, DeletedBy = deletedBy, Deleted = RecordStatus.Inactive, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>Soft-deletes one active tracker; the rows changed.</summary>
        public async Task<int> SoftDeleteActionTrackerByIdAsync(int orgId, int actionTrackerId, int deletedBy, DateTime deletedOn)
        {
            // Matching on Active status makes a repeated delete return 0, as does a tracker of
            // another organisation; the timestamp comes from deletedOn rather than the database
            // clock.
            return await ExecuteAsync(@"
                UPDATE action_trackers
                SET status = @Deleted, modified_by = @DeletedBy, modified_on = @DeletedOn
                WHERE id = @Id AND organisation_id = @OrgId AND status = @Status;",
                new { Id = actionTrackerId, OrgId = orgId, DeletedBy = deletedBy, DeletedOn = deletedOn, Deleted = RecordStatus.Inactive, Status = RecordStatus.Active }).ConfigureAwait(false);
        }
    }
}
