/*
 * Stores and reads Audit V2 records and their checks rows with Dapper on the connection that
 * BaseRepo holds. Every public method passes its query to RunAsync. RunAsync opens and closes the
 * connection around the call when no transaction is given, and otherwise runs on the caller's
 * transaction and leaves the connection as it is. Writes insert or rewrite rows, and deletes are
 * soft: they set status to RecordStatus.Inactive. The listing method builds its SQL from a filter,
 * a site-access predicate, association filters and a fixed sort whitelist, and reads a total count
 * in the same round trip when paging is asked for.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Audit V2 records (audits_v2) and their checks rows (audit_checks_v2), in the shape of the
    /// other V2 module repositories.
    /// </summary>
    public class AuditV2Repo : BaseRepo
    {
        public AuditV2Repo(string connectionString) : base(connectionString)
        {
        }

        public AuditV2Repo(MySqlConnection conn) : base(conn)
        {
        }

        private const string SelectColumns = @"
                a.id AS Id, a.uid AS Uid, a.organisation_id AS OrganisationId, a.site_id AS SiteId,
                il.location_name AS SiteName, a.category_id AS CategoryId, cc.name AS CategoryName,
                a.audit_state AS AuditState, a.audit_state_type_id AS AuditStateTypeId,
                a.start_date AS StartDate, a.end_date AS EndDate, a.created_on AS CreatedOn,
                a.modified_on AS ModifiedOn, a.created_by AS CreatedBy, u.display_name AS CreatedByName,
                a.modified_by AS ModifiedBy, a.status AS Status,
                ac.checks AS ChecksString, ac.action_checks AS ActionChecksString,
                ac.list_page_checks AS ListPageChecksString
            FROM audits_v2 a
            LEFT JOIN incident_locations il ON il.id = a.site_id
            LEFT JOIN category_configurations cc ON cc.id = a.category_id
            LEFT JOIN users u ON u.id = a.created_by
            LEFT JOIN audit_checks_v2 ac ON ac.audit_id = a.id AND ac.status = @Status";

        /// <summary>
        /// Work is awaited inside the try, so the finally closes the connection only after the
        /// query has finished, not when the task is created. The flag from OpenConnection is passed
        /// back to CloseConnection. With a transaction, neither is called, and the caller owns the
        /// connection's state.
        /// </summary>
        private async Task<T> RunAsync<T>(IDbTransaction tx, Func<Task<T>> work)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();
                return await work().ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        public Task<int> InsertAuditV2Async(AuditV2Dbo audit, IDbTransaction tx = null)
        {
            // Both statements run in one command on the same session, so LAST_INSERT_ID returns
            // this row's new id, which becomes the result.
            return RunAsync(tx, () => _conn.ExecuteScalarAsync<int>(@"
                INSERT INTO audits_v2
                    (uid, organisation_id, site_id, category_id, start_date, end_date,
                     allocation_one_audit_per_day, allocation_booked_state_ids, allocation_availability_checks,
                     audit_state, audit_state_type_id, created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@Uid, @OrganisationId, @SiteId, @CategoryId, @StartDate, @EndDate,
                     @AllocationOneAuditPerDay, @AllocationBookedStateIds, @AllocationAvailabilityChecks,
                     @AuditState, @AuditStateTypeId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", audit, tx));
        }

        public Task<int> UpdateAuditV2Async(AuditV2Dbo audit, IDbTransaction tx = null)
        {
            // The result is the affected row count, 0 when no active row matches both organisation
            // and id. Uid, created_on, created_by and status are never changed here.
            return RunAsync(tx, () => _conn.ExecuteAsync(@"
                UPDATE audits_v2
                SET site_id = @SiteId, category_id = @CategoryId, start_date = @StartDate, end_date = @EndDate,
                    allocation_one_audit_per_day = @AllocationOneAuditPerDay,
                    allocation_booked_state_ids = @AllocationBookedStateIds,
                    allocation_availability_checks = @AllocationAvailabilityChecks,
                    audit_state = @AuditState, audit_state_type_id = @AuditStateTypeId,
                    modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE organisation_id = @OrganisationId AND id = @Id AND status = @Status;", audit, tx));
        }

        public Task<int> InsertAuditV2ChecksAsync(AuditV2ChecksDbo checks, IDbTransaction tx = null)
        {
            // Returns the new checks row's id in the same way as InsertAuditV2Async.
            return RunAsync(tx, () => _conn.ExecuteScalarAsync<int>(@"
                INSERT INTO audit_checks_v2
                    (audit_id, organisation_id, checks, action_checks, list_page_checks, transition_history,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@AuditId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks, @TransitionHistory,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", checks, tx));
        }

        /// <summary>
        /// Rewrites the audit's active checks row; the transition history gains the entries the
        /// caller passes (a JSON array) at its end.
        /// </summary>
        public Task<int> UpdateAuditV2ChecksAsync(AuditV2ChecksDbo checks, IDbTransaction tx = null)
        {
            // Every active checks row of the audit is rewritten. A null @TransitionHistory keeps
            // the stored history. A null or empty stored value is replaced outright. Otherwise
            // JSON_MERGE_PRESERVE appends the arrays, so [a] merged with [b] gives [a,b].
            return RunAsync(tx, () => _conn.ExecuteAsync(@"
                UPDATE audit_checks_v2
                SET checks = @Checks, action_checks = @ActionChecks, list_page_checks = @ListPageChecks,
                    transition_history = CASE
                        WHEN @TransitionHistory IS NULL THEN transition_history
                        WHEN transition_history IS NULL OR transition_history = '' THEN @TransitionHistory
                        ELSE JSON_MERGE_PRESERVE(transition_history, @TransitionHistory) END,
                    modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE audit_id = @AuditId AND organisation_id = @OrganisationId AND status = @Status;", checks, tx));
        }

        public Task<AuditV2Dbo> GetAuditV2RecordByIdAsync(int orgId, int auditId)
        {
            // The COALESCE calls turn null columns into 0 before mapping. The result is null when
            // the organisation has no active audit with this id.
            return RunAsync(null, () => _conn.QueryFirstOrDefaultAsync<AuditV2Dbo>(@"
                SELECT id AS Id, uid AS Uid, organisation_id AS OrganisationId, site_id AS SiteId, category_id AS CategoryId,
                       start_date AS StartDate, end_date AS EndDate,
                       COALESCE(allocation_one_audit_per_day, 0) AS AllocationOneAuditPerDay,
                       allocation_booked_state_ids AS AllocationBookedStateIds,
                       allocation_availability_checks AS AllocationAvailabilityChecks,
                       audit_state AS AuditState, COALESCE(audit_state_type_id, 0) AS AuditStateTypeId,
                       created_on AS CreatedOn, modified_on AS ModifiedOn, COALESCE(created_by, 0) AS CreatedBy,
                       COALESCE(modified_by, 0) AS ModifiedBy, status AS Status
                FROM audits_v2
                WHERE organisation_id = @orgId AND id = @auditId AND status = @Status;",
                new { orgId, auditId, Status = RecordStatus.Active }));
        }

        public Task<AuditV2ChecksDbo> GetAuditChecksAsync(int auditId)
        {
            // Filters by audit id alone, not organisation. When several active rows exist, the one
            // with the highest id is returned, and null when there are none.
            return RunAsync(null, () => _conn.QueryFirstOrDefaultAsync<AuditV2ChecksDbo>(@"
                SELECT id AS Id, audit_id AS AuditId, organisation_id AS OrganisationId, checks AS Checks,
                       action_checks AS ActionChecks, list_page_checks AS ListPageChecks,
                       transition_history AS TransitionHistory, created_on AS CreatedOn, modified_on AS ModifiedOn,
                       created_by AS CreatedBy, modified_by AS ModifiedBy, status AS Status
                FROM audit_checks_v2
                WHERE audit_id = @auditId AND status = @Status
                ORDER BY id DESC LIMIT 1;", new { auditId, Status = RecordStatus.Active }));
        }

        public Task<AuditV2ResponseDto> GetAuditV2ByIdAsync(int orgId, int moduleId, int auditId)
        {
            // Status serves both the checks join inside SelectColumns and the audit's own filter.
            return RunAsync(null, () => _conn.QueryFirstOrDefaultAsync<AuditV2ResponseDto>(
                "SELECT " + SelectColumns + " WHERE a.organisation_id = @orgId AND a.id = @auditId AND a.status = @Status LIMIT 1;",
                new { orgId, auditId, Status = RecordStatus.Active }));
        }

        /// <summary>
        /// The audits of the organisation the filter and the user's site access select, newest
        /// first unless a sort is asked; one page when a page limit is given.
        /// </summary>
        public Task<AuditV2ListResponseDto> GetAllAuditsV2Async(int orgId, AuditV2FilterParamDto filter, AuditV2SiteAccess siteAccess)
        {
            // A null filter behaves as one with nothing set: all active audits, sorted by id
            // descending, unpaged.
            filter = filter ?? new AuditV2FilterParamDto();
            // Paging needs both values and a limit above 0. A PageLimit of 0, or a missing
            // PageNumber, returns every matching row.
            bool hasPaging = filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;

            // SQL_CALC_FOUND_ROWS lets FOUND_ROWS report the match count as if LIMIT were absent,
            // which gives the total for the page.
            var query = new StringBuilder("SELECT " + (hasPaging ? "SQL_CALC_FOUND_ROWS " : "") + SelectColumns);
            query.Append(" WHERE a.organisation_id = @OrgId AND a.status = @Status");
            // The site predicate comes from siteAccess. The parameters it may refer to are added
            // below in every case, with 0 or an empty list when siteAccess is null.
            siteAccess?.AppendPredicate(query);
            // Each list clause is appended only for a non-empty list. The matching parameters are
            // still bound below, with an empty list as fallback.
            if (filter.CreatedBy != null && filter.CreatedBy.Any()) query.Append(" AND a.created_by IN @CreatedBy");
            if (filter.CategoryIds != null && filter.CategoryIds.Any()) query.Append(" AND a.category_id IN @CategoryIds");
            if (filter.AuditStateTypeIds != null && filter.AuditStateTypeIds.Any()) query.Append(" AND a.audit_state_type_id IN @AuditStateTypeIds");
            // Comparing DATE() values makes both bounds whole days, so a ToDate includes every
            // time on that day.
            if (filter.FromDate.HasValue) query.Append(" AND DATE(a.created_on) >= DATE(@FromDate)");
            if (filter.ToDate.HasValue) query.Append(" AND DATE(a.created_on) <= DATE(@ToDate)");
            // A whitespace-only term adds nothing. The term is trimmed and wrapped in % below, so
            // it matches anywhere in the five columns.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                query.Append(" AND (a.uid LIKE @SearchTerm OR il.location_name LIKE @SearchTerm OR cc.name LIKE @SearchTerm OR u.display_name LIKE @SearchTerm OR a.audit_state LIKE @SearchTerm)");

            var parameters = new DynamicParameters();
            // Filters without target record ids are dropped. The index i gives each remaining
            // filter its own parameter names, and all of them must hold (AND).
            var associationFilters = (filter.AssociationFilters ?? new List<ModuleAssociationFilterDto>())
                .Where(f => f.TargetRecordIds != null && f.TargetRecordIds.Any()).ToList();
            for (int i = 0; i < associationFilters.Count; i++)
            {
                // An audit passes only if an active link exists from it, as source module
                // @SourceModuleId, to one of the target ids through an active primary association
                // config.
                query.Append($@" AND EXISTS (SELECT 1 FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = a.id AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{i} AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status AND omac.is_primary_association = 1 AND omac.status = @Status)");
                parameters.Add($"TargetModuleId_{i}", associationFilters[i].TargetModuleId);
                parameters.Add($"TargetRecordIds_{i}", associationFilters[i].TargetRecordIds);
            }

            string sortColumn;
            // Only the first sorting column is used, trimmed and lower-cased, and mapped to a
            // fixed column, so caller text never reaches ORDER BY. For example, " SiteName"
            // becomes "sitename" and sorts by il.location_name. An unknown or missing name sorts
            // by a.id.
            switch ((filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid": sortColumn = "a.uid"; break;
                case "site": case "sitename": sortColumn = "il.location_name"; break;
                case "category": case "categoryname": sortColumn = "cc.name"; break;
                case "status": case "auditstate": sortColumn = "a.audit_state"; break;
                case "startdate": sortColumn = "a.start_date"; break;
                case "enddate": sortColumn = "a.end_date"; break;
                case "createdon": sortColumn = "a.created_on"; break;
                default: sortColumn = "a.id"; break;
            }
            // Anything other than "asc" in the first order entry, including none, sorts
            // descending.
            bool ascending = string.Equals(filter.SortingOrder?.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase);
            query.Append(" ORDER BY " + sortColumn + (ascending ? " ASC" : " DESC"));
            if (hasPaging)
                query.Append(" LIMIT @Offset, @PageLimit; SELECT CAST(FOUND_ROWS() AS SIGNED);");

            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SourceModuleId", siteAccess?.AuditModuleId ?? 0);
            parameters.Add("UsersModuleId", siteAccess?.UsersModuleId ?? 0);
            parameters.Add("CurrentUserId", siteAccess?.CurrentUserId ?? 0);
            parameters.Add("AccessibleSiteIds", siteAccess?.AccessibleSiteIds ?? new List<int>());
            parameters.Add("SelectedSiteIds", siteAccess?.SelectedSiteIds ?? new List<int>());
            parameters.Add("RequestedSiteIds", siteAccess?.RequestedSiteIds ?? new List<int>());
            parameters.Add("CreatedBy", filter.CreatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("AuditStateTypeIds", filter.AuditStateTypeIds ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            // For example, page 3 with limit 20 gives offset 40. Page 0 or a negative page is
            // treated as page 1.
            parameters.Add("Offset", hasPaging ? (Math.Max(filter.PageNumber.Value, 1) - 1) * filter.PageLimit.Value : 0);
            parameters.Add("PageLimit", filter.PageLimit);

            return RunAsync(null, async () =>
            {
                // Without paging, the total is simply the number of rows returned.
                if (!hasPaging)
                {
                    var all = (await _conn.QueryAsync<AuditV2ResponseDto>(query.ToString(), parameters).ConfigureAwait(false)).ToList();
                    return new AuditV2ListResponseDto { AuditList = all, TotalRecords = all.Count };
                }
                // The page rows must be read before the count, in the order the two statements
                // produce them. The long total is narrowed to int.
                using (var result = await _conn.QueryMultipleAsync(query.ToString(), parameters).ConfigureAwait(false))
                {
                    var rows = (await result.ReadAsync<AuditV2ResponseDto>().ConfigureAwait(false)).ToList();
                    var total = (await result.ReadAsync<long>().ConfigureAwait(false)).FirstOrDefault();
                    return new AuditV2ListResponseDto { AuditList = rows, TotalRecords = Convert.ToInt32(total) };
                }
            });
        }

        public Task<int> SoftDeleteAuditV2ChecksByAuditIdAsync(int auditId, int deletedBy, IDbTransaction tx = null)
        {
            // Deactivates every active checks row of the audit, with no organisation filter. The
            // result is the number of rows changed.
            return RunAsync(tx, () => _conn.ExecuteAsync(@"
                UPDATE audit_checks_v2 SET status = @Inactive, modified_by = @deletedBy, modified_on = UTC_TIMESTAMP()
                WHERE audit_id = @auditId AND status = @Status;",
                new { auditId, deletedBy, Status = RecordStatus.Active, Inactive = RecordStatus.Inactive }, tx));
        }

        public Task<int> SoftDeleteAuditV2ByIdAsync(int orgId, int auditId, int deletedBy, IDbTransaction tx = null)
        {
            // Matches only an active audit in the organisation, so a repeated delete affects 0
            // rows.
            return RunAsync(tx, () => _conn.ExecuteAsync(@"
                UPDATE audits_v2 SET status = @Inactive, modified_by = @deletedBy, modified_on = UTC_TIMESTAMP()
                WHERE organisation_id = @orgId AND id = @auditId AND status = @Status;",
                new { orgId, auditId, deletedBy, Status = RecordStatus.Active, Inactive = RecordStatus.Inactive }, tx));
        }

        public Task<List<string>> GetExistingAuditV2UidsAsync(int orgId)
        {
            // Status is not filtered, so uids of soft-deleted audits are included. Rows with a
            // null uid are skipped.
            return RunAsync(null, async () => (await _conn.QueryAsync<string>(
                "SELECT uid FROM audits_v2 WHERE organisation_id = @orgId AND uid IS NOT NULL;", new { orgId }).ConfigureAwait(false)).ToList());
        }
    }
}
