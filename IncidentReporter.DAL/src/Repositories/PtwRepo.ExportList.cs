/*
 * Builds the permit list query step by step. It starts from a fixed base of active permits for one
 * organisation, adds one clause for each filter that is present, then newest-first order and an
 * optional LIMIT. Every filter value goes into one anonymous parameter object, whatever clauses
 * were added. The connection is opened only for the query, and finally closes it only when this
 * method opened it.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo
    {
        /// <summary>
        /// The organisation's active permits matching the list filters (sites, companies,
        /// departments, job types, status, start date range), newest first; paged when a page
        /// number or limit is given. Used by the permit bulk export, which reads the ids.
        /// </summary>
        public async Task<PermitToWorkResult> GetAllPermitToWork(PermitToWorkFilterParam filter)
        {
            var isOpened = false;
            try
            {
                var builder = new StringBuilder(@"SELECT p.id AS Id, p.ptw_uid AS PermitToWorkUId, p.site_id AS SiteId,
                        p.organisation_id AS OrganisationId, p.ptw_status AS PermitToWorkStatus
                    FROM permit_to_work p
                    WHERE p.organisation_id = @OrgId AND p.status = @Status");
                // A null or empty list adds no clause, so that filter then matches every permit
                // rather than none.
                if (filter.SiteId != null && filter.SiteId.Any())
                    builder.Append(" AND p.site_id IN @SiteId");
                if (filter.CompanyId != null && filter.CompanyId.Any())
                    builder.Append(" AND p.company_id IN @CompanyId");
                if (filter.DepartmentId != null && filter.DepartmentId.Any())
                    builder.Append(" AND p.department_id IN @DepartmentId");
                if (filter.PtwStatusId.HasValue)
                    builder.Append(" AND p.ptw_status = @PtwStatusId");
                // Filtering job types through a subquery keeps one row per permit even when
                // several of its active job types match, where a join would repeat the permit.
                if (filter.JobType != null && filter.JobType.Any())
                    builder.Append(@" AND p.id IN (SELECT permit_to_work_id FROM permit_to_work_job_types
                                      WHERE job_type_id IN @JobType AND status = @Status)");
                // DATE() on both sides compares whole days, so both ends of the range are
                // inclusive whatever time the dates carry.
                if (filter.FromDate.HasValue)
                    builder.Append(" AND DATE(p.ptw_start_date) >= DATE(@FromDate)");
                if (filter.ToDate.HasValue)
                    builder.Append(" AND DATE(p.ptw_start_date) <= DATE(@ToDate)");
                builder.Append(" ORDER BY p.id DESC");

                int pageLimit = filter.PageLimit ?? 0;
                int pageNumber = filter.PageNumber ?? 0;
                // A missing or zero limit returns every matching row, and a page number without a
                // limit is then ignored.
                if (pageLimit > 0)
                    builder.Append(" LIMIT @Offset, @PageLimit");

                // Offset is the number of rows skipped: page 3 with a limit of 20 gives (3 - 1) *
                // 20 = 40, so rows 41 to 60 come back. Page 0 or no page number starts at the
                // first row.
                var parameters = new
                {
                    filter.OrgId,
                    Status = RecordStatus.Active,
                    filter.SiteId,
                    filter.CompanyId,
                    filter.DepartmentId,
                    filter.PtwStatusId,
                    filter.JobType,
                    filter.FromDate,
                    filter.ToDate,
                    Offset = pageNumber > 0 ? (pageNumber - 1) * pageLimit : 0,
                    PageLimit = pageLimit
                };

                isOpened = OpenConnection();
                var permits = (await _conn.QueryAsync<PermitToWorkDBO>(builder.ToString(), parameters)).ToList();
                // RecordCount is the number of rows returned. With paging that is the size of this
                // page, not the total number of permits that match the filters.
                return new PermitToWorkResult { PermitList = permits, RecordCount = permits.Count };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
