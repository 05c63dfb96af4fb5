/*
 * Keeps employee and plant KPI masters and their child rows in MySQL through Dapper, and reads
 * them back for grids, dropdowns, reports and dashboards. A master has lines, which are config
 * rows tying it to lookups, and site rows; employee masters also have role rows. The per-user
 * user_kpis and per-site site_kpis rows point at those lines. Shared private helpers take table
 * and column names, so the employee and plant versions of name checks, inserts, updates, soft
 * deletes, site lists, grids and dropdowns stay in step. Removal only ever marks rows inactive,
 * and most reads filter on active status.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The KPI masters as EmployeeKpiBLL keeps them: employee masters (user_kpi_master with their
    /// lookup lines, sites and roles, and each matching user's user_kpis rows), plant masters
    /// (plant_kpi_master with lines and sites, and each site's site_kpis rows), their reports, and
    /// the daily/monthly site KPI counts. Writes run on the caller's connection, so they join the
    /// transaction the BLL opened on it.
    /// </summary>
    public partial class EmployeeKpiRepo
    {
        /// <summary>
        /// Turns the line's unit, or the lookup's unit when the line has none, into a number:
        /// Number gives 1, Percentage 2 and Binary 3, while any other text, or NULL, gives NULL. It
        /// is spliced into GetUserKpiMasterConfig's SELECT and relies on that query's c and l
        /// aliases.
        /// </summary>
        private const string UserKpiUnitAsEnum = @"CASE COALESCE(c.unit, l.unit) WHEN 'Number' THEN 1 WHEN 'Percentage' THEN 2 WHEN 'Binary' THEN 3 END";

        /// <summary>
        /// Synchronous read helper used by the non-async methods. It reads the whole result into a
        /// list and hands CloseConnection the flag OpenConnection returned. Because that happens in
        /// a finally block, it runs even when the query throws.
        /// </summary>
        private List<T> Query<T>(string sql, object parameters)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<T>(sql, parameters).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        #region Employee KPI master

        /// <summary>
        /// Name clash check for employee masters. When renaming a master, pass its own id as
        /// excludeId so that it does not clash with itself.
        /// </summary>
        public Task<bool> IsKpiMasterNameExistsAsync(int orgId, string kpiMasterName, int? excludeId = null)
        {
            return IsMasterNameExistsAsync("user_kpi_master", orgId, kpiMasterName, excludeId);
        }

        /// <summary>Whether another active master of the organisation has the name.</summary>
        private async Task<bool> IsMasterNameExistsAsync(string table, int orgId, string kpiMasterName, int? excludeId)
        {
            // Counts the organisation's active masters with exactly this name. With excludeId null
            // the extra condition is always true. With excludeId 5, master 5 is left out, so
            // saving master 5 under its unchanged name reports no clash. The table name is spliced
            // into the SQL, and only the fixed names the two wrappers pass reach it.
            return await ExecuteScalarAsync($@"SELECT COUNT(1) FROM {table}
                                               WHERE organisation_id = @OrgId AND kpi_master_name = @Name AND status = @Status
                                                 AND (@ExcludeId IS NULL OR id <> @ExcludeId);",
                new { OrgId = orgId, Name = kpiMasterName, ExcludeId = excludeId, Status = RecordStatus.Active }).ConfigureAwait(false) > 0;
        }

        public bool VerifyWhetherKPIMasterUIDExists(string uid)
        {
            // Looks for the UID in rows of any status and any organisation, so a UID used by an
            // inactive master still counts as taken. COUNT always yields one row, which First()
            // reads.
            return Query<int>("SELECT COUNT(1) FROM user_kpi_master WHERE master_uid = @Uid;", new { Uid = uid }).First() > 0;
        }

        public Task<int> InsertKpiMasterAsync(UserKpiMasterDBO master)
        {
            return InsertMasterAsync("user_kpi_master", master);
        }

        /// <summary>
        /// Plant masters also come through here, since PlantKpiMasterDBO is passed where
        /// UserKpiMasterDBO is expected. Status, the organisation and the audit values must already
        /// be set on the object.
        /// </summary>
        private Task<int> InsertMasterAsync(string table, UserKpiMasterDBO master)
        {
            // Both statements run in one command, so LAST_INSERT_ID reads the id this insert
            // generated on the same connection, and that id becomes the returned value.
            return ExecuteScalarAsync($@"INSERT INTO {table}
                                             (organisation_id, kpi_master_name, master_uid, start_date, end_date, status, created_on, created_by, modified_on, modified_by)
                                         VALUES (@OrganisationId, @KpiMasterName, @MasterUid, @StartDate, @EndDate, @Status, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);
                                         SELECT LAST_INSERT_ID();", master);
        }

        public Task UpdateKpiMasterAsync(UserKpiMasterDBO master)
        {
            return UpdateMasterAsync("user_kpi_master", master);
        }

        /// <summary>
        /// Shared update for both master tables. The wrappers return it as a plain Task, so their
        /// callers never see the affected-row count.
        /// </summary>
        private Task<int> UpdateMasterAsync(string table, UserKpiMasterDBO master)
        {
            // Changes only the name, the period and the audit fields, leaving uid and status
            // untouched. The organisation condition means an id from another organisation matches
            // nothing, and the affected-row count is then 0.
            return ExecuteAsync($@"UPDATE {table}
                                   SET kpi_master_name = @KpiMasterName, start_date = @StartDate, end_date = @EndDate,
                                       modified_on = @ModifiedOn, modified_by = @ModifiedBy
                                   WHERE id = @Id AND organisation_id = @OrganisationId;", master);
        }

        public async Task<UserKpiMasterDBO> GetUserKpiMasterById(int masterId)
        {
            // Has no status or organisation filter, so an inactive master, or one of another
            // organisation, is still returned. CheckUserKpiMasterExists is the check that applies
            // both filters.
            return await QueryFirstOrDefaultAsync<UserKpiMasterDBO>(@"SELECT id AS Id, organisation_id AS OrganisationId, kpi_master_name AS KpiMasterName,
                                                                             master_uid AS MasterUid, start_date AS StartDate, end_date AS EndDate,
                                                                             title AS Title, description AS Description, plant_kpi_master_id AS PlantKpiMasterId, status AS Status
                                                                      FROM user_kpi_master WHERE id = @Id;", new { Id = masterId }).ConfigureAwait(false);
        }

        public async Task<bool> CheckUserKpiMasterExists(int orgId, int masterId)
        {
            // True only for an active master of this organisation.
            return await ExecuteScalarAsync("SELECT COUNT(1) FROM user_kpi_master WHERE id = @Id AND organisation_id = @OrgId AND status = @Status;",
                new { Id = masterId, OrgId = orgId, Status = RecordStatus.Active }).ConfigureAwait(false) > 0;
        }

        /// <summary>Sets the master's title, description and the plant KPI master it is mapped to.</summary>
        public async Task UpdateUserKpiMasterPlantKpiMapping(int masterId, int orgId, UserKpiMasterDBO master)
        {
            // Only a row of the given organisation changes, and title, description and plant
            // master id are written exactly as given, nulls included.
            await ExecuteAsync(@"UPDATE user_kpi_master SET title = @Title, description = @Description, plant_kpi_master_id = @PlantKpiMasterId
                                 WHERE id = @Id AND organisation_id = @OrgId;",
                new { master.Title, master.Description, master.PlantKpiMasterId, Id = masterId, OrgId = orgId }).ConfigureAwait(false);
        }

        public async Task InsertKpiConfig(List<UserKpiMasterConfigDBO> configs, MySqlTransaction transaction = null)
        {
            // Dapper runs the insert once per element of configs, on the given transaction when
            // there is one. An empty list inserts nothing.
            await ExecuteAsync(@"INSERT INTO user_kpi_master_config
                                     (organisation_id, user_kpi_master_id, user_kpi_master_lookup_id, expected_number, unit, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrganisationId, @UserKpiMasterId, @UserKpiMasterLookupId, @ExpectedNumber, @Unit, @Status, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);",
                configs, transaction).ConfigureAwait(false);
        }

        public Task CreateUserKpiMasterConfig(List<UserKpiMasterConfigDBO> configs, MySqlTransaction transaction)
        {
            // Same insert as InsertKpiConfig, except that the transaction argument must be passed.
            return InsertKpiConfig(configs, transaction);
        }

        public async Task softDeleteMasterConfigs(int orgId, int masterId, int modifiedBy)
        {
            // Deactivates the master's active lines in the organisation outside any transaction
            // and records modifiedBy. DeleteUserKpiMasterConfig instead runs on a transaction and
            // leaves modified_by as it was.
            await SoftDeleteMasterRows("user_kpi_master_config", "user_kpi_master_id", orgId, masterId, modifiedBy, null).ConfigureAwait(false);
        }

        public Task DeleteUserKpiMasterConfig(int masterId, int orgId, MySqlTransaction transaction)
        {
            // Passing null for modifiedBy makes SoftDeleteMasterRows keep each row's existing
            // modified_by while still stamping modified_on.
            return SoftDeleteMasterRows("user_kpi_master_config", "user_kpi_master_id", orgId, masterId, null, transaction);
        }

        public async Task InsertKpiSitesAsync(List<UserKpiMasterSitesDBO> sites, MySqlTransaction transaction = null)
        {
            // The DTO's KpiMasterId fills user_kpi_master_id, and one insert runs per site row.
            // Existing rows are not looked at.
            await ExecuteAsync(@"INSERT INTO user_kpi_master_sites (organisation_id, user_kpi_master_id, site_id, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrganisationId, @KpiMasterId, @SiteId, @Status, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);", sites, transaction).ConfigureAwait(false);
        }

        public Task MapUserKpiMasterSites(List<UserKpiMasterSitesDBO> sites, MySqlTransaction transaction)
        {
            return InsertKpiSitesAsync(sites, transaction);
        }

        public async Task InsertKpiRolesAsync(List<UserKpiMasterRolesDBO> roles, MySqlTransaction transaction = null)
        {
            // One insert per role, with KpiMasterId written to user_kpi_master_id. Existing rows
            // are not looked at.
            await ExecuteAsync(@"INSERT INTO user_kpi_master_roles (organisation_id, user_kpi_master_id, role_id, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrganisationId, @KpiMasterId, @RoleId, @Status, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);", roles, transaction).ConfigureAwait(false);
        }

        public Task MapUserKpiMasterRoles(List<UserKpiMasterRolesDBO> roles, MySqlTransaction transaction)
        {
            return InsertKpiRolesAsync(roles, transaction);
        }

        public Task SoftDeleteKpiSitesAsync(int orgId, int masterId, int modifiedBy)
        {
            // Stamps modifiedBy and runs outside a transaction. DeleteUserKpiMasterSites does the
            // same update on the caller's transaction, without changing modified_by.
            return SoftDeleteMasterRows("user_kpi_master_sites", "user_kpi_master_id", orgId, masterId, modifiedBy, null);
        }

        public Task DeleteUserKpiMasterSites(int masterId, int orgId, MySqlTransaction transaction)
        {
            return SoftDeleteMasterRows("user_kpi_master_sites", "user_kpi_master_id", orgId, masterId, null, transaction);
        }

        public Task SoftDeleteKpiRolesAsync(int orgId, int masterId, int modifiedBy)
        {
            // Stamps modifiedBy and runs outside a transaction. DeleteUserKpiMasterRoles does the
            // same update on the caller's transaction, without changing modified_by.
            return SoftDeleteMasterRows("user_kpi_master_roles", "user_kpi_master_id", orgId, masterId, modifiedBy, null);
        }

        public Task DeleteUserKpiMasterRoles(int masterId, int orgId, MySqlTransaction transaction)
        {
            return SoftDeleteMasterRows("user_kpi_master_roles", "user_kpi_master_id", orgId, masterId, null, transaction);
        }

        /// <summary>Marks the active rows of one master in a master's child table inactive.</summary>
        private Task<int> SoftDeleteMasterRows(string table, string masterColumn, int? orgId, int masterId, int? modifiedBy, MySqlTransaction transaction)
        {
            // Only active rows change, so a second call matches nothing. orgId null drops the
            // organisation condition, which the plant variants rely on. modifiedBy null keeps each
            // row's modified_by through COALESCE. Table and column names are spliced in from the
            // fixed strings the wrappers pass. The method returns the number of rows changed.
            return ExecuteAsync($@"UPDATE {table} SET status = @Inactive, modified_on = @Now, modified_by = COALESCE(@ModifiedBy, modified_by)
                                   WHERE {masterColumn} = @MasterId AND (@OrgId IS NULL OR organisation_id = @OrgId) AND status = @Active;",
                new { MasterId = masterId, OrgId = orgId, ModifiedBy = modifiedBy, Now = DateTime.UtcNow, Active = RecordStatus.Active, Inactive = RecordStatus.Inactive }, transaction);
        }

        public async Task<List<int>> GetUserAllKpiMasterSitesById(int orgId, int masterId)
        {
            // Plain site ids of the master's active site rows, in no set order.
            // GetUserKpiMasterSites adds the names and sorts by them.
            return await QueryListAsync<int>("SELECT site_id FROM user_kpi_master_sites WHERE organisation_id = @OrgId AND user_kpi_master_id = @MasterId AND status = @Status;",
                new { OrgId = orgId, MasterId = masterId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task<List<int>> GetUserAllKpiMasterRolesById(int orgId, int masterId)
        {
            // Plain role ids of the master's active role rows, in no set order.
            return await QueryListAsync<int>("SELECT role_id FROM user_kpi_master_roles WHERE organisation_id = @OrgId AND user_kpi_master_id = @MasterId AND status = @Status;",
                new { OrgId = orgId, MasterId = masterId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>Marks the users' active KPI rows of the given lookups and master lines inactive.</summary>
        public async Task softDeleteUserKpiRecord(int orgId, List<int> matchingUserIds, List<int> lookupIds, int currentUserId, List<int> masterConfigIds)
        {
            await ExecuteAsync(@"UPDATE user_kpis SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                                 WHERE organisation_id = @OrgId AND user_id IN @UserIds AND status = @Active
                                   AND (user_kpi_master_config_id IN @ConfigIds
                                        OR user_kpi_master_config_id IN (SELECT o.id FROM user_kpi_master_config o
                                                                          JOIN user_kpi_master_config n ON n.user_kpi_master_id = o.user_kpi_master_id
                                                                          WHERE n.id IN @ConfigIds AND o.user_kpi_master_lookup_id IN @LookupIds));",
                new { OrgId = orgId, UserIds = matchingUserIds, LookupIds = lookupIds, ConfigIds = masterConfigIds, ModifiedBy = currentUserId, Now = DateTime.UtcNow, Active = RecordStatus.Active, Inactive = RecordStatus.Inactive }).ConfigureAwait(false);
        }

        public async Task InsertUserKpisAsync(List<UserKpiDBO> kpis)
        {
            // One insert per element. achieved_number, achieved_rating and is_manual are not
            // written, so new rows take the column defaults.
            await ExecuteAsync(@"INSERT INTO user_kpis
                                     (organisation_id, user_id, user_kpi_master_config_id, user_kpi_master_lookup_id, start_date, end_date, expected_numbers, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrganisationId, @UserId, @UserKpiMasterConfigId, @UserKpiMasterLookupId, @StartDate, @EndDate, @ExpectedNumbers, @Status, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);", kpis).ConfigureAwait(false);
        }

        public List<UserKpiLookupDTO> GetUserKpiLookup(int orgId)
        {
            // Unit here is the lookup's own text, not turned into a number as
            // GetUserKpiMasterConfig does.
            return Query<UserKpiLookupDTO>(@"SELECT id AS Id, description AS Description, unit AS Unit, mimeto_module_id AS MimetoModuleId, category_id AS CategoryId
                                             FROM user_kpi_master_lookup WHERE status = @Status ORDER BY id;", new { Status = RecordStatus.Active });
        }

        public UserKpiMasterDetailsDTO GetUserKpiMasterBasic(int orgId, int kpiMasterId)
        {
            // Null when the master is missing, inactive or belongs to another organisation.
            return Query<UserKpiMasterDetailsDTO>(@"SELECT id AS Id, kpi_master_name AS KpiMasterName, master_uid AS MasterUid, start_date AS StartDate, end_date AS EndDate
                                                    FROM user_kpi_master WHERE id = @Id AND organisation_id = @OrgId AND status = @Status;",
                new { Id = kpiMasterId, OrgId = orgId, Status = RecordStatus.Active }).FirstOrDefault();
        }

        public List<UserKpiMasterSiteDTO> GetUserKpiMasterSites(int orgId, int kpiMasterId)
        {
            // Active site rows of one employee master, with location names.
            return GetMasterSites("user_kpi_master_sites", "user_kpi_master_id", orgId, kpiMasterId);
        }

        public List<UserKpiMasterSiteDTO> GetUserAllKpiMasterSitesByOrgId(int orgId)
        {
            // A null master id lists the site rows of every employee master in the organisation,
            // each tagged with its KpiMasterId.
            return GetMasterSites("user_kpi_master_sites", "user_kpi_master_id", orgId, null);
        }

        private List<UserKpiMasterSiteDTO> GetMasterSites(string table, string masterColumn, int orgId, int? masterId)
        {
            // The LEFT JOIN keeps a site row whose location is missing, with SiteName null. MySQL
            // sorts such NULL names first in this ascending order. A null masterId switches the
            // master condition off.
            return Query<UserKpiMasterSiteDTO>($@"SELECT s.{masterColumn} AS KpiMasterId, s.site_id AS SiteId, l.location_name AS SiteName
                                                  FROM {table} s
                                                  LEFT JOIN incident_locations l ON l.id = s.site_id
                                                  WHERE s.organisation_id = @OrgId AND s.status = @Status AND (@MasterId IS NULL OR s.{masterColumn} = @MasterId)
                                                  ORDER BY l.location_name;", new { OrgId = orgId, MasterId = masterId, Status = RecordStatus.Active });
        }

        public List<UserKpiMasterRoleDTO> GetUserKpiMasterRoles(int orgId, int kpiMasterId)
        {
            // Active role rows of one master, with role names.
            return GetMasterRoles(orgId, kpiMasterId);
        }

        public List<UserKpiMasterRoleDTO> GetUserAllKpiMasterRolesByOrgId(int orgId)
        {
            // A null master id lists the role rows of every employee master in the organisation.
            return GetMasterRoles(orgId, null);
        }

        private List<UserKpiMasterRoleDTO> GetMasterRoles(int orgId, int? masterId)
        {
            // A role id with no mimeto_roles row still appears, with RoleName null.
            return Query<UserKpiMasterRoleDTO>(@"SELECT r.user_kpi_master_id AS KpiMasterId, r.role_id AS RoleId, mr.name AS RoleName
                                                 FROM user_kpi_master_roles r
                                                 LEFT JOIN mimeto_roles mr ON mr.id = r.role_id
                                                 WHERE r.organisation_id = @OrgId AND r.status = @Status AND (@MasterId IS NULL OR r.user_kpi_master_id = @MasterId)
                                                 ORDER BY mr.name;", new { OrgId = orgId, MasterId = masterId, Status = RecordStatus.Active });
        }

        public List<UserKpiConfigDTO> GetUserKpiMasterConfig(int orgId, int kpiMasterId)
        {
            // An expected number missing on the line reads as 0. Unit comes through
            // UserKpiUnitAsEnum, so an unknown unit text arrives as null. Only the line's status
            // is checked, so lines whose lookup is inactive still show.
            return Query<UserKpiConfigDTO>($@"SELECT c.user_kpi_master_lookup_id AS LookupId, l.description AS Description,
                                                     {UserKpiUnitAsEnum} AS Unit, COALESCE(c.expected_number, 0) AS ExpectedNumber
                                              FROM user_kpi_master_config c
                                              JOIN user_kpi_master_lookup l ON l.id = c.user_kpi_master_lookup_id
                                              WHERE c.organisation_id = @OrgId AND c.user_kpi_master_id = @MasterId AND c.status = @Status
                                              ORDER BY c.id;", new { OrgId = orgId, MasterId = kpiMasterId, Status = RecordStatus.Active });
        }

        public List<KpiMasterGridDTO> GetUserKpiMasterGrid(UserKpiMasterFilterDTO filter, int orgId, int currentUserId, out int totalRecords)
        {
            // Shared grid query over the employee master table.
            return GetMasterGrid("user_kpi_master", filter, orgId, out totalRecords);
        }

        public List<KpiMasterGridDTO> GetPlantKpiMasterGrid(PlantKpiMasterFilterDTO filter, int orgId, int currentUserId, out int totalRecords)
        {
            // PlantKpiMasterFilterDTO is accepted where GetMasterGrid takes
            // UserKpiMasterFilterDTO, so it converts to that type.
            return GetMasterGrid("plant_kpi_master", filter, orgId, out totalRecords);
        }

        /// <summary>One page of the organisation's active masters, newest first, by name and creation date.</summary>
        private List<KpiMasterGridDTO> GetMasterGrid(string table, UserKpiMasterFilterDTO filter, int orgId, out int totalRecords)
        {
            // The FROM and WHERE text is shared by the count and the page query, so totalRecords
            // counts exactly the rows the filter allows across all pages. A null search, FromDate
            // or ToDate turns its condition off. The search matches anywhere in the name, and the
            // created_on range is inclusive at both ends.
            var where = $@"FROM {table} m LEFT JOIN users u ON u.id = m.created_by
                           WHERE m.organisation_id = @OrgId AND m.status = @Status
                             AND (@Search IS NULL OR m.kpi_master_name LIKE CONCAT('%', @Search, '%'))
                             AND (@FromDate IS NULL OR m.created_on >= @FromDate) AND (@ToDate IS NULL OR m.created_on <= @ToDate)";
            // A page size of 0 or less falls back to 10.
            int limit = filter.PageLimit > 0 ? filter.PageLimit : 10;
            // Page numbers below 1 count as page 1. Page 3 with limit 10 gives an offset of (3 -
            // 1) * 10 = 20, so rows 21 to 30 come back. A blank or whitespace-only search becomes
            // null, and any other search text is trimmed.
            var parameters = new
            {
                OrgId = orgId,
                Status = RecordStatus.Active,
                Search = string.IsNullOrWhiteSpace(filter.SearchText) ? null : filter.SearchText.Trim(),
                filter.FromDate,
                filter.ToDate,
                Limit = limit,
                Offset = (Math.Max(filter.PageNumber, 1) - 1) * limit
            };
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The count runs first on the same connection and is assigned before the page is
                // read. An exception from either query still reaches the finally block.
                totalRecords = _conn.ExecuteScalar<int>("SELECT COUNT(1) " + where + ";", parameters);
                // Newest first by id. MySQL CONCAT gives NULL when either name part is NULL, so
                // CreatedByName is null when there is no users row or a name is missing.
                return _conn.Query<KpiMasterGridDTO>($@"SELECT m.id AS Id, m.kpi_master_name AS KpiMasterName, m.master_uid AS MasterUid,
                                                               m.start_date AS StartDate, m.end_date AS EndDate, m.created_on AS CreatedOn,
                                                               CONCAT(u.first_name, ' ', u.last_name) AS CreatedByName
                                                        {where} ORDER BY m.id DESC LIMIT @Limit OFFSET @Offset;", parameters).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public List<KpiMasterDropdownDTO> GetEmployeeKpiMasterDropdown(KpiDropdownFilter filter, int orgId)
        {
            // Employee masters filtered through their site rows.
            return GetMasterDropdown("user_kpi_master", "user_kpi_master_sites", "user_kpi_master_id", filter, orgId);
        }

        public List<KpiMasterDropdownDTO> GetPlantKpiMasterDropdown(KpiDropdownFilter filter, int orgId)
        {
            // Plant masters filtered through the plant site rows, with the same rules.
            return GetMasterDropdown("plant_kpi_master", "plant_kpi_master_sites", "plant_kpi_master_id", filter, orgId);
        }

        /// <summary>
        /// The organisation's active masters; IsActive keeps those whose period holds today, a
        /// UserId those with a site of that user.
        /// </summary>
        private List<KpiMasterDropdownDTO> GetMasterDropdown(string table, string sitesTable, string masterColumn, KpiDropdownFilter filter, int orgId)
        {
            // A false or 0 IsActive drops the date check. Otherwise a master shows only while the
            // current UTC time lies between its start and end, inclusive. UserId 0 drops the site
            // check. Otherwise the master needs an active site row whose location is linked to
            // that user in incident_sites. Results come in name order, and table and column names
            // come from the wrappers' fixed strings.
            return Query<KpiMasterDropdownDTO>($@"SELECT m.id AS Id, m.kpi_master_name AS KpiMasterName FROM {table} m
                                                  WHERE m.organisation_id = @OrgId AND m.status = @Status
                                                    AND (@IsActive = 0 OR (m.start_date <= @Now AND m.end_date >= @Now))
                                                    AND (@UserId = 0 OR EXISTS (SELECT 1 FROM {sitesTable} s JOIN incident_sites i ON i.incident_location_id = s.site_id
                                                                                WHERE s.{masterColumn} = m.id AND s.status = @Status AND i.user_id = @UserId))
                                                  ORDER BY m.kpi_master_name;",
                new { OrgId = orgId, Status = RecordStatus.Active, filter.IsActive, filter.UserId, Now = DateTime.UtcNow });
        }

        public List<UserKpiFlatDTO> GetUserKpiSummary(int orgId, int userId, int kpiMasterId)
        {
            // Rows come only through active lines of this master, in line order. The unit is left
            // as text, taken from the line or else from the lookup. A user with no rows under the
            // master gives an empty list.
            return Query<UserKpiFlatDTO>(@"SELECT uk.user_id AS UserId, m.kpi_master_name AS KpiMasterName, uk.start_date AS StartDate, uk.end_date AS EndDate,
                                                  uk.user_kpi_master_lookup_id AS LookupId, l.description AS Description, COALESCE(c.unit, l.unit) AS Unit,
                                                  uk.expected_numbers AS ExpectedNumber, uk.achieved_number AS AchievedNumber, uk.achieved_rating AS Rating,
                                                  uk.is_manual AS IsManual
                                           FROM user_kpis uk
                                           JOIN user_kpi_master_config c ON c.id = uk.user_kpi_master_config_id AND c.status = @Status
                                           JOIN user_kpi_master m ON m.id = c.user_kpi_master_id
                                           JOIN user_kpi_master_lookup l ON l.id = uk.user_kpi_master_lookup_id
                                           WHERE uk.organisation_id = @OrgId AND uk.user_id = @UserId AND m.id = @MasterId AND uk.status = @Status
                                           ORDER BY c.id;", new { OrgId = orgId, UserId = userId, MasterId = kpiMasterId, Status = RecordStatus.Active });
        }

        /// <summary>
        /// The users' active KPI rows (of one master when given, of users at the given sites when
        /// given), each with the user's average rating under that master.
        /// </summary>
        public async Task<List<EmployeeKpiRatingDTO>> GetEmployeeRatingReport(EmployeeKpiRatingFilter filter, int orgId)
        {
            // An empty SiteId list counts as no filter, the same as null.
            var siteIds = filter.SiteId != null && filter.SiteId.Any() ? filter.SiteId : null;
            // OverallRating averages every active rating the user has on any active line of the
            // master, not only the rows returned. AVG skips NULL, so ratings 4, 2 and NULL average
            // to 3, and all NULLs give NULL. With no sites, NoSites is true and passes every row
            // whatever the EXISTS finds. The single 0 only keeps the IN list non-empty.
            return await QueryListAsync<EmployeeKpiRatingDTO>(@"SELECT m.id AS UserKpiMasterId, m.kpi_master_name AS UserKpiMasterName, uk.user_id AS UserId,
                                                                       CONCAT(u.first_name, ' ', u.last_name) AS UserName,
                                                                       (SELECT AVG(o.achieved_rating) FROM user_kpis o JOIN user_kpi_master_config oc ON oc.id = o.user_kpi_master_config_id
                                                                        WHERE o.user_id = uk.user_id AND oc.user_kpi_master_id = m.id AND o.status = @Status AND oc.status = @Status) AS OverallRating,
                                                                       uk.user_kpi_master_lookup_id AS LookupId, l.description AS Description,
                                                                       uk.achieved_number AS AchievedNumber, uk.achieved_rating AS Rating
                                                                FROM user_kpis uk
                                                                JOIN user_kpi_master_config c ON c.id = uk.user_kpi_master_config_id AND c.status = @Status
                                                                JOIN user_kpi_master m ON m.id = c.user_kpi_master_id AND m.status = @Status
                                                                JOIN user_kpi_master_lookup l ON l.id = uk.user_kpi_master_lookup_id
                                                                JOIN users u ON u.id = uk.user_id
                                                                WHERE uk.organisation_id = @OrgId AND uk.status = @Status
                                                                  AND (@MasterId IS NULL OR m.id = @MasterId)
                                                                  AND (@NoSites OR EXISTS (SELECT 1 FROM incident_sites i WHERE i.user_id = uk.user_id AND i.incident_location_id IN @SiteIds))
                                                                ORDER BY m.id, uk.user_id, c.id;",
                new { OrgId = orgId, MasterId = filter.KpiMasterId, NoSites = siteIds == null, SiteIds = siteIds ?? new List<int> { 0 }, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task<List<KpiUserDropdownDTO>> GetUsersWithKpiRecords(int orgId, int kpiMasterId)
        {
            // DISTINCT leaves one entry per user even when the user has several rows under the
            // master, and the list is sorted by full name.
            return await QueryListAsync<KpiUserDropdownDTO>(@"SELECT DISTINCT u.id AS UserId, CONCAT(u.first_name, ' ', u.last_name) AS UserName
                                                              FROM user_kpis uk
                                                              JOIN user_kpi_master_config c ON c.id = uk.user_kpi_master_config_id AND c.status = @Status
                                                              JOIN users u ON u.id = uk.user_id
                                                              WHERE uk.organisation_id = @OrgId AND c.user_kpi_master_id = @MasterId AND uk.status = @Status
                                                              ORDER BY UserName;", new { OrgId = orgId, MasterId = kpiMasterId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The master's active lines of the given lookups, with the unit of the line or else of the lookup.</summary>
        public async Task<List<UserKpiMasterConfigDBO>> GetKpiConfigsByMasterAndLookupIds(int orgId, int kpiMasterId, List<int> lookupIds)
        {
            // An expected number that is null on the line reads as 0. A lookup with no active line
            // under this master is simply missing from the result.
            return await QueryListAsync<UserKpiMasterConfigDBO>(@"SELECT c.id AS Id, c.organisation_id AS OrganisationId, c.user_kpi_master_id AS UserKpiMasterId,
                                                                         c.user_kpi_master_lookup_id AS UserKpiMasterLookupId, COALESCE(c.expected_number, 0) AS ExpectedNumber,
                                                                         COALESCE(c.unit, l.unit) AS Unit
                                                                  FROM user_kpi_master_config c
                                                                  JOIN user_kpi_master_lookup l ON l.id = c.user_kpi_master_lookup_id
                                                                  WHERE c.organisation_id = @OrgId AND c.user_kpi_master_id = @MasterId
                                                                    AND c.user_kpi_master_lookup_id IN @LookupIds AND c.status = @Status;",
                new { OrgId = orgId, MasterId = kpiMasterId, LookupIds = lookupIds, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task UpdateUserKpiManualValue(int orgId, int userId, int configId, int lookupId, decimal achievedNumber, decimal achievedRating, int modifiedBy)
        {
            // Writes the hand-entered number and rating and sets is_manual to 1 on the active row
            // matching user, line and lookup in the organisation. When no row matches, nothing
            // changes and no error is raised.
            await ExecuteAsync(@"UPDATE user_kpis SET achieved_number = @Achieved, achieved_rating = @Rating, is_manual = 1, modified_on = @Now, modified_by = @ModifiedBy
                                 WHERE organisation_id = @OrgId AND user_id = @UserId AND user_kpi_master_config_id = @ConfigId
                                   AND user_kpi_master_lookup_id = @LookupId AND status = @Status;",
                new { OrgId = orgId, UserId = userId, ConfigId = configId, LookupId = lookupId, Achieved = achievedNumber, Rating = achievedRating, ModifiedBy = modifiedBy, Now = DateTime.UtcNow, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        #endregion

        #region Plant KPI master

        public Task<bool> IsPlantKpiMasterNameExistsAsync(int orgId, string kpiMasterName, int? excludeId = null)
        {
            // Same clash check as the employee version, against plant_kpi_master.
            return IsMasterNameExistsAsync("plant_kpi_master", orgId, kpiMasterName, excludeId);
        }

        public bool VerifyWhetherPlantKPIMasterUIDExists(string uid)
        {
            // Counts rows of any status and organisation, so a UID once used stays taken.
            return Query<int>("SELECT COUNT(1) FROM plant_kpi_master WHERE master_uid = @Uid;", new { Uid = uid }).First() > 0;
        }

        public bool CheckIfPlantKpiMasterExistById(int masterId)
        {
            // Checks status but not organisation.
            return Query<int>("SELECT COUNT(1) FROM plant_kpi_master WHERE id = @Id AND status = @Status;", new { Id = masterId, Status = RecordStatus.Active }).First() > 0;
        }

        public Task<int> InsertPlantKpiMasterAsync(PlantKpiMasterDBO master)
        {
            // Goes through the shared insert, so the new id comes back from LAST_INSERT_ID in the
            // same way.
            return InsertMasterAsync("plant_kpi_master", master);
        }

        public Task UpdatePlantKpiMasterAsync(PlantKpiMasterDBO master)
        {
            // Shared update, which also requires the id to belong to the object's organisation.
            return UpdateMasterAsync("plant_kpi_master", master);
        }

        public async Task<PlantKpiMasterDBO> GetPlantKpiMasterById(int masterId)
        {
            // Unlike GetUserKpiMasterById, this returns null for an inactive master. Organisation
            // is not checked.
            return await QueryFirstOrDefaultAsync<PlantKpiMasterDBO>(@"SELECT id AS Id, organisation_id AS OrganisationId, kpi_master_name AS KpiMasterName,
                                                                              master_uid AS MasterUid, start_date AS StartDate, end_date AS EndDate, status AS Status
                                                                       FROM plant_kpi_master WHERE id = @Id AND status = @Status;",
                new { Id = masterId, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task InsertPlantKpiConfig(List<PlantKpiMasterConfigDBO> configs)
        {
            // One insert per line, with the six rating_0 to rating_5 values stored as given.
            await ExecuteAsync(@"INSERT INTO plant_kpi_master_config
                                     (organisation_id, plant_kpi_master_id, plant_kpi_master_lookup_id, expected_number, unit,
                                      rating_0, rating_1, rating_2, rating_3, rating_4, rating_5, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrganisationId, @PlantKpiMasterId, @PlantKpiMasterLookupId, @ExpectedNumber, @Unit,
                                         @Rating0, @Rating1, @Rating2, @Rating3, @Rating4, @Rating5, @Status, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);", configs).ConfigureAwait(false);
        }

        public Task SoftDeletePlantKpiConfigByMasterId(int masterId, int modifiedBy)
        {
            // The null orgId drops the organisation condition, so the master's active lines go
            // inactive whatever organisation they carry.
            return SoftDeleteMasterRows("plant_kpi_master_config", "plant_kpi_master_id", null, masterId, modifiedBy, null);
        }

        public async Task InsertPlantKpiSitesAsync(List<PlantKpiMasterSitesDBO> sites)
        {
            // The DTO's KpiMasterId fills plant_kpi_master_id, and one insert runs per site row.
            await ExecuteAsync(@"INSERT INTO plant_kpi_master_sites (organisation_id, plant_kpi_master_id, site_id, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrganisationId, @KpiMasterId, @SiteId, @Status, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);", sites).ConfigureAwait(false);
        }

        public Task SoftDeletePlantKpiSitesByMasterId(int masterId)
        {
            // Both nulls switch parts off in SoftDeleteMasterRows: no organisation condition, and
            // modified_by stays as it was while only modified_on is stamped.
            return SoftDeleteMasterRows("plant_kpi_master_sites", "plant_kpi_master_id", null, masterId, null, null);
        }

        public async Task<List<PlantKpiMasterConfigDBO>> GetPlantKpiMasterConfigs(int orgId, int masterId)
        {
            // A null lookup list sets AllLookups, so every active line of the master comes back.
            return await GetPlantKpiConfigs(orgId, masterId, null).ConfigureAwait(false);
        }

        public async Task<List<PlantKpiMasterConfigDBO>> GetPlantKpiConfigsByMasterAndLookupIds(int orgId, int kpiMasterId, List<int> lookupIds)
        {
            // A null list becomes empty here, so AllLookups is false. With no ids given, only a
            // line whose lookup id is 0 could match.
            return await GetPlantKpiConfigs(orgId, kpiMasterId, lookupIds ?? new List<int>()).ConfigureAwait(false);
        }

        private Task<List<PlantKpiMasterConfigDBO>> GetPlantKpiConfigs(int orgId, int masterId, List<int> lookupIds)
        {
            // AllLookups is true only for a null list, and an empty list is sent as a list holding
            // 0. Lines come in id order with their six rating values. A null expected number reads
            // as 0, and the unit falls back to the lookup's.
            return QueryListAsync<PlantKpiMasterConfigDBO>(@"SELECT c.id AS Id, c.organisation_id AS OrganisationId, c.plant_kpi_master_id AS PlantKpiMasterId,
                                                                    c.plant_kpi_master_lookup_id AS PlantKpiMasterLookupId, COALESCE(c.expected_number, 0) AS ExpectedNumber,
                                                                    COALESCE(c.unit, l.unit) AS Unit, c.rating_0 AS Rating0, c.rating_1 AS Rating1, c.rating_2 AS Rating2,
                                                                    c.rating_3 AS Rating3, c.rating_4 AS Rating4, c.rating_5 AS Rating5
                                                             FROM plant_kpi_master_config c
                                                             JOIN plant_kpi_master_lookup l ON l.id = c.plant_kpi_master_lookup_id
                                                             WHERE c.organisation_id = @OrgId AND c.plant_kpi_master_id = @MasterId AND c.status = @Status
                                                               AND (@AllLookups OR c.plant_kpi_master_lookup_id IN @LookupIds)
                                                             ORDER BY c.id;",
                new { OrgId = orgId, MasterId = masterId, AllLookups = lookupIds == null, LookupIds = lookupIds == null || lookupIds.Count == 0 ? new List<int> { 0 } : lookupIds, Status = RecordStatus.Active });
        }

        /// <summary>Marks the sites' active KPI rows of the given lookups under the master's lines inactive.</summary>
        public async Task softDeleteSiteKpiRecord(int orgId, List<int> siteIds, List<int> lookupIds, int currentUserId, List<int> masterConfigIds)
        {
            // The subquery joins the given lines n to every line o of the same master. A site row
            // goes inactive when its line is one of masterConfigIds, or is another line of that
            // master, active or not, using one of lookupIds. masterConfigIds [20] on master 6 with
            // lookupIds [2] also catch master-6 lines for lookup 2, but never lines of other
            // masters.
            await ExecuteAsync(@"UPDATE site_kpis SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                                 WHERE organisation_id = @OrgId AND site_id IN @SiteIds AND status = @Active
                                   AND plant_kpi_master_config_id IN (SELECT o.id FROM plant_kpi_master_config o
                                                                       JOIN plant_kpi_master_config n ON n.plant_kpi_master_id = o.plant_kpi_master_id
                                                                       WHERE n.id IN @ConfigIds AND (o.id IN @ConfigIds OR o.plant_kpi_master_lookup_id IN @LookupIds));",
                new { OrgId = orgId, SiteIds = siteIds, LookupIds = lookupIds, ConfigIds = masterConfigIds, ModifiedBy = currentUserId, Now = DateTime.UtcNow, Active = RecordStatus.Active, Inactive = RecordStatus.Inactive }).ConfigureAwait(false);
        }

        public async Task InsertSiteKpisAsync(List<SiteKpiDBO> kpis)
        {
            // achieved_number, achieved_rating and is_manual are not written, so new rows take the
            // column defaults.
            await ExecuteAsync(@"INSERT INTO site_kpis
                                     (organisation_id, site_id, plant_kpi_master_config_id, plant_kpi_master_lookup_id, start_date, end_date, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrganisationId, @SiteId, @PlantKpiMasterConfigId, @PlantKpiMasterLookupId, @StartDate, @EndDate, @Status, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);", kpis).ConfigureAwait(false);
        }

        /// <summary>The active plant KPI lookups with their section label and order; daily computed ones flagged.</summary>
        public List<PlantKpiDBO> GetPlantKpiLookup(int orgId)
        {
            // IsDailyComputed is the SQL truth value of both tests: 1 or 0, or NULL when a column
            // is NULL. A lookup with no position sorts after all positioned ones, because NULL is
            // replaced by the largest int value. Ties are broken by description.
            return Query<PlantKpiDBO>(@"SELECT id AS Id, description AS Description, label AS Label, position AS Position,
                                               (is_computed = 1 AND frequency = 'Daily') AS IsDailyComputed
                                        FROM plant_kpi_master_lookup WHERE status = @Status ORDER BY COALESCE(position, 2147483647), description;",
                new { Status = RecordStatus.Active });
        }

        public PlantKpiMasterDetailsDTO GetPlantKpiMasterBasic(int orgId, int kpiMasterId)
        {
            // Null when the master is missing, inactive or belongs to another organisation.
            return Query<PlantKpiMasterDetailsDTO>(@"SELECT id AS Id, kpi_master_name AS KpiMasterName, master_uid AS MasterUid, start_date AS StartDate, end_date AS EndDate
                                                     FROM plant_kpi_master WHERE id = @Id AND organisation_id = @OrgId AND status = @Status;",
                new { Id = kpiMasterId, OrgId = orgId, Status = RecordStatus.Active }).FirstOrDefault();
        }

        public List<UserKpiMasterSiteDTO> GetPlantKpiMasterSites(int orgId, int kpiMasterId)
        {
            // Plant site rows go through the same query as employee ones, so they come back as
            // UserKpiMasterSiteDTO.
            return GetMasterSites("plant_kpi_master_sites", "plant_kpi_master_id", orgId, kpiMasterId);
        }

        public List<UserKpiMasterSiteDTO> GetAllKpiMasterSitesByOrgId(int orgId)
        {
            // A null master id lists the site rows of every plant master in the organisation.
            return GetMasterSites("plant_kpi_master_sites", "plant_kpi_master_id", orgId, null);
        }

        public List<PlantKpiConfigDTO> GetKpiMasterConfig(int orgId, int kpiMasterId)
        {
            // Unlike the employee version, the unit stays as text. The rating columns come back
            // under the Rating_0 to Rating_5 names.
            return Query<PlantKpiConfigDTO>(@"SELECT c.plant_kpi_master_lookup_id AS LookupId, l.description AS Description, COALESCE(c.unit, l.unit) AS Unit,
                                                     COALESCE(c.expected_number, 0) AS ExpectedNumber, c.rating_0 AS Rating_0, c.rating_1 AS Rating_1,
                                                     c.rating_2 AS Rating_2, c.rating_3 AS Rating_3, c.rating_4 AS Rating_4, c.rating_5 AS Rating_5
                                              FROM plant_kpi_master_config c
                                              JOIN plant_kpi_master_lookup l ON l.id = c.plant_kpi_master_lookup_id
                                              WHERE c.organisation_id = @OrgId AND c.plant_kpi_master_id = @MasterId AND c.status = @Status
                                              ORDER BY c.id;", new { OrgId = orgId, MasterId = kpiMasterId, Status = RecordStatus.Active });
        }

        private const string SiteKpiRowColumns = @"sk.site_id AS SiteId, loc.location_name AS SiteName, sk.plant_kpi_master_lookup_id AS LookupId,
                                                   pl.description AS Description, COALESCE(c.unit, pl.unit) AS Unit,
                                                   c.rating_0 AS Rating_0, c.rating_1 AS Rating_1, c.rating_2 AS Rating_2,
                                                   c.rating_3 AS Rating_3, c.rating_4 AS Rating_4, c.rating_5 AS Rating_5,
                                                   sk.achieved_number AS AchievedNumber, sk.achieved_rating AS AchievedRating,
                                                   sk.start_date AS StartDate, sk.end_date AS EndDate, sk.is_manual AS IsManual
                                            FROM site_kpis sk
                                            JOIN plant_kpi_master_config c ON c.id = sk.plant_kpi_master_config_id AND c.status = @Status
                                            JOIN plant_kpi_master m ON m.id = c.plant_kpi_master_id AND m.status = @Status
                                            JOIN plant_kpi_master_lookup pl ON pl.id = sk.plant_kpi_master_lookup_id
                                            LEFT JOIN incident_locations loc ON loc.id = sk.site_id";

        /// <summary>The sites' active KPI rows (of all sites when none given), of one master and period when given.</summary>
        public async Task<List<PlantKpiFlatDTO>> GetPlantMasterReport(int orgId, PlantSiteReport filter)
        {
            // A null filter becomes an empty one, so every active site row of the organisation is
            // returned.
            filter = filter ?? new PlantSiteReport();
            // An empty site list counts as no site filter, the same as null.
            var siteIds = filter.SiteIds != null && filter.SiteIds.Any() ? filter.SiteIds : null;
            // The date tests keep any row whose period overlaps the range, and a null bound leaves
            // that side open. A row from day 10 to day 40 passes a range from day 30 to day 60:
            // its end is after the range start, and its start is before the range end. Rows are
            // ordered by lookup id, then by site name.
            return await QueryListAsync<PlantKpiFlatDTO>($@"SELECT {SiteKpiRowColumns}
                                                            WHERE sk.organisation_id = @OrgId AND sk.status = @Status
                                                              AND (@AllSites OR sk.site_id IN @SiteIds)
                                                              AND (@MasterId IS NULL OR m.id = @MasterId)
                                                              AND (@FromDate IS NULL OR sk.end_date >= @FromDate) AND (@ToDate IS NULL OR sk.start_date <= @ToDate)
                                                            ORDER BY pl.id, loc.location_name;",
                new { OrgId = orgId, AllSites = siteIds == null, SiteIds = siteIds ?? new List<int> { 0 }, MasterId = filter.KpiMasterId, filter.FromDate, filter.ToDate, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task<List<PlantKpiFlatDTO>> GetPlantKPIReport(int orgId, int kpiMasterId, List<int> siteIds)
        {
            // No dates are set, so the period tests are off and rows of every period come back.
            return await GetPlantMasterReport(orgId, new PlantSiteReport { SiteIds = siteIds, KpiMasterId = kpiMasterId }).ConfigureAwait(false);
        }

        /// <summary>The site's active plant KPIs whose period holds today.</summary>
        public async Task<List<PlantKpiDashboardDTO>> GetPlantKpiDashboardAsync(int orgId, int siteId)
        {
            // A missing start or end date leaves that side of the period open, so a row with no
            // end date stays on the dashboard from its start onward. The comparison uses the
            // current UTC time.
            return await QueryListAsync<PlantKpiDashboardDTO>(@"SELECT sk.plant_kpi_master_lookup_id AS LookupId, pl.description AS Description, COALESCE(c.unit, pl.unit) AS Unit,
                                                                       sk.achieved_number AS AchievedNumber, sk.achieved_rating AS AchievedRating
                                                                FROM site_kpis sk
                                                                JOIN plant_kpi_master_config c ON c.id = sk.plant_kpi_master_config_id AND c.status = @Status
                                                                JOIN plant_kpi_master_lookup pl ON pl.id = sk.plant_kpi_master_lookup_id
                                                                WHERE sk.organisation_id = @OrgId AND sk.site_id = @SiteId AND sk.status = @Status
                                                                  AND (sk.start_date IS NULL OR sk.start_date <= @Now) AND (sk.end_date IS NULL OR sk.end_date >= @Now)
                                                                ORDER BY pl.id;", new { OrgId = orgId, SiteId = siteId, Now = DateTime.UtcNow, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task<List<SiteKpiAverageDTO>> GetSiteKpiAveragesAsync(int orgId, List<int> siteIds)
        {
            // A null or empty list returns an empty result without touching the database.
            if (siteIds == null || siteIds.Count == 0)
                return new List<SiteKpiAverageDTO>();
            // AVG ignores NULL ratings, and COALESCE reports a site with only unrated rows as 0.
            // The inner join drops sites with no location row. Grouping by site id keeps two sites
            // that share a name apart.
            return await QueryListAsync<SiteKpiAverageDTO>(@"SELECT loc.location_name AS SiteName, COALESCE(AVG(sk.achieved_rating), 0) AS AverageRating
                                                             FROM site_kpis sk
                                                             JOIN incident_locations loc ON loc.id = sk.site_id
                                                             WHERE sk.organisation_id = @OrgId AND sk.site_id IN @SiteIds AND sk.status = @Status
                                                             GROUP BY sk.site_id, loc.location_name;", new { OrgId = orgId, SiteIds = siteIds, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The average site KPI rating of each given plant master at each of its sites (the given ones only, when any).</summary>
        public async Task<List<PlantKpiAverageFlatDto>> GetPlantMasterAverageRatings(int orgId, PlantKpiAverageReportFilterDto filter)
        {
            // An empty site list counts as no site filter.
            var siteIds = filter.SiteIds != null && filter.SiteIds.Any() ? filter.SiteIds : null;
            // One row per master and site. Ratings 3 and 5 for master 2 at site 9 give 4, and an
            // all-NULL group gives 0. KpiIds restricts the result to the masters asked for, and
            // with no sites AllSites passes every site.
            return await QueryListAsync<PlantKpiAverageFlatDto>(@"SELECT m.id AS KpiId, m.kpi_master_name AS KpiName, sk.site_id AS SiteId, loc.location_name AS SiteName,
                                                                         COALESCE(AVG(sk.achieved_rating), 0) AS AverageRating
                                                                  FROM site_kpis sk
                                                                  JOIN plant_kpi_master_config c ON c.id = sk.plant_kpi_master_config_id
                                                                  JOIN plant_kpi_master m ON m.id = c.plant_kpi_master_id
                                                                  LEFT JOIN incident_locations loc ON loc.id = sk.site_id
                                                                  WHERE sk.organisation_id = @OrgId AND sk.status = @Status AND m.id IN @KpiIds
                                                                    AND (@AllSites OR sk.site_id IN @SiteIds)
                                                                  GROUP BY m.id, m.kpi_master_name, sk.site_id, loc.location_name
                                                                  ORDER BY m.id, loc.location_name;",
                new { OrgId = orgId, KpiIds = filter.KpiId, AllSites = siteIds == null, SiteIds = siteIds ?? new List<int> { 0 }, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task UpdateSiteKpiManualValue(int orgId, int siteId, int configId, int lookupId, int achievedNumber, decimal achievedRating, int modifiedBy, MySqlTransaction transaction)
        {
            // Runs on the caller's transaction, so it commits or rolls back with the rest of that
            // work. The achieved number is an int here, while the rating is a decimal. Only the
            // active row matching site, line and lookup in the organisation changes.
            await ExecuteAsync(@"UPDATE site_kpis SET achieved_number = @Achieved, achieved_rating = @Rating, is_manual = 1, modified_on = @Now, modified_by = @ModifiedBy
                                 WHERE organisation_id = @OrgId AND site_id = @SiteId AND plant_kpi_master_config_id = @ConfigId
                                   AND plant_kpi_master_lookup_id = @LookupId AND status = @Status;",
                new { OrgId = orgId, SiteId = siteId, ConfigId = configId, LookupId = lookupId, Achieved = achievedNumber, Rating = achievedRating, ModifiedBy = modifiedBy, Now = DateTime.UtcNow, Status = RecordStatus.Active }, transaction).ConfigureAwait(false);
        }

        #endregion

        #region Daily and monthly site KPI counts

        /// <summary>The given plant KPI lookups that a line of one of the organisation's active plant masters uses.</summary>
        public List<int> GetValidKpiLookupIds(int orgId, List<int> kpiLookupIds)
        {
            // Null or empty input returns an empty list without a query.
            if (kpiLookupIds == null || kpiLookupIds.Count == 0)
                return new List<int>();
            // A lookup counts as valid when the lookup itself is active and an active line of an
            // active plant master of the organisation uses it.
            var valid = Query<int>(@"SELECT DISTINCT c.plant_kpi_master_lookup_id
                                     FROM plant_kpi_master_config c
                                     JOIN plant_kpi_master m ON m.id = c.plant_kpi_master_id AND m.status = @Status
                                     JOIN plant_kpi_master_lookup pl ON pl.id = c.plant_kpi_master_lookup_id AND pl.status = @Status
                                     WHERE m.organisation_id = @OrgId AND c.status = @Status AND c.plant_kpi_master_lookup_id IN @Ids;",
                new { OrgId = orgId, Ids = kpiLookupIds, Status = RecordStatus.Active });
            // Filters the caller's list rather than returning the query result, so it keeps the
            // caller's order and drops repeats. Input [7, 3, 7, 9] with 3 and 7 valid gives [7,
            // 3].
            return kpiLookupIds.Where(valid.Contains).Distinct().ToList();
        }

        public List<DailySiteKpiFlatDTO> GetDailySiteKpiData(int orgId, int siteId, List<int> kpiLookupIds, DateTime fromDate, DateTime toDate)
        {
            // BETWEEN includes both fromDate and toDate, and DAYNAME supplies each row's weekday
            // name. Rows come in date order.
            return Query<DailySiteKpiFlatDTO>(@"SELECT d.plant_kpi_master_lookup_id AS KpiLookupId, pl.description AS KpiLookupName, d.kpi_date AS KpiDate,
                                                       DAYNAME(d.kpi_date) AS Day, d.count AS Count
                                                FROM daily_site_kpi_counts d
                                                JOIN plant_kpi_master_lookup pl ON pl.id = d.plant_kpi_master_lookup_id
                                                WHERE d.organisation_id = @OrgId AND d.site_id = @SiteId AND d.status = @Status
                                                  AND d.plant_kpi_master_lookup_id IN @Ids AND d.kpi_date BETWEEN @FromDate AND @ToDate
                                                ORDER BY d.kpi_date;",
                new { OrgId = orgId, SiteId = siteId, Ids = kpiLookupIds, FromDate = fromDate, ToDate = toDate, Status = RecordStatus.Active });
        }

        public List<MonthlySiteKpiFlatDTO> GetMonthlySiteKpiData(int orgId, List<int> siteIds, List<int> kpiLookupIds, DateTime fromMonth, DateTime toMonth)
        {
            // The month bounds are compared inclusively with BETWEEN. Rows are ordered by month,
            // then by site name. A site without a location row keeps a null name through the LEFT
            // JOIN.
            return Query<MonthlySiteKpiFlatDTO>(@"SELECT mc.site_id AS SiteId, loc.location_name AS SiteName, mc.plant_kpi_master_lookup_id AS KpiLookupId,
                                                         pl.description AS KpiLookupName, mc.kpi_month AS MonthDate, mc.count AS Count
                                                  FROM monthly_site_kpi_counts mc
                                                  JOIN plant_kpi_master_lookup pl ON pl.id = mc.plant_kpi_master_lookup_id
                                                  LEFT JOIN incident_locations loc ON loc.id = mc.site_id
                                                  WHERE mc.organisation_id = @OrgId AND mc.site_id IN @SiteIds AND mc.status = @Status
                                                    AND mc.plant_kpi_master_lookup_id IN @Ids AND mc.kpi_month BETWEEN @FromMonth AND @ToMonth
                                                  ORDER BY mc.kpi_month, loc.location_name;",
                new { OrgId = orgId, SiteIds = siteIds, Ids = kpiLookupIds, FromMonth = fromMonth, ToMonth = toMonth, Status = RecordStatus.Active });
        }

        public List<MonthlySiteKpiSiteDTO> GetSitesByIds(List<int> siteIds)
        {
            // A null or empty list returns an empty result without a query.
            if (siteIds == null || siteIds.Count == 0)
                return new List<MonthlySiteKpiSiteDTO>();
            // Has no status filter. An id with no location row is simply absent from the result.
            return Query<MonthlySiteKpiSiteDTO>("SELECT id AS SiteId, location_name AS SiteName FROM incident_locations WHERE id IN @Ids ORDER BY location_name;", new { Ids = siteIds });
        }

        #endregion
    }
}
