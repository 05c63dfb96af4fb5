/*
 * Reads and writes rows of the precast_elements table through Dapper on the MySQL connection held
 * by BaseRepo. Every statement is scoped by organisation and active status, so once
 * SoftDeleteAsync flips a row's status, no read or write here sees it again. GetAsync and
 * AggregateAsync build their SQL in a StringBuilder from the same AppendElementFilters text and
 * BuildFilterParameters values, so their WHERE clauses and parameter names stay in step. The write
 * methods take an optional transaction; when one is passed they neither open nor close the
 * connection, leaving that to the caller that owns the transaction.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Precast;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class PrecastElementsRepo : BaseRepo
    {
        /// <summary>
        /// Column list shared by GetAsync and GetByIdAsync; each snake_case column is aliased to
        /// the PascalCase name Dapper uses to fill the matching PrecastElementDbo property, so a
        /// column added here needs a property of the same alias name.
        /// </summary>
        private const string SelectColumns = @"
            id AS Id,
            org_id AS OrgId,
            project_id AS ProjectId,
            tower_id AS TowerId,
            element_type AS ElementType,
            unique_id AS UniqueId,
            sd_id AS SdId,
            full_id AS FullId,
            `level` AS Level,
            length AS Length,
            width AS Width,
            thickness AS Thickness,
            vol_m3 AS VolM3,
            tonnage_mt AS TonnageMt,
            pour AS Pour,
            grade AS Grade,
            plan_cast_date AS PlanCastDate,
            casted_date AS CastedDate,
            plan_dispatch_date AS PlanDispatchDate,
            dispatch_date AS DispatchDate,
            planned_erection_date AS PlannedErectionDate,
            erection_date AS ErectionDate,
            casting_remarks AS CastingRemarks,
            dispatch_remarks AS DispatchRemarks,
            erection_remarks AS ErectionRemarks,
            custom_attrs AS CustomAttrs,
            created_on AS CreatedOn,
            modified_on AS ModifiedOn,
            created_by AS CreatedBy,
            modified_by AS ModifiedBy,
            status AS Status";

        public PrecastElementsRepo(string connectionString) : base(connectionString) { }

        public PrecastElementsRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Returns the active rows for the organisation that pass the filter, sorted and optionally
        /// paged, together with a total count of matching rows.
        /// </summary>
        public async Task<PrecastElementsQueryResult> GetAsync(int orgId, PrecastElementsFilter filter)
        {
            // Holds what OpenConnection returned, so the finally block can pass it to
            // CloseConnection even when building or running the query throws.
            bool isOpened = false;
            try
            {
                // A null filter becomes an empty one, which applies no extra conditions and
                // returns every active row of the organisation.
                filter = filter ?? new PrecastElementsFilter();
                // Paging is used only for a positive PageLimit; a null, zero or negative limit
                // returns all matching rows in one unpaged query.
                var hasPaging = filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
                // Only the first entry of each sorting list is used. PrecastFieldMap turns it into
                // the column name and direction, which are spliced into ORDER BY because
                // identifiers and directions cannot be bound as parameters.
                var sortColumn = PrecastFieldMap.GetSortColumn(FirstOrNull(filter.SortingColumn));
                var sortDirection = PrecastFieldMap.GetSortDirection(FirstOrNull(filter.SortingOrder));

                var query = new StringBuilder();
                // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows matched before LIMIT; the
                // FOUND_ROWS() statement appended below reads that number, so both statements must
                // run in the same batch on the same connection.
                query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
                query.Append(SelectColumns);
                query.Append(" FROM precast_elements WHERE org_id = @OrgId AND status = @Status");
                AppendElementFilters(query, filter);
                query.Append(" ORDER BY `" + sortColumn + "` " + sortDirection);

                if (hasPaging)
                {
                    query.Append(" LIMIT @PageOffset, @PageLimit;");
                    query.Append(" SELECT CAST(FOUND_ROWS() AS SIGNED);");
                }

                // Always passes all filter parameters, and the paging values only when hasPaging
                // is true, which matches whether LIMIT was appended.
                var parameters = BuildFilterParameters(orgId, filter, hasPaging);
                isOpened = OpenConnection();

                var result = new PrecastElementsQueryResult
                {
                    Elements = new List<PrecastElementDbo>(),
                    TotalRecords = 0
                };

                if (hasPaging)
                {
                    // The two result sets must be read in the order the statements were written:
                    // element rows first, then the single count row.
                    using (var reader = await _conn.QueryMultipleAsync(query.ToString(), parameters).ConfigureAwait(false))
                    {
                        result.Elements = (await reader.ReadAsync<PrecastElementDbo>(true).ConfigureAwait(false)).ToList();
                        var total = (await reader.ReadAsync<long>(true).ConfigureAwait(false)).ToList();
                        // FirstOrDefault yields 0 if no count row comes back, and Convert.ToInt32
                        // throws OverflowException for a total beyond the int range.
                        result.TotalRecords = Convert.ToInt32(total.FirstOrDefault());
                    }
                }
                else
                {
                    result.Elements = (await _conn.QueryAsync<PrecastElementDbo>(query.ToString(), parameters).ConfigureAwait(false)).ToList();
                    // Without LIMIT every matching row is returned, so the list length is the
                    // total.
                    result.TotalRecords = result.Elements.Count;
                }

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Counts the matching rows and sums their volume and tonnage under the same filters as
        /// GetAsync, with no sorting or paging. An aggregate without GROUP BY returns one row even
        /// when nothing matches, and COALESCE turns the NULL sums of that case into 0.
        /// </summary>
        public async Task<PrecastAggregateResponseDto> AggregateAsync(int orgId, PrecastElementsFilter filter)
        {
            bool isOpened = false;

            try
            {
                filter = filter ?? new PrecastElementsFilter();

                // Build SQL for aggregation with optional filters
                var sqlBuilder = new StringBuilder();
                sqlBuilder.Append(@"
                    SELECT
                        COUNT(*) AS Count,
                        COALESCE(SUM(vol_m3), 0) AS SumVolM3,
                        COALESCE(SUM(tonnage_mt), 0) AS SumTonnageMt
                    FROM precast_elements
                    WHERE org_id = @OrgId AND status = @Status");

                // Apply element filters if provided
                AppendElementFilters(sqlBuilder, filter);

                // Passing false leaves out PageOffset and PageLimit, which this query has no
                // placeholders for.
                var parameters = BuildFilterParameters(orgId, filter, false);
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<PrecastAggregateResponseDto>(
                    sqlBuilder.ToString(), parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Returns null when no active row has this id within the organisation, so a soft-deleted
        /// row or one owned by another organisation looks the same as a missing one.
        /// </summary>
        public async Task<PrecastElementDbo> GetByIdAsync(int orgId, long id)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                    SELECT " + SelectColumns + @"
                    FROM precast_elements
                    WHERE org_id = @OrgId AND id = @Id AND status = @Status
                    LIMIT 1;";

                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<PrecastElementDbo>(sql, new
                {
                    OrgId = orgId,
                    Id = id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Inserts every column from the same-named properties of element, including CreatedOn,
        /// ModifiedOn and Status, which the caller must fill. The id column is left to the table
        /// and read back by SELECT LAST_INSERT_ID() in the same batch; the INSERT returns no result
        /// set, so ExecuteScalarAsync returns that id.
        /// </summary>
        public async Task<long> InsertAsync(PrecastElementDbo element, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // With a transaction the connection is assumed open already and is not touched,
                // since the caller's transaction depends on it.
                if (tx == null)
                    isOpened = OpenConnection();

                return await _conn.ExecuteScalarAsync<long>(@"
                    INSERT INTO precast_elements
                        (org_id, project_id, tower_id, element_type, unique_id, sd_id, full_id,
                         `level`, length, width, thickness, vol_m3, tonnage_mt, pour, grade,
                         plan_cast_date, casted_date, plan_dispatch_date, dispatch_date,
                         planned_erection_date, erection_date,
                         casting_remarks, dispatch_remarks, erection_remarks, custom_attrs,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@OrgId, @ProjectId, @TowerId, @ElementType, @UniqueId, @SdId, @FullId,
                         @Level, @Length, @Width, @Thickness, @VolM3, @TonnageMt, @Pour, @Grade,
                         @PlanCastDate, @CastedDate, @PlanDispatchDate, @DispatchDate,
                         @PlannedErectionDate, @ErectionDate,
                         @CastingRemarks, @DispatchRemarks, @ErectionRemarks, @CustomAttrs,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();", element, tx).ConfigureAwait(false);
            }
            finally
            {
                // Mirrors the open step: only a call that ran without a transaction closes the
                // connection.
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Overwrites every editable column from element. OrgId, Id and Status are used only in
        /// WHERE, so org_id, element_type, the created fields and status never change here; the
        /// affected row count is returned, and 0 means no active row matched.
        /// </summary>
        public async Task<int> UpdateAsync(PrecastElementDbo element, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"
                    UPDATE precast_elements
                    SET
                        project_id = @ProjectId,
                        tower_id = @TowerId,
                        unique_id = @UniqueId,
                        sd_id = @SdId,
                        full_id = @FullId,
                        `level` = @Level,
                        length = @Length,
                        width = @Width,
                        thickness = @Thickness,
                        vol_m3 = @VolM3,
                        tonnage_mt = @TonnageMt,
                        pour = @Pour,
                        grade = @Grade,
                        plan_cast_date = @PlanCastDate,
                        casted_date = @CastedDate,
                        plan_dispatch_date = @PlanDispatchDate,
                        dispatch_date = @DispatchDate,
                        planned_erection_date = @PlannedErectionDate,
                        erection_date = @ErectionDate,
                        casting_remarks = @CastingRemarks,
                        dispatch_remarks = @DispatchRemarks,
                        erection_remarks = @ErectionRemarks,
                        custom_attrs = @CustomAttrs,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE org_id = @OrgId AND id = @Id AND status = @Status;", element, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks the row inactive and stamps the user and UTC time. Only an active row matches, so
        /// deleting the same row twice returns 1 the first time and 0 the second.
        /// </summary>
        public async Task<int> SoftDeleteAsync(int orgId, long id, int userId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"
                    UPDATE precast_elements
                    SET status = @InactiveStatus, modified_by = @UserId, modified_on = @ModifiedOn
                    WHERE org_id = @OrgId AND id = @Id AND status = @ActiveStatus;", new
                {
                    OrgId = orgId,
                    Id = id,
                    UserId = userId,
                    ModifiedOn = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets one column, named by the caller, to a bound value and stamps the modifier. The name
        /// cannot be a parameter, so it is wrapped in backquotes with any backquote inside doubled,
        /// and a null name becomes an empty one; for example casted_date becomes `casted_date`.
        /// </summary>
        public async Task<int> UpdateCoreFieldAsync(int orgId, long id, string column, object value, int userId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                var sql = @"
                    UPDATE precast_elements
                    SET `" + (column ?? string.Empty).Replace("`", "``") + @"` = @Value, modified_by = @UserId, modified_on = @ModifiedOn
                    WHERE org_id = @OrgId AND id = @Id AND status = @Status;";

                if (tx == null)
                    isOpened = OpenConnection();

                return await _conn.ExecuteAsync(sql, new
                {
                    Value = value,
                    UserId = userId,
                    ModifiedOn = DateTime.UtcNow,
                    OrgId = orgId,
                    Id = id,
                    Status = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Edits one key of the custom_attrs JSON at jsonPath. A null or empty value removes the
        /// key, any other value is stored as a JSON string; COALESCE starts from an empty object
        /// when custom_attrs is NULL, so the first key set on such a row still produces an object.
        /// </summary>
        public async Task<int> UpdateCustomFieldAsync(int orgId, long id, string jsonPath, string value, int userId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                string setClause = string.IsNullOrEmpty(value)
                    ? "JSON_REMOVE(COALESCE(custom_attrs, JSON_OBJECT()), @JsonPath)"
                    : "JSON_SET(COALESCE(custom_attrs, JSON_OBJECT()), @JsonPath, @Value)";

                var sql = @"
                    UPDATE precast_elements
                    SET custom_attrs = " + setClause + @", modified_by = @UserId, modified_on = @ModifiedOn
                    WHERE org_id = @OrgId AND id = @Id AND status = @Status;";

                if (tx == null)
                    isOpened = OpenConnection();

                return await _conn.ExecuteAsync(sql, new
                {
                    JsonPath = jsonPath,
                    Value = value,
                    UserId = userId,
                    ModifiedOn = DateTime.UtcNow,
                    OrgId = orgId,
                    Id = id,
                    Status = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        public async Task<int> RecomputeFullIdAsync(int orgId, IEnumerable<long> ids, IDbTransaction tx = null)
        {
            var idList = (ids ?? new List<long>()).ToList();
            // A null or empty id list returns 0 without opening the connection or sending a
            // statement.
            if (!idList.Any())
                return 0;

            bool isOpened = false;

            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"
                    UPDATE precast_elements
                    SET full_id = CONCAT(COALESCE(sd_id, ''), COALESCE(unique_id, ''))
                    WHERE org_id = @OrgId AND id IN @Ids AND status = @Status;", new
                {
                    OrgId = orgId,
                    Ids = idList,
                    Status = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets tonnage to volume times 2.5 for the given active rows, so 4 m3 gives 10. Rows with
        /// a NULL volume are skipped and keep their stored tonnage.
        /// </summary>
        public async Task<int> RecomputeTonnageAsync(int orgId, IEnumerable<long> ids, IDbTransaction tx = null)
        {
            var idList = (ids ?? new List<long>()).ToList();
            if (!idList.Any())
                return 0;

            bool isOpened = false;

            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"
                    UPDATE precast_elements
                    SET tonnage_mt = vol_m3 * 2.5
                    WHERE org_id = @OrgId AND id IN @Ids AND status = @Status
                      AND vol_m3 IS NOT NULL;", new
                {
                    OrgId = orgId,
                    Ids = idList,
                    Status = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Appends AND clauses to a WHERE that must already be open; each placeholder used here
        /// must have a value added in BuildFilterParameters.
        /// </summary>
        private static void AppendElementFilters(StringBuilder query, PrecastElementsFilter filter)
        {
            if (!string.IsNullOrWhiteSpace(filter.ElementType))
                query.Append(" AND element_type = @ElementType");

            // The stage both adds its own condition and picks the column the date range is checked
            // against, so the two lookups below must agree on stage names.
            var stageClause = GetStageClause(filter.Stage);
            if (stageClause != null)
                query.Append(stageClause);

            // An unknown stage adds no stage clause, yet the date range still applies, here to
            // casted_date.
            var dateColumn = GetDateColumnForStage(filter.Stage);

            // DATE() drops the time of day from the bound value before comparing, and a row whose
            // date column is NULL never passes a date bound.
            if(filter.FromDate.HasValue)
                query.Append(" AND " + dateColumn + " >= DATE(@FromDate)");

            if (filter.ToDate.HasValue)
                query.Append(" AND " + dateColumn + " <= DATE(@ToDate)");    

            // The term is wrapped in % by BuildFilterParameters, giving a substring match across
            // the three id columns; any % or _ typed in the term still acts as a LIKE wildcard.
            if(!string.IsNullOrWhiteSpace(filter.SearchTerm))
                query.Append(@" AND (
                    unique_id LIKE @SearchTerm
                    OR sd_id LIKE @SearchTerm
                    OR full_id LIKE @SearchTerm
                )");

        }

        /// <summary>
        /// Stage names are trimmed and matched case-insensitively, so " Cast " acts like "cast".
        /// "cast" and "awaiting_dispatch" give the same clause, as do "dispatched" and
        /// "awaiting_erection"; "awaiting_casting" differs from "planned" only in also requiring a
        /// planned cast date. An unknown name returns null and adds no condition.
        /// </summary>
        private static string GetStageClause(string stage)
        {
            if (string.IsNullOrWhiteSpace(stage))
                return null;

            switch (stage.Trim().ToLowerInvariant())
            {
                case "planned": return " AND casted_date IS NULL";
                case "cast": return " AND casted_date IS NOT NULL AND dispatch_date IS NULL";
                case "dispatched": return " AND dispatch_date IS NOT NULL AND erection_date IS NULL";
                case "erected": return " AND erection_date IS NOT NULL";
                case "awaiting_casting": return " AND plan_cast_date IS NOT NULL AND casted_date IS NULL";
                case "awaiting_dispatch": return " AND casted_date IS NOT NULL AND dispatch_date IS NULL";
                case "awaiting_erection": return " AND dispatch_date IS NOT NULL AND erection_date IS NULL";
                default: return null;
            }
        }


        /// <summary>
        /// Pairs each stage with the date that marks it; for example "planned" and
        /// "awaiting_casting" both filter on plan_cast_date, while the "planned" clause itself
        /// tests casted_date.
        /// </summary>
        private static string GetDateColumnForStage(string stage)
        {
            if (string.IsNullOrWhiteSpace(stage))
                return "casted_date"; // Default when no stage filter is applied

            switch (stage.Trim().ToLowerInvariant())
            {
                case "planned":
                case "awaiting_casting":
                    return "plan_cast_date"; // Use planned casting date for filtering
                case "cast":
                case "awaiting_dispatch":
                    return "casted_date"; // Use actual casting date for filtering
                case "dispatched":
                case "awaiting_erection":
                    return "dispatch_date"; // Use actual dispatch date for filtering
                case "erected":
                    return "erection_date"; // Use actual erection date for filtering
                default:
                    return "casted_date"; // Fallback to casting date
            }
        }



        /// <summary>
        /// Adds every filter value whether or not its clause was appended; MySQL ignores parameters
        /// that have no placeholder in the text.
        /// </summary>
        private static DynamicParameters BuildFilterParameters(int orgId, PrecastElementsFilter filter, bool hasPaging)
        {
            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("ElementType", filter.ElementType);
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // A null search term becomes "%%", which is bound but unused because the LIKE clause
            // is appended only for a non-blank term.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");

            if (hasPaging)
            {
                // A null, zero or negative page number counts as page 1. The offset is (page − 1)
                // × limit, so page 3 with a limit of 20 skips 40 rows.
                var pageNumber = Math.Max(filter.PageNumber ?? 1, 1);
                parameters.Add("PageOffset", (pageNumber - 1) * (filter.PageLimit ?? 0));
                parameters.Add("PageLimit", filter.PageLimit ?? 0);
            }

            return parameters;
        }

        /// <summary>
        /// Returns the first entry, or null for a null or empty list, so a missing sort choice
        /// reaches PrecastFieldMap as null.
        /// </summary>
        private static string FirstOrNull(List<string> values)
        {
            return values != null && values.Count > 0 ? values[0] : null;
        }
    }
}
