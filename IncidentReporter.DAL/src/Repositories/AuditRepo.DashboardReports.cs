using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The audit reads of the dashboard reports (ReportsBLL): the organisation's audit types, and
    /// its audits of a quarter at the given sites with their site names.
    /// </summary>
    public partial class AuditRepo
    {
        public List<AuditTypeDBO> GetAuditTypesByOrgId(int orgId)
        {
            return QueryList<AuditTypeDBO>(@"SELECT id AS Id, name AS Name, organisation_id AS OrganisationId, status AS Status
                FROM audit_types WHERE organisation_id = @OrgId AND status = @Status ORDER BY name",
                new { OrgId = orgId, Status = (int)RecordStatus.Active });
        }

        /// <summary>The audits starting between the two dates (whole days) at the sites; no sites gives none.</summary>
        public async Task<List<AuditDTO>> GetBasicAuditsForQuarterAsync(int orgId, DateTime fromDate, DateTime toDate, List<int> siteIds)
        {
            if (siteIds == null || !siteIds.Any())
                return new List<AuditDTO>();
            return await QueryListAsync<AuditDTO>($@"SELECT {AuditColumns}, s.location_name AS SiteName
                FROM audits a
                LEFT JOIN incident_locations s ON s.id = a.site_id
                WHERE a.organisation_id = @OrgId AND a.status = @Status AND a.site_id IN @SiteIds
                  AND DATE(a.start_date) BETWEEN DATE(@FromDate) AND DATE(@ToDate)",
                new { OrgId = orgId, Status = (int)RecordStatus.Active, SiteIds = siteIds, FromDate = fromDate, ToDate = toDate });
        }
    }
}
