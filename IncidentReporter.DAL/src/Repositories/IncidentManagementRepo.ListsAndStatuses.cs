/*
 * Serves the list screens: an organisation's active incident statuses by position, a filtered and
 * paged list of incidents (FIRs), and a filtered and paged list of investigations. The two list
 * methods build their WHERE clause from fixed SQL fragments chosen by which filter fields are set,
 * while all values travel as Dapper parameters. They reuse the same FROM and WHERE text for a
 * count query, so the count always matches the filters of the page. Each method opens the
 * connection itself and closes it in a finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentManagementRepo
    {
        /// <summary>
        /// The organisation's active incident (FIR) statuses in ascending position order.
        /// </summary>
        public async Task<List<IncidentStatusDBO>> GetIncidentManagementStatusesByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Position gives the workflow order of the statuses; ascending order puts the
                // first stage first.
                var rows = await _conn.QueryAsync<IncidentStatusDBO>(@"
                                SELECT id AS Id, name AS Name, past_tense_name AS PastTenseName, position AS Position,
                                       organisation_id AS OrganisationId, status AS Status, created_on AS CreatedOn,
                                       created_by AS CreatedBy, modified_on AS ModifiedOn, modified_by AS ModifiedBy
                                FROM incident_management_incident_statuses
                                WHERE organisation_id = @OrgId AND status = @Status
                                ORDER BY position ASC;", new { OrgId = orgId, Status = (int)RecordStatus.Active });
                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// One page of the organisation's active incidents (FIRs) with the list filter's sites,
        /// departments, categories, reporters, statuses, areas, period and search; totalCount is the
        /// number of matches over all pages. PageNumber counts from 1; no PageLimit means no paging.
        /// </summary>
        public List<FIRListResponseDTO> GetIncidentManagementRequestsAsync(int orgId, FIRListFilterDTO filter, out int totalCount)
        {
            // A null filter becomes an empty one, which returns all active incidents of the
            // organisation, unpaged.
            filter = filter ?? new FIRListFilterDTO();
            // The organisation and active status conditions are always present, so each optional
            // fragment can start with AND.
            var where = new StringBuilder(" WHERE i.organisation_id = @OrgId AND i.status = @Status");
            // Each list filter is added only when non-empty, because an empty IN list is skipped
            // rather than matching nothing: an empty SiteIds means all sites.
            if (filter.SiteIds != null && filter.SiteIds.Any()) where.Append(" AND i.site_id IN @SiteIds");
            if (filter.DepartmentIds != null && filter.DepartmentIds.Any()) where.Append(" AND i.department_id IN @DepartmentIds");
            if (filter.CategoryIds != null && filter.CategoryIds.Any()) where.Append(" AND i.category_id IN @CategoryIds");
            if (filter.ReportedByIds != null && filter.ReportedByIds.Any()) where.Append(" AND i.reported_by IN @ReportedByIds");
            if (filter.StatusIds != null && filter.StatusIds.Any()) where.Append(" AND i.status_id IN @StatusIds");
            if (filter.AreaIds != null && filter.AreaIds.Any()) where.Append(" AND i.area_id IN @AreaIds");
            // Both dates compare against created_on, not incident_date_time, so the period filters
            // on when the FIR was recorded; both bounds are inclusive.
            if (filter.FromDate.HasValue) where.Append(" AND i.created_on >= @FromDate");
            if (filter.ToDate.HasValue) where.Append(" AND i.created_on <= @ToDate");
            // The search covers the UID, description, site name and category name; s and c come
            // from the joins in the FROM text, so a search term needs those joins to be present.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                where.Append(" AND (i.uid LIKE @SearchTerm OR i.incident_description LIKE @SearchTerm OR s.location_name LIKE @SearchTerm OR c.category_name LIKE @SearchTerm)");

            // Kept as a separate string so the count query below reuses exactly the same joins as
            // the list.
            string from = @" FROM incident_management_incidents i
                            LEFT JOIN incident_locations s ON s.id = i.site_id
                            LEFT JOIN departments d ON d.id = i.department_id
                            LEFT JOIN incident_management_incident_categories c ON c.id = i.category_id
                            LEFT JOIN incident_management_incident_statuses ist ON ist.id = i.status_id
                            LEFT JOIN users u ON u.id = i.reported_by
                            LEFT JOIN incident_management_investigation inv ON inv.incident_id = i.id AND inv.status = @Status
                            LEFT JOIN incident_management_investigation_statuses vst ON vst.id = inv.status_id";
            string sql = @"SELECT i.id AS Id, i.uid AS FirUid, i.incident_date_time AS IncidentDateTime, i.created_on AS CreatedOn,
                                  i.site_id AS SiteId, s.location_name AS SiteName, d.name AS DepartmentName,
                                  i.incident_description AS IncidentDescription, c.category_name AS CategoryName,
                                  u.display_name AS ReportedBy, i.reported_by AS ReportedById, i.treatment_of_injury AS TreatmentOfInjury,
                                  ist.name AS FIRStatus, ist.past_tense_name AS FIRStatusPastTenseName, ist.position AS FIRStatusPositionId,
                                  inv.id AS InvestigationId, inv.investigation_uid AS InvestigationUid,
                                  vst.name AS InvestigationStatusName, vst.past_tense_name AS InvestigationStatusPastTenseName,
                                  i.associated_health_id AS AssociatedHealthId, i.area_id AS AreaId"
                         + from + where + " ORDER BY i.created_on DESC";
            // A null or non-positive PageLimit turns paging off, and no LIMIT is appended.
            int pageLimit = filter.PageLimit ?? 0;
            if (pageLimit > 0)
                sql += " LIMIT @Offset, @PageLimit";

            var parameters = new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                filter.SiteIds,
                filter.DepartmentIds,
                filter.CategoryIds,
                filter.ReportedByIds,
                filter.StatusIds,
                filter.AreaIds,
                filter.FromDate,
                filter.ToDate,
                SearchTerm = "%" + filter.SearchTerm + "%",
                Offset = System.Math.Max((filter.PageNumber ?? 1) - 1, 0) * pageLimit,
                PageLimit = pageLimit
            };

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Synchronous despite the Async suffix; the page is read first, then the count, on
                // the same open connection.
                var rows = _conn.Query<FIRListResponseDTO>(sql, parameters).ToList();
                // COUNT(DISTINCT i.id) over the same FROM and WHERE, without ORDER BY or LIMIT,
                // counts each matching incident once even when a join yields more than one row for
                // it.
                totalCount = _conn.ExecuteScalar<int>("SELECT COUNT(DISTINCT i.id)" + from + where, parameters);
                return rows;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// One page of the organisation's active investigations with the filter's sites, categories,
        /// statuses, departments, areas, period and search, and the count over all pages. PageNumber
        /// counts from 1 (0 is the first page too); no PageLimit means no paging.
        /// </summary>
        public async Task<GetAllInvestigationResponseDTO> GetAllInvestigations(int orgId, InvestigationFilterDBO filter)
        {
            // A null filter lists all active investigations of the organisation. SearchTerm wins
            // when it has text; otherwise SearchText is used.
            filter = filter ?? new InvestigationFilterDBO();
            string search = string.IsNullOrWhiteSpace(filter.SearchTerm) ? filter.SearchText : filter.SearchTerm;
            var where = new StringBuilder(" WHERE inv.organisation_id = @OrgId AND inv.status = @Status");
            // Site, department and area filters test the linked incident's columns; when set, they
            // drop investigations whose incident row is missing, because NULL never matches IN.
            if (filter.SiteId != null && filter.SiteId.Any()) where.Append(" AND i.site_id IN @SiteIds");
            // Category and status here are the investigation's own, not the incident's.
            if (filter.InvestigationCategoryId != null && filter.InvestigationCategoryId.Any()) where.Append(" AND inv.investigation_category_id IN @CategoryIds");
            if (filter.InvestigationStatusId != null && filter.InvestigationStatusId.Any()) where.Append(" AND inv.status_id IN @StatusIds");
            if (filter.DepartmentId != null && filter.DepartmentId.Any()) where.Append(" AND i.department_id IN @DepartmentIds");
            if (filter.AreaIds != null && filter.AreaIds.Any()) where.Append(" AND i.area_id IN @AreaIds");
            // The date range tests the investigation's created_on, inclusive at both ends.
            if (filter.FromDate.HasValue) where.Append(" AND inv.created_on >= @FromDate");
            if (filter.ToDate.HasValue) where.Append(" AND inv.created_on <= @ToDate");
            if (!string.IsNullOrWhiteSpace(search))
                where.Append(" AND (inv.investigation_uid LIKE @SearchTerm OR i.uid LIKE @SearchTerm OR s.location_name LIKE @SearchTerm OR c.category_name LIKE @SearchTerm)");

            // Starting from the investigation table means every active investigation appears even
            // if its incident row is gone; the category join uses the investigation category
            // table.
            string from = @" FROM incident_management_investigation inv
                            LEFT JOIN incident_management_incidents i ON i.id = inv.incident_id
                            LEFT JOIN incident_locations s ON s.id = i.site_id
                            LEFT JOIN departments d ON d.id = i.department_id
                            LEFT JOIN incident_management_investigation_category c ON c.id = inv.investigation_category_id
                            LEFT JOIN incident_management_incident_statuses ist ON ist.id = i.status_id
                            LEFT JOIN incident_management_investigation_statuses vst ON vst.id = inv.status_id
                            LEFT JOIN users u ON u.id = inv.created_by";
            string sql = @"SELECT inv.id AS Id, inv.investigation_uid AS InvestigationUid, inv.incident_id AS IncidentId, i.uid AS IncidentUid,
                                  inv.organisation_id AS OrganisationId, i.site_id AS SiteId, s.location_name AS SiteName,
                                  inv.investigation_category_id AS InvestigationCategoryId, c.category_name AS InvestigationCategoryName,
                                  u.display_name AS CreatedByName, inv.created_by AS CreatedBy, inv.created_on AS CreatedOn,
                                  inv.modified_by AS ModifiedBy, inv.modified_on AS ModifiedOn, inv.status AS Status,
                                  ist.name AS IncidentStatusName, ist.past_tense_name AS IncidentStatusPastTenseName,
                                  vst.name AS InvestigationStatusName, vst.past_tense_name AS InvestigationStatusPastTenseName,
                                  vst.position AS InvestigationStatusPositionId, i.department_id AS DepartmentId, d.name AS DepartmentName,
                                  i.reported_by AS IncidentReportedBy, i.area_id AS AreaId"
                         + from + where + " ORDER BY inv.created_on DESC";
            // PageLimit is a plain int here; zero or a negative value means no LIMIT.
            if (filter.PageLimit > 0)
                sql += " LIMIT @Offset, @PageLimit";

            var parameters = new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                SiteIds = filter.SiteId,
                CategoryIds = filter.InvestigationCategoryId,
                StatusIds = filter.InvestigationStatusId,
                DepartmentIds = filter.DepartmentId,
                filter.AreaIds,
                filter.FromDate,
                filter.ToDate,
                SearchTerm = "%" + search + "%",
                Offset = System.Math.Max(filter.PageNumber - 1, 0) * filter.PageLimit,
                filter.PageLimit
            };

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var rows = (await _conn.QueryAsync<InvestigationResponseDBO>(sql, parameters)).ToList();
                // Counted over the same FROM and WHERE as the page, with DISTINCT inv.id, so
                // TotalRecordCount reflects all pages.
                int total = await _conn.ExecuteScalarAsync<int>("SELECT COUNT(DISTINCT inv.id)" + from + where, parameters);
                return new GetAllInvestigationResponseDTO { Investigations = rows, TotalRecordCount = total };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
