/*
 * Reads and writes inspection-related rows through Dapper, and in one method a raw MySqlCommand,
 * over the connection `_conn` inherited from BaseRepo. Most methods share one pattern: build an
 * anonymous parameter object, call OpenConnection, run a single SQL statement, and pass the flag
 * it returned to CloseConnection in a finally block. Because the flag starts as false,
 * CloseConnection still runs with false if OpenConnection throws. Lookup methods join matching
 * names into one comma-separated string, with an empty string when there are none. The dashboard
 * methods total per-inspection rows with SUM(CASE …) columns, and the per-day window is worked out
 * in C# before the query runs.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class InspectionsRepo : BaseRepo
    {
        /// <summary>
        /// Returns the active site names for the given ids within the organisation, joined with ",
        /// ". A null or empty id list returns an empty string without opening the connection.
        /// </summary>
        public string GetSiteNames(int organisationId,List<int> siteIds)
        {
            if (siteIds == null || !siteIds.Any())
                return string.Empty;

            var isOpened = false;
            try
            {
                // Dapper expands the SiteIds list in `IN @SiteIds` into one parameter per element.
                // The single Status value is compared with both is_active and status, so a site
                // must be active on both columns.
                var data = new
                {
                    SiteIds = siteIds,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var result = _conn.Query<string>(@"SELECT location_name 
                         FROM incident_locations 
                         WHERE id IN @SiteIds
                         AND organisation_id = @OrganisationId
                         AND is_active = @Status
                         AND status = @Status", data);

                // The SQL has no ORDER BY, so the names come back in whatever order the database
                // returns them. If no site matches, string.Join over the empty sequence gives an
                // empty string.
                return string.Join(", ", result);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the name of one active asset type in the organisation, or null when no row
        /// matches, because QueryFirstOrDefault&lt;string&gt; yields the default for string.
        /// </summary>
        public string GetAssetTypeName(int assetTypeId, int organisationId)
        {
            var isOpened = false;
            try
            {
                var data = new
                {
                    AssetTypeId = assetTypeId,
                    OrganisationId = organisationId.ToString(),
                    Status = RecordStatus.Active,
                };

                isOpened = OpenConnection();

                return _conn.QueryFirstOrDefault<string>(@"SELECT asset_type 
                         FROM asset_types 
                         WHERE id = @AssetTypeId
                         AND org_id = @OrganisationId
                         AND status = @Status", data);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same lookup as GetAssetTypeName, but for a list of ids. A null or empty list returns an
        /// empty string without opening the connection.
        /// </summary>
        public string GetAssetTypeNames(List<int> assetTypeIds, int organisationId)
        {
            if (assetTypeIds == null || assetTypeIds.Count == 0)
                return string.Empty;

            var isOpened = false;

            try
            {
                var data = new
                {
                    Ids = assetTypeIds,
                    OrganisationId = organisationId.ToString(),
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var assetTypes = _conn.Query<string>(@"
                                SELECT asset_type
                                FROM asset_types
                                WHERE id IN @Ids
                                  AND org_id = @OrganisationId
                                  AND status = @Status", data)?.ToList();

                // Produces the joined names, such as "Crane, Forklift" for two matches, and falls
                // back to an empty string when no rows matched.
                return assetTypes != null && assetTypes.Any() ? string.Join(", ", assetTypes) : string.Empty;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the names of active processes in the organisation for the given ids, joined with
        /// ", ". A null or empty list short-circuits to an empty string.
        /// </summary>
        public string GetProcessNames(List<int> processIds, int organisationId)
        {
            if (processIds == null || processIds.Count == 0)
                return string.Empty;

            var isOpened = false;
            try
            {
                var data = new
                {
                    Ids = processIds,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var processNames = _conn.Query<string>(@"
                                SELECT process_name
                                FROM process_lists
                                WHERE id IN @Ids
                                  AND organisation_id = @OrganisationId
                                  AND status = @Status", data)?.ToList();

                return processNames != null && processNames.Any()
                    ? string.Join(", ", processNames)
                    : string.Empty;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists every active inspection type (status = 1) that has a positive asset_type_id, along
        /// with its creator. This gives the input for InsertInspectionTypeAssetTypeMapping.
        /// </summary>
        public List<InspectionTypeAssetTypeMappingDTO> GetInspectionTypesWithAssetTypeIds()
        {
            // The query is not limited to one organisation, so it returns matching types across
            // all organisations.
            var query = @"
                            SELECT id AS InspectionTypeId, asset_type_id AS AssetTypeId, created_by AS CreatedBy
                            FROM inspection_types
                            WHERE status = 1 AND asset_type_id IS NOT NULL AND asset_type_id > 0;";

            var result = _conn.Query<InspectionTypeAssetTypeMappingDTO>(query);
            return result.ToList();
        }

        /// <summary>
        /// Inserts one active inspection-type to asset-type link, stamped with the current UTC
        /// time, and returns the affected row count from Execute.
        /// </summary>
        public int InsertInspectionTypeAssetTypeMapping(int inspectionTypeId, int assetTypeId, int createdBy)
        {

            var query = @"
                            INSERT INTO inspection_type_asset_types
                                (inspection_type_id, asset_type_id, created_on, created_by, status)
                            VALUES
                                (@InspectionTypeId, @AssetTypeId, @CreatedOn, @CreatedBy, @Status);";

            var parameters = new
            {
                InspectionTypeId = inspectionTypeId,
                AssetTypeId = assetTypeId,
                CreatedBy = createdBy,
                CreatedOn = DateTime.UtcNow,
                Status = RecordStatus.Active
            };

            return _conn.Execute(query, parameters);
        }

        /// <summary>
        /// Inserts one inspection_assignees row per element of the list, because Dapper runs the
        /// statement once for each item in an enumerable parameter. Each item's property names must
        /// match the @ placeholders, and an empty list inserts nothing.
        /// </summary>
        public async Task InsertAssignedToUsers(List<InspectionAssignedToUser> users)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"INSERT INTO inspection_assignees
                                (inspection_id, assigned_to, status, created_on, modified_on, created_by, modified_by)
                                VALUES
                                (@InspectionId, @AssignedToUserId, @Status, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy)";

                await _conn.ExecuteAsync(query, users);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the active assignee rows for one inspection. The SQL aliases map each snake_case
        /// column onto the matching InspectionAssignedToUser property.
        /// </summary>
        public async Task<List<InspectionAssignedToUser>> GetInspectionAssignees(int inspectionId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection(); // open shared connection

                return (await _conn.QueryAsync<InspectionAssignedToUser>(
                                @"SELECT 
                                    id AS ID, 
                                    inspection_id AS InspectionId, 
                                    assigned_to AS AssignedToUserId, 
                                    status AS Status, 
                                    created_on AS CreatedOn, 
                                    modified_on AS ModifiedOn, 
                                    created_by AS CreatedBy, 
                                    modified_by AS ModifiedBy
                                FROM inspection_assignees
                                WHERE inspection_id = @InspectionId AND
                                      status = @Status",
                                parameters
                            )).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks the given users' assignments to the inspection as Inactive rather than deleting
        /// the rows. GetInspectionAssignees and GetInspectionAssigneeNames filter on the Active
        /// status, so they stop returning these rows.
        /// </summary>
        public async Task SoftDeleteInspectionAssignees(int inspectionId, List<int> assignedToUserIds)
        {
            var parameters = new
            {
                InspectionId = inspectionId,
                AssignedToUserIds = assignedToUserIds,
                Status = RecordStatus.Inactive,
            };

            var isOpened = false;
            try
            {
                isOpened = OpenConnection(); // open shared connection

                var query = @"UPDATE inspection_assignees
                            SET status = @Status
                            WHERE inspection_id = @InspectionId
                              AND assigned_to IN @AssignedToUserIds";

                await _conn.ExecuteAsync(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Returns the ids of users who hold any of the given roles in the organisation. DISTINCT
        /// makes a user who holds two of the roles appear only once.
        /// </summary>
        public List<int> GetUserIdsWithMimetoRoleIdsOrgId(List<int> roleIds, int orgId)
        {
            var isTransaction = false;

            try
            {
                isTransaction = OpenConnection(); // open shared connection

                var query = @"
                                SELECT DISTINCT user_id
                                FROM user_mimeto_role
                                WHERE mimeto_role_id IN @RoleIds
                                  AND org_id = @OrgId;";

                var parameters = new
                {
                    RoleIds = roleIds,
                    OrgId = orgId
                };

                return _conn.Query<int>(query, parameters).ToList();
            }
            finally
            {
                CloseConnection(isTransaction);
            }
        }

        /// <summary>
        /// Inserts one inspection check using the caller's transaction and that transaction's
        /// connection, so the row is committed or rolled back together with the caller's other
        /// work. It does not open or close any connection itself.
        /// </summary>
        public void InsertInspectionCheck(
            InspectionCheckDBO check,
            MySqlTransaction transaction)
        {
            var query = @"
                            INSERT INTO inspection_checks 
                            (inspection_id, config_checks, created_on, created_by, status) 
                            VALUES 
                            (@InspectionId, @ConfigChecks, @CreatedOn, @CreatedBy, @Status);";

            using (var cmd = new MySqlCommand(query, transaction.Connection, transaction))
            {
                cmd.Parameters.AddWithValue("@InspectionId", check.InspectionId);
                cmd.Parameters.AddWithValue("@ConfigChecks", check.ConfigChecks);
                cmd.Parameters.AddWithValue("@CreatedOn", check.CreatedOn);
                cmd.Parameters.AddWithValue("@CreatedBy", check.CreatedBy);
                // The status is cast to int so the enum is stored as its numeric value.
                cmd.Parameters.AddWithValue("@Status", (int)check.Status);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets the department, area and modified stamp of one inspection. The updateParams object
        /// must expose DepartmentId, AreaId, ModifiedOn, ModifiedBy and InspectionId, because
        /// Dapper binds the placeholders by property name.
        /// </summary>
        public async Task UpdateInspectionDepartment(object updateParams)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"UPDATE inspections
                            SET department_id = @DepartmentId,
                                area_id = @AreaId,
                                modified_on = @ModifiedOn,
                                modified_by = @ModifiedBy
                            WHERE id = @InspectionId";

                await _conn.ExecuteAsync(query, updateParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Physically deletes every reminder-status row for the inspection and returns how many
        /// rows were removed, which is 0 when there were none.
        /// </summary>
        public async Task<int> DeleteInspectionReminderStatusByInspectionId(int inspectionId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    InspectionId = inspectionId
                };

                isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"DELETE from inspection_reminder_status 
                                 WHERE inspection_id = @InspectionId", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks every task link of the inspection as Inactive, so GetInspectionTaskNames no longer
        /// returns those tasks.
        /// </summary>
        public async Task SoftDeleteInspectionTask(int inspectionId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    InspectionId = inspectionId,
                    Status = RecordStatus.Inactive
                };

                isOpened = OpenConnection();

                var query = @"UPDATE inspection_tasks
                                   SET status = @Status
                                   WHERE inspection_id = @inspectionId";

                await _conn.ExecuteAsync(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the titles of the inspection's linked tasks as one string joined with ", ".
        /// </summary>
        public string GetInspectionTaskNames(int organisationId, int inspectionId)
        {
            var isOpened = false;
            try
            {
                var data = new
                {
                    InspectionId = inspectionId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Task links count unless soft-deleted (a link saved without a status is active),
                // and the task itself must be active. Names are sorted by title, and the result is
                // an empty string when there are none.
                var result = _conn.Query<string>(@"SELECT t.task_title
                         FROM inspection_tasks it
                         INNER JOIN tasks t ON t.id = it.task_id
                         WHERE it.inspection_id = @InspectionId
                           AND IFNULL(it.status, @Status) = @Status
                           AND t.organisation_id = @OrganisationId
                           AND t.status = @Status
                         ORDER BY t.task_title", data);

                return string.Join(", ", result);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the assignee names in SQL: GROUP_CONCAT trims each active assignee's display
        /// name, sorts the names and joins them with ", ". For example, two assignees give one
        /// value like "Ann, Raj".
        /// </summary>
        public string GetInspectionAssigneeNames(int inspectionId, int organisationId)
        {
            var isOpened = false;
            try
            {
                var data = new
                {
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // An aggregate without GROUP BY returns a single row. When no assignee matches,
                // GROUP_CONCAT gives NULL and the ?? turns it into an empty string. Because of the
                // LEFT JOIN, an assignee with no users row contributes NULL, which GROUP_CONCAT
                // leaves out. The organisationId argument is not used in this query.
                return _conn.QueryFirstOrDefault<string>(@"SELECT GROUP_CONCAT(TRIM(u.display_name) 
                        ORDER BY u.display_name SEPARATOR ', ') AS AssigneeNames
                                 FROM inspection_assignees ia
                                 LEFT JOIN users u ON ia.assigned_to = u.id
                                 WHERE ia.inspection_id = @InspectionId
                                   AND ia.status = @Status", data) ?? string.Empty;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reassigns the user on the active signature-department rows named in updates, stamping
        /// userId as the modifier. A null or empty list returns before any connection is opened.
        /// </summary>
        public void BulkUpdateInspectionSignatureAssignedUser(List<InspectionSignatureDepartmentDBO> updates, int userId)
        {
            var isTransaction = false;
            if (updates == null || !updates.Any())
                return;

            // Read once so that every row in the batch gets the same modified_on value.
            var now = DateTime.UtcNow;

            try
            {
                // Builds one parameter object per update. Dapper enumerates the sequence and runs
                // the UPDATE once per element, and an element that matches no active row changes
                // nothing.
                var parameters = updates.Select(u => new
                {
                    InspectionId = u.InspectionId,
                    SignatureCheckId = u.SignatureCheckId,
                    AssignedToUserId = u.AssignedToUserId,
                    Now = now,
                    UserId = userId,
                    Status = RecordStatus.Active
                });

                isTransaction = OpenConnection(); // open shared connection

                var sql = @"UPDATE inspection_signature_departments
                                 SET assigned_to_user_id = @AssignedToUserId,
                                     modified_on = @Now,
                                     modified_by = @UserId
                                 WHERE inspection_id = @InspectionId
                                 AND signature_check_id = @SignatureCheckId
                                 AND status = @Status";

                _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isTransaction);
            }
        }

        /// <summary>
        /// Returns the active inspections in the organisation whose modified_on lies within
        /// fromDate and toDate, both ends included, and whose status name is one of the three
        /// listed in the SQL.
        /// </summary>
        public async Task<List<InspectionResponseDBO>> GetClosedInspectionsForPeriod(int orgId, DateTime fromDate, DateTime toDate)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    FromDate = fromDate,
                    ToDate = toDate,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // The inner join on incident_locations drops inspections whose site is not active
                // on both status columns. The LEFT JOINs keep the inspection but leave
                // InspectionType, InspectionStatus or RaisedByName null when there is no match.
                // Because of the final IN filter, a row whose status name is null is not returned.
                return (await _conn.QueryAsync<InspectionResponseDBO>(@"
                            SELECT  
                                i.id AS Id,
                                i.name AS Name,
                                i.uid AS Uid,
                                i.inspection_type_id AS InspectionTypeId,
                                i.organisation_id AS OrganisationId,
                                i.due_date AS DueDate,
                                s.location_name AS SiteName,
                                it.inspection_type AS InspectionType,
                                ins.name AS InspectionStatus,
                                i.created_on AS CreatedOn,
                                i.modified_on AS ModifiedOn,
                                u.display_name AS RaisedByName             
                            FROM inspections i
                            JOIN incident_locations s 
                                ON s.id = i.site_id 
                                AND s.status = @ActiveStatus 
                                AND s.is_active = @ActiveStatus
                            LEFT JOIN inspection_types it 
                                ON it.id = i.inspection_type_id 
                                AND it.status = @ActiveStatus
                            LEFT JOIN inspection_statuses ins 
                                ON ins.id = i.inspection_status_id
                            LEFT JOIN users u ON u.id = i.created_by
                            WHERE 
                                i.organisation_id = @OrgId
                                AND i.modified_on >= @FromDate
                                AND i.modified_on <= @ToDate
                                AND i.status = @ActiveStatus
                                AND (ins.name IN ('Verify', 'Approve', 'Inspect'))",
                        parameters
                    )) .ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the active inspections in the organisation whose due_date falls between fromDate
        /// and toDate, both ends included. If toDate is at 00:00:00, an inspection due later that
        /// same day is outside the range.
        /// </summary>
        public async Task<List<InspectionResponseDBO>> GetInspectionsDueForPeriod(int orgId, DateTime fromDate, DateTime toDate)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    FromDate = fromDate,
                    ToDate = toDate,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // This query has the same joins as GetClosedInspectionsForPeriod but does not
                // select InspectionTypeId and has no filter on status name.
                return (await _conn.QueryAsync<InspectionResponseDBO>(@"
                    SELECT  
                        i.id AS Id,
                        i.name AS Name,
                        i.uid AS Uid,
                        i.organisation_id AS OrganisationId,
                        i.due_date AS DueDate,
                        s.location_name AS SiteName,
                        it.inspection_type AS InspectionType,
                        ins.name AS InspectionStatus,
                        i.created_on AS CreatedOn,
                        i.modified_on AS ModifiedOn,
                        u.display_name AS RaisedByName          
                    FROM inspections i
                    INNER JOIN incident_locations s 
                        ON s.id = i.site_id 
                        AND s.status = @ActiveStatus 
                        AND s.is_active = @ActiveStatus
                    LEFT JOIN inspection_types it 
                        ON it.id = i.inspection_type_id 
                        AND it.status = @ActiveStatus
                    LEFT JOIN inspection_statuses ins 
                        ON ins.id = i.inspection_status_id
                    LEFT JOIN users u on i.created_by = u.id
                    WHERE 
                        i.organisation_id = @OrgId
                        AND i.due_date >= @FromDate
                        AND i.due_date <= @ToDate
                        AND i.status = @ActiveStatus;",
                    parameters
                    )).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns one row of counts for a single site in the organisation, taken from
        /// inspections_team_member_status_view rows whose site is active.
        /// </summary>
        public async Task<InspectionDashboardCountsDTO> GetDashboardInspectionCounts(int orgId, int siteId, DashboardCountFilters filter)
        {
            var isOpened = false;
            try
            {
                // Without filter.DueToday, the day window runs from today's UTC midnight to
                // 23:59:59. With it, startOfDay is that value unchanged and endOfDay is one day
                // minus one second later. For example, a DueToday at 09:30:00 gives a window from
                // 09:30:00 to 09:29:59 on the next day.
                var parameters = new
                {
                    orgId = orgId,
                    siteId = siteId,
                    siteType = filter != null && filter.SiteType != null ? filter.SiteType : 0,
                    moduleId = (int)AssetMimetoModules.INSPECTION,
                    ActiveStatus = (int)RecordStatus.Active,
                    dueToday = filter != null && filter.DueToday != null ? filter.DueToday : DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc),
                    startOfDay = filter != null && filter.DueToday != null ? filter.DueToday : DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc),
                    endOfDay = filter != null && filter.DueToday != null ? filter.DueToday.Value.AddDays(1).AddSeconds(-1) : DateTime.SpecifyKind(DateTime.UtcNow.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Utc)
                };

                isOpened = OpenConnection();

                // Each column adds 1 for every view row that meets its CASE condition. IFNULL
                // turns the NULL that SUM returns over zero rows into 0. An aggregate with no
                // GROUP BY still returns one row, so the ?? fallback to an empty DTO applies only
                // if the query returns nothing at all.
                var result = (await _conn.QueryAsync<InspectionDashboardCountsDTO>(
                    @"
                    SELECT 
                        IFNULL(SUM(CASE WHEN it.id = @siteType THEN 1 ELSE 0 END), 0) AS AssignedToMe,
                        IFNULL(SUM(CASE WHEN it.raised_by = 1
                            THEN 1 ELSE 0 END), 0) AS RaisedByMe,
                        IFNULL(SUM(CASE WHEN it.raised_by = 0 
                            THEN 1 ELSE 0 END), 0) AS RaisedForMe,
                        IFNULL(SUM(CASE WHEN it.status_id NOT IN (13, 14) 
                                         AND i.status = @ActiveStatus
                                         AND it.due_date >= @startOfDay 
                                         AND it.due_date <= @endOfDay THEN 1 ELSE 0 END), 0) AS DueToday,
                        IFNULL(SUM(CASE WHEN it.is_my_turn = 1 
                                         AND it.status_id IN (15, 16, 17) THEN 1 ELSE 0 END), 0) AS Pending
                    FROM inspections_team_member_status_view it
                    INNER JOIN incident_locations s 
                        ON s.id = it.site_id 
                        AND s.status = @ActiveStatus 
                        AND s.is_active = @ActiveStatus
                    -- inner join with site in user preference
                    INNER JOIN inspection_statuses ins 
                        ON ins.id = it.status_id
                    LEFT JOIN inspection_types ity 
                        ON ity.id = it.inspection_type_id
                        AND ity.status = @ActiveStatus
                        AND s.status = @ActiveStatus
                    INNER JOIN inspections i on i.id = it.inspection_id
                    WHERE 
                        it.organisation_id = @orgId
                        AND it.site_id = @siteId",
                    parameters
                    )).FirstOrDefault() ?? new InspectionDashboardCountsDTO();

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one row of counts per site for the sites linked to filter.UserId in
        /// incident_sites, ordered by site name. A missing filter or UserId falls back to 0.
        /// </summary>
        public async Task<List<MultiSiteInspectionDashboardCountsDTO>> GetMultiDashboardInspectionCounts(int orgId, MultiDashboardCountFilters filter)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    orgId = orgId,
                    type = filter != null && filter.Type != null ? filter.Type : 0,
                    userId = filter != null && filter.UserId != null ? filter.UserId : 0,
                    moduleId = (int)AssetMimetoModules.INSPECTION,
                    dueToday = filter != null && filter.DueToday != null ? filter.DueToday : DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc),
                    startOfDay = filter != null && filter.DueToday != null ? filter.DueToday : DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc),
                    endOfDay = filter != null && filter.DueToday != null ? filter.DueToday.Value.AddDays(1).AddSeconds(-1) : DateTime.SpecifyKind(DateTime.UtcNow.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Utc)
                };

                isOpened = OpenConnection();

                // Because of the inner joins, a site with no matching view rows gets no result row
                // at all rather than a row of zeros. The outer WHERE limits rows to the user's
                // linked sites without checking whether a site is active. RaisedByMe and
                // RaisedForMe add a further condition that the site is active and linked to the
                // user.
                var results = (await _conn.QueryAsync<MultiSiteInspectionDashboardCountsDTO>(
                    @"
                    SELECT 
                        s.id AS SiteId,
                        s.location_name AS SiteName,

                        IFNULL(SUM(CASE WHEN it.id = @type THEN 1 ELSE 0 END), 0) AS AssignedToMe,

                        IFNULL(SUM(CASE WHEN it.raised_by = 1
                                AND it.site_id IN (
                                    SELECT incident_location_id
                                    FROM incident_sites i
                                    JOIN locations l ON l.id = i.incident_location_id
                                    WHERE i.user_id = @userId
                                        AND l.status = 1
                                        AND l.is_active = 1
                                )
                            THEN 1 ELSE 0 END), 0) AS RaisedByMe,

                        IFNULL(SUM(CASE WHEN it.raised_by = 0
                                AND it.site_id IN (
                                    SELECT incident_location_id
                                    FROM incident_sites i
                                    JOIN locations l ON l.id = i.incident_location_id
                                    WHERE i.user_id = @userId
                                        AND l.status = 1
                                        AND l.is_active = 1
                                )
                            THEN 1 ELSE 0 END), 0) AS RaisedForMe,

                        IFNULL(SUM(CASE WHEN it.status_id NOT IN (13, 14) 
                                        AND i.status = 1
                                        AND it.due_date >= @startOfDay 
                                        AND it.due_date <= @endOfDay 
                                    THEN 1 ELSE 0 END), 0) AS DueToday,

                        IFNULL(SUM(CASE WHEN it.is_my_turn = 1 
                                        AND it.status_id IN (15, 16, 17) 
                                    THEN 1 ELSE 0 END), 0) AS Pending

                    FROM locations s
                    INNER JOIN inspections_team_member_status_view it 
                        ON s.id = it.site_id
                    INNER JOIN inspections i 
                        ON i.id = it.inspection_id
                    LEFT JOIN inspection_statuses ins 
                        ON ins.id = it.status_id
                    LEFT JOIN inspection_types ity 
                        ON ity.id = it.inspection_type_id
                    WHERE 
                        it.organisation_id = @orgId
                        AND it.site_id IN (
                            SELECT incident_location_id 
                            FROM incident_sites 
                            WHERE user_id = @userId
                        )
                    GROUP BY s.id, s.location_name
                    ORDER BY s.location_name",
                    parameters
                    )).ToList();

                // The list is empty when the user has no linked sites with inspection rows in the
                // organisation.
                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns the same five totals as GetMultiDashboardInspectionCounts, but summed across all
        /// of the user's linked sites into a single row, with the day window worked out the same
        /// way.
        /// </summary>
        public async Task<InspectionDashboardCountsDTO> GetDashboardInspectionCountsForUser(int orgId, int userId, MultiDashboardCountFilters filter)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    orgId = orgId,
                    userId,
                    type = filter != null && filter.Type != null ? filter.Type : 0,
                    moduleId = (int)AssetMimetoModules.INSPECTION,
                    dueToday = filter != null && filter.DueToday != null ? filter.DueToday : DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc),
                    startOfDay = filter != null && filter.DueToday != null ? filter.DueToday : DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc),
                    endOfDay = filter != null && filter.DueToday != null ? filter.DueToday.Value.AddDays(1).AddSeconds(-1) : DateTime.SpecifyKind(DateTime.UtcNow.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Utc)

                };

                isOpened = OpenConnection();

                // There is no join to the site tables here, so AssignedToMe, DueToday and Pending
                // count rows at every linked site whether or not it is active. Only RaisedByMe and
                // RaisedForMe check that the site is active.
                var result = (await _conn.QueryAsync<InspectionDashboardCountsDTO>(
                    @"
                        SELECT 
                            IFNULL(SUM(CASE WHEN it.id = @type THEN 1 ELSE 0 END), 0) AS AssignedToMe,
                            IFNULL(SUM(CASE WHEN it.raised_by = 1
                                AND it.site_id IN (
                                    SELECT incident_location_id
                                    FROM incident_sites i
                                    JOIN locations l ON l.id = i.incident_location_id
                                    WHERE i.user_id = @userId
                                        AND l.status = 1
                                        AND l.is_active = 1
                                )
                            THEN 1 ELSE 0 END), 0) AS RaisedByMe,
                            IFNULL(SUM(CASE WHEN it.raised_by = 0
                                AND it.site_id IN (
                                    SELECT incident_location_id
                                    FROM incident_sites i
                                    JOIN locations l ON l.id = i.incident_location_id
                                    WHERE i.user_id = @userId
                                        AND l.status = 1
                                        AND l.is_active = 1
                                )
                            THEN 1 ELSE 0 END), 0) AS RaisedForMe,
                            IFNULL(SUM(CASE WHEN it.status_id NOT IN (13, 14) 
                                            AND i.status = 1
                                            AND it.due_date >= @startOfDay 
                                            AND it.due_date <= @endOfDay 
                                        THEN 1 ELSE 0 END), 0) AS DueToday,
                            IFNULL(SUM(CASE WHEN it.is_my_turn = 1 
                                            AND it.status_id IN (15, 16, 17) 
                                        THEN 1 ELSE 0 END), 0) AS Pending

                        FROM inspections_team_member_status_view it 
                        INNER JOIN inspections i on i.id = it.inspection_id

                        WHERE 
                            it.organisation_id = @orgId
                            AND it.site_id IN (
                                SELECT incident_location_id 
                                FROM incident_sites
                                WHERE user_id = @userId
                            )",
                    parameters
                    )).FirstOrDefault() ?? new InspectionDashboardCountsDTO();

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the active inspections assigned, through an active assignment, to any of the
        /// given users, with a status in statusIds, created from the start of the current
        /// April-based year up to currentDate. The newest come first.
        /// </summary>
        public List<InspectionReminderResponseDTO> GetAssignedInspections(List<int> userIds, List<int> statusIds, DateTime currentDate)
        {
            var isTransaction = false;
            try
            {
                // The year starts on 1 April. A currentDate in month 2 of year Y gives 1 April of
                // Y-1, and one in month 4 or later of Y gives 1 April of Y.
                DateTime startOfYear;
                if (currentDate.Month >= 4) // April or later
                    startOfYear = new DateTime(currentDate.Year, 4, 1);
                else // Jan, Feb, Mar → get last year's April
                    startOfYear = new DateTime(currentDate.Year - 1, 4, 1);

                isTransaction = OpenConnection(); // open shared connection

                // The GROUP BY collapses the duplicate rows that the assignee join produces when
                // several of the given users are assigned to the same inspection. BETWEEN includes
                // both ends, so an inspection created after currentDate's time of day is left out.
                var sql = @"
                                SELECT 
                                    i.id AS Id,
                                    i.uid AS Uid,
                                    i.organisation_id AS OrganisationId,
                                    it.inspection_type AS TypeName,
                                    s.location_name AS SiteName,
                                    u.display_name AS CreatedByName,
                                    i.created_on AS CreatedOn
                                FROM inspections i
                                INNER JOIN inspection_assignees ia ON i.id = ia.inspection_id
                                LEFT JOIN inspection_types it ON i.inspection_type_id = it.id AND it.status = @ActiveStatus
                                LEFT JOIN incident_locations s ON i.site_id = s.id AND s.status = @ActiveStatus
                                LEFT JOIN users u ON i.created_by = u.id
                                WHERE ia.assigned_to IN @UserIds
                                  AND i.inspection_status_id IN @StatusIds
                                  AND i.created_on BETWEEN @StartDate AND @EndDate
                                  AND i.status = @ActiveStatus
                                  AND ia.status = @ActiveStatus
                                GROUP BY i.id, i.uid, i.organisation_id, it.inspection_type, s.location_name, u.display_name, i.created_on
                                ORDER BY i.created_on DESC";

                // Calling ToList on a null userIds or statusIds throws ArgumentNullException
                // before the query runs.
                var parameters = new
                {
                    UserIds = userIds.ToList(),
                    StatusIds = statusIds.ToList(),
                    StartDate = startOfYear,
                    EndDate = currentDate,
                    ActiveStatus = RecordStatus.Active
                };

                return _conn.Query<InspectionReminderResponseDTO>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isTransaction);
            }
        }

        /// <summary>
        /// Returns the users to inform for a module at a site, taken from the organisation's active
        /// module preferences. A user is included if they hold the preference's inform role in that
        /// organisation, are linked to the site, and have an active membership in the organisation.
        /// </summary>
        public List<int> GetInformUsersFromPreferences(int orgId, int moduleId, int siteId)
        {
            var isTransaction = false;
            try
            {
                isTransaction = OpenConnection();

                var parameters = new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    SiteId = siteId,
                    Status = (int)RecordStatus.Active
                };

                // Each join can repeat a user, for example when several matching preference rows
                // name roles the user holds. The Distinct call in C# then removes the duplicate
                // ids.
                var sql = @"
                        SELECT uar.user_id
                        FROM module_assigned_to_preferences pref
                        JOIN user_mimeto_role uar 
                            ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id
                            AND uar.org_id = pref.organisation_id
                        JOIN mimeto_roles ar 
                            ON ar.id = uar.mimeto_role_id
                        JOIN incident_sites i 
                            ON i.user_id = uar.user_id
                        JOIN user_organisation uo
                            ON uo.user_id = uar.user_id
                            AND uo.organisation_id = @OrgId
                        WHERE pref.organisation_id = @OrgId
                          AND pref.mimeto_module_id = @ModuleId
                          AND i.incident_location_id = @SiteId
                          AND pref.status = @Status
                          AND uo.status = @Status
                          AND uo.is_active = @Status
                          AND pref.inform_to_mimeto_role_id IS NOT NULL";

                return _conn.Query<int>(sql, parameters).Distinct().ToList();
            }
            finally
            {
                CloseConnection(isTransaction);
            }
        }
    }
}
