/*
 * Reads and writes assets, asset types, site links, attribute values, maintenance schedules, usage
 * readings and linked records as raw MySQL statements run through Dapper via the QueryList and
 * ExecuteSql helpers. Each call opens and closes the shared connection around one command. Most
 * reads keep only rows with status 1, and DeleteAsset just sets status to 0, so assets removed
 * that way drop out of those reads. Inserts that need the new key append SELECT LAST_INSERT_ID()
 * to the same command so the id comes back on the connection that created the row. Paged lists
 * turn a page number and limit into a MySQL LIMIT offset, count pages from one and treat a
 * non-positive limit as no limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The Assets (V1) members AssetsBLL and IotDevicesBLL call: assets with their sites, attribute values, types,
    /// maintenance schedules, linked incidents/tasks/inspections/projects and attachments, and the usage units and
    /// readings. An asset is removed by status (status 0), as the module's other reads expect.
    /// </summary>
    public partial class AssetsRepo
    {
        public List<UsageUnitDBO> GetUsageUnitsByOrgId(int orgId)
        {
            // Reuses the grouped per-organisation query with a one-element list; an organisation
            // with no active units has no key in that dictionary, so the caller gets an empty list
            // rather than null.
            return GetGroupedUsageUnitsByOrgId(new List<int> { orgId }).TryGetValue(orgId, out var units)
                ? units
                : new List<UsageUnitDBO>();
        }

        public int CreateMultipleAssetUsages(List<AssetsUsageDBO> usages)
        {
            // A null or empty batch returns 0 without touching the database.
            if (usages == null || !usages.Any()) return 0;
            // Given a list, Dapper runs the insert once per element and returns the summed
            // affected rows; every reading is stored as active (status 1) whatever the object
            // holds.
            return ExecuteSql(@"INSERT INTO asset_usage (asset_id, organisation_id, asset_usage, unit_id, recorded_on, status)
                                VALUES (@AssetId, @OrganisationId, @AssetUsage, @UnitId, @RecordedOn, 1);", usages);
        }

        /// <summary>
        /// Aliases the snake_case columns to AssetDBO property names so Dapper maps by name; any
        /// query using it must alias the assets table as a.
        /// </summary>
        private const string AssetColumns = @"a.id AS Id, a.organisation_id AS OrganisationId, a.unique_asset_id AS UniqueAssetId,
                a.name AS Name, a.brand AS Brand, a.model AS Model, a.description AS Description, a.asset_type_id AS AssetTypeId,
                a.start_date AS StartDate, a.end_date AS EndDate, a.company_id AS CompanyId, a.latitude AS Latitude,
                a.longitude AS Longitude, a.location AS Location, a.is_active AS IsActive, a.status AS Status,
                a.created_on AS CreatedOn, a.modified_on AS ModifiedOn";

        public int InsertAsset(AssetDBO asset)
        {
            // is_active and status are forced to 1 and both timestamps to the current UTC time;
            // the second statement's row is the new id, and First throws if nothing comes back.
            return QueryList<int>(@"INSERT INTO assets (organisation_id, unique_asset_id, name, brand, model, description, asset_type_id,
                        start_date, end_date, company_id, latitude, longitude, location, is_active, status, created_by, created_on, modified_on)
                    VALUES (@OrganisationId, @UniqueAssetId, @Name, @Brand, @Model, @Description, @AssetTypeId, @StartDate, @EndDate,
                        @CompanyId, @Latitude, @Longitude, @Location, 1, 1, @CreatedBy, UTC_TIMESTAMP(), UTC_TIMESTAMP());
                    SELECT LAST_INSERT_ID();", asset).First();
        }

        public int UpdateAsset(AssetDBO asset)
        {
            // Only an active asset of the same organisation is changed, so a wrong id, another
            // organisation's asset or a removed asset yields 0; is_active, status and the creator
            // are never touched here.
            return ExecuteSql(@"UPDATE assets SET unique_asset_id = @UniqueAssetId, name = @Name, brand = @Brand, model = @Model,
                        description = @Description, asset_type_id = @AssetTypeId, start_date = @StartDate, end_date = @EndDate,
                        company_id = @CompanyId, latitude = @Latitude, longitude = @Longitude, location = @Location,
                        modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                    WHERE id = @Id AND organisation_id = @OrganisationId AND status = 1;", asset);
        }

        public int DeleteAsset(AssetDBO asset)
        {
            // A removed asset no longer matches status = 1, so deleting it again returns 0; only
            // Id and OrganisationId are read from the object.
            return ExecuteSql("UPDATE assets SET status = 0, modified_on = UTC_TIMESTAMP() WHERE id = @Id AND organisation_id = @OrganisationId AND status = 1;",
                new { asset.Id, asset.OrganisationId });
        }

        public void DeleteLocationIdByAssetId(int assetId)
        {
            // Deactivates every site link of the asset with no organisation or status condition.
            ExecuteSql("UPDATE asset_locations SET status = 0 WHERE asset_id = @AssetId;", new { AssetId = assetId });
        }

        public AssetDBO GetAssetByOrgIdAssetId(int orgId, int assetId)
        {
            // Null when the asset is missing, removed or belongs to another organisation.
            return QueryList<AssetDBO>("SELECT " + AssetColumns + " FROM assets a WHERE a.id = @AssetId AND a.organisation_id = @OrgId AND a.status = 1;",
                new { AssetId = assetId, OrgId = orgId }).FirstOrDefault();
        }

        public List<AssetDBO> GetAssetsByOrgId(int orgId)
        {
            // Newest assets first, by descending id.
            return QueryList<AssetDBO>("SELECT " + AssetColumns + " FROM assets a WHERE a.organisation_id = @OrgId AND a.status = 1 ORDER BY a.id DESC;",
                new { OrgId = orgId });
        }

        public int GetAssetOrgId(int assetId)
        {
            // Has no status filter, so a removed asset still reports its organisation; an unknown
            // id gives 0 from FirstOrDefault on int.
            return QueryList<int>("SELECT organisation_id FROM assets WHERE id = @AssetId;", new { AssetId = assetId }).FirstOrDefault();
        }

        public int UpdateAssetQrCodeImagePath(int assetId, string qrCodeImagePath)
        {
            // Writes the path by asset id alone, with no organisation or status condition.
            return ExecuteSql("UPDATE assets SET qr_code_png_path = @Path WHERE id = @AssetId;", new { AssetId = assetId, Path = qrCodeImagePath });
        }

        public async Task<string> GetAssetQrCodeImagePath(int assetId)
        {
            bool isOpened = false;
            try
            {
                // The flag from OpenConnection goes to CloseConnection in finally, so the
                // connection is closed on both return and exception.
                isOpened = OpenConnection();
                // Null when the asset does not exist or has no stored path.
                return await _conn.QueryFirstOrDefaultAsync<string>("SELECT qr_code_png_path FROM assets WHERE id = @AssetId;", new { AssetId = assetId });
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<AssetChecksDBO> GetAssetChecksByAssetIdAsync(int assetId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns only the newest active checks row, by highest id, or null when there is
                // none.
                return await _conn.QueryFirstOrDefaultAsync<AssetChecksDBO>(
                    "SELECT asset_id AS AssetId, checks AS Checks FROM asset_checks WHERE asset_id = @AssetId AND status = 1 ORDER BY id DESC LIMIT 1;",
                    new { AssetId = assetId });
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- sites ----

        /// <summary>Places the asset at the site and returns the site id.</summary>
        public int InsertIncidentLocationForAsset(int locationId, int assetId)
        {
            // The INSERT ... SELECT with NOT EXISTS adds a row only when no active link of this
            // asset and site exists, so calling it twice leaves one active link.
            ExecuteSql(@"INSERT INTO asset_locations (asset_id, location_id, status)
                         SELECT @AssetId, @LocationId, 1 FROM DUAL
                         WHERE NOT EXISTS (SELECT 1 FROM asset_locations WHERE asset_id = @AssetId AND location_id = @LocationId AND status = 1);",
                new { AssetId = assetId, LocationId = locationId });
            // Returns the site id passed in whether or not a row was added; it is never an insert
            // id.
            return locationId;
        }

        public List<int> GetLocationsByAssetId(int assetId)
        {
            return QueryList<int>("SELECT location_id FROM asset_locations WHERE asset_id = @AssetId AND status = 1 ORDER BY location_id;", new { AssetId = assetId });
        }

        /// <summary>The ids among locationIds that are active sites of the organisation.</summary>
        public List<int> GetIncidentLocationsByOrgIdandLocationId(int orgId, List<int> locationIds)
        {
            // Dapper expands the list into an IN clause and an empty list matches nothing; callers
            // can compare the result with the input to find ids that are not active sites of the
            // organisation.
            return QueryList<int>("SELECT id FROM incident_locations WHERE organisation_id = @OrgId AND id IN @Ids AND status = 1;",
                new { OrgId = orgId, Ids = locationIds });
        }

        // ---- attribute values ----

        public int InsertAssetAttributeValues(int assetId, int featureId, string value, int orgId)
        {
            // Always adds a new active row; it does not check for an existing value of the same
            // feature.
            return ExecuteSql(@"INSERT INTO asset_attribute_values (asset_id, feature_id, attribute_value, organisation_id, status, created_on)
                                VALUES (@AssetId, @FeatureId, @Value, @OrgId, 1, UTC_TIMESTAMP());",
                new { AssetId = assetId, FeatureId = featureId, Value = value, OrgId = orgId });
        }

        public int UpdateAssetAttributeValues(int assetId, int featureId, string value, int orgId)
        {
            // Updates every active value of this asset and feature in the organisation and keeps
            // the affected-row count.
            int updated = ExecuteSql(@"UPDATE asset_attribute_values SET attribute_value = @Value, modified_on = UTC_TIMESTAMP()
                                       WHERE asset_id = @AssetId AND feature_id = @FeatureId AND organisation_id = @OrgId AND status = 1;",
                new { AssetId = assetId, FeatureId = featureId, Value = value, OrgId = orgId });
            // Falls back to an insert when nothing was updated: the first save of a feature
            // updates 0 rows and inserts 1, a later save updates that row and returns 1.
            return updated > 0 ? updated : InsertAssetAttributeValues(assetId, featureId, value, orgId);
        }

        // ---- types ----

        private const string AssetTypeColumns = "id AS Id, asset_type AS AssetType, org_id AS OrganisationId, IFNULL(is_default, 0) AS IsDefault, configuration AS Configuration, status AS Status";

        /// <summary>
        /// Maps by hand through a dynamic row because Configuration is stored as JSON text and must
        /// become a JToken; the where text is inserted verbatim before LIMIT 1, so it may end with
        /// ORDER BY.
        /// </summary>
        private AssetTypesDBO ReadAssetType(string where, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var row = _conn.QueryFirstOrDefault("SELECT " + AssetTypeColumns + " FROM asset_types WHERE " + where + " LIMIT 1;", param);
                // No matching type gives null rather than an empty object.
                if (row == null) return null;
                // Copied to a typed string so the blank check and JToken.Parse get a string rather
                // than a dynamic value.
                string configuration = row.Configuration;
                return new AssetTypesDBO
                {
                    Id = (int)row.Id,
                    AssetType = row.AssetType,
                    OrganisationId = (int?)row.OrganisationId,
                    IsDefault = Convert.ToInt32(row.IsDefault) == 1,
                    Configuration = string.IsNullOrWhiteSpace(configuration) ? null : Newtonsoft.Json.Linq.JToken.Parse(configuration),
                    Status = row.Status == null ? 0 : Convert.ToInt32(row.Status)
                };
            }
            finally { CloseConnection(isOpened); }
        }

        public int CreateAssetType(string assetType, int? orgId, string configuration)
        {
            // New types are never default and start active; the name is trimmed, and a null name
            // or organisation is stored as NULL.
            return QueryList<int>(@"INSERT INTO asset_types (asset_type, org_id, is_default, configuration, status) VALUES (@AssetType, @OrgId, 0, @Configuration, 1);
                                    SELECT LAST_INSERT_ID();", new { AssetType = assetType?.Trim(), OrgId = orgId, Configuration = configuration }).First();
        }

        public int UpdateAssetType(int orgId, int assetTypeId, string assetType, string configuration)
        {
            // Changes only an active type owned by the organisation, so a default type not owned
            // by it is left alone and 0 is returned.
            return ExecuteSql("UPDATE asset_types SET asset_type = @AssetType, configuration = @Configuration WHERE id = @Id AND org_id = @OrgId AND status = 1;",
                new { Id = assetTypeId, OrgId = orgId, AssetType = assetType?.Trim(), Configuration = configuration });
        }

        public AssetTypesDBO GetAssetTypeByOrgAndAssetTypeId(int orgId, int assetTypeId)
        {
            // A type is visible to an organisation when it owns it or when it is a default type.
            return ReadAssetType("id = @Id AND (org_id = @OrgId OR is_default = 1) AND status = 1", new { Id = assetTypeId, OrgId = orgId });
        }

        public string GetAssetTypeByOrgIdAndAssetTypeId(int orgId, int assetTypeId)
        {
            // Just the type's name, or null when the type is not visible to the organisation.
            return GetAssetTypeByOrgAndAssetTypeId(orgId, assetTypeId)?.AssetType;
        }

        public AssetTypesDBO GetDefaultAssetType()
        {
            // Picks the default type with the lowest id; with no default type an empty
            // AssetTypesDBO comes back instead of null.
            return ReadAssetType("is_default = 1 AND status = 1 ORDER BY id", new { }) ?? new AssetTypesDBO();
        }

        public int? GetAssetTypeIdByOrgIdAssetType(int orgId, string assetType)
        {
            // Matches the exact name among the organisation's own active types only, so default
            // types are not found here; null when none matches.
            return QueryList<int?>("SELECT id FROM asset_types WHERE org_id = @OrgId AND asset_type = @AssetType AND status = 1 LIMIT 1;",
                new { OrgId = orgId, AssetType = assetType }).FirstOrDefault();
        }

        public int GetAssetTypeIdByOrgIdandAssetType(int orgId, string assetType)
        {
            // Turns the missing case into 0.
            return GetAssetTypeIdByOrgIdAssetType(orgId, assetType) ?? 0;
        }

        /// <summary>The given type id when such a type exists, else the default type's id.</summary>
        public int? CheckAssetTypeId(int? assetTypeId)
        {
            // Checks existence across all organisations; a null id matches nothing and falls
            // through to the default.
            int? found = QueryList<int?>("SELECT id FROM asset_types WHERE id = @Id AND status = 1;", new { Id = assetTypeId }).FirstOrDefault();
            // For example an unknown id 7 with default type 1 returns 1; when no default type
            // exists the empty object's Id is not positive and the result is null.
            return found ?? (GetDefaultAssetType().Id > 0 ? GetDefaultAssetType().Id : (int?)null);
        }

        // ---- linked records ----

        public List<IncidentDBO> GetIncidentsByAssetId(int assetId)
        {
            // Links incidents through incident_assets with no status filter on either table,
            // newest incident first.
            return QueryList<IncidentDBO>(@"SELECT i.id AS Id, i.organisation_id AS OrganisationId, i.incident_uid AS IncidentUid,
                        i.incident_description AS IncidentDescription, i.location_id AS LocationId, i.created AS CreatedOn
                    FROM incident_assets ia JOIN incidents i ON i.id = ia.incident_id
                    WHERE ia.asset_id = @AssetId ORDER BY i.id DESC;", new { AssetId = assetId });
        }

        public List<TaskDTO> GetTasksByAssetId(int assetId)
        {
            // IFNULL treats a NULL status on the link or the task as active.
            return QueryList<TaskDTO>(@"SELECT t.id AS Id, t.task_uid AS TaskUid, t.task_title AS TaskTitle, t.task_description AS TaskDescription,
                        t.due_date AS DueDate, t.created_on AS CreatedOn, t.status AS Status
                    FROM task_assets ta JOIN tasks t ON t.id = ta.task_id
                    WHERE ta.asset_id = @AssetId AND IFNULL(ta.status, 1) = 1 AND IFNULL(t.status, 1) = 1 ORDER BY t.id DESC;", new { AssetId = assetId });
        }

        public List<AssetInspectionDTO> GetInspectionsByAssetId(int assetId)
        {
            // NULL numeric columns come back as 0, and a NULL status counts as active.
            return QueryList<AssetInspectionDTO>(@"SELECT id AS Id, uid AS Uid, name AS Name, IFNULL(inspection_type_id, 0) AS InspectionTypeId,
                        IFNULL(organisation_id, 0) AS OrganisationId, IFNULL(site_id, 0) AS SiteId,
                        IFNULL(inspection_status_id, 0) AS InspectionStatusId, created_on AS CreatedOn, IFNULL(created_by, 0) AS CreatedBy
                    FROM inspections WHERE asset_id = @AssetId AND IFNULL(status, 1) = 1 ORDER BY id DESC;", new { AssetId = assetId });
        }

        public List<ProjectDropdownDto> GetProjectsByAssetId(int assetId)
        {
            // Only active project links, ordered by project id.
            return QueryList<ProjectDropdownDto>(@"SELECT p.id AS Id, p.project_name AS ProjectName
                    FROM asset_projects ap JOIN projects p ON p.id = ap.project_id
                    WHERE ap.asset_id = @AssetId AND ap.status = 1 ORDER BY p.id;", new { AssetId = assetId });
        }

        public List<IncidentHistoryAttachmentDBO> GetAssetAttachments(int assetId, EntityType entityType)
        {
            // The entity type enum is passed as its integer value; a NULL status counts as active.
            return QueryList<IncidentHistoryAttachmentDBO>(@"SELECT id AS Id, entity_type AS EntityType, entity_id AS EntityId,
                        attachment_type AS AttachmentTypeName, path AS Path, created_by AS CreatedBy, created AS Created, file_name AS FileName
                    FROM attachments WHERE entity_id = @AssetId AND entity_type = @EntityType AND IFNULL(status, 1) = 1;",
                new { AssetId = assetId, EntityType = (int)entityType });
        }

        // ---- maintenance ----

        public List<AssetMaintenanceDTO> GetAssetDetailsByOrgId(int orgId, AssetMaintenanceFilter filter)
        {
            // Returns schedules of active assets placed at one or more of the filter's sites; a
            // null filter or site list becomes an empty list, which Dapper expands to an IN that
            // matches nothing, so the result is empty.
            return QueryList<AssetMaintenanceDTO>(@"SELECT m.id AS Id, m.asset_id AS AssetId, at.asset_type AS AssetType, m.organisation_id AS OrganisationId,
                        m.start_date AS StartDate, m.frequency AS Frequency, m.module_category_id AS ModuleCategoryId, m.comment AS Comment,
                        m.created_on AS CreatedOn, m.modified_on AS ModifiedOn, m.status AS Status,
                        a.name AS Name, a.brand AS Brand, a.unique_asset_id AS UniqueAssetId
                    FROM asset_maintenance m
                    JOIN assets a ON a.id = m.asset_id AND a.status = 1
                    LEFT JOIN asset_types at ON at.id = a.asset_type_id
                    WHERE m.organisation_id = @OrgId AND m.status = 1
                      AND EXISTS (SELECT 1 FROM asset_locations al WHERE al.asset_id = a.id AND al.status = 1 AND al.location_id IN @SiteIds)
                    ORDER BY m.id;", new { OrgId = orgId, SiteIds = filter?.SiteId ?? new List<int>() });
        }

        public List<AssetMaintenanceDBO> GetAssetMaintenanceByOrgIdAndAssetId(int orgId, int assetId)
        {
            return QueryList<AssetMaintenanceDBO>(@"SELECT id AS Id, asset_id AS AssetId, organisation_id AS OrganisationId, start_date AS StartDate,
                        frequency AS Frequency, module_category_id AS ModuleCategoryId, comment AS Comment, created_on AS CreatedOn,
                        modified_on AS ModifiedOn, status AS Status, mimeto_module_id AS MimetoModuleId
                    FROM asset_maintenance WHERE organisation_id = @OrgId AND asset_id = @AssetId AND status = 1 ORDER BY id;",
                new { OrgId = orgId, AssetId = assetId });
        }

        public List<AssetMaintenanceRoleRow> GetAssetMaintenanceRolesByAssetMaintenanceIds(List<int> assetMaintenanceIds, int orgId)
        {
            // The join to asset_maintenance restricts the roles to schedules of the given
            // organisation; an empty id list matches nothing.
            return QueryList<AssetMaintenanceRoleRow>(@"SELECT r.asset_maintenance_id AS AssetMaintenanceId, r.mimeto_role_id AS RoleId
                    FROM asset_maintenance_roles r JOIN asset_maintenance m ON m.id = r.asset_maintenance_id
                    WHERE r.asset_maintenance_id IN @Ids AND m.organisation_id = @OrgId AND r.status = 1;", new { Ids = assetMaintenanceIds, OrgId = orgId });
        }

        public List<AssetMaintenanceUserRow> GetAssetMaintenanceUsersByAssetMaintenanceIds(List<int> assetMaintenanceIds, int orgId)
        {
            // Same organisation check as for roles, applied to the assigned users.
            return QueryList<AssetMaintenanceUserRow>(@"SELECT u.asset_maintenance_id AS AssetMaintenanceId, u.user_id AS UserId
                    FROM asset_maintenance_users u JOIN asset_maintenance m ON m.id = u.asset_maintenance_id
                    WHERE u.asset_maintenance_id IN @Ids AND m.organisation_id = @OrgId AND u.status = 1;", new { Ids = assetMaintenanceIds, OrgId = orgId });
        }

        public List<UsageMaintenanceDBO> GetUsageMaintenanceByOrgIdAndAssetId(int orgId, int assetId)
        {
            // The organisation's active usage-based schedules for one asset, in id order.
            return QueryList<UsageMaintenanceDBO>(@"SELECT id AS Id, asset_id AS AssetId, usage_limit AS UsageLimit, unit_id AS UnitId,
                        last_serviced_at AS LastServicedAt, reminder_alert_before AS ReminderAlertBefore, is_reminder_alert_sent AS IsReminderAlertSent,
                        organisation_id AS OrganisationId, mimeto_module_id AS MimetoModuleId, module_category_id AS ModuleCategoryId
                    FROM usage_maintenance WHERE organisation_id = @OrgId AND asset_id = @AssetId AND status = 1 ORDER BY id;",
                new { OrgId = orgId, AssetId = assetId });
        }

        // ---- lists ----

        /// <summary>One page of the assets of the filter's organisations, with the total.</summary>
        public (List<AssetDBO> Assets, int Total) GetAssets(AssetsFilter filter)
        {
            // These two conditions always apply; a null OrgId list becomes empty, so no assets
            // match.
            var where = new List<string> { "a.status = 1", "a.organisation_id IN @OrgIds" };
            // Each optional filter adds its condition only when it has a value, and whereSql is
            // shared by the page query and the count so the total reflects the same filters.
            if (filter.AssetTypeId != null && filter.AssetTypeId.Any()) where.Add("a.asset_type_id IN @AssetTypeIds");
            if (filter.LocationId != null && filter.LocationId.Any())
                where.Add("EXISTS (SELECT 1 FROM asset_locations al WHERE al.asset_id = a.id AND al.status = 1 AND al.location_id IN @LocationIds)");
            if (filter.IsActive.HasValue) where.Add("a.is_active = @IsActive");
            // The term is wrapped in % so it matches anywhere in the name, unique id or brand; the
            // Search parameter is built even when no condition uses it.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm)) where.Add("(a.name LIKE @Search OR a.unique_asset_id LIKE @Search OR a.brand LIKE @Search)");
            string whereSql = string.Join(" AND ", where);
            // A non-positive limit means no limit and a non-positive page means page 1.
            int limit = filter.PageLimit > 0 ? filter.PageLimit : int.MaxValue;
            int page = filter.PageNumber > 0 ? filter.PageNumber : 1;
            // The offset is computed in long so a large page times limit cannot overflow int; page
            // 3 with limit 20 gives offset 40, and with no limit the offset is 0 and LIMIT takes
            // int.MaxValue.
            var p = new
            {
                OrgIds = filter.OrgId ?? new List<int>(), AssetTypeIds = filter.AssetTypeId, LocationIds = filter.LocationId,
                IsActive = filter.IsActive, Search = "%" + filter.SearchTerm + "%",
                Offset = limit == int.MaxValue ? 0 : (long)(page - 1) * limit, Limit = limit
            };
            // LEFT JOIN keeps assets without a type; rows are ordered newest first.
            var assets = QueryList<AssetDBO>("SELECT " + AssetColumns + ", at.asset_type AS AssetType FROM assets a LEFT JOIN asset_types at ON at.id = a.asset_type_id WHERE "
                + whereSql + " ORDER BY a.id DESC LIMIT @Offset, @Limit;", p);
            // The count needs no join because no condition refers to asset_types.
            int total = QueryList<int>("SELECT COUNT(*) FROM assets a WHERE " + whereSql + ";", p).First();
            return (assets, total);
        }

        public List<AssetDBO> GetAssetsForDropdown(int orgId, AssetDropdownFilter filter)
        {
            // Each null filter value turns its condition off through @X IS NULL; only active,
            // enabled assets are listed, by name.
            return QueryList<AssetDBO>(@"SELECT a.id AS Id, a.unique_asset_id AS UniqueAssetId, a.name AS Name, a.asset_type_id AS AssetTypeId, a.company_id AS CompanyId
                    FROM assets a
                    WHERE a.organisation_id = @OrgId AND a.status = 1 AND a.is_active = 1
                      AND (@AssetTypeId IS NULL OR a.asset_type_id = @AssetTypeId)
                      AND (@CompanyId IS NULL OR a.company_id = @CompanyId)
                      AND (@SiteId IS NULL OR EXISTS (SELECT 1 FROM asset_locations al WHERE al.asset_id = a.id AND al.status = 1 AND al.location_id = @SiteId))
                    ORDER BY a.name;", new { OrgId = orgId, filter?.AssetTypeId, filter?.CompanyId, filter?.SiteId });
        }

        public List<AssetTypesDBO> GetAssetTypes(AssetTypeFilters filter)
        {
            // Null organisation ids are dropped from the filter.
            var orgIds = (filter?.OrgId ?? new List<int?>()).Where(o => o.HasValue).Select(o => o.Value).ToList();
            // A null filter or non-positive limit means no limit, and page numbers below 1 become
            // page 1.
            int limit = filter != null && filter.PageLimit > 0 ? filter.PageLimit : int.MaxValue;
            int page = filter != null && filter.PageNumber > 0 ? filter.PageNumber : 1;
            // Default types sort before the organisation's own, then by name; a null search
            // disables the name condition.
            return QueryList<AssetTypesDBO>(@"SELECT id AS Id, asset_type AS AssetType, org_id AS OrganisationId, IFNULL(is_default, 0) AS IsDefault, status AS Status
                    FROM asset_types
                    WHERE status = 1 AND (is_default = 1 OR org_id IN @OrgIds) AND (@Search IS NULL OR asset_type LIKE @Search)
                    ORDER BY is_default DESC, asset_type LIMIT @Offset, @Limit;",
                new
                {
                    OrgIds = orgIds.Any() ? orgIds : new List<int> { 0 },
                    Search = string.IsNullOrWhiteSpace(filter?.SearchTerm) ? null : "%" + filter.SearchTerm + "%",
                    Offset = limit == int.MaxValue ? 0 : (long)(page - 1) * limit, Limit = limit
                });
        }

        public List<AssetsUsageResponseDTO> GetAssetUsage(int orgId, int assetId, int pageNumber, int pageLimit)
        {
            // Same paging rules as GetAssets; readings come newest first, and a missing unit
            // leaves UnitName null.
            int limit = pageLimit > 0 ? pageLimit : int.MaxValue;
            int page = pageNumber > 0 ? pageNumber : 1;
            return QueryList<AssetsUsageResponseDTO>(@"SELECT u.id AS Id, u.asset_id AS AssetId, u.organisation_id AS OrganisationId, u.asset_usage AS AssetUsage,
                        u.unit_id AS UnitId, un.unit AS UnitName, u.recorded_on AS RecordedOn
                    FROM asset_usage u LEFT JOIN usage_units un ON un.id = u.unit_id
                    WHERE u.organisation_id = @OrgId AND u.asset_id = @AssetId AND u.status = 1
                    ORDER BY u.recorded_on DESC LIMIT @Offset, @Limit;",
                new { OrgId = orgId, AssetId = assetId, Offset = limit == int.MaxValue ? 0 : (long)(page - 1) * limit, Limit = limit });
        }

        public List<AssetStatsDBO> GetAssetStats(int orgId, int? assetId, int fromYearMonth, int toYearMonth)
        {
            // year * 100 + month turns each row into one comparable number, so month 3 of year Y
            // to month 2 of year Y + 1 is the range Y*100+3 to (Y+1)*100+2; a null assetId returns
            // every asset's rows.
            return QueryList<AssetStatsDBO>(@"SELECT s.id AS Id, s.asset_id AS AssetId, s.asset_type_id AS AssetTypeId, s.month AS Month, s.year AS Year,
                        s.total_resolved_incidents AS TotalResolvedIncidents, s.total_resolved_days AS TotalResolvedDays,
                        s.max_resolved_days AS MaxResolvedDays, s.min_resolved_days AS MinResolvedDays, s.avg_resolve_days AS AvgResolveDays,
                        s.incidents_list AS IncidentsListStr, s.resolved_incidents_list AS ResolvedIncidentsListStr, s.organisation_id AS OrganisationId,
                        a.name AS AssetName, a.unique_asset_id AS UniqueAssetId, s.created_on AS CreatedOn
                    FROM asset_stats s LEFT JOIN assets a ON a.id = s.asset_id
                    WHERE s.organisation_id = @OrgId AND (@AssetId IS NULL OR s.asset_id = @AssetId)
                      AND s.year * 100 + s.month BETWEEN @From AND @To
                    ORDER BY s.year, s.month, s.asset_id;", new { OrgId = orgId, AssetId = assetId, From = fromYearMonth, To = toYearMonth });
        }

        public List<AssetMaintenanceMimetoModule> GetAssetMaintenanceMimetoModules()
        {
            // Rows with a NULL status count as active, and NULL module ids read as 0.
            return QueryList<AssetMaintenanceMimetoModule>(@"SELECT id AS Id, module_name AS ModuleName, IFNULL(mimeto_module_id, 0) AS MimetoModuleId, IFNULL(status, 1) AS Status
                    FROM asset_maintenance_mimeto_modules WHERE IFNULL(status, 1) = 1 ORDER BY id;", new { });
        }

        /// <summary>The organisation's categories of a module, read from the module's category table.</summary>
        public List<KeyValuePair<int, string>> GetModuleCategories(ModuleMetaConfig config, int orgId)
        {
            // The config's table and column names go into the SQL as text, so they must be real
            // identifiers and the table must have a status column; Dapper fills the tuple by
            // column position before each row becomes a KeyValuePair.
            return QueryList<(int Id, string Name)>("SELECT " + config.IdCol + " AS Id, " + config.NameCol + " AS Name FROM " + config.Table
                    + " WHERE " + config.OrgCol + " = @OrgId AND status = 1 ORDER BY " + config.NameCol + ";", new { OrgId = orgId })
                .Select(r => new KeyValuePair<int, string>(r.Id, r.Name)).ToList();
        }

        public int? GetAssetIdByUniqueAssetId(int orgId, string uniqueAssetId)
        {
            // Null when no active asset of the organisation has this unique id.
            return QueryList<int?>("SELECT id FROM assets WHERE organisation_id = @OrgId AND unique_asset_id = @Uid AND status = 1 LIMIT 1;",
                new { OrgId = orgId, Uid = uniqueAssetId }).FirstOrDefault();
        }
    }
}
