/*
 * Stores and reads pre-startup safety review records and their companion checks rows in MySQL
 * through Dapper, using the connection held by the base repository. Writes and soft deletes take
 * an optional transaction, so a caller can insert or update a review and its checks row together.
 * The id returned by the review insert links the checks row through pssr_id. Reads filter by
 * organisation and active status, and soft deletes set status to inactive instead of removing
 * rows. The list query is assembled by private helpers from the filter object, and the parameter
 * builder supplies every name that the built SQL can reference.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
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
    /// Repository for the pre_startup_safety_reviews table and its pre_startup_safety_review_checks
    /// rows; every query runs on the base class's _conn.
    /// </summary>
    public class PreStartupSafetyReviewRepo : BaseRepo
    {
        public PreStartupSafetyReviewRepo(string connectionString)
             : base(connectionString)
        {

        }

        /// <summary>
        /// Uses a connection supplied by the caller instead of building one from a connection
        /// string.
        /// </summary>
        public PreStartupSafetyReviewRepo(MySqlConnection conn)
            : base(conn)
        {

        }

        /// <summary>
        /// This function contain the implementation to Insert PreStartup Safety ReviewAsync.
        /// </summary>
        /// <param name="pssr">pre startup safety review model object.</param>
        /// <param name="tx">transaction.</param>
        /// <returns>The result contained new created PSSR Id</returns>
        public async Task<int> InsertPreStartupSafetyReviewAsync(PreStartupSafetyReviewDbo pssr, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // Runs the insert and the id lookup as one batch. LAST_INSERT_ID() is scoped to
                // the connection in MySQL, so the value is the id generated by this insert even
                // while other sessions write.
                string insertPreStartupSafetyReviewSql =
                        @"
                        INSERT INTO pre_startup_safety_reviews
                        (uid, organisation_id, site_id, location, department_id, moc_id,
                         pssr_state, pssr_state_type_id, category_id,
                         created_on, modified_on, created_by, modified_by, status)
                        VALUES
                        (@Uid, @OrganisationId, @SiteId, @Location, @DepartmentId, @MocId,
                         @PssrState, @PssrStateTypeId, @CategoryId,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);

                        SELECT LAST_INSERT_ID();";

                // ExecuteScalarAsync returns the first column of the first row, which is the new
                // id; passing tx enlists the insert in the caller's transaction.
                return await _conn.ExecuteScalarAsync<int>(insertPreStartupSafetyReviewSql, pssr, tx);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// This function contain the implementation to insert Pre Startup Safety Review Checks.
        /// </summary>
        /// <param name="checks">PSSR Checks model object.</param>
        /// <param name="tx">transaction.</param>
        /// <returns>The result contained status of operation</returns>
        public async Task<int> InsertPreStartupSafetyReviewChecksAsync(PreStartupSafetyReviewChecksDbo checks, IDbTransaction tx = null)
        {
            // Stores the three check payloads in separate columns; PssrId must be the id returned
            // by InsertPreStartupSafetyReviewAsync so the row joins back to its review.
            string insertPreStartupSafetyReviewChecksSql =
                        @"
                        INSERT INTO pre_startup_safety_review_checks
                        (pssr_id, organisation_id, checks, action_checks, list_page_checks,
                         created_on, modified_on, created_by, modified_by, status)
                        VALUES
                        (@PssrId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);";

            // Returns the affected-row count, which is 1 for a successful single-row insert.
            return await _conn.ExecuteAsync(insertPreStartupSafetyReviewChecksSql, checks, tx);
        }

        public async Task<List<string>> GetExistingPSSRUidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                // The flag returned by OpenConnection is passed to CloseConnection in finally, so
                // the release step runs even when the query throws.
                isOpened = OpenConnection();

                // No status condition is applied, so uids of soft-deleted reviews are included;
                // GetExistingPreStartupSafetyReviewUids returns only active ones.
                var sql = @"
                    SELECT uid
                    FROM pre_startup_safety_reviews
                    WHERE organisation_id = @OrgId;";

                var res = await _conn.QueryAsync<string>(sql, new { OrgId = orgId }).ConfigureAwait(false);

                return res.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<PreStartupSafetyReviewDbo> GetPreStartupSafetyReviewByIdAsync(int orgId, int pssrId)
        {
            // Because of the organisation and active-status conditions, a soft-deleted review or
            // an id from another organisation yields null instead of a row.
            var columns = @"
                        SELECT
                            id AS Id,
                            uid AS Uid,
                            organisation_id AS OrganisationId,
                            site_id AS SiteId,
                            category_id AS CategoryId,
                            location AS Location,
                            department_id AS DepartmentId,
                            moc_id AS MocId,
                            pssr_state AS PssrState,
                            pssr_state_type_id AS PssrStateTypeId,
                            created_on AS CreatedOn,
                            modified_on AS ModifiedOn,
                            created_by AS CreatedBy,
                            modified_by AS ModifiedBy,
                            status AS Status
                        FROM pre_startup_safety_reviews
                        WHERE id = @Id
                          AND organisation_id = @OrgId
                          AND status = @Status
                        LIMIT 1;";

            return await _conn.QueryFirstOrDefaultAsync<PreStartupSafetyReviewDbo>(columns, new
            {
                Id = pssrId,
                OrgId = orgId,
                Status = RecordStatus.Active
            });
        }

        public async Task<PreStartupSafetyReviewChecksDbo> GetPreStartupSafetyReviewChecksAsync(int pssrId)
        {
            var checksSql = @"
                            SELECT *
                            FROM pre_startup_safety_review_checks
                            WHERE pssr_id = @PssrId
                              AND status = @Status
                            LIMIT 1;";

            // Returns null when the review has no active checks row; SELECT * maps columns onto
            // the DTO by name.
            return await _conn.QueryFirstOrDefaultAsync<PreStartupSafetyReviewChecksDbo>(checksSql, new
            {
                PssrId = pssrId,
                Status = RecordStatus.Active
            });
        }

        public async Task<int> UpdatePreStartupSafetyReviewAsync(PreStartupSafetyReviewDbo pssr, IDbTransaction tx = null)
        {
            // Uid, site and the created fields are never changed. The WHERE clause uses
            // pssr.Status, so the caller must set it to the active value or no row matches and 0
            // is returned.
            var updateSql = @"
                                UPDATE pre_startup_safety_reviews
                                SET
                                    location = @Location,
                                    department_id = @DepartmentId,
                                    moc_id = @MocId,
                                    pssr_state = @PssrState,
                                    category_id = @CategoryId,
                                    pssr_state_type_id = @PssrStateTypeId,
                                    modified_on = @ModifiedOn,
                                    modified_by = @ModifiedBy
                                WHERE id = @Id
                                  AND organisation_id = @OrganisationId
                                  AND status = @Status;";

            return await _conn.ExecuteAsync(updateSql, pssr, tx);
        }

        public async Task<int> UpdatePreStartupSafetyReviewChecksAsync(PreStartupSafetyReviewChecksDbo checks, IDbTransaction tx = null)
        {
            // Rows are matched by pssr_id and the status carried on the checks object; the return
            // value is the number of rows changed, 0 when none match.
            var updateChecksSql = @"
                                UPDATE pre_startup_safety_review_checks
                                SET
                                    checks = @Checks,
                                    action_checks = @ActionChecks,
                                    list_page_checks = @ListPageChecks,
                                    modified_on = @ModifiedOn,
                                    modified_by = @ModifiedBy
                                WHERE pssr_id = @PssrId
                                  AND status = @Status;";

            return await _conn.ExecuteAsync(updateChecksSql, checks, tx);
        }

        public async Task<PreStartupSafetyReviewResponseDto> GetPreStartupSafetyReviewDetailsByIdAsync(int orgId, int pssrId, int moduleId)
        {
            bool isOpened = false;

            try
            {
                // The LEFT JOINs keep the review even when its site, category, creator or
                // department row is missing; the matching name columns then come back null.
                isOpened = OpenConnection();
                // Step 1: main PSSR details
                var getPreStartupSafetyReviewDetailsSql = @"
                                SELECT
                                    pssr.id AS Id,
                                    pssr.uid AS Uid,
                                    pssr.organisation_id AS OrganisationId,
                                    pssr.site_id AS SiteId,
                                    il.location_name AS SiteName,
                                    pssr.location AS Location,
                                    pssr.category_id AS CategoryId,
                                    cc.name AS CategoryName,
                                    pssr.department_id AS DepartmentId,
                                    d.name AS DepartmentName,
                                    pssr.moc_id AS MocId,
                                    pssr.pssr_state AS PssrState,
                                    pssr.pssr_state_type_id AS PssrStateTypeId,
                                    pssr.created_on AS CreatedOn,
                                    pssr.modified_on AS ModifiedOn,
                                    pssr.created_by AS CreatedBy,
                                    pssr.modified_by AS ModifiedBy,
                                    u.display_name AS CreatedByName,
                                    pssr.status AS Status
                                FROM pre_startup_safety_reviews pssr
                                LEFT JOIN incident_locations il 
                                    ON il.id = pssr.site_id
                                LEFT JOIN category_configurations cc
                                    ON cc.id = pssr.category_id
                                LEFT JOIN users u 
                                    ON u.id = pssr.created_by
                                LEFT JOIN departments d
                                    ON d.id = pssr.department_id
                                WHERE pssr.organisation_id = @OrgId
                                  AND pssr.id = @PssrId
                                  AND pssr.status = @Status
                                LIMIT 1;";

                var preStartupSafetyReviewDetails = await _conn.QueryFirstOrDefaultAsync<PreStartupSafetyReviewResponseDto>(getPreStartupSafetyReviewDetailsSql, new
                {
                    OrgId = orgId,
                    PssrId = pssrId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Stops before the checks queries when the review is missing, inactive or belongs
                // to another organisation.
                if (preStartupSafetyReviewDetails == null)
                {
                    return null;
                }

                // Step 2: checks 
                var getChecksSql = @"
                            SELECT checks
                            FROM pre_startup_safety_review_checks
                            WHERE pssr_id = @PssrId
                              AND status = @Status
                            ORDER BY id DESC
                            LIMIT 1;";

                var checksJson = await _conn.QueryFirstOrDefaultAsync<string>(getChecksSql, new
                {
                    PssrId = pssrId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Null, empty or whitespace-only text leaves Checks unset.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        // Valid JSON text becomes a JToken so it serialises as structured JSON;
                        // for example, the text {"a":1} becomes a JObject.
                        preStartupSafetyReviewDetails.Checks = JToken.Parse(checksJson);
                    }
                    catch
                    {
                        // Text that is not valid JSON is kept as the raw string, so the whole
                        // request does not fail.
                        preStartupSafetyReviewDetails.Checks = checksJson;
                    }
                }

                // Step 3: action checks 
                var getActionChecksSql = @"
                            SELECT action_checks
                            FROM pre_startup_safety_review_checks
                            WHERE pssr_id = @PssrId
                              AND status = @Status
                            ORDER BY id DESC
                            LIMIT 1;";

                var actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(getActionChecksSql, new
                {
                    PssrId = pssrId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(actionChecksJson))
                {
                    try
                    {
                        preStartupSafetyReviewDetails.ActionChecks = JToken.Parse(actionChecksJson);
                    }
                    catch
                    {
                        preStartupSafetyReviewDetails.ActionChecks = actionChecksJson;
                    }
                }

                return preStartupSafetyReviewDetails;
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        public async Task<PreStartupSafetyReviewListResponseDto> GetAllPreStartupSafetyReviewsAsync(int orgId, PreStartupSafetyReviewFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter is replaced by an empty one. That means no extra conditions, no
                // paging, and sorting by pssr.id descending.
                filter = filter ?? new PreStartupSafetyReviewFilterParamDto();

                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);

                // The SQL text is built before the connection is opened, so only the query itself
                // holds the connection.
                var getPreStartupSafetyReviewSql = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                IEnumerable<PreStartupSafetyReviewResponseDto> rows;
                int totalRecords;
                var parameters = BuildGetAllParameters(orgId, filter);

                if (hasPaging)
                {
                    // The batch returns the page rows first and the count second; Dapper's grid
                    // reader must read result sets in that order.
                    using (var result = await _conn.QueryMultipleAsync(getPreStartupSafetyReviewSql, parameters)
                        .ConfigureAwait(false))
                    {
                        rows = await result.ReadAsync<PreStartupSafetyReviewResponseDto>();
                        // FOUND_ROWS() reports all matching rows regardless of LIMIT. It is cast
                        // to SIGNED, read as a long and narrowed to int.
                        totalRecords = Convert.ToInt32(await result.ReadFirstAsync<long>());
                    }
                }
                else
                {
                    rows = await _conn.QueryAsync<PreStartupSafetyReviewResponseDto>(getPreStartupSafetyReviewSql, parameters);
                    // Without paging every matching row is returned, so the total is simply the
                    // row count.
                    totalRecords = rows.Count();
                }

                return new PreStartupSafetyReviewListResponseDto
                {
                    PssrList = rows.ToList(),
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        private static string BuildGetAllQuery(
            PreStartupSafetyReviewFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL keep the match count from before LIMIT, so the
            // trailing FOUND_ROWS() can report it.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            // The checks join matches only active checks rows; a review with none still appears,
            // with null ActionChecksString and ListPageChecksString.
            query.Append(@"
                            pssr.id AS Id,
                            pssr.uid AS Uid,
                            pssr.organisation_id AS OrganisationId,
                            pssr.site_id AS SiteId,
                            il.location_name AS SiteName,
                            pssr.location AS Location,
                            pssr.department_id AS DepartmentId,
                            d.name AS DepartmentName,
                            pssr.category_id AS CategoryId,
                            cc.name AS CategoryName,
                            pssr.moc_id AS MocId,
                            pssr.pssr_state AS PssrState,
                            pssr.pssr_state_type_id AS PssrStateTypeId,
                            pssr.created_on AS CreatedOn,
                            pssr.modified_on AS ModifiedOn,
                            pssr.created_by AS CreatedBy,
                            u.display_name AS CreatedByName,
                            pssr.modified_by AS ModifiedBy,
                            pssr.status AS Status,
                            psrc.action_checks AS ActionChecksString,
                            psrc.list_page_checks AS ListPageChecksString
                        FROM pre_startup_safety_reviews pssr
                        LEFT JOIN incident_locations il ON il.id = pssr.site_id
                        LEFT JOIN category_configurations cc ON cc.id = pssr.category_id    
                        LEFT JOIN users u ON u.id = pssr.created_by
                        LEFT JOIN departments d ON d.id = pssr.department_id
                        LEFT JOIN pre_startup_safety_review_checks psrc
                            ON psrc.pssr_id = pssr.id
                           AND psrc.status = @Status
                        WHERE pssr.organisation_id = @OrgId
                          AND pssr.status = @Status");

            // Filters must be appended after the base WHERE and before ORDER BY, because each one
            // begins with AND.
            AppendFilters(query, filter);

            // Column names and ASC/DESC cannot be bound as parameters, so they are inserted as
            // text; both come from the fixed switch in GetSortColumn and the two-way choice in
            // GetSortOrder.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // Uses MySQL's LIMIT offset, count form; @PageNumber holds the row offset computed
                // in BuildGetAllParameters, not the page number.
                query.Append(" LIMIT @PageNumber, @PageLimit;");
                query.Append(" SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendFilters(StringBuilder query, PreStartupSafetyReviewFilterParamDto filter)
        {
            // Each list filter is added only when its list is non-null and non-empty. Dapper
            // expands IN @Name into one parameter per element, so SiteIds [3,7] becomes a two-item
            // IN list.
            if (filter.SiteIds?.Any() == true)
                query.Append(" AND pssr.site_id IN @SiteIds");

            if (filter.DepartmentIds?.Any() == true)
                query.Append(" AND pssr.department_id IN @DepartmentIds");

            if (filter.InitiatedBy?.Any() == true)
                query.Append(" AND pssr.created_by IN @InitiatedBy");

            if (filter.PssrStateTypeIds?.Any() == true)
                query.Append(" AND pssr.pssr_state_type_id IN @PssrStateTypeIds");

            if (filter.CategoryIds?.Any() == true)
                query.Append(" AND pssr.category_id IN @CategoryIds");

            // DATE() drops the time part on both sides, so a ToDate of a given day includes rows
            // created at any time that day.
            if (filter.FromDate.HasValue)
                query.Append(" AND DATE(pssr.created_on) >= DATE(@FromDate)");

            if (filter.ToDate.HasValue)
                query.Append(" AND DATE(pssr.created_on) <= DATE(@ToDate)");

            // The term matches uid, site name, free-text location or creator name;
            // BuildGetAllParameters adds the % wrapping.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                query.Append(@"
                    AND (
                        pssr.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR pssr.location LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                    )");

            if (filter.PendingWithMeIds?.Any() == true)
                query.Append(" AND pssr.id IN @PendingWithMeIds");
        }

        /// <summary>
        /// Only "asc" in any letter case gives ASC; null, empty or any other value, "desc"
        /// included, gives DESC. Only the first SortingOrder entry is read.
        /// </summary>
        private static string GetSortOrder(PreStartupSafetyReviewFilterParamDto filter)
        {
            var sortOrder = filter.SortingOrder?.FirstOrDefault()?.ToLower();
            return sortOrder == "asc" ? "ASC" : "DESC";
        }

        /// <summary>
        /// Adds every parameter the built SQL may reference, whether or not the matching clause was
        /// appended. This keeps the names in step with AppendFilters and BuildGetAllQuery.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(int orgId, PreStartupSafetyReviewFilterParamDto filter)
        {
            var queryParameters = new DynamicParameters();

            queryParameters.Add("OrgId", orgId);
            queryParameters.Add("Status", RecordStatus.Active);

            queryParameters.Add("SiteIds", filter.SiteIds);
            queryParameters.Add("DepartmentIds", filter.DepartmentIds);
            queryParameters.Add("InitiatedBy", filter.InitiatedBy);
            queryParameters.Add("PssrStateTypeIds", filter.PssrStateTypeIds);
            queryParameters.Add("CategoryIds", filter.CategoryIds);

            queryParameters.Add("FromDate", filter.FromDate);
            queryParameters.Add("ToDate", filter.ToDate);

            // Trims the term and wraps it for a contains match: "  pump " becomes "%pump%".
            queryParameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            queryParameters.Add("PendingWithMeIds", filter.PendingWithMeIds);

            // Uses the same HasPaging test as the query builder, so @PageNumber and @PageLimit are
            // added exactly when the LIMIT clause exists.
            if (HasPaging(filter))
            {
                // Turns the 1-based page number into a row offset: page 3 with a limit of 20 gives
                // (3 - 1) * 20 = 40, so rows 41 to 60 are returned.
                int pageNumber = (filter.PageNumber.Value - 1) * filter.PageLimit.Value;
                queryParameters.Add("PageNumber", pageNumber);
                queryParameters.Add("PageLimit", filter.PageLimit);
            }

            return queryParameters;
        }

        /// <summary>
        /// Paging needs both values and a positive limit; a PageLimit of 0 or less returns all rows
        /// instead.
        /// </summary>
        private static bool HasPaging(PreStartupSafetyReviewFilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first SortingColumn entry, trimmed and lower-cased, to a column expression.
        /// "SiteName" becomes "sitename" and sorts by il.location_name; an empty, null or unknown
        /// name falls back to pssr.id.
        /// </summary>
        private static string GetSortColumn(PreStartupSafetyReviewFilterParamDto filter)
        {
            var spName = (filter.SortingColumn != null && filter.SortingColumn.Any())
                 ? filter.SortingColumn.FirstOrDefault() : string.Empty;

            // Normalize value
            spName = (spName ?? string.Empty).ToLower().Trim();

            switch (spName)
            {
                case "uid":
                    return "pssr.uid";

                case "site":
                case "sitename":
                    return "il.location_name";
                case "department":
                case "departmentname":
                    return "d.name";

                // The "status" key sorts by the workflow state column pssr_state, not by the
                // record status column.
                case "status":
                    return "pssr.pssr_state";

                case "createdon":
                    return "pssr.created_on";

                default:
                    return "pssr.id";
            }
        }

        public async Task<bool> SoftDeletePreStartupSafetyReviewByIdAsync(int orgId, int pssrId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // When a transaction is given the caller owns the connection, so it is neither
                // opened here nor closed in finally.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Because only active rows match, a repeated call changes nothing; the modified
                // time is stored in UTC.
                var updateSql = @"
                        UPDATE pre_startup_safety_reviews
                        SET
                            status = @InactiveStatus,
                            modified_on = @UtcNow,
                            modified_by = @CurrentUserId
                        WHERE organisation_id = @OrgId
                          AND id = @PssrId
                          AND status = @ActiveStatus;";

                var affectedRows = await _conn.ExecuteAsync(updateSql, new
                {
                    OrgId = orgId,
                    PssrId = pssrId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);

                // False when nothing changed: the id is missing, belongs to another organisation,
                // or was already deleted.
                return affectedRows > 0;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> SoftDeletePreStartupSafetyReviewChecksByPssrIdAsync(int pssrId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Deactivates every active checks row for the review and returns how many changed;
                // unlike the review delete, this statement has no organisation condition.
                var updateSql = @"
                            UPDATE pre_startup_safety_review_checks
                            SET
                                status = @InactiveStatus,
                                modified_on = @UtcNow,
                                modified_by = @CurrentUserId
                            WHERE pssr_id = @PssrId
                              AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(updateSql, new
                {
                    PssrId = pssrId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<List<string>> GetExistingPreStartupSafetyReviewUids(int orgId)
        {
            bool isOpened = false;
            try
            {

                // Only active reviews are returned, unlike GetExistingPSSRUidsAsync, which
                // includes soft-deleted ones.
                var getExistingPsrUidsSql = @"
                        SELECT uid 
                        FROM pre_startup_safety_reviews 
                        WHERE organisation_id = @OrgId 
                        AND status = @Status";

                isOpened = OpenConnection();

                return (await _conn.QueryAsync<string>(getExistingPsrUidsSql, new { OrgId = orgId, Status = RecordStatus.Active })).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public ShortCodeDTO GetPreStartupSafetyReviewShortCodesByOrgId(int organisationId, int siteId)
        {
            bool isOpened = false;

            try
            {
                var parameters = new { OrganisationId = organisationId, SiteId = siteId };

                isOpened = OpenConnection();

                // Fetches both short codes in one round trip using scalar subqueries; a code comes
                // back null when its id has no row. This method runs synchronously.
                var query = "SELECT " +
                            "(SELECT short_code FROM organisations WHERE id = @OrganisationId) AS OrganisationShortCode," +
                            "(SELECT short_code FROM incident_locations WHERE id = @SiteId) AS SiteShortCode";

                return _conn.QueryFirstOrDefault<ShortCodeDTO>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<int> GetPendingWithMePssrIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Passes the shared helper this module's table and column names, so the helper
                // runs against the review and checks tables.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "pre_startup_safety_reviews",
                    "pre_startup_safety_review_checks",
                    "pssr_id",
                    "pssr_state",
                    "pssr_state_type_id",
                    "category_id",
                    "created_by"
                );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromPssrV2ByIdAsync(int orgId, int pssrId)
        {
            bool isOpened = false;

            try
            {
                // Maps category_id onto CategoryTypeId; returns null when the review is missing,
                // inactive or in another organisation.
                var sql = @"
                    SELECT
                        category_id AS CategoryTypeId
                    FROM pre_startup_safety_reviews
                    WHERE organisation_id = @OrgId
                      AND id = @PssrId
                      AND status = @Status";
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(sql,
                    new { OrgId = orgId, PssrId = pssrId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<string> GetPreStartupSafetyReviewTransitionHistoryAsync(int pssrId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // transition_history is read from the active checks row, not from the review row;
                // returns null when no such row exists.
                var sql = @"
                        SELECT transition_history AS TransitionHistory
                        FROM pre_startup_safety_review_checks
                        WHERE pssr_id = @PssrId 
                        AND status = @Status
                        LIMIT 1;
                    ";

                return await _conn.QueryFirstOrDefaultAsync<string>(sql, new
                {
                    PssrId = pssrId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
