/*
 * Reads and writes per-user periodic health checkup records and organisation-level checkup setups
 * in MySQL through Dapper, along with setup site mappings, history comments and a user profile
 * lookup. Every method that touches the database opens and closes the shared _conn around its
 * work, and write methods take a transaction so a caller can group several calls. List queries are
 * built in a fixed sequence of base SELECT, AND conditions, ORDER BY and then LIMIT, while a
 * parallel builder adds exactly the parameters those fragments reference. Checkups and setups are
 * soft-deleted by switching status from Active to Inactive, and their reads, like the history
 * reads, filter on Active. Raw rows are mapped into response DTOs, and stored JSON text is parsed
 * into JObject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Its private static helpers build SQL text and Dapper parameters, and its instance methods
    /// run them on the connection inherited from BaseRepo.
    /// </summary>
    public class PeriodicHealthCheckupRepo : BaseRepo
    {
        /// <summary>
        /// Serves both as a sort key a caller may send and as the SQL column alias in the SELECT
        /// lists, so both sort mappers translate it to itself and ORDER BY refers to the
        /// concatenated name alias.
        /// </summary>
        private const string AliasCreatedByName = "CreatedByName";
        private const string AliasModifiedByName = "ModifiedByName";

        private const string DefaultPeriodicOrder = "phc.created_on DESC";
        private const string DefaultSetupOrder = "hcs.created_on DESC";

        // Parameter constants used across multiple operations
        private const string ParamOrgId = "@OrgId";
        private const string ParamStatus = "@Status";
        private const string ParamUserId = "@UserId";
        private const string ParamProcessId = "@ProcessId";
        private const string ParamSiteId = "@SiteId";
        private const string ParamDepartmentId = "@DepartmentId";
        private const string ParamFromDate = "@FromDate";
        private const string ParamToDate = "@ToDate";
        private const string ParamSearchTerm = "@SearchTerm";

        public PeriodicHealthCheckupRepo(string connectionString) : base(connectionString) { }
        public PeriodicHealthCheckupRepo(MySqlConnection conn) : base(conn) { }

        #region Periodic Health Checkup CRUD Operations

        /// <summary>
        /// Stamps audit fields on the passed object, inserts one checkup row and returns the new
        /// auto-increment id. The caller's Status, Uid and other fields are written exactly as
        /// given, because nothing here fills them in.
        /// </summary>
        public async Task<int> InsertPeriodicHealthCheckup(UserPeriodicHealthCheckupDbo checkup, MySqlTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                // Set timestamps
                checkup.CreatedOn = DateTime.UtcNow;
                // Copying CreatedOn instead of calling DateTime.UtcNow again makes both timestamps
                // equal on a fresh row, and the creator is also recorded as the first modifier.
                checkup.ModifiedOn = checkup.CreatedOn;
                checkup.ModifiedBy = checkup.CreatedBy;

                // The value OpenConnection returns is handed to CloseConnection in the finally
                // block, so the close step runs even when the query throws. Every database method
                // in this class follows the same pattern.
                isOpened = OpenConnection();

                // Both statements run in one command on the same connection, so LAST_INSERT_ID
                // reports the id generated by this INSERT. Dapper binds each @Name placeholder to
                // the property of the checkup object with the same name.
                var query = @"
                    INSERT INTO user_periodic_health_checkup 
                    (
                        uid, user_id, process_id, site_id, department_id, org_id, 
                        health_checkup_type, checkup_data, checkup_date, status, 
                        created_on, created_by, modified_on, modified_by
                    )
                    VALUES 
                    (
                        @Uid, @UserId, @ProcessId, @SiteId, @DepartmentId, @OrgId, 
                        @HealthCheckupType, @CheckupData, @CheckupDate, @Status, 
                        @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy
                    );
                    SELECT LAST_INSERT_ID();";

                // ExecuteScalarAsync returns the first column of the first row, which is the id
                // from the trailing SELECT. When a transaction is given, it must belong to _conn.
                return await _conn.ExecuteScalarAsync<int>(query, checkup, transaction).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Overwrites the editable columns of one checkup and returns true only when a row matched.
        /// The row is located by the Id, OrgId and Status taken from the object, so the caller must
        /// carry the record's current status. A mismatch or an inactive record changes nothing and
        /// returns false.
        /// </summary>
        public async Task<bool> UpdatePeriodicHealthCheckup(UserPeriodicHealthCheckupDbo checkup, MySqlTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                checkup.ModifiedOn = DateTime.UtcNow;

                isOpened = OpenConnection();

                // The uid, org_id, status and created_* columns are left out of SET, so they keep
                // their inserted values. org_id and status only narrow the WHERE.
                var query = @"
                    UPDATE user_periodic_health_checkup
                    SET
                        user_id = @UserId,
                        process_id = @ProcessId,
                        site_id = @SiteId,
                        department_id = @DepartmentId,
                        health_checkup_type = @HealthCheckupType,
                        checkup_data = @CheckupData,
                        checkup_date = @CheckupDate,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE
                        id = @Id
                        AND org_id = @OrgId
                        AND status = @Status";

                // ExecuteAsync returns the affected row count, and the comparison turns it into a
                // matched or not-matched flag.
                return await _conn.ExecuteAsync(query, checkup, transaction).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads one active checkup with display names joined in. Returns null when no active row
        /// with that id exists in the organisation.
        /// </summary>
        public async Task<PeriodicHealthCheckupResponseDto> GetPeriodicHealthCheckupById(int orgId, int checkupId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // User, process and site use INNER JOINs, so a checkup whose referenced user,
                // process or site row is absent is not returned at all. Department, setup type and
                // the two audit users use LEFT JOINs, so a missing row there only makes the
                // matching name come back null.
                var query = @"
                    SELECT 
                        phc.id AS Id,
                        phc.uid AS Uid,
                        phc.user_id AS UserId,
                        CONCAT(u.first_name, ' ', u.last_name) AS UserName,
                        phc.process_id AS ProcessId,
                        p.process_name AS ProcessName,
                        phc.site_id AS SiteId,
                        s.location_name AS SiteName,
                        phc.department_id AS DepartmentId,
                        d.name AS DepartmentName,
                        phc.org_id AS OrgId,
                        phc.health_checkup_type AS HealthCheckupType,
                        hcs.name AS HealthCheckupTypeName,
                        phc.checkup_data AS CheckupDataJson,
                        phc.created_on AS CreatedOn,
                        CONCAT(cu.first_name, ' ', cu.last_name) AS CreatedByName,
                        phc.modified_on AS ModifiedOn,
                        CONCAT(mu.first_name, ' ', mu.last_name) AS ModifiedByName,
                        phc.status AS Status,
                        phc.checkup_date AS CheckupDate
                    FROM user_periodic_health_checkup phc
                    INNER JOIN users u ON phc.user_id = u.id
                    INNER JOIN process_lists p ON phc.process_id = p.id
                    INNER JOIN incident_locations s ON phc.site_id = s.id
                    LEFT JOIN departments d ON phc.department_id = d.id
                    LEFT JOIN health_checkup_setup hcs ON phc.health_checkup_type = hcs.id
                    LEFT JOIN users cu ON phc.created_by = cu.id
                    LEFT JOIN users mu ON phc.modified_by = mu.id
                    WHERE phc.id = @CheckupId
                        AND phc.org_id = @OrgId
                        AND phc.status = @Status";

                // QueryFirstOrDefaultAsync yields null on zero rows, and the next line passes that
                // through as a null result.
                var row = await _conn.QueryFirstOrDefaultAsync<PeriodicHealthCheckupDataRow>(
                    query,
                    new
                    {
                        CheckupId = checkupId,
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                // The CheckupDataJson text is parsed during mapping, so stored text that is not a
                // JSON object makes this call throw.
                return row == null ? null : MapToPeriodicHealthCheckupResponseDto(row);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every matching checkup for an export, unpaged and including older records. A
        /// null filter becomes an empty one, which means all active checkups of the organisation.
        /// </summary>
        public PeriodicHealthCheckupListResult GetPeriodicHealthCheckupsForDetailsExport(
            int orgId,
            PeriodicHealthCheckupFilterDto filter)
        {
            if (filter == null)
            {
                filter = new PeriodicHealthCheckupFilterDto();
            }

            // These assignments change the caller's filter object itself. With both page values at
            // zero IsPaged is false, so no LIMIT or FOUND_ROWS is emitted and TotalCount comes
            // back as 0.
            filter.PageNumber = 0;
            filter.PageLimit = 0;
            // Turning IsListPage off skips the latest-per-user-and-site restriction, so the
            // earlier records that the list page hides are included here.
            filter.IsListPage = false;

            return GetAllPeriodicHealthCheckups(orgId, filter);
        }
        /// <summary>
        /// Builds and runs the checkup list query. The id, date and search steps dereference
        /// filter, so it must not be null here. Paged calls return one page plus the total match
        /// count, and unpaged calls return all matches with TotalCount 0.
        /// </summary>
        public PeriodicHealthCheckupListResult GetAllPeriodicHealthCheckups(
    int orgId,
    PeriodicHealthCheckupFilterDto filter)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();

                // The three builders must run in this order. The base query ends in an open WHERE
                // that the filters extend with AND, ORDER BY comes next, and the optional LIMIT
                // with its trailing FOUND_ROWS statement comes last.
                BuildPeriodicHealthCheckupBaseQuery(sql, filter);
                ApplyPeriodicHealthCheckupFilters(sql, filter);
                ApplyPeriodicHealthCheckupSortingAndPaging(sql, filter);

                // The parameter builder tests the same filter conditions as the SQL builders. As a
                // result, every placeholder in the text has a value and no unreferenced list is
                // sent.
                var parameters = BuildPeriodicHealthCheckupFilterParameters(orgId, filter);

                isOpened = OpenConnection();

                // IsPaged is evaluated again on the same filter, so it agrees with the choice made
                // while building the SQL between a single SELECT and a SELECT followed by
                // FOUND_ROWS.
                if (IsPaged(filter))
                {
                    using (var multi = _conn.QueryMultiple(sql.ToString(), parameters))
                    {
                        var rows = multi.Read<PeriodicHealthCheckupDataRow>().ToList();
                        // The second result set is FOUND_ROWS(). Because the first SELECT used
                        // SQL_CALC_FOUND_ROWS, it counts all rows matching the filters before
                        // LIMIT. Example: 57 matches with PageLimit 10 gives 10 rows here and
                        // TotalCount 57.
                        var totalCount = multi.Read<int>().Single();

                        var data = MapToPeriodicHealthCheckupResponseDtoList(rows);

                        return new PeriodicHealthCheckupListResult
                        {
                            Data = data,
                            TotalCount = totalCount
                        };
                    }
                }

                // On the unpaged path the SQL holds a single statement, so a plain Query is
                // enough.
                var result = _conn.Query<PeriodicHealthCheckupDataRow>(
                    sql.ToString(),
                    parameters).ToList();

                return new PeriodicHealthCheckupListResult
                {
                    Data = MapToPeriodicHealthCheckupResponseDtoList(result),
                    TotalCount = 0
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true when an active checkup with this id exists in the organisation. Inactive
        /// ids and ids from another organisation count as absent.
        /// </summary>
        public async Task<bool> CheckupExists(int orgId, int checkupId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT COUNT(*)
                    FROM user_periodic_health_checkup
                    WHERE id = @CheckupId
                        AND org_id = @OrgId
                        AND status = @Status";

                return await _conn.ExecuteScalarAsync<int>(
                    query,
                    new
                    {
                        CheckupId = checkupId,
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes a checkup by setting its status to Inactive and recording who did it. The
        /// WHERE requires the row to be Active, so an already deleted or unknown id affects nothing
        /// and returns false.
        /// </summary>
        public async Task<bool> DeletePeriodicHealthCheckup(int checkupId, int orgId, int modifiedBy, MySqlTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    UPDATE user_periodic_health_checkup
                    SET
                        status = @DeletedStatus,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE
                        id = @CheckupId
                        AND org_id = @OrgId
                        AND status = @ActiveStatus";

                return await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        DeletedStatus = (int)RecordStatus.Inactive,
                        ModifiedBy = modifiedBy,
                        ModifiedOn = DateTime.UtcNow,
                        CheckupId = checkupId,
                        OrgId = orgId,
                        ActiveStatus = (int)RecordStatus.Active
                    }, transaction).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region Health Checkup Setup CRUD Operations

        /// <summary>
        /// Inserts a setup row and returns its generated id, stamping the same audit fields as the
        /// checkup insert. Site mappings are stored separately through the mapping insert methods,
        /// which need this returned id as SetupId.
        /// </summary>
        public async Task<int> InsertHealthCheckupSetup(HealthCheckupSetupDbo setup, MySqlTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                // Set timestamps
                setup.CreatedOn = DateTime.UtcNow;
                setup.ModifiedOn = setup.CreatedOn;
                setup.ModifiedBy = setup.CreatedBy;

                isOpened = OpenConnection();

                var query = @"
                    INSERT INTO health_checkup_setup 
                       (org_id, name, description, config, status, 
                        created_on, created_by, modified_on, modified_by)
                    VALUES 
                       (@OrgId, @Name, @Description, @Config, @Status, 
                        @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);
                    SELECT LAST_INSERT_ID();";

                return await _conn.ExecuteScalarAsync<int>(query, setup, transaction).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes a setup and then hard-deletes all of its site mapping rows. Passing one
        /// transaction lets the caller commit or roll back both statements together.
        /// </summary>
        public async Task<bool> DeleteHealthCheckupSetup(int setupId, int orgId, int modifiedBy, MySqlTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    UPDATE health_checkup_setup
                    SET
                        status = @DeletedStatus,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE
                        id = @SetupId
                        AND org_id = @OrgId
                        AND status = @ActiveStatus";

                int rows = await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        DeletedStatus = (int)RecordStatus.Inactive,
                        ModifiedBy = modifiedBy,
                        ModifiedOn = DateTime.UtcNow,
                        SetupId = setupId,
                        OrgId = orgId,
                        ActiveStatus = (int)RecordStatus.Active
                    }, transaction).ConfigureAwait(false);

                // Mappings are removed only when the status update changed a row. Calling this for
                // an unknown or already inactive setup therefore leaves any mappings untouched and
                // returns false.
                if (rows > 0)
                {
                    // Delete associated site mappings
                    var deleteMappingsQuery = @"
                        DELETE FROM health_checkup_setup_site_mapping 
                        WHERE setup_id = @SetupId";

                    await _conn.ExecuteAsync(deleteMappingsQuery, new { SetupId = setupId }, transaction).ConfigureAwait(false);
                }

                return rows > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Replaces the name, description and config of one setup, while org and status only locate
        /// the row. Status on the object must equal the stored status for the update to match.
        /// </summary>
        public async Task<bool> UpdateHealthCheckupSetup(HealthCheckupSetupDbo setup, MySqlTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                setup.ModifiedOn = DateTime.UtcNow;

                isOpened = OpenConnection();

                var query = @"
                    UPDATE health_checkup_setup
                    SET
                        name = @Name,
                        description = @Description,
                        config = @Config,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE
                        id = @Id
                        AND org_id = @OrgId
                        AND status = @Status";

                return await _conn.ExecuteAsync(query, setup, transaction).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads one active setup with creator and modifier names, or returns null when none
        /// matches.
        /// </summary>
        public async Task<HealthCheckupSetupResponseDto> GetHealthCheckupSetupById(int orgId, int setupId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Both user joins are LEFT JOINs, so a missing creator or modifier gives a null
                // name rather than dropping the setup. The name is null because MySQL CONCAT
                // returns null when any argument is null.
                var query = @"
                    SELECT 
                        hcs.id AS Id,
                        hcs.org_id AS OrgId,
                        hcs.name AS Name,
                        hcs.description AS Description,
                        hcs.config AS ConfigJson,
                        hcs.created_on AS CreatedOn,
                        CONCAT(cu.first_name, ' ', cu.last_name) AS CreatedByName,
                        hcs.modified_on AS ModifiedOn,
                        CONCAT(mu.first_name, ' ', mu.last_name) AS ModifiedByName,
                        hcs.status AS Status
                    FROM health_checkup_setup hcs
                    LEFT JOIN users cu ON hcs.created_by = cu.id
                    LEFT JOIN users mu ON hcs.modified_by = mu.id
                    WHERE hcs.id = @SetupId
                        AND hcs.org_id = @OrgId
                        AND hcs.status = @Status";

                var row = await _conn.QueryFirstOrDefaultAsync<HealthCheckupSetupDataRow>(
                    query,
                    new
                    {
                        SetupId = setupId,
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                // Config JSON is parsed during mapping, and an empty or blank column becomes an
                // empty JObject.
                return row == null ? null : MapToHealthCheckupSetupResponseDto(row);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds and runs the setup list query with the same base, filter, sort and page sequence
        /// as the checkup list. Rows are grouped per setup, so the page and the count contain each
        /// setup once even when several site mappings match.
        /// </summary>
        public HealthCheckupSetupListResult GetAllHealthCheckupSetups(
    int orgId,
    HealthCheckupSetupFilterDto filter)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();

                BuildHealthCheckupSetupBaseQuery(sql, filter);
                ApplyHealthCheckupSetupFilters(sql, filter);
                ApplyHealthCheckupSetupSortingAndPaging(sql, filter);

                var parameters = BuildHealthCheckupSetupFilterParameters(orgId, filter);

                isOpened = OpenConnection();

                if (IsPaged(filter))
                {
                    using (var multi = _conn.QueryMultiple(sql.ToString(), parameters))
                    {
                        var rows = multi.Read<HealthCheckupSetupDataRow>().ToList();
                        var totalCount = multi.Read<int>().Single();

                        var data = MapToHealthCheckupSetupResponseDtoList(rows);

                        return new HealthCheckupSetupListResult
                        {
                            Data = data,
                            TotalCount = totalCount
                        };
                    }
                }

                var rowsResult = _conn.Query<HealthCheckupSetupDataRow>(
                    sql.ToString(),
                    parameters).ToList();

                return new HealthCheckupSetupListResult
                {
                    Data = MapToHealthCheckupSetupResponseDtoList(rowsResult),
                    TotalCount = 0
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true when an active setup with this id belongs to the organisation.
        /// </summary>
        public async Task<bool> SetupExists(int orgId, int setupId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT COUNT(*)
                    FROM health_checkup_setup
                    WHERE id = @SetupId
                        AND org_id = @OrgId
                        AND status = @Status";

                return await _conn.ExecuteScalarAsync<int>(
                    query,
                    new
                    {
                        SetupId = setupId,
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the most recently created active setup of the organisation, or null. When
        /// several active setups exist, only the newest is returned.
        /// </summary>
        public async Task<HealthCheckupSetupResponseDto> GetHealthCheckupSetupByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT 
                        hcs.id AS Id,
                        hcs.org_id AS OrgId,
                        hcs.name AS Name,
                        hcs.description AS Description,
                        hcs.config AS ConfigJson,
                        hcs.created_on AS CreatedOn,
                        CONCAT(cu.first_name, ' ', cu.last_name) AS CreatedByName,
                        hcs.modified_on AS ModifiedOn,
                        CONCAT(mu.first_name, ' ', mu.last_name) AS ModifiedByName,
                        hcs.status AS Status
                    FROM health_checkup_setup hcs
                    LEFT JOIN users cu ON hcs.created_by = cu.id
                    LEFT JOIN users mu ON hcs.modified_by = mu.id
                    WHERE hcs.org_id = @OrgId
                        AND hcs.status = @Status
                    ORDER BY hcs.created_on DESC
                    LIMIT 1";

                var result = await _conn.QueryFirstOrDefaultAsync<HealthCheckupSetupDataRow>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                return result == null ? null : MapToHealthCheckupSetupResponseDto(result);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Collects values for every placeholder the checkup list SQL may contain. OrgId and Status
        /// are always added because the base query always references them. The rest are added under
        /// the same conditions that emit their SQL fragments.
        /// </summary>
        private static DynamicParameters BuildPeriodicHealthCheckupFilterParameters(int orgId, PeriodicHealthCheckupFilterDto filter)
        {
            var parameters = new DynamicParameters();

            parameters.Add(ParamOrgId, orgId);
            parameters.Add(ParamStatus, (int)RecordStatus.Active);

            AddFilterCollectionParameters(parameters, filter);
            AddFilterDateParameters(parameters, filter);

            // The term is wrapped in percent signs so LIKE matches it anywhere in a field, so a
            // term of ab becomes %ab%. A blank or whitespace-only term adds neither this parameter
            // nor the search clause.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                parameters.Add(ParamSearchTerm, "%" + filter.SearchTerm + "%");
            }

            AddPaginationParametersIfNeeded(parameters, filter);

            return parameters;
        }

        /// <summary>
        /// The four checks here must match those in ApplyPeriodicHealthCheckupIdFilters one to one.
        /// A list that is null or empty means no filter on that column.
        /// </summary>
        private static void AddFilterCollectionParameters(DynamicParameters parameters, PeriodicHealthCheckupFilterDto filter)
        {
            if (filter.UserIds != null && filter.UserIds.Any())
            {
                // The whole collection is passed as one parameter. For the IN @UserId clause,
                // Dapper expands it into a parenthesised list with one parameter per element.
                parameters.Add(ParamUserId, filter.UserIds);
            }

            if (filter.ProcessIds != null && filter.ProcessIds.Any())
            {
                parameters.Add(ParamProcessId, filter.ProcessIds);
            }

            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                parameters.Add(ParamSiteId, filter.SiteIds);
            }

            if (filter.DepartmentIds != null && filter.DepartmentIds.Any())
            {
                parameters.Add(ParamDepartmentId, filter.DepartmentIds);
            }
        }

        /// <summary>
        /// Adds each date bound only when it is set, mirroring
        /// ApplyPeriodicHealthCheckupDateFilters.
        /// </summary>
        private static void AddFilterDateParameters(DynamicParameters parameters, PeriodicHealthCheckupFilterDto filter)
        {
            if (filter.FromDate.HasValue)
            {
                parameters.Add(ParamFromDate, filter.FromDate.Value);
            }

            if (filter.ToDate.HasValue)
            {
                parameters.Add(ParamToDate, filter.ToDate.Value);
            }
        }

        /// <summary>
        /// Adds the LIMIT values only for paged filters. The parameter named PageNumber actually
        /// carries the row offset, computed from the one-based page number.
        /// </summary>
        private static void AddPaginationParametersIfNeeded(DynamicParameters parameters, GlobalPaginationFilterDto filter)
        {
            if (IsPaged(filter))
            {
                var pageLimit = filter.PageLimit ?? 10;
                // Example: PageNumber 3 with PageLimit 20 gives offset (3-1)*20 = 40, so rows 41
                // to 60 are returned. A missing PageNumber counts as page 1 and a missing
                // PageLimit as 10, so PageNumber 2 alone gives offset 10 and limit 10.
                var pageNumber = ((filter.PageNumber ?? 1) - 1) * pageLimit;

                // The names are given without @, and Dapper still binds them to @PageNumber and
                // @PageLimit in the LIMIT clause.
                parameters.Add("PageNumber", pageNumber, null, null, null);
                parameters.Add("PageLimit", pageLimit, null, null, null);
            }
        }

        /// <summary>
        /// Writes the SELECT and FROM part of the checkup list query. It opens the WHERE with the
        /// organisation and Active status checks, which every later fragment extends with AND.
        /// </summary>
        private static void BuildPeriodicHealthCheckupBaseQuery(StringBuilder query, PeriodicHealthCheckupFilterDto filter)
        {
            // SQL_CALC_FOUND_ROWS is added only for paged queries, because only they append SELECT
            // FOUND_ROWS() to read the total that ignores LIMIT.
            query.Append(IsPaged(filter) ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            // The selected columns and joins match GetPeriodicHealthCheckupById. They carry the
            // same INNER JOIN exclusion of checkups whose user, process or site row is missing.
            query.Append(@"
                phc.id AS Id,
                phc.uid AS Uid,
                phc.user_id AS UserId,
                CONCAT(u.first_name, ' ', u.last_name) AS UserName,
                phc.process_id AS ProcessId,
                p.process_name AS ProcessName,
                phc.site_id AS SiteId,
                s.location_name AS SiteName,
                phc.department_id AS DepartmentId,
                d.name AS DepartmentName,
                phc.org_id AS OrgId,
                phc.health_checkup_type AS HealthCheckupType,
                hcs.name AS HealthCheckupTypeName,
                phc.checkup_data AS CheckupDataJson,
                phc.checkup_date AS CheckupDate,
                phc.created_on AS CreatedOn,
                CONCAT(cu.first_name, ' ', cu.last_name) AS CreatedByName,
                phc.modified_on AS ModifiedOn,
                CONCAT(mu.first_name, ' ', mu.last_name) AS ModifiedByName,
                phc.status AS Status
            FROM user_periodic_health_checkup phc
            INNER JOIN users u ON phc.user_id = u.id
            INNER JOIN process_lists p ON phc.process_id = p.id
            INNER JOIN incident_locations s ON phc.site_id = s.id
            LEFT JOIN departments d ON phc.department_id = d.id
            LEFT JOIN health_checkup_setup hcs ON phc.health_checkup_type = hcs.id
            LEFT JOIN users cu ON phc.created_by = cu.id
            LEFT JOIN users mu ON phc.modified_by = mu.id
            WHERE phc.org_id = @OrgId
              AND phc.status = @Status");
        }

        /// <summary>
        /// Applies the filter fragments in sequence. Each one only appends AND conditions, so their
        /// relative order does not change the result.
        /// </summary>
        private static void ApplyPeriodicHealthCheckupFilters(StringBuilder query, PeriodicHealthCheckupFilterDto filter)
        {
            ApplyLatestRecordPerSiteAndUserFilter(query, filter);
            ApplyPeriodicHealthCheckupIdFilters(query, filter);
            ApplyPeriodicHealthCheckupDateFilters(query, filter);
            ApplyPeriodicHealthCheckupSearchFilter(query, filter);
        }

        /// <summary>
        /// On the list page, keeps only the newest active checkup of each user at each site. A row
        /// survives when no other row with the same organisation, status, user and site has a later
        /// created_on. When created_on ties, the row with the higher id wins.
        /// </summary>
        private static void ApplyLatestRecordPerSiteAndUserFilter(
            StringBuilder query,
            PeriodicHealthCheckupFilterDto filter)
        {
            if (filter == null || !filter.IsListPage)
            {
                return;
            }

            // Example: a user at one site has checkups 7 and 9 with the same created_on, plus an
            // older checkup 4. Checkup 4 is excluded by the later created_on, 7 by the higher id
            // of 9, so only 9 is listed. The subquery ignores the id, date and search filters, so
            // a newest record outside the requested dates still hides older ones inside them.
            query.Append(@"
                AND NOT EXISTS (
                    SELECT 1
                    FROM user_periodic_health_checkup phc_latest
                    WHERE phc_latest.org_id = phc.org_id
                      AND phc_latest.status = phc.status
                      AND phc_latest.user_id = phc.user_id
                      AND phc_latest.site_id = phc.site_id
                      AND (
                          phc_latest.created_on > phc.created_on
                          OR (
                              phc_latest.created_on = phc.created_on
                              AND phc_latest.id > phc.id
                          )
                      )
                )");
        }

        /// <summary>
        /// Adds one IN condition per non-empty id list. The placeholders use the singular names
        /// registered by AddFilterCollectionParameters.
        /// </summary>
        private static void ApplyPeriodicHealthCheckupIdFilters(StringBuilder query, PeriodicHealthCheckupFilterDto filter)
        {
            if (filter.UserIds != null && filter.UserIds.Any())
            {
                // No parentheses follow IN because Dapper supplies them when it expands the list
                // parameter.
                query.Append(" AND phc.user_id IN @UserId");
            }

            if (filter.ProcessIds != null && filter.ProcessIds.Any())
            {
                query.Append(" AND phc.process_id IN @ProcessId");
            }

            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND phc.site_id IN @SiteId");
            }

            if (filter.DepartmentIds != null && filter.DepartmentIds.Any())
            {
                query.Append(" AND phc.department_id IN @DepartmentId");
            }
        }

        /// <summary>
        /// Both bounds apply to created_on, not checkup_date, and both are inclusive. A ToDate with
        /// a midnight time ends the range at the very start of that day, so rows created later that
        /// day are excluded.
        /// </summary>
        private static void ApplyPeriodicHealthCheckupDateFilters(StringBuilder query, PeriodicHealthCheckupFilterDto filter)
        {
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND phc.created_on >= @FromDate");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND phc.created_on <= @ToDate");
            }
        }

        /// <summary>
        /// Matches the wrapped term against the uid, the user's full name, the process, site and
        /// department names, and the creation date as text.
        /// </summary>
        private static void ApplyPeriodicHealthCheckupSearchFilter(StringBuilder query, PeriodicHealthCheckupFilterDto filter)
        {
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // The created_on value is converted from offset +00:00 to +05:30 and formatted as
                // day, abbreviated month name and four-digit year joined by hyphens. A term such
                // as a month abbreviation or a year therefore matches on that shifted date. A
                // checkup without a department can still match through its other fields.
                query.Append(@"
                    AND (
                        phc.uid LIKE @SearchTerm
                        OR CONCAT(u.first_name, ' ', u.last_name) LIKE @SearchTerm
                        OR p.process_name LIKE @SearchTerm
                        OR s.location_name LIKE @SearchTerm
                        OR d.name LIKE @SearchTerm
                        OR DATE_FORMAT(CONVERT_TZ(
                        phc.created_on, '+00:00', '+05:30'),
                       '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }
        }

        /// <summary>
        /// Writes the SELECT, FROM and WHERE part of the setup list query. It reads filter.SiteIds
        /// directly, so filter must not be null.
        /// </summary>
        private static void BuildHealthCheckupSetupBaseQuery(StringBuilder query, HealthCheckupSetupFilterDto filter)
        {
            query.Append(IsPaged(filter) ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            query.Append(@"
                hcs.id AS Id,
                hcs.org_id AS OrgId,
                hcs.name AS Name,
                hcs.description AS Description,
                hcs.config AS ConfigJson,
                hcs.created_on AS CreatedOn,
                CONCAT(cu.first_name, ' ', cu.last_name) AS CreatedByName,
                hcs.modified_on AS ModifiedOn,
                CONCAT(mu.first_name, ' ', mu.last_name) AS ModifiedByName,
                hcs.status AS Status
            FROM health_checkup_setup hcs
            LEFT JOIN users cu ON hcs.created_by = cu.id
            LEFT JOIN users mu ON hcs.modified_by = mu.id");

            // Only join when filtering by site — do NOT include site data in SELECT
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                // The INNER JOIN drops setups that have no mapping rows whenever a site filter is
                // given. A setup with several mappings yields one joined row per mapping until
                // GROUP BY collapses them.
                query.Append(@"
            INNER JOIN health_checkup_setup_site_mapping hcssm ON 
                hcs.id = hcssm.setup_id");
            }

            // The WHERE is appended after the optional join so that the join clause always comes
            // before it in the SQL.
            query.Append(@"
            WHERE hcs.org_id = @OrgId
              AND hcs.status = @Status");
        }

        /// <summary>
        /// Adds the site and search conditions, then the GROUP BY. The GROUP BY must go after all
        /// WHERE conditions and before ApplyHealthCheckupSetupSortingAndPaging adds ORDER BY and
        /// LIMIT.
        /// </summary>
        private static void ApplyHealthCheckupSetupFilters(StringBuilder query, HealthCheckupSetupFilterDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                // The hcssm alias exists only because the base builder added the join under the
                // same SiteIds check. Mapping rows with site_id -1 match whatever ids were
                // requested. Example: a setup mapped to sites 3 and -1 and filtered by [3] joins
                // twice and is grouped back to one row.
                query.Append(" AND (hcssm.site_id IN @SiteId OR hcssm.site_id = -1)");
            }

            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        hcs.name LIKE @SearchTerm
                        OR hcs.description LIKE @SearchTerm
                    )");
            }

            // Always group by setup id to ensure no duplicate rows
            query.Append(" GROUP BY hcs.id");
        }

        /// <summary>
        /// Mirrors the setup SQL builders. OrgId and Status are always added, SiteId and SearchTerm
        /// under the same conditions that emitted their fragments, and the paging pair when IsPaged
        /// holds.
        /// </summary>
        private static DynamicParameters BuildHealthCheckupSetupFilterParameters(int orgId, HealthCheckupSetupFilterDto filter)
        {
            var parameters = new DynamicParameters();

            parameters.Add(ParamOrgId, orgId);
            parameters.Add(ParamStatus, (int)RecordStatus.Active);

            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                parameters.Add(ParamSiteId, filter.SiteIds);
            }

            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                parameters.Add(ParamSearchTerm, "%" + filter.SearchTerm + "%");
            }

            AddPaginationParametersIfNeeded(parameters, filter);

            return parameters;
        }

        /// <summary>
        /// Uses the caller's sort columns when any of them map to a known column, and otherwise
        /// falls back to newest first by created_on. Paging is appended last because LIMIT must
        /// follow ORDER BY.
        /// </summary>
        private static void ApplyPeriodicHealthCheckupSortingAndPaging(StringBuilder query, PeriodicHealthCheckupFilterDto filter)
        {
            if (!ApplySorting(query, filter, ReturnPeriodicHealthCheckupDBColumnName))
            {
                query.Append(" ORDER BY phc.created_on DESC");
            }

            if (IsPaged(filter))
            {
                // LIMIT offset,count is MySQL's two-argument form. The semicolon starts a second
                // statement whose single value becomes TotalCount through QueryMultiple.
                query.Append(" LIMIT @PageNumber,@PageLimit; SELECT FOUND_ROWS();");
            }
        }

        /// <summary>
        /// Works like the checkup version but uses the setup column mapper and hcs.created_on as
        /// the fallback order.
        /// </summary>
        private static void ApplyHealthCheckupSetupSortingAndPaging(StringBuilder query, HealthCheckupSetupFilterDto filter)
        {
            if (!ApplySorting(query, filter, ReturnHealthCheckupSetupDBColumnName))
            {
                query.Append(" ORDER BY hcs.created_on DESC");
            }

            if (IsPaged(filter))
            {
                query.Append(" LIMIT @PageNumber,@PageLimit; SELECT FOUND_ROWS();");
            }
        }

        /// <summary>
        /// Appends an ORDER BY built from the parallel SortingColumn and SortingOrder lists and
        /// reports whether anything was written. Only strings produced by columnMapper enter the
        /// SQL, so a column name the mapper does not know is dropped rather than written into the
        /// query.
        /// </summary>
        private static bool ApplySorting(
            StringBuilder query,
            GlobalPaginationFilterDto filter,
            Func<string, string> columnMapper)
        {
            if (filter == null || filter.SortingColumn == null || filter.SortingOrder == null)
            {
                return false;
            }

            var hasSorting = false;
            // Pairs are matched by index, and extra entries in the longer list are ignored.
            // Example: columns [CreatedOn, Uid] with orders [Desc] yield only ORDER BY
            // phc.created_on DESC.
            var count = Math.Min(filter.SortingColumn.Count, filter.SortingOrder.Count);

            for (var index = 0; index < count; index++)
            {
                var db = columnMapper(filter.SortingColumn[index]);

                // An unmapped column is skipped without using up the ORDER BY keyword, so a later
                // valid column still starts the clause. Example: columns [Bogus, Uid] with orders
                // [Desc, Asc] give ORDER BY phc.uid ASC.
                if (string.IsNullOrWhiteSpace(db))
                {
                    continue;
                }

                var sort = NormalizeSortOrder(filter.SortingOrder[index]);

                // The first appended column writes ORDER BY and each later one a comma, producing
                // for example ORDER BY phc.uid ASC, phc.created_on DESC.
                query.Append(hasSorting ? ", " : " ORDER BY ");
                query.Append($"{db} {sort}");
                hasSorting = true;
            }

            return hasSorting;
        }

        /// <summary>
        /// Only a case-insensitive match of Desc yields DESC. Null, empty, Descending or any other
        /// text yields ASC.
        /// </summary>
        private static string NormalizeSortOrder(string order)
        {
            return string.Equals(order, "Desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
        }

        /// <summary>
        /// A filter counts as paged when either PageNumber or PageLimit is above zero. Nulls count
        /// as zero and a null filter is unpaged. Example: PageNumber null with PageLimit 25 is
        /// paged, while both set to zero, as the export sets them, is not.
        /// </summary>
        private static bool IsPaged(GlobalPaginationFilterDto filter)
        {
            if (filter == null)
            {
                return false;
            }

            var pageNumber = filter.PageNumber ?? 0;
            var limit = filter.PageLimit ?? 0;

            return pageNumber > 0 || limit > 0;
        }

        /// <summary>
        /// Maps an API sort key to the SQL expression to order by, or returns null for unknown
        /// keys. Name-based keys map to SELECT aliases, which MySQL accepts in ORDER BY, and the
        /// others map to table columns. The dictionary uses the default comparer, so userName does
        /// not match UserName.
        /// </summary>
        private static string ReturnPeriodicHealthCheckupDBColumnName(string sortColumn)
        {
            var map = new Dictionary<string, string>
            {
                { "Uid", "phc.uid" },
                { "UserName", "UserName" },
                { "ProcessName", "ProcessName" },
                { "SiteName", "SiteName" },
                { "DepartmentName", "DepartmentName" },
                { "CreatedOn", "phc.created_on" },
                { "ModifiedOn", "phc.modified_on" },
                { "CheckupDate", "phc.checkup_date" },
                { AliasCreatedByName, AliasCreatedByName },
                { AliasModifiedByName, AliasModifiedByName }
            };

            return map.TryGetValue(sortColumn, out var column) ? column : null;
        }

        /// <summary>
        /// Setup counterpart of the column mapper. Any key not listed, including null, returns null
        /// so ApplySorting skips it, and the string switch is case-sensitive.
        /// </summary>
        private static string ReturnHealthCheckupSetupDBColumnName(string sortColumn)
        {
            switch (sortColumn)
            {
                case "Name":
                    return "hcs.name";
                case "Description":
                    return "hcs.description";
                case "CreatedOn":
                    return "hcs.created_on";
                case "ModifiedOn":
                    return "hcs.modified_on";
                case AliasCreatedByName:
                    return AliasCreatedByName;
                case AliasModifiedByName:
                    return AliasModifiedByName;
                default:
                    return null;
            }
        }

        #endregion

        #region Private Mapping Methods

        /// <summary>
        /// Copies a joined row into the response shape and parses CheckupDataJson into a JObject. A
        /// null, empty or whitespace column becomes an empty JObject. Text that is not a JSON
        /// object makes JObject.Parse throw, which fails the whole read or list.
        /// </summary>
        private static PeriodicHealthCheckupResponseDto MapToPeriodicHealthCheckupResponseDto(PeriodicHealthCheckupDataRow row)
        {
            return new PeriodicHealthCheckupResponseDto
            {
                Id = row.Id,
                Uid = row.Uid,
                UserId = row.UserId,
                UserName = row.UserName,
                ProcessId = row.ProcessId,
                ProcessName = row.ProcessName,
                SiteId = row.SiteId,
                SiteName = row.SiteName,
                DepartmentId = row.DepartmentId,
                DepartmentName = row.DepartmentName,
                OrgId = row.OrgId,
                HealthCheckupType = row.HealthCheckupType,
                HealthCheckupTypeName = row.HealthCheckupTypeName,
                CheckupData = !string.IsNullOrWhiteSpace(row.CheckupDataJson)
                    ? JObject.Parse(row.CheckupDataJson)
                    : new JObject(),
                CreatedOn = row.CreatedOn,
                CheckupDate = row.CheckupDate,
                CreatedByName = row.CreatedByName,
                ModifiedOn = row.ModifiedOn,
                ModifiedByName = row.ModifiedByName,
                Status = row.Status
            };
        }

        /// <summary>
        /// Maps rows in their query order, keeping the SQL ORDER BY. An empty input gives an empty
        /// list, never null.
        /// </summary>
        private static List<PeriodicHealthCheckupResponseDto> MapToPeriodicHealthCheckupResponseDtoList(IEnumerable<PeriodicHealthCheckupDataRow> rows)
        {
            var result = new List<PeriodicHealthCheckupResponseDto>();
            foreach (var row in rows)
            {
                result.Add(MapToPeriodicHealthCheckupResponseDto(row));
            }
            return result;
        }

        /// <summary>
        /// Setup counterpart of the checkup mapper, with the same blank-to-empty-JObject rule for
        /// ConfigJson.
        /// </summary>
        private static HealthCheckupSetupResponseDto MapToHealthCheckupSetupResponseDto(HealthCheckupSetupDataRow row)
        {
            return new HealthCheckupSetupResponseDto
            {
                Id = row.Id,
                OrgId = row.OrgId,
                Name = row.Name,
                Description = row.Description,
                Config = !string.IsNullOrWhiteSpace(row.ConfigJson)
                    ? JObject.Parse(row.ConfigJson)
                    : new JObject(),
                CreatedOn = row.CreatedOn,
                CreatedByName = row.CreatedByName,
                ModifiedOn = row.ModifiedOn,
                ModifiedByName = row.ModifiedByName,
                Status = row.Status
            };
        }

        private static List<HealthCheckupSetupResponseDto> MapToHealthCheckupSetupResponseDtoList(IEnumerable<HealthCheckupSetupDataRow> rows)
        {
            var result = new List<HealthCheckupSetupResponseDto>();
            foreach (var row in rows)
            {
                result.Add(MapToHealthCheckupSetupResponseDto(row));
            }
            return result;
        }

        /// <summary>
        /// Loads profile details for a user who is active both as a user and as a member of the
        /// organisation, and derives age and service length strings from the stored dates. Returns
        /// null when no user meets those conditions.
        /// </summary>
        public async Task<PeriodicHealthUserDetailsResponseDto> GetPeriodicHealthUserDetailsById(int orgId, int userId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The department joins are LEFT JOINs, so a user without an active department
                // still returns one row with null department fields. ORDER BY d.id IS NULL, d.id
                // with LIMIT 1 picks the lowest-id department when there are several. Rows lacking
                // a department sort after rows that have one.
                var query = @"
                    SELECT
                        u.id AS UserId,
                        CONCAT(u.first_name, ' ', u.last_name) AS Name,
                        u.date_of_birth AS DateOfBirth,
                        u.date_of_joining AS DateOfJoining,
                        u.gender AS Gender,
                        d.id AS DepartmentId,
                        d.name AS Department
                    FROM users u
                    INNER JOIN user_organisation ou ON u.id = ou.user_id
                    LEFT JOIN user_departments ud ON u.id = ud.user_id 
                        AND ud.organisation_id = @OrgId 
                        AND ud.status = @Status
                    LEFT JOIN departments d ON ud.department_id = d.id AND d.status = @Status
                    WHERE u.id = @UserId
                        AND ou.organisation_id = @OrgId
                        AND ou.status = @Status
                        AND u.status = @Status
                    ORDER BY d.id IS NULL, d.id
                    LIMIT 1";

                // The row is read as dynamic, so each column keeps the type the MySQL driver
                // produced, and the casts below must fit those types.
                var row = await _conn.QueryFirstOrDefaultAsync<dynamic>(
                    query,
                    new
                    {
                        UserId = userId,
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                if (row == null)
                    return null;

                // The date of birth goes through its string form and DateTime.Parse with the
                // invariant culture, so it is read from whatever type the driver returns. Text
                // that cannot be parsed throws.
                DateTime? dob = row.DateOfBirth != null ? DateTime.Parse(row.DateOfBirth.ToString(), CultureInfo.InvariantCulture) : (DateTime?)null;
                // The date of joining is assigned straight to DateTime?, which requires the driver
                // to return a DateTime or null for this column.
                DateTime? doj = row.DateOfJoining;

                // Age comes back as N/A without a birth date, while experience comes back as null
                // without a joining date.
                string age = CalculateAge(dob);
                string experience = CalculateExperience(doj);

                return new PeriodicHealthUserDetailsResponseDto
                {
                    UserId = (int)row.UserId,
                    Name = (string)row.Name,
                    Age = age,
                    DateOfJoining = doj,
                    Gender = (string)row.Gender,
                    DepartmentId = row.DepartmentId != null ? (int?)row.DepartmentId : null,
                    Department = (string)row.Department,
                    ExperienceInGalbetia = experience
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region Site Mapping Methods

        /// <summary>
        /// Inserts one mapping row per list element, since Dapper runs the INSERT once for each
        /// item when given a list and sums the affected rows. The required transaction is passed
        /// along so the rows can commit together with the setup insert. An empty list writes
        /// nothing and returns false.
        /// </summary>
        public bool InsertHealthCheckupSetupSiteMappings(
            List<HealthCheckupSetupSiteDbo> siteMappings,
            MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var query = @"
                    INSERT INTO health_checkup_setup_site_mapping 
                        (setup_id, site_id) 
                     VALUES (@SetupId, @SiteId);";

                return _conn.Execute(query, siteMappings, transaction) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every mapping row of a setup, with the site name filled in when the site exists
        /// and is active.
        /// </summary>
        public async Task<List<HealthCheckupSetupSiteDbo>> GetSiteIdsBySetupId(int setupId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The status checks sit in the LEFT JOIN, not the WHERE. A mapping whose site is
                // missing or inactive therefore still comes back, just with a null SiteName.
                var query = @"SELECT 
                                    hcss.setup_id AS SetupId,
                                    hcss.site_id AS SiteId,
                                    il.location_name AS SiteName
                                 FROM health_checkup_setup_site_mapping hcss
                                 LEFT JOIN incident_locations il ON hcss.site_id = il.id 
                                    AND il.status = @Status AND il.is_active = @Status
                                 WHERE hcss.setup_id = @SetupId;";

                return (await _conn.QueryAsync<HealthCheckupSetupSiteDbo>(query, new
                {
                    SetupId = setupId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes the mapping rows of one setup whose site ids are in the list, leaving its other
        /// mappings in place. Returns true when at least one row was removed.
        /// </summary>
        public async Task<bool> RemoveSpecificHealthCheckupSetupSiteMappings(
            int setupId,
            List<int> siteIdsToRemove,
            System.Data.IDbTransaction transaction)
        {
            // A null or empty list returns true without opening the connection or running a
            // DELETE.
            if (siteIdsToRemove == null || !siteIdsToRemove.Any()) return true;

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var query = @"DELETE FROM health_checkup_setup_site_mapping 
                                 WHERE setup_id = @SetupId 
                                 AND site_id IN @SiteIds;";

                return await _conn.ExecuteAsync(query, new
                {
                    SetupId = setupId,
                    SiteIds = siteIdsToRemove
                }, transaction).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one mapping row for the given setup and site inside the caller's transaction and
        /// returns whether a row was written.
        /// </summary>
        public async Task<bool> InsertHealthCheckupSetupSiteMapping(int setupId, int siteId, System.Data.IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var query = @"
                    INSERT INTO health_checkup_setup_site_mapping 
                        (setup_id, site_id) 
                    VALUES (@SetupId, @SiteId);";

                return await _conn.ExecuteAsync(query, new
                {
                    SetupId = setupId,
                    SiteId = siteId
                }, transaction).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Returns the active checkup uids of the organisation that start with the given prefix.
        /// The prefix gets a trailing percent sign so LIKE matches only at the start, so prefix X1
        /// becomes X1%.
        /// </summary>
        public async Task<List<string>> GetExistingPeriodicHealthCheckupUids(int orgId, string uidPrefix)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT uid 
                    FROM user_periodic_health_checkup 
                    WHERE org_id = @OrgId 
                        AND uid LIKE @UidPrefix
                        AND status = @Status";

                var result = await _conn.QueryAsync<string>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        UidPrefix = uidPrefix + "%",
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                // QueryAsync yields an empty sequence when there are no rows, so this returns an
                // empty list rather than null.
                return result?.ToList() ?? new List<string>();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the names of the organisation's active sites among the given ids, joined with a
        /// comma and a space in the order MySQL returns them. Ids that are unknown, inactive or
        /// from another organisation are left out, and no matches at all yields an empty string.
        /// </summary>
        public string GetSiteNamesAsString(int orgId, List<int> siteIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var query = @"SELECT location_name 
                          FROM incident_locations
                          WHERE organisation_id = @OrgId 
                          AND id IN @SiteIds 
                          AND status = @Status";

                var siteNames = _conn.Query<string>(query, new
                {
                    OrgId = orgId,
                    SiteIds = siteIds,
                    Status = (int)RecordStatus.Active
                });

                return string.Join(", ", siteNames);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region Health Checkup History Repository Methods

        /// <summary>
        /// Appends one history comment row for an entity and returns nothing, not even the new id.
        /// </summary>
        public async Task InsertHealthCheckupHistory(PeriodicHealthCheckupHistoryDto history)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"INSERT INTO periodic_health_checkup_history 
              (entity_id, entity_type, comments, created_on, commented_by, status) 
              VALUES 
              (@EntityId, @EntityType, @Comments, @CreatedOn, @CommentedBy, @Status)";

                // EntityType is stored as its enum member name, and
                // GetHealthCheckupHistoryByEntityIdAndType looks rows up by that same name.
                // Renaming an enum member would leave existing rows unmatched.
                await _conn.ExecuteAsync(query, new
                {
                    EntityId = history.EntityId,
                    EntityType = history.EntityType.ToString(),
                    Comments = history.Comments,
                    CreatedOn = history.CreatedOn,
                    CommentedBy = history.CommentedBy,
                    Status = (int)history.Status
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the active history comments of one entity, newest first, with the commenter's
        /// display name and photo, plus a separate row count.
        /// </summary>
        public async Task<HealthCheckupHistoryResultDto> GetHealthCheckupHistoryByEntityIdAndType(int entityId, HealthCheckupEntityType entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // One parameter object serves both queries, which share the entity, type and
                // status conditions.
                var parms = new
                {
                    EntityId = entityId,
                    EntityType = entityType.ToString(),
                    Status = (int)RecordStatus.Active
                };

                var recordCountQuery = @"SELECT COUNT(*) 
                      FROM periodic_health_checkup_history 
                      WHERE entity_id = @EntityId 
                      AND entity_type = @EntityType 
                      AND status = @Status";

                // The count query does not join users, so it also counts comments whose commenter
                // is not an active user. The list query below leaves those out, so RecordCount and
                // the list length can differ.
                int recordCount = await _conn.ExecuteScalarAsync<int>(recordCountQuery, parms).ConfigureAwait(false);

                var query = @"SELECT 
                        h.id AS Id,
                        h.entity_id AS EntityId,
                        h.entity_type AS EntityType,
                        h.comments AS Comments,
                        h.created_on AS CreatedOn,
                        h.commented_by AS CommentedBy,
                        u.display_name AS CommentedByName,
                        u.photo AS CreatedByPicture,
                        h.status AS Status
                      FROM periodic_health_checkup_history AS h
                      INNER JOIN users AS u ON u.id = h.commented_by AND u.status = @Status
                      WHERE h.entity_id = @EntityId 
                      AND h.entity_type = @EntityType 
                      AND h.status = @Status
                      ORDER BY h.created_on DESC";

                var results = await _conn.QueryAsync<PeriodicHealthCheckupHistoryDto>(query, parms).ConfigureAwait(false);

                return new HealthCheckupHistoryResultDto
                {
                    RecordCount = recordCount,
                    HistoryList = results.ToList()
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion

        /// <summary>
        /// Returns the whole years between the birth date and now as text, or N/A without a date.
        /// It takes the difference of the year numbers, then subtracts one when this year's
        /// birthday is still ahead. Example: someone born in June, checked in March forty years
        /// later, gets 40, which drops to 39 because the birthday has not come.
        /// </summary>
        private static string CalculateAge(DateTime? dob)
        {
            if (dob == null)
                return "N/A";

            int age = DateTime.UtcNow.Year - dob.Value.Year;
            if (DateTime.UtcNow < dob.Value.AddYears(age))
                age--;

            return age.ToString();
        }

        /// <summary>
        /// Formats the time since joining as years and months, such as 3 years 2 months, 1 year or
        /// 5 months, and returns null without a date. Each part gets a plural s only when its value
        /// is above one.
        /// </summary>
        private static string CalculateExperience(DateTime? doj)
        {
            if (doj == null)
                return null;

            // Starts from the raw differences of the year and month numbers, then corrects for the
            // day of month and for a negative month count.
            int years = DateTime.UtcNow.Year - doj.Value.Year;
            int months = DateTime.UtcNow.Month - doj.Value.Month;

            // A month does not count until the joining day of the month is reached. Example:
            // someone who joined on day 20 of month 5 and is checked on day 10 of month 8 three
            // years later starts with 3 months, which drops to 2, giving 3 years 2 months.
            if (DateTime.UtcNow.Day < doj.Value.Day)
                months--;

            // Borrowing a year keeps months between 0 and 11. Example: someone who joined in month
            // 10 and is checked in month 2 two years later starts with years 2 and months -8,
            // which becomes 1 year 4 months.
            if (months < 0)
            {
                years--;
                months += 12;
            }

            // Covers a result of zero years and zero months, for example a join earlier in the
            // current month.
            if (years <= 0 && months <= 0)
                return "Less than a month";

            var result = new List<string>();

            if (years > 0)
                result.Add(string.Format("{0} year{1}", years, years > 1 ? "s" : ""));

            if (months > 0)
                result.Add(string.Format("{0} month{1}", months, months > 1 ? "s" : ""));

            return string.Join(" ", result);
        }
    }
}
