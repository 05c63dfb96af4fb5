/*
 * Reads and writes Safety Kaizen requests, their categories and site links, workflow statuses,
 * checks, approvers, history, attachments, reminders and dashboard counts in MySQL through Dapper.
 * Most methods follow one pattern: build parameterised SQL, call OpenConnection, run the statement
 * on the inherited _conn, and pass the returned flag to CloseConnection in a finally block. Some
 * methods skip OpenConnection and run on the connection as the caller left it, and several of
 * those take the caller's transaction so that a request, its checks and its site links can be
 * written as one unit. Reads are mostly limited to one organisation and to active rows, and
 * deletes are soft: they set the row status to Inactive. The paged request list relies on
 * SQL_CALC_FOUND_ROWS followed by FOUND_ROWS() on the same connection to report its total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Repository for the Safety Kaizen tables. It declares no fields of its own; every statement
    /// runs on _conn and uses OpenConnection and CloseConnection, all of which come from BaseRepo.
    /// </summary>
    public class SafetyKaizenRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors pass their argument straight to BaseRepo. The second lets a caller
        /// supply a connection it already holds, which the methods that take a transaction need,
        /// because an ADO.NET transaction belongs to the connection that started it.
        /// </summary>
        public SafetyKaizenRepo(string connectionString) : base(connectionString) { }
        public SafetyKaizenRepo(MySqlConnection conn) : base(conn) { }
        /// <summary>
        /// Returns the organisation's active workflow statuses in position order, or an empty list
        /// if it has none. ExcludeStatus is true only for a row whose position equals the
        /// PartiallyApproved value. For example, with statuses at positions 1 to 4, only the row at
        /// position 3 is flagged.
        /// </summary>
        public async Task<List<SafetyKaizenStatusDBO>> GetSafetyKaizenStatusesByOrgId(int orgId)
        {
            // The flag starts false outside the try block, so that if OpenConnection throws, the
            // finally block still has a value to pass to CloseConnection.
            bool isOpened = false;
            try
            {
                // PartiallyApproved is compared with the position column, not with the status id.
                // It therefore picks out whichever status sits at position 3 in this organisation,
                // whatever its name or id.
                var parms = new
                {
                    OrgId = orgId,
                    PartiallyApproved = 3,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var sql = @"
                                    SELECT
                                        id              AS Id,
                                        organisation_id AS OrganisationId,
                                        name            AS Name,
                                        past_tense_name  AS PastTenseName,
                                        status          AS Status,
                                        position        AS Position,
                                        created_on      AS CreatedOn,
                                        created_by      AS CreatedBy,
                                        modified_on     AS ModifiedOn,
                                        modified_by     AS ModifiedBy,
                                        CASE 
                                            WHEN position = @PartiallyApproved THEN TRUE 
                                                ELSE FALSE 
                                            END AS ExcludeStatus
                                    FROM safety_kaizen_organisation_statuses
                                    WHERE organisation_id = @OrgId
                                      AND status = @Status
                                    ORDER BY position ASC;";
                // Dapper fills SafetyKaizenStatusDBO by matching the SQL aliases to property
                // names. Renaming an alias without renaming the property leaves that property at
                // its default.
                var res = await _conn.QueryAsync<SafetyKaizenStatusDBO>(sql, parms);
                return res.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Unlike GetChecksBySafetyKaizenIds, which returns every active check row for many
        /// requests, this looks at a single request.
        /// </summary>
        public async Task<SafetyKaizenCheckDBO> GetChecksBySafetyKaizenId(int safetyKaizenId)
        {
            bool opened = false;

            try
            {
                opened = OpenConnection();
                var parms = new
                {
                    SafetyKaizenId = safetyKaizenId,
                    Status = RecordStatus.Active
                };

                // Only the newest active check row, the one with the highest id, is returned, or
                // null if the request has none.
                var sql = @"
                                SELECT * FROM safety_kaizen_checks
                                 WHERE safety_kaizen_id = @SafetyKaizenId AND status = @Status
                                 ORDER BY id DESC LIMIT 1;
                                ";

                // QueryFirstOrDefaultAsync returns null for a reference type when the query yields
                // no row. SELECT * has no aliases, so the columns map onto SafetyKaizenCheckDBO by
                // their own names.
                return await _conn.QueryFirstOrDefaultAsync<SafetyKaizenCheckDBO>(sql, parms);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// This maps client sort names, matched case-insensitively, to qualified columns. Unknown
        /// names return null, and the caller then skips that sort entry.
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            // The mapped values use the table aliases of GetSafetyKaizenRequestsPagedAsync (skr,
            // u, skc, d, il, mos), so they are valid only inside that query. Adding a sortable
            // field means adding both a key here and the matching join there. The dictionary is
            // rebuilt on every call.
            Dictionary<string, string> columnMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Uid", "skr.uid" },
                { "InitiatedByName", "u.display_name" },
                { "CategoryName", "skc.category_name" },
                { "Department", "d.name" },
                { "SiteName", "il.location_name" },
                { "CreatedOn", "skr.created_on" },
                { "SafetyKaizenStatusName", "mos.name" },
                { "Description", "skr.description" }
            };

            // Only the mapped column text ever reaches the ORDER BY string; the client's own text
            // never does. A null sortColumn makes ContainsKey throw ArgumentNullException rather
            // than return null.
            if (!columnMappings.ContainsKey(sortColumn))
                return null;

            return columnMappings[sortColumn];
        }
        public async Task<SafetyKaizenRequestsListDTO> GetSafetyKaizenRequestsPagedAsync(int orgId, SafetyKaizenFilterDTO filters)
        {
            StringBuilder sb = new StringBuilder();
            // SQL_CALC_FOUND_ROWS is added when either paging value is positive, so the
            // FOUND_ROWS() call below can report the total before LIMIT. LIMIT itself is added
            // further down only when both values are positive.
            if (filters.PageNumber > 0 || filters.PageLimit > 0)
                sb.Append("SELECT SQL_CALC_FOUND_ROWS ");
            else
                sb.Append("SELECT ");

            // All joins are LEFT JOINs, so a request whose user, department, category, site or
            // status row is missing is still listed, with nulls in the name columns. The site join
            // also requires the location to be active on both status and is_active. For an
            // inactive site, SiteName is null but the request still appears.
            sb.Append(@"skr.id AS Id, skr.uid AS Uid, 
                         skr.organisation_id AS OrganisationId, 
                         skr.site_id AS SiteId,
                         il.location_name AS SiteName,
                         skr.location AS Location, 
                         skr.department_id AS DepartmentId,
                         d.name AS DepartmentName, 
                         skr.category_id AS CategoryId, 
                         skc.category_name AS CategoryName,
                         d.name AS DepartmentName,
                         skr.initiated_by AS InitiatedBy, 
                         u.display_name AS InitiatedByName, 
                         skr.safety_kaizen_status_id AS SafetyKaizenStatusId,
                         mos.past_tense_name AS SafetyKaizenStatusPastTenseName,
                         mos.name AS SafetyKaizenStatusName, 
                         skr.created_on AS CreatedOn, 
                         skr.modified_on AS ModifiedOn,
                         skr.created_by AS CreatedBy, 
                         skr.modified_by AS ModifiedBy, 
                         skr.status AS Status,
                         skr.description AS Description
                         FROM safety_kaizen_requests skr
                         LEFT JOIN users u ON u.id = skr.initiated_by
                         LEFT JOIN departments d ON d.id = skr.department_id
                         LEFT JOIN safety_kaizen_categories skc ON skc.id = skr.category_id
                         LEFT JOIN incident_locations il ON il.id = skr.site_id AND
                            il.status = @Status AND il.is_active = @Status
                         LEFT JOIN safety_kaizen_organisation_statuses mos ON mos.id = skr.safety_kaizen_status_id ");

            // The approver join is needed only for the "pending with me" filter. It is added
            // before WHERE, and its matching conditions are appended further down under the same
            // test, so the two blocks must stay in step.
            if (filters.ShowPendingWithMe && filters.UserId != null)
            {
                // Being an INNER JOIN, this keeps only requests that have at least one approver
                // row. The conditions added further down narrow these rows to the current user's
                // unapproved ones, and each row that survives yields one result row.
                sb.Append(@"INNER JOIN safety_kaizen_approvers AS mp ON mp.safety_kaizen_id = skr.id AND mp.status = @Status ");
            }

            // Every list is scoped to the organisation and to active requests. This matters
            // because the database is shared between organisations.
            sb.Append(@"WHERE skr.organisation_id = @OrgId AND skr.status = @Status");

            // DynamicParameters is used so that each optional filter can add its own value only
            // when its condition is added to the SQL.
            var parms = new DynamicParameters();
            parms.Add("OrgId", orgId);
            parms.Add("Status", RecordStatus.Active);

            // Dapper expands a list bound to "IN @InitiatedBy" into one placeholder per element.
            // For example, [5, 8] becomes IN (@InitiatedBy1, @InitiatedBy2). The Any() check keeps
            // an empty list from adding the condition at all.
            if (filters.InitiatedBy != null && filters.InitiatedBy.Any())
            {
                sb.Append(" AND skr.initiated_by IN @InitiatedBy");
                parms.Add("InitiatedBy", filters.InitiatedBy);
            }

            // Department filter, with the same list expansion and the same rule that an empty list
            // means no filter.
            if (filters.DepartmentId != null && filters.DepartmentId.Any())
            {
                sb.Append(" AND skr.department_id IN @DepartmentId");
                parms.Add("DepartmentId", filters.DepartmentId);
            }

            // The filter named SafetyKaizenTypeId is applied to the request's category_id column.
            if (filters.SafetyKaizenTypeId != null && filters.SafetyKaizenTypeId.Any())
            {
                sb.Append(" AND skr.category_id IN @SafetyKaizenTypeId");
                parms.Add("SafetyKaizenTypeId", filters.SafetyKaizenTypeId);
            }

            // The date range is applied only when both ends are set. Both sides are compared by
            // calendar date, so ToDate includes the whole of that day.
            if (filters.FromDate != null && filters.FromDate != DateTime.MinValue && filters.ToDate != null && filters.ToDate != DateTime.MinValue)
            {
                sb.Append(" AND DATE(skr.created_on) >= DATE(@FromDate) AND DATE(skr.created_on) <= DATE(@ToDate)");
                // .Date drops the time part before binding. A FromDate of 14:30 on some day
                // therefore still includes that day's earlier rows, matching the DATE() comparison
                // in the SQL.
                parms.Add("FromDate", filters.FromDate.Value.Date);
                parms.Add("ToDate", filters.ToDate.Value.Date);
            }

            if (filters.SafetyKaizenStatusId != null && filters.SafetyKaizenStatusId.Any())
            {
                // This is bound as StatusId rather than Status, because @Status already holds the
                // active record status used by the WHERE clause and the site join.
                sb.Append(" AND skr.safety_kaizen_status_id IN @StatusId");
                parms.Add("StatusId", filters.SafetyKaizenStatusId);
            }

            if (filters.SiteIds != null && filters.SiteIds.Any())
            {
                // The site filter, like the others, is ANDed with the previous conditions. Filters
                // narrow the list and never widen it.
                sb.Append(" AND skr.site_id IN @SiteIds");
                parms.Add("SiteIds", filters.SiteIds);
            }
            // This test matches the one that added the approver join. If they differed, the SQL
            // would refer to alias mp without the join, or join without filtering.
            if (filters.ShowPendingWithMe && filters.UserId != null)
            {
                sb.Append(" AND mp.user_id = @UserId AND mp.is_approved = @IsApproved AND mp.status = @Status ");
                parms.Add("UserId", filters.UserId);
                parms.Add("IsApproved", false);
                // Re-adding Status replaces the earlier value with the same active value.
                parms.Add("Status", RecordStatus.Active);
            }

            //Search Term
            if (!string.IsNullOrWhiteSpace(filters.SearchTerm))
            {
                // The term is wrapped in % on each side, so it is a contains-match. Any % or _ the
                // user types is bound unchanged and therefore acts as a LIKE wildcard. A field
                // that is NULL, such as SiteName for an inactive site, never matches.
                sb.Append(" AND (");
                sb.Append("skr.uid LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sb.Append("u.display_name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sb.Append("skc.category_name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sb.Append("d.name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                // Creation dates are matched as text in the dd-Mon-yyyy form, so a search such as
                // "Mar-2024" matches by date.
                sb.Append("DATE_FORMAT(skr.created_on, '%d-%b-%Y') LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sb.Append("mos.name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sb.Append("il.location_name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sb.Append("skr.description LIKE CONCAT('%', @SearchTerm, '%')");
                sb.Append(")");

                // One parameter serves all eight LIKE comparisons.
                parms.Add("SearchTerm", filters.SearchTerm);
            }

            //sorting Filter
            if (filters.SortingColumn != null && filters.SortingOrder != null && filters.SortingColumn.Count > 0 && filters.SortingOrder.Count > 0)
            {
                // Clauses are collected first and joined afterwards, so that columns which fail to
                // map leave no stray comma.
                var orderClauses = new List<string>();
                for (int i = 0; i < filters.SortingColumn.Count; i++)
                {
                    var col = filters.SortingColumn[i];
                    // SortingOrder is indexed by the same position as SortingColumn, so it must
                    // have at least as many entries, or the indexer throws. ToUpper also throws on
                    // a null entry.
                    var order = filters.SortingOrder[i].ToUpper();
                    // For example, SortingColumn ["createdon", "Foo"] with SortingOrder ["desc",
                    // "asc"] gives only "skr.created_on DESC". The key lookup ignores case, and
                    // "Foo" has no mapping, so it is dropped.
                    var dbCol = ReturnDBColumnName(col);

                    if (!string.IsNullOrEmpty(dbCol))
                    {
                        // Only ASC and DESC are written into the SQL. Any other order text becomes
                        // ASC.
                        if (order != "ASC" && order != "DESC")
                            order = "ASC";

                        // The order was upper-cased above, so "desc" and "Desc" are both accepted
                        // as DESC.
                        orderClauses.Add($"{dbCol} {order}");
                    }
                }

                // If every requested column was unknown, the default newest-first order is used
                // instead of leaving ORDER BY empty.
                if (orderClauses.Count > 0)
                {
                    // Several clauses keep their given priority. For example, "u.display_name ASC,
                    // skr.created_on DESC" sorts by initiator and then newest first within each
                    // initiator.
                    sb.Append(" ORDER BY " + string.Join(", ", orderClauses));
                }
                else
                {
                    sb.Append(" ORDER BY skr.created_on DESC");
                }
            }
            else
            {
                // Newest requests come first whenever no usable sort was requested.
                sb.Append(" ORDER BY skr.created_on DESC");
            }

            //Pagination
            if (filters.PageNumber > 0 && filters.PageLimit > 0)
            {
                // LIMIT is added only when both values are positive. If just one is positive,
                // SQL_CALC_FOUND_ROWS is still present but every matching row is returned.
                sb.Append(" LIMIT @PageOffset, @PageLimit");
                // Page numbers start at 1, so the offset is (PageNumber - 1) * PageLimit. For
                // example, page 3 with 20 rows per page skips 40 rows and returns rows 41 to 60.
                int offset = (filters.PageNumber.Value - 1) * filters.PageLimit.Value;
                parms.Add("PageOffset", offset);
                // PageLimit is bound as the filter holds it. Both values were already checked as
                // positive above.
                parms.Add("PageLimit", filters.PageLimit);
            }

            // The connection is opened only after all the SQL and parameters are built, so
            // building the query never holds a connection.
            bool opened = false;
            try
            {
                opened = OpenConnection();
                // ToList on Dapper's buffered result means the list reader is fully consumed
                // before the next statement is sent on the same connection.
                List<CreateSafetyKaizenResponseDTO> safetyKaizenRequests = (await _conn.QueryAsync<CreateSafetyKaizenResponseDTO>(sb.ToString(), parms)).ToList();
                // FOUND_ROWS() reports the row count of the previous statement on this same
                // connection, so it must run straight after the list query and before any other
                // statement. When the list query used SQL_CALC_FOUND_ROWS it returns the total
                // that matched before LIMIT was applied, e.g. 57 matches shown ten per page still
                // gives 57.
                int recordCount = await _conn.ExecuteScalarAsync<int>("SELECT FOUND_ROWS();");
                // When neither paging value is positive, SQL_CALC_FOUND_ROWS is absent and there
                // is no LIMIT, so FOUND_ROWS() counts the rows just returned and TotalRecords
                // equals the list's own length.
                return new SafetyKaizenRequestsListDTO()
                {
                    SafetyKaizenRequestList = safetyKaizenRequests,
                    TotalRecords = recordCount
                };
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Returns the active approver rows of every given request in one round trip, with the
        /// user's display name and the role name joined in. Both joins are LEFT JOINs, so a missing
        /// user or role leaves its name null. No ORDER BY is given, so any grouping by request has
        /// to use SafetyKaizenId.
        /// </summary>
        public async Task<List<SafetyKaizenApproverDBO>> GetApproversBySafetyKaizenIds(List<int> safetyKaizenIds, int orgId)
        {
            var sql = @"SELECT
                                    ska.safety_kaizen_id AS SafetyKaizenId,
                                    ska.mimeto_role_id AS MimetoRoleId,
                                    ska.user_id AS UserId,
                                    ska.safety_kaizen_status_id AS SafetyKaizenStatusId,
                                    ska.level_of_approver AS ApproverLevel,
                                    ska.sequence AS Sequence,
                                    ska.action_date AS ActionDate,
                                    ska.is_approved AS IsApproved,
                                    ska.status AS Status,
                                    u.display_name AS UserName,
                                    ar.name AS MimetoRoleName
                                FROM safety_kaizen_approvers AS ska
                                LEFT JOIN users AS u ON u.id = ska.user_id
                                LEFT JOIN mimeto_roles AS ar ON ar.id = ska.mimeto_role_id
                                WHERE ska.safety_kaizen_id IN @SafetyKaizenIds AND ska.status = @Status";

            // The caller must already have opened the connection, because this method does not
            // open it. A null id list cannot be expanded by Dapper.
            var result = await _conn.QueryAsync<SafetyKaizenApproverDBO>(sql, new { SafetyKaizenIds = safetyKaizenIds, Status = RecordStatus.Active });

            return result.ToList();
        }
        /// <summary>
        /// Returns every active check row of each given request, not just the newest, which is what
        /// the single-request GetChecksBySafetyKaizenId does. Checks stays as the raw stored text.
        /// There is no OpenConnection call, so the statement runs on _conn in whatever state the
        /// caller left it.
        /// </summary>
        public async Task<List<SafetyKaizenCheckDBO>> GetChecksBySafetyKaizenIds(List<int> safetyKaizenIds)
        {
            var sql = @"SELECT
                                    id AS Id,
                                    safety_kaizen_id AS SafetyKaizenId,
                                    checks AS Checks,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    status AS Status
                                FROM safety_kaizen_checks
                                WHERE safety_kaizen_id IN @SafetyKaizenIds AND status = @Status";

            var result = await _conn.QueryAsync<SafetyKaizenCheckDBO>(sql, new { SafetyKaizenIds = safetyKaizenIds, Status = RecordStatus.Active });

            return result.ToList();
        }
        /// <summary>
        /// There is no OpenConnection call here either. An empty or unmatched id list gives an
        /// empty dictionary.
        /// </summary>
        public async Task<Dictionary<int, string>> GetUserNamesByIds(List<int> userIds)
        {
            // Ids that do not exist are simply missing from the dictionary. ToDictionary would
            // throw on duplicate ids, but users.id is looked up by id, so each appears once.
            var rows = await _conn.QueryAsync(
                "SELECT id, display_name FROM users WHERE id IN @UserIds",
                new { UserIds = userIds });

            // A user with a NULL display_name is still included, with a null value.
            return rows.ToDictionary(r => (int)r.id, r => (string)r.display_name);
        }

        /// <summary>
        /// Returns every active supported check type. The table has no organisation column in this
        /// query, so the result is the same for every organisation. config_schema is returned as
        /// raw text in ConfigSchemaString.
        /// </summary>
        public async Task<List<SafetyKaizenCheckDTO>> GetAllCheckTypes()
        {
            bool isOpened = false;
            try
            {
                // The enum is cast to int here, while other methods pass it directly. Dapper binds
                // an enum as its underlying integer, so both forms send the same value.
                var parms = new { Status = (int)RecordStatus.Active };
                isOpened = OpenConnection();
                var sql = @"
                                SELECT 
                                    id AS Id,
                                    name AS Name,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    config_schema AS ConfigSchemaString,
                                    status AS Status
                                FROM checks_types_supported
                                WHERE status = @Status";
                var check = await _conn.QueryAsync<SafetyKaizenCheckDTO>(sql, parms);
                return check.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// QueryFirstOrDefault&lt;string&gt; reads the first column of the first row. Here the
        /// active test is the literal 1 in the SQL, not a bound RecordStatus value.
        /// </summary>
        public string GetCategoryName(int orgId, int categoryId)
        {
            var parms = new { OrgId = orgId, CategoryId = categoryId };

            // This is synchronous and runs on the connection as it is. It returns null when the
            // category is missing, inactive, or belongs to another organisation.
            return _conn.QueryFirstOrDefault<string>(@"
                                SELECT category_name
                                  FROM safety_kaizen_categories
                                 WHERE organisation_id = @OrgId
                                   AND id              = @CategoryId
                                   AND status          = 1;", parms);
        }
        /// <summary>
        /// This is the status counterpart of GetCategoryName. It is synchronous, does not call
        /// OpenConnection, returns the name column rather than the past-tense name, and returns
        /// null when the status is missing, inactive or in another organisation.
        /// </summary>
        public string GetStatusName(int orgId, int statusId)
        {
            var parms = new { OrgId = orgId, StatusId = statusId };

            return _conn.QueryFirstOrDefault<string>(@"
                                SELECT name
                                  FROM safety_kaizen_organisation_statuses
                                 WHERE organisation_id = @OrgId
                                   AND id              = @StatusId
                                   AND status          = 1;", parms);
        }
        public async Task<int> CreateSafetyKaizenRequest(
            SafetyKaizenRequestDBO dto,
            IDbTransaction tx)
        {
            // The new request id is read in the same batch as the insert, inside the caller's
            // transaction.
            return await _conn.ExecuteScalarAsync<int>(@"
                                INSERT INTO safety_kaizen_requests
                                  (uid, organisation_id, site_id, location, department_id,
                                   category_id, initiated_by, safety_kaizen_status_id,
                                   created_by, modified_by, status, due_date, created_on, description)
                                VALUES
                                  (@Uid, @OrganisationId, @SiteId, @Location, @DepartmentId,
                                   @CategoryId, @InitiatedBy, @SafetyKaizenStatusId,
                                   @CreatedBy, @ModifiedBy, @Status, @DueDate, @CreatedOn, @Description);
                                SELECT LAST_INSERT_ID();", dto, tx);
        }
        /// <summary>
        /// Writes one check row in the caller's transaction. created_on and modified_on are not
        /// listed, so those columns get whatever default the table defines. Checks is stored as
        /// given, and GetSafetyKaizenChecksBySafetyKaizenId later parses it with JToken.Parse, so
        /// it should hold JSON text, blank text or "null".
        /// </summary>
        public async Task InsertSafetyKaizenChecks(
            SafetyKaizenCheckDBO dto,
            IDbTransaction tx)
        {
            await _conn.ExecuteAsync(@"
                                INSERT INTO safety_kaizen_checks
                                  (safety_kaizen_id, checks, created_by, modified_by, status)
                                VALUES
                                  (@SafetyKaizenId, @Checks, @CreatedBy, @ModifiedBy, @Status);", dto, tx);
        }
        /// <summary>
        /// True only for a request that exists, belongs to the organisation and is active. A
        /// soft-deleted request or one from another organisation reads as not existing.
        /// </summary>
        public bool SafetyKaizenRequestExists(int safetyKaizenId, int organisationId)
        {
            bool opened = false;

            try
            {
                var parameters = new
                {
                    SafetyKaizenId = safetyKaizenId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                opened = OpenConnection();

                // LIMIT 1 lets the database stop at the first match, and the scalar read needs
                // only one row.
                const string existsQuery = @"
                               SELECT 1 
                               FROM safety_kaizen_requests
                               WHERE id = @SafetyKaizenId 
                               AND organisation_id = @OrganisationId 
                               AND status = @Status 
                               LIMIT 1";

                // SELECT 1 yields 1 when a row exists and no row otherwise, which reads as null.
                // HasValue therefore becomes the existence test.
                return _conn.ExecuteScalar<int?>(existsQuery, parameters).HasValue;
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Checks that a history row with this id is active and points at the given request through
        /// entity_id. entity_type is not part of the test.
        /// </summary>
        public bool SafetyKaizenHistoryExists(int safetyKaizenHistoryId, int safetyKaizenId)
        {
            bool opened = false;
            try
            {
                var parameters = new
                {
                    SafetyKaizenHistoryId = safetyKaizenHistoryId,
                    SafetyKaizenId = safetyKaizenId,
                    Status = RecordStatus.Active
                };

                opened = OpenConnection();

                const string existsQuery = @"
                               SELECT 1 
                               FROM safety_kaizen_history 
                               WHERE id = @SafetyKaizenHistoryId 
                               AND entity_id = @SafetyKaizenId 
                               AND status = @Status 
                               LIMIT 1";

                // The same HasValue test as SafetyKaizenRequestExists: no row reads as null, which
                // means false.
                return _conn.ExecuteScalar<int?>(existsQuery, parameters).HasValue;
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Inserts one attachments row per list item and returns the total number of rows inserted.
        /// An empty list runs no statement and returns 0. Three attachments that each insert one
        /// row return 3.
        /// </summary>
        public int InsertSafetyKaizenHistoryAttachments(List<SafetyKaizenHistoryAttachmentDBO> attachments)
        {
            bool opened = false;
            MySqlCommand cmd = null;
            int affectedRecords = 0;
            try
            {
                opened = OpenConnection();
                // The command is created without a connection, which is assigned inside the loop
                // before each execution.
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO attachments(entity_type,entity_id,attachment_type,path,created,created_by,file_name)
                                     VALUES(@EntityType,@EntityId,@AttachmentType,@Path,@Created,@CreatedBy,@FileName);";

                // One command is reused for every attachment. Parameters are cleared before each
                // row so that names are not bound twice. The rows are not in a transaction, so an
                // exception partway through leaves the earlier rows stored.
                for (int i = 0; i < attachments.Count; i++)
                {
                    cmd.Parameters.Clear();
                    // EntityType must have a value, or .Value throws before the row is written.
                    cmd.Parameters.AddWithValue("EntityType", attachments[i].EntityType.Value);
                    cmd.Parameters.AddWithValue("EntityId", attachments[i].EntityId);
                    // The DBO's AttachmentTypeName goes into the attachment_type column, and
                    // GetSafetyKaizenHistoryAttachments reads it back into the same property.
                    cmd.Parameters.AddWithValue("AttachmentType", attachments[i].AttachmentTypeName);
                    cmd.Parameters.AddWithValue("Path", attachments[i].Path);
                    cmd.Parameters.AddWithValue("Created", attachments[i].Created);
                    cmd.Parameters.AddWithValue("CreatedBy", attachments[i].CreatedBy);
                    cmd.Parameters.AddWithValue("FileName", attachments[i].FileName);
                    cmd.Connection = _conn;
                    // ExecuteNonQuery returns the rows affected by this single-row INSERT,
                    // normally 1, and the total is summed across the loop.
                    affectedRecords += cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(opened);
            }

            return affectedRecords;
        }
        /// <summary>
        /// Inserts a category and returns its new id. The caller's object is changed before the
        /// insert: its audit fields are filled here. ConfigurationJson is written to the
        /// configuration column, and the transaction must belong to this repository's connection.
        /// </summary>
        public int InsertSafetyKaizenCategory(SafetyKaizenCategoryDBO category, MySqlTransaction transaction)
        {
            bool opened = false;

            try
            {
                // The audit fields are set on the caller's object before the insert, so the caller
                // sees the same CreatedOn and ModifiedOn that were stored.
                category.CreatedOn = DateTime.UtcNow;
                category.ModifiedOn = category.CreatedOn;
                category.ModifiedOn = category.CreatedOn;
                // The creator is also recorded as the last modifier, so a new row never has an
                // empty modified_by.
                category.ModifiedBy = category.CreatedBy;

                // The connection is opened only after the audit fields are set, so those
                // assignments cannot leave a connection open if they throw.
                opened = OpenConnection();

                var sql = @"INSERT INTO safety_kaizen_categories 
                        (category_name, organisation_id, configuration, status, created_on, 
                        created_by, short_code, modified_by, modified_on)
                         VALUES 
                        (@CategoryName, @OrganisationId, @ConfigurationJson, @Status, @CreatedOn, 
                        @CreatedBy, @ShortCode, @ModifiedBy, @ModifiedOn);
                         SELECT LAST_INSERT_ID();";

                // The INSERT and LAST_INSERT_ID() run as one batch on the same connection, so the
                // returned id is the new category's id.
                return _conn.ExecuteScalar<int>(sql, category, transaction);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        public bool InsertSafetyKaizenSiteCategories(List<SafetyKaizenSiteCategoryDBO> siteMappings, MySqlTransaction transaction)
        {
            bool opened = false;
            try
            {
                opened = OpenConnection();

                // INSERT ... SELECT takes organisation_id from the category row itself, so the
                // caller cannot pass a mismatched organisation. module_type_id receives the
                // category id, and module_id comes from the module named by @ModuleName. If no
                // such module row exists, the subquery yields NULL for module_id.
                var sql = @"
                    INSERT INTO site_module_association
                        (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT
                        c.organisation_id,
                        @SiteId,
                        (SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1),
                        @CategoryId,
                        @Status,
                        @CreatedOn
                    FROM safety_kaizen_categories c
                    WHERE c.id = @CategoryId;";

                // Dapper runs the insert once for each mapping and sums the affected rows. The
                // result is true only if every mapping inserted exactly one row. A mapping whose
                // category id does not exist inserts nothing, and an empty list gives 0 == 0,
                // which is true.
                return _conn.Execute(sql, siteMappings.Select(x => new
                {
                    CategoryId = x.CategoryId,
                    SiteId = x.SiteId,
                    Status = x.Status,
                    CreatedOn = x.CreatedOn,
                    ModuleName = "Safety Kaizen"
                }), transaction) == siteMappings.Count;
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Returns the names of the given sites that are active in the organisation. An empty
        /// siteIds list matches nothing and gives an empty string. Both the status and is_active
        /// columns are compared with the same Status value.
        /// </summary>
        public string GetSiteNames(int organisationId, List<int> siteIds)
        {
            bool opened = false;
            try
            {
                var param = new
                {
                    SiteIds = siteIds,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                opened = OpenConnection();

                IEnumerable<string> result = _conn.Query<string>(@"SELECT location_name 
                                 FROM incident_locations 
                                 WHERE id IN @SiteIds
                                 AND organisation_id = @OrganisationId
                                 AND is_active = @Status
                                 AND status = @Status", param);

                // Names are joined as "A, B". No matches gives an empty string, and the order is
                // the order in which the database returns the rows.
                return string.Join(", ", result);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Looks up a category id by exact name within the organisation. The name is compared as
        /// stored, with no trimming or lower-casing, unlike IsSafetyKaizenCategoryNameDuplicate.
        /// ExecuteScalar&lt;int?&gt; yields null when no active category has that name.
        /// </summary>
        public int? GetSafetyKaizenCategoryIdByOrgIdAndName(int orgId, string categoryName)
        {
            bool opened = false;

            // The id is declared outside the try block so that it can be returned after the
            // finally block has closed the connection.
            int? id;

            try
            {
                var param = new
                {
                    OrgId = orgId,
                    CategoryName = categoryName,
                    Status = RecordStatus.Active
                };

                opened = OpenConnection();

                id = _conn.ExecuteScalar<int?>(@"SELECT id FROM safety_kaizen_categories
                         WHERE organisation_id = @OrgId AND category_name = @CategoryName 
                        AND status = @Status
                         LIMIT 1", param);
            }
            finally
            {
                CloseConnection(opened);
            }

            return id;
        }
        /// <summary>
        /// Runs the same query as GetAllCheckTypes but maps the rows to CheckTypesDTO instead of
        /// SafetyKaizenCheckDTO.
        /// </summary>
        public async Task<List<CheckTypesDTO>> GetAllChecksType()
        {
            bool isOpened = false;
            try
            {
                var parms = new { Status = (int)RecordStatus.Active };
                isOpened = OpenConnection();
                var sql = @"
                    SELECT 
                        id AS Id,
                        name AS Name,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        config_schema AS ConfigSchemaString,
                        status AS Status
                    FROM checks_types_supported
                    WHERE status = @Status";
                var check = await _conn.QueryAsync<CheckTypesDTO>(sql, parms);
                return check.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts one workflow status row for the organisation from an enum value. For example,
        /// Open is stored with name "Open", past-tense name "Opened" and position (int)Open. There
        /// is no OpenConnection call, so the connection must be usable as the caller left it.
        /// </summary>
        public async Task InsertSafetyKaizenStatusAsync(int orgId, SafetyKaizenStatusEnum status)
        {
            // For an enum, ToString gives the member name, for example "Validated". A value with
            // no named member gives its number as text.
            var name = status.ToString();
            var pastTense = "";
            // The enum's numeric value becomes the stored position. Position is what the list
            // ordering and the position lookup rely on.
            var position = (int)status;

            // Past-tense labels are set for Draft, Open, Validated and Rejected. Any other status
            // reuses its own enum name.
            switch (status)
            {
                case SafetyKaizenStatusEnum.Draft:
                    pastTense = "Draft";
                    break;

                case SafetyKaizenStatusEnum.Open:
                    pastTense = "Opened";
                    break;

                case SafetyKaizenStatusEnum.Validated:
                    pastTense = "Validated";
                    break;

                case SafetyKaizenStatusEnum.Rejected:
                    pastTense = "Rejected";
                    break;

                default:
                    pastTense = name;
                    break;
            }

            // Status is the literal 1. CreatedOn and ModifiedOn come from two separate
            // DateTime.UtcNow reads, so they can differ by a few ticks.
            var audit = new
            {
                OrgId = orgId,
                PastTenseName = pastTense,
                Name = name,
                Position = position,
                Status = 1,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow
            };

            // created_by and modified_by are filled with the id of the first user whose display
            // name is 'System User'. If there is no such user, both subqueries give NULL.
            await _conn.ExecuteAsync(@"
                            INSERT INTO safety_kaizen_organisation_statuses
                            (organisation_id, past_tense_name, name, position, status, created_by, 
                            modified_by, created_on, modified_on) 
                            VALUES 
                            (@OrgId, @PastTenseName, @Name, @Position, @Status, 
                            (SELECT id FROM users WHERE display_name = 'System User' LIMIT 1), 
                            (SELECT id FROM users WHERE display_name = 'System User' LIMIT 1), 
                            @CreatedOn, @ModifiedOn);", audit);
        }
        /// <summary>
        /// Returns one active request of the organisation with its joined names, or null. Unlike
        /// the paged list, the site join here has no active filter, so the name of an inactive site
        /// still appears. DueDate is included here but not in the list query.
        /// </summary>
        public async Task<SafetyKaizenDBO> GetSafetyKaizenRequestById(int orgId, int safetyKaizenId)
        {
            bool isOpened = false;

            try
            {
                var parms = new
                {
                    SafetyKaizenId = safetyKaizenId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();

                var sql = @"
                            SELECT 
                                skr.id AS Id,
                                skr.uid AS Uid,
                                skr.organisation_id AS OrganisationId,
                                skr.site_id AS SiteId,
                                skr.location AS Location,
                                skr.department_id AS DepartmentId,
                                skr.category_id AS CategoryId,
                                skr.initiated_by AS InitiatedBy,
                                skr.safety_kaizen_status_id AS SafetyKaizenStatusId,
                                skr.created_on AS CreatedOn,
                                skr.modified_on AS ModifiedOn, 
                                skr.created_by AS CreatedBy,
                                skr.modified_by AS ModifiedBy,
                                skr.status AS Status,
                                skr.due_date AS DueDate,
                                u.display_name AS InitiatedByName,
                                skc.category_name AS CategoryName,
                                d.name AS DepartmentName,
                                l.location_name AS SiteName,
                                skr.description AS Description
                            FROM safety_kaizen_requests skr
                            LEFT JOIN users u ON skr.initiated_by = u.id
                            LEFT JOIN safety_kaizen_categories skc ON skr.category_id = skc.id
                            LEFT JOIN departments d ON skr.department_id = d.id
                            LEFT JOIN incident_locations l ON skr.site_id = l.id
                            WHERE skr.id = @SafetyKaizenId AND skr.organisation_id = @OrgId AND skr.status = @Status;
                        ";
                // If the id exists but belongs to another organisation or is inactive, the result
                // is null, the same as for a missing id.
                return await _conn.QueryFirstOrDefaultAsync<SafetyKaizenDBO>(sql, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns every check row of a request with its Checks text parsed into a JToken, so
        /// callers receive structured JSON rather than a string.
        /// </summary>
        public async Task<List<SafetyKaizenCheckResponseDTO>> GetSafetyKaizenChecksBySafetyKaizenId(int safetyKaizenId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var sql = @"
                        SELECT 
                            id AS Id,
                            safety_kaizen_id AS SafetyKaizenId,
                            checks AS Checks,
                            created_on AS CreatedOn,
                            modified_on AS ModifiedOn,
                            created_by AS CreatedBy,
                            modified_by AS ModifiedBy,
                            status AS Status
                        FROM safety_kaizen_checks
                        WHERE safety_kaizen_id = @safetyKaizenId;
                    ";

                // This query has no status filter, so inactive check rows are returned too, unlike
                // the other check lookups.
                var param = new { safetyKaizenId = safetyKaizenId };

                // Parsing runs inside the try block, so a JSON error thrown by JToken.Parse still
                // passes through the finally block and closes the connection.
                var result = await _conn.QueryAsync<SafetyKaizenCheckDBO>(sql, param);

                // Checks JSON is parsed into a token. Empty or whitespace text and the literal
                // text "null" become null instead of being parsed, but any other malformed JSON
                // throws from JToken.Parse.
                return result.ToList().Select(item => new SafetyKaizenCheckResponseDTO
                {
                    Id = item.Id,
                    SafetyKaizenId = item.SafetyKaizenId,
                    Checks = !string.IsNullOrWhiteSpace(item.Checks) && item.Checks != "null"
                            ? JToken.Parse(item.Checks)
                            : null,
                    CreatedOn = item.CreatedOn,
                    ModifiedOn = item.ModifiedOn,
                    CreatedBy = item.CreatedBy,
                    ModifiedBy = item.ModifiedBy,
                    Status = item.Status
                }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Soft-deletes every site link of a category for the Safety Kaizen module by setting the
        /// links inactive and stamping updated_on. The match has no organisation or current-status
        /// test. It runs in the caller's transaction on the connection as it is, since there is no
        /// OpenConnection call.
        /// </summary>
        public bool DeleteSafetyKaizenSiteMappings(int categoryId, MySqlTransaction transaction)
        {
            var param = new
            {
                CategoryId = categoryId,
                Status = RecordStatus.Inactive,
                UpdatedOn = DateTime.UtcNow,
                ModuleName = "Safety Kaizen"
            };

            int rows = _conn.Execute(@"UPDATE site_module_association
                             SET status = @Status,
                                 updated_on = @UpdatedOn
                             WHERE module_type_id = @CategoryId
                               AND module_id = (SELECT id FROM mimeto_modules 
                                WHERE name = @ModuleName LIMIT 1);", param, transaction);

            // Execute never returns a negative count, so this result is always true, including
            // when no mapping matched.
            return rows >= 0;
        }
        /// <summary>
        /// Returns one active category of the organisation, including ShortCode, or null.
        /// </summary>
        public async Task<SafetyKaizenCategoryDBO> GetSafetyKaizenCategoryById(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                var param = new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var row = await _conn.QueryFirstOrDefaultAsync<SafetyKaizenCategoryDBO>(
                    @"SELECT id AS Id, category_name AS CategoryName, 
                                organisation_id AS OrganisationId,
                                configuration AS ConfigurationJson, status AS Status,
                                created_by AS CreatedBy, created_on AS CreatedOn,
                                modified_by AS ModifiedBy, modified_on AS ModifiedOn, short_code AS ShortCode
                         FROM safety_kaizen_categories
                         WHERE id = @CategoryId AND organisation_id = @OrgId AND status = @Status",
                    param);

                // The JSON text is copied into Configuration only when it is present.
                // ConfigurationJson is kept here, unlike in the list method.
                if (row != null && !string.IsNullOrWhiteSpace(row.ConfigurationJson))
                {
                    row.Configuration = row.ConfigurationJson;
                }

                return row;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Updates the editable category fields and returns whether a row matched. ModifiedOn and
        /// ModifiedBy are taken from the caller's object, which unlike UpdateSafetyKaizenRequest
        /// this method does not stamp itself.
        /// </summary>
        public bool UpdateSafetyKaizenCategory(SafetyKaizenCategoryDBO category, MySqlTransaction transaction)
        {
            bool opened = false;
            try
            {
                opened = OpenConnection();
                const string sql = @"
                    UPDATE safety_kaizen_categories
                    SET 
                        category_name = @CategoryName,
                        configuration = @ConfigurationJson,
                         short_code = @ShortCode,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE 
                        id = @Id AND 
                        organisation_id = @OrganisationId AND 
                        status = @Status";
                // CreatedOn and CreatedBy are not updated. The row must still be active and in the
                // same organisation for the update to count.
                int rowsAffected = _conn.Execute(sql, new
                {
                    category.Id,
                    category.CategoryName,
                    category.ConfigurationJson,
                    category.ModifiedBy,
                    category.ModifiedOn,
                    category.OrganisationId,
                    Status = RecordStatus.Active,
                    category.ShortCode
                }, transaction);
                return rowsAffected > 0;
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Returns a category's active site links for the Safety Kaizen module, with updated_on
        /// reported as ModifiedOn. There is no organisation filter; the category id alone selects
        /// the links.
        /// </summary>
        public async Task<List<SafetyKaizenSiteCategoryDBO>> GetSitesByCategoryId(int categoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    CategoryId = categoryId,
                    Status = RecordStatus.Active,
                    ModuleName = "Safety Kaizen"
                };
                var sql = @"
                    SELECT 
                        module_type_id AS CategoryId,
                        site_id AS SiteId,
                        created_on AS CreatedOn,
                        updated_on AS ModifiedOn,
                        status AS Status
                    FROM site_module_association
                    WHERE module_type_id = @CategoryId
                      AND module_id = (SELECT id FROM mimeto_modules 
                      WHERE name = @ModuleName LIMIT 1)
                      AND status = @Status";

                // ConfigureAwait(false) resumes without the captured context. The finally block
                // and ToList do not depend on that context.
                var result = await _conn.QueryAsync<SafetyKaizenSiteCategoryDBO>(sql, param).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds a list query and a count query side by side from the same filter, runs both on
        /// one connection, and returns the page with the total. Each WHERE condition must be
        /// appended to both builders, or TotalCount stops agreeing with the rows it describes.
        /// </summary>
        public async Task<SafetyKaizenCategoryListResult> GetAllSafetyKaizenCategories(
                int orgId,
                SafetyKaizenCategoryFilterDTO filter
            )
        {
            bool isOpened = false;
            try
            {
                var sql = new StringBuilder();
                var countQuery = new StringBuilder();
                // The LEFT JOIN to site links keeps categories that have no site link; those rows
                // pass through the "sksc.status IS NULL" branch. DISTINCT and COUNT(DISTINCT) stop
                // a category linked to several sites from being listed or counted more than once.
                sql.Append(
                    @"SELECT DISTINCT 
                          skc.id AS Id,
                          skc.category_name AS CategoryName,
                          skc.organisation_id AS OrganisationId,
                          skc.configuration AS ConfigurationJson,
                          skc.status AS Status,
                          skc.created_on AS CreatedOn,
                          skc.created_by AS CreatedBy,
                          skc.modified_on AS ModifiedOn,
                          skc.modified_by AS ModifiedBy
                        FROM safety_kaizen_categories skc
                        LEFT JOIN site_module_association sksc 
                            ON sksc.module_type_id = skc.id
                            AND sksc.module_id = (SELECT id FROM mimeto_modules 
                                WHERE name = @ModuleName LIMIT 1)
                            AND sksc.organisation_id = skc.organisation_id
                       WHERE skc.organisation_id = @OrgId 
                         AND skc.status = @Status
                         AND (sksc.status = @Status OR sksc.status IS NULL)");
                // The count query has no ORDER BY or LIMIT, so it counts every matching category,
                // not only the current page.
                countQuery.Append(
                @"SELECT COUNT(DISTINCT skc.id) 
                        FROM safety_kaizen_categories skc
                        LEFT JOIN site_module_association sksc 
                            ON sksc.module_type_id = skc.id
                            AND sksc.module_id = (SELECT id FROM mimeto_modules 
                                WHERE name = @ModuleName LIMIT 1)
                            AND sksc.organisation_id = skc.organisation_id
                        WHERE skc.organisation_id = @OrgId 
                            AND skc.status = @Status
                            AND (sksc.status = @Status OR sksc.status IS NULL)");

                var parameters = new DynamicParameters();
                parameters.Add("OrgId", orgId);
                parameters.Add("Status", RecordStatus.Active);
                parameters.Add("ModuleName", "Safety Kaizen");

                // Filter by search term
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    sql.Append(" AND (skc.category_name LIKE @SearchPattern");
                    sql.Append(" OR DATE_FORMAT(skc.created_on, '%d-%b-%Y') LIKE @SearchPattern");
                    sql.Append(" OR DATE_FORMAT(skc.modified_on, '%d-%b-%Y') LIKE @SearchPattern)");

                    countQuery.Append(" AND (skc.category_name LIKE @SearchPattern");
                    countQuery.Append(" OR DATE_FORMAT(skc.created_on, '%d-%b-%Y') LIKE @SearchPattern");
                    countQuery.Append(" OR DATE_FORMAT(skc.modified_on, '%d-%b-%Y') LIKE @SearchPattern)");

                    // Here the wildcards are added in C#. For example, "slip" is bound as
                    // "%slip%". As in the request list, any % or _ in the term acts as a wildcard.
                    parameters.Add("SearchPattern", $"%{filter.SearchTerm}%");
                }

                // Filter by SiteId
                if (filter.SiteId != null && filter.SiteId.Any())
                {
                    // Filtering on sksc.site_id drops categories that have no site link, because
                    // NULL never matches IN.
                    sql.Append(" AND sksc.site_id IN @SiteIds");
                    countQuery.Append(" AND sksc.site_id IN @SiteIds");
                    parameters.Add("SiteIds", filter.SiteId);
                }

                // Sorting
                if (filter.SortingColumn != null && filter.SortingColumn.Count > 0 &&
                    filter.SortingOrder != null && filter.SortingOrder.Count > 0)
                {
                    // For example, SortingColumn ["skc.created_on", "1bad"] with SortingOrder
                    // ["DESC"] gives "ORDER BY skc.created_on DESC, skc.category_name asc". The
                    // second name starts with a digit and fails the pattern, and it has no order
                    // entry, so it gets "asc".
                    sql.Append(" ORDER BY ");
                    for (int i = 0; i < filter.SortingColumn.Count; i++)
                    {
                        var col = filter.SortingColumn[i];
                        // Sort columns are not mapped here. Any name matching the identifier
                        // pattern, which may include a table prefix with a dot, is written
                        // straight into ORDER BY. Anything else, including null, falls back to
                        // skc.category_name.
                        if (col == null || !Regex.IsMatch(col, @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                            col = "skc.category_name";
                        // A sort column with no matching order entry defaults to ascending, and an
                        // order other than asc or desc, in any case, also becomes asc.
                        var order = i < filter.SortingOrder.Count ? filter.SortingOrder[i] : "asc";
                        if (!"asc".Equals(order, StringComparison.OrdinalIgnoreCase) && !"desc".Equals(order, StringComparison.OrdinalIgnoreCase))
                            order = "asc";
                        // An accepted order is written with the caller's own casing, for example
                        // "Desc". MySQL reads it the same as DESC.
                        sql.Append($"{col} {order}");
                        if (i < filter.SortingColumn.Count - 1) sql.Append(", ");
                    }
                }
                else
                {
                    sql.Append(" ORDER BY skc.category_name ASC");
                }

                // Pagination
                if (filter.PageNumber > 0 && filter.PageSize > 0)
                {
                    // The count query gets no LIMIT, so paging changes only the list.
                    sql.Append(" LIMIT @Offset, @PageSize");
                    // The offset is (PageNumber - 1) * PageSize. For example, page 2 with 25 rows
                    // per page gives offset 25.
                    parameters.Add("Offset", (filter.PageNumber - 1) * filter.PageSize);
                    parameters.Add("PageSize", filter.PageSize);
                }

                isOpened = OpenConnection();

                // The list runs first, then the count, both on the connection opened just above.
                var categories = await _conn.QueryAsync<SafetyKaizenCategoryDBO>(sql.ToString(), parameters);
                var result = categories.ToList();

                // The raw JSON column is moved into Configuration and then cleared, so callers of
                // this list see the configuration in only one property.
                foreach (var cat in result)
                {
                    if (!string.IsNullOrWhiteSpace(cat.ConfigurationJson))
                    {
                        cat.Configuration = cat.ConfigurationJson;
                        cat.ConfigurationJson = null;
                    }
                }

                // The count query shares the parameter set with the list query. Offset and
                // PageSize are also bound here, but the count text does not reference them.
                var totalCount = await _conn.ExecuteScalarAsync<int>(countQuery.ToString(), parameters);

                return new SafetyKaizenCategoryListResult
                {
                    Categories = result,
                    TotalCount = totalCount
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the active history entries of one entity, newest first, with the creator's name
        /// and photo, the modifier's name and the status name joined in. The status's name column,
        /// not its past_tense_name, fills PastTenseName. recordCount is set on both return paths.
        /// </summary>
        public List<SafetyKaizenHistoryDBO> GetSafetyKaizenHistoryByEntityIdAndType(SafetyKaizenHistoryFilterDTO filter,
                                                                               int entityId, SafetyKaizenCommentEntityType type,
                                                                               out int recordCount)
        {
            bool opened = false;

            try
            {
                var sql = new StringBuilder();

                // Here the paged branch is taken when either value is positive. It then expects
                // two result sets, the rows and then FOUND_ROWS(), and reads them in that order
                // from QueryMultiple.
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                    sql.Append(@"SELECT SQL_CALC_FOUND_ROWS ");
                else
                    sql.Append(@"SELECT ");

                sql.Append(@"
                            skh.id AS Id,
                            skh.entity_id AS EntityId,
                            skh.entity_type AS EntityType,
                            skh.comments AS Comments,
                            skh.status_id AS StatusId,
                            skos.name AS PastTenseName,
                            skh.created_on AS CreatedOn,
                            skh.modified_on AS ModifiedOn,
                            skh.created_by AS CreatedBy,
                            skh.modified_by AS ModifiedBy,
                            u.display_name AS CreatedByName,
                            u.photo AS CreatedByPicture,
                            um.display_name AS ModifiedByName,
                            skh.status AS Status
                            FROM safety_kaizen_history skh
                            LEFT JOIN users u ON skh.created_by = u.id
                            LEFT JOIN users um ON skh.modified_by = um.id
                            LEFT JOIN safety_kaizen_organisation_statuses skos ON skos.id = skh.status_id
                            WHERE skh.entity_id = @EntityId
                                AND skh.entity_type = @EntityType
                                AND skh.status = @Status
                            ORDER BY skh.created_on DESC");

                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // The two values are bound straight into LIMIT as offset and row count,
                    // without any conversion to a page offset.
                    sql.Append(" LIMIT @PageNumber, @PageLimit;");
                    sql.Append(" SELECT FOUND_ROWS();");
                }

                // EntityType is passed as the enum, which Dapper binds as its integer value.
                // PageNumber and PageLimit are always bound, even when the SQL has no LIMIT.
                var param = new { EntityId = entityId, EntityType = type, PageNumber = filter.PageNumber, PageLimit = filter.PageLimit, Status = RecordStatus.Active };

                opened = OpenConnection();

                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // QueryMultiple returns the result sets in statement order, so the rows must
                    // be read before the FOUND_ROWS() value.
                    var multi = _conn.QueryMultiple(sql.ToString(), param);
                    var rows = multi.Read<SafetyKaizenHistoryDBO>().ToList();
                    // FOUND_ROWS() yields exactly one row, which Single() requires.
                    recordCount = multi.Read<int>().Single();
                    return rows;
                }
                else
                {
                    // Unpaged calls return every active history row and report a recordCount of 0,
                    // not the row count.
                    recordCount = 0;
                    var rows = _conn.Query<SafetyKaizenHistoryDBO>(sql.ToString(), param);
                    return rows.ToList();
                }
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        public async Task<List<SafetyKaizenHistoryAttachmentDBO>> GetSafetyKaizenHistoryAttachments(int safetyKaizenId, EntityType entityType)
        {
            bool isOpened = false;
            try
            {
                // Attachments are matched on entity id and type only. They have no status filter.
                var parms = new { SafetyKaizenId = safetyKaizenId, EntityType = (int)entityType };
                isOpened = OpenConnection();
                var sql = @"
                                SELECT 
                                    a.id AS Id,
                                    a.entity_type AS EntityType,
                                    a.entity_id AS EntityId,
                                    a.attachment_type AS AttachmentTypeName,
                                    a.path AS Path,
                                    a.created AS Created,
                                    a.created_by AS CreatedBy,
                                    a.file_name AS FileName
                                FROM attachments a
                                WHERE a.entity_id = @SafetyKaizenId AND a.entity_type = @EntityType";
                var res = await _conn.QueryAsync<SafetyKaizenHistoryAttachmentDBO>(sql, parms);
                return res.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns one active status of the organisation by id, or null when it is missing,
        /// inactive or in another organisation.
        /// </summary>
        public SafetyKaizenStatusDBO GetSafetyKaizenStatusById(int statusId, int organisationId)
        {
            bool opened = false;
            try
            {
                var param = new { StatusId = statusId, OrganisationId = organisationId, Status = (int)RecordStatus.Active };

                opened = OpenConnection();

                return _conn.QueryFirstOrDefault<SafetyKaizenStatusDBO>(@"
                            SELECT 
                            id AS Id,
                            organisation_id AS OrganisationId,
                            name AS Name,
                            past_tense_name AS PastTenseName,
                            position AS Position,
                            created_on AS CreatedOn,
                            modified_on AS ModifiedOn,
                            created_by AS CreatedBy,
                            modified_by AS ModifiedBy,
                            status AS Status
                            FROM safety_kaizen_organisation_statuses
                            WHERE id = @StatusId AND organisation_id = @OrganisationId AND status = @Status", param);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// The result is null when the request is missing, inactive or in another organisation, or
        /// when its current status row is inactive. Both status columns are compared with the same
        /// active value.
        /// </summary>
        public SafetyKaizenStatusDBO GetSafetyKaizenStatusBySafetyKaizenId(int safetyKaizenId, int organisationId)
        {
            bool opened = false;
            try
            {
                var param = new { SafetyKaizenId = safetyKaizenId, OrganisationId = organisationId, Status = (int)RecordStatus.Active };

                opened = OpenConnection();

                // The join uses skr.safety_kaizen_status_id, and the fields come from the status
                // row.
                return _conn.QueryFirstOrDefault<SafetyKaizenStatusDBO>(@"
                            SELECT 
                            skos.id AS Id,
                            skos.organisation_id AS OrganisationId,
                            skos.name AS Name,
                            skos.past_tense_name AS PastTenseName,
                            skos.position AS Position,
                            skos.created_on AS CreatedOn,
                            skos.modified_on AS ModifiedOn,
                            skos.created_by AS CreatedBy,
                            skos.modified_by AS ModifiedBy,
                            skos.status AS Status
                            FROM safety_kaizen_requests skr
                            INNER JOIN safety_kaizen_organisation_statuses skos ON skos.id = skr.safety_kaizen_status_id
                            WHERE skr.id = @SafetyKaizenId 
                            AND skr.organisation_id = @OrganisationId 
                            AND skr.status = @Status 
                            AND skos.status = @Status", param);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// InsertSafetyKaizenStatusAsync stores an enum's numeric value as the position, so passing
        /// (int) of that enum value finds the row it created for the organisation.
        /// </summary>
        public SafetyKaizenStatusDBO GetSafetyKaizenStatusByOrgIdAndPosition(int organisationId, int position)
        {
            bool opened = false;

            try
            {
                var sql = @"
                            SELECT 
                            id AS Id,
                            organisation_id AS OrganisationId,
                            name AS Name,
                            past_tense_name AS PastTenseName,
                            position AS Position,
                            created_on AS CreatedOn,
                            modified_on AS ModifiedOn,
                            created_by AS CreatedBy,
                            modified_by AS ModifiedBy,
                            status AS Status
                            FROM safety_kaizen_organisation_statuses
                            WHERE organisation_id = @OrganisationId 
                            AND position = @Position 
                            AND status = @Status
                            LIMIT 1";

                // This returns the first active status found at that position for the
                // organisation, or null if there is none.
                var param = new { OrganisationId = organisationId, Position = position, Status = (int)RecordStatus.Active };

                opened = OpenConnection();

                return _conn.QueryFirstOrDefault<SafetyKaizenStatusDBO>(sql, param);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Writes one history row exactly as the caller filled it in; no timestamps or status are
        /// set here. There is no transaction parameter, so the row is not part of any caller
        /// transaction passed to the other methods.
        /// </summary>
        public int InsertSafetyKaizenHistory(SafetyKaizenHistoryDBO safetyKaizenHistory)
        {
            bool opened = false;
            try
            {
                opened = OpenConnection();
                // The INSERT and LAST_INSERT_ID() share one batch, so the id of the new history
                // row is returned. The Comment property is bound to the comments column.
                var sql = @"
                                INSERT INTO safety_kaizen_history 
                                (entity_id, entity_type, status_id, comments, created_on, created_by, modified_on, modified_by, status) 
                                VALUES 
                                (@EntityId, @EntityType, @StatusId, @Comment, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                                SELECT LAST_INSERT_ID();";
                return _conn.ExecuteScalar<int>(sql, safetyKaizenHistory);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// uid, initiated_by, created_on and created_by are not in the SET list, so this update
        /// never changes them. The object passed in must carry Id, OrganisationId and Status for
        /// the WHERE clause.
        /// </summary>
        public bool UpdateSafetyKaizenRequest(SafetyKaizenDBO request, IDbTransaction transaction)
        {
            bool opened = false;
            try
            {
                request.ModifiedOn = DateTime.UtcNow;
                opened = OpenConnection();
                var sql = @"
                    UPDATE safety_kaizen_requests
                    SET
                        site_id = @SiteId,
                        location = @Location,
                        department_id = @DepartmentId,
                        category_id = @CategoryId,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn,
                        due_date = @DueDate,
                        description = @Description,
                        safety_kaizen_status_id = @SafetyKaizenStatusId
                    WHERE
                        id = @Id AND
                        organisation_id = @OrganisationId AND
                        status = @Status;";
                // This returns true when an active row in the organisation matched. ModifiedOn is
                // overwritten on the caller's object first.
                return _conn.Execute(sql, request, transaction) > 0;
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Sets only the workflow status id and stamps modified_on with the database's
        /// UTC_TIMESTAMP(). modified_by is left unchanged, and the affected-row count is discarded,
        /// so a missing id is not reported.
        /// </summary>
        public void UpdateSafetyKaizenRequestStatus(int safetyKaizenId, int orgId, int statusId)
        {
            bool opened = false;
            try
            {
                var sql = @"
                        UPDATE safety_kaizen_requests 
                        SET safety_kaizen_status_id = @StatusId, 
                        modified_on = UTC_TIMESTAMP() 
                        WHERE id = @SafetyKaizenId AND organisation_id = @OrgId;";

                // No status condition is applied here, so inactive requests can also have their
                // status changed.
                var parameters = new
                {
                    StatusId = statusId,
                    SafetyKaizenId = safetyKaizenId,
                    OrgId = orgId
                };
                opened = OpenConnection();
                _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Returns uids as stored, with no ordering.
        /// </summary>
        public async Task<List<string>> GetExistingSafetyKaizenUids(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Every uid in the organisation is returned, including those on inactive requests.
                return (await _conn.QueryAsync<string>("SELECT uid FROM safety_kaizen_requests \r\n                        WHERE organisation_id = @OrgId", new
                {
                    OrgId = orgId
                })).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the short code of an active category in the organisation, or null when there is
        /// no such category or its short_code is NULL.
        /// </summary>
        public async Task<string> GetSafetyKaizenCategoryShortCodeById(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    CategoryId = categoryId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active
                };
                return await _conn.QueryFirstOrDefaultAsync<string>(@"SELECT short_code 
                         FROM safety_kaizen_categories 
                         WHERE id = @CategoryId 
                         AND organisation_id = @OrganisationId 
                         AND status = @Status", param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public bool UpdateSafetyKaizenCategoryShortCode(int categoryId, string shortCode, int modifiedBy)
        {
            bool opened = false;
            try
            {
                // ModifiedOn is stamped here with DateTime.UtcNow; ModifiedBy comes from the
                // caller.
                var param = new { CategoryId = categoryId, ShortCode = shortCode, ModifiedBy = modifiedBy, ModifiedOn = DateTime.UtcNow };
                opened = OpenConnection();
                // This update is matched by id alone, with no organisation or status check.
                int rows = _conn.Execute(@"UPDATE safety_kaizen_categories 
                         SET short_code = @ShortCode, 
                             modified_by = @ModifiedBy, 
                             modified_on = @ModifiedOn 
                         WHERE id = @CategoryId", param);
                return rows > 0;
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// A light projection: only Id, CategoryName and ShortCode are filled, and every other
        /// property of each DBO keeps its default.
        /// </summary>
        public List<SafetyKaizenCategoryDBO> GetSafetyKaizenCategoriesByOrgId(int orgId)
        {
            bool opened = false;

            try
            {
                var parms = new { OrgId = orgId, Status = (int)RecordStatus.Active };
                opened = OpenConnection();
                var sql = @"SELECT 
                            id AS Id,
                            category_name AS CategoryName,
                            short_code AS ShortCode
                         FROM safety_kaizen_categories
                         WHERE organisation_id = @OrgId AND status = @Status";
                return _conn.Query<SafetyKaizenCategoryDBO>(sql, parms).ToList();
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        public async Task<bool> SoftDeleteSafetyKaizenById(int orgId, int safetyKaizenId)
        {
            bool isOpened = false;

            try
            {
                // No OpenConnection call precedes the update and isOpened stays false, so the
                // finally block passes false to CloseConnection.
                var parms = new { InactiveStatus = RecordStatus.Inactive, OrgId = orgId, SafetyKaizenId = safetyKaizenId };
                var sql = @"UPDATE safety_kaizen_requests 
                                SET status = @InactiveStatus 
                                WHERE organisation_id = @OrgId AND id = @SafetyKaizenId";
                // This update does not check the current status, so a request that is already
                // inactive still counts as a change and returns true.
                var ans = await _conn.ExecuteAsync(sql, parms);
                return ans > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Only the category row is changed. Its site links and its requests are updated by
        /// SoftDeleteSiteCategoryId and SoftDeleteSafetyKaizenByCategoryId. Because the WHERE
        /// clause has no status test, a category that is already inactive still returns true.
        /// </summary>
        public async Task<bool> SoftDeleteSafetyKaizenCategoryById(int orgId, int safetyKaizenCategoryId)
        {
            bool isOpened = false;

            try
            {
                var parms = new { OrgId = orgId, SafetyKaizenCategoryId = safetyKaizenCategoryId, InactiveStatus = RecordStatus.Inactive };

                isOpened = OpenConnection();

                var ans = await _conn.ExecuteAsync(@"UPDATE safety_kaizen_categories 
                         SET status = @InactiveStatus
                         WHERE id = @SafetyKaizenCategoryId AND organisation_id = @OrgId", parms);
                return ans > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the uid, creator name and site name of a request, with no active-status filter
        /// on the request. The anonymous object's members safetyKaizenId and orgId supply the
        /// parameters of the same names.
        /// </summary>
        public SafetyKaizenNotifyDTO GetSafetyKaizenDetails(int safetyKaizenId, int orgId)
        {
            bool opened = false;

            try
            {
                opened = OpenConnection();
                // Inner joins mean null is returned if the creator user or the site row is
                // missing, even when the request exists.
                return _conn.QueryFirstOrDefault<SafetyKaizenNotifyDTO>(@"
                SELECT 
                skr.uid AS SafetyKaizenUid,
                u.display_name AS CreatedByUserName,
                il.location_name AS SiteName
                FROM safety_kaizen_requests skr
                INNER JOIN users u ON skr.created_by = u.id
                INNER JOIN incident_locations il ON skr.site_id = il.id
                WHERE skr.id = @safetyKaizenId AND skr.organisation_id = @orgId",
                    new { safetyKaizenId, orgId });
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Requests are restricted to the organisation, but their checks and approvers are matched
        /// by request id alone. The three updates run one after another without a transaction.
        /// </summary>
        public async Task SoftDeleteSafetyKaizenByCategoryId(int orgId, List<int> safetyKaizenIds)
        {
            bool isOpened = false;
            try
            {
                // One parameter object serves all three updates; each statement uses only the
                // names it refers to.
                var parms = new { InactiveStatus = RecordStatus.Inactive, OrgId = orgId, SafetyKaizenIds = safetyKaizenIds };
                // The first update is limited to the organisation, and it runs first, so if a
                // later statement fails the requests are already inactive.
                await _conn.ExecuteAsync(@"UPDATE safety_kaizen_requests 
                                        SET status = @InactiveStatus 
                                        WHERE organisation_id = @OrgId AND id IN @SafetyKaizenIds", parms);

                // A null or empty id list makes Dapper expand IN to an empty set, so nothing is
                // updated.
                await _conn.ExecuteAsync(@"UPDATE safety_kaizen_checks
                                                SET status = @InactiveStatus 
                                                WHERE safety_kaizen_id IN @SafetyKaizenIds", parms);

                await _conn.ExecuteAsync(@"UPDATE safety_kaizen_approvers
                                                    SET status = @InactiveStatus 
                                                    WHERE safety_kaizen_id IN @SafetyKaizenIds", parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public async Task<bool> SoftDeleteSiteCategoryId(int safetyKaizenCategoryId)
        {
            bool isOpened = false;

            try
            {
                var parms = new { InactiveStatus = RecordStatus.Inactive, SafetyKaizenCategoryId = safetyKaizenCategoryId, UpdatedOn = DateTime.UtcNow, ModuleName = "Safety Kaizen" };

                // Categories are found only through the module row named "Safety Kaizen". The
                // result is false when the category had no links.
                var ans = await _conn.ExecuteAsync(@"UPDATE site_module_association 
                    SET status = @InactiveStatus,
                            updated_on = @UpdatedOn
                    WHERE module_type_id = @SafetyKaizenCategoryId
                        AND module_id = (SELECT id FROM mimeto_modules 
                        WHERE name = @ModuleName LIMIT 1)", parms).ConfigureAwait(false);
                return ans > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// The result is false when the request had no approver rows, not only when the update
        /// fails.
        /// </summary>
        public async Task<bool> SoftDeleteSafetyKaizenApprovers(int safetyKaizenId)
        {
            bool isOpened = false;

            try
            {
                // There is no OpenConnection call, so the statement runs on _conn as the caller
                // left it.
                var parms = new { InactiveStatus = RecordStatus.Inactive, SafetyKaizenId = safetyKaizenId };

                var ans = await _conn.ExecuteAsync(@"UPDATE safety_kaizen_approvers
                                SET status = @InactiveStatus 
                                WHERE safety_kaizen_id = @SafetyKaizenId", parms);
                return ans > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Soft-deletes every check row of a request, whatever its current status. The result is
        /// false when the request has no check rows. There is no OpenConnection call.
        /// </summary>
        public async Task<bool> SoftDeleteSafetyKaizenChecks(int safetyKaizenId)
        {
            bool isOpened = false;

            try
            {
                var parms = new { InactiveStatus = RecordStatus.Inactive, SafetyKaizenId = safetyKaizenId };

                var sql = @"UPDATE safety_kaizen_checks
                                SET status = @InactiveStatus 
                                WHERE safety_kaizen_id = @SafetyKaizenId";
                var ans = await _conn.ExecuteAsync(sql, parms);
                return ans > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the ids of the organisation's active requests in a category, the form of list
        /// that SoftDeleteSafetyKaizenByCategoryId takes.
        /// </summary>
        public async Task<List<int>> GetAllSafetyKaizenBySafetyKaizenCategoryId(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                var param = new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var sql = @"SELECT id 
                         FROM safety_kaizen_requests 
                         WHERE organisation_id = @OrgId 
                         AND category_id = @CategoryId 
                         AND status = @Status";
                var result = await _conn.QueryAsync<int>(sql, param);
                return result.ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public async Task<int> UpdateSafetyKaizenDueDate(int safetyKaizenId, DateTime? dueDate, int modifiedBy, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // A null dueDate is bound as NULL and clears the stored due date. ModifiedOn is
                // stamped here.
                var parameters = new { SafetyKaizenId = safetyKaizenId, DueDate = dueDate, ModifiedOn = DateTime.UtcNow, ModifiedBy = modifiedBy };
                isOpened = OpenConnection();
                // The update is matched by id alone and runs inside the caller's transaction. The
                // returned count is 0 when the id does not exist.
                int rows = await _conn.ExecuteAsync(@"UPDATE safety_kaizen_requests 
                         SET due_date = @DueDate,
                             modified_on = @ModifiedOn,
                             modified_by = @ModifiedBy
                         WHERE id = @SafetyKaizenId", parameters, transaction);
                return rows;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the reminders of a request merged into one entry per request uid, with user ids
        /// parsed from a comma-separated column.
        /// </summary>
        public List<SafetyKaizenReminderDTO> GetSafetyKaizenRemindersBySafetyKaizenId(int safetyKaizenId)
        {
            bool opened = false;

            try
            {
                opened = OpenConnection();

                var parms = new { SafetyKaizenId = safetyKaizenId, Status = RecordStatus.Active };

                // user_id is read into UserIdRaw as text. The list form is built in C# below,
                // because the column holds several ids at once.
                var dbResults = _conn.Query<SafetyKaizenReminderDBO>(@"SELECT 
                                skr.safety_kaizen_uid AS SafetyKaizenUid,
                                skr.user_id AS UserIdRaw,
                                skr.days AS Days,
                                skr.hours AS Hours,
                                skr.minutes AS Minutes,
                                skr.notification AS Notification,
                                skr.email AS Email,
                                skr.whatsapp AS Whatsapp,
                                skr.reminder_time AS SafetyKaizenReminderTime
                                FROM safety_kaizen_reminders AS skr
                                WHERE skr.safety_kaizen_id = @SafetyKaizenId AND skr.status = @Status
                                ORDER BY skr.reminder_time ASC", parms).ToList();

                dbResults.ForEach(item =>
                {
                    // user_id holds a comma-separated list. Entries that do not parse, and entries
                    // of 0 or below, are dropped. For example, "4, x,0,9" gives [4, 9], and a null
                    // column gives an empty list.
                    item.UserId = item.UserIdRaw?
                          .Split(',')
                          .Select(x => int.TryParse(x.Trim(), out int id) ? id : 0)
                          .Where(id => id > 0)
                          .ToList() ?? new List<int>();
                });

                // Rows are merged per request uid. User ids are combined across rows and made
                // distinct, while days, hours, minutes, channel flags and reminder time come from
                // the first row. Because of the ORDER BY, that first row is the one with the
                // earliest reminder_time.
                var final = dbResults
                            .GroupBy(item => item.SafetyKaizenUid)
                            .Select(group => new SafetyKaizenReminderDTO
                            {
                                SafetyKaizenUid = group.Key,
                                UserId = group.SelectMany(g => g.UserId).Distinct().ToList(),
                                Days = group.First().Days,
                                Hours = group.First().Hours,
                                Minutes = group.First().Minutes,
                                Notification = group.First().Notification,
                                Email = group.First().Email,
                                Whatsapp = group.First().Whatsapp,
                                SafetyKaizenReminderTime = group.First().SafetyKaizenReminderTime
                            })
                            .ToList();

                return final;
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// The parameter is an incident location id, matched against
        /// incident_sites.incident_location_id.
        /// </summary>
        public List<int> GetUserIdsBySafetyKaizenSite(int incidentLocationId)
        {
            bool opened = false;
            try
            {
                opened = OpenConnection();
                // This returns every distinct user linked to the site, with no status filter.
                var sql = @"
                            SELECT DISTINCT user_id 
                              FROM incident_sites 
                             WHERE incident_location_id = @IncidentLocationId;
                        ";
                var userIds = _conn.Query<int>(sql, new { IncidentLocationId = incidentLocationId });
                return userIds.ToList();
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Returns the name of an active department in the organisation, or null.
        /// </summary>
        public string GetDepartmentName(int orgId, int departmentId)
        {
            bool opened = false;

            try
            {
                opened = OpenConnection();

                return _conn.QueryFirstOrDefault<string>(@"
                                    SELECT name 
                                      FROM departments 
                                     WHERE organisation_id = @OrgId 
                                       AND id = @DepartmentId 
                                       AND status = @Status;", new
                {
                    OrgId = orgId,
                    DepartmentId = departmentId,
                    Status = (int)RecordStatus.Active
                });
            }
            finally { CloseConnection(opened); }
        }
        /// <summary>
        /// Only Id, CategoryId, Status and CreatedBy are filled, and the other properties keep
        /// their defaults. The result is null when the request is missing, inactive or in another
        /// organisation.
        /// </summary>
        public async Task<SafetyKaizenDBO> GetSafetyKaizenInfo(int orgId, int safetyKaizenId)
        {
            bool isOpened = false;

            try
            {
                var parms = new
                {
                    SafetyKaizenId = safetyKaizenId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();

                // The request's workflow status id is mapped into the Status property, not the
                // row's active flag.
                var sql = @"
                            SELECT 
                                     skr.id AS Id,
                                     skr.category_id AS CategoryId,
                                     skr.safety_kaizen_status_id AS Status,
                                     skr.created_by AS CreatedBy
                                 FROM safety_kaizen_requests skr
                                 WHERE skr.id = @SafetyKaizenId AND skr.organisation_id = @OrgId AND skr.status = @Status;";
                return await _conn.QueryFirstOrDefaultAsync<SafetyKaizenDBO>(sql, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// There is no OpenConnection call, so the statement runs on _conn as the caller left it.
        /// ModifiedOn is stamped here and modifiedBy comes from the caller.
        /// </summary>
        public async Task UpdateSafetyKaizenChecks(int safetyKaizenId, string updatedChecks, int modifiedBy)
        {
            var sql = @"
                                UPDATE safety_kaizen_checks
                                SET
                                    checks = @Checks,
                                    modified_on = @ModifiedOn,
                                    modified_by = @ModifiedBy
                                WHERE safety_kaizen_id = @SafetyKaizenId AND status = @Status;";
            // Only active check rows are rewritten, and every active row for the request receives
            // the same JSON.
            var parms = new
            {
                SafetyKaizenId = safetyKaizenId,
                Checks = updatedChecks,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = modifiedBy,
                Status = RecordStatus.Active
            };

            await _conn.ExecuteAsync(sql, parms);
        }
        /// <summary>
        /// Takes a list despite its singular name. It returns active approver links for all given
        /// requests, with no organisation filter.
        /// </summary>
        public List<SafetyKaizenApproverDBO> GetApproversBySafetyKaizenId(List<int> safetyKaizenIds)
        {
            bool isOpened = false;
            try
            {
                var parms = new { Status = RecordStatus.Active, safetyKaizenIds = safetyKaizenIds };
                isOpened = OpenConnection();
                // Only the request id and user id are filled in; the other approver fields stay at
                // their defaults.
                var sql = @"SELECT ska.safety_kaizen_id AS SafetyKaizenId, 
                                    ska.user_id AS UserId
                                 FROM safety_kaizen_approvers AS ska
                                 WHERE ska.status = @Status 
                                 AND ska.safety_kaizen_id IN @safetyKaizenIds";
                return _conn.Query<SafetyKaizenApproverDBO>(sql, parms).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Counts one site's active requests in the organisation, optionally within a creation-date
        /// range. An aggregate with no GROUP BY always returns one row, so the result is never
        /// null, but with no matching rows the two SUM columns are NULL while the total is 0.
        /// </summary>
        public async Task<SafetyKaizenDashboardCountsDTO> GetDashboardSafetyKaizenCounts(int orgId, int siteId, DashboardCountFilters filter)
        {
            bool isOpened = false;

            try
            {
                // Requests are counted as in progress when their status name is 'Open' and
                // completed when it is 'Validated'. Other statuses count only toward the total. SUM
                // over no rows is NULL, while COUNT gives 0.
                var sql = new StringBuilder(@"
                                                SELECT 
                                                    COUNT(skr.id) AS TotalSafetyKaizen,
                                                    SUM(CASE WHEN skos.name = 'Open' THEN 1 ELSE 0 END) AS InProgressSafetyKaizen,
                                                    SUM(CASE WHEN skos.name = 'Validated' THEN 1 ELSE 0 END) AS CompletedSafetyKaizen
                                                FROM safety_kaizen_requests skr
                                                INNER JOIN safety_kaizen_organisation_statuses skos ON skr.safety_kaizen_status_id = skos.id
                                                WHERE skr.status = @Status
                                                  AND skr.organisation_id = @OrgId
                                                  AND skr.site_id = @SiteId");

                // The date bounds include both ends and compare full timestamps, so a ToDate at
                // midnight leaves out the rest of that day.
                if (filter?.FromDate != null)
                    sql.Append(" AND skr.created_on >= @FromDate");

                if (filter?.ToDate != null)
                    sql.Append(" AND skr.created_on <= @ToDate");

                isOpened = OpenConnection();

                // FromDate and ToDate are bound even when null. They are referenced only if the
                // matching clause was appended above.
                var result = await _conn.QueryFirstOrDefaultAsync<SafetyKaizenDashboardCountsDTO>(sql.ToString(), new
                {
                    SiteId = siteId,
                    OrgId = orgId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    Status = RecordStatus.Active
                });

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns one counts entry per site of the organisation, optionally limited to given sites
        /// and a creation-date range. Each entry also carries the site's count of approved PSSR
        /// requests.
        /// </summary>
        public async Task<List<MultiSiteSafetyKaizenDashboardCountsDTO>> GetMultiDashboardSafetyKaizenCounts(int orgId, MultiDashboardCountFilters filter)
        {
            bool isOpened = false;
            try
            {
                // The PSSR subquery text is fixed, so it applies the optional dates with
                // "@FromDate IS NULL OR ..." instead of appended clauses. With no dates given,
                // every approved active PSSR request of the site is counted.
                var sql = new StringBuilder(@"
                    SELECT 
                        skr.site_id AS SiteId,
                        l.location_name AS SiteName,
                        COUNT(skr.id) AS TotalSafetyKaizen,
                        SUM(CASE WHEN ms.name = 'Open' THEN 1 ELSE 0 END) AS InProgressSafetyKaizen,
                        SUM(CASE WHEN ms.name = 'Validated' THEN 1 ELSE 0 END) AS CompletedSafetyKaizen,
                        (
                            SELECT COUNT(*)
                            FROM pssr_requests pr
                            INNER JOIN pssr_organisation_statuses ps ON pr.status_id = ps.id
                            WHERE pr.organisation_id = @OrgId
                                AND pr.site_id = skr.site_id
                                AND ps.name = 'Approve'
                                AND pr.status = @Status
                                AND ps.status = @Status
                                AND (@FromDate IS NULL OR pr.created_on >= @FromDate)
                                AND (@ToDate IS NULL OR pr.created_on <= @ToDate)
                        ) AS CompletedPssr
                    FROM safety_kaizen_requests skr
                    INNER JOIN safety_kaizen_organisation_statuses ms ON skr.safety_kaizen_status_id = ms.id
                    INNER JOIN incident_locations l ON skr.site_id = l.id
                    WHERE skr.status = @Status
                        AND skr.organisation_id = @OrgId");

                // Without site ids every site of the organisation is included. Dapper expands
                // SiteIds into an IN list only when this clause is present.
                if (filter?.SiteIds != null && filter.SiteIds.Any())
                    sql.Append(" AND skr.site_id IN @SiteIds");

                if (filter?.FromDate != null)
                    sql.Append(" AND skr.created_on >= @FromDate");

                if (filter?.ToDate != null)
                    sql.Append(" AND skr.created_on <= @ToDate");

                // Counts are grouped per site, so a site appears only if it has at least one
                // active request whose status row joins. Sites with no requests are left out, so
                // their PSSR count does not appear either.
                sql.Append(" GROUP BY skr.site_id, l.location_name");

                isOpened = OpenConnection();

                // Dapper splits each row at the TotalSafetyKaizen column. SiteId, SiteName and the
                // columns before the split fill the site object, and TotalSafetyKaizen with the
                // columns after it fill the counts object, which the lambda attaches to the site.
                // Reordering the SELECT list moves columns across the split.
                var result = await _conn.QueryAsync<MultiSiteSafetyKaizenDashboardCountsDTO, SafetyKaizenDashboardCountsDTO, MultiSiteSafetyKaizenDashboardCountsDTO>(
                    sql.ToString(),
                    (site, counts) =>
                    {
                        // Each row produces a fresh site object and a fresh counts object. Because
                        // of GROUP BY, one row and so one entry exists per site.
                        site.Counts = counts;
                        return site;
                    },
                    new
                    {
                        SiteIds = filter?.SiteIds,
                        OrgId = orgId,
                        FromDate = filter?.FromDate,
                        ToDate = filter?.ToDate,
                        Status = RecordStatus.Active
                    },
                    splitOn: "TotalSafetyKaizen"
                );

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// COUNT(*) always returns one row, so the scalar is 0 rather than null when nothing
        /// matches.
        /// </summary>
        public async Task<int> GetCompletedPssrCount(int orgId, int siteId, DashboardCountFilters filter)
        {
            bool opened = false;

            try
            {
                var sql = new StringBuilder();

                sql.Append(@"
                                        SELECT COUNT(*)
                                        FROM pssr_requests pr
                                        INNER JOIN pssr_organisation_statuses ps ON pr.status_id = ps.id
                                        WHERE pr.organisation_id = @OrgId
                                          AND pr.site_id = @SiteId
                                          AND ps.name = 'Approve'
                                          AND pr.status = @Status
                                          AND ps.status = @Status");

                if (filter?.FromDate != null)
                    sql.Append(" AND pr.created_on >= @FromDate");

                if (filter?.ToDate != null)
                    sql.Append(" AND pr.created_on <= @ToDate");

                opened = OpenConnection();

                // Only PSSR requests whose status is named 'Approve' are counted, with both the
                // request and its status active. The optional date bounds are inclusive.
                return await _conn.ExecuteScalarAsync<int>(sql.ToString(), new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    Status = RecordStatus.Active
                });
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Counts the user's own active requests, chosen by created_by rather than initiated_by. As
        /// with the single-site version, the result row always exists, but the SUM columns are NULL
        /// when nothing matches.
        /// </summary>
        public async Task<SafetyKaizenDashboardCountsDTO> GetDashboardSafetyKaizenCountsForUser(int orgId, int userId, MultiDashboardCountFilters filter)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder(@"
                                                SELECT 
                                                    COUNT(skr.id) AS TotalSafetyKaizen,
                                                    SUM(CASE WHEN skos.name = 'Open' THEN 1 ELSE 0 END) AS InProgressSafetyKaizen,
                                                    SUM(CASE WHEN skos.name = 'Validated' THEN 1 ELSE 0 END) AS CompletedSafetyKaizen
                                                FROM safety_kaizen_requests skr
                                                INNER JOIN safety_kaizen_organisation_statuses skos ON skr.safety_kaizen_status_id = skos.id
                                                WHERE skr.status = @Status
                                                  AND skr.organisation_id = @OrgId
                                                  AND skr.created_by = @UserId");

                // Without site ids this counts the user's requests across every site in the
                // organisation.
                if (filter?.SiteIds != null && filter.SiteIds.Any())
                    sql.Append(" AND skr.site_id IN @SiteIds");

                if (filter?.FromDate != null)
                    sql.Append(" AND skr.created_on >= @FromDate");

                if (filter?.ToDate != null)
                    sql.Append(" AND skr.created_on <= @ToDate");

                isOpened = OpenConnection();

                // SiteIds is bound even when the site clause is absent, in which case the SQL does
                // not refer to it.
                var result = await _conn.QueryFirstOrDefaultAsync<SafetyKaizenDashboardCountsDTO>(sql.ToString(), new
                {
                    UserId = userId,
                    SiteIds = filter?.SiteIds,
                    OrgId = orgId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    Status = RecordStatus.Active
                });

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists the organisation's active requests created in the year that starts on 1 April, up
        /// to currentDate. The inner category join drops any request whose category is inactive or
        /// belongs to another organisation. Sites are left-joined and limited to active ones, so an
        /// inactive site gives a null SiteName.
        /// </summary>
        public List<CreateSafetyKaizenResponseDTO> GetAllSafetyKaizens(int orgId, DateTime currentDate)
        {
            var isOpened = false;

            try
            {
                // Months January to March belong to the year that began the previous April. For
                // example, a currentDate in February of year Y gives 1 April of Y-1, and one in
                // July gives 1 April of Y.
                var year = currentDate.Month < 4 ? currentDate.Year - 1 : currentDate.Year;
                // The range starts on the most recent 1 April on or before currentDate and ends
                // at currentDate.
                var startDate = new DateTime(year, 4, 1);
                var endDate = currentDate;
                // Status here is the literal 1, and it is applied to the request, the category and
                // the site join alike.
                var parms = new { OrgId = orgId, Status = 1, StartDate = startDate, EndDate = endDate };
                isOpened = OpenConnection();
                // BETWEEN includes both ends. Since EndDate is currentDate with its time of day,
                // requests created later on that day are left out.
                var sql = @"
                                SELECT 
                                    skr.id AS Id, 
                                    skr.uid AS Uid, 
                                    skr.organisation_id AS OrganisationId, 
                                    skr.category_id AS CategoryId,
                                    skr.created_on AS CreatedOn,
                                    mc.category_name AS CategoryName,
                                    skr.site_id AS SiteId,
                                    il.location_name AS SiteName, 
                                    u.display_name AS InitiatedByName, 
                                    skr.safety_kaizen_status_id AS SafetyKaizenStatusId,
                                    mos.past_tense_name AS SafetyKaizenStatusPastTenseName,
                                    mos.name AS SafetyKaizenStatusName
                                 FROM safety_kaizen_requests skr
                                 INNER JOIN safety_kaizen_categories AS mc ON mc.id = skr.category_id AND 
	                                mc.organisation_id = skr.organisation_id AND mc.status = @Status
                                 LEFT JOIN users u ON u.id = skr.initiated_by
                                 LEFT JOIN incident_locations il ON il.id = skr.site_id AND
                                    il.status = @Status AND il.is_active = @Status
                                 LEFT JOIN safety_kaizen_organisation_statuses mos ON mos.id = skr.safety_kaizen_status_id
                                 WHERE skr.organisation_id = @OrgId 
                                    AND skr.created_on BETWEEN @StartDate 
                                    AND @EndDate AND skr.status = @Status";
                return _conn.Query<CreateSafetyKaizenResponseDTO>(sql, parms).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the organisation's active categories, sorted by name, for a drop-down.
        /// </summary>
        public async Task<List<SafetyKaizenCategoryDropDown>> GetSafetyKaizenCategoriesDropDownAsync(int orgId, int? userId = null)
        {
            bool isOpened = false;

            try
            {
                var sql = @"
                                     SELECT
                                         skc.id             AS Id,
                                         skc.category_name  AS CategoryName,
                                         skc.status         AS Status,
                                         skc.short_code     AS ShortCode
                                     FROM safety_kaizen_categories skc
                                     WHERE skc.organisation_id = @OrgId
                                       AND skc.status = @Status";

                // The site access and module type access clauses are added only for a positive
                // user id. Otherwise every active category in the organisation is returned.
                if (userId.HasValue && userId.Value > 0)
                {
                    // The helpers receive SQL fragments as text: the category id column, the
                    // module id subquery, and the status and organisation parameter names. Their
                    // output is placed straight after the WHERE conditions and before ORDER BY.
                    sql += $@"
                                       {UserAccessSqlHelper.BuildSiteAssociationExistsClause("skc.id", "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)", "@Status", "@OrgId")}
                                       {UserAccessSqlHelper.BuildModuleTypeAccessClause("skc.id", "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)", "@Status", "@OrgId")}";
                }

                sql += " ORDER BY skc.category_name ASC;";

                // UserId is passed even when it is null, because the helper clauses may refer to
                // @UserId.
                var parms = new { OrgId = orgId, UserId = userId, ModuleName = "Safety Kaizen", Status = 1 };

                isOpened = OpenConnection();
                var dbResults = await _conn.QueryAsync<SafetyKaizenCategoryDropDown>(sql, parms);
                return dbResults.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns true when another active category in the organisation already has the same name
        /// once trimmed and lower-cased. Passing no excludeCategoryId compares against every active
        /// category, which suits a create; passing an id suits an edit.
        /// </summary>
        public async Task<bool> IsSafetyKaizenCategoryNameDuplicate(
            string categoryName,
            int organisationId,
            int? excludeCategoryId = null)
        {
            bool isOpened = false;

            try
            {
                var parms = new
                {
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active,
                    CategoryName = categoryName,
                    ExcludeId = excludeCategoryId
                };

                isOpened = OpenConnection();

                // Names are compared after trimming and lower-casing, so " Slips " matches
                // "slips". When ExcludeId is given, that category is ignored, which lets an edit
                // keep its own name.
                var count = await _conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(1)
                        FROM safety_kaizen_categories
                        WHERE organisation_id = @OrganisationId
                          AND status = @Status
                          AND LOWER(TRIM(category_name)) = LOWER(TRIM(@CategoryName))
                          AND (@ExcludeId IS NULL OR id <> @ExcludeId);", parms).ConfigureAwait(false);

                // COUNT(1) always returns one row, so count is 0, never null, when there is no
                // duplicate.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
