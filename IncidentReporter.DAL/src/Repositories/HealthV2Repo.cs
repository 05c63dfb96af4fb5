/*
 * Reads and writes health requests and their check snapshots in MySQL through Dapper, using the
 * connection held by BaseRepo. Each method calls OpenConnection inside a try block and passes the
 * returned flag to CloseConnection in finally. Write methods that receive a transaction skip both
 * calls and leave the connection to the caller. A request row in health_requests_v2 is inserted
 * first, and its generated id then keys rows in health_checks_v2. Reads filter on the active
 * status, and soft deletes set rows to the inactive status instead of removing them.
 * GetAllHealthV2Async builds a filtered, sorted and paged list from one shared WHERE text.
 */
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.HealthV2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Repository over the health_requests_v2 and health_checks_v2 tables. Every query runs on the
    /// _conn field inherited from BaseRepo, so all methods of one instance share that connection.
    /// </summary>
    public class HealthV2Repo : BaseRepo
    {
        /// <summary>
        /// Builds the repository from a connection string, which is passed unchanged to BaseRepo.
        /// </summary>
        public HealthV2Repo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Builds the repository on an existing MySQL connection, which is passed to BaseRepo.
        /// </summary>
        public HealthV2Repo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn)
        {
        }

        // GetValidHealthV2CategoryIdsAsync
        public async Task<List<int>> GetValidHealthV2CategoryIdsAsync(int orgId, int categoryId, int moduleId)
        {
            // Starts false so that, if OpenConnection throws, the finally block passes false to
            // CloseConnection.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // All four conditions must hold, so the list is empty when the category is in
                // another organisation or module or is not active. A non-empty result confirms
                // that categoryId is usable for this module.
                var validCategoryIds = await _conn.QueryAsync<int>(@"
                    SELECT id
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;",
                    new
                    {
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active,
                        ModuleId = moduleId,
                        CategoryId = categoryId
                    }).ConfigureAwait(false);

                // Materialises the Dapper sequence into a list before the finally block runs
                // CloseConnection.
                return validCategoryIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetHealthV2CategoryShortCodeByIdAsync
        public async Task<string> GetHealthV2CategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // QueryFirstOrDefaultAsync yields null when no active category matches in this
                // organisation and module, so callers get null rather than an exception.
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
                        Status = (int)RecordStatus.Active,
                        ModuleId = moduleId
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetExistingHealthV2UidsAsync
        public async Task<List<string>> GetExistingHealthV2UidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // There is no status filter, so soft-deleted requests still contribute their uid
                // and the list covers every uid stored for the organisation.
                var existingUids = await _conn.QueryAsync<string>(@"
                    SELECT uid
                    FROM health_requests_v2
                    WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId }).ConfigureAwait(false);

                // Builds the list before CloseConnection runs in finally.
                return existingUids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // InsertHealthV2Async
        public async Task<int> InsertHealthV2Async(HealthV2Dbo health, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction the caller owns the connection, and it must already be open.
                // Only the no-transaction path opens the connection here and closes it in finally.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var healthV2Id = await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO health_requests_v2
                        (uid, organisation_id, site_id, category_id,
                         health_state, health_state_type_id,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @HealthState, @HealthStateTypeId,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();", health, tx).ConfigureAwait(false);

                // This id is the value that health_checks_v2 rows store in health_v2_id, so
                // InsertHealthV2ChecksAsync needs it.
                return healthV2Id;
            }
            finally
            {
                // Mirrors the check above: a connection in use by a transaction is never closed
                // here, because the transaction still needs it.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // UpdateHealthV2Async
        public async Task<int> UpdateHealthV2Async(HealthV2Dbo health, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // A row is updated only when its organisation, id and stored status all equal the
                // values in health, so the caller must set health.Status to the row's current
                // status. uid, created_on and created_by are never changed by this statement.
                var rowsAffected = await _conn.ExecuteAsync(@"
                    UPDATE health_requests_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        health_state = @HealthState,
                        health_state_type_id = @HealthStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;",
                    health,
                    tx).ConfigureAwait(false);

                // Zero means that no row matched the organisation, id and status.
                return rowsAffected;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // UpdateHealthV2LinkedIncidentIdAsync
        public async Task<int> UpdateHealthV2LinkedIncidentIdAsync(
            int healthV2Id,
            int incidentId,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Matches on id and active status only, with no organisation condition.
                // modified_on is stamped with the current UTC time rather than a value from the
                // caller.
                var rowsAffected = await _conn.ExecuteAsync(@"
                    UPDATE health_requests_v2
                    SET linked_incident_id = @IncidentId,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE id = @HealthV2Id
                      AND status = @Status;",
                    new
                    {
                        HealthV2Id = healthV2Id,
                        IncidentId = incidentId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        Status = (int)RecordStatus.Active
                    },
                    tx).ConfigureAwait(false);

                // Zero when the request is missing or no longer active.
                return rowsAffected;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // InsertHealthV2ChecksAsync
        public async Task<int> InsertHealthV2ChecksAsync(HealthV2ChecksDbo checks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Existing active checks rows for the same request stay active. The readers in
                // this class pick the highest active id, so the newest insert is the row they
                // return.
                var rowsAffected = await _conn.ExecuteAsync(@"
                    INSERT INTO health_checks_v2
                        (health_v2_id, organisation_id, checks, action_checks, list_page_checks, transition_history,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@HealthV2Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks, @TransitionHistory,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                    checks,
                    tx).ConfigureAwait(false);

                return rowsAffected;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // GetHealthV2ChecksAsync
        public async Task<HealthV2ChecksDbo> GetHealthV2ChecksAsync(int healthV2Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // When several active checks rows exist for one request, ORDER BY id DESC with
                // LIMIT 1 returns the most recently inserted one. Returns null when there is none.
                return await _conn.QueryFirstOrDefaultAsync<HealthV2ChecksDbo>(@"
                    SELECT
                        id AS Id,
                        health_v2_id AS HealthV2Id,
                        organisation_id AS OrganisationId,
                        checks AS Checks,
                        action_checks AS ActionChecks,
                        list_page_checks AS ListPageChecks,
                        transition_history AS TransitionHistory,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM health_checks_v2
                    WHERE health_v2_id = @HealthV2Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { HealthV2Id = healthV2Id, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // SoftDeleteHealthV2ChecksByHealthIdAsync
        public async Task<int> SoftDeleteHealthV2ChecksByHealthIdAsync(
            int healthV2Id,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Sets every active checks row of the request to inactive in one statement. The
                // ActiveStatus condition keeps rows that are already inactive from getting a new
                // modified_on.
                var rowsAffected = await _conn.ExecuteAsync(@"
                    UPDATE health_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE health_v2_id = @HealthV2Id
                      AND status = @ActiveStatus;",
                    new
                    {
                        HealthV2Id = healthV2Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = (int)RecordStatus.Active,
                        InactiveStatus = (int)RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false);

                // Number of rows switched off, which is 0 when the request had no active checks.
                return rowsAffected;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // SoftDeleteHealthV2ByIdAsync
        public async Task<bool> SoftDeleteHealthV2ByIdAsync(
            int orgId,
            int healthV2Id,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Scoped by organisation as well as id, so a request belonging to another
                // organisation is never switched off.
                var rowsAffected = await _conn.ExecuteAsync(@"
                    UPDATE health_requests_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @HealthV2Id
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        HealthV2Id = healthV2Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = (int)RecordStatus.Active,
                        InactiveStatus = (int)RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false);

                // False covers a missing id, a row from another organisation and a row that is
                // already inactive. This method does not touch the checks rows.
                return rowsAffected > 0;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // GetHealthV2RecordByIdAsync
        public async Task<HealthV2Dbo> GetHealthV2RecordByIdAsync(int orgId, int healthV2Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Returns the raw row mapped onto HealthV2Dbo, or null. Unlike
                // GetHealthV2ByIdAsync, it joins no lookup tables and reads no checks.
                return await _conn.QueryFirstOrDefaultAsync<HealthV2Dbo>(@"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        health_state AS HealthState,
                        health_state_type_id AS HealthStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM health_requests_v2
                    WHERE organisation_id = @OrgId
                      AND id = @HealthV2Id
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        HealthV2Id = healthV2Id,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetHealthV2ByIdAsync
        public async Task<HealthV2ResponseDto> GetHealthV2ByIdAsync(int orgId, int healthV2Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The LEFT JOINs keep the request even when its site, creator or category row is
                // missing; in that case SiteName, CreatedByName or CategoryName is null.
                // created_by is selected twice so that both CreatedById and CreatedBy are filled.
                var healthDto = await _conn.QueryFirstOrDefaultAsync<HealthV2ResponseDto>(@"
                    SELECT
                        h.id AS Id,
                        h.uid AS Uid,
                        h.organisation_id AS OrganisationId,
                        h.site_id AS SiteId,
                        il.location_name AS SiteName,
                        h.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        h.created_by AS CreatedById,
                        u.display_name AS CreatedByName,
                        h.health_state_type_id AS HealthStateTypeId,
                        h.health_state AS HealthStateName,
                        h.created_on AS CreatedOn,
                        h.modified_on AS ModifiedOn,
                        h.created_by AS CreatedBy,
                        h.modified_by AS ModifiedBy,
                        h.status AS Status
                    FROM health_requests_v2 h
                    LEFT JOIN incident_locations il ON il.id = h.site_id
                    LEFT JOIN users u ON u.id = h.created_by
                    LEFT JOIN category_configurations cc ON cc.id = h.category_id
                    WHERE h.organisation_id = @OrgId
                      AND h.id = @HealthV2Id
                      AND h.status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        HealthV2Id = healthV2Id,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                // Returning here skips the two checks lookups for a request that does not exist,
                // is inactive or belongs to another organisation.
                if (healthDto == null)
                {
                    return null;
                }

                // Reads checks from the newest active checks row. The second query below reads
                // action_checks from the same row using the same conditions.
                var checksJson = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT checks
                    FROM health_checks_v2
                    WHERE health_v2_id = @HealthV2Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { HealthV2Id = healthV2Id, Status = (int)RecordStatus.Active }).ConfigureAwait(false);

                // Null or blank text leaves Checks unset. Valid JSON becomes a JToken so that it
                // serialises as nested JSON. Text that fails to parse is kept as the raw string
                // instead of failing the whole read, so Checks can hold either type.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        healthDto.Checks = JToken.Parse(checksJson);
                    }
                    catch (JsonReaderException)
                    {
                        healthDto.Checks = checksJson;
                    }
                }

                var actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT action_checks
                    FROM health_checks_v2
                    WHERE health_v2_id = @HealthV2Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { HealthV2Id = healthV2Id, Status = (int)RecordStatus.Active }).ConfigureAwait(false);

                // Follows the same rule as Checks: a parsed JToken when the text is valid JSON,
                // the raw string when it is not, and unset when it is blank.
                if (!string.IsNullOrWhiteSpace(actionChecksJson))
                {
                    try
                    {
                        healthDto.ActionChecks = JToken.Parse(actionChecksJson);
                    }
                    catch (JsonReaderException)
                    {
                        healthDto.ActionChecks = actionChecksJson;
                    }
                }

                return healthDto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetAllHealthV2Async
        public async Task<HealthV2ListResponseDto> GetAllHealthV2Async(
            int orgId,
            int sourceModuleId,
            HealthV2FilterParamDto filter)
        {
            bool isOpened = false;
            try
            {
                // Each filter below appends an AND clause to this base. The same text feeds both
                // the count query and the list query, so TotalRecords always reflects the same
                // filters as the rows.
                var whereCondition = new StringBuilder(@"WHERE h.organisation_id = @OrgId AND h.status = @Status");

                // Each list filter is added only when it has entries, so a null or empty list
                // means no filtering on that column rather than matching nothing. Dapper expands
                // the list after IN into one value per element.
                if (filter.SiteIds != null && filter.SiteIds.Any())
                {
                    whereCondition.Append(" AND h.site_id IN @SiteIds");
                }

                if (filter.CategoryId != null && filter.CategoryId.Any())
                {
                    whereCondition.Append(" AND h.category_id IN @CategoryId");
                }

                if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
                {
                    whereCondition.Append(" AND h.created_by IN @InitiatedBy");
                }

                if (filter.HealthStateTypeId != null && filter.HealthStateTypeId.Any())
                {
                    whereCondition.Append(" AND h.health_state_type_id IN @HealthStateTypeId");
                }

                // DATE() drops the time part of created_on, so both bounds include whole days. For
                // example, a row created at 23:59 on the ToDate day still passes.
                if (filter.FromDate.HasValue)
                {
                    whereCondition.Append(" AND DATE(h.created_on) >= @FromDate");
                }

                if (filter.ToDate.HasValue)
                {
                    whereCondition.Append(" AND DATE(h.created_on) <= @ToDate");
                }

                // The clauses appended here name their parameters by list index, as
                // TargetModuleId_i and TargetRecordIds_i. The binding loop further down uses the
                // same indexes and skips the same empty entries.
                AppendAssociationFilters(whereCondition, filter.AssociationFilters);

                // PendingWithMe filter: when PendingWithMeIds has entries use IN, otherwise use never-match.
                if (filter.ShowPendingWithMe)
                {
                    if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                    {
                        whereCondition.Append(" AND h.id IN @PendingWithMeIds");
                    }
                    else
                    {
                        // With no ids, both the count and the list return nothing, so TotalRecords
                        // is 0.
                        whereCondition.Append(" AND 1=0");
                    }
                }

                // The term is matched against the uid, the creator name, the category name and
                // both timestamps. The timestamps are shifted to the organisation's offset and
                // rendered as two-digit day, abbreviated month, four-digit year and 12-hour time
                // with AM or PM.
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    whereCondition.Append(@"
                         AND (h.uid LIKE @SearchTerm OR u.display_name LIKE @SearchTerm
                         OR cc.name LIKE @SearchTerm
                         OR DATE_FORMAT(CONVERT_TZ(h.created_on, 
                        '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm
                         OR DATE_FORMAT(CONVERT_TZ(h.modified_on, 
                        '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm)");
                }

                // Default sorting - most recently created first
                var orderBy = @"ORDER BY h.created_on DESC";

                // Only the first column and the first order are used. The order becomes ASC when
                // it reads ASC in any letter case and DESC otherwise: "asc" gives ASC, while "up"
                // or null gives DESC.
                if (filter.SortingColumn != null && filter.SortingColumn.Any()
                    && filter.SortingOrder != null && filter.SortingOrder.Any())
                {
                    var sortColumn = filter.SortingColumn[0];
                    var sortOrder = filter.SortingOrder[0]?.ToUpper() == "ASC" ? "ASC" : "DESC";
                    // The column is inserted directly into the SQL text, so it must be a bare
                    // identifier or a single table prefix plus identifier, such as created_on or
                    // h.uid. Anything else, such as text with spaces or parentheses, keeps the
                    // default order.
                    if (sortColumn != null
                        && Regex.IsMatch(sortColumn, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$"))
                    {
                        orderBy = $"ORDER BY {sortColumn} {sortOrder}";
                    }
                }

                // Count query
                var countQuery = $@"
                    SELECT COUNT(*)
                    FROM health_requests_v2 h
                    LEFT JOIN incident_locations il ON il.id = h.site_id
                    LEFT JOIN users u ON u.id = h.created_by
                    LEFT JOIN category_configurations cc ON cc.id = h.category_id
                    {whereCondition};";

                // List query, including ActionChecks and ListPageChecks
                var listQuery = $@"
                    SELECT
                        h.id AS Id,
                        h.uid AS Uid,
                        h.organisation_id AS OrganisationId,
                        h.site_id AS SiteId,
                        il.location_name AS SiteName,
                        h.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        h.created_by AS CreatedById,
                        u.display_name AS CreatedByName,
                        h.health_state_type_id AS HealthStateTypeId,
                        h.health_state AS HealthStateName,
                        h.created_on AS CreatedOn,
                        h.modified_on AS ModifiedOn,
                        h.created_by AS CreatedBy,
                        h.modified_by AS ModifiedBy,
                        h.status AS Status,
                        hc.action_checks AS ActionChecks,
                        hc.list_page_checks AS ListPageChecks
                    FROM health_requests_v2 h
                    LEFT JOIN incident_locations il ON il.id = h.site_id
                    LEFT JOIN users u ON u.id = h.created_by
                    LEFT JOIN category_configurations cc ON cc.id = h.category_id
                    LEFT JOIN health_checks_v2 hc
                        ON hc.health_v2_id = h.id
                        AND hc.status = @Status
                    {whereCondition}
                    {orderBy}";

                // Wraps the term for a contains match, so abc becomes %abc%. It is null when there
                // is no term, which matches the case where no LIKE clause was appended.
                string processedSearch = !string.IsNullOrWhiteSpace(filter.SearchTerm)
                    ? $"%{filter.SearchTerm}%"
                    : null;

                // Pre-compute timezone offset string for MySQL CONVERT_TZ
                // MySQL CONVERT_TZ requires named tz or '+hh:mm' format — fractional hours like '+5.5' are invalid
                var orgTimezoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // FindSystemTimeZoneById throws when the host does not know the id. BaseUtcOffset
                // is the zone's standard offset, without any daylight-saving shift.
                var utcOffset = TimeZoneInfo.FindSystemTimeZoneById(orgTimezoneId).BaseUtcOffset;
                // The hh:mm format of TimeSpan drops the sign, so the sign is added in front. An
                // offset of 5 h 30 min gives +05:30, and −3 h 30 min gives -03:30.
                var orgTimezoneOffset = (utcOffset >= TimeSpan.Zero ? "+" : "-")
                                      + utcOffset.ToString(@"hh\:mm");

                // Dynamic parameters
                var parameters = new DynamicParameters();
                // One DynamicParameters object serves both queries. Parameters are bound even when
                // their clause was not appended to the WHERE text.
                parameters.Add("OrgId", orgId);
                parameters.Add("OrgTimezoneOffset", orgTimezoneOffset);
                parameters.Add("Status", (int)RecordStatus.Active);
                parameters.Add("SiteIds", filter.SiteIds);
                parameters.Add("CategoryId", filter.CategoryId);
                parameters.Add("InitiatedBy", filter.InitiatedBy);
                parameters.Add("HealthStateTypeId", filter.HealthStateTypeId);
                parameters.Add("FromDate", filter.FromDate);
                parameters.Add("ToDate", filter.ToDate);
                parameters.Add("SearchTerm", processedSearch);
                // Referred to only inside the association EXISTS clauses.
                parameters.Add("SourceModuleId", sourceModuleId);

                if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
                {
                    // The index i matches the suffix used in AppendAssociationFilters. Entries
                    // without record ids are skipped in both places, so every suffixed name in the
                    // SQL has a bound value.
                    for (int i = 0; i < filter.AssociationFilters.Count; i++)
                    {
                        var association = filter.AssociationFilters[i];
                        if (association.TargetRecordIds != null && association.TargetRecordIds.Any())
                        {
                            parameters.Add($"TargetModuleId_{i}", association.TargetModuleId);
                            parameters.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                        }
                    }
                }

                // PendingWithMeIds — only bind when caller has pre-resolved IDs
                if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
                }

                // Execute queries
                isOpened = OpenConnection();

                // Runs before LIMIT and OFFSET are appended, so TotalRecords is the full filtered
                // total rather than the page size.
                int totalCount = await _conn.ExecuteScalarAsync<int>(countQuery, parameters).ConfigureAwait(false);

                // Pagination
                if (filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0)
                {
                    // PageNumber is 1-based: page 3 with a limit of 20 gives an offset of (3 − 1)
                    // × 20 = 40, skipping the first 40 rows. Unless both values are set and the
                    // limit is positive, every matching row is returned.
                    var offset = (filter.PageNumber.Value - 1) * filter.PageLimit.Value;
                    // The list query ends with its ORDER BY clause, so this suffix follows it and
                    // paging applies to the chosen sort.
                    listQuery += $" LIMIT @PageLimit OFFSET @Offset;";
                    parameters.Add("PageLimit", filter.PageLimit.Value);
                    parameters.Add("Offset", offset);
                }

                // Requests with no active checks row come back with null ActionChecks and
                // ListPageChecks because of the LEFT JOIN.
                var healthList = await _conn.QueryAsync<HealthV2ResponseDto>(listQuery, parameters).ConfigureAwait(false);

                // HealthList holds one page of rows, while TotalRecords counts matches across all
                // pages.
                return new HealthV2ListResponseDto
                {
                    HealthList = healthList.ToList(),
                    TotalRecords = totalCount
                };
            }
            finally
            {
                // isOpened is still false if anything before OpenConnection threw, such as an
                // unknown time zone id.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Appends one EXISTS clause for each association filter that has record ids. The clauses
        /// are joined with AND, so a request must be linked to at least one listed record in every
        /// such target module. Only active links whose association config is primary and active
        /// count.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            // A null or empty list means no association filtering at all.
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];
                if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                {
                    continue;
                }

                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = h.id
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
        /// Unlike the other methods, this one is synchronous. It passes the health table, the
        /// checks table and their column names to PendingWithMeQueryHelper and returns its list of
        /// ids. GetAllHealthV2Async compares the ids in PendingWithMeIds with h.id.
        /// </summary>
        public List<int> GetPendingWithMeHealthIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "health_requests_v2", "health_checks_v2",
                    "health_v2_id", "health_state", "health_state_type_id",
                    "category_id", "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
