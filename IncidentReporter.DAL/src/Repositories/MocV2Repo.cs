/*
 * Stores and reads management-of-change records (table moc_v2) and their per-record checks rows
 * (moc_v2_checks) in MySQL through Dapper. The insert, update and delete methods run on a
 * connection and transaction supplied by the caller, so several statements can commit or roll back
 * together. Single-record and list reads pass a delegate to the inherited ExecuteQueryAsync, while
 * the pending-with-me and workflow-dimension reads open and close the inherited _conn themselves.
 * Deletes are soft: they flip status from Active to Inactive, and every read filters on the Active
 * status. The list query is built piece by piece from a filter object, and its sort columns pass
 * through the MocV2ColumnMap whitelist.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
   /// <summary>
   /// Builds on BaseRepo and uses the inherited _conn field, OpenConnection, CloseConnection and
   /// ExecuteQueryAsync members.
   /// </summary>
   public class MocV2Repo : BaseRepo
    {
        /// <summary>
        /// The connection string goes straight to the base class, which owns the connection.
        /// </summary>
        public MocV2Repo(string connectionString) : base(connectionString)
        {
        }
        #region Insert
        /// <summary>
        /// The INSERT and SELECT LAST_INSERT_ID() run as one batch on the caller's connection, so
        /// the scalar returned is the auto-increment id of this row. The caller must pass an open
        /// connection and a transaction on it. The moc's Id property is not written, and the new id
        /// comes back only as the return value.
        /// </summary>
        public async Task<int> InsertMocV2Async(
           MocV2Dbo moc,
           MySqlConnection connection,
           MySqlTransaction transaction)
        {
            return await connection.ExecuteScalarAsync<int>(
                @"
                INSERT INTO moc_v2
                    (organisation_id, site_id, moc_uid, category_id,
                     description, category_of_change,
                     moc_state, moc_state_type_id,
                     initiated_by, moc_start_date, moc_end_date,
                     created_on, created_by, modified_on, modified_by, status)
                VALUES
                    (@OrganisationId, @SiteId, @MocUid, @CategoryId,
                     @Description, @CategoryOfChange,
                     @MocState, @MocStateTypeId,
                     @InitiatedBy, @MocStartDate, @MocEndDate,
                     @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();
            ", moc, transaction).ConfigureAwait(false);
        }
        #endregion
        #region Update
        /// <summary>
        /// Returns the number of affected rows. Because organisation_id is part of the WHERE
        /// clause, a moc whose OrganisationId differs from the stored row changes nothing and
        /// returns 0. moc_uid, initiated_by, created_on, created_by and status are never changed
        /// here.
        /// </summary>
        public async Task<int> UpdateMocV2Async(
            MocV2Dbo moc,
            MySqlConnection connection,
            MySqlTransaction transaction)
        {
            return await connection.ExecuteAsync(
                @"
                UPDATE moc_v2
                SET
                    site_id               = @SiteId,
                    category_id           = @CategoryId,
                    description           = @Description,
                    category_of_change    = @CategoryOfChange,
                    moc_state             = @MocState,
                    moc_state_type_id     = @MocStateTypeId,
                    moc_start_date        = @MocStartDate,
                    moc_end_date          = @MocEndDate,
                    modified_by           = @ModifiedBy,
                    modified_on           = @ModifiedOn
                WHERE
                    id = @Id AND
                    organisation_id = @OrganisationId;
            ", moc, transaction).ConfigureAwait(false);
        }
        #endregion
        #region Delete
        /// <summary>
        /// Soft-deletes the checks rows and then the MOC row inside the caller's transaction, so a
        /// rollback restores both. The return value counts only moc_v2 rows. Both statements match
        /// only Active rows, so calling it again for the same id returns 0. Rows are matched by id
        /// alone, with no organisation check.
        /// </summary>
        public async Task<int> DeleteMocV2Async(
            int mocId,
            int modifiedBy,
            MySqlConnection connection,
            MySqlTransaction transaction)
        {
            // One parameter object serves both statements, so DateTime.UtcNow is read once and
            // both tables get the same modified_on value.
            var parameters = new
            {
                MocId = mocId,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = modifiedBy,
                UpdatedStatus = RecordStatus.Inactive,
                Status = RecordStatus.Active
            };

            // Soft delete checks first
            await connection.ExecuteAsync(
                @"
                UPDATE moc_v2_checks
                SET modified_on = @ModifiedOn,
                    modified_by = @ModifiedBy,
                    status      = @UpdatedStatus
                WHERE moc_id = @MocId AND status = @Status;
            ", parameters, transaction).ConfigureAwait(false);

            // Then soft delete the MOC
            return await connection.ExecuteAsync(
                @"
                UPDATE moc_v2
                SET modified_on = @ModifiedOn,
                    modified_by = @ModifiedBy,
                    status      = @UpdatedStatus
                WHERE id = @MocId AND status = @Status;
            ", parameters, transaction).ConfigureAwait(false);
        }
        #endregion
        #region Select
        /// <summary>
        /// Returns null when the id does not exist, belongs to another organisation, or is no
        /// longer Active.
        /// </summary>
        public async Task<MocV2Dbo> GetMocV2ByIdAsync(int orgId, int mocId)
        {
            return await ExecuteQueryAsync(async connection =>
                await connection.QueryFirstOrDefaultAsync<MocV2Dbo>(
                    @"
                SELECT
                    id                  AS Id,
                    organisation_id     AS OrganisationId,
                    site_id             AS SiteId,
                    moc_uid             AS MocUid,
                    category_id         AS CategoryId,
                    description         AS Description,
                    category_of_change  AS CategoryOfChange,
                    moc_state           AS MocState,
                    moc_state_type_id   AS MocStateTypeId,
                    initiated_by        AS InitiatedBy,
                    moc_start_date      AS MocStartDate,
                    moc_end_date        AS MocEndDate,
                    created_on          AS CreatedOn,
                    modified_on         AS ModifiedOn,
                    created_by          AS CreatedBy,
                    modified_by         AS ModifiedBy,
                    status              AS Status
                FROM moc_v2
                WHERE id = @MocId AND organisation_id = @OrgId AND status = @Status;
            ",
                    new { MocId = mocId, OrgId = orgId, Status = RecordStatus.Active })
                .ConfigureAwait(false)
            ).ConfigureAwait(false);
        }
        #endregion
        #region GetDetailsById
        /// <summary>
        /// Loads one MOC together with its location name, category name, checks JSON and the
        /// initiator's display name. Every join is a LEFT JOIN, so a missing or inactive related
        /// row leaves that column null while still returning the MOC. The category joins only when
        /// it belongs to this organisation and to moduleId. If more than one active checks row
        /// exists for the MOC, the join yields several rows and only the first is mapped. Returns
        /// null under the same conditions as GetMocV2ByIdAsync.
        /// </summary>
        public async Task<MocV2ResponseDto> GetMocV2DetailsByIdAsync(int orgId, int mocId, int moduleId)
        {
            return await ExecuteQueryAsync(async connection =>
                await connection.QueryFirstOrDefaultAsync<MocV2ResponseDto>(
                    @"
                SELECT
                    m.id                  AS Id,
                    m.organisation_id     AS OrganisationId,
                    m.site_id             AS SiteId,
                    m.moc_uid             AS MocUid,
                    m.category_id         AS CategoryId,
                    m.description         AS Description,
                    m.category_of_change  AS CategoryOfChange,
                    m.moc_state           AS MocState,
                    m.moc_state_type_id   AS MocStateTypeId,
                    m.initiated_by        AS InitiatedBy,
                    m.moc_start_date      AS MocStartDate,
                    m.moc_end_date        AS MocEndDate,
                    m.created_on          AS CreatedOn,
                    m.modified_on         AS ModifiedOn,
                    m.created_by          AS CreatedBy,
                    m.modified_by         AS ModifiedBy,
                    m.status              AS Status,
                    il.location_name      AS LocationName,
                    cc.name               AS CategoryName,
                    chk.checks            AS ConfigChecks,
                    chk.action_checks     AS ActionChecksString,
                    u.display_name        AS InitiatedByName
                FROM moc_v2 m
                LEFT JOIN incident_locations il
                    ON m.site_id = il.id AND il.status = @Status
                LEFT JOIN category_configurations cc
                    ON m.category_id = cc.id AND cc.status = @Status
                   AND cc.organisation_id = @OrgId AND cc.module_id = @ModuleId
                LEFT JOIN moc_v2_checks chk
                    ON chk.moc_id = m.id AND chk.status = @Status
                LEFT JOIN users u
                    ON m.initiated_by = u.id AND u.status = @Status
                WHERE m.id = @MocId AND m.organisation_id = @OrgId AND m.status = @Status;
            ",
                    new
                    {
                        MocId = mocId,
                        OrgId = orgId,
                        ModuleId = moduleId,
                        Status = RecordStatus.Active
                    })
                .ConfigureAwait(false)
            ).ConfigureAwait(false);
        }
        #endregion
        #region list_pages
        /// <summary>
        /// Builds one SQL string from the filter: a fixed SELECT with joins, optional AND clauses,
        /// and an ORDER BY. When paging is requested it also adds LIMIT plus a FOUND_ROWS()
        /// statement. The parameters are added in a separate pass whose names must match those in
        /// the SQL. It runs everything as a multi-result query and returns the rows, plus the total
        /// count when paging.
        /// </summary>
        public async Task<GetMocV2ListDto> GetMocV2ListAsync(int orgId, MocV2ListFilter filter, int moduleId)
        {
            // ── Timezone offset ───────────────────────────────────────────────────
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(
                new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId));
            // BaseUtcOffset is the zone's standard offset, so daylight-saving shifts are not
            // reflected in the search-by-date text.
            var offset = timeZoneInfo.BaseUtcOffset;
            // The custom "hh\:mm" format never prints a sign, so the sign is added by hand. For
            // example, an offset of 5:30 gives "+05:30", and an offset of -5 hours formats as
            // "05:00" and becomes "-05:00". This is the form CONVERT_TZ accepts.
            string orgTimezoneOffset = (offset >= TimeSpan.Zero ? "+" : "-") + offset.ToString(@"hh\:mm");

            var sqlBuilder = new StringBuilder();
            // Paging is switched on if either value is positive. This choice controls
            // SQL_CALC_FOUND_ROWS, the LIMIT clause, the FOUND_ROWS() statement and whether
            // RecordCount is read, so those four must stay in step.
            bool hasPaging = (filter.PageNumber > 0 || filter.PageLimit > 0);

            // ── SELECT ────────────────────────────────────────────────────────────
            sqlBuilder.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The column aliases are mapped by name onto MocV2Dbo. CreatedByName comes from the
            // users join on created_by, not initiated_by. The category join uses @SourceModuleId,
            // which holds the moduleId argument. The WHERE clause ends open so the optional
            // filters below can append "AND ..." fragments.
            sqlBuilder.Append(
                @"
                m.id                  AS Id,
                m.organisation_id     AS OrganisationId,
                m.site_id             AS SiteId,
                m.moc_uid             AS MocUid,
                m.category_id         AS CategoryId,
                m.description         AS Description,
                m.category_of_change  AS CategoryOfChange,
                m.moc_state           AS MocState,
                m.moc_state_type_id   AS MocStateTypeId,
                m.initiated_by        AS InitiatedBy,
                m.moc_start_date      AS MocStartDate,
                m.moc_end_date        AS MocEndDate,
                m.created_on          AS CreatedOn,
                m.modified_on         AS ModifiedOn,
                m.created_by          AS CreatedBy,
                m.modified_by         AS ModifiedBy,
                m.status              AS Status,
                il.location_name      AS LocationName,
                cc.name               AS CategoryName,
                u.display_name        AS CreatedByName,
                chk.action_checks     AS ActionChecks,
                chk.list_page_checks  AS ListPageChecksString
            FROM moc_v2 m
            LEFT JOIN incident_locations il
                ON m.site_id = il.id AND il.status = @Status
            LEFT JOIN category_configurations cc
                ON m.category_id = cc.id AND cc.status = @Status
               AND cc.organisation_id = @OrgId AND cc.module_id = @SourceModuleId
            LEFT JOIN users u ON m.created_by = u.id AND u.status = @Status
            LEFT JOIN moc_v2_checks chk
                ON chk.moc_id = m.id AND chk.organisation_id = @OrgId AND chk.status = @Status
            WHERE m.organisation_id = @OrgId AND m.status = @Status
            ");

            // ── Filters ───────────────────────────────────────────────────────────
            if (filter.SiteId != null && filter.SiteId.Any())
            {
                // Dapper expands "IN @SiteIds" into one parameter per list element. Each list
                // filter is appended only when it has values, so an absent filter does not narrow
                // the results.
                sqlBuilder.Append(" AND m.site_id IN @SiteIds");
            }
            if (filter.CategoryId != null && filter.CategoryId.Any())
            {
                sqlBuilder.Append(" AND m.category_id IN @CategoryIds");
            }
            if (filter.StateTypeId != null && filter.StateTypeId.Any())
            {
                sqlBuilder.Append(" AND m.moc_state_type_id IN @StateTypeIds");
            }
            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                // The InitiatedBy filter values are compared with created_by, the same column that
                // supplies CreatedByName.
                sqlBuilder.Append(" AND m.created_by IN @InitiatedBy");
            }
            if (filter.StartDate.HasValue)
            {
                // The date bounds are inclusive and are compared with the stored created_on value
                // without any timezone conversion.
                sqlBuilder.Append(" AND m.created_on >= @StartDate");
            }
            if (filter.EndDate.HasValue)
            {
                sqlBuilder.Append(" AND m.created_on <= @EndDate");
            }
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // Every condition uses the same %term% pattern, so a match in any one column keeps
                // the row. The created_on value is shifted from '+00:00' to the organisation's
                // offset and formatted as day, abbreviated month, year and 12-hour time with
                // AM/PM. This lets a user find a record by the date text they see. The clause
                // references il, cc and u, so those joins must stay in the FROM clause.
                sqlBuilder.Append(@"
                    AND (
                        m.moc_uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR m.moc_state LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR DATE_FORMAT(CONVERT_TZ(m.created_on, 
                    '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm
                    )
                ");
            }

            // ── Module Association Filter (EXISTS) ────────────────────────────────
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                // The loop index i is built into each subquery's parameter names
                // (TargetModuleId_i, TargetRecordIds_i). The parameter loop below must use the
                // same index and skip the same empty entries. Each filter adds its own EXISTS, so
                // a record must match every association filter. Only primary, active association
                // configs count.
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var af = filter.AssociationFilters[i];
                    if (af.TargetRecordIds != null && af.TargetRecordIds.Any())
                    {
                        sqlBuilder.Append($@"
                        AND EXISTS (
                            SELECT 1
                            FROM module_record_associations mra
                            INNER JOIN org_module_association_configs omac
                                ON mra.association_config_id = omac.id
                            WHERE mra.source_record_id = m.id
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

            // PendingWithMeIds is expected to come from the caller, for example from
            // GetPendingWithMeMocV2Ids.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    sqlBuilder.Append(" AND m.id IN @PendingWithMeIds");
                }
                else
                {
                    // Filter requested but no records are pending. Force 0 results.
                    sqlBuilder.Append(" AND 1=0");
                }
            }

            // ── ORDER BY ──────────────────────────────────────────────────────────
            var sortParts = new List<string>();

            // SortingColumn and SortingOrder are parallel lists indexed together. The loop runs
            // over SortingOrder, so SortingColumn must have at least as many entries.
            if (filter.SortingColumn != null && filter.SortingOrder != null &&
                filter.SortingOrder.Count > 0)
            {
                for (int i = 0; i < filter.SortingOrder.Count; i++)
                {
                    // Client-supplied column names are translated through MocV2ColumnMap. Only
                    // mapped SQL expressions reach the query text, and unknown names are dropped.
                    string dbCol = ReturnMocV2DBColumnName(filter.SortingColumn[i]);
                    string order = filter.SortingOrder[i].ToUpper();

                    // Any direction other than ASC or DESC, after uppercasing, falls back to ASC.
                    // For example, "desc" becomes "DESC" and "down" becomes "ASC".
                    if (order != "ASC" && order != "DESC") order = "ASC";
                    if (!string.IsNullOrWhiteSpace(dbCol))
                        sortParts.Add(dbCol + " " + order);
                }
            }

            // With no usable sort entries, the newest ids come first.
            sqlBuilder.Append(sortParts.Count > 0
                ? " ORDER BY " + string.Join(", ", sortParts)
                : " ORDER BY m.id DESC");

            // ── Query string ──────────────────────────────────────────────────────
            var finalQuery = new StringBuilder();
            // The filtered SELECT and ORDER BY are copied into a second builder, so the paging
            // suffix is appended to the end of the whole statement.
            finalQuery.Append(sqlBuilder);

            if (hasPaging)
            {
                // MySQL's LIMIT takes the row offset and then the row count. FOUND_ROWS() reports
                // how many rows the previous SQL_CALC_FOUND_ROWS select would have returned
                // without LIMIT, so it must follow that select in the same batch on the same
                // connection.
                finalQuery.Append(" LIMIT @Offset, @PageLimit; ");
                finalQuery.Append("SELECT FOUND_ROWS();");
            }

            // ── Parameters ────────────────────────────────────────────────────────
            var parameters = new DynamicParameters();
            // The page number is 1-based. For example, PageNumber 3 with PageLimit 20 gives an
            // offset of 40, returning rows 41 to 60. A PageNumber of 0 or less is treated as the
            // first page.
            int offsetVal = (filter.PageNumber > 0 ? filter.PageNumber - 1 : 0) * filter.PageLimit;

            // Parameters are added whether or not their clause was appended, and only the ones
            // named in the SQL text are referenced by it.
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("Offset", offsetVal);
            parameters.Add("PageLimit", filter.PageLimit);
            parameters.Add("SiteIds", filter.SiteId);
            parameters.Add("CategoryIds", filter.CategoryId);
            parameters.Add("StateTypeIds", filter.StateTypeId);
            parameters.Add("InitiatedBy", filter.InitiatedBy);
            parameters.Add("SourceModuleId", moduleId);
            parameters.Add("StartDate", filter.StartDate);
            parameters.Add("EndDate", filter.EndDate);

            // Wraps the term for a substring match, so "PUMP" becomes "%PUMP%". Any % or _ typed
            // by the user still acts as a LIKE wildcard.
            string searchVal = !string.IsNullOrWhiteSpace(filter.SearchTerm)
                ? "%" + filter.SearchTerm + "%"
                : null;
            parameters.Add("SearchTerm", searchVal);
            parameters.Add("OrgTimezoneOffset", orgTimezoneOffset);

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var af = filter.AssociationFilters[i];
                    if (af.TargetRecordIds != null && af.TargetRecordIds.Any())
                    {
                        // These names must match the {i}-suffixed names written into the EXISTS
                        // subqueries above, entry for entry.
                        parameters.Add($"TargetModuleId_{i}", af.TargetModuleId);
                        parameters.Add($"TargetRecordIds_{i}", af.TargetRecordIds);
                    }
                }
            }

            // Add the parameter only if the ID list is valid and populated
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                // The IN clause for these ids exists only in this case. Otherwise the SQL uses
                // "1=0" or no clause at all and needs no parameter.
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            // ── Execute ───────────────────────────────────────────────────────────
            var result = new GetMocV2ListDto();

            // The result sets are read in the order the statements appear: first the MOC rows,
            // then the FOUND_ROWS() count if paging is on.
            return await ExecuteQueryAsync(async connection =>
            {
                using (var results = await connection.QueryMultipleAsync(
                    finalQuery.ToString(), parameters).ConfigureAwait(false))
                {
                    // Buffered reading loads every row before the reader moves on to the next
                    // result set.
                    result.Mocs = (await results.ReadAsync<MocV2Dbo>(buffered: true)
                                       .ConfigureAwait(false)).ToList();

                    if (hasPaging)
                    {
                        // FOUND_ROWS() returns exactly one row, so Single() applies. Without
                        // paging, RecordCount keeps its default value.
                        result.RecordCount = (await results.ReadAsync<long>(buffered: true)
                                                  .ConfigureAwait(false)).Single();
                    }
                }
                return result;
            }).ConfigureAwait(false);
        }
        #endregion
        #region Checks Read/Write
        /// <summary>
        /// As with InsertMocV2Async, the INSERT and LAST_INSERT_ID() share a batch on the caller's
        /// connection, so the return value is the new checks row id.
        /// </summary>
        public async Task<int> InsertMocV2ChecksAsync(
            MocV2ChecksDbo checks,
            MySqlConnection connection,
            MySqlTransaction transaction)
        {
            return await connection.ExecuteScalarAsync<int>(
                @"
                INSERT INTO moc_v2_checks
                    (organisation_id, moc_id, checks, action_checks, list_page_checks,
                     created_on, created_by, modified_on, modified_by, status)
                VALUES
                    (@OrganisationId, @MocId, @Checks, @ActionChecks, @ListPageChecks,
                     @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();
            ", checks, transaction).ConfigureAwait(false);
        }
        /// <summary>
        /// Soft-deletes all Active checks rows for the MOC and returns how many changed. This is
        /// the same statement DeleteMocV2Async runs first, here usable on its own within the
        /// caller's transaction.
        /// </summary>
        public async Task<int> DeleteMocV2ChecksByMocIdAsync(
            int mocId,
            int modifiedBy,
            MySqlConnection connection,
            MySqlTransaction transaction)
        {
            return await connection.ExecuteAsync(
                @"
                UPDATE moc_v2_checks
                SET modified_on = @ModifiedOn,
                    modified_by = @ModifiedBy,
                    status      = @UpdatedStatus
                WHERE moc_id = @MocId AND status = @Status;
            ",
                new
                {
                    MocId = mocId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    UpdatedStatus = RecordStatus.Inactive,
                    Status = RecordStatus.Active
                },
                transaction
            ).ConfigureAwait(false);
        }
        /// <summary>
        /// Filters by MOC id and Active status only, with no organisation check. It takes at most
        /// one row through LIMIT 1 and returns null when none exists. Unlike the detail and list
        /// queries, it also maps transition_history.
        /// </summary>
        public async Task<MocV2ChecksDbo> GetMocV2ChecksAsync(int mocId)
        {
            return await ExecuteQueryAsync(async connection =>
                await connection.QueryFirstOrDefaultAsync<MocV2ChecksDbo>(
                    @"
                SELECT
                    id              AS Id,
                    moc_id          AS MocId,
                    organisation_id AS OrganisationId,
                    checks          AS Checks,
                    action_checks   AS ActionChecks,
                    list_page_checks AS ListPageChecks,
                    transition_history AS TransitionHistory,
                    created_on      AS CreatedOn,
                    modified_on     AS ModifiedOn,
                    created_by      AS CreatedBy,
                    modified_by     AS ModifiedBy,
                    status          AS Status
                FROM moc_v2_checks
                WHERE moc_id = @MocId AND status = @Status
                LIMIT 1;
            ",
                    new { MocId = mocId, Status = RecordStatus.Active }
                ).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }

        public async Task<List<MocV2ChecksDbo>> GetMocV2ChecksByMocIdsAsync(int orgId, List<int> mocIds)
        {
            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<MocV2ChecksDbo>(
                    @"
                SELECT
                    id AS Id,
                    moc_id AS MocId,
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
                FROM moc_v2_checks
                WHERE moc_id IN @MocIds
                  AND organisation_id = @OrgId
                  AND status = @Status;
            ",
                    new { MocIds = mocIds, OrgId = orgId, Status = RecordStatus.Active }
                ).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }
        /// <summary>
        /// Rewrites the three check columns and the modification stamp of the MOC's Active checks
        /// row in the given organisation, and returns the affected row count. TransitionHistory is
        /// passed as a parameter, but the SQL never sets transition_history, so that column keeps
        /// its stored value.
        /// </summary>
        public async Task<int> UpdateMocV2ChecksAsync(
                MocV2ChecksDbo checks,
                MySqlConnection connection,
                MySqlTransaction transaction)
        {
            return await connection.ExecuteAsync(
                    @"
        UPDATE moc_v2_checks
        SET
            checks             = @Checks,
            action_checks      = @ActionChecks,
            list_page_checks   = @ListPageChecks,
            modified_on        = @ModifiedOn,
            modified_by        = @ModifiedBy
        WHERE moc_id          = @MocId
          AND organisation_id = @OrganisationId
          AND status          = @Status;
    ",
                    new
                    {
                        checks.Checks,
                        checks.ActionChecks,
                        checks.ListPageChecks,
                        checks.TransitionHistory,
                        checks.ModifiedOn,
                        checks.ModifiedBy,
                        checks.MocId,
                        checks.OrganisationId,
                        Status = RecordStatus.Active
                    },
                    transaction
                ).ConfigureAwait(false);
        }
        #endregion
        #region Utility Methods
        /// <summary>
        /// Returns the UIDs of every Active MOC in the organisation, in whatever order MySQL yields
        /// them.
        /// </summary>
        public async Task<List<string>> GetExistingMocV2UidsAsync(int orgId)
        {
            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<string>(
                    @"
                SELECT moc_uid
                FROM moc_v2
                WHERE organisation_id = @OrgId AND status = @Status;
            ",
                    new { OrgId = orgId, Status = RecordStatus.Active }
                ).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }
        /// <summary>
        /// Looks up an Active association row from this MOC to a record in the given target module
        /// and returns its target_record_id, or null when none exists. There is no ORDER BY, so
        /// when several associations match, the query does not fix which one LIMIT 1 returns.
        /// </summary>
        public async Task<int?> GetAssociatedFirIdAsync(int orgId, int mocId, int mocModuleId, int firModuleId)
        {
            return await ExecuteQueryAsync(async connection =>
                await connection.QueryFirstOrDefaultAsync<int?>(
                    @"
                SELECT target_record_id
                FROM module_record_associations
                WHERE organisation_id   = @OrgId
                  AND source_module_id  = @SourceModuleId
                  AND source_record_id  = @SourceRecordId
                  AND target_module_id  = @TargetModuleId
                  AND status            = @Status
                LIMIT 1;
            ",
                    new
                    {
                        OrgId = orgId,
                        SourceModuleId = mocModuleId,
                        SourceRecordId = mocId,
                        TargetModuleId = firModuleId,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false)
            ).ConfigureAwait(false);
        }
        /// <summary>
        /// Matching ignores case because keys are stored lowercase and the input is lowercased. For
        /// example, "CreatedOn" becomes "createdon" and maps to "m.created_on". Blank or unknown
        /// names return null, which the sort loop skips.
        /// </summary>
        private string ReturnMocV2DBColumnName(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName)) return null;

            return MocV2ColumnMap.TryGetValue(columnName.ToLower(), out var dbCol)
                ? dbCol : null;
        }
        #endregion
        #region pending_with_me
        /// <summary>
        /// Runs synchronously on the inherited _conn and delegates to PendingWithMeQueryHelper. It
        /// passes the MOC table, the checks table, the foreign-key column and the state,
        /// state-type, category and creator column names that the helper is to query.
        /// </summary>
        public List<int> GetPendingWithMeMocV2Ids(
            int orgId,
            int moduleId,
            int currentUserId)
        {
            var isOpened = false;
            try
            {
                // The flag returned by OpenConnection is handed to CloseConnection in the finally
                // block, so the close step runs even if the helper throws.
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper
                    .GetPendingWithMeEntityIds(
                        _conn, orgId, moduleId,
                        currentUserId,
                        "moc_v2",
                        "moc_v2_checks",
                        "moc_id",
                        "moc_state",
                        "moc_state_type_id",
                        "category_id",
                        "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Produces, for each given MOC id, a comma-separated list of who the record is pending
        /// with. It loads the records and this module's workflow actor rules, resolves pending
        /// actors per record through MocV2PendingWithResolver, then loads names and roles for every
        /// user involved in one query each. Ids with no resulting names are left out of the
        /// dictionary. All helper queries run on _conn while this method holds it open.
        /// </summary>
        public Dictionary<int, string> GetPendingWithNames(
            int orgId,
            int moduleId,
            List<int> entityIds)
        {
            // A null or empty id list returns at once without touching the connection.
            if (entityIds == null || !entityIds.Any())
                return new Dictionary<int, string>();

            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var records = GetPendingRecords(orgId, entityIds);
                var rules = GetPendingRules(orgId, moduleId);
                // ToDictionary requires each record id to appear only once. GetPendingRecords LEFT
                // JOINs the Active checks rows, so a MOC with two Active checks rows would produce
                // a duplicate key here.
                var pendingByRecord = records.ToDictionary(
                    record => record.Id,
                    record => MocV2PendingWithResolver.Resolve(record, rules));

                // Combines the users the resolver marks as pending with the users who have already
                // approved, removing duplicates. The approvers are needed so FormatPendingNames
                // can tell which role slots are already covered.
                var actorUserIds = pendingByRecord.Values
                    .SelectMany(actor => actor.UserIds)
                    .Concat(records.SelectMany(MocV2PendingWithResolver.GetApprovedUserIds))
                    .Distinct()
                    .ToList();

                var userNames = GetPendingUserNames(orgId, actorUserIds);
                var userRoles = GetPendingUserRoles(orgId, actorUserIds);

                // Records whose formatted names come out empty are dropped, so callers should
                // treat a missing key as "no one to show".
                return pendingByRecord
                    .Select(actor => new
                    {
                        Id = actor.Key,
                        Names = FormatPendingNames(actor.Value, userNames, userRoles)
                    })
                    .Where(item => item.Names.Length > 0)
                    .ToDictionary(item => item.Id, item => item.Names);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the display string for one record. It includes listed users whose names were
        /// found, plus the name of each role that no recorded approver holds. Names are then
        /// blank-filtered, de-duplicated and sorted, then joined with ", ". For example, user 7
        /// named "Alpha" plus an unapproved role "Supervisor" gives "Alpha, Supervisor". If an
        /// approver of "Supervisor" holds that role, the result is just "Alpha".
        /// </summary>
        private static string FormatPendingNames(
            MocV2PendingActorsDbo actors,
            Dictionary<int, string> userNames,
            ILookup<int, int> userRoles)
        {
            // Users without an entry in userNames (inactive, or not Active in the organisation)
            // are silently skipped.
            var userNameValues = actors.UserIds
                .Where(userNames.ContainsKey)
                .Select(userId => userNames[userId])
                .ToList();

            // Indexing an ILookup with a missing key yields an empty sequence rather than
            // throwing, so approvers with no role rows simply never cover a role.
            var roleNameValues = actors.Roles
                .Where(
                    role => !role.ApprovedBy.Any(
                        id => userRoles[id].Contains(role.RoleId)))
                .Select(role => role.Name)
                .ToList();

            return string.Join(", ",
                userNameValues.Concat(roleNameValues)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct()
                    .OrderBy(name => name));
        }

        /// <summary>
        /// Loads the state and checks data the resolver needs for each requested MOC. The initiator
        /// falls back to created_by when initiated_by is null. The moc_v2 rows are not filtered by
        /// status here, only by organisation and id.
        /// </summary>
        private List<MocV2PendingRecordDbo> GetPendingRecords(
            int orgId,
            List<int> entityIds)
        {
            return _conn.Query<MocV2PendingRecordDbo>(
                    @"
                SELECT m.id AS Id,
                    m.category_id AS CategoryId,
                    m.moc_state AS State,
                    m.moc_state_type_id AS StateTypeId,
                    COALESCE(m.initiated_by, m.created_by) AS InitiatorUserId,
                    c.checks AS Checks,
                    c.action_checks AS ActionChecks
                FROM moc_v2 m
                LEFT JOIN moc_v2_checks c
                    ON c.moc_id = m.id
                    AND c.status = @Active
                WHERE m.organisation_id = @OrgId
                    AND m.id IN @Ids;",
                    new
                    {
                        OrgId = orgId,
                        Ids = entityIds,
                        Active = (int)RecordStatus.Active
                    })
                .ToList();
        }

        /// <summary>
        /// Returns one row per Active actor rule on each Active transition of the module's Active
        /// workflow configurations, together with the from-state and optional intermediate state.
        /// CategoryId is null for configurations without an Active 'CategoryTypeId' discriminator
        /// because of the LEFT JOIN. The trigger column is back-quoted because TRIGGER is a
        /// reserved word in MySQL.
        /// </summary>
        private List<MocV2PendingRuleDbo> GetPendingRules(int orgId, int moduleId)
        {
            return _conn.Query<MocV2PendingRuleDbo>(
                    @"
                SELECT d.dimension_value AS CategoryId,
                    fs.state_name AS FromState,
                    fs.type_id AS FromStateTypeId,
                    ist.state_name AS IntermediateState,
                    ist.type_id AS IntermediateStateTypeId,
                    wt.id AS TransitionId,
                    wt.`trigger` AS TriggerName,
                    wt.approval_mode AS ApprovalMode,
                    wt.require_all_actors_to_act AS RequireAllActors,
                    a.stage_order AS StageOrder,
                    a.actor_type AS ActorType,
                    a.user_id AS UserId,
                    a.role_id AS RoleId,
                    r.name AS RoleName,
                    a.dynamic_actor_key AS DynamicActorKey,
                    a.static_actor_key AS StaticActorKey
                FROM workflow_configurations wc
                LEFT JOIN workflow_configuration_discriminators d
                    ON d.configuration_id = wc.id
                    AND d.status = @Active
                    AND d.dimension_key = 'CategoryTypeId'
                JOIN workflow_transitions wt
                    ON wt.configuration_id = wc.id
                    AND wt.status = @Active
                JOIN workflow_states fs
                    ON fs.id = wt.from_state_id
                    AND fs.status = @Active
                LEFT JOIN workflow_states ist
                    ON ist.id = wt.intermediate_state_id
                    AND ist.status = @Active
                JOIN workflow_transition_actor_rules a
                    ON a.transition_id = wt.id
                    AND a.status = @Active
                LEFT JOIN mimeto_roles r
                    ON r.id = a.role_id
                    AND r.status = @Active
                WHERE wc.organisation_id = @OrgId
                    AND wc.module_id = @ModuleId
                    AND wc.status = @Active;",
                    new
                    {
                        OrgId = orgId,
                        ModuleId = moduleId,
                        Active = (int)RecordStatus.Active
                    })
                .ToList();
        }

        /// <summary>
        /// Returns display names only for users who are Active and have an Active membership row in
        /// this organisation. DISTINCT collapses repeat membership rows, so ToDictionary does not
        /// meet the same user id twice.
        /// </summary>
        private Dictionary<int, string> GetPendingUserNames(
            int orgId,
            List<int> userIds)
        {
            if (!userIds.Any())
                return new Dictionary<int, string>();

            return _conn.Query<MocV2PendingUserDbo>(
                    @"
                SELECT DISTINCT u.id AS UserId,
                    u.display_name AS Name
                FROM users u
                JOIN user_organisation uo
                    ON uo.user_id = u.id
                    AND uo.organisation_id = @OrgId
                    AND uo.status = @Active
                WHERE u.id IN @UserIds
                    AND u.status = @Active;",
                    new
                    {
                        OrgId = orgId,
                        UserIds = userIds,
                        Active = (int)RecordStatus.Active
                    })
                .ToDictionary(
                    user => user.UserId,
                    user => user.Name);
        }

        /// <summary>
        /// Maps each user id to all of its role ids in the organisation. For an empty id list it
        /// builds an empty lookup from an empty sequence instead of querying, so callers can still
        /// index it safely.
        /// </summary>
        private ILookup<int, int> GetPendingUserRoles(
            int orgId,
            List<int> userIds)
        {
            if (!userIds.Any())
                return Enumerable.Empty<MocV2PendingUserDbo>()
                    .ToLookup(
                        user => user.UserId,
                        user => user.RoleId);

            return _conn.Query<MocV2PendingUserDbo>(
                    @"
                SELECT user_id AS UserId,
                    mimeto_role_id AS RoleId
                FROM user_mimeto_role
                WHERE org_id = @OrgId
                    AND user_id IN @UserIds;",
                    new
                    {
                        OrgId = orgId,
                        UserIds = userIds
                    })
                .ToLookup(
                    user => user.UserId,
                    user => user.RoleId);
        }
        #endregion
        #region Centralized workflow
        /// <summary>
        /// Returns the MOC's category as CategoryTypeId, the same dimension key that
        /// GetPendingRules matches in workflow discriminators. Returns null when the MOC is
        /// missing, Inactive, or in another organisation. It opens and closes _conn itself rather
        /// than going through ExecuteQueryAsync.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromMocV2ByIdAsync(int orgId, int mocId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                      @"
                    SELECT
                        category_id AS CategoryTypeId
                    FROM moc_v2
                    WHERE organisation_id = @OrgId
                      AND id = @MocId
                      AND status = @Status",
                      new
                      {
                          OrgId = orgId,
                          MocId = mocId,
                          Status = RecordStatus.Active
                      }
                  ).ConfigureAwait(false);
            }
            finally
            {
                // Runs in finally so the connection state is restored even when the query throws.
                CloseConnection(isOpened);
            }
           }
        #endregion
        /// <summary>
        /// Whitelist from lowercase client sort keys to SQL expressions. The values refer to the m,
        /// il, cc and u aliases of the list query, so they are valid only inside GetMocV2ListAsync.
        /// Any new key must be lowercase for ReturnMocV2DBColumnName to find it.
        /// </summary>
        private static readonly Dictionary<string, string> MocV2ColumnMap =
            new Dictionary<string, string>
            {
                { "mocuid",          "m.moc_uid"        },
                { "createdon",       "m.created_on"      },
                { "sitename",        "il.location_name"  },
                { "categoryname",    "cc.name"           },
                { "initiatedbyname", "u.display_name"    },
                { "mocstatusname",   "m.moc_state"       },
            };
    }
}
