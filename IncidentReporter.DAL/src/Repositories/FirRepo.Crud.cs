/*
 * Reads and writes FIR records in MySQL: one fir row per incident, plus fir_checks rows that hold
 * its checks, action checks, list-page checks and transition history as text. Creating a FIR takes
 * two calls in order: InsertFirAsync gives the new id, and InsertFirChecksAsync then takes that id
 * as FirId. Every method except the uid lookup keeps to active rows, so a soft delete hides a
 * record from them. When one FIR has several active checks rows, reads take the highest id, while
 * the checks update and delete touch all of them.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The FIR records as FirBll reads and writes them: the fir row (uid, site, category, workflow state, the time of
    /// the incident) and its one active checks row in fir_checks (checks, action checks, list-page checks, transition
    /// history); list, by id, soft delete and the uids already taken.
    /// </summary>
    public partial class FirRepo
    {
        /// <summary>
        /// Each column is aliased to its property name so rows map by name onto FirDbo. The text
        /// starts with a line break, which keeps it apart from the SELECT keyword it is appended to
        /// in GetFirByIdAsync.
        /// </summary>
        private const string FirColumns = @"
                f.id AS Id, f.organisation_id AS OrganisationId, f.site_id AS SiteId, f.category_id AS CategoryId,
                f.uid AS Uid, f.description AS Description, f.fir_state AS FirState, f.fir_state_type_id AS FirStateTypeId,
                f.fir_timestamp AS FirTimestamp, f.created_on AS CreatedOn, f.modified_on AS ModifiedOn,
                f.created_by AS CreatedBy, f.modified_by AS ModifiedBy, f.status AS Status,
                il.location_name AS LocationName, cc.name AS CategoryName, u.display_name AS ReportedByName";

        /// <summary>
        /// The LEFT JOINs keep a FIR in the result when its site, category or creating user row is
        /// missing. LocationName, CategoryName or ReportedByName then come back null instead of the
        /// FIR being dropped.
        /// </summary>
        private const string FirJoins = @"
            FROM fir f
            LEFT JOIN incident_locations il ON il.id = f.site_id
            LEFT JOIN category_configurations cc ON cc.id = f.category_id
            LEFT JOIN users u ON u.id = f.created_by";

        /// <summary>
        /// Returns the new fir id from LAST_INSERT_ID, read in the same batch so it belongs to this
        /// insert on this connection. That id is what InsertFirChecksAsync needs as FirId, so this
        /// call must come first.
        /// </summary>
        public async Task<int> InsertFirAsync(FirDbo fir)
        {
            return await ExecuteScalarAsync(@"
                INSERT INTO fir
                    (organisation_id, site_id, category_id, uid, description, fir_state, fir_state_type_id, fir_timestamp,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@OrganisationId, @SiteId, @CategoryId, @Uid, @Description, @FirState, @FirStateTypeId, @FirTimestamp,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", fir).ConfigureAwait(false);
        }

        /// <summary>
        /// Expects FirId from InsertFirAsync. The checks and history columns are stored exactly as
        /// the strings given, and the new fir_checks id is returned.
        /// </summary>
        public async Task<int> InsertFirChecksAsync(FirChecksDbo checks)
        {
            return await ExecuteScalarAsync(@"
                INSERT INTO fir_checks
                    (fir_id, organisation_id, checks, action_checks, list_page_checks, transition_history,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@FirId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks, @TransitionHistory,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", checks).ConfigureAwait(false);
        }

        /// <summary>An active FIR of the organisation; null when there is none.</summary>
        public async Task<FirDbo> GetFirByIdAsync(int orgId, int firId)
        {
            // Scoped by organisation as well as by id. An id belonging to another organisation, or
            // one that is soft-deleted, yields null rather than a row.
            return await QueryFirstOrDefaultAsync<FirDbo>(
                "SELECT" + FirColumns + FirJoins + " WHERE f.organisation_id = @OrgId AND f.id = @FirId AND f.status = @Status LIMIT 1;",
                new { OrgId = orgId, FirId = firId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The active checks row of a FIR (the latest); null when there is none.</summary>
        public async Task<FirChecksDbo> GetFirChecksAsync(int firId)
        {
            // Filters by FIR id only, not by organisation. ORDER BY id DESC with LIMIT 1 picks the
            // newest row when several are active; for example, active rows with ids 4 and 9 give
            // 9.
            return await QueryFirstOrDefaultAsync<FirChecksDbo>(@"
                SELECT id AS Id, organisation_id AS OrganisationId, fir_id AS FirId, checks AS Checks, action_checks AS ActionChecks,
                       list_page_checks AS ListPageChecks, transition_history AS TransitionHistory, created_on AS CreatedOn,
                       modified_on AS ModifiedOn, created_by AS CreatedBy, modified_by AS ModifiedBy, status AS Status
                FROM fir_checks
                WHERE fir_id = @FirId AND status = @Status
                ORDER BY id DESC
                LIMIT 1;", new { FirId = firId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The active checks rows of the given FIRs of the organisation, one per FIR (the latest).</summary>
        public async Task<List<FirChecksDbo>> GetFirChecksByFirIdsAsync(int orgId, List<int> firIds)
        {
            // A null or empty list returns an empty result without running a query, so no IN
            // clause is built from an empty list.
            if (firIds == null || !firIds.Any())
                return new List<FirChecksDbo>();

            // The subquery keeps MAX(id) per fir_id among active rows of the organisation, so each
            // FIR gets its newest row and FIRs without one are absent. TransitionHistory and the
            // audit columns are not selected, so they stay at their defaults.
            return await QueryListAsync<FirChecksDbo>(@"
                SELECT fc.id AS Id, fc.organisation_id AS OrganisationId, fc.fir_id AS FirId, fc.checks AS Checks,
                       fc.action_checks AS ActionChecks, fc.list_page_checks AS ListPageChecks
                FROM fir_checks fc
                INNER JOIN (SELECT MAX(id) AS id FROM fir_checks
                             WHERE organisation_id = @OrgId AND fir_id IN @FirIds AND status = @Status
                             GROUP BY fir_id) latest ON latest.id = fc.id;",
                new { OrgId = orgId, FirIds = firIds, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The transition history of a FIR's active checks row, as stored (JSON text).</summary>
        public async Task<string> GetFirTransitionHistoryAsync(int firId)
        {
            // Null when the FIR has no active checks row, because the null-conditional passes the
            // null on instead of reading TransitionHistory.
            return (await GetFirChecksAsync(firId).ConfigureAwait(false))?.TransitionHistory;
        }

        /// <summary>
        /// Writes only the editable columns; uid, organisation, created fields and status stay as
        /// they are. The anonymous object adds ActiveStatus beside the FIR's own values. Returns
        /// the affected row count, which is 0 when the FIR is missing, belongs to another
        /// organisation or is soft-deleted.
        /// </summary>
        public async Task<int> UpdateFirAsync(FirDbo fir)
        {
            return await ExecuteAsync(@"
                UPDATE fir
                   SET site_id = @SiteId, category_id = @CategoryId, description = @Description, fir_state = @FirState,
                       fir_state_type_id = @FirStateTypeId, fir_timestamp = @FirTimestamp,
                       modified_on = @ModifiedOn, modified_by = @ModifiedBy
                 WHERE id = @Id AND organisation_id = @OrganisationId AND status = @ActiveStatus;",
                new
                {
                    fir.SiteId, fir.CategoryId, fir.Description, fir.FirState, fir.FirStateTypeId, fir.FirTimestamp,
                    fir.ModifiedOn, fir.ModifiedBy, fir.Id, fir.OrganisationId, ActiveStatus = RecordStatus.Active
                }).ConfigureAwait(false);
        }

        /// <summary>Rewrites the active checks row of a FIR; 0 when it has none.</summary>
        public async Task<int> UpdateFirChecksByFirIdAsync(int orgId, int firId, string checks, string actionChecks, string listPageChecks,
            int modifiedBy, DateTime modifiedOn)
        {
            // Updates every active checks row of the FIR, not only the newest one that the reads
            // return. transition_history is left unchanged.
            return await ExecuteAsync(@"
                UPDATE fir_checks
                   SET checks = @Checks, action_checks = @ActionChecks, list_page_checks = @ListPageChecks,
                       modified_by = @ModifiedBy, modified_on = @ModifiedOn
                 WHERE fir_id = @FirId AND organisation_id = @OrgId AND status = @Status;",
                new
                {
                    Checks = checks, ActionChecks = actionChecks, ListPageChecks = listPageChecks, ModifiedBy = modifiedBy,
                    ModifiedOn = modifiedOn, FirId = firId, OrgId = orgId, Status = RecordStatus.Active
                }).ConfigureAwait(false);
        }

        /// <summary>Soft-deletes the active checks rows of a FIR.</summary>
        public async Task<int> DeleteFirChecksByFirIdAsync(int orgId, int firId, int deletedBy)
        {
            // Stamps modified_on with the current UTC time rather than a time from the caller,
            // unlike SoftDeleteFirByIdAsync. The fir row itself is not touched.
            return await ExecuteAsync(@"
                UPDATE fir_checks SET status = @Inactive, modified_by = @DeletedBy, modified_on = @Now
                 WHERE fir_id = @FirId AND organisation_id = @OrgId AND status = @Active;",
                new { FirId = firId, OrgId = orgId, DeletedBy = deletedBy, Now = DateTime.UtcNow, Active = RecordStatus.Active, Inactive = RecordStatus.Inactive })
                .ConfigureAwait(false);
        }

        /// <summary>Soft-deletes an active FIR; the number of rows changed.</summary>
        public async Task<int> SoftDeleteFirByIdAsync(int orgId, int firId, int deletedBy, DateTime deletedOn)
        {
            // Only the fir row changes; its checks rows stay active unless
            // DeleteFirChecksByFirIdAsync is also called. A second call returns 0 because the row
            // is no longer active.
            return await ExecuteAsync(@"
                UPDATE fir SET status = @Inactive, modified_by = @DeletedBy, modified_on = @DeletedOn
                 WHERE id = @FirId AND organisation_id = @OrgId AND status = @Active;",
                new { FirId = firId, OrgId = orgId, DeletedBy = deletedBy, DeletedOn = deletedOn, Active = RecordStatus.Active, Inactive = RecordStatus.Inactive })
                .ConfigureAwait(false);
        }

        /// <summary>Every FIR uid of the organisation (whatever its status), for the next serial.</summary>
        public async Task<List<string>> GetExistingFirUids(int orgId)
        {
            // Hands ExistingUids the fir table name and the organisation; unlike the other reads,
            // inactive FIRs count too.
            return await ExistingUids("fir", orgId).ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous, unlike the other reads. It passes PendingWithMeIds the FIR table, its
        /// checks table, the column linking them and the two state columns by name.
        /// </summary>
        public List<int> GetPendingWithMeFirIds(int orgId, int moduleId, int currentUserId)
        {
            return PendingWithMeIds(orgId, moduleId, currentUserId, "fir", "fir_checks", "fir_id", "fir_state", "fir_state_type_id");
        }

        public Dictionary<int, string> GetPendingWithNames(int orgId, int moduleId, List<int> firIds)
        {
            // Same table and column names as GetPendingWithMeFirIds, given to PendingWithNames
            // with the FIR ids to name.
            return PendingWithNames(orgId, moduleId, firIds, "fir", "fir_checks", "fir_id", "fir_state", "fir_state_type_id");
        }

        /// <summary>
        /// The organisation's active FIRs that pass the filter (sites, categories, state types, a search over the uid,
        /// description, site and category, the incident period, the pending-with-me ids, the creator when only one's
        /// own may be seen), sorted and, when PageLimit is set, paged from the row offset in PageNumber, with the
        /// full match count.
        /// </summary>
        public async Task<GetFirListDto> GetAllFirsAsync(FirListFilter filter)
        {
            // A null filter is replaced by a new FirListFilter, so the property reads below cannot
            // throw.
            filter = filter ?? new FirListFilter();

            // The builder is scoped to the organisation and the fir alias f. Each call that
            // follows contributes one part of the filter.
            var list = new ModuleListQuery("f", filter.OrgId);
            list.In("f.site_id", "SiteIds", filter.SiteId);
            list.AccessibleCategories("f.category_id", filter.CategoryId);
            list.In("f.fir_state_type_id", "StateTypeIds", filter.StateTypeId);
            list.Search(filter.SearchTerm, "f.uid", "f.description", "il.location_name", "cc.name");
            // The period is tested on fir_timestamp, falling back to created_on when it is null. A
            // FIR without an incident time is therefore placed in a period by its creation date.
            list.Period("COALESCE(f.fir_timestamp, f.created_on)", filter.StartDate, filter.EndDate);
            list.PendingWithMe("f.id", filter.ShowPendingWithMe, filter.PendingWithMeIds);
            list.Owner("f.created_by", filter.ShowOwnUserId);

            string sortColumn;
            // Only the first sorting column counts, trimmed and lower-cased; for example, ["
            // SiteName ", "uid"] becomes "sitename" and sorts by il.location_name. The text is
            // only matched against fixed names, so it never reaches the SQL. Anything unknown,
            // null or empty sorts by f.id.
            switch ((filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid": sortColumn = "f.uid"; break;
                case "site": case "sitename": case "locationname": sortColumn = "il.location_name"; break;
                case "category": case "categoryname": sortColumn = "cc.name"; break;
                case "status": case "firstate": sortColumn = "f.fir_state"; break;
                case "firtimestamp": sortColumn = "f.fir_timestamp"; break;
                case "createdon": sortColumn = "f.created_on"; break;
                case "modifiedon": sortColumn = "f.modified_on"; break;
                default: sortColumn = "f.id"; break;
            }

            // The two subqueries add, per FIR, the action checks and list-page checks of its
            // newest active checks row, or null when there is none. The sort direction comes from
            // ModuleListQuery.SortOrder, and PageNumber and PageLimit are passed through for
            // paging.
            var result = await list.RunAsync<FirDbo>(_conn, FirColumns + @",
                (SELECT fc.action_checks FROM fir_checks fc WHERE fc.fir_id = f.id AND fc.status = @Status ORDER BY fc.id DESC LIMIT 1) AS ActionChecks,
                (SELECT fc.list_page_checks FROM fir_checks fc WHERE fc.fir_id = f.id AND fc.status = @Status ORDER BY fc.id DESC LIMIT 1) AS ListPageChecksString",
                FirJoins, sortColumn + " " + ModuleListQuery.SortOrder(filter.SortingOrder), filter.PageNumber, filter.PageLimit).ConfigureAwait(false);
            // RecordCount is the count RunAsync returns alongside the page of rows.
            return new GetFirListDto { Firs = result.Rows, RecordCount = result.Count };
        }
    }
}
