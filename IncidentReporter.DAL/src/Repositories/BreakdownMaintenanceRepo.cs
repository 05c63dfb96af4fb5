/*
 * Reads and writes breakdown maintenance records in MySQL through Dapper. It covers the main
 * breakdown_maintenance rows, their companion breakdown_maintenance_checks rows, and category
 * lookups in category_configurations. Every method works on the _conn connection inherited from
 * BaseRepo. Read methods call OpenConnection themselves and pass the returned flag to
 * CloseConnection in a finally block. Write methods take an optional transaction and only open and
 * close the connection when none is given. Records are soft-deleted by moving status from
 * RecordStatus.Active to RecordStatus.Inactive, and the paged list query is built by private
 * helpers whose SQL clauses and named parameters must stay in step.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Text;
using Dapper;
using System.Data;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.BreakdownMaintenance;
using IncidentReporter.DAL.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.DAL.Repositories
{

    /// <summary>
    /// Repository over breakdown maintenance tables that relies on BaseRepo for the _conn field and
    /// for the OpenConnection and CloseConnection pair used around every query.
    /// </summary>
    public class BreakdownMaintenanceRepo : BaseRepo
    {
        // Constructor accepting the connection string
        public BreakdownMaintenanceRepo(string connectionString) : base(connectionString) { }

        // Constructor accepting the existing MySql connection
        public BreakdownMaintenanceRepo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn) { }


        /// <summary>
        /// Reports whether categoryId names an active category configuration of this organisation
        /// and module, by counting matching rows and returning true for any count above zero.
        /// </summary>
        public async Task<bool> IsValidBreakdownMaintenanceCategoryIdAsync(int orgId, int categoryId , int moduleId)
        {
            // Ids of zero or below are rejected before any connection is opened, so such a call
            // never touches the database.
            if (categoryId <= 0)
            {
                return false;
            }

            // Holds the result of OpenConnection so the finally block can hand the same flag to
            // CloseConnection, even when the query throws.
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // All four conditions must hold at once. A category that exists but is inactive,
                // belongs to another organisation or sits under a different module counts as zero
                // and yields false.
                var count = await
                    _conn.ExecuteScalarAsync<int>(
                        @"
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
                        }).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up the short_code of one active category for the given organisation and module.
        /// Unlike the validity check, it does not screen categoryId first.
        /// </summary>
        public async Task<string> GetBreakdownMaintenanceCategoryShortCodeByIdAsync(
        int orgId,
        int categoryId , int moduleId )
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // QueryFirstOrDefaultAsync<string> gives null when no row matches, so callers
                // receive null rather than an exception for an unknown, inactive or foreign
                // category.
                var shortCode =
                    await _conn.QueryFirstOrDefaultAsync<string>(
                        @"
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

                return shortCode;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Returns the uid of every breakdown_maintenance row in the organisation. There is no
        /// status filter, so soft-deleted records are included alongside active ones.
        /// </summary>
        public async Task<System.Collections.Generic.List<string>> GetExistingBreakdownMaintenanceUidsAsync(int orgId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var uids = await _conn.QueryAsync<string>(
                    @"
                    SELECT uid
                    FROM breakdown_maintenance
                    WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId })
                    .ConfigureAwait(false);

                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one breakdown_maintenance row from the properties of the dbo and returns the new
        /// auto-increment id. When tx is supplied, the connection is not opened here, so the caller
        /// must already have _conn open with that transaction on it.
        /// </summary>
        public async Task<int> InsertBreakdownMaintenanceAsync(BreakdownMaintenanceDbo breakdownMaintenance, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                // Opening only without a transaction lets several writes share one caller-owned
                // connection and transaction. The finally block mirrors this check so a shared
                // connection is not closed here.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The INSERT and the SELECT LAST_INSERT_ID() run as one batch on the same
                // connection, so the scalar read back is the id generated by this insert.
                // ExecuteScalarAsync<int> turns that value into the method's result.
                var breakdownMaintenanceId = await _conn.ExecuteScalarAsync<int>(
                    @"
                    INSERT INTO breakdown_maintenance
                        (uid, organisation_id, site_id, category_id, due_date,
                         breakdown_maintenance_state,
                         breakdown_maintenance_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId, @DueDate,
                         @BreakdownMaintenanceState,
                         @BreakdownMaintenanceStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();", breakdownMaintenance, tx).ConfigureAwait(false);

                return breakdownMaintenanceId;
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
        /// Updates the editable columns of one record and returns the number of rows changed. uid,
        /// created_on, created_by and status are not in the SET list and keep their stored values.
        /// </summary>
        public async Task<int> UpdateBreakdownMaintenanceAsync(BreakdownMaintenanceDbo breakdownMaintenance, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The WHERE clause uses Id, OrganisationId and Status taken from the dbo itself.
                // The row is only touched when all three match, and a result of 0 means nothing
                // was found to update.
                var rowsAffected = await _conn.ExecuteAsync(
                    @"
                    UPDATE breakdown_maintenance
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        due_date = @DueDate,
                        breakdown_maintenance_state = @BreakdownMaintenanceState,
                        breakdown_maintenance_state_type_id = @BreakdownMaintenanceStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;", breakdownMaintenance, tx).ConfigureAwait(false);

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




        /// <summary>
        /// Inserts one breakdown_maintenance_checks row, including transition_history, for the
        /// record named by BreakdownMaintenanceId. It returns the affected row count rather than a
        /// generated id.
        /// </summary>
        public async Task<int> InsertBreakdownMaintenanceChecksAsync(BreakdownMaintenanceChecksDbo breakdownMaintenanceChecks, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var rowsAffected = await _conn.ExecuteAsync(
                @"
                INSERT INTO breakdown_maintenance_checks
                 (breakdown_maintenance_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@BreakdownMaintenanceId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);", breakdownMaintenanceChecks, tx).ConfigureAwait(false);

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

        /// <summary>
        /// Soft-deletes every active checks row of one record by setting it inactive and stamping
        /// modified_on with the current UTC time and modified_by with currentUserId.
        /// </summary>
        public async Task<int> SoftDeleteBreakdownMaintenanceChecksByBreakdownMaintenanceIdAsync(
        int breakdownMaintenanceId,
        int currentUserId,
        IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The filter is only on breakdown_maintenance_id and the active status, not on
                // organisation. Rows that are already inactive are left unchanged, so a second
                // call returns 0.
                var rowsAffected = await _conn.ExecuteAsync(
                    @"
                    UPDATE breakdown_maintenance_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE breakdown_maintenance_id = @BreakdownMaintenanceId
                      AND status = @ActiveStatus;",
                    new
                    {
                        BreakdownMaintenanceId = breakdownMaintenanceId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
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
        /// <summary>
        /// Overwrites the three check columns and the modified stamp on the active checks row of
        /// one record, matched by record id and organisation. The method returns the affected row
        /// count.
        /// </summary>
        public async Task<int> UpdateBreakdownMaintenanceChecksAsync(BreakdownMaintenanceChecksDbo checksDbo, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Status is fixed to RecordStatus.Active instead of being read from the dbo.
                // transition_history is not in the SET list, so this call leaves the stored
                // history as it was.
                var rowsAffected = await _conn.ExecuteAsync(
                    @"
                    UPDATE breakdown_maintenance_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE breakdown_maintenance_id = @BreakdownMaintenanceId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;",
                    new
                    {
                        Checks = checksDbo.Checks,
                        ActionChecks = checksDbo.ActionChecks,
                        ListPageChecks = checksDbo.ListPageChecks,
                        ModifiedOn = checksDbo.ModifiedOn,
                        ModifiedBy = checksDbo.ModifiedBy,
                        BreakdownMaintenanceId = checksDbo.BreakdownMaintenanceId,
                        OrganisationId = checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        TransitionHistory = checksDbo.TransitionHistory
                    },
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

        /// <summary>
        /// Fetches the raw breakdown_maintenance row as a dbo, with each column aliased to its
        /// property name. The result is null when the id is not an active record of this
        /// organisation.
        /// </summary>
        public async Task<BreakdownMaintenanceDbo> GetBreakdownMaintenanceByIdRecordAsync(int orgId, int breakdownMaintenanceId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var dbo = await _conn.QueryFirstOrDefaultAsync<BreakdownMaintenanceDbo>(
                    @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        due_date AS DueDate,
                        breakdown_maintenance_state AS BreakdownMaintenanceState,
                        breakdown_maintenance_state_type_id AS BreakdownMaintenanceStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM breakdown_maintenance
                    WHERE organisation_id = @OrgId
                      AND id = @BreakdownMaintenanceId
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        BreakdownMaintenanceId = breakdownMaintenanceId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                return dbo;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view of one active record in three queries on the same open
        /// connection. The first fetches the main row with site, category and creator names, and
        /// the next two fetch the checks and action_checks columns.
        /// </summary>
        public async Task<BreakdownMaintenanceResponseDto> GetBreakdownMaintenanceDetailsByIdAsync(int orgId, int breakdownMaintenanceId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The LEFT JOINs keep the record even when its site, category or creating user has
                // no matching row. In that case the name columns SiteName, CategoryName and
                // InitiatedByName come back null.
                var dto = await _conn.QueryFirstOrDefaultAsync<BreakdownMaintenanceResponseDto>(
                   @"
                   SELECT
                       breakdownMaintenance.id AS Id,
                       breakdownMaintenance.uid AS Uid,
                       breakdownMaintenance.organisation_id AS OrganisationId,
                       breakdownMaintenance.site_id AS SiteId,
                       il.location_name AS SiteName,
                       breakdownMaintenance.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       breakdownMaintenance.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       breakdownMaintenance.due_date AS DueDate,
                       breakdownMaintenance.breakdown_maintenance_state 
                           AS BreakdownMaintenanceStatusName,
                       breakdownMaintenance.breakdown_maintenance_state_type_id 
                           AS BreakdownMaintenanceStatusId,
                       breakdownMaintenance.created_on AS CreatedOn,
                       breakdownMaintenance.modified_on AS ModifiedOn,
                       breakdownMaintenance.created_by AS CreatedBy,
                       breakdownMaintenance.modified_by AS ModifiedBy,
                       breakdownMaintenance.status AS Status
                   FROM breakdown_maintenance breakdownMaintenance
                   LEFT JOIN incident_locations il ON il.id = breakdownMaintenance.site_id
                   LEFT JOIN category_configurations cc ON cc.id = breakdownMaintenance.category_id
                   LEFT JOIN users u ON u.id = breakdownMaintenance.created_by
                   WHERE breakdownMaintenance.organisation_id = @OrgId
                     AND breakdownMaintenance.id = @BreakdownMaintenanceId
                     AND breakdownMaintenance.status = @Status
                   LIMIT 1;",
                   new
                   {
                       OrgId = orgId,
                       BreakdownMaintenanceId = breakdownMaintenanceId,
                       Status = RecordStatus.Active
                   }).ConfigureAwait(false);

                // Returning here skips both checks queries, so a missing or inactive record costs
                // a single round trip.
                if (dto == null)
                {
                    return null;
                }

                // If several active checks rows exist, ORDER BY id DESC with LIMIT 1 picks the one
                // inserted last.
                var checks = await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
                    SELECT checks
                    FROM breakdown_maintenance_checks
                    WHERE breakdown_maintenance_id = @BreakdownMaintenanceId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new
                    {
                        BreakdownMaintenanceId = breakdownMaintenanceId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // A null, empty or whitespace value leaves dto.Checks as the query mapped it, and
                // no parse is attempted.
                if (!string.IsNullOrWhiteSpace(checks))
                {
                    try
                    {
                        // Valid JSON is stored as a JToken so it serialises as structured JSON.
                        // Text that fails to parse lands in the catch and is kept as the plain
                        // string, so the property holds either form.
                        dto.Checks = JToken.Parse(checks);
                    }
                    catch
                    {
                        dto.Checks = checks;
                    }
                }

                // Runs the same latest-active-row query as above, but for action_checks. The two
                // values are therefore read separately and could in principle come from different
                // rows if one is written between the reads.
                var actionChecks = await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
                    SELECT action_checks
                    FROM breakdown_maintenance_checks
                    WHERE breakdown_maintenance_id = @BreakdownMaintenanceId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new
                    {
                        BreakdownMaintenanceId = breakdownMaintenanceId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Follows the same parse-or-keep-raw rule as the checks column above.
                if (!string.IsNullOrWhiteSpace(actionChecks))
                {
                    try
                    {
                        dto.ActionChecks = JToken.Parse(actionChecks);
                    }
                    catch
                    {
                        dto.ActionChecks = actionChecks;
                    }
                }


                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Returns the ids of active records in the organisation whose category_id is one of
        /// categoryIds. Dapper expands the list into the IN clause.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var ids = await _conn.QueryAsync<int>(
                    @"
                    SELECT id
                    FROM breakdown_maintenance
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                 new { OrgId = orgId, CategoryIds = categoryIds, Status = RecordStatus.Active })
                 .ConfigureAwait(false);

                return ids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads only category_id of one active record, mapped to CategoryTypeId on the dimensions
        /// dto. The result is null when no active record matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromBreakdownMaintenanceByIdAsync(int orgId, int breakdownMaintenanceId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var dimensionsDto = await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    @"
                    SELECT
                        breakdownMaintenance.category_id AS CategoryTypeId
                    FROM breakdown_maintenance breakdownMaintenance
                    WHERE breakdownMaintenance.organisation_id = @OrgId
                      AND breakdownMaintenance.id = @BreakdownMaintenanceId
                      AND breakdownMaintenance.status = @Status",
                    new { OrgId = orgId, BreakdownMaintenanceId = breakdownMaintenanceId, Status = RecordStatus.Active })
                    .ConfigureAwait(false);

                return dimensionsDto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns one page, or the whole set, of active records matching the filter, together with
        /// a total count. It composes the SQL text and the parameter set separately, then runs them
        /// in one call.
        /// </summary>
        public async Task<BreakdownMaintenanceListResponseDto> GetAllBreakdownMaintenancesAsync(int orgId, BreakdownMaintenanceFilterParamDto filter)
        {
            var isOpened = false;

            try
            {
                // A null filter becomes an empty one. That means no paging, sorting by id
                // descending, and no extra conditions, so every active record of the organisation
                // is returned.
                filter = filter ?? new BreakdownMaintenanceFilterParamDto();

                // The module lookup runs on the shared _conn before OpenConnection is called here.
                // Its id feeds the SourceModuleId parameter used by association filters.
                var moduleRepo = new TaltetorRepo(_conn);
                var sourceModuleId = moduleRepo.GetMimetoModuleIdByModuleName("Breakdown Maintenance");

                var hasPaging = HasPaging(filter);
                var sortColumn = GetSortColumn(filter);
                var sortOrder = GetSortOrder(filter);

                var queryString = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                var breakdownMaintenanceList = new List<BreakdownMaintenanceResponseDto>();
                var totalRecords = 0;

                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // With paging, the batch returns two result sets that must be read in order: first
                // the page of rows, then the FOUND_ROWS count. Reading them the other way round
                // would map the wrong set.
                if (hasPaging)
                {
                    using (var result = await _conn.QueryMultipleAsync(queryString, parameters).ConfigureAwait(false))
                    {
                        var rows = await result.ReadAsync<BreakdownMaintenanceResponseDto>().ConfigureAwait(false);
                        breakdownMaintenanceList = rows.ToList();

                        var totalRows = await result.ReadAsync<long>().ConfigureAwait(false);
                        // The count arrives as a long because the query casts it to SIGNED.
                        // Convert.ToInt32 narrows it, and FirstOrDefault yields 0 if the set is
                        // empty.
                        totalRecords = Convert.ToInt32(totalRows.ToList().FirstOrDefault());
                    }
                }
                else
                {
                    var rows = await _conn.QueryAsync<BreakdownMaintenanceResponseDto>(queryString, parameters).ConfigureAwait(false);
                    breakdownMaintenanceList = rows.ToList();
                    // Without paging, the full result is in memory, so its length is the total.
                    totalRecords = breakdownMaintenanceList.Count;
                }

                return new BreakdownMaintenanceListResponseDto
                {
                    BreakdownMaintenanceList = breakdownMaintenanceList,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #region --- Get All private Methods ---

        /// <summary>
        /// Paging applies only when both PageNumber and PageLimit are set and the limit is
        /// positive. A PageLimit of 0, or a missing PageNumber, returns all rows in one query
        /// without a count batch.
        /// </summary>
        private static bool HasPaging(BreakdownMaintenanceFilterParamDto filter)
        {
            return filter.PageNumber.HasValue &&
                   filter.PageLimit.HasValue &&
                   filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first requested sort name, trimmed and lowercased, onto a fixed SQL expression.
        /// For example, " SiteName " becomes "sitename" and sorts by il.location_name. Names that
        /// are not listed, and an empty or missing list, fall back to the record id, so ORDER BY
        /// only ever receives one of these strings.
        /// </summary>
        private static string GetSortColumn(BreakdownMaintenanceFilterParamDto filter)
        {
            var sortColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            return sortColumn.Trim().ToLowerInvariant() switch
            {
                "uid" => "breakdownMaintenance.uid",
                "id" => "breakdownMaintenance.id",
                "site" or "sitename" => "il.location_name",
                "category" or "categoryname" => "cc.name",
                "department" or "departmentname" => "breakdownMaintenance.id",
                "requestedby" or "initiatedby" => "u.display_name",
                "status" => "breakdownMaintenance.breakdown_maintenance_state",
                "duedate" => "breakdownMaintenance.due_date",
                "createdon" => "breakdownMaintenance.created_on",
                _ => "breakdownMaintenance.id"
            };
        }

        /// <summary>
        /// Only a first entry equal to "asc" in any letter case gives ASC. A null or empty list, or
        /// any other word, gives DESC.
        /// </summary>
        private static string GetSortOrder(BreakdownMaintenanceFilterParamDto filter)
        {
            return filter.SortingOrder != null &&
                   filter.SortingOrder.Any() &&
                   string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        private static string BuildGetAllQuery(
            BreakdownMaintenanceFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS is only added when paging, because it pairs with the
            // FOUND_ROWS() statement appended below. Together they report how many rows would
            // match without the LIMIT.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            // The checks table is LEFT JOINed on the active status, so records without an active
            // checks row still appear, with null Checks, ActionChecks and ListPageChecks.
            query.Append(@"
                breakdownMaintenance.id AS Id,
                breakdownMaintenance.uid AS Uid,
                breakdownMaintenance.organisation_id AS OrganisationId,
                breakdownMaintenance.site_id AS SiteId,
                il.location_name AS SiteName,
                breakdownMaintenance.category_id AS CategoryId,
                cc.name AS CategoryName,
                breakdownMaintenance.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                breakdownMaintenance.due_date AS DueDate,
                breakdownMaintenance.breakdown_maintenance_state 
                    AS BreakdownMaintenanceStatusName,
                breakdownMaintenance.breakdown_maintenance_state_type_id 
                    AS BreakdownMaintenanceStatusId,
                breakdownMaintenance.created_on AS CreatedOn,
                breakdownMaintenance.modified_on AS ModifiedOn,
                breakdownMaintenance.created_by AS CreatedBy,
                breakdownMaintenance.modified_by AS ModifiedBy,
                breakdownMaintenance.status AS Status,
                bmc.checks AS Checks,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM breakdown_maintenance breakdownMaintenance
            LEFT JOIN incident_locations il ON il.id = breakdownMaintenance.site_id
            LEFT JOIN category_configurations cc ON cc.id = breakdownMaintenance.category_id
            LEFT JOIN users u ON u.id = breakdownMaintenance.created_by
            LEFT JOIN breakdown_maintenance_checks bmc
                ON bmc.breakdown_maintenance_id = breakdownMaintenance.id
                AND bmc.status = @Status
            WHERE breakdownMaintenance.organisation_id = @OrgId
              AND breakdownMaintenance.status = @Status");

            // Filters are appended after the base WHERE, so each one begins with AND.
            AppendGetAllFilters(query, filter);

            // sortColumn and sortOrder are concatenated rather than parameterised. They only ever
            // hold the fixed strings returned by GetSortColumn and GetSortOrder.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // @PageNumber here carries the row offset computed by GetPageOffset, not the page
                // number itself, because MySQL's LIMIT takes offset then count.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Adds one AND clause for each filter the caller filled in. A null or empty list adds
        /// nothing, so an empty IN list never reaches the SQL.
        /// </summary>
        private static void AppendGetAllFilters(
            StringBuilder query,
            BreakdownMaintenanceFilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND breakdownMaintenance.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND breakdownMaintenance.created_by IN @InitiatedBy");
            }

            if (filter.BreakdownMaintenanceStatusId != null &&
                filter.BreakdownMaintenanceStatusId.Any())
            {
                query.Append(" AND breakdownMaintenance.breakdown_maintenance_state_type_id IN @BreakdownMaintenanceStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND breakdownMaintenance.category_id IN @CategoryIds");
            }

            // Both date bounds compare calendar dates through DATE(), so the range is inclusive of
            // whole days. A ToDate carrying a time of day still admits every record created on
            // that day.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(breakdownMaintenance.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(breakdownMaintenance.created_on) <= DATE(@ToDate)");
            }

            // One search term is matched as a substring across uid, site, category, creator, state
            // text and both dates. The dates are rendered as a two-digit day, abbreviated month
            // name and four-digit year joined by hyphens, so a user can search by date text.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        breakdownMaintenance.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR breakdownMaintenance.breakdown_maintenance_state LIKE @SearchTerm
                        OR DATE_FORMAT(breakdownMaintenance.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(breakdownMaintenance.due_date, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);

            // When pending-with-me is requested but no ids were supplied, AND 1=0 makes the query
            // return no rows instead of ignoring the filter.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    query.Append(" AND breakdownMaintenance.id IN @PendingWithMeIds");
                }
                else
                {
                    query.Append(" AND 1=0");
                }
            }
        }

        /// <summary>
        /// Adds one EXISTS clause per association filter that has target ids. Each clause requires
        /// an active link from this record to one of those targets in the given target module,
        /// through an active primary association config.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // The loop index becomes the parameter suffix. BuildGetAllParameters walks the same
            // list with the same skip rule, so, for example, filters at positions 0 and 2 use the
            // suffixes _0 and _2 on both sides.
            for (var index = 0; index < associationFilters.Count; index++)
            {
                var associationFilter = associationFilters[index];

                if (associationFilter.TargetRecordIds == null ||
                    !associationFilter.TargetRecordIds.Any())
                {
                    continue;
                }

                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = breakdownMaintenance.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{index}
                          AND mra.target_record_id IN @TargetRecordIds_{index}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
            }
        }

        /// <summary>
        /// Creates the named values for the query from BuildGetAllQuery. It adds a value for every
        /// optional list or date even when its clause is absent, defaulting null lists to empty
        /// ones.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            BreakdownMaintenanceFilterParamDto filter)
        {
            var paging = HasPaging(filter);
            // Converts the page number into a row offset only when paging is on. Otherwise the
            // PageNumber parameter is null and unused.
            var pageOffset = paging
                ? GetPageOffset(filter.PageNumber.Value, filter.PageLimit.Value)
                : (int?)null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);

            parameters.Add(
                "SiteIds",
                filter.SiteIds ?? new List<int>());

            parameters.Add(
                "InitiatedBy",
                filter.InitiatedBy ?? new List<int>());

            parameters.Add(
                "CategoryIds",
                filter.CategoryIds ?? new List<int>());

            parameters.Add(
                "BreakdownMaintenanceStatusIds",
                filter.BreakdownMaintenanceStatusId ?? new List<int>());

            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The term is trimmed and wrapped in % for a contains match. For example, "pump "
            // becomes "%pump%". With no term this yields "%%", but the search clause is then not
            // appended.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");

            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", filter.PageLimit);

            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters != null &&
                filter.AssociationFilters.Any())
            {
                for (var index = 0; index < filter.AssociationFilters.Count; index++)
                {
                    var associationFilter = filter.AssociationFilters[index];

                    // Must skip exactly the entries AppendAssociationFilters skips. Otherwise a
                    // _{index} name in the SQL would have no matching value.
                    if (associationFilter.TargetRecordIds == null ||
                        !associationFilter.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    parameters.Add(
                        $"TargetModuleId_{index}",
                        associationFilter.TargetModuleId);

                    parameters.Add(
                        $"TargetRecordIds_{index}",
                        associationFilter.TargetRecordIds);
                }
            }

            // PendingWithMeIds is only added under the same condition that makes
            // AppendGetAllFilters emit its IN clause. When the ids are missing, the SQL uses 1=0
            // and needs no value.
            if (filter.ShowPendingWithMe &&
                filter.PendingWithMeIds != null &&
                filter.PendingWithMeIds.Any())
            {
                parameters.Add(
                    "PendingWithMeIds",
                    filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Synchronous lookup of the ids of records awaiting the current user. It passes this
        /// module's table and column names to the shared PendingWithMeQueryHelper, which runs on
        /// the opened _conn.
        /// </summary>
        public List<int> GetPendingWithMeBreakdownMaintenanceIds(
    int orgId,
    int moduleId,
    int currentUserId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "breakdown_maintenance",
                    "breakdown_maintenance_checks",
                    "breakdown_maintenance_id",
                    "breakdown_maintenance_state",
                    "breakdown_maintenance_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Turns a one-based page number into a zero-based offset. For example, page 3 with a limit
        /// of 20 gives (3-1)*20 = 40. A page of 0 or below is treated as page 1, giving 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        #endregion



        /// <summary>
        /// Soft-deletes one active record of the organisation by marking it inactive with the
        /// current UTC time and user. It returns true only when a row changed, so an unknown,
        /// foreign or already deleted record yields false. Its checks rows are handled separately.
        /// </summary>
        public async Task<bool> SoftDeleteBreakdownMaintenanceAsync(int orgId, int breakdownMaintenanceId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var rowsAffected = await _conn.ExecuteAsync(
                    @"
                    UPDATE breakdown_maintenance
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @BreakdownMaintenanceId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        BreakdownMaintenanceId = breakdownMaintenanceId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                     tx).ConfigureAwait(false);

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

        /// <summary>
        /// Fetches the three check columns of the record's active checks row. Only Checks,
        /// ActionChecks and ListPageChecks are mapped, so the dbo's other properties keep their
        /// defaults, and the result is null when there is no active row.
        /// </summary>
        public async Task<BreakdownMaintenanceChecksDbo> GetBreakdownMaintenanceChecksAsync(int breakdownMaintenanceId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    BreakdownMaintenanceId = breakdownMaintenanceId,
                    Status = RecordStatus.Active
                };

                // There is no ORDER BY before LIMIT 1, so with several active rows the database
                // decides which one is returned. The detail method instead takes the highest id.
                var checksDbo = await _conn.QueryFirstOrDefaultAsync<BreakdownMaintenanceChecksDbo>(
            @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM breakdown_maintenance_checks
            WHERE breakdown_maintenance_id = @BreakdownMaintenanceId AND status = @Status
            LIMIT 1;
        ", param).ConfigureAwait(false);

                return checksDbo;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns the stored transition_history text of the record's active checks row. The result
        /// is null when there is no such row or when the column is null.
        /// </summary>
        public async Task<string> GetBreakdownMaintenanceTransitionHistoryAsync(int breakdownMaintenanceId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    BreakdownMaintenanceId = breakdownMaintenanceId,
                    Status = RecordStatus.Active
                };

                var transitionHistory = await _conn.QueryFirstOrDefaultAsync<string>(
            @"
            SELECT transition_history AS TransitionHistory
            FROM breakdown_maintenance_checks
            WHERE breakdown_maintenance_id = @BreakdownMaintenanceId AND status = @Status
            LIMIT 1;
        ", param).ConfigureAwait(false);

                return transitionHistory;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


    }
}
