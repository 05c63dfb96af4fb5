/*
 * Reads and writes zones, which are named groups of sites within an organisation, and the
 * zone_sites rows that map zones to incident locations, all through Dapper on a shared MySQL
 * connection. Read methods either hand a query delegate to the base ExecuteQueryAsync or open and
 * close _conn themselves around the query. Write methods take a caller-owned MySqlTransaction and
 * never open or close the connection, so the caller must open it and commit or roll back. Deletion
 * is soft: rows are set to RecordStatus.Inactive, and every read filters on the active status.
 */
using Dapper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public class ZonesRepo : BaseRepo
    {
        public ZonesRepo(MySqlConnection conn) : base(conn) { }

        public ZonesRepo(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Lists an organisation's active zones, ordered by name. The SQL aliases map snake_case
        /// columns onto ZoneDbo properties, so renaming a property means changing its alias too.
        /// </summary>
        public async Task<List<ZoneDbo>> GetZonesByOrganisationIdAsync(int orgId)
        {
            return await ExecuteQueryAsync(async (IDbConnection connection) =>
            {
                return (await connection.QueryAsync<ZoneDbo>(@"
                SELECT
                    z.id AS Id,
                    z.zone_name AS ZoneName,
                    z.description AS Description,
                    z.organisation_id AS OrganisationId,
                    z.created_on AS CreatedOn,
                    z.modified_on AS ModifiedOn,
                    z.created_by AS CreatedBy,
                    z.modified_by AS ModifiedBy,
                    z.status AS Status
                FROM zones z
                WHERE z.organisation_id = @OrgId
                  AND z.status = @Status
                ORDER BY z.zone_name ASC;",
                    new { OrgId = orgId, Status = RecordStatus.Active })
                    .ConfigureAwait(false)).ToList();
            })
            .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the distinct active sites that belong to an active zone and that the user may
        /// see. Example: accessibleSiteIds [3, 7] with zoneIds null gives sites 3 and 7, provided
        /// each is mapped to some active zone of orgId. Adding zoneIds [2] keeps only the sites
        /// mapped to zone 2.
        /// </summary>
        public async Task<List<LocationDropdownDTO>> GetSitesByZoneIdsAsync(int orgId, List<int> zoneIds, List<int> accessibleSiteIds)
        {
            // Returning here also means Dapper never has to expand an empty list for the IN
            // clause.
            if (accessibleSiteIds == null || !accessibleSiteIds.Any())
            {
                return new List<LocationDropdownDTO>(); // User can see no sites at all
            }

            // DISTINCT is needed because a site mapped to several zones would otherwise appear
            // once per zone. The joins also require zone and site to belong to the same
            // organisation as the mapping row.
            string query = @"
                SELECT DISTINCT
                    il.id AS Id,
                    il.location_name AS LocationName
                FROM zone_sites zs
                INNER JOIN zones z
                    ON z.id = zs.zone_id
                   AND z.organisation_id = zs.organisation_id
                   AND z.status = @Status
                INNER JOIN incident_locations il
                    ON il.id = zs.site_id
                   AND il.organisation_id = zs.organisation_id
                   AND il.status = @Status
                   AND il.is_active = @Status
                WHERE zs.organisation_id = @OrgId
                  AND zs.status = @Status
                  AND zs.site_id IN @AccessibleSiteIds";

            // A null or empty zoneIds adds no zone condition, so every zone of the organisation
            // counts.
            if (zoneIds != null && zoneIds.Any())
            {
                query += @"
                  AND zs.zone_id IN @ZoneIds";
            }

            query += @"
                ORDER BY il.location_name ASC;";

            return await ExecuteQueryAsync(async (IDbConnection connection) =>
            {
                return (await connection.QueryAsync<LocationDropdownDTO>(
                    query,
                    new { OrgId = orgId, ZoneIds = zoneIds, AccessibleSiteIds = accessibleSiteIds, Status = RecordStatus.Active })
                    .ConfigureAwait(false)).ToList();
            })
            .ConfigureAwait(false);
        }

        /// <summary>
        /// Reports whether an active zone in the organisation already has exactly this name.
        /// Soft-deleted zones are ignored, so their names can be reused.
        /// </summary>
        public async Task<bool> IsZoneNameDuplicateAsync(string name, int orgId)
        {
            bool isopened = false;
            try
            {
                // The flag returned by OpenConnection goes to CloseConnection in the finally
                // block, so the close step runs even when the query throws.
                isopened = OpenConnection();
                var count = await _conn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(1) FROM zones WHERE organisation_id = @OrgId AND zone_name = @Name AND status = @Status",
                    new { OrgId = orgId, Name = name, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        /// <summary>
        /// Same check as IsZoneNameDuplicateAsync, but it excludes the zone being edited. A zone
        /// that keeps its own name is therefore not reported as a duplicate.
        /// </summary>
        public async Task<bool> IsZoneNameDuplicateForUpdateAsync(string name, int orgId, int zoneId)
        {
            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                var count = await _conn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(1) FROM zones WHERE organisation_id = @OrgId AND zone_name = @Name AND id != @ZoneId AND status = @Status",
                    new { OrgId = orgId, Name = name, ZoneId = zoneId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        /// <summary>
        /// Loads one active zone with the display names of its creator and last modifier. It
        /// returns null when no active zone has this id. The LEFT JOINs keep the zone even when a
        /// user row is missing, and the name then comes back null.
        /// </summary>
        public async Task<ZoneDetailsDbo> GetZoneDetailsByIdAsync(int zoneId)
        {
            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                var query = @"SELECT z.id as Id, z.zone_name as Name, z.description as Description, 
                                       z.organisation_id as OrganisationId, z.created_by as CreatedBy, 
                                       z.modified_by as ModifiedBy, z.created_on as CreatedOn, 
                                       z.modified_on as ModifiedOn, z.status as Status,
                                       uc.display_name as CreatedByName, um.display_name as ModifiedByName
                                       FROM zones z
                                       LEFT JOIN users uc ON z.created_by = uc.id
                                       LEFT JOIN users um ON z.modified_by = um.id
                                       WHERE z.id = @ZoneId 
                                       AND z.status = @Status";
                return await _conn.QueryFirstOrDefaultAsync<ZoneDetailsDbo>(query,
                    new { ZoneId = zoneId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        /// <summary>
        /// Lists the sites mapped to one zone, skipping inactive mappings and inactive sites. The
        /// zone's own status and organisation are not checked here.
        /// </summary>
        public async Task<List<ZoneSiteDetailsDbo>> GetSitesByZoneIdAsync(int zoneId)
        {
            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                var query = @"SELECT zs.zone_id as ZoneId, 
                                       zs.site_id as SiteId, il.location_name as SiteName 
                                       FROM zone_sites zs 
                                       INNER JOIN incident_locations il ON zs.site_id = il.id 
                                       WHERE zs.zone_id = @ZoneId AND zs.status = @Status 
                                       AND il.status = @Status";

                var result = await _conn.QueryAsync<ZoneSiteDetailsDbo>(query,
                    new { ZoneId = zoneId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        /// <summary>
        /// Batch form of GetSitesByZoneIdAsync. Each row carries its ZoneId, so callers can group
        /// the sites per zone after a single query.
        /// </summary>
        public async Task<List<ZoneSiteDetailsDbo>> GetSitesDetailsByZoneIdsAsync(List<int> zoneIds)
        {
            // The early return avoids sending a query with an empty IN list.
            if (zoneIds == null || !zoneIds.Any())
                return new List<ZoneSiteDetailsDbo>();

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var sql = @"SELECT zs.zone_id as ZoneId, 
                                       zs.site_id as SiteId, il.location_name as SiteName 
                                       FROM zone_sites zs 
                                       INNER JOIN incident_locations il ON zs.site_id = il.id 
                                       WHERE zs.zone_id IN @ZoneIds AND zs.status = @Status 
                                       AND il.status = @Status";

                var result = await _conn.QueryAsync<ZoneSiteDetailsDbo>(sql,
                    new { ZoneIds = zoneIds, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds a filtered, sorted, paged zone listing and its total count. Both queries are
        /// assembled side by side from the same FROM, WHERE and filter text. The site joins are
        /// needed for the site filter and the site-name search. One zone with several sites
        /// produces several joined rows, so the data query groups by z.id and the count uses
        /// COUNT(DISTINCT z.id). Because the count has no LIMIT, TotalCount is the number of
        /// matches across all pages.
        /// </summary>
        public async Task<ZoneListResult> GetAllZonesAsync(int orgId, ZoneFilterDto filter)
        {
            bool isopened = false;
            try
            {
                var query = new StringBuilder();
                var countQuery = new StringBuilder();

                query.Append(@"
                SELECT 
                    z.id AS Id,
                    z.zone_name AS Name,
                    z.description AS Description,
                    z.organisation_id AS OrganisationId,
                    z.created_on AS CreatedOn,
                    z.modified_on AS ModifiedOn,
                    z.created_by AS CreatedBy,
                    z.modified_by AS ModifiedBy,
                    z.status AS Status,
                    uc.display_name AS CreatedByName,
                    um.display_name AS ModifiedByName
                FROM zones z
                LEFT JOIN users uc ON z.created_by = uc.id
                LEFT JOIN users um ON z.modified_by = um.id
                LEFT JOIN zone_sites zs ON z.id = zs.zone_id AND zs.status = @Status
                LEFT JOIN incident_locations il ON zs.site_id = il.id AND il.status = @Status
                WHERE z.organisation_id = @OrgId AND z.status = @Status ");

                countQuery.Append(@"
                SELECT COUNT(DISTINCT z.id)
                FROM zones z
                LEFT JOIN users uc ON z.created_by = uc.id
                LEFT JOIN users um ON z.modified_by = um.id
                LEFT JOIN zone_sites zs ON z.id = zs.zone_id AND zs.status = @Status
                LEFT JOIN incident_locations il ON zs.site_id = il.id AND il.status = @Status
                WHERE z.organisation_id = @OrgId AND z.status = @Status ");

                var parameters = new DynamicParameters();
                parameters.Add("@OrgId", orgId);
                // The literal 1 is used as the active status in every join and WHERE condition of
                // both queries.
                parameters.Add("@Status", 1);

                if (filter != null)
                {
                    // Zone/Site Logic
                    if (filter.SiteIds != null && filter.SiteIds.Any())
                    {
                        // The site ids are joined straight into the SQL text instead of being
                        // passed as a parameter. The same fragment goes to both queries so that
                        // the count matches the list.
                        var sitesIn = $" AND zs.site_id IN ({string.Join(",", filter.SiteIds)}) ";
                        query.Append(sitesIn);
                        countQuery.Append(sitesIn);
                    }

                    // Search Logic
                    if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                    {
                        // Dates are stored in UTC, so the organisation's time zone id is resolved
                        // to an offset and the search can match dates as users see them.
                        // BaseUtcOffset is the zone's standard offset and does not include
                        // daylight saving.
                        var utcOffset = TimeZoneInfo.FindSystemTimeZoneById(
                            new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId)).BaseUtcOffset;
                        // A custom TimeSpan format carries no sign, so the sign is added by hand.
                        // For example, -5 hours becomes "-" plus "05:00", and 5.5 hours becomes
                        // "+05:30".
                        var offsetStr = (utcOffset >= TimeSpan.Zero ? "+" : "-") + utcOffset.ToString(@"hh\:mm");
                        parameters.Add("@OrgTimezoneOffset", offsetStr);
                        // One search term is tested against the zone name, site name, creator and
                        // modifier names, and both dates. The dates are formatted as day, short
                        // month name and year, followed by the 12-hour time with seconds and
                        // AM/PM.
                        var searchFilter = @" AND (
                            z.zone_name LIKE @SearchTerm 
                            OR il.location_name LIKE @SearchTerm 
                            OR uc.display_name LIKE @SearchTerm
                            OR um.display_name LIKE @SearchTerm
                            OR DATE_FORMAT(CONVERT_TZ(z.created_on, '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm
                            OR DATE_FORMAT(CONVERT_TZ(z.modified_on, '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm
                        ) ";

                        query.Append(searchFilter);
                        countQuery.Append(searchFilter);
                        // The term is trimmed and wrapped in % so that LIKE matches it anywhere in
                        // the text.
                        parameters.Add("@SearchTerm", $"%{filter.SearchTerm.Trim()}%");
                    }

                    // GROUP BY has to follow all WHERE fragments, so it is appended only after the
                    // site and search filters.
                    query.Append(" GROUP BY z.id ");

                    // Sorting Logic
                    if (filter.SortingColumn != null && filter.SortingColumn.Count > 0)
                    {
                        var orderByClauses = new List<string>();
                        for (int i = 0; i < filter.SortingColumn.Count; i++)
                        {
                            var col = filter.SortingColumn[i];
                            if (string.IsNullOrWhiteSpace(col)) continue;

                            string dbCol = ReturnDBColumnNameZones(col);
                            if (!string.IsNullOrEmpty(dbCol))
                            {
                                string order = (filter.SortingOrder != null && filter.SortingOrder.Count > i &&
                                                filter.SortingOrder[i]?.ToUpper() == "DESC") ? "DESC" : "ASC";
                                orderByClauses.Add($"{dbCol} {order}");
                            }
                        }

                        // If no requested column was recognised, the listing falls back to the
                        // default name order.
                        if (orderByClauses.Any())
                            query.Append(" ORDER BY " + string.Join(", ", orderByClauses));
                        else
                            query.Append(" ORDER BY z.zone_name ASC ");
                    }
                    else
                    {
                        query.Append(" ORDER BY z.zone_name ASC ");
                    }

                    // Pagination Logic
                    if (filter.PageNumber > 0 && filter.PageSize > 0)
                    {
                        query.Append(" LIMIT @Offset, @PageSize ");
                        parameters.Add("@PageSize", filter.PageSize);
                        parameters.Add("@Offset", (filter.PageNumber - 1) * filter.PageSize);
                    }
                }
                else
                {
                    // With no filter object there is no site filter, no search and no paging, only
                    // the default grouping and name order.
                    query.Append(" GROUP BY z.id ORDER BY z.zone_name ASC ");
                }

                // Fetching Data
                isopened = OpenConnection();
                var result = new ZoneListResult();

                // 1. Get Total Count
                result.TotalCount = await _conn.ExecuteScalarAsync<int>(
                    countQuery.ToString(),
                    parameters).ConfigureAwait(false);

                // 2. Get Paginated Data
                var zones = await _conn.QueryAsync<ZoneDetailsDbo>(
                    query.ToString(),
                    parameters).ConfigureAwait(false);

                result.Zones = zones.ToList();
                return result;
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        /// <summary>
        /// Maps a case-insensitive UI column name to an SQL column expression. Only the names
        /// listed here can reach the ORDER BY text. An empty string signals an unknown or null
        /// name, and the caller treats it as "skip this column".
        /// </summary>
        private string ReturnDBColumnNameZones(string column)
        {
            switch (column?.ToLower())
            {
                case "name":
                case "zonename":
                    return "z.zone_name";
                case "description":
                    return "z.description";
                case "createdon":
                    return "z.created_on";
                case "modifiedon":
                    return "z.modified_on";
                case "createdbyname":
                    return "uc.display_name"; // Created By User
                case "modifiedbyname":
                    return "um.display_name"; // Modified By User
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Inserts a zone within the caller's transaction and returns the new id. LAST_INSERT_ID()
        /// runs in the same command batch, on the same connection that did the insert.
        /// </summary>
        public async Task<int> CreateZoneRecordAsync(ZoneDetailsDbo zone, MySqlTransaction transaction)
        {
            const string insertZone =
                @"INSERT INTO zones (zone_name, description, 
                                  organisation_id, created_by, modified_by, created_on, 
                                  modified_on, status) 
                                  VALUES (@Name, @Description, @OrganisationId, @CreatedBy, 
                                  @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);
                                   SELECT LAST_INSERT_ID();";

            // Sets Status on the caller's object before insertion, so any status the caller set is
            // overwritten, and the object reflects the stored value afterwards.
            zone.Status = RecordStatus.Active;

            return await _conn.ExecuteScalarAsync<int>(insertZone, zone, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Changes only the name, description and modification stamp. Status, creator and
        /// organisation stay as they are. The organisation_id condition limits the update to a zone
        /// of the given organisation, and the method returns false when no row matched.
        /// </summary>
        public async Task<bool> UpdateZoneAsync(ZoneDetailsDbo zone, MySqlTransaction transaction)
        {
            var updateQuery = @"UPDATE zones SET zone_name = @Name, 
                                description = @Description, 
                                modified_by = @ModifiedBy, modified_on = @ModifiedOn 
                                WHERE id = @Id 
                                AND organisation_id = @OrganisationId";
            var rowsaffected = await _conn.ExecuteAsync(updateQuery, zone, transaction).ConfigureAwait(false);
            return rowsaffected > 0;
        }

        /// <summary>
        /// Adds one zone_sites row per site id, all sharing the zone, organisation and creator from
        /// mapping. Dapper runs the statement once per element of the sequence. An empty siteIds
        /// list writes nothing, and a null list throws from Select.
        /// </summary>
        public async Task InsertZoneSiteMappingsAsync(ZoneSiteDbo mapping, List<int> siteIds, MySqlTransaction transaction)
        {
            var mappings = siteIds.Select(siteId => new
            {
                mapping.ZoneId,
                SiteId = siteId,
                mapping.OrganisationId,
                mapping.CreatedBy,
                mapping.CreatedOn,
                Status = (int)RecordStatus.Active
            });
            // When a row collides with an existing key, it is reactivated and restamped instead of
            // failing. Together with SoftDeleteZoneSiteMappingsAsync in one transaction, this can
            // restore earlier mappings rather than duplicating them. On a fresh insert, the
            // creator and time also fill the modified columns.
            var insertMapping = @"INSERT INTO zone_sites (zone_id, site_id, organisation_id,
                                 created_by, modified_by, created_on, modified_on, status) 
                                 VALUES (@ZoneId, @SiteId, @OrganisationId, @CreatedBy, 
                                 @CreatedBy, @CreatedOn, @CreatedOn, @Status)
                                 ON DUPLICATE KEY UPDATE 
                                 status = VALUES(status), 
                                 modified_by = VALUES(modified_by), 
                                 modified_on = VALUES(modified_on)";

            await _conn.ExecuteAsync(insertMapping, mappings, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Deactivates all active mappings of a zone within the caller's transaction, stamping them
        /// with the server's UTC time. Rows that are already inactive are left untouched, so their
        /// earlier modification stamps stay intact.
        /// </summary>
        public async Task SoftDeleteZoneSiteMappingsAsync(int zoneId, int modifiedBy, MySqlTransaction transaction)
        {
            const string sql = "UPDATE zone_sites SET status = @Status, " +
                                "modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP() " +
                                "WHERE zone_id = @ZoneId AND status = @ActiveStatus";

            await _conn.ExecuteAsync(sql, new
            {
                ZoneId = zoneId,
                ModifiedBy = modifiedBy,
                Status = (int)RecordStatus.Inactive,
                ActiveStatus = (int)RecordStatus.Active
            }, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Marks a zone inactive by id alone, whatever its current status or organisation. It
        /// returns true when a row matched. The zone's site mappings are not changed here.
        /// </summary>
        public async Task<bool> SoftDeleteZoneByIdAsync(int zoneId, int modifiedBy, MySqlTransaction transaction)
        {
            const string sql = "UPDATE zones SET status = @Status, " +
                                "modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP() " +
                                "WHERE id = @ZoneId";

            var rows = await _conn.ExecuteAsync(sql, new
            {
                ZoneId = zoneId,
                ModifiedBy = modifiedBy,
                Status = (int)RecordStatus.Inactive
            }, transaction).ConfigureAwait(false);

            return rows > 0;
        }
    }
}
