/*
 * Stores and reads loto_devices rows and their loto_device_checks rows in MySQL through Dapper,
 * filtering most lookups by organisation and active status. Each public method opens the shared
 * _conn from BaseRepo inside try and hands the resulting flag to CloseConnection in finally. Write
 * methods that receive an IDbTransaction skip both steps, so the caller's open connection and
 * transaction can span several calls. GetAllLotoDevicesAsync builds its list query from a filter
 * through private helpers that must agree on parameter names, and can return one page plus a total
 * count. Deletes are soft: they change status rather than removing rows.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.LotoDevices;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Every query runs on the _conn inherited from BaseRepo, so all methods of one instance share
    /// a single connection.
    /// </summary>
    public class LotoDevicesRepo : BaseRepo
    {
        public LotoDevicesRepo(string connectionString)
            : base(connectionString) { }

        /// <summary>
        /// The connection overload lets callers share one MySqlConnection, which the transactional
        /// write methods depend on because the caller's transaction must belong to _conn.
        /// </summary>
        public LotoDevicesRepo(MySqlConnection conn)
            : base(conn) { }

        /// <summary>
        /// Answers whether categoryId names an active category_configurations row of this
        /// organisation and module; COUNT(1) returns zero or more, so any positive count means
        /// true.
        /// </summary>
        public async Task<bool> IsValidLotoDevicesCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {            if (categoryId <= 0)
            {
                // Zero or negative ids cannot match, so the query is skipped and no connection is
                // opened.
                return false;
            }
            // isOpened starts false so the finally block still has a value to pass to
            // CloseConnection if OpenConnection throws.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;",
                    new
                    {
                        OrgId = orgId,
                        CategoryId = categoryId,
                        Status = RecordStatus.Active,
                        ModuleId = moduleId
                    }).ConfigureAwait(false) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the short_code of the matching active category, or null when no row matches;
        /// unlike IsValidLotoDevicesCategoryIdAsync it does not reject non-positive ids before
        /// querying.
        /// </summary>
        public async Task<string> GetLotoDevicesCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;",
                    new
                    {
                        CategoryId = categoryId,
                        OrganisationId = orgId,
                        Status = RecordStatus.Active,
                        ModuleId = moduleId
                    }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns every uid in loto_devices for the organisation, active or not, as a materialised
        /// list; an organisation with no devices yields an empty list.
        /// </summary>
        public async Task<List<string>> GetExistingLotoDevicesUidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<string>(@"
                    SELECT uid
                    FROM loto_devices
                    WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId }).ConfigureAwait(false)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts one device row from the properties of lotoDevices, which Dapper binds by name,
        /// and returns the new id. Status and timestamps come from the caller's object; nothing is
        /// defaulted here.
        /// </summary>
        public async Task<int> InsertLotoDevicesAsync(LotoDevicesDbo lotoDevices, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction the caller owns the connection: it must already be open on
                // _conn, because the transaction is passed to Dapper together with _conn, and this
                // method neither opens nor closes it.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }
                // LAST_INSERT_ID is kept per connection in MySQL, so running it in the same
                // command batch on _conn reports the id of this insert.
                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO loto_devices
                        (uid, organisation_id, site_id, category_id,
                         loto_devices_state,
                         loto_devices_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @LotoDevicesState,
                         @LotoDevicesStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();",
                    lotoDevices,
                    tx).ConfigureAwait(false);
            }
            finally
            {
                // Mirrors the opening check, so the connection is closed only when this call did
                // not run inside a caller's transaction.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Inserts one check row for a device and returns the affected-row count from ExecuteAsync,
        /// not the new id. All values, including the TransitionHistory text, bind by name from
        /// lotoDevicesChecks.
        /// </summary>
        public async Task<int> InsertLotoDevicesChecksAsync(LotoDevicesChecksDbo lotoDevicesChecks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteAsync(@"
                INSERT INTO loto_device_checks
                 (loto_device_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@lotoDevicesId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);",
                lotoDevicesChecks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Overwrites the site, category, state, state type and modification stamp of one active
        /// device; id, uid, organisation and creation fields are left alone. Returns the count from
        /// ExecuteAsync, which is 0 when no active row with that id exists in the organisation.
        /// </summary>
        public async Task<int> UpdateLotoDevicesAsync(LotoDevicesDbo lotoDevices, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The status = @Status filter reads the Status property of lotoDevices, so the
                // object must carry the active status value for the update to match.
                return await _conn.ExecuteAsync(@"
                    UPDATE loto_devices
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        loto_devices_state = @LotoDevicesState,
                        loto_devices_state_type_id = @LotoDevicesStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;",
                    lotoDevices,
                    tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }
        /// <summary>
        /// Marks every active check row of a device inactive, stamping the current UTC time and
        /// user, and returns the count from ExecuteAsync. Rows already inactive are excluded by the
        /// status filter, so a repeated call changes nothing and reports 0.
        /// </summary>
        public async Task<int> SoftDeleteLotoDevicesChecksByLotoDevicesIdAsync(int lotoDevicesId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Both status values are passed as parameters: ActiveStatus selects the rows and
                // InactiveStatus is written. The timestamp is taken in UTC when the parameter
                // object is built, not from the database clock.
                return await _conn.ExecuteAsync(@"
                    UPDATE loto_device_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE loto_device_id = @lotoDevicesId
                      AND status = @ActiveStatus;",
                    new
                    {
                        lotoDevicesId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }
        /// <summary>
        /// Rewrites the three check columns of every active check row for the device within the
        /// organisation. The anonymous parameter object forces Status to active, so unlike
        /// UpdateLotoDevicesAsync the Status value held in checksDbo does not matter here.
        /// </summary>
        public async Task<int> UpdateLotoDevicesChecksAsync(LotoDevicesChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }
                return await _conn.ExecuteAsync(@"
                    UPDATE loto_device_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE loto_device_id = @lotoDevicesId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;",
                    new
                    {
                        checksDbo.Checks,
                        checksDbo.ActionChecks,
                        checksDbo.ListPageChecks,
                        checksDbo.ModifiedOn,
                        checksDbo.ModifiedBy,
                        checksDbo.LotoDevicesId,
                        checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        checksDbo.TransitionHistory
                    },
                    tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Loads one active device as a LotoDevicesDbo, with column aliases matching its property
        /// names, or null when the id is missing, inactive or belongs to another organisation.
        /// </summary>
        public async Task<LotoDevicesDbo> GetLotoDevicesByIdRecordAsync(int orgId, int lotoDevicesId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<LotoDevicesDbo>(@"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        loto_devices_state AS LotoDevicesState,
                        loto_devices_state_type_id AS LotoDevicesStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM loto_devices
                    WHERE organisation_id = @OrgId
                      AND id = @lotoDevicesId
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        lotoDevicesId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view in up to three queries on one opened connection: the device
        /// joined to its site, category and creating user, then the checks and action_checks
        /// columns of the newest active check row.
        /// </summary>
        public async Task<LotoDevicesResponseDto> GetLotoDevicesDetailsByIdAsync(int orgId, int lotoDevicesId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The LEFT JOINs keep the device even when its site, category or user row is
                // missing; the matching name fields then come back null.
                var dto = await _conn.QueryFirstOrDefaultAsync<LotoDevicesResponseDto>(@"
                   SELECT
                       lotoDevices.id AS Id,
                       lotoDevices.uid AS Uid,
                       lotoDevices.organisation_id AS OrganisationId,
                       lotoDevices.site_id AS SiteId,
                       il.location_name AS SiteName,
                       lotoDevices.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       lotoDevices.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       lotoDevices.loto_devices_state 
                           AS LotoDevicesStatusName,
                       lotoDevices.loto_devices_state_type_id 
                           AS LotoDevicesStatusId,
                       lotoDevices.created_on AS CreatedOn,
                       lotoDevices.modified_on AS ModifiedOn,
                       lotoDevices.created_by AS CreatedBy,
                       lotoDevices.modified_by AS ModifiedBy,
                       lotoDevices.status AS Status
                   FROM loto_devices lotoDevices
                   LEFT JOIN incident_locations il ON il.id = lotoDevices.site_id
                   LEFT JOIN category_configurations cc ON cc.id = lotoDevices.category_id
                   LEFT JOIN users u ON u.id = lotoDevices.created_by
                   WHERE lotoDevices.organisation_id = @OrgId
                     AND lotoDevices.id = @lotoDevicesId
                     AND lotoDevices.status = @Status
                   LIMIT 1;",
                   new
                   {
                       OrgId = orgId,
                       lotoDevicesId,
                       Status = RecordStatus.Active
                   }).ConfigureAwait(false);

                // A missing or inactive device ends here, before the checks queries run.
                if (dto == null)
                {
                    return null;
                }

                // ORDER BY id DESC picks the most recently inserted active check row when several
                // exist.
                var checksJson = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT checks
                    FROM loto_device_checks
                    WHERE loto_device_id = @lotoDevicesId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { lotoDevicesId, Status = RecordStatus.Active }).ConfigureAwait(false);

                // Null or blank text leaves Checks as the mapper left it. Valid JSON becomes a
                // JToken tree, and text that fails to parse is kept as the raw string, so callers
                // must accept either shape. For example, text that opens with '{' but is cut short
                // fails JToken.Parse and is returned unchanged as a string.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try { dto.Checks = JToken.Parse(checksJson); }
                    catch { dto.Checks = checksJson; }
                }

                // Same row selection as the checks query, repeated for action_checks; both reads
                // use the same ORDER BY, so they come from the same row unless rows change between
                // the two calls.
                var actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT action_checks
                    FROM loto_device_checks
                    WHERE loto_device_id = @lotoDevicesId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { lotoDevicesId, Status = RecordStatus.Active }).ConfigureAwait(false);

                // Same parse-or-keep-raw rule as for Checks.
                if (!string.IsNullOrWhiteSpace(actionChecksJson))
                {
                    try { dto.ActionChecks = JToken.Parse(actionChecksJson); }
                    catch { dto.ActionChecks = actionChecksJson; }
                }

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<int>(@"
                    SELECT id
                    FROM loto_devices
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fills only CategoryTypeId of the dimensions DTO, from the device's category_id, and
        /// returns null when no active device matches; other properties keep their defaults.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromLotoDevicesByIdAsync(int orgId, int lotoDevicesId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(@"
                    SELECT
                        lotoDevices.category_id AS CategoryTypeId
                    FROM loto_devices lotoDevices
                    WHERE lotoDevices.organisation_id = @OrgId
                      AND lotoDevices.id = @lotoDevicesId
                      AND lotoDevices.status = @Status",
                    new
                    {
                        OrgId = orgId,
                        lotoDevicesId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists devices for an organisation with optional filters, search, association filters,
        /// sorting and paging. A paged call sends one batch of two statements, the page selected
        /// with SQL_CALC_FOUND_ROWS followed by FOUND_ROWS(), and reads both result sets; an
        /// unpaged call returns every match.
        /// </summary>
        public async Task<LotoDevicesListResponseDto> GetAllLotoDevicesAsync(int orgId, LotoDevicesFilterParamDto filter)
        {
            bool isOpened = false;
            try
            {
                // A null filter is replaced by a newly constructed one, so the helpers below can
                // read its properties without null checks.
                filter = filter ?? new LotoDevicesFilterParamDto();

                // The module id for "LotoDevices" is looked up through another repository on the
                // same _conn and is bound as @SourceModuleId for the association subqueries.
                int sourceModuleId = new TaltetorRepo(_conn)
                    .GetMimetoModuleIdByModuleName("LotoDevices");

                // Paging is decided here and again inside BuildGetAllParameters with the same
                // condition, which keeps the LIMIT clause and its offset parameter in step.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                // The sort column and order are fixed strings chosen from the filter, because
                // ORDER BY cannot take bound parameters and is concatenated into the SQL text.
                string query = BuildGetAllQuery(
                    filter,
                    hasPaging,
                    sortColumn,
                    sortOrder);

                isOpened = OpenConnection();

                List<LotoDevicesResponseDto> rows = new List<LotoDevicesResponseDto>();
                int totalRecords = 0;
                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                if (hasPaging)
                {
                    // QueryMultiple yields the result sets in statement order, so the rows must be
                    // read before the count.
                    using (var result = await _conn.QueryMultipleAsync(query, parameters)
                        .ConfigureAwait(false))
                    {
                        var pagedRows = await result.ReadAsync<LotoDevicesResponseDto>()
                            .ConfigureAwait(false);
                        rows = pagedRows.ToList();

                        // FOUND_ROWS() counts all rows matching the WHERE clause, ignoring LIMIT;
                        // it is cast to SIGNED, read as long and narrowed with Convert.ToInt32.
                        // Example: 53 matches with PageLimit 20 on page 3 give 13 rows and
                        // TotalRecords 53.
                        totalRecords = Convert.ToInt32(
                            (await result.ReadAsync<long>()
                                .ConfigureAwait(false))
                            .ToList()
                            .FirstOrDefault());
                    }
                }
                else
                {
                    var allRows = await _conn.QueryAsync<LotoDevicesResponseDto>(query, parameters)
                        .ConfigureAwait(false);
                    rows = allRows.ToList();
                    // Without paging every match is returned, so the total equals the row count.
                    totalRecords = rows.Count;
                }

                return new LotoDevicesListResponseDto
                {
                    LotoDevicesList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging needs both values and a positive limit; PageNumber 2 with a PageLimit of 0 or
        /// null returns false, and the whole list is fetched.
        /// </summary>
        private static bool HasPaging(LotoDevicesFilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first sort column name, trimmed and lowercased, to a SQL expression; a missing
        /// list, a null first entry or an unknown name falls back to lotoDevices.id. Example: '
        /// SiteName ' becomes 'sitename' and sorts by il.location_name.
        /// </summary>
        private static string GetSortColumn(LotoDevicesFilterParamDto filter)
        {
            switch ((filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid":
                    return "lotoDevices.uid";
                case "id":
                    return "lotoDevices.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "department":
                case "departmentname":
                    return "lotoDevices.id";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "lotoDevices.loto_devices_state";
                case "createdon":
                    return "lotoDevices.created_on";
                case "modifiedon":
                    return "lotoDevices.modified_on";
                default:
                    return "lotoDevices.id";
            }
        }

        /// <summary>
        /// Only a first SortingOrder entry equal to 'asc' in any letter case sorts ascending; null,
        /// an empty list, 'asc ' with a trailing space or anything else sorts descending.
        /// </summary>
        private static string GetSortOrder(LotoDevicesFilterParamDto filter)
        {
            bool isAscending = filter.SortingOrder != null
                && filter.SortingOrder.Any()
                && string.Equals(
                    filter.SortingOrder.FirstOrDefault(),
                    "asc",
                    StringComparison.OrdinalIgnoreCase);

            return isAscending ? "ASC" : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL: the select list and joins, then the optional filter clauses,
        /// then ORDER BY, and in paged mode a LIMIT plus a second statement reading FOUND_ROWS().
        /// Every parameter name used here must be supplied by BuildGetAllParameters.
        /// </summary>
        private static string BuildGetAllQuery(LotoDevicesFilterParamDto filter,            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            StringBuilder query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS is added only when paging, since only then is FOUND_ROWS() read
            // afterwards.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The checks join matches active check rows by device id, so a device with no active
            // check row still appears, with null ActionChecks and ListPageChecks. @Status is
            // reused for the device, the join and the association conditions.
            query.Append(@"
                lotoDevices.id AS Id,
                lotoDevices.uid AS Uid,
                lotoDevices.organisation_id AS OrganisationId,
                lotoDevices.site_id AS SiteId,
                il.location_name AS SiteName,
                lotoDevices.category_id AS CategoryId,
                cc.name AS CategoryName,
                lotoDevices.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                lotoDevices.loto_devices_state 
                    AS LotoDevicesStatusName,
                lotoDevices.loto_devices_state_type_id 
                    AS LotoDevicesStatusId,
                lotoDevices.created_on AS CreatedOn,
                lotoDevices.modified_on AS ModifiedOn,
                lotoDevices.created_by AS CreatedBy,
                lotoDevices.modified_by AS ModifiedBy,
                lotoDevices.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM loto_devices lotoDevices
            LEFT JOIN incident_locations il ON il.id = lotoDevices.site_id
            LEFT JOIN category_configurations cc ON cc.id = lotoDevices.category_id
            LEFT JOIN users u ON u.id = lotoDevices.created_by
            LEFT JOIN loto_device_checks bmc
                ON bmc.loto_device_id = lotoDevices.id
                AND bmc.status = @Status
            WHERE lotoDevices.organisation_id = @OrgId
              AND lotoDevices.status = @Status");

            // Filters are appended after the base WHERE clause, which is why each one starts with
            // AND.
            AppendGetAllFilters(query, filter);

            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset a and count b, so @PageNumber carries the
                // computed row offset, not the page number.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Adds one AND clause per non-empty filter; null or empty lists add nothing, so their
        /// parameters, bound as empty lists, are never referenced by the SQL.
        /// </summary>
        private static void AppendGetAllFilters(StringBuilder query, LotoDevicesFilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND lotoDevices.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND lotoDevices.created_by IN @InitiatedBy");
            }

            if (filter.LotoDevicesStatusId != null && filter.LotoDevicesStatusId.Any())
            {
                query.Append(" AND lotoDevices.loto_devices_state_type_id IN @LotoDevicesStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND lotoDevices.category_id IN @CategoryIds");
            }

            // DATE() on both sides compares calendar days and drops the time of day, so ToDate
            // includes the whole of its day.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(lotoDevices.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(lotoDevices.created_on) <= DATE(@ToDate)");
            }

            // One wildcard pattern is matched against uid, site, category, user, state and both
            // dates formatted as day, abbreviated month and year. The pattern gets % on both ends
            // in BuildGetAllParameters, so 'pump' matches any of these values that contains it.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        lotoDevices.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR lotoDevices.loto_devices_state LIKE @SearchTerm
                        OR DATE_FORMAT(lotoDevices.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(lotoDevices.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }

            // The pending list narrows results only when ShowPendingWithMe is set and the id list
            // is non-empty; with the flag set and an empty list, no clause is added and every
            // other match is still returned.
            if (filter.ShowPendingWithMe
                && filter.PendingWithMeIds != null
                && filter.PendingWithMeIds.Any())
            {
                query.Append(" AND lotoDevices.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        private static void AppendAssociationFilters(StringBuilder query,
            List<Models.ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var filter = associationFilters[i];
                if (filter.TargetRecordIds == null || !filter.TargetRecordIds.Any())
                {
                    continue;
                }

                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = lotoDevices.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{i}
                          AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
            }
        }

        /// <summary>
        /// Binds the parameters for BuildGetAllQuery; most are added whether or not their clause
        /// was appended, and null lists become empty lists.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(int orgId,            int sourceModuleId,
            LotoDevicesFilterParamDto filter)
        {
            // The offset is computed only under the same condition as HasPaging; otherwise
            // PageNumber is bound as null and the SQL has no LIMIT.
            int? pageOffset = filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0
                ? GetPageOffset(filter.PageNumber.Value, filter.PageLimit.Value)
                : (int?)null;

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("LotoDevicesStatusIds", filter.LotoDevicesStatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The term is trimmed and wrapped in % for LIKE; a null term produces '%%', which goes
            // unused because the search clause is appended only for a non-blank term. Example: '
            // abc ' binds '%abc%'.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", filter.PageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var associationFilter = filter.AssociationFilters[i];
                    if (associationFilter.TargetRecordIds == null || !associationFilter.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    // Suffixes use the same index i as AppendAssociationFilters, so each EXISTS
                    // clause finds its own module id and record list.
                    parameters.Add($"TargetModuleId_{i}", associationFilter.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", associationFilter.TargetRecordIds);
                }
            }

            // Same condition as in AppendGetAllFilters, so @PendingWithMeIds is bound exactly when
            // the SQL references it.
            if (filter.ShowPendingWithMe
                && filter.PendingWithMeIds != null
                && filter.PendingWithMeIds.Any())
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Turns a 1-based page into a row offset, treating page numbers below 1 as page 1.
        /// Example: page 3 with limit 20 gives (3 - 1) * 20 = 40; page 0 or -5 gives 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Soft-deletes one active device of the organisation and returns true when ExecuteAsync
        /// reports at least one row; a device that is already inactive, missing or in another
        /// organisation gives false. Check rows are not touched;
        /// SoftDeleteLotoDevicesChecksByLotoDevicesIdAsync handles them, and passing one
        /// transaction to both keeps the two changes together.
        /// </summary>
        public async Task<bool> SoftDeleteLotoDevicesAsync(int orgId, int lotoDevicesId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteAsync(@"
                    UPDATE loto_devices
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @lotoDevicesId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        lotoDevicesId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false) > 0;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Returns the checks, action_checks and list_page_checks of an active check row for the
        /// device, as raw strings in a LotoDevicesChecksDbo, or null when none is active; other
        /// properties stay at their defaults.
        /// </summary>
        public async Task<LotoDevicesChecksDbo> GetLotoDevicesChecksAsync(int lotoDevicesId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var param = new { lotoDevicesId, Status = RecordStatus.Active };

                return await _conn.QueryFirstOrDefaultAsync<LotoDevicesChecksDbo>(
                    @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM loto_device_checks
            WHERE loto_device_id = @lotoDevicesId AND status = @Status
            LIMIT 1;
        ", param
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the transition_history text of an active check row for the device, or null when
        /// none exists; the AS alias has no effect when a single string column is read.
        /// </summary>
        public async Task<string> GetLotoDevicesTransitionHistoryAsync(int lotoDevicesId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var parameters = new { lotoDevicesId, Status = RecordStatus.Active };

                return await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
            SELECT transition_history AS TransitionHistory
            FROM loto_device_checks
            WHERE loto_device_id = @lotoDevicesId AND status = @Status
            LIMIT 1;
        ", parameters
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Synchronous, unlike the rest of the class: opens the connection and hands it, with this
        /// module's table and column names, to PendingWithMeQueryHelper, returning its id list
        /// unchanged. The names passed must match the schema used by the queries above.
        /// </summary>
        public List<int> GetPendingWithMeLotoDevicesIds(
            int orgId,
            int moduleId,
            int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return Helpers.PendingWithMeQueryHelper
                    .GetPendingWithMeEntityIds(
                        _conn,
                        orgId,
                        moduleId,
                        currentUserId,
                        "loto_devices",
                        "loto_device_checks",
                        "loto_device_id",
                        "loto_devices_state",
                        "loto_devices_state_type_id",
                        "category_id",
                        "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
