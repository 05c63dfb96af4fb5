/*
 * Builds and runs aggregate SQL queries over active inspections to produce dashboard counts, using
 * Dapper on the shared `_conn` connection. Each method follows the same pattern: start a base
 * SELECT in a `StringBuilder`, append one `AND` clause for each optional filter that is present,
 * build an anonymous parameter object, then run the query. Between those two steps it calls
 * `OpenConnection` and keeps the returned flag, and `CloseConnection` receives that flag in a
 * `finally` block. The static sort map turns sort keys into SQL column expressions.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.DAL.Repositories
{
	public partial class InspectionsRepo : BaseRepo
	{
		/// <summary>
		/// Returns one row per inspection status, holding the status name, its position and how
		/// many active inspections in the organisation have it. The join also requires the status
		/// row to belong to the same organisation and to be active, so inspections whose status
		/// fails either test are left out of every group.
		/// </summary>
		public async Task<List<InspectionStatusGroupCountDTO>> GetInspectionStatusCount(
	   int orgId,
	   InspectionFilterDBO filter)
		{
			bool isOpened = false;
			try
			{
				var sql = new StringBuilder(@"
                                SELECT
                                    s.name AS Status,
                                    s.position AS StatusPosition,
                                    COUNT(*) AS Count
                                FROM inspections AS i
                                INNER JOIN inspection_statuses AS s
                                    ON s.id = i.inspection_status_id
                                   AND s.organisation_id = i.organisation_id
                                   AND s.status = @Status
                                WHERE i.organisation_id = @OrgId
                                  AND i.status = @Status");

				// A null or empty list adds no clause, so that filter is not applied at all rather
				// than matching nothing; Dapper expands `IN @SiteId` into one parameter per list
				// element.
				if (filter.SiteId != null && filter.SiteId.Any())
				{
					sql.Append(" AND i.site_id IN @SiteId");
				}

				// Both date bounds are inclusive, and each bound is applied on its own, so a
				// filter can be open-ended on either side.
				if (filter.FromDate.HasValue)
				{
					sql.Append(" AND i.created_on >= @FromDate");
				}

				if (filter.ToDate.HasValue)
				{
					sql.Append(" AND i.created_on <= @ToDate");
				}

				if (filter.InspectionTypeId != null && filter.InspectionTypeId.Any())
				{
					sql.Append(" AND i.inspection_type_id IN @InspectionTypeId");
				}

				if (filter.DepartmentId != null && filter.DepartmentId.Any())
				{
					sql.Append(" AND i.department_id IN @DepartmentId");
				}

				if (filter.CompanyId != null && filter.CompanyId.Any())
				{
					sql.Append(" AND i.company_id IN @CompanyId");
				}

				if (filter.InspectionStatusId != null && filter.InspectionStatusId.Any())
				{
					sql.Append(" AND i.inspection_status_id IN @InspectionStatusId");
				}

				// Grouping uses both name and position, so two status rows with the same name but
				// different positions come back as separate groups.
				sql.Append(" GROUP BY s.name, s.position;");

				// Every filter value is supplied even when its clause was not appended. Status is
				// cast to int so the comparison uses the enum's numeric value.
				var parameters = new
				{
					OrgId = orgId,
					filter.SiteId,
					filter.FromDate,
					filter.ToDate,
					filter.InspectionTypeId,
					filter.DepartmentId,
					filter.CompanyId,
					filter.InspectionStatusId,
					Status = (int)RecordStatus.Active
				};

				// `isOpened` starts false and is only set here, so a failure while building the
				// query still reaches `CloseConnection` with false.
				isOpened = OpenConnection();
				var result = await _conn.QueryAsync<InspectionStatusGroupCountDTO>(sql.ToString(), parameters);
				return result.ToList();
			}
			finally
			{
				CloseConnection(isOpened);
			}
		}
		/// <summary>
		/// Keys are matched ignoring case, and both "DueDate" and "Due date" resolve to the same
		/// column. The values use table aliases such as `ins`, `it`, `pc` and `prj`, so any query
		/// sorting by them must join its tables under exactly these aliases.
		/// </summary>
		private static readonly Dictionary<string, string> InspectionSortColumnMap =
	   new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		   {
		{ "InspectionUid", "i.uid" },
		{ "InspectionName", "i.name" },

		{ "InspectionStatus", "ins.name" },
		{ "InspectionType", "it.inspection_type" },
		{ "DepartmentName", "d.name" },
		{ "SiteName", "s.location_name" },

		{ "CreatedOn", "i.created_on" },
		{ "ModifiedOn", "i.modified_on" },

		{ "RaisedByName", "u.display_name" },
		{ "SaveStatus", "i.save_status" },

		{ "CompanyName", "pc.company_name" },

		{ "AssetName", "a.name" },
		{ "AssetTypeName", "at.asset_type" },

		{ "DueDate", "i.due_date" },
		{ "Due date", "i.due_date" },

		{ "NextDueDate", @"
        CASE
            WHEN i.frequency = 'Daily'      
                THEN DATE_ADD(i.created_on, INTERVAL 1 DAY)
            WHEN i.frequency = 'Weekly'     
                THEN DATE_ADD(i.created_on, INTERVAL 7 DAY)
            WHEN i.frequency = 'Monthly'    
                THEN DATE_ADD(i.created_on, INTERVAL 1 MONTH)
            WHEN i.frequency = 'Quarterly'  
                THEN DATE_ADD(i.created_on, INTERVAL 3 MONTH)
            WHEN i.frequency = 'HalfYearly' 
                THEN DATE_ADD(i.created_on, INTERVAL 6 MONTH)
            WHEN i.frequency = 'Yearly'     
                THEN DATE_ADD(i.created_on, INTERVAL 1 YEAR)
            ELSE NULL
        END" },

		{ "UniqueAssetId", "a.unique_asset_id" },
		{ "AreaName", "ar.area_name" },
		{ "ProjectName", "prj.project_name" }
		   };

		/// <summary>
		/// Counts one site's active inspections by status name in a single row: 'Planned' goes to
		/// PlannedInspections, 'Verify' to CompletedInspections and 'Draft' to PendingInspections.
		/// Any other status name adds to none of the three sums. Here the status join is on id
		/// alone.
		/// </summary>
		public async Task<InspectionDashboardCountsDTO> GetInspectionDashboardCounts(
   int siteId,
   int orgId,
   DashboardCountFilters filter)
		{
			bool isOpened = false;
			try
			{
				var sql = new StringBuilder(@"
                                                SELECT
                                                    SUM(CASE WHEN s.name = 'Planned' THEN 1 ELSE 0 END) AS PlannedInspections,
                                                    SUM(CASE WHEN s.name = 'Verify' THEN 1 ELSE 0 END) AS CompletedInspections,
                                                    SUM(CASE WHEN s.name = 'Draft' THEN 1 ELSE 0 END) AS PendingInspections
                                                FROM inspections i
                                                INNER JOIN inspection_statuses s ON i.inspection_status_id = s.id
                                                WHERE i.status = @Status
                                                  AND i.organisation_id = @OrgId
                                                  AND i.site_id = @SiteId");

				// `filter` may be null, and the null-conditional operator then skips both date
				// clauses and passes null dates.
				if (filter?.FromDate != null)
					sql.Append(" AND i.created_on >= @FromDate");

				if (filter?.ToDate != null)
					sql.Append(" AND i.created_on <= @ToDate");

				var parameters = new
				{
					SiteId = siteId,
					OrgId = orgId,
					FromDate = filter?.FromDate,
					ToDate = filter?.ToDate,
					Status = RecordStatus.Active
				};
				isOpened = OpenConnection();
				// An aggregate query with no GROUP BY always returns one row; when no inspections
				// match, each SUM is NULL rather than 0.
				return await _conn.QueryFirstOrDefaultAsync<InspectionDashboardCountsDTO>(sql.ToString(), parameters);
			}
			finally
			{
				CloseConnection(isOpened);
			}
		}
		/// <summary>
		/// Uses the same three status sums, but counts only inspections created by `userId` in the
		/// organisation, optionally narrowed to a list of sites and to a creation-date range.
		/// </summary>
		public async Task<InspectionDashboardCountsDTO> GetInspectionDashboardCountsRaised(
    int userId,
    int orgId,
    MultiDashboardCountFilters filter)
		{
			bool isOpened = false;
			try
			{
				var sql = new StringBuilder(@"
                                                SELECT
                                                    SUM(CASE WHEN s.name = 'Planned' THEN 1 ELSE 0 END) AS PlannedInspections,
                                                    SUM(CASE WHEN s.name = 'Verify' THEN 1 ELSE 0 END) AS CompletedInspections,
                                                    SUM(CASE WHEN s.name = 'Draft' THEN 1 ELSE 0 END) AS PendingInspections
                                                FROM inspections i
                                                INNER JOIN inspection_statuses s ON i.inspection_status_id = s.id
                                                WHERE i.status = @Status
                                                  AND i.organisation_id = @OrgId
                                                  AND i.created_by = @UserId");

				// The list is checked for null and for emptiness, so a missing or empty site list
				// means all sites.
				if (filter?.SiteIds != null && filter.SiteIds.Any())
				{
					sql.Append(" AND i.site_id IN @SiteIds");
				}

				if (filter?.FromDate != null)
					sql.Append(" AND i.created_on >= @FromDate");

				if (filter?.ToDate != null)
					sql.Append(" AND i.created_on <= @ToDate");

				var parameters = new
				{
					UserId = userId,
					SiteIds = filter?.SiteIds,
					OrgId = orgId,
					FromDate = filter?.FromDate,
					ToDate = filter?.ToDate,
					Status = RecordStatus.Active
				};
				isOpened = OpenConnection();
				return await _conn.QueryFirstOrDefaultAsync<InspectionDashboardCountsDTO>(sql.ToString(), parameters);
			}
			finally
			{
				CloseConnection(isOpened);
			}
		}
		/// <summary>
		/// Returns one row per site that has at least one matching inspection, with the site name
		/// and the same three status sums. The inner join to `incident_locations` drops inspections
		/// whose site id has no row there.
		/// </summary>
		public async Task<List<MultiSiteInspectionDashboardCountsDTO>> GetMultiSiteInspectionDashboardCounts(
   int orgId,
   MultiDashboardCountFilters filter)
		{
			bool isOpened = false;
			try
			{
				var sql = new StringBuilder(@"
                        SELECT 
                            i.site_id AS SiteId,
                            l.location_name AS SiteName,
                            SUM(CASE WHEN s.name = 'Planned' THEN 1 ELSE 0 END) AS PlannedInspections,
                            SUM(CASE WHEN s.name = 'Verify' THEN 1 ELSE 0 END) AS CompletedInspections,
                            SUM(CASE WHEN s.name = 'Draft' THEN 1 ELSE 0 END) AS PendingInspections
                        FROM inspections i
                        INNER JOIN inspection_statuses s ON i.inspection_status_id = s.id
                        INNER JOIN incident_locations l ON i.site_id = l.id
                        WHERE i.status = @Status
                          AND i.organisation_id = @OrgId");

				// Conditional filters
				if (filter?.SiteIds != null && filter.SiteIds.Any())
				{
					sql.Append(" AND i.site_id IN @SiteIds");
				}

				if (filter?.FromDate != null)
					sql.Append(" AND i.created_on >= @FromDate");

				if (filter?.ToDate != null)
					sql.Append(" AND i.created_on <= @ToDate");

				// The grouping includes `location_name` as well as the id, because the SELECT
				// returns the name for each site.
				sql.Append(" GROUP BY i.site_id, l.location_name");
				var parameters = new
				{
					SiteIds = filter?.SiteIds,
					OrgId = orgId,
					FromDate = filter?.FromDate,
					ToDate = filter?.ToDate,
					Status = RecordStatus.Active
				};
				isOpened = OpenConnection();
				// Dapper's multi-mapping splits each row at the `PlannedInspections` column.
				// SiteId and SiteName fill the site object, and the three sums fill a separate
				// counts object, which the lambda attaches to `site.Counts`. Renaming that alias
				// or moving it ahead of the site columns would break the split.
				var result = await _conn.QueryAsync<MultiSiteInspectionDashboardCountsDTO, InspectionDashboardCountsDTO, MultiSiteInspectionDashboardCountsDTO>(
		sql.ToString(),
		(site, counts) =>
		{
			site.Counts = counts;
			return site;
		},
		parameters,
		splitOn: "PlannedInspections"
	);

				return result.ToList();
			}
			finally
			{
				// This runs whether the query succeeds or throws.
				CloseConnection(isOpened);
			}
		}

	}
}
