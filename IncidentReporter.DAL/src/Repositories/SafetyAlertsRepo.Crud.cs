/*
 * Reads and writes safety alerts in MySQL: the alert row, its checks rows and its assignees. Rows
 * are retired by setting their status to inactive, never by deleting them. Every write of checks
 * also copies the checks text onto the alert row, so both places hold the same value. The list,
 * the state-type count and the export all start from BuildListQuery, so one filter selects the
 * same alerts in each, and they share the AlertColumns and AlertJoins fragments that their search
 * and sort columns rely on. Reads take only active rows, and where several active checks rows
 * exist the one with the highest id wins.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Safety alerts as SafetyAlertsBll reads and writes them: the safety_alerts row (uid, site, category, workflow
    /// state, reporter, alert time, due date), its one active checks row in safety_alert_checks (checks, action checks,
    /// list-page checks, transition history) and its assignees in safety_alert_assignees; list, count by state type,
    /// export rows, soft delete and the uids already taken.
    /// </summary>
    public partial class SafetyAlertsRepo
    {
        /// <summary>
        /// Starts with a line break and has no leading comma, so "SELECT" can be glued straight
        /// before it and further columns added after a comma. ReportedByName replaces the
        /// reporter's display name with 'Anonymous' when is_anonymous is 1, so list rows never show
        /// who filed an anonymous alert.
        /// </summary>
        private const string AlertColumns = @"
                sa.id AS Id, sa.organisation_id AS OrganisationId, sa.site_id AS SiteId, sa.category_id AS CategoryId,
                sa.uid AS Uid, sa.description AS Description, sa.alert_state AS AlertState, sa.alert_state_type_id AS AlertStateTypeId,
                sa.reported_by AS ReportedBy, sa.is_anonymous AS IsAnonymous, sa.alert_timestamp AS AlertTimestamp, sa.due_date AS DueDate,
                sa.created_on AS CreatedOn, sa.modified_on AS ModifiedOn, sa.created_by AS CreatedBy, sa.modified_by AS ModifiedBy,
                sa.status AS Status, il.location_name AS LocationName, cc.name AS CategoryName,
                CASE WHEN sa.is_anonymous = 1 THEN 'Anonymous' ELSE u.display_name END AS ReportedByName";

        /// <summary>
        /// Begins with FROM so it can follow any column list directly. These joins must be present
        /// wherever the search, sort or period refers to il.location_name or cc.name. They are LEFT
        /// JOINs, so an alert with a missing site, category or user still appears, with null names.
        /// </summary>
        private const string AlertJoins = @"
            FROM safety_alerts sa
            LEFT JOIN incident_locations il ON il.id = sa.site_id
            LEFT JOIN category_configurations cc ON cc.id = sa.category_id
            LEFT JOIN users u ON u.id = sa.reported_by";

        /// <summary>
        /// Has no leading whitespace, which is why its caller writes "SELECT " with a trailing
        /// space.
        /// </summary>
        private const string ChecksColumns = @"id AS Id, safety_alert_id AS SafetyAlertId, organisation_id AS OrganisationId, checks AS Checks,
                action_checks AS ActionChecks, list_page_checks AS ListPageChecks, transition_history AS TransitionHistory,
                created_on AS CreatedOn, modified_on AS ModifiedOn, created_by AS CreatedBy, modified_by AS ModifiedBy, status AS Status";

        /// <summary>
        /// Inserts the alert and returns its new id in the same batch, since LAST_INSERT_ID reads
        /// the id generated on this connection by the INSERT just before it.
        /// </summary>
        public async Task<int> InsertSafetyAlertAsync(SafetyAlertsDbo alert)
        {
            return await ExecuteScalarAsync(@"
                INSERT INTO safety_alerts
                    (organisation_id, site_id, category_id, uid, description, alert_state, alert_state_type_id, reported_by,
                     is_anonymous, alert_timestamp, due_date, created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@OrganisationId, @SiteId, @CategoryId, @Uid, @Description, @AlertState, @AlertStateTypeId, @ReportedBy,
                     @IsAnonymous, @AlertTimestamp, @DueDate, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", alert).ConfigureAwait(false);
        }

        /// <summary>Adds a checks row; the alert's own checks column (which the scheduled summaries read) follows it.</summary>
        public async Task<int> InsertSafetyAlertChecksAsync(SafetyAlertChecksDbo checks)
        {
            // The new id is saved into @NewId before the UPDATE, so the final SELECT returns the
            // checks row's id. The UPDATE then copies the same checks text onto
            // safety_alerts.checks. Only the listed checks fields are bound, not the whole object.
            return await ExecuteScalarAsync(@"
                INSERT INTO safety_alert_checks
                    (safety_alert_id, organisation_id, checks, action_checks, list_page_checks, transition_history,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@SafetyAlertId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks, @TransitionHistory,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SET @NewId = LAST_INSERT_ID();
                UPDATE safety_alerts SET checks = @Checks WHERE id = @SafetyAlertId;
                SELECT @NewId;",
                new
                {
                    checks.SafetyAlertId, checks.OrganisationId, checks.Checks, checks.ActionChecks, checks.ListPageChecks,
                    checks.TransitionHistory, checks.CreatedOn, checks.ModifiedOn, checks.CreatedBy, checks.ModifiedBy, checks.Status
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// With a null or empty list it returns at once, without any round trip.
        /// </summary>
        public async Task InsertSafetyAlertAssigneesAsync(List<SafetyAlertAssigneeDbo> assignees)
        {
            if (assignees == null || !assignees.Any())
                return;

            // Passing a list makes Dapper run this INSERT once per element. Each element's
            // AssignedTo value is stored as user_id.
            await ExecuteAsync(@"
                INSERT INTO safety_alert_assignees
                    (safety_alert_id, user_id, created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@SafetyAlertId, @AssignedTo, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);", assignees).ConfigureAwait(false);
        }

        /// <summary>An active alert of the organisation; null when there is none.</summary>
        public async Task<SafetyAlertsDbo> GetSafetyAlertByIdAsync(int orgId, int alertId)
        {
            // Filters by organisation as well as id, so an id belonging to another organisation
            // gives null rather than another organisation's alert.
            return await QueryFirstOrDefaultAsync<SafetyAlertsDbo>(
                "SELECT" + AlertColumns + AlertJoins + " WHERE sa.organisation_id = @OrgId AND sa.id = @AlertId AND sa.status = @Status LIMIT 1;",
                new { OrgId = orgId, AlertId = alertId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>
        /// The details of an active alert with its site and category names, the reporter's mobile number and its latest
        /// active checks row (checks, action checks, list-page checks as stored); null when there is none.
        /// </summary>
        public async Task<SafetyAlertsResponseDto> GetSafetyAlertsDetailsByIdAsync(int orgId, int moduleId, int alertId)
        {
            // The checks join carries the status test in its ON clause, so an alert with no active
            // checks row is still returned, with null checks. ORDER BY sc.id DESC LIMIT 1 keeps
            // only the newest active checks row when there are several. Both dates are returned as
            // text such as 2024-05-01T09:30:00, with no zone. ReportedBy and the mobile number
            // become null for anonymous alerts.
            return await QueryFirstOrDefaultAsync<SafetyAlertsResponseDto>(@"
                SELECT sa.id AS Id, sa.organisation_id AS OrganisationId, sa.site_id AS SiteId, sa.category_id AS CategoryId,
                       sa.uid AS Uid, sa.description AS Description, sa.alert_state AS AlertState,
                       CASE WHEN sa.is_anonymous = 1 THEN NULL ELSE CAST(sa.reported_by AS CHAR) END AS ReportedBy,
                       sa.is_anonymous AS IsAnonymous, DATE_FORMAT(sa.alert_timestamp, '%Y-%m-%dT%H:%i:%s') AS AlertTimestamp,
                       DATE_FORMAT(sa.due_date, '%Y-%m-%dT%H:%i:%s') AS DueDate, sa.created_on AS CreatedOn, sa.modified_on AS ModifiedOn,
                       sa.created_by AS CreatedBy, sa.modified_by AS ModifiedBy, sa.status AS Status,
                       il.location_name AS LocationName, cc.name AS CategoryName,
                       CASE WHEN sa.is_anonymous = 1 THEN 'Anonymous' ELSE u.display_name END AS ReportedByName,
                       CASE WHEN sa.is_anonymous = 1 THEN NULL ELSE u.mobile_number END AS ReportedByMobileNumber,
                       sc.checks AS Checks, sc.action_checks AS ActionChecksString, sc.list_page_checks AS ListPageChecksString
                FROM safety_alerts sa
                LEFT JOIN incident_locations il ON il.id = sa.site_id
                LEFT JOIN category_configurations cc ON cc.id = sa.category_id
                LEFT JOIN users u ON u.id = sa.reported_by
                LEFT JOIN safety_alert_checks sc ON sc.safety_alert_id = sa.id AND sc.status = @Status
                WHERE sa.organisation_id = @OrgId AND sa.id = @AlertId AND sa.status = @Status
                ORDER BY sc.id DESC
                LIMIT 1;", new { OrgId = orgId, AlertId = alertId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The active checks row of an alert (the latest); null when there is none.</summary>
        public async Task<SafetyAlertChecksDbo> GetSafetyAlertChecksAsync(int alertId, int orgId)
        {
            // "Latest" means the highest id among the active rows of this alert and organisation.
            return await QueryFirstOrDefaultAsync<SafetyAlertChecksDbo>(
                "SELECT " + ChecksColumns + @" FROM safety_alert_checks
                  WHERE safety_alert_id = @AlertId AND organisation_id = @OrgId AND status = @Status
                  ORDER BY id DESC LIMIT 1;",
                new { AlertId = alertId, OrgId = orgId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The transition history of an alert's active checks row, as stored (JSON text).</summary>
        public async Task<string> GetSafetyAlertTransitionHistoryAsync(int alertId, int orgId)
        {
            // The null-conditional gives null when the alert has no active checks row. It does not
            // throw.
            return (await GetSafetyAlertChecksAsync(alertId, orgId).ConfigureAwait(false))?.TransitionHistory;
        }

        /// <summary>The active assignees of an alert with their display names.</summary>
        public async Task<List<SafetyAlertsAssignedUsersDto>> GetSafetyAlertAssigneesAsync(int alertId)
        {
            // The LEFT JOIN keeps an assignee whose user row is missing, with a null UserName.
            // Ordering by a.id returns assignees in the order their rows were inserted.
            return await QueryListAsync<SafetyAlertsAssignedUsersDto>(@"
                SELECT a.user_id AS UserId, u.display_name AS UserName
                FROM safety_alert_assignees a
                LEFT JOIN users u ON u.id = a.user_id
                WHERE a.safety_alert_id = @AlertId AND a.status = @Status
                ORDER BY a.id;", new { AlertId = alertId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The users of the given ids with their display names; ids that match no user give no row.</summary>
        public async Task<List<SafetyAlertsAssignedUsersDto>> GetUsersByIdsAsync(List<int> userIds)
        {
            // An empty or null list returns an empty list without a query.
            if (userIds == null || !userIds.Any())
                return new List<SafetyAlertsAssignedUsersDto>();

            // Dapper expands @UserIds into one parameter per element. Duplicate ids still give one
            // row per matching user.
            return await QueryListAsync<SafetyAlertsAssignedUsersDto>(
                "SELECT id AS UserId, display_name AS UserName FROM users WHERE id IN @UserIds;",
                new { UserIds = userIds }).ConfigureAwait(false);
        }

        /// <summary>
        /// Changes only the editable fields and the modification stamp. The uid, reporter,
        /// anonymity, creation fields, status and checks stay as they are. Returns the affected row
        /// count, which is 0 when the alert is inactive or belongs to another organisation.
        /// </summary>
        public async Task<int> UpdateSafetyAlertAsync(SafetyAlertsDbo alert)
        {
            return await ExecuteAsync(@"
                UPDATE safety_alerts
                   SET site_id = @SiteId, category_id = @CategoryId, description = @Description, alert_state = @AlertState,
                       alert_state_type_id = @AlertStateTypeId, alert_timestamp = @AlertTimestamp, due_date = @DueDate,
                       modified_on = @ModifiedOn, modified_by = @ModifiedBy
                 WHERE id = @Id AND organisation_id = @OrganisationId AND status = @ActiveStatus;",
                new
                {
                    alert.SiteId, alert.CategoryId, alert.Description, alert.AlertState, alert.AlertStateTypeId, alert.AlertTimestamp,
                    alert.DueDate, alert.ModifiedOn, alert.ModifiedBy, alert.Id, alert.OrganisationId, ActiveStatus = RecordStatus.Active
                }).ConfigureAwait(false);
        }

        /// <summary>Rewrites the active checks row of an alert (checks only when given); 0 when it has none.</summary>
        public async Task<int> UpdateSafetyAlertChecksAsync(SafetyAlertChecksDbo checks)
        {
            // COALESCE keeps the stored checks and transition history when the new value is null.
            // Action checks and list-page checks are always overwritten, including with null. The
            // second UPDATE keeps safety_alerts.checks in step, applying the same null rule, and
            // it runs whether or not the first statement matched a row.
            return await ExecuteAsync(@"
                UPDATE safety_alert_checks
                   SET checks = COALESCE(@Checks, checks), action_checks = @ActionChecks, list_page_checks = @ListPageChecks,
                       transition_history = COALESCE(@TransitionHistory, transition_history),
                       modified_by = @ModifiedBy, modified_on = @ModifiedOn
                 WHERE safety_alert_id = @SafetyAlertId AND organisation_id = @OrganisationId AND status = @Status;
                UPDATE safety_alerts SET checks = COALESCE(@Checks, checks) WHERE id = @SafetyAlertId;",
                new
                {
                    checks.Checks, checks.ActionChecks, checks.ListPageChecks, checks.TransitionHistory, checks.ModifiedBy,
                    checks.ModifiedOn, checks.SafetyAlertId, checks.OrganisationId, Status = RecordStatus.Active
                }).ConfigureAwait(false);
        }

        /// <summary>Removes the active assignees of an alert before the new list is written.</summary>
        public async Task<int> DeleteSafetyAlertAssigneesByAlertIdAsync(int alertId, int modifiedBy)
        {
            // Passes no transaction, so the soft delete runs on its own.
            return await SoftDeleteSafetyAlertAssigneesByAlertIdAsync(alertId, modifiedBy, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Only active rows are touched, so calling this twice returns 0 the second time. The
        /// caller's transaction lets this delete commit or roll back together with its other
        /// statements. Modification time is stamped in UTC.
        /// </summary>
        public async Task<int> SoftDeleteSafetyAlertAssigneesByAlertIdAsync(int alertId, int deletedBy, IDbTransaction transaction)
        {
            return await ExecuteAsync(@"
                UPDATE safety_alert_assignees SET status = @Inactive, modified_by = @DeletedBy, modified_on = @Now
                 WHERE safety_alert_id = @AlertId AND status = @Active;",
                new { AlertId = alertId, DeletedBy = deletedBy, Now = DateTime.UtcNow, Active = RecordStatus.Active, Inactive = RecordStatus.Inactive },
                transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Retires every active checks row of the alert in this organisation, not only the newest
        /// one.
        /// </summary>
        public async Task<int> SoftDeleteSafetyAlertChecksByAlertIdAsync(int orgId, int alertId, int deletedBy, IDbTransaction transaction)
        {
            return await ExecuteAsync(@"
                UPDATE safety_alert_checks SET status = @Inactive, modified_by = @DeletedBy, modified_on = @Now
                 WHERE safety_alert_id = @AlertId AND organisation_id = @OrgId AND status = @Active;",
                new { AlertId = alertId, OrgId = orgId, DeletedBy = deletedBy, Now = DateTime.UtcNow, Active = RecordStatus.Active, Inactive = RecordStatus.Inactive },
                transaction).ConfigureAwait(false);
        }

        /// <summary>Soft-deletes an active alert; the number of rows changed.</summary>
        public async Task<int> SoftDeleteSafetyAlertByIdAsync(int orgId, int alertId, int deletedBy, IDbTransaction transaction)
        {
            // Scoped by organisation and active status, so an unknown, foreign or already deleted
            // alert returns 0.
            return await ExecuteAsync(@"
                UPDATE safety_alerts SET status = @Inactive, modified_by = @DeletedBy, modified_on = @Now
                 WHERE id = @AlertId AND organisation_id = @OrgId AND status = @Active;",
                new { AlertId = alertId, OrgId = orgId, DeletedBy = deletedBy, Now = DateTime.UtcNow, Active = RecordStatus.Active, Inactive = RecordStatus.Inactive },
                transaction).ConfigureAwait(false);
        }

        /// <summary>Every alert uid of the organisation (whatever its status), for the next serial.</summary>
        public async Task<List<string>> GetExistingSafetyAlertUids(int orgId)
        {
            // Hands the table name to the shared ExistingUids query.
            return await ExistingUids("safety_alerts", orgId).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs synchronously. It passes this module's table, checks table, foreign key and state
        /// column names to the shared PendingWithMeIds query.
        /// </summary>
        public List<int> GetPendingWithMeSafetyAlertIds(int orgId, int moduleId, int currentUserId)
        {
            return PendingWithMeIds(orgId, moduleId, currentUserId, "safety_alerts", "safety_alert_checks", "safety_alert_id", "alert_state", "alert_state_type_id");
        }

        public Dictionary<int, string> GetPendingWithNames(int orgId, int moduleId, List<int> alertIds)
        {
            // Same table and column names as GetPendingWithMeSafetyAlertIds, so both work from the
            // same pending state.
            return PendingWithNames(orgId, moduleId, alertIds, "safety_alerts", "safety_alert_checks", "safety_alert_id", "alert_state", "alert_state_type_id");
        }

        /// <summary>The number of active action trackers raised from each of the given alerts (alerts with none give no entry).</summary>
        public Dictionary<int, int> GetActionTrackerCounts(int orgId, int alertsModuleId, int actionTrackersModuleId, List<int> alertIds)
        {
            // A null or empty id list returns an empty dictionary without a query.
            if (alertIds == null || !alertIds.Any())
                return new Dictionary<int, int>();

            // Rows are grouped per entity_id, so each alert id appears at most once and
            // ToDictionary cannot meet a duplicate key. For example, three active trackers on
            // alert 7 give {7: 3}. The count is filtered by alertsModuleId.
            return QueryList<SafetyAlertActionTrackerCountDbo>(@"
                SELECT at.entity_id AS AlertId, COUNT(*) AS ActionTrackerCount
                FROM action_trackers at
                WHERE at.organisation_id = @OrgId AND at.module_id = @ModuleId AND at.entity_id IN @AlertIds AND at.status = @Status
                GROUP BY at.entity_id;",
                new { OrgId = orgId, ModuleId = alertsModuleId, AlertIds = alertIds, Status = RecordStatus.Active })
                .ToDictionary(r => r.AlertId, r => r.ActionTrackerCount);
        }

        /// <summary>The ids of the active users of the filter's companies in its organisation.</summary>
        public List<int> GetUserIdsByCompanyIds(SafetyAlertListFilter filter)
        {
            // No companies in the filter means no user ids, rather than all users.
            if (filter?.CompanyId == null || !filter.CompanyId.Any())
                return new List<int>();

            // DISTINCT removes users linked to several of the companies. When filter.OrgId is
            // null, an empty list is passed instead of null.
            return QueryList<int>(@"
                SELECT DISTINCT uc.user_id FROM user_companies uc
                WHERE uc.ptw_company_id IN @CompanyIds AND uc.organisation_id IN @OrgIds;",
                new { CompanyIds = filter.CompanyId, OrgIds = filter.OrgId ?? new List<int>() });
        }

        private static ModuleListQuery BuildListQuery(SafetyAlertListFilter filter)
        {
            // Only the first organisation id in the filter scopes the query. A filter with no
            // organisation gives 0.
            var list = new ModuleListQuery("sa", filter.OrgId?.FirstOrDefault() ?? 0);
            list.In("sa.site_id", "SiteIds", filter.SiteId);
            list.AccessibleCategories("sa.category_id", filter.DivisionId);
            list.In("sa.alert_state_type_id", "StateTypeIds", filter.AlertStateTypeId);
            list.In("sa.reported_by", "ReportedByIds", filter.ReportedByUserIds);
            if (filter.AssignedTo != null && filter.AssignedTo.Any())
            {
                // EXISTS matches alerts assigned to any of the given users without joining the
                // assignee rows. A join would repeat an alert once per matching assignee and
                // inflate both the rows and the counts.
                list.And("EXISTS (SELECT 1 FROM safety_alert_assignees fa WHERE fa.safety_alert_id = sa.id AND fa.status = 1 AND fa.user_id IN @AssignedToIds)");
                // The parameter is added by hand because the fragment above is raw SQL and its
                // placeholder must be bound under the same name.
                list.Parameters.Add("AssignedToIds", filter.AssignedTo);
            }
            // Searching site and category names relies on the il and cc joins in AlertJoins being
            // part of every query built from this.
            list.Search(filter.SearchTerm, "sa.uid", "sa.description", "il.location_name", "cc.name");
            // An alert with no alert time is placed in the period by its creation time.
            list.Period("COALESCE(sa.alert_timestamp, sa.created_on)", filter.StartDate, filter.EndDate);
            list.PendingWithMe("sa.id", filter.ShowPendingWithMe, filter.PendingWithMeIds);
            list.Owner("sa.created_by", filter.ShowOwnUserId);
            // The same builder feeds the list, the count and the export, so a condition added here
            // changes all three.
            return list;
        }

        /// <summary>
        /// The organisation's active alerts that pass the filter (sites, categories, state types, reporters, assignees,
        /// a search over the uid, description, site and category, the alert period, the pending-with-me ids, the creator
        /// when only one's own may be seen), sorted and, when PageLimit is set, paged from the row offset in PageNumber;
        /// the full match count in recordCount.
        /// </summary>
        public List<SafetyAlertsDbo> Get(SafetyAlertListFilter filter, out int recordCount)
        {
            // A null filter is treated as an empty one, with default settings.
            filter = filter ?? new SafetyAlertListFilter();
            var list = BuildListQuery(filter);

            string sortColumn;
            // Only the first sorting column is used. It is trimmed and lower-cased, so " SiteName"
            // becomes "sitename" and sorts by il.location_name. Any unknown or missing name falls
            // back to sa.id. Only the fixed column names here ever reach the ORDER BY.
            switch ((filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid": sortColumn = "sa.uid"; break;
                case "site": case "sitename": case "locationname": sortColumn = "il.location_name"; break;
                case "category": case "categoryname": sortColumn = "cc.name"; break;
                case "status": case "alertstate": sortColumn = "sa.alert_state"; break;
                case "alerttimestamp": sortColumn = "sa.alert_timestamp"; break;
                case "duedate": sortColumn = "sa.due_date"; break;
                case "createdon": sortColumn = "sa.created_on"; break;
                case "modifiedon": sortColumn = "sa.modified_on"; break;
                default: sortColumn = "sa.id"; break;
            }

            // The correlated subqueries take the newest active checks row per alert for the action
            // and list-page checks. They also join the active assignees' display names
            // alphabetically, for example "Ann, Bob". The call blocks the calling thread until the
            // query finishes.
            var result = list.RunAsync<SafetyAlertsDbo>(_conn, AlertColumns + @",
                (SELECT sc.action_checks FROM safety_alert_checks sc WHERE sc.safety_alert_id = sa.id AND sc.status = @Status ORDER BY sc.id DESC LIMIT 1) AS ActionChecks,
                (SELECT sc.list_page_checks FROM safety_alert_checks sc WHERE sc.safety_alert_id = sa.id AND sc.status = @Status ORDER BY sc.id DESC LIMIT 1) AS ListPageChecks,
                (SELECT GROUP_CONCAT(au.display_name ORDER BY au.display_name SEPARATOR ', ') FROM safety_alert_assignees aa
                   INNER JOIN users au ON au.id = aa.user_id WHERE aa.safety_alert_id = sa.id AND aa.status = @Status) AS AssignedToName",
                AlertJoins, sortColumn + " " + ModuleListQuery.SortOrder(filter.SortingOrder), filter.PageNumber, filter.PageLimit)
                .GetAwaiter().GetResult();
            // Count is the full number of matching alerts, not the number of rows on this page.
            recordCount = result.Count;
            return result.Rows;
        }

        /// <summary>The number of the filter's alerts in each state type (alerts with no state type are left out).</summary>
        public async Task<Dictionary<int, int>> GetSafetyAlertCountByStateTypeAsync(int moduleId, SafetyAlertListFilter filter)
        {
            // The same null handling and filter as Get, so these counts match the list for one
            // filter.
            filter = filter ?? new SafetyAlertListFilter();
            var list = BuildListQuery(filter);
            // Excluding null state types keeps every dictionary key a real int.
            list.And("sa.alert_state_type_id IS NOT NULL");

            // The query is assembled here from the builder's Where and Parameters, with AlertJoins
            // included so that search conditions on site or category names can resolve.
            // COUNT(DISTINCT sa.id) counts each alert once within its state type.
            var rows = await QueryListAsync<SafetyAlertStateTypeCountDbo>(
                "SELECT sa.alert_state_type_id AS StateTypeId, COUNT(DISTINCT sa.id) AS Count" + AlertJoins +
                list.Where + " GROUP BY sa.alert_state_type_id;", list.Parameters).ConfigureAwait(false);
            // GROUP BY gives one row per state type id, so keys are unique.
            return rows.ToDictionary(r => r.StateTypeId, r => r.Count);
        }

        /// <summary>
        /// All the filter's alerts as export rows (times as stored, in UTC), handed to the caller in batches of 500 with
        /// the organisation's time zone.
        /// </summary>
        public async Task ProcessAllSafetyAlertsForExportAsync(int orgId, int moduleId, SafetyAlertListFilter filter,
            Func<SafetyAlertExportBatch, Task> processBatch)
        {
            // Writes the organisation id into the caller's filter object when it has none, so the
            // export is always scoped to an organisation.
            filter = filter ?? new SafetyAlertListFilter();
            filter.OrgId = filter.OrgId != null && filter.OrgId.Any() ? filter.OrgId : new List<int> { orgId };
            var list = BuildListQuery(filter);
            // The time zone is looked up once, on the same connection, and attached to every
            // batch.
            var timeZoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            const int batchSize = 500;

            // Pages by row offset in steps of batchSize, ordered by sa.id DESC. For example, 1,200
            // matching alerts give batches of 500, 500 and 200, and the short last batch ends the
            // loop. With exactly 1,000, a third query returns no rows and the loop stops on the
            // empty check.
            for (var offset = 0; ; offset += batchSize)
            {
                // Null modification, alert and due times fall back to created_on, so these export
                // columns are never null when created_on is set. ResolvedOn is the last
                // modification time.
                var result = await list.RunAsync<SafetyAlertExportRow>(_conn, @"
                    sa.uid AS Uid, sa.created_on AS CreatedOn, COALESCE(sa.modified_on, sa.created_on) AS ModifiedOn,
                    il.location_name AS LocationName, cc.name AS CategoryName, sa.description AS Description,
                    CASE WHEN sa.is_anonymous = 1 THEN 'Anonymous' ELSE u.display_name END AS ReportedByName,
                    sa.alert_state AS AlertState, COALESCE(sa.alert_timestamp, sa.created_on) AS AlertTimestamp,
                    COALESCE(sa.due_date, sa.created_on) AS DueDate, COALESCE(sa.modified_on, sa.created_on) AS ResolvedOn,
                    (SELECT GROUP_CONCAT(au.display_name ORDER BY au.display_name SEPARATOR ', ') FROM safety_alert_assignees aa
                       INNER JOIN users au ON au.id = aa.user_id WHERE aa.safety_alert_id = sa.id AND aa.status = @Status) AS AssignedToName,
                    (SELECT sc.checks FROM safety_alert_checks sc WHERE sc.safety_alert_id = sa.id AND sc.status = @Status ORDER BY sc.id DESC LIMIT 1) AS Checks",
                    AlertJoins, "sa.id DESC", offset, batchSize).ConfigureAwait(false);
                var rows = result.Rows;

                // An empty page ends the export before processBatch is called, so the callback
                // never receives an empty batch.
                if (rows.Count == 0)
                    break;
                // Each batch is awaited before the next query runs, so batches reach the caller
                // one at a time and in order.
                await processBatch(new SafetyAlertExportBatch { TimeZoneId = timeZoneId, Rows = rows }).ConfigureAwait(false);
                // A page shorter than batchSize is the last one, which saves a final query that
                // would return nothing.
                if (rows.Count < batchSize)
                    break;
            }
        }
    }

    /// <summary>One batch of export rows with the organisation's time zone.</summary>
    public class SafetyAlertExportBatch
    {
        /// <summary>
        /// The organisation's stored time zone id. The row times stay in UTC, as they are stored.
        /// </summary>
        public string TimeZoneId { get; set; }
        /// <summary>
        /// Holds between 1 and 500 rows, newest alert first.
        /// </summary>
        public List<SafetyAlertExportRow> Rows { get; set; }
    }
}
