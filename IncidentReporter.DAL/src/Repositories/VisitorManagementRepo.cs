/*
 * Reads and writes visitor records and their related rows in MySQL through Dapper: the
 * visitor_management table, its checks rows, gate and pass one-time codes, and a filtered, sorted,
 * optionally paged list view. Each data method opens the inherited _conn with OpenConnection,
 * keeps the returned flag, and hands that flag to CloseConnection in a finally block. Methods that
 * accept an IDbTransaction skip both calls when one is given, leaving the connection to whoever
 * owns the transaction. GetByIdAsync opens the connection once and then runs three private helpers
 * that query _conn without opening it themselves. GetAllAsync builds its SQL text and its
 * DynamicParameters from the same filter through paired builder methods whose conditions and
 * parameter names must stay in step.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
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
    /// Repository over visitor_management and its companion tables. Every method runs against the
    /// inherited _conn, so calls on one instance share that connection and its open or closed
    /// state.
    /// </summary>
    public class VisitorManagementRepo : BaseRepo
    {
        /// <summary>
        /// Builds the repository from a connection string, which is passed unchanged to BaseRepo.
        /// </summary>
        public VisitorManagementRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Wraps an existing connection. GetAllAsync uses this form to build a TaltetorRepo on the
        /// same _conn.
        /// </summary>
        public VisitorManagementRepo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// Checks that the category exists for this organisation and module and is active. Any
        /// positive count means valid.
        /// </summary>
        public async Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Zero and negative ids are rejected without a database round trip, so categoryId 0
            // returns false even if a row with id 0 exists.
            if (categoryId <= 0)
            {
                return false;
            }

            // Starts false so that if OpenConnection throws, CloseConnection in the finally block
            // receives false.
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var count = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;",
                    new
                    {
                        OrgId = orgId,
                        Status = RecordStatus.Active,
                        ModuleId = moduleId,
                        CategoryId = categoryId
                    }).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the address text of the site within the organisation, or null when no row
        /// matches. Unlike GetSiteNameAsync, the row's status is not part of the match.
        /// </summary>
        public async Task<string> GetSiteAddressAsync(int orgId, int siteId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT location_address
                    FROM incident_locations
                    WHERE id = @SiteId
                      AND organisation_id = @OrgId
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        SiteId = siteId
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists every uid stored for the organisation whatever the row's status, so soft-deleted
        /// records are included.
        /// </summary>
        public async Task<List<string>> GetExistingUidsAsync(int orgId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var rows = await _conn.QueryAsync<string>(@"
                    SELECT uid
                    FROM visitor_management
                    WHERE organisation_id = @OrgId;",
                    new
                    {
                        OrgId = orgId
                    }).ConfigureAwait(false);

                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a visitor row and returns the id MySQL assigned. The INSERT and SELECT
        /// LAST_INSERT_ID() run as one batch, and the scalar comes from the SELECT because the
        /// INSERT yields no result row. Dapper fills each @-name from the like-named property of
        /// visitor, so any column added here needs a matching property.
        /// </summary>
        public async Task<int> InsertAsync(VisitorManagementDbo visitor, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                // With a caller's transaction the connection is neither opened nor closed here.
                // Its lifetime belongs to whoever owns tx, and tx is passed to Dapper so the
                // statement joins that transaction.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO visitor_management
                        (uid, organisation_id, site_id, category_id,
                         visitor_state, visitor_state_type_id,
                         created_on, modified_on, created_by, modified_by, status,
                         person_to_visit_user_id, visitor_user_id)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @VisitorState, @VisitorStateTypeId,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status,
                         @PersonToVisitUserId, @VisitorUserId);
                    SELECT LAST_INSERT_ID();", visitor, tx).ConfigureAwait(false);
            }
            finally
            {
                // Mirrors the check above: CloseConnection is called only when this method was
                // responsible for opening.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Updates the site, category, state and audit fields of one visitor and returns the
        /// affected row count. The WHERE uses visitor.Status, so the row matches only when its
        /// stored status equals the object's. A result of 0 means no such row in that organisation.
        /// </summary>
        public async Task<int> UpdateAsync(VisitorManagementDbo visitor, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteAsync(@"
                    UPDATE visitor_management
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        visitor_state = @VisitorState,
                        visitor_state_type_id = @VisitorStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;", visitor, tx).ConfigureAwait(false);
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
        /// Adds a checks row linked to a visitor through VisitorManagementId. It returns the number
        /// of rows inserted, not the new id.
        /// </summary>
        public async Task<int> InsertChecksAsync(VisitorManagementChecksDbo checks, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteAsync(@"
                    INSERT INTO visitor_management_checks
                        (visitor_management_id, organisation_id, checks,
                         created_on, modified_on, created_by, modified_by,
                         status, transition_history)
                    VALUES
                        (@VisitorManagementId, @OrganisationId, @Checks,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy,
                         @Status, @TransitionHistory);", checks, tx).ConfigureAwait(false);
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
        /// Overwrites checks and transition_history on every checks row of that visitor and
        /// organisation whose status equals checks.Status. The return value is that row count.
        /// </summary>
        public async Task<int> UpdateChecksAsync(VisitorManagementChecksDbo checks, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteAsync(@"
                    UPDATE visitor_management_checks
                    SET
                        checks = @Checks,
                        transition_history = @TransitionHistory,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE visitor_management_id = @VisitorManagementId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;", checks, tx).ConfigureAwait(false);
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
        /// Loads the plain visitor row, without joined names, for an active record, or null. The
        /// column aliases match the property names of VisitorManagementDbo, which is how Dapper
        /// fills it.
        /// </summary>
        public async Task<VisitorManagementDbo> GetRecordByIdAsync(int orgId, int visitorId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<VisitorManagementDbo>(@"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        visitor_state AS VisitorState,
                        visitor_state_type_id AS VisitorStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status,
                        person_to_visit_user_id AS PersonToVisitUserId,
                        visitor_user_id AS VisitorUserId
                    FROM visitor_management
                    WHERE organisation_id = @OrgId
                      AND id = @VisitorId
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        VisitorId = visitorId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the full detail view: the joined visitor row, then its latest checks JSON, then
        /// induction data. The helpers query _conn without opening it, so they depend on the open
        /// done here and must stay inside this try block.
        /// </summary>
        public async Task<VisitorManagementResponseDto> GetByIdAsync(int orgId, int visitorId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var dto = await FetchVisitorDetailAsync(orgId, visitorId).ConfigureAwait(false);
                // With no active record, return before the helpers run, because both of them
                // dereference dto.
                if (dto == null)
                {
                    return null;
                }

                await AttachChecksAsync(dto, visitorId).ConfigureAwait(false);
                // Must run after the detail fetch, since it reads dto.VisitorUserId filled by that
                // query.
                await AttachInductionDataAsync(dto).ConfigureAwait(false);

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects one active visitor along with site name, category name, and the initiator's and
        /// visited person's display names. These names come from LEFT JOINs, so a missing site,
        /// category or user leaves that name null instead of dropping the row. InitiatedBy and
        /// CreatedBy both come from vm.created_by.
        /// </summary>
        private async Task<VisitorManagementResponseDto> FetchVisitorDetailAsync(int orgId, int visitorId)
        {
            return await _conn.QueryFirstOrDefaultAsync<VisitorManagementResponseDto>(@"
                SELECT
                    vm.id AS Id,
                    vm.uid AS Uid,
                    vm.organisation_id AS OrganisationId,
                    vm.site_id AS SiteId,
                    il.location_name AS SiteName,
                    vm.category_id AS CategoryId,
                    cc.name AS CategoryName,
                    vm.created_by AS InitiatedBy,
                    creator.display_name AS InitiatedByName,
                    vm.visitor_state AS VisitorStatusName,
                    vm.visitor_state_type_id AS VisitorStatusId,
                    vm.created_on AS CreatedOn,
                    vm.modified_on AS ModifiedOn,
                    vm.created_by AS CreatedBy,
                    vm.modified_by AS ModifiedBy,
                    vm.status AS Status,
                    vm.visitor_user_id AS VisitorUserId,
                    vm.person_to_visit_user_id AS PersonToVisitUserId,
                    ptv.display_name AS PersonToVisitName,
                    vm.is_gate_otp_verified AS IsGateOtpVerified
                FROM visitor_management vm
                LEFT JOIN incident_locations il ON il.id = vm.site_id
                LEFT JOIN category_configurations cc ON cc.id = vm.category_id
                LEFT JOIN users creator ON creator.id = vm.created_by
                LEFT JOIN users ptv ON ptv.id = vm.person_to_visit_user_id
                WHERE vm.organisation_id = @OrgId
                  AND vm.id = @VisitorId
                  AND vm.status = @Status
                LIMIT 1;",
            new { OrgId = orgId, VisitorId = visitorId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the active site's name, or an empty string when no active site has that id,
        /// because a null result is replaced by string.Empty. The match uses the site id and status
        /// only.
        /// </summary>
        public async Task<string> GetSiteNameAsync(int siteId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT location_name FROM incident_locations
                    WHERE id = @SiteId AND status = @Status LIMIT 1;",
                    new { SiteId = siteId, Status = RecordStatus.Active }).ConfigureAwait(false) ?? string.Empty;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Links a visitor record to a user account, matching on the record id alone. It returns
        /// nothing.
        /// </summary>
        public async Task UpdateVisitorUserIdAsync(int visitorId, int visitorUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    UPDATE visitor_management
                    SET visitor_user_id = @VisitorUserId
                    WHERE id = @VisitorId;",
                    new { VisitorId = visitorId, VisitorUserId = visitorUserId }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the id, site and organisation of an active visitor record tied to the user, or
        /// null when there is none.
        /// </summary>
        public async Task<VisitorSiteInfoDto> GetSiteByVisitorUserIdAsync(int visitorUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<VisitorSiteInfoDto>(@"
                    SELECT id AS VisitorManagementId, site_id AS SiteId, organisation_id AS OrgId
                    FROM visitor_management
                    WHERE visitor_user_id = @VisitorUserId AND status = @Status
                    LIMIT 1;",
                    new { VisitorUserId = visitorUserId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Copies the visitor user's most recent active batch_participants entry, the one with the
        /// highest id, onto dto. Result 1 maps to Pass, 0 to Fail, and anything else, including
        /// null, to Not Attempted.
        /// </summary>
        private async Task AttachInductionDataAsync(VisitorManagementResponseDto dto)
        {
            // A null or non-positive user id means no linked account, so the induction fields are
            // left unset.
            if (dto.VisitorUserId == null || dto.VisitorUserId <= 0) return;

            // Read as dynamic so the computed aliases become member names on the returned row.
            var induction = await _conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT marks AS InductionScore,
                       CASE WHEN result = 1 THEN 'Pass' WHEN result = 0 THEN 'Fail' ELSE 'Not Attempted' END AS InductionResult,
                       participant_course_status AS InductionStatus
                FROM batch_participants
                WHERE user_id = @VisitorUserId
                  AND status = @Status
                ORDER BY id DESC
                LIMIT 1;",
                new { VisitorUserId = dto.VisitorUserId.Value, Status = (int)RecordStatus.Active }).ConfigureAwait(false);

            if (induction != null)
            {
                // marks may arrive as whichever numeric type the driver supplies.
                // Convert.ToDecimal with the invariant culture turns it into a decimal, while a
                // null mark stays null.
                dto.InductionScore = induction.InductionScore == null ? (decimal?)null : Convert.ToDecimal(induction.InductionScore, System.Globalization.CultureInfo.InvariantCulture);
                dto.InductionResult = induction.InductionResult;
                dto.InductionStatus = induction.InductionStatus;
            }
        }

        /// <summary>
        /// Attaches the payload of the visitor's newest active checks row, the one with the highest
        /// id. Blank or missing text leaves dto.Checks untouched.
        /// </summary>
        private async Task AttachChecksAsync(VisitorManagementResponseDto dto, int visitorId)
        {
            var checksRaw = await _conn.QueryFirstOrDefaultAsync<string>(@"
                SELECT checks
                FROM visitor_management_checks
                WHERE visitor_management_id = @VisitorId
                  AND status = @Status
                ORDER BY id DESC
                LIMIT 1;",
            new
            {
                VisitorId = visitorId,
                Status = RecordStatus.Active
            }).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(checksRaw))
            {
                return;
            }

            try
            {
                // Valid JSON becomes a JToken, so callers get parsed JSON (an object, array or
                // value) rather than text.
                dto.Checks = JToken.Parse(checksRaw);
            }
            catch
            {
                // Text that is not valid JSON is kept as the raw string instead of failing the
                // whole read. The catch takes every exception thrown by parsing.
                dto.Checks = checksRaw;
            }
        }

        /// <summary>
        /// Returns the category of an active visitor record as CategoryTypeId, or null when the
        /// record is missing or inactive.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataByIdAsync(int orgId, int visitorId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(@"
                    SELECT category_id AS CategoryTypeId
                    FROM visitor_management
                    WHERE organisation_id = @OrgId
                      AND id = @VisitorId
                      AND status = @Status;",
                    new
                    {
                        OrgId = orgId,
                        VisitorId = visitorId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page, or all, of the organisation's active visitor rows that match filter,
        /// together with the total match count. It first resolves the source module id, then
        /// decides on paging, then builds the SQL and parameters from the same filter, and only
        /// then executes.
        /// </summary>
        public async Task<VisitorManagementListResponseDto> GetAllAsync(
            int orgId,
            VisitorManagementFilterParamDto filter)
        {
            var isOpened = false;

            try
            {
                // A null filter becomes an empty one, so every branch below sees default values
                // and only the organisation and status conditions apply.
                filter = filter ?? new VisitorManagementFilterParamDto();
                var mimetoRepo = new TaltetorRepo(_conn);
                // Looked up by the module's display name. The id becomes @SourceModuleId in the
                // association EXISTS clauses.
                var sourceModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("Visitor Management");
                var usePaging = HasPaging(filter);
                var sortColumn = GetSortColumn(filter);
                var sortOrder = GetSortOrder(filter);
                var query = BuildGetAllQuery(filter, usePaging, sortColumn, sortOrder);
                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // The connection is opened only after the query is built, and the TaltetorRepo
                // lookup above uses _conn before that point.
                isOpened = OpenConnection();

                List<VisitorManagementResponseDto> rows;
                int totalCount;

                // Paged SQL is two statements, the rows and then FOUND_ROWS(), so the two grids
                // must be read in that order.
                if (usePaging)
                {
                    // The using block disposes the grid reader once both result sets have been
                    // read.
                    using (var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        var rowsEnum = await result.ReadAsync<VisitorManagementResponseDto>().ConfigureAwait(false);
                        rows = rowsEnum.ToList();
                        var countEnum = await result.ReadAsync<long>().ConfigureAwait(false);
                        // FOUND_ROWS() is cast to SIGNED, read as long and narrowed to int. An
                        // empty grid gives 0.
                        totalCount = Convert.ToInt32(countEnum.FirstOrDefault());
                    }
                }
                else
                {
                    var rowsEnum = await _conn.QueryAsync<VisitorManagementResponseDto>(query, parameters).ConfigureAwait(false);
                    rows = rowsEnum.ToList();
                    // Without paging every matching row is returned, so their count is the total.
                    totalCount = rows.Count;
                }

                return new VisitorManagementListResponseDto
                {
                    VisitorManagementList = rows,
                    TotalRecords = totalCount
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes one active visitor by setting its status to inactive and stamping
        /// modified_on in UTC and modified_by. It returns true only when a row changed. A missing
        /// record, one in another organisation or one already inactive gives false.
        /// </summary>
        public async Task<bool> SoftDeleteByIdAsync(int orgId, int visitorId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var affectedRows = await _conn.ExecuteAsync(@"
                    UPDATE visitor_management
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @VisitorId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        VisitorId = visitorId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    }, tx).ConfigureAwait(false);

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

        /// <summary>
        /// Soft-deletes every active checks row for the visitor and returns how many changed. The
        /// organisation is not part of the match.
        /// </summary>
        public async Task<int> SoftDeleteChecksByVisitorIdAsync(int visitorId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteAsync(@"
                    UPDATE visitor_management_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE visitor_management_id = @VisitorId
                      AND status = @ActiveStatus;",
                    new
                    {
                        VisitorId = visitorId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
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

        /// <summary>
        /// Returns the newest active visitor record id for the user in the organisation, or null.
        /// ExecuteScalarAsync&lt;int&gt; yields 0 when no row exists, and the id &gt; 0 test turns
        /// that into null.
        /// </summary>
        public async Task<int?> GetVisitorManagementIdByUserIdAsync(int orgId, int userId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var id = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT id FROM visitor_management
                    WHERE visitor_user_id = @UserId AND organisation_id = @OrgId AND status = @Status
                    ORDER BY id DESC LIMIT 1;",
                    new { UserId = userId, OrgId = orgId, Status = RecordStatus.Active }).ConfigureAwait(false);
                return id > 0 ? (int?)id : null;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists visitor_state for each active record of the user in the organisation. The list is
        /// empty when there are none.
        /// </summary>
        public async Task<List<string>> GetVisitorStatesForUserAsync(int orgId, int userId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var results = await _conn.QueryAsync<string>(@"
                    SELECT visitor_state FROM visitor_management
                    WHERE visitor_user_id = @UserId
                      AND organisation_id = @OrgId
                      AND status = @Status;",
                    new { UserId = userId, OrgId = orgId, Status = RecordStatus.Active }).ConfigureAwait(false);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a gate OTP row, writes the new id back into the same dbo and returns it.
        /// </summary>
        public async Task<VisitorGateOtpDbo> CreateGateOtpAsync(VisitorGateOtpDbo dbo)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var id = await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO visitor_gate_otps
                        (visitor_management_id, organisation_id, user_id, otp, country_code, mobile_number, created_on, expires_on, status)
                    VALUES
                        (@VisitorManagementId, @OrganisationId, @UserId, @Otp, @CountryCode, @MobileNumber, @CreatedOn, @ExpiresOn, @Status);
                    SELECT LAST_INSERT_ID();",
                    dbo).ConfigureAwait(false);
                dbo.Id = id;
                return dbo;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Retires all active gate OTPs of a visitor by marking them inactive and setting
        /// expires_on to the current UTC time. This makes them fail both the status test and the
        /// expiry test in GetGateOtpByCodeAsync.
        /// </summary>
        public async Task DeactivateGateOtpsAsync(int visitorManagementId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    UPDATE visitor_gate_otps
                    SET status = @InactiveStatus, expires_on = @Now
                    WHERE visitor_management_id = @VisitorManagementId AND status = @ActiveStatus;",
                    new
                    {
                        VisitorManagementId = visitorManagementId,
                        Now = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Finds the newest active, unexpired gate OTP with this code in the organisation, or null.
        /// Expiry is compared against MySQL's UTC_TIMESTAMP(), which matches the UTC times that
        /// DeactivateGateOtpsAsync and ConsumeGateOtpAsync write.
        /// </summary>
        public async Task<VisitorGateOtpDbo> GetGateOtpByCodeAsync(string otpCode, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<VisitorGateOtpDbo>(@"
                    SELECT id AS Id, visitor_management_id AS VisitorManagementId, user_id AS UserId,
                           otp AS Otp, country_code AS CountryCode, mobile_number AS MobileNumber,
                           created_on AS CreatedOn, expires_on AS ExpiresOn, status AS Status
                    FROM visitor_gate_otps
                    WHERE otp = @Otp AND organisation_id = @OrgId
                      AND status = @ActiveStatus AND expires_on > UTC_TIMESTAMP()
                    ORDER BY id DESC LIMIT 1;",
                    new { Otp = otpCode, OrgId = orgId, ActiveStatus = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Marks one OTP row as used, by id: it becomes inactive and expires now. The row's current
        /// status is not checked.
        /// </summary>
        public async Task ConsumeGateOtpAsync(int otpId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    UPDATE visitor_gate_otps SET status = @InactiveStatus, expires_on = @Now WHERE id = @Id;",
                    new { Id = otpId, Now = DateTime.UtcNow, InactiveStatus = RecordStatus.Inactive }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Sets the gate-verified flag on the visitor record by id. This is the IsGateOtpVerified
        /// column that the detail and list queries read.
        /// </summary>
        public async Task UpdateGateOtpVerifiedAsync(int visitorManagementId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    UPDATE visitor_management SET is_gate_otp_verified = 1 WHERE id = @Id;",
                    new { Id = visitorManagementId }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Stores the pass OTP on the visitor record, replacing any earlier one, and joins tx when
        /// one is given.
        /// </summary>
        public async Task SetPassOtpAsync(int visitorManagementId, string otp, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    UPDATE visitor_management SET pass_otp = @Otp WHERE id = @Id;",
                    new { Id = visitorManagementId, Otp = otp }, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// True when the active record in the organisation holds exactly this pass OTP. A null otp
        /// never matches, because SQL equality with NULL is never true.
        /// </summary>
        public async Task<bool> IsPassOtpValidAsync(int orgId, int visitorManagementId, string otp)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var count = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM visitor_management
                    WHERE id = @VisitorManagementId
                      AND organisation_id = @OrgId
                      AND status = @Status
                      AND pass_otp IS NOT NULL
                      AND pass_otp = @Otp;",
                    new
                    {
                        VisitorManagementId = visitorManagementId,
                        OrgId = orgId,
                        Otp = otp,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
                return count > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Clears the pass OTP and sets is_gate_otp_verified in one UPDATE, under the same
        /// conditions as IsPassOtpValidAsync, and returns the affected row count. Because pass_otp
        /// becomes NULL, a second call with the same code returns 0, so a result of 1 marks the
        /// single successful use.
        /// </summary>
        public async Task<int> ConsumePassOtpAsync(int orgId, int visitorManagementId, string otp)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(@"
                    UPDATE visitor_management
                    SET pass_otp = NULL,
                        is_gate_otp_verified = 1
                    WHERE id = @VisitorManagementId
                      AND organisation_id = @OrgId
                      AND status = @Status
                      AND pass_otp IS NOT NULL
                      AND pass_otp = @Otp;",
                    new
                    {
                        VisitorManagementId = visitorManagementId,
                        OrgId = orgId,
                        Otp = otp,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns transition_history from an active checks row of the visitor, or null when there
        /// is none.
        /// </summary>
        public async Task<string> GetTransitionHistoryAsync(int visitorId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT transition_history
                    FROM visitor_management_checks
                    WHERE visitor_management_id = @VisitorId
                      AND status = @Status
                    LIMIT 1;",
                    new { VisitorId = visitorId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Paging applies only when a page number is given together with a positive page limit. For
        /// example, PageNumber 2 with PageLimit 0 or null returns every row.
        /// </summary>
        private static bool HasPaging(VisitorManagementFilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first requested sort key to a fixed SQL column, ignoring case and surrounding
        /// spaces. For example, ' SiteName ' becomes 'sitename' and sorts on il.location_name.
        /// Unknown, empty or missing keys fall back to vm.id. The result is concatenated into ORDER
        /// BY, so only these literal values reach the SQL.
        /// </summary>
        private static string GetSortColumn(VisitorManagementFilterParamDto filter)
        {
            var sortOn = (filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant();

            switch (sortOn)
            {
                case "uid":
                    return "vm.uid";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "status":
                    return "vm.visitor_state";
                case "createdon":
                    return "vm.created_on";
                default:
                    return "vm.id";
            }
        }

        /// <summary>
        /// Only 'asc', in any letter case, gives ASC. Null, empty or any other value gives DESC, so
        /// the default list shows the highest id first.
        /// </summary>
        private static string GetSortOrder(VisitorManagementFilterParamDto filter)
        {
            var orderOn = filter.SortingOrder?.FirstOrDefault();
            return string.Equals(orderOn, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
        }

        /// <summary>
        /// Builds the list query, appending clauses in SQL order: the SELECT list and joins, the
        /// WHERE on organisation and status, optional filters, ORDER BY, then LIMIT and the count
        /// statement when paging.
        /// </summary>
        private static string BuildGetAllQuery(VisitorManagementFilterParamDto filter, bool hasPaging, string sortColumn, string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL record how many rows matched before LIMIT.
            // FOUND_ROWS() in the second statement reads that number back.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The column list matches FetchVisitorDetailAsync plus three induction columns. Per
            // user, the bp derived table keeps only the row with the highest id among that user's
            // status 1 rows. Each visitor therefore joins at most one induction row, and rows are
            // not multiplied.
            query.Append(@"
                vm.id AS Id,
                vm.uid AS Uid,
                vm.organisation_id AS OrganisationId,
                vm.site_id AS SiteId,
                il.location_name AS SiteName,
                vm.category_id AS CategoryId,
                cc.name AS CategoryName,
                vm.created_by AS InitiatedBy,
                creator.display_name AS InitiatedByName,
                vm.visitor_state AS VisitorStatusName,
                vm.visitor_state_type_id AS VisitorStatusId,
                vm.created_on AS CreatedOn,
                vm.modified_on AS ModifiedOn,
                vm.created_by AS CreatedBy,
                vm.modified_by AS ModifiedBy,
                vm.status AS Status,
                vm.visitor_user_id AS VisitorUserId,
                vm.person_to_visit_user_id AS PersonToVisitUserId,
                ptv.display_name AS PersonToVisitName,
                vm.is_gate_otp_verified AS IsGateOtpVerified,
                bp.InductionScore,
                bp.InductionResult,
                bp.InductionStatus
            FROM visitor_management vm
            LEFT JOIN incident_locations il ON il.id = vm.site_id
            LEFT JOIN category_configurations cc ON cc.id = vm.category_id
            LEFT JOIN users creator ON creator.id = vm.created_by
            LEFT JOIN users ptv ON ptv.id = vm.person_to_visit_user_id
            LEFT JOIN (
                SELECT
                    bp.user_id,
                    bp.marks AS InductionScore,
                    CASE WHEN bp.result = 1 THEN 'Pass' WHEN bp.result = 0 THEN 'Fail' ELSE 'Not Attempted' END AS InductionResult,
                    bp.participant_course_status AS InductionStatus
                FROM batch_participants bp
                INNER JOIN (
                    SELECT user_id, MAX(id) AS max_id
                    FROM batch_participants
                    WHERE status = 1
                    GROUP BY user_id
                ) latest ON latest.user_id = bp.user_id AND latest.max_id = bp.id
            ) bp ON bp.user_id = vm.visitor_user_id
            WHERE vm.organisation_id = @OrgId
              AND vm.status = @Status");

            // Filters go after the base WHERE and before ORDER BY, because each one begins with
            // AND.
            AppendGetAllFilters(query, filter);

            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset a and count b, so @PageNumber holds the offset
                // from GetPageOffset rather than the page number.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(StringBuilder query, VisitorManagementFilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND vm.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND vm.created_by IN @InitiatedBy");
            }

            if (filter.VisitorStatusIds != null && filter.VisitorStatusIds.Any())
            {
                query.Append(" AND vm.visitor_state_type_id IN @VisitorStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND vm.category_id IN @CategoryIds");
            }

            AppendDateAndSearchFilters(query, filter);
            AppendAssociationFilters(query, filter.AssociationFilters);

            // With ShowPendingWithMe on but no pending ids, AND 1=0 makes the query return
            // nothing, instead of dropping the condition and returning every row.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    query.Append(" AND vm.id IN @PendingWithMeIds");
                }
                else
                {
                    query.Append(" AND 1=0");
                }
            }
        }

        /// <summary>
        /// Date bounds compare calendar days only: DATE() drops the time, so ToDate includes the
        /// whole of that day.
        /// </summary>
        private static void AppendDateAndSearchFilters(StringBuilder query, VisitorManagementFilterParamDto filter)
        {
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(vm.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(vm.created_on) <= DATE(@ToDate)");
            }

            // One search term is matched against uid, site, category, initiator and state, and
            // against the creation date formatted as day, short month and year text. The
            // surrounding % signs are added in BuildGetAllParameters.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        vm.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR creator.display_name LIKE @SearchTerm
                        OR vm.visitor_state LIKE @SearchTerm
                        OR DATE_FORMAT(vm.created_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }
        }

        /// <summary>
        /// Adds one EXISTS clause for each association filter that has target ids. A visitor passes
        /// only if it has an active association, through an active primary association config, to
        /// one of those records in that target module. Several filters combine with AND.
        /// </summary>
        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (var i = 0; i < associationFilters.Count; i++)
            {
                var filterItem = associationFilters[i];
                if (filterItem.TargetRecordIds == null || !filterItem.TargetRecordIds.Any())
                {
                    continue;
                }

                // The suffix i is the position in the full list, so skipped entries leave gaps
                // such as _0 and _2. AddAssociationParameters uses the same index and skip test,
                // and the two must change together.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = vm.id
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
        /// Builds the parameters for BuildGetAllQuery. List filters default to empty lists so null
        /// never reaches Dapper, and each fixed name is added even when its clause was not
        /// appended.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(int orgId, int sourceModuleId, VisitorManagementFilterParamDto filter)
        {
            // The offset is computed only when paging. Otherwise PageNumber is null and unused,
            // because no LIMIT is appended.
            var pageOffset = HasPaging(filter)
                ? GetPageOffset(filter.PageNumber.Value, filter.PageLimit.Value)
                : (int?)null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("VisitorStatusIds", filter.VisitorStatusIds ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // Wraps the trimmed term in % for a contains match, so ' gate ' becomes '%gate%'. A
            // null term gives '%%', which goes unused because the search clause is skipped.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", filter.PageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            AddAssociationParameters(parameters, filter.AssociationFilters);

            // Added under the same condition that appends vm.id IN @PendingWithMeIds to the query.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Synchronously returns the distinct ids of active visitor records the user can act on at
        /// the first stage. A record qualifies when an active transition in the module's active
        /// workflow leaves its current state (matched by state type id or by state name) and has a
        /// stage 1 actor rule. That rule must name a role the user holds (actor_type 1) or the user
        /// directly (actor_type 2).
        /// </summary>
        public List<int> GetPendingWithMeVisitorManagementIds(int orgId, int moduleId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = this.OpenConnection();

                return _conn.Query<int>(@"
                SELECT DISTINCT vm.id
                FROM visitor_management vm
                WHERE vm.organisation_id = @OrgId
                  AND vm.status = 1
                  AND EXISTS (
                      SELECT 1
                      FROM workflow_configurations wc
                      JOIN workflow_transitions wt
                          ON wt.configuration_id = wc.id AND wt.status = 1
                      JOIN workflow_transition_actor_rules wtar
                          ON wtar.transition_id = wt.id AND wtar.status = 1
                      JOIN workflow_states ws
                          ON ws.id = wt.from_state_id AND ws.status = 1
                      WHERE wc.organisation_id = @OrgId
                        AND wc.module_id = @ModuleId
                        AND wc.status = 1
                        AND wtar.stage_order = 1
                        AND (
                            (ws.type_id IS NOT NULL AND ws.type_id = vm.visitor_state_type_id)
                            OR ws.state_name = vm.visitor_state
                        )
                        AND (
                            (wtar.actor_type = 1 AND wtar.role_id IN (
                                SELECT mimeto_role_id FROM user_mimeto_role
                                WHERE user_id = @CurrentUserId AND org_id = @OrgId
                            ))
                            OR (wtar.actor_type = 2 AND wtar.user_id = @CurrentUserId)
                        )
                  );",
                    new
                    {
                        OrgId = orgId,
                        ModuleId = moduleId,
                        CurrentUserId = currentUserId
                    }).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds TargetModuleId_i and TargetRecordIds_i for exactly the entries, with the same index
        /// and skip rule, that AppendAssociationFilters writes into the SQL.
        /// </summary>
        private static void AddAssociationParameters(DynamicParameters parameters, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (var i = 0; i < associationFilters.Count; i++)
            {
                var filterItem = associationFilters[i];
                if (filterItem.TargetRecordIds == null || !filterItem.TargetRecordIds.Any())
                {
                    continue;
                }

                parameters.Add($"TargetModuleId_{i}", filterItem.TargetModuleId);
                parameters.Add($"TargetRecordIds_{i}", filterItem.TargetRecordIds);
            }
        }

        /// <summary>
        /// Converts a 1-based page into a row offset. Page 3 with limit 20 gives (3 - 1) * 20 = 40,
        /// so rows 41 to 60 are returned.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (pageNumber - 1) * pageLimit;
        }

        /// <summary>
        /// Returns the ids of active visitor records in the organisation whose category is in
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
                    FROM visitor_management
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return ids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns an active record's category_id as CategoryTypeId, or null when no active record
        /// with that id exists in the organisation.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromVisitorManagementByIdAsync(int orgId, int id)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                   @"
                    SELECT
                        category_id AS CategoryTypeId
                    FROM visitor_management
                    WHERE organisation_id = @OrgId
                      AND id = @Id
                      AND status = @Status",
                new
                {
                    OrgId = orgId,
                    Id = id,
                    Status = RecordStatus.Active
                })
                .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
