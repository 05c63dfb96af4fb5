/*
 * Stores and reads investigations: one investigations row for identity, site, category and
 * workflow state, plus an investigation_checks row with status Active that holds the JSON check
 * data and the transition history. The insert, update and delete methods run on a connection and
 * transaction supplied by the caller, so several of them can be committed or rolled back together.
 * The readers open their own access through the shared helpers. DetailsColumns and DetailsJoins
 * form the shared SELECT body for the single-record, details and list queries. Because
 * DetailsJoins holds an @Status parameter, every query that uses it must supply Status. List
 * filtering, paging and counting are handed to ModuleListQuery, and the pending-with-me lookups go
 * to shared helpers that receive this module's table and column names.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The investigation records as InvestigationsBll reads and writes them: the investigations row (uid, site,
    /// category, workflow state) and its one active checks row (checks, action checks, list-page checks and the
    /// transition history), list, details, soft delete, and the FIR an investigation follows.
    /// </summary>
    public partial class InvestigationsRepo
    {
        /// <summary>
        /// Starts with a newline, so "SELECT" + DetailsColumns produces valid SQL without an added
        /// space. Each alias names the Dbo or Dto property that Dapper fills.
        /// </summary>
        private const string DetailsColumns = @"
                i.id AS Id,
                i.organisation_id AS OrganisationId,
                i.site_id AS SiteId,
                i.uid AS InvestigationUid,
                i.fir_id AS FirId,
                f.uid AS FirUid,
                i.category_id AS CategoryId,
                i.investigation_state AS InvestigationState,
                i.investigation_state_type_id AS InvestigationStateTypeId,
                i.created_on AS CreatedOn,
                i.modified_on AS ModifiedOn,
                i.created_by AS CreatedBy,
                i.modified_by AS ModifiedBy,
                i.status AS Status,
                il.location_name AS LocationName,
                cc.name AS CategoryName";

        /// <summary>
        /// Begins with FROM, so it comes straight after the column list. The checks join has its
        /// Status in the ON clause, so an investigation without an active checks row is still
        /// returned. If several active checks rows exist, the join yields one row per checks row,
        /// and the single-record readers keep one of them with LIMIT 1.
        /// </summary>
        private const string DetailsJoins = @"
            FROM investigations i
            LEFT JOIN fir f ON f.id = i.fir_id
            LEFT JOIN incident_locations il ON il.id = i.site_id
            LEFT JOIN category_configurations cc ON cc.id = i.category_id
            LEFT JOIN investigation_checks ic ON ic.investigation_id = i.id AND ic.status = @Status";

        public async Task<int> InsertInvestigationAsync(InvestigationDbo investigation, MySqlConnection conn, MySqlTransaction transaction)
        {
            const string query = @"
                INSERT INTO investigations
                    (organisation_id, site_id, uid, fir_id, category_id, investigation_state, investigation_state_type_id,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@OrganisationId, @SiteId, @InvestigationUid, @FirId, @CategoryId, @InvestigationState, @InvestigationStateTypeId,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();";

            return await conn.ExecuteScalarAsync<int>(query, investigation, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Needs InvestigationId on the checks object, so the investigation must be inserted first
        /// to obtain its id. Running both inserts in one transaction commits or discards them
        /// together.
        /// </summary>
        public async Task<int> InsertInvestigationChecksAsync(InvestigationChecksDbo checks, MySqlConnection conn, MySqlTransaction transaction)
        {
            const string query = @"
                INSERT INTO investigation_checks
                    (investigation_id, organisation_id, checks, action_checks, list_page_checks, transition_history,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@InvestigationId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks, @TransitionHistory,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();";

            return await conn.ExecuteScalarAsync<int>(query, checks, transaction).ConfigureAwait(false);
        }

        /// <summary>An active investigation of the organisation; null when there is none.</summary>
        public async Task<InvestigationDbo> GetInvestigationByIdAsync(int orgId, int investigationId)
        {
            // The single Status value filters both the investigation row and the joined checks
            // row. No checks columns are selected here, so which checks row matched does not
            // change the result.
            return await QueryFirstOrDefaultAsync<InvestigationDbo>(
                "SELECT" + DetailsColumns + DetailsJoins + @"
                 WHERE i.organisation_id = @OrgId AND i.id = @InvestigationId AND i.status = @Status
                 LIMIT 1;",
                new { OrgId = orgId, InvestigationId = investigationId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The active checks row of an investigation (the latest); null when there is none.</summary>
        public async Task<InvestigationChecksDbo> GetInvestigationChecksAsync(int investigationId)
        {
            // ORDER BY id DESC LIMIT 1 picks the newest active row when more than one exists.
            return await QueryFirstOrDefaultAsync<InvestigationChecksDbo>(@"
                SELECT id AS Id, organisation_id AS OrganisationId, investigation_id AS InvestigationId, checks AS Checks,
                       action_checks AS ActionChecks, list_page_checks AS ListPageChecks, transition_history AS TransitionHistory,
                       created_on AS CreatedOn, modified_on AS ModifiedOn, created_by AS CreatedBy, modified_by AS ModifiedBy,
                       status AS Status
                FROM investigation_checks
                WHERE investigation_id = @InvestigationId AND status = @Status
                ORDER BY id DESC
                LIMIT 1;",
                new { InvestigationId = investigationId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The checks of an investigation's active checks row, as stored (JSON text).</summary>
        public async Task<string> GetInvestigationChecksByInvestigationIdAsync(int investigationId)
        {
            // The null-conditional operator returns null when the investigation has no active
            // checks row.
            return (await GetInvestigationChecksAsync(investigationId).ConfigureAwait(false))?.Checks;
        }

        /// <summary>The transition history of an investigation's active checks row, as stored (JSON text).</summary>
        public async Task<string> GetInvestigationTransitionHistoryAsync(int investigationId)
        {
            return (await GetInvestigationChecksAsync(investigationId).ConfigureAwait(false))?.TransitionHistory;
        }

        /// <summary>
        /// Updates only site, category, state and the modifier fields. Uid, fir_id and the creator
        /// are never changed here. The result is 0 when the id is not an active investigation of
        /// the given organisation.
        /// </summary>
        public async Task<int> UpdateInvestigationAsync(InvestigationDbo investigation, MySqlConnection conn, MySqlTransaction transaction)
        {
            const string query = @"
                UPDATE investigations
                   SET site_id = @SiteId, category_id = @CategoryId, investigation_state = @InvestigationState,
                       investigation_state_type_id = @InvestigationStateTypeId, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                 WHERE id = @Id AND organisation_id = @OrganisationId AND status = @ActiveStatus;";

            return await conn.ExecuteAsync(query, new
            {
                investigation.SiteId,
                investigation.CategoryId,
                investigation.InvestigationState,
                investigation.InvestigationStateTypeId,
                investigation.ModifiedOn,
                investigation.ModifiedBy,
                investigation.Id,
                investigation.OrganisationId,
                ActiveStatus = RecordStatus.Active
            }, transaction).ConfigureAwait(false);
        }

        /// <summary>Rewrites the active checks row of an investigation; 0 when it has none.</summary>
        public async Task<int> UpdateInvestigationChecksByIdAsync(int orgId, int investigationId, string checks, string actionChecks,
            string listPageChecks, int modifiedBy, DateTime modifiedOn, MySqlConnection conn, MySqlTransaction transaction)
        {
            // Rewrites every active checks row of the investigation for the organisation. The
            // transition history column is not touched by this statement.
            const string query = @"
                UPDATE investigation_checks
                   SET checks = @Checks, action_checks = @ActionChecks, list_page_checks = @ListPageChecks,
                       modified_by = @ModifiedBy, modified_on = @ModifiedOn
                 WHERE investigation_id = @InvestigationId AND organisation_id = @OrgId AND status = @Status;";

            return await conn.ExecuteAsync(query, new
            {
                Checks = checks,
                ActionChecks = actionChecks,
                ListPageChecks = listPageChecks,
                ModifiedBy = modifiedBy,
                ModifiedOn = modifiedOn,
                InvestigationId = investigationId,
                OrgId = orgId,
                Status = RecordStatus.Active
            }, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// The details of an active investigation with its category's check configuration and its checks;
        /// null when there is none.
        /// </summary>
        public async Task<InvestigationResponseDto> GetInvestigationDetailsByIdAsync(int orgId, int investigationId, int moduleId)
        {
            // Adds the organisation name and the checks text to the shared columns. ORDER BY ic.id
            // DESC with LIMIT 1 returns the newest active checks row when several are joined.
            return await QueryFirstOrDefaultAsync<InvestigationResponseDto>(
                "SELECT" + DetailsColumns + @",
                    o.organisation_name AS OrganisationName,
                    ic.checks AS ConfigChecks,
                    ic.action_checks AS ActionChecksString,
                    ic.list_page_checks AS ListPageChecksString" + DetailsJoins + @"
                 LEFT JOIN organisations o ON o.id = i.organisation_id
                 WHERE i.organisation_id = @OrgId AND i.id = @InvestigationId AND i.status = @Status
                 ORDER BY ic.id DESC
                 LIMIT 1;",
                new { OrgId = orgId, InvestigationId = investigationId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>
        /// The FIR an investigation follows: the one it was raised from, else the FIR record linked with it through a
        /// module association (either way round); null when there is none.
        /// </summary>
        public async Task<int?> GetAssociatedFirIdAsync(int orgId, int investigationId, int investigationModuleId, int firModuleId)
        {
            // Runs on the repository's own _conn, outside any caller transaction, so it sees only
            // data that has already been committed.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The union ranks candidates: a non-null fir_id on the investigation itself has
                // rank 0 and always wins. Otherwise the association rows in either direction have
                // rank 1, and the highest association id wins. For example, with fir_id null and
                // links 7 and 12, the record from link 12 is returned. No row at all gives null.
                return await _conn.QueryFirstOrDefaultAsync<int?>(@"
                    SELECT fir_id FROM (
                        SELECT i.fir_id, 0 AS rank_order, 0 AS link_id
                          FROM investigations i
                         WHERE i.organisation_id = @OrgId AND i.id = @InvestigationId AND i.fir_id IS NOT NULL
                        UNION ALL
                        SELECT mra.target_record_id, 1, mra.id
                          FROM module_record_associations mra
                         WHERE mra.organisation_id = @OrgId AND mra.status = @Status
                           AND mra.source_module_id = @InvestigationModuleId AND mra.source_record_id = @InvestigationId
                           AND mra.target_module_id = @FirModuleId
                        UNION ALL
                        SELECT mra.source_record_id, 1, mra.id
                          FROM module_record_associations mra
                         WHERE mra.organisation_id = @OrgId AND mra.status = @Status
                           AND mra.target_module_id = @InvestigationModuleId AND mra.target_record_id = @InvestigationId
                           AND mra.source_module_id = @FirModuleId
                    ) links
                    ORDER BY rank_order, link_id DESC
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        InvestigationId = investigationId,
                        InvestigationModuleId = investigationModuleId,
                        FirModuleId = firModuleId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Delegates to PendingWithMeIds with this module's table, checks table and state column
        /// names, so that shared query runs against the investigation tables.
        /// </summary>
        public List<int> GetPendingWithMeInvestigationIds(int orgId, int moduleId, int currentUserId)
        {
            return PendingWithMeIds(orgId, moduleId, currentUserId, "investigations", "investigation_checks", "investigation_id", "investigation_state", "investigation_state_type_id");
        }

        public Dictionary<int, string> GetPendingWithNames(int orgId, int moduleId, List<int> investigationIds)
        {
            return PendingWithNames(orgId, moduleId, investigationIds, "investigations", "investigation_checks", "investigation_id", "investigation_state", "investigation_state_type_id");
        }

        /// <summary>
        /// The organisation's active investigations that pass the filter (sites, categories, state types, a search
        /// over the uid, FIR uid, site and category, the creation period, the pending-with-me ids, the creator when
        /// only one's own may be seen, and records linked with given records of other modules), sorted and paged as
        /// asked, with the full match count.
        /// </summary>
        public async Task<GetInvestigationListDto> GetInvestigationsAsync(int orgId, InvestigationListFilter filter, int moduleId)
        {
            // A null filter becomes a default instance, so every filter read below is on an
            // object.
            filter = filter ?? new InvestigationListFilter();

            // Each call below hands one filter value to ModuleListQuery together with the SQL
            // column it applies to. The aliases must match those in DetailsColumns, DetailsJoins
            // and the users join passed to RunAsync.
            var list = new ModuleListQuery("i", orgId);
            // Registers ModuleId here because the association EXISTS clauses below refer to
            // @ModuleId.
            list.Parameters.Add("ModuleId", moduleId);
            list.In("i.site_id", "SiteIds", filter.SiteId);
            list.AccessibleCategories("i.category_id", filter.CategoryId);
            list.In("i.investigation_state_type_id", "StateTypeIds", filter.StateTypeId);
            list.Search(filter.SearchTerm, "i.uid", "f.uid", "il.location_name", "cc.name");
            list.Period("i.created_on", filter.StartDate, filter.EndDate);
            list.PendingWithMe("i.id", filter.ShowPendingWithMe, filter.PendingWithMeIds);
            list.Owner("i.created_by", filter.ShowOwnUserId);
            // The index grows only for filters that are actually used, giving each EXISTS its own
            // parameter names. For example, filters [empty, A, B] give A the suffix 0 and B the
            // suffix 1.
            int associationIndex = 0;
            foreach (var association in filter.AssociationFilters ?? new List<ModuleAssociationFilterDto>())
            {
                // A null association, or one with no target records, is skipped rather than turned
                // into a clause that can match nothing.
                if (association?.TargetRecordIds == null || !association.TargetRecordIds.Any())
                    continue;
                string n = (associationIndex++).ToString();
                // Requires a link from this investigation, as the source, to one of the target
                // records of the target module. Several association filters are combined with AND,
                // so a record must satisfy each of them.
                list.And(@"EXISTS (SELECT 1 FROM module_record_associations mra
                                 WHERE mra.organisation_id = @OrgId AND mra.status = @Status
                                   AND mra.source_module_id = @ModuleId AND mra.source_record_id = i.id
                                   AND mra.target_module_id = @AssocModule" + n + " AND mra.target_record_id IN @AssocRecords" + n +
                                 (association.TargetSectionId.HasValue ? " AND mra.section_id = @AssocSection" + n : "") + ")");
                list.Parameters.Add("AssocModule" + n, association.TargetModuleId);
                list.Parameters.Add("AssocRecords" + n, association.TargetRecordIds);
                // The section parameter is added only when the clause above refers to it.
                if (association.TargetSectionId.HasValue)
                    list.Parameters.Add("AssocSection" + n, association.TargetSectionId.Value);
            }

            string sortColumn;
            // Only the first sorting column is used, trimmed and compared in lower case. Only the
            // fixed column texts below are ever placed in ORDER BY, and an unknown or missing name
            // sorts by i.id.
            switch ((filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid": case "investigationuid": sortColumn = "i.uid"; break;
                case "site": case "sitename": case "locationname": sortColumn = "il.location_name"; break;
                case "category": case "categoryname": sortColumn = "cc.name"; break;
                case "status": case "investigationstate": sortColumn = "i.investigation_state"; break;
                // u.display_name is available because RunAsync is given the extra users join
                // below.
                case "createdby": case "createdbyname": sortColumn = "u.display_name"; break;
                case "createdon": sortColumn = "i.created_on"; break;
                case "modifiedon": sortColumn = "i.modified_on"; break;
                default: sortColumn = "i.id"; break;
            }

            // PageNumber is the page (from 1) here; paging needs both it and a limit.
            bool hasPaging = filter.PageNumber > 0 && filter.PageLimit > 0;

            // The offset is computed from a 1-based page: page 3 with limit 25 gives offset 50.
            // When paging is off, both the offset and the limit are passed as 0.
            var result = await list.RunAsync<InvestigationDbo>(_conn, DetailsColumns + @",
                u.display_name AS CreatedByName,
                ic.action_checks AS ActionChecks,
                ic.list_page_checks AS ListPageChecksString",
                DetailsJoins + " LEFT JOIN users u ON u.id = i.created_by",
                sortColumn + " " + ModuleListQuery.SortOrder(filter.SortingOrder),
                hasPaging ? (filter.PageNumber - 1) * filter.PageLimit : 0, hasPaging ? filter.PageLimit : 0).ConfigureAwait(false);
            return new GetInvestigationListDto { Investigations = result.Rows, RecordCount = result.Count };
        }

        /// <summary>Soft-deletes an active investigation and its checks; the number of investigation rows changed.</summary>
        public async Task<int> DeleteInvestigationAsync(int investigationId, int deletedBy, MySqlConnection conn, MySqlTransaction transaction)
        {
            // The timestamp is taken once, so the investigation and its checks carry the same
            // modified_on.
            var parameters = new
            {
                InvestigationId = investigationId,
                DeletedBy = deletedBy,
                Now = DateTime.UtcNow,
                Active = RecordStatus.Active,
                Deleted = RecordStatus.Inactive
            };
            // Only an active investigation is changed, and that count is what the method returns.
            int rows = await conn.ExecuteAsync(@"
                UPDATE investigations SET status = @Deleted, modified_by = @DeletedBy, modified_on = @Now
                 WHERE id = @InvestigationId AND status = @Active;", parameters, transaction).ConfigureAwait(false);
            // The checks rows are deactivated even when the first update changed nothing. Both
            // updates run in the caller's transaction, so the caller decides whether they are
            // committed.
            await conn.ExecuteAsync(@"
                UPDATE investigation_checks SET status = @Deleted, modified_by = @DeletedBy, modified_on = @Now
                 WHERE investigation_id = @InvestigationId AND status = @Active;", parameters, transaction).ConfigureAwait(false);
            return rows;
        }

        /// <summary>Every investigation uid of the organisation (whatever its status), for the next serial.</summary>
        public async Task<List<string>> GetExistingInvestigationsUidsAsync(int orgId)
        {
            // Includes every uid the organisation has used, not only those of active
            // investigations.
            return await ExistingUids("investigations", orgId).ConfigureAwait(false);
        }
    }
}
