using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// Ids of the users linked (user_companies) to any of the filter's companies in any of its
        /// organisations.
        /// </summary>
        public List<int> GetUserIdsByCompanyIds(IncidentsFilter filter)
        {
            if (filter?.CompanyId == null || !filter.CompanyId.Any() || filter.OrgId == null || !filter.OrgId.Any())
            {
                return new List<int>();
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<int>(@"SELECT DISTINCT user_id FROM user_companies
                                          WHERE organisation_id IN @OrgIds AND ptw_company_id IN @CompanyIds AND user_id IS NOT NULL",
                    new { OrgIds = filter.OrgId, CompanyIds = filter.CompanyId }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Number of the organisation's active tickets created in the period (either end may be
        /// null) in one of the given statuses, narrowed to the given sites and divisions where
        /// those lists are not empty, and with filterByCompanyId to tickets reported by userIds.
        /// </summary>
        public int GetIncidentPendingWithCountForCurrentUser(int orgId, int currentUserId, DateTime? fromDate, DateTime? toDate,
            List<int> siteIds, List<int> divisionIds, List<int> statusIds, List<int> userIds, bool filterByCompanyId)
        {
            if (statusIds == null || !statusIds.Any() || (filterByCompanyId && (userIds == null || !userIds.Any())))
            {
                return 0;
            }
            var sql = new StringBuilder(@"SELECT COUNT(DISTINCT i.id) FROM incidents i
                                          WHERE i.organisation_id = @OrgId AND i.status = @Status AND i.incident_status_id IN @StatusIds");
            if (fromDate.HasValue)
                sql.Append(" AND i.created >= @FromDate");
            if (toDate.HasValue)
                sql.Append(" AND i.created <= @ToDate");
            if (siteIds != null && siteIds.Any())
                sql.Append(" AND i.location_id IN @SiteIds");
            if (divisionIds != null && divisionIds.Any())
                sql.Append(" AND i.division_id IN @DivisionIds");
            if (filterByCompanyId)
                sql.Append(" AND i.owner_id IN @UserIds");

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql.ToString(), new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    StatusIds = statusIds,
                    FromDate = fromDate,
                    ToDate = toDate,
                    SiteIds = siteIds,
                    DivisionIds = divisionIds,
                    UserIds = userIds
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
