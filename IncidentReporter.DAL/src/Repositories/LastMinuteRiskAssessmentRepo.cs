/*
 * Reads and writes last-minute risk assessment records and their companion checks rows in MySQL
 * through Dapper, on the connection held by BaseRepo. Each assessment row lives in
 * last_minute_risk_assessment, is scoped by organisation_id and carries a status column. Deletion
 * sets status to Inactive instead of removing the row, and most reads filter on
 * RecordStatus.Active. The checks, action checks, list-page checks and transition history are kept
 * in last_minute_risk_assessment_checks, keyed by the assessment id. Write methods take an
 * optional transaction so a caller can insert or update an assessment and its checks as one unit,
 * while the list query is assembled by private helpers that must agree on placeholder names and
 * the parameters they bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using Dapper;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// All queries run on the inherited _conn, and the inherited OpenConnection and CloseConnection
    /// bracket each call that does not receive a caller's transaction.
    /// </summary>
    public class LastMinuteRiskAssessmentRepo : BaseRepo
    {
        /// <summary>
        /// Passes the connection string straight to BaseRepo.
        /// </summary>
        public LastMinuteRiskAssessmentRepo(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Wraps an existing MySqlConnection, so this repository can share one connection, and any
        /// transaction on it, with other code.
        /// </summary>
        public LastMinuteRiskAssessmentRepo(MySql.Data.MySqlClient.MySqlConnection conn)
            : base(conn)
        {
        }

        /// <summary>
        /// Check if the Category ID exists and is active for the organisation
        /// </summary>
        public async Task<bool> IsValidLastMinuteRiskAssessmentCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below can never match, so they return false without touching the
            // database.
            if (categoryId <= 0) return false;
            bool isOpened = false;

            try
            {
                // OpenConnection returns a flag that is handed to CloseConnection in the finally
                // block, so the close step follows the same decision even when the query throws.
                isOpened = OpenConnection();

                // A category counts as valid only when all four conditions hold: same
                // organisation, Active status, the given module and the given id.
                var sql = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                var count = await _conn.ExecuteScalarAsync<int>(sql, new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);

                // COUNT(1) is 0 or more, and any positive count means a matching active category
                // exists.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get the Short Code of the category assigned
        /// </summary>
        public async Task<string?> GetLastMinuteRiskAssessmentCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var sql = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;";

                // Returns null when no active category of that module and organisation has the id,
                // and LIMIT 1 keeps the result to a single value.
                return await _conn.QueryFirstOrDefaultAsync<string>(sql, new
                {
                    CategoryId = categoryId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every uid for the organisation, including those of soft-deleted rows, because
        /// the query has no status filter. An organisation with no records yields an empty list.
        /// </summary>
        public async Task<List<string>> GetExistingLastMinuteRiskAssessmentUidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var sql = @"
                    SELECT uid
                    FROM last_minute_risk_assessment
                    WHERE organisation_id = @OrgId;";

                var uids = await _conn.QueryAsync<string>(sql, new { OrgId = orgId })
                    .ConfigureAwait(false);

                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one assessment and returns its new auto-increment id, read back by SELECT
        /// LAST_INSERT_ID() in the same command batch so it comes from the same connection session.
        /// </summary>
        public async Task<int> InsertLastMinuteRiskAssessmentAsync(LastMinuteRiskAssessmentDbo lastMinuteRiskAssessment, IDbTransaction? tx = null)

        {
            bool isOpened = false;

            try
            {
                // When a transaction is supplied, the caller owns the connection and its lifetime,
                // so the method neither opens nor closes it and the transaction stays usable for
                // later statements.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var sql = @"
                    INSERT INTO last_minute_risk_assessment
                        (uid, organisation_id, site_id, category_id,
                         last_minute_risk_assessment_state,
                         last_minute_risk_assessment_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @LastMinuteRiskAssessmentState,
                         @LastMinuteRiskAssessmentStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Dapper binds each @-placeholder to the Dbo property of the same name, and the
                // scalar read is the id from the trailing SELECT.
                return await _conn.ExecuteScalarAsync<int>(sql, lastMinuteRiskAssessment, transaction: tx)
                    .ConfigureAwait(false);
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
        /// Updates the editable columns of one active assessment and returns the number of affected
        /// rows. 0 means no active row with that id exists in the organisation. uid, created_on,
        /// created_by and status are never written here.
        /// </summary>
        public async Task<int> UpdateLastMinuteRiskAssessmentAsync(LastMinuteRiskAssessmentDbo lastMinuteRiskAssessment, IDbTransaction? tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var sql = @"
                    UPDATE last_minute_risk_assessment
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        
                        last_minute_risk_assessment_state 
                            = @LastMinuteRiskAssessmentState,
                        last_minute_risk_assessment_state_type_id 
                            = @LastMinuteRiskAssessmentStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(sql, lastMinuteRiskAssessment, transaction: tx)
                    .ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        #region Risk Assessment Checks Methods
        /// <summary>
        /// Adds one checks row for an assessment and returns Dapper's affected-row count, not the
        /// new row's id.
        /// </summary>
        public async Task<int> InsertLastMinuteRiskAssessmentChecksAsync(LastMinuteRiskAssessmentChecksDbo lastMinuteRiskAssessmentChecks, IDbTransaction? tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var sql = @"
                INSERT INTO last_minute_risk_assessment_checks
                 (last_minute_risk_assessment_id, organisation_id, checks, 
                 action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@LastMinuteRiskAssessmentId, @OrganisationId, @Checks, 
                 @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(sql, lastMinuteRiskAssessmentChecks, transaction: tx).ConfigureAwait(false);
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
        /// Sets every active checks row of an assessment to Inactive and stamps them with the
        /// current UTC time and user. It returns how many rows changed, 0 if none were active.
        /// Unlike the assessment soft delete, it has no organisation condition.
        /// </summary>
        public async Task<int> SoftDeleteLastMinuteRiskAssessmentChecksByLastMinuteRiskAssessmentIdAsync(int lastMinuteRiskAssessmentId, int currentUserId, IDbTransaction? tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var sql = @"
                    UPDATE last_minute_risk_assessment_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE last_minute_risk_assessment_id = @LastMinuteRiskAssessmentId
                      AND status = @ActiveStatus;";

                // Both status values are bound as parameters, and the ActiveStatus condition means
                // a repeated call finds nothing left to change.
                return await _conn.ExecuteAsync(sql, new
                {
                    LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, transaction: tx).ConfigureAwait(false);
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
        /// Overwrites the three check columns of the active checks rows for this assessment within
        /// the organisation and returns the affected-row count.
        /// </summary>
        public async Task<int> UpdateLastMinuteRiskAssessmentChecksAsync(LastMinuteRiskAssessmentChecksDbo checksDbo, IDbTransaction? tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var sql = @"
                    UPDATE last_minute_risk_assessment_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE last_minute_risk_assessment_id = @LastMinuteRiskAssessmentId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // The anonymous object lifts named properties off the Dbo for Dapper to match by
                // name, and Status is fixed to Active so only live rows are updated.
                return await _conn.ExecuteAsync(sql, new
                {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.LastMinuteRiskAssessmentId,
                    checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    checksDbo.TransitionHistory
                }, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }
        #endregion

        #region LastMinuteRiskAssessment By Id
        /// <summary>
        /// Loads the raw row of one active assessment in the organisation, with columns aliased to
        /// Dbo property names. It returns null when the row is missing or soft-deleted.
        /// </summary>
        public async Task<LastMinuteRiskAssessmentDbo?> GetLastMinuteRiskAssessmentByIdRecordAsync(
            int orgId,
            int lastMinuteRiskAssessmentId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var sql = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        last_minute_risk_assessment_state AS LastMinuteRiskAssessmentState,
                        last_minute_risk_assessment_state_type_id 
                            AS LastMinuteRiskAssessmentStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM last_minute_risk_assessment
                    WHERE organisation_id = @OrgId
                      AND id = @LastMinuteRiskAssessmentId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<LastMinuteRiskAssessmentDbo>(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Builds the detail view in up to three queries: the assessment row joined to site,
        /// category and creator names, then the latest active checks and the latest active action
        /// checks.
        /// </summary>
        public async Task<LastMinuteRiskAssessmentResponseDto?> GetLastMinuteRiskAssessmentDetailsByIdAsync(int orgId, int lastMinuteRiskAssessmentId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the assessment even when its site, category or user row has no
                // match, and the name columns then come back null. created_by is selected twice,
                // as InitiatedBy and as CreatedBy.
                var sql = @"
                   SELECT
                       lastMinuteRiskAssessment.id AS Id,
                       lastMinuteRiskAssessment.uid AS Uid,
                       lastMinuteRiskAssessment.organisation_id AS OrganisationId,
                       lastMinuteRiskAssessment.site_id AS SiteId,
                       il.location_name AS SiteName,
                       lastMinuteRiskAssessment.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       lastMinuteRiskAssessment.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       lastMinuteRiskAssessment.last_minute_risk_assessment_state 
                           AS LastMinuteRiskAssessmentStatusName,
                       lastMinuteRiskAssessment.last_minute_risk_assessment_state_type_id 
                           AS LastMinuteRiskAssessmentStatusId,
                       lastMinuteRiskAssessment.created_on AS CreatedOn,
                       lastMinuteRiskAssessment.modified_on AS ModifiedOn,
                       lastMinuteRiskAssessment.created_by AS CreatedBy,
                       lastMinuteRiskAssessment.modified_by AS ModifiedBy,
                       lastMinuteRiskAssessment.status AS Status
                   FROM last_minute_risk_assessment lastMinuteRiskAssessment
                   LEFT JOIN incident_locations il ON il.id = lastMinuteRiskAssessment.site_id
                   LEFT JOIN category_configurations cc 
                   ON cc.id = lastMinuteRiskAssessment.category_id
                   LEFT JOIN users u ON u.id = lastMinuteRiskAssessment.created_by
                   WHERE lastMinuteRiskAssessment.organisation_id = @OrgId
                     AND lastMinuteRiskAssessment.id = @LastMinuteRiskAssessmentId
                     AND lastMinuteRiskAssessment.status = @Status
                   LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<LastMinuteRiskAssessmentResponseDto>(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // A missing or inactive assessment stops here, before either checks query runs.
                if (dto == null)
                {
                    return null;
                }

                // If several active checks rows exist, ORDER BY id DESC LIMIT 1 takes the one with
                // the highest id.
                var checksSql = @"
                    SELECT checks
                    FROM last_minute_risk_assessment_checks
                    WHERE last_minute_risk_assessment_id = @LastMinuteRiskAssessmentId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var checksJson = await _conn.QueryFirstOrDefaultAsync<string>(
                    checksSql,
                    new
                    {
                        LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Null, empty or whitespace text leaves dto.Checks at its default.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        // Valid JSON becomes a JToken so callers receive structured data. Text
                        // that fails to parse is kept as the raw string instead of failing the
                        // whole read.
                        dto.Checks = JToken.Parse(checksJson);
                    }
                    catch
                    {
                        dto.Checks = checksJson;
                    }
                }

                // Uses the same highest-id active row rule as the checks query, run as a separate
                // query for the action_checks column.
                var actionChecksSql = @"
                    SELECT action_checks
                    FROM last_minute_risk_assessment_checks
                    WHERE last_minute_risk_assessment_id = @LastMinuteRiskAssessmentId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(
                    actionChecksSql,
                    new
                    {
                        LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(actionChecksJson))
                {
                    try
                    {
                        // Same parse-or-fallback handling: for example '[1,2]' becomes a JArray,
                        // while 'abc' stays a plain string.
                        dto.ActionChecks = JToken.Parse(actionChecksJson);
                    }
                    catch
                    {
                        dto.ActionChecks = actionChecksJson;
                    }
                }

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion


        #region LastMinuteRiskAssessment SDP Flows

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return (await _conn.QueryAsync<int>(@"
                    SELECT id
                    FROM last_minute_risk_assessment
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status", new
                { OrgId = orgId, CategoryIds = categoryIds, Status = RecordStatus.Active
                }).ConfigureAwait(false)).ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }

        }
        #endregion
        /// <summary>
        /// Reads only category_id, aliased to CategoryTypeId, into the workflow dimensions DTO, and
        /// returns null when the assessment is missing or inactive.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto?> GetDimensionsDataFromLastMinuteRiskAssessmentByIdAsync(
            int orgId,
            int lastMinuteRiskAssessmentId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var sql = @"
                    SELECT
                        lastMinuteRiskAssessment.category_id AS CategoryTypeId
                    FROM last_minute_risk_assessment lastMinuteRiskAssessment
                    WHERE lastMinuteRiskAssessment.organisation_id = @OrgId
                      AND lastMinuteRiskAssessment.id = @LastMinuteRiskAssessmentId
                      AND lastMinuteRiskAssessment.status = @Status";

                // The query has no LIMIT, but QueryFirstOrDefaultAsync maps only the first row.
                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #region LastMinuteRiskAssessment GET ALL

        /// <summary>
        /// Returns a page, or all matching rows, of active assessments plus a total. The helpers
        /// below build the SQL text and BuildGetAllParameters binds the values. The total comes
        /// from FOUND_ROWS when paging and from the row count otherwise.
        /// </summary>
        public async Task<LastMinuteRiskAssessmentListResponseDto>  GetAllLastMinuteRiskAssessmentsAsync(int orgId, LastMinuteRiskAssessmentFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter is replaced by a new empty one, so every later helper can read its
                // properties without null checks.
                filter = filter ?? new LastMinuteRiskAssessmentFilterParamDto();
                // The module id is looked up by name and bound as @SourceModuleId for the
                // association and own-records predicates.
                var sourceModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Last Minute Risk Assessment");
                // Paging is on only when PageNumber and PageLimit are both set and PageLimit is
                // positive. This flag decides both the SQL shape and how the total is read.
                var hasPaging = HasPaging(filter);

                var sortColumn = GetSortColumn(filter);
                var sortOrder = GetSortOrder(filter);

                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                IEnumerable<LastMinuteRiskAssessmentResponseDto> items;
                var rows = new List<LastMinuteRiskAssessmentResponseDto>();
                int totalRecords = 0;
                // Parameters are built from the same filter and flags as the SQL text, so every
                // placeholder that was appended has a value.
                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // The paged SQL holds two statements, so QueryMultipleAsync is used and its
                // results are read in order: first the page of rows, then the single FOUND_ROWS
                // value.
                if (hasPaging)
                {
                    using var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false);
                    items = await result.ReadAsync<LastMinuteRiskAssessmentResponseDto>().ConfigureAwait(false);
                    rows = items.ToList();
                    // FOUND_ROWS is cast to SIGNED and read as long, then narrowed to int, and an
                    // empty result gives 0.
                    totalRecords = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                }
                else
                {
                    // Without paging every matching row is returned, so their count is the total.
                    items = await _conn.QueryAsync<LastMinuteRiskAssessmentResponseDto>(query, parameters).ConfigureAwait(false);
                    rows = items.ToList();
                    totalRecords = rows.Count;
                }

                return new LastMinuteRiskAssessmentListResponseDto
                {
                    LastMinuteRiskAssessmentList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// For example, PageNumber 2 with PageLimit 0 or null means no paging, and all matching
        /// rows are returned.
        /// </summary>
        private static bool HasPaging(LastMinuteRiskAssessmentFilterParamDto filter)
        {
            return filter.PageNumber.HasValue &&
                   filter.PageLimit.HasValue &&
                   filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first requested sort key, trimmed and lower-cased, to a fixed column
        /// expression. Only these fixed strings reach the ORDER BY text, and unknown, empty or
        /// missing keys fall back to lastMinuteRiskAssessment.id.
        /// </summary>
        private static string GetSortColumn(LastMinuteRiskAssessmentFilterParamDto filter)
        {
            var sortColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            return sortColumn.Trim().ToLowerInvariant() switch
            {
                "uid" => "lastMinuteRiskAssessment.uid",
                "id" => "lastMinuteRiskAssessment.id",
                "site" or "sitename" => "il.location_name",
                "category" or "categoryname" => "cc.name",
                "department" or "departmentname" => "lastMinuteRiskAssessment.id",
                "requestedby" or "initiatedby" => "u.display_name",
                "status" => "lastMinuteRiskAssessment.last_minute_risk_assessment_state",
                "createdon" => "lastMinuteRiskAssessment.created_on",
                _ => "lastMinuteRiskAssessment.id"
            };
        }

        private static string GetSortOrder(LastMinuteRiskAssessmentFilterParamDto filter)
        {
            // Only the first entry counts: 'asc' in any letter case gives ASC, and anything else,
            // including null or an empty list, gives DESC.
            return filter.SortingOrder?.FirstOrDefault()?.Equals("asc", StringComparison.OrdinalIgnoreCase) == true
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL. The fragments appended here reference values only through
        /// @-placeholders that BuildGetAllParameters binds.
        /// </summary>
        private static string BuildGetAllQuery(
            LastMinuteRiskAssessmentFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL keep the number of rows matched before LIMIT, which
            // FOUND_ROWS() returns in the second statement.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The checks table is LEFT JOINed on its active rows, so assessments without checks
            // still appear with null check columns. @Status serves both the join and the main
            // filter.
            query.Append(@"
                lastMinuteRiskAssessment.id AS Id,
                lastMinuteRiskAssessment.uid AS Uid,
                lastMinuteRiskAssessment.organisation_id AS OrganisationId,
                lastMinuteRiskAssessment.site_id AS SiteId,
                il.location_name AS SiteName,
                lastMinuteRiskAssessment.category_id AS CategoryId,
                cc.name AS CategoryName,
                lastMinuteRiskAssessment.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                lastMinuteRiskAssessment.last_minute_risk_assessment_state 
                    AS LastMinuteRiskAssessmentStatusName,
                lastMinuteRiskAssessment.last_minute_risk_assessment_state_type_id 
                    AS LastMinuteRiskAssessmentStatusId,
                lastMinuteRiskAssessment.created_on AS CreatedOn,
                lastMinuteRiskAssessment.modified_on AS ModifiedOn,
                lastMinuteRiskAssessment.created_by AS CreatedBy,
                lastMinuteRiskAssessment.modified_by AS ModifiedBy,
                lastMinuteRiskAssessment.status AS Status,
                bmc.checks AS Checks,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM last_minute_risk_assessment lastMinuteRiskAssessment
            LEFT JOIN incident_locations il ON il.id = lastMinuteRiskAssessment.site_id
            LEFT JOIN category_configurations cc ON cc.id = lastMinuteRiskAssessment.category_id
            LEFT JOIN users u ON u.id = lastMinuteRiskAssessment.created_by
            LEFT JOIN last_minute_risk_assessment_checks bmc
                ON bmc.last_minute_risk_assessment_id = lastMinuteRiskAssessment.id
                AND bmc.status = @Status
            WHERE lastMinuteRiskAssessment.organisation_id = @OrgId
              AND lastMinuteRiskAssessment.status = @Status");

            // Every filter fragment begins with AND and so extends the base WHERE clause.
            AppendGetAllFilters(query, filter);

            if (filter.ShowOwnOnly)
            {
                // The own-records predicate is given the main table and checks aliases. Its
                // parameters are added in BuildGetAllParameters under the same ShowOwnOnly flag.
                query.Append(VisibilityQueryHelper.BuildShowOwnPredicate(
                    "lastMinuteRiskAssessment", "bmc", "category_id", "created_by"));
            }
            // ORDER BY follows every filter and precedes LIMIT, the order MySQL requires.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // @PageNumber is bound to the row offset rather than the page number: page 3 with
                // limit 20 binds offset 40 and limit 20.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(
            StringBuilder query,
            LastMinuteRiskAssessmentFilterParamDto filter)
        {
            // Each list filter is added only when its list has items, so an empty or null list
            // means no restriction rather than no match.
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND lastMinuteRiskAssessment.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND lastMinuteRiskAssessment.created_by IN @InitiatedBy");
            }

            if (filter.LastMinuteRiskAssessmentStatusId != null && filter.LastMinuteRiskAssessmentStatusId.Any())
            {
                query.Append(" AND lastMinuteRiskAssessment.last_minute_risk_assessment_state_type_id IN @LastMinuteRiskAssessmentStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND lastMinuteRiskAssessment.category_id IN @CategoryIds");
            }

            if (filter.FromDate.HasValue)
            {
                // DATE() on both sides compares calendar days only, so each bound includes its
                // whole day.
                query.Append(" AND DATE(lastMinuteRiskAssessment.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(lastMinuteRiskAssessment.created_on) <= DATE(@ToDate)");
            }

            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // The term is matched as a substring, because the parameter is wrapped in %,
                // against uid, site, category, creator name, state text and the created date
                // formatted as day, abbreviated month and year.
                query.Append(@"
                    AND (
                        lastMinuteRiskAssessment.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR lastMinuteRiskAssessment.last_minute_risk_assessment_state LIKE @SearchTerm
                        OR DATE_FORMAT(lastMinuteRiskAssessment.created_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
            

            // Pending-with-me with no ids appends an always-false condition, so the list comes
            // back empty instead of unfiltered.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    query.Append(" AND lastMinuteRiskAssessment.id IN @PendingWithMeIds");
                }
                else
                {
                    query.Append(" AND 1=0");
                }
            }
        }

        /// <summary>
        /// Adds one EXISTS clause per association entry that has target ids. Each clause requires
        /// an active link from this assessment to one of those target records through an active
        /// primary association config. Clauses are joined with AND, so a record must satisfy every
        /// entry.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto>? associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (var i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];

                if (association.TargetRecordIds != null && association.TargetRecordIds.Any())
                {
                    // The placeholder suffix is the entry's list index. BuildGetAllParameters adds
                    // TargetModuleId_i and TargetRecordIds_i with the same index and the same skip
                    // rule, so entries 0 and 2 stay aligned even when entry 1 is skipped.
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = lastMinuteRiskAssessment.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{i}
                          AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
                }
            }
        }

        /// <summary>
        /// Binds every placeholder the built SQL may use. List parameters default to empty lists
        /// and are bound even when unused, because the SQL only references those whose filter was
        /// appended.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            LastMinuteRiskAssessmentFilterParamDto filter)
        {
            var pageNumber = filter.PageNumber;
            var pageLimit = filter.PageLimit;
            // The offset is computed only when HasPaging holds, which also ensures both values are
            // non-null for the ! operators.
            int? offset = HasPaging(filter)
                ? GetPageOffset(pageNumber!.Value, pageLimit!.Value)
                : null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("LastMinuteRiskAssessmentStatusIds", filter.LastMinuteRiskAssessmentStatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // Trimmed and wrapped for LIKE, so ' north ' becomes '%north%'. With no term it
            // becomes '%%', but the search clause is then never appended.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            parameters.Add("PageNumber", offset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.ShowOwnOnly)
            {
                // This branch must match the ShowOwnOnly branch in BuildGetAllQuery so every
                // placeholder of the predicate is bound.
                VisibilityQueryHelper.AddShowOwnParameters(
                    parameters, orgId, sourceModuleId, filter.CurrentUserId);
            }

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (var i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var association = filter.AssociationFilters[i];

                    if (association.TargetRecordIds != null && association.TargetRecordIds.Any())
                    {
                        // The same index i is used as in AppendAssociationFilters, so the names
                        // line up with the EXISTS clause built for this entry.
                        parameters.Add($"TargetModuleId_{i}", association.TargetModuleId);
                        parameters.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                    }
                }
            }
            // This is bound only when the IN clause was appended. The empty case uses 1=0 and
            // needs no parameter.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }
        #endregion
        #region Pending With Me
        /// <summary>
        /// Synchronously asks PendingWithMeQueryHelper for ids of this module's assessments pending
        /// with the current user. It passes the assessment table, checks table and the column names
        /// the helper should use.
        /// </summary>
        public List<int> GetPendingWithMeLastMinuteRiskAssessmentIds(
            int orgId,
            int moduleId,
            int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                    return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "last_minute_risk_assessment",
                    "last_minute_risk_assessment_checks",
                    "last_minute_risk_assessment_id",
                    "last_minute_risk_assessment_state",
                    "last_minute_risk_assessment_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion

        /// <summary>
        /// Turns a 1-based page number into a row offset and treats page numbers below 1 as page 1,
        /// so (0, 25) gives 0 and (4, 25) gives 75.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Sets one active assessment in the organisation to Inactive and stamps modified_on and
        /// modified_by. It returns true only if a row changed, so a missing or already-deleted
        /// record gives false. Checks rows are soft-deleted separately by
        /// SoftDeleteLastMinuteRiskAssessmentChecksByLastMinuteRiskAssessmentIdAsync.
        /// </summary>
        public async Task<bool> SoftDeleteLastMinuteRiskAssessmentAsync(int orgId, int lastMinuteRiskAssessmentId, int currentUserId, IDbTransaction? tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var sql = @"
                    UPDATE last_minute_risk_assessment
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @LastMinuteRiskAssessmentId
                      AND status = @ActiveStatus;";

                var rowsAffected = await _conn.ExecuteAsync(sql, new
                {
                    OrgId = orgId,
                    LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, transaction: tx).ConfigureAwait(false);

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

        #region Transition History

        /// <summary>
        /// Returns the three check columns from an active checks row of the assessment, or null
        /// when none is active. LIMIT 1 without ORDER BY takes whichever active row MySQL returns
        /// first.
        /// </summary>
        public async Task<LastMinuteRiskAssessmentChecksDbo?> GetLastMinuteRiskAssessmentChecksAsync(int lastMinuteRiskAssessmentId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new
                {
                    LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<LastMinuteRiskAssessmentChecksDbo?>(@"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM last_minute_risk_assessment_checks
            WHERE last_minute_risk_assessment_id = @LastMinuteRiskAssessmentId 
            AND status = @Status
            LIMIT 1;
        ", parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only transition_history from an active checks row, which is null when there is
        /// no such row or the column itself is null.
        /// </summary>
        public async Task<string?> GetLastMinuteRiskAssessmentTransitionHistoryAsync(int lastMinuteRiskAssessmentId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new
                {
                    LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<string?>(@"
            SELECT transition_history AS TransitionHistory
            FROM last_minute_risk_assessment_checks
            WHERE last_minute_risk_assessment_id = @LastMinuteRiskAssessmentId 
            AND status = @Status
            LIMIT 1;
        ", parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion
    }
}
