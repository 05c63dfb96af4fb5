/*
 * Builds one summary row per user, listing in name order the active sites of an organisation that
 * the user is linked to through incident_sites, optionally narrowed to chosen sites.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// Each given user's active sites (only the given ones, when any) as one comma-separated
        /// list of site names.
        /// </summary>
        public List<UserSiteSummaryDTO> GetUserAccessibleLocations(int orgId, List<int> userIds, List<int> siteIds)
        {
            // An empty IN list matches nothing, so this returns before any connection is opened.
            if (userIds == null || userIds.Count == 0)
                return new List<UserSiteSummaryDTO>();

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // When siteIds is null or empty, AllSites is true and the OR skips the site test;
                // the placeholder list {0} only keeps IN from expanding an empty list. Example:
                // siteIds [3, 7] sets AllSites false and keeps sites 3 and 7 only. A user with no
                // matching site gets no row at all.
                return _conn.Query<UserSiteSummaryDTO>(@"SELECT i.user_id AS UserId, GROUP_CONCAT(DISTINCT l.location_name ORDER BY l.location_name SEPARATOR ', ') AS LocationNames
                                                         FROM incident_sites i
                                                         JOIN incident_locations l ON l.id = i.incident_location_id AND l.status = @Status
                                                         WHERE l.organisation_id = @OrgId AND i.user_id IN @UserIds
                                                           AND (@AllSites OR i.incident_location_id IN @SiteIds)
                                                         GROUP BY i.user_id;",
                    new { OrgId = orgId, UserIds = userIds, AllSites = siteIds == null || siteIds.Count == 0, SiteIds = siteIds != null && siteIds.Count > 0 ? siteIds : new List<int> { 0 }, Status = RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
