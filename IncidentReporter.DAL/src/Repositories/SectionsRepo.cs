/*
 * Provides Dapper-based reads and writes for organisation sections and their links to sites
 * (incident locations) and departments, treating rows as live only while their status equals
 * RecordStatus.Active. Read methods open the shared connection themselves and hand the result of
 * OpenConnection to CloseConnection in a finally block. Write methods never open the connection;
 * they run on the caller's connection inside the caller's MySqlTransaction, so the caller must
 * have opened both first. A typical save inserts or updates the section row, soft-deletes its
 * existing site and department links, then inserts the new link sets. The batch lookups fetch
 * links for many sections in one query each, alongside the paged GetAllSectionsAsync list.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Row statuses are stored as the integer value of RecordStatus, so every query casts the enum
    /// to int before binding it.
    /// </summary>
    public class SectionsRepo : BaseRepo
    {
        public SectionsRepo(MySqlConnection conn) : base(conn) { }

        public SectionsRepo(string connectionString) : base(connectionString) { }


        public async Task<bool> IsSectionNameDuplicateAsync(string name, int orgId)
        {
            // Starts as false so that if OpenConnection throws, the finally block still passes a
            // defined flag to CloseConnection.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only active rows are counted, so a name held only by soft-deleted sections is
                // free to reuse; the match is limited to one organisation.
                int count = await _conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM organisation_sections WHERE organisation_id = @OrgId AND name = @Name AND status = @Status",
                    new { OrgId = orgId, Name = name, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<bool> IsSectionNameDuplicateForUpdateAsync(string name, int orgId, int sectionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Same check as IsSectionNameDuplicateAsync, but the id != @SectionId term leaves
                // out the section being edited, so saving it under its current name does not count
                // as a clash.
                int count = await _conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM organisation_sections WHERE organisation_id = @OrgId AND name = @Name AND id != @SectionId AND status = @Status",
                    new { OrgId = orgId, Name = name, SectionId = sectionId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<SectionDetailsDbo> GetSectionDetailsByIdAsync(int sectionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // QueryFirstOrDefaultAsync yields null when the id does not exist or the section
                // is no longer active; callers must handle that null.
                return await _conn.QueryFirstOrDefaultAsync<SectionDetailsDbo>(
                    @"SELECT id as Id, name as Name, description as Description, 
                                       organisation_id as OrganisationId, created_by as CreatedBy, 
                                       modified_by as ModifiedBy, created_on as CreatedOn, 
                                       modified_on as ModifiedOn, status as Status 
                                       FROM organisation_sections WHERE id = @SectionId 
                                       AND status = @Status",
                    new { SectionId = sectionId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<SectionSiteDetailsDbo>> GetSitesBySectionIdAsync(int sectionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The inner join with both status checks returns a link only when the mapping row
                // and the incident location are each active; a deactivated location drops out even
                // if its link is still active.
                IEnumerable<SectionSiteDetailsDbo> result = await _conn.QueryAsync<SectionSiteDetailsDbo>(
                    @"SELECT ss.section_id as SectionId, 
                                       ss.site_id as SiteId, il.location_name as SiteName 
                                       FROM section_sites ss 
                                       INNER JOIN incident_locations il ON ss.site_id = il.id 
                                       WHERE ss.section_id = @SectionId AND ss.status = @Status 
                                       AND il.status = @Status",
                    new { SectionId = sectionId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<SectionDepartmentDetailsDbo>> GetDepartmentsBySectionIdAsync(int sectionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Same shape as the site lookup: both the section_departments link and the
                // department must be active for a row to appear.
                IEnumerable<SectionDepartmentDetailsDbo> result = await _conn.QueryAsync<SectionDepartmentDetailsDbo>(
                    @"SELECT sd.section_id as SectionId, 
                                       sd.department_id as DepartmentId, d.name as DepartmentName 
                                       FROM section_departments sd 
                                       INNER JOIN departments d ON sd.department_id = d.id 
                                       WHERE sd.section_id = @SectionId AND sd.status = @Status 
                                       AND d.status = @Status",
                    new { SectionId = sectionId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Batch fetch sites for multiple sections - eliminates N+1 query problem
        /// </summary>
        public async Task<List<SectionSiteDetailsDbo>> GetSitesBySectionIdsAsync(List<int> sectionIds)
        {
            // Returns before opening the connection, so a null or empty id list costs no query and
            // never produces an empty IN list.
            if (sectionIds == null || !sectionIds.Any())
            {
                return new List<SectionSiteDetailsDbo>();
            }

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Dapper expands IN @SectionIds into one parameter per list element, e.g. [4, 7]
                // becomes IN (@SectionIds1, @SectionIds2); the rows of all sections come back in
                // one flat list for the caller to group by SectionId.
                IEnumerable<SectionSiteDetailsDbo> result = await _conn.QueryAsync<SectionSiteDetailsDbo>(
                    @"SELECT ss.section_id as SectionId, 
                                       ss.site_id as SiteId, il.location_name as SiteName 
                                       FROM section_sites ss 
                                       INNER JOIN incident_locations il ON ss.site_id = il.id 
                                       WHERE ss.section_id IN @SectionIds AND ss.status = @Status 
                                       AND il.status = @Status",
                    new { SectionIds = sectionIds, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Batch fetch departments for multiple sections - eliminates N+1 query problem
        /// </summary>
        public async Task<List<SectionDepartmentDetailsDbo>> GetDepartmentsBySectionIdsAsync(List<int> sectionIds)
        {
            // Same early return as the site batch: no ids gives an empty list and no database
            // call.
            if (sectionIds == null || !sectionIds.Any())
            {
                return new List<SectionDepartmentDetailsDbo>();
            }

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // One query covers every requested section; each row carries its SectionId so the
                // caller can split the list per section.
                IEnumerable<SectionDepartmentDetailsDbo> result = await _conn.QueryAsync<SectionDepartmentDetailsDbo>(
                    @"SELECT sd.section_id as SectionId, 
                                       sd.department_id as DepartmentId, d.name as DepartmentName 
                                       FROM section_departments sd 
                                       INNER JOIN departments d ON sd.department_id = d.id 
                                       WHERE sd.section_id IN @SectionIds AND sd.status = @Status 
                                       AND d.status = @Status",
                    new { SectionIds = sectionIds, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds a page query and a matching count query side by side, appending each filter to
        /// both so TotalCount counts the same set the page is drawn from. The left joins add one
        /// row per site and department combination, which the page query collapses with GROUP BY
        /// s.id and the count query handles with COUNT(DISTINCT s.id). Both queries share one
        /// DynamicParameters set.
        /// </summary>
        public async Task<SectionListResult> GetAllSectionsAsync(int orgId, SectionFilterDto filter)
        {
            bool isOpened = false;
            try
            {
                StringBuilder query = new StringBuilder();
                StringBuilder countQuery = new StringBuilder();
                // The joins exist so filters and search can test site and department columns; no
                // joined column is selected, so each result row describes one section only.
                query.Append(
                    @"
                SELECT 
                    s.id AS Id,
                    s.name AS Name,
                    s.description AS Description,
                    s.organisation_id AS OrganisationId,
                    s.created_on AS CreatedOn,
                    s.modified_on AS ModifiedOn,
                    s.created_by AS CreatedBy,
                    s.modified_by AS ModifiedBy,
                    s.status AS Status
                FROM organisation_sections s
                LEFT JOIN section_sites ss ON s.id = ss.section_id AND ss.status = @Status
                LEFT JOIN incident_locations il ON ss.site_id = il.id AND il.status = @Status
                LEFT JOIN section_departments sd ON s.id = sd.section_id AND sd.status = @Status
                LEFT JOIN departments d ON sd.department_id = d.id AND d.status = @Status
                WHERE s.organisation_id = @OrgId AND s.status = @Status ");

                countQuery.Append(
                    @"
                SELECT COUNT(DISTINCT s.id)
                FROM organisation_sections s
                LEFT JOIN section_sites ss ON s.id = ss.section_id AND ss.status = @Status
                LEFT JOIN incident_locations il ON ss.site_id = il.id AND il.status = @Status
                LEFT JOIN section_departments sd ON s.id = sd.section_id AND sd.status = @Status
                LEFT JOIN departments d ON sd.department_id = d.id AND d.status = @Status
                WHERE s.organisation_id = @OrgId AND s.status = @Status ");

                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@OrgId", orgId);
                parameters.Add("@Status", (int)RecordStatus.Active);

                if (filter != null)
                {
                    // Apply site filter
                    if (filter.SiteIds != null && filter.SiteIds.Any())
                    {
                        // Ids are joined straight into the SQL text, e.g. SiteIds [3, 9] gives "
                        // AND ss.site_id IN (3,9) "; because the condition is on the joined row, a
                        // section is kept only when it has an active link to one of those sites.
                        string siteFilter = " AND ss.site_id IN (" + string.Join(",", filter.SiteIds) + ") ";
                        query.Append(siteFilter);
                        countQuery.Append(siteFilter);
                    }

                    // Apply department filter
                    if (filter.DepartmentIds != null && filter.DepartmentIds.Any())
                    {
                        // Built the same way as the site filter: DepartmentIds [2] gives " AND
                        // sd.department_id IN (2) ", keeping only sections with a matching active
                        // department link.
                        string deptFilter = " AND sd.department_id IN (" + string.Join(",", filter.DepartmentIds) + ") ";
                        query.Append(deptFilter);
                        countQuery.Append(deptFilter);
                    }

                    // Apply search filter
                    if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                    {
                        // Looks up the organisation's time zone id through OrganisationRepo on
                        // this same connection and takes its base UTC offset, which does not shift
                        // for daylight saving. This runs while the query text is built, before
                        // this method calls OpenConnection.
                        TimeSpan offset = TimeZoneInfo.FindSystemTimeZoneById(new OrganisationRepo(this._conn).GetTimeZoneByOrgId(orgId)).BaseUtcOffset;
                        // TimeSpan's hh\:mm format drops the sign, so it is added by hand: an
                        // offset of -5 hours formats as "05:00" and becomes "-05:00", while +5:30
                        // becomes "+05:30".
                        string offStr = (offset >= TimeSpan.Zero ? "+" : "-") + offset.ToString(@"hh\:mm");
                        parameters.Add("@OrgTimezoneOffset", offStr);

                        // The term is matched against the section name, any joined site or
                        // department name, and the created and modified timestamps converted from
                        // UTC to the organisation's offset and rendered as day, abbreviated month,
                        // year and 12-hour time, so a user can search by the date text they see.
                        string tzFormattedDate = " AND (\r\n                            s.name LIKE @SearchTerm \r\n                            OR il.location_name LIKE @SearchTerm \r\n                            OR d.name LIKE @SearchTerm\r\n                            OR DATE_FORMAT(CONVERT_TZ(s.created_on, '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm\r\n                            OR DATE_FORMAT(CONVERT_TZ(s.modified_on, '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm\r\n                        ) ";
                        query.Append(tzFormattedDate);
                        countQuery.Append(tzFormattedDate);
                        // Trimmed and wrapped in % so LIKE finds the term anywhere in a value; "
                        // north " becomes "%north%".
                        parameters.Add("@SearchTerm", "%" + filter.SearchTerm.Trim() + "%");
                    }

                    // Group by and order
                    query.Append(" GROUP BY s.id ");

                    if (filter.SortingColumn != null && filter.SortingColumn.Count > 0)
                    {
                        List<string> sortClauses = new List<string>();

                        // Each sort column is paired with SortingOrder at the same index; columns
                        // that are blank or not in the column map are skipped rather than failing
                        // the query.
                        for (int i = 0; i < filter.SortingColumn.Count; i++)
                        {
                            string sortColumn = filter.SortingColumn[i];
                            if (string.IsNullOrWhiteSpace(sortColumn)) continue;

                            string dbColumn = ReturnDBColumnNameSections(sortColumn);
                            if (!string.IsNullOrEmpty(dbColumn))
                            {
                                // Only "DESC" in any case gives descending; a missing, null or
                                // other value gives ASC. SortingColumn ["createdon", "name"] with
                                // SortingOrder ["desc"] yields "s.created_on DESC, s.name ASC".
                                string sortOrder = filter.SortingOrder != null &&
                                                  filter.SortingOrder.Count > i &&
                                                  filter.SortingOrder[i]?.ToUpper() == "DESC" ? "DESC" : "ASC";
                                sortClauses.Add(dbColumn + " " + sortOrder);
                            }
                        }

                        if (sortClauses.Any())
                        {
                            query.Append(" ORDER BY " + string.Join(", ", sortClauses));
                        }
                        else
                        {
                            // Reached when every requested column was skipped, so the list still
                            // comes back in name order instead of an unspecified order.
                            query.Append(" ORDER BY s.name ASC ");
                        }
                    }
                    else
                    {
                        query.Append(" ORDER BY s.name ASC ");
                    }

                    // Pagination
                    if (filter.PageNumber > 0 && filter.PageSize > 0)
                    {
                        query.Append(" LIMIT @Offset, @PageSize ");
                        parameters.Add("@PageSize", filter.PageSize);
                        // PageNumber is 1-based: page 3 with PageSize 20 gives offset 40, so rows
                        // 41 to 60 are returned.
                        parameters.Add("@Offset", (filter.PageNumber - 1) * filter.PageSize);
                    }
                }
                else
                {
                    // With no filter there is no search, paging or custom sort: all active
                    // sections of the organisation, in name order.
                    query.Append(" GROUP BY s.id ORDER BY s.name ASC ");
                }

                isOpened = OpenConnection();
                SectionListResult result = new SectionListResult();

                // Execute count query
                result.TotalCount = await _conn.ExecuteScalarAsync<int>(countQuery.ToString(), parameters).ConfigureAwait(false);

                // Execute main query
                IEnumerable<SectionDetailsDbo> sections = await _conn.QueryAsync<SectionDetailsDbo>(query.ToString(), parameters).ConfigureAwait(false);
                result.Sections = sections.ToList();

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps a client sort key, in any case, to a column of the sections alias; only these four
        /// keys can reach ORDER BY, and any other key, or null, returns an empty string that
        /// GetAllSectionsAsync skips.
        /// </summary>
        private string ReturnDBColumnNameSections(string column)
        {
            switch (column?.ToLower())
            {
                case "name":
                    return "s.name";

                case "description":
                    return "s.description";

                case "createdon":
                    return "s.created_on";

                case "modifiedon":
                    return "s.modified_on";

                default:
                    return string.Empty;
            }
        }


        /// <summary>
        /// Forces Status to Active on the caller's object before inserting, so the passed value is
        /// overwritten. The INSERT and SELECT LAST_INSERT_ID() run as one command on the
        /// transaction's connection, and ExecuteScalarAsync returns the new section id for use when
        /// inserting the link rows.
        /// </summary>
        public async Task<int> CreateSectionRecordAsync(SectionDetailsDbo section, MySqlTransaction transaction)
        {
            section.Status = RecordStatus.Active;
            return await _conn.ExecuteScalarAsync<int>(
                @"INSERT INTO organisation_sections (name, description, 
                                  organisation_id, created_by, modified_by, created_on, 
                                  modified_on, status) 
                                  VALUES (@Name, @Description, @OrganisationId, @CreatedBy, 
                                  @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);
                                   SELECT LAST_INSERT_ID();",
                section, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Changes only name, description and the modified fields; status, creator and created time
        /// stay as they are. The organisation_id condition means a section id belonging to another
        /// organisation updates nothing and the method returns false.
        /// </summary>
        public async Task<bool> UpdateSectionAsync(SectionDetailsDbo section, MySqlTransaction transaction)
        {
            return await _conn.ExecuteAsync(
                @"UPDATE organisation_sections SET name = @Name, 
                                description = @Description, 
                                modified_by = @ModifiedBy, modified_on = @ModifiedOn 
                                WHERE id = @Id 
                                AND organisation_id = @OrganisationId",
                section, transaction).ConfigureAwait(false) > 0;
        }

        public async Task InsertSectionSiteMappingsAsync(SectionSiteDbo mapping, List<int> siteIds, MySqlTransaction transaction)
        {
            // The projection is lazy and holds only the anonymous objects; each site id gets its
            // own row that shares the section, organisation, creator and timestamp taken from the
            // mapping template.
            var mappings = siteIds.Select(siteId => new
            {
                SectionId = mapping.SectionId,
                SiteId = siteId,
                OrganisationId = mapping.OrganisationId,
                CreatedBy = mapping.CreatedBy,
                CreatedOn = mapping.CreatedOn,
                Status = (int)RecordStatus.Active
            });

            // Given a sequence, Dapper runs the INSERT once per element, so an empty siteIds list
            // inserts nothing. modified_by and modified_on are filled from the created values, so
            // a fresh link starts with matching created and modified fields.
            await _conn.ExecuteAsync(
                @"INSERT INTO section_sites (section_id, site_id, organisation_id,
                                 created_by, modified_by, created_on, modified_on, status) 
                                 VALUES (@SectionId, @SiteId, @OrganisationId, @CreatedBy, 
                                 @CreatedBy, @CreatedOn, @CreatedOn, @Status)",
                mappings, transaction).ConfigureAwait(false);
        }

        public async Task InsertSectionDepartmentMappingsAsync(SectionDepartmentDbo mapping, List<int> departmentIds,
            MySqlTransaction transaction)
        {
            // Same per-id projection as the site mappings, one row per department id built from
            // the shared template.
            var mappings = departmentIds.Select(deptId => new
            {
                SectionId = mapping.SectionId,
                DepartmentId = deptId,
                OrganisationId = mapping.OrganisationId,
                CreatedBy = mapping.CreatedBy,
                CreatedOn = mapping.CreatedOn,
                Status = (int)RecordStatus.Active
            });

            // Executed once per department element in the caller's transaction; an empty list adds
            // no rows.
            await _conn.ExecuteAsync(
                @"INSERT INTO section_departments (section_id, department_id, 
                                organisation_id, created_by, modified_by, created_on, 
                                modified_on, status) 
                                VALUES (@SectionId, @DepartmentId, @OrganisationId, 
                                @CreatedBy, @CreatedBy, @CreatedOn, @CreatedOn, @Status)",
                mappings, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Marks only currently active links inactive, so links already retired keep their earlier
        /// modified fields. The timestamp comes from the database's UTC clock, not the application.
        /// </summary>
        public async Task SoftDeleteSectionSiteMappingsAsync(int sectionId, int modifiedBy, MySqlTransaction transaction)
        {
            await _conn.ExecuteAsync(
                @"UPDATE section_sites SET status = @Status, modified_by = @ModifiedBy, 
                                modified_on = UTC_TIMESTAMP() WHERE section_id = @SectionId 
                                AND status = @ActiveStatus",
                new { SectionId = sectionId, ModifiedBy = modifiedBy, Status = (int)RecordStatus.Inactive, ActiveStatus = (int)RecordStatus.Active }, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Same soft delete as for sites, on section_departments; run before inserting a new
        /// department set so only the new set stays active.
        /// </summary>
        public async Task SoftDeleteSectionDepartmentMappingsAsync(int sectionId, int modifiedBy, MySqlTransaction transaction)
        {
            await _conn.ExecuteAsync(
                @"UPDATE section_departments SET status = @Status, modified_by = @ModifiedBy, 
                                modified_on = UTC_TIMESTAMP() WHERE section_id = @SectionId 
                                AND status = @ActiveStatus",
                new { SectionId = sectionId, ModifiedBy = modifiedBy, Status = (int)RecordStatus.Inactive, ActiveStatus = (int)RecordStatus.Active }, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Marks the section row inactive by id with no organisation condition, and returns true
        /// when a row was changed; its site and department links are left as they are unless the
        /// caller also runs the two mapping soft deletes.
        /// </summary>
        public async Task<bool> SoftDeleteSectionByIdAsync(int sectionId, int modifiedBy, MySqlTransaction transaction)
        {
            return await _conn.ExecuteAsync(
                @"UPDATE organisation_sections SET status = @Status, modified_by = @ModifiedBy, 
                                modified_on = UTC_TIMESTAMP() WHERE id = @SectionId",
                new { SectionId = sectionId, ModifiedBy = modifiedBy, Status = (int)RecordStatus.Inactive }, transaction).ConfigureAwait(false) > 0;
        }
    }
}
