/*
 * Reads and writes per-organisation module settings through Dapper: custom module names,
 * permit-to-work preference flags, grid filter preferences and the links between portal modules
 * and app modules. Grid filter preferences live in two tables. A header row in
 * organisation_grid_filter_preferences belongs to an organisation, and lookup rows in
 * organisation_grid_filter_preferences_lookup point to it and hold one JSON document per module.
 * InsertOrgGridPreference returns the header id that lookup rows need as
 * OrganisationFilterPreferencesId, so it runs before InsertOrgGridPreferenceLookupBulk. Most
 * methods call OpenConnection first and pass the flag it returns to CloseConnection in a finally
 * block, so the shared _conn is handled the same way on success and on exception.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {
        #region Public Methods

        /// <summary>
        /// Retrieves custom module names grouped by module ID for a given organisation.
        /// </summary>
        public Dictionary<int, string> GetCustomModuleNamesByOrganisation(int organisationId, List<int> mimetoModuleIds)
        {
            var result = new Dictionary<int, string>();
            var isOpened = false;

            try
            {
                // A null or empty id list returns the empty dictionary before any connection is
                // opened, so isOpened stays false when the finally block runs.
                if (mimetoModuleIds == null || mimetoModuleIds.Count == 0)
                {
                    return result;
                }

                const string query = @"
            SELECT mimeto_module_id, custom_name
            FROM modules_name_customisations
            WHERE organisation_id = @OrganisationId
              AND mimeto_module_id IN @ModuleIds
              AND status = @ActiveStatus";

                isOpened = OpenConnection();

                // Dapper expands the ModuleIds list into the IN clause. Grouping keeps one name
                // per module when several active rows match. For rows (5,"A"), (5,"B") and (7,"C")
                // the result is {5:"A", 7:"C"}. The query has no ORDER BY, so which duplicate
                // counts as first depends on the order the database returns.
                result = _conn
                    .Query(query, new { OrganisationId = organisationId, ModuleIds = mimetoModuleIds, ActiveStatus = (int)RecordStatus.Active })
                    .GroupBy(row => (int)row.mimeto_module_id)
                    .ToDictionary(g => g.Key, g => (string)g.First().custom_name);
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return result;
        }


        /// <summary>
        /// Same filtering, grouping and empty-input behaviour as the synchronous overload. Only the
        /// query itself is awaited, since OpenConnection is still called synchronously.
        /// </summary>
        public async Task<Dictionary<int, string>> GetCustomModuleNamesByOrganisationAsync(int organisationId, List<int> mimetoModuleIds)
        {

            var result = new Dictionary<int, string>();
            var isOpened = false;

            try
            {
                if (mimetoModuleIds == null || mimetoModuleIds.Count == 0)
                {
                    return result;
                }

                const string query = @"
                    SELECT mimeto_module_id, custom_name
                    FROM modules_name_customisations
                    WHERE organisation_id = @OrganisationId
                      AND mimeto_module_id IN @ModuleIds
                      AND status = @ActiveStatus";

                isOpened = OpenConnection();

                // The parentheses make the await complete before GroupBy runs on the materialised
                // rows.
                result = (await _conn
                    .QueryAsync(query, new { OrganisationId = organisationId, ModuleIds = mimetoModuleIds, ActiveStatus = (int)RecordStatus.Active }))
                    .GroupBy(row => (int)row.mimeto_module_id)
                    .ToDictionary(g => g.Key, g => (string)g.First().custom_name);
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return result;
        }


        /// <summary>
        /// Inserts one preference row per call for the organisation, storing the JSON as given next
        /// to the three flags from PtwPreferenceFlags. Nothing here checks whether the organisation
        /// already has a row.
        /// </summary>
        public void InsertIntoPtwOrganisationPreferences(string preferenceJson, int orgId, PtwPreferenceFlags flags)
        {
            var isOpened = false;
            try
            {
                const string query = @" INSERT INTO ptw_organisation_preference 
                    (organisation_id, ptw_preferences, enable_auto_close, enable_auto_updates, enable_auto_suspend)
                    VALUES 
                    (@OrgId, @PreferenceJson, @EnableAutoClose, @EnableAutoUpdates, @EnableAutoSuspend);";

                var parameters = new
                {
                    OrgId = orgId,
                    PreferenceJson = preferenceJson,
                    EnableAutoClose = flags.EnableAutoClose,
                    EnableAutoUpdates = flags.EnableAutoUpdates,
                    EnableAutoSuspend = flags.EnableAutoSuspend
                };

                isOpened = OpenConnection();

                _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds a map from module id to preferences JSON from the active lookup rows under the
        /// organisation's active header rows. Both the header and the lookup status are compared
        /// against the same Status parameter.
        /// </summary>
        public Dictionary<int, string> GetAllModuleDefaultPreferenceFromDefaultOrgId(int orgId)
        {
            var isOpened = false;
            var result  = new Dictionary<int, string>();

            try
            {
                const string query = @"SELECT ogl.mimeto_module_id, ogl.preferences_json
                         FROM organisation_grid_filter_preferences AS og
                         JOIN organisation_grid_filter_preferences_lookup AS ogl 
                             ON og.id = ogl.organisation_filter_preferences_id
                         WHERE og.organisation_id = @OrgId 
                           AND og.status = @Status 
                           AND ogl.status = @Status";

                var parameters = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                foreach (var row in this._conn.Query(query, parameters))
                {
                    // Convert.ToInt32 accepts whatever numeric type the driver returns for
                    // mimeto_module_id.
                    int moduleId = Convert.ToInt32(row.mimeto_module_id);
                    string json = row.preferences_json;

                    // The indexer overwrites on repeated module ids, so the last row read wins. If
                    // module 3 appears with "{a}" and then "{b}", the map holds "{b}".
                    // GetCustomModuleNamesByOrganisation keeps the first row instead.
                    result[moduleId] = json;
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return result;
        }

        public int InsertOrgGridPreference(OrgGridPreferenceDBO orgGridPreference)
        {
            const string query = "INSERT INTO organisation_grid_filter_preferences(uid,organisation_id,created_on,modified_on,created_by,modified_by,status)" +
                                "VALUES(@OrgGridPreferenceUId,@OrganisationId,@CreatedOn,@ModifiedOn,@CreatedBy,@ModifiedBy,@Status);" +
                                "SELECT LAST_INSERT_ID();";

            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The INSERT returns no rows, so ExecuteScalar reads the first column of the
                // SELECT LAST_INSERT_ID() result, which is the id of the header row just inserted
                // on this connection.
                return _conn.ExecuteScalar<int>(query, orgGridPreference);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns id-to-name pairs for the requested modules. Ids with no matching row are absent
        /// from the dictionary, and the status column is not filtered.
        /// </summary>
        public Dictionary<int, string> GetModuleNamesByModuleIds(List<int> moduleIds)
        {
            var isOpened = false;
            var result = new Dictionary<int, string>();

            try
            {
                const string query = @"SELECT id, name
                         FROM mimeto_modules
                         WHERE id IN @ModuleIds;";

                isOpened = OpenConnection();

                var rows = _conn.Query(query, new { ModuleIds = moduleIds });

                foreach (var row in rows)
                {
                    // Unlike the Convert.ToInt32 call above, this direct cast expects the driver
                    // to return id as a 32-bit integer.
                    int id = (int)row.id;
                    string name = row.name;
                    result[id] = name;
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return result;
        }

        /// <summary>
        /// Inserts all lookup rows in one multi-row INSERT and returns the ids assigned to them, in
        /// list order.
        /// </summary>
        public List<int> InsertOrgGridPreferenceLookupBulk(List<OrgGridPreferenceLookupDBO> lookups)
        {
            var isOpened = false;

            try
            {
                // An empty list returns an empty id list without touching the connection or
                // building SQL.
                if (lookups != null && lookups.Count == 0)
                {
                    return new List<int>();
                }

                isOpened = OpenConnection();

                var sb = new StringBuilder();
                sb.Append("INSERT INTO organisation_grid_filter_preferences_lookup ");
                // The column order here must match the order of the placeholders appended for each
                // row below.
                sb.Append("(organisation_filter_preferences_id, mimeto_module_id, preference_name, preferences_json, created_on, modified_on, created_by, modified_by, status) VALUES ");

                var parameters = new DynamicParameters();

                // Each row gets its own numbered parameter names, such as MimetoModuleId0 and
                // MimetoModuleId1, so the values of different rows in one statement do not collide.
                for (int i = 0; i < lookups.Count; i++)
                {
                    sb.Append($"(@OrganisationFilterPreferencesId{i}, @MimetoModuleId{i}, @PreferenceName{i}, @PreferencesJson{i}, ");
                    sb.Append($"@CreatedOn{i}, @ModifiedOn{i}, @CreatedBy{i}, @ModifiedBy{i}, @Status{i}),");

                    parameters.Add($"OrganisationFilterPreferencesId{i}", lookups[i].OrganisationFilterPreferencesId);
                    parameters.Add($"MimetoModuleId{i}", lookups[i].MimetoModuleId);
                    parameters.Add($"PreferenceName{i}", lookups[i].PreferenceName);
                    parameters.Add($"PreferencesJson{i}", lookups[i].PreferencesJson);
                    parameters.Add($"CreatedOn{i}", lookups[i].CreatedOn);
                    parameters.Add($"ModifiedOn{i}", lookups[i].ModifiedOn);
                    parameters.Add($"CreatedBy{i}", lookups[i].CreatedBy);
                    parameters.Add($"ModifiedBy{i}", lookups[i].ModifiedBy);
                    parameters.Add($"Status{i}", lookups[i].Status);
                }

                // Drops the comma left after the last value tuple. With two rows the text ends
                // "...@Status1)" instead of "...@Status1),".
                sb.Length--;

                // After a multi-row INSERT in MySQL, LAST_INSERT_ID() returns the id generated for
                // the first row of that statement.
                var query = sb.ToString() + "; SELECT LAST_INSERT_ID();";

                var firstId = _conn.ExecuteScalar<int>(query, parameters);

                // The ids are derived as a consecutive run from the first one. If firstId is 40
                // and three lookups were inserted, the result is [40, 41, 42], matching
                // lookups[0..2].
                return Enumerable.Range(firstId, lookups.Count).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the JSON and the modification fields of every active lookup row for one
        /// module under any active header of the organisation, and returns the number of rows the
        /// UPDATE affected. The other properties of the passed DBO are not used.
        /// </summary>
        public int UpdateAllGridPreference(int orgId, OrgGridPreferenceLookupDBO orgGridPreference)
        {
            var isOpened = false;

            try
            {
                // The JOIN limits the update to lookup rows whose header belongs to @OrgId,
                // because the lookup table carries no organisation column of its own.
                const string query = @"UPDATE organisation_grid_filter_preferences_lookup AS ogl
                                    JOIN organisation_grid_filter_preferences AS og
                                      ON ogl.organisation_filter_preferences_id = og.id
                                    SET
                                      ogl.preferences_json = @PreferencesJson,
                                      ogl.modified_on = @ModifiedOn,
                                      ogl.modified_by = @ModifiedBy
                                    WHERE
                                      og.organisation_id = @OrgId
                                      AND ogl.mimeto_module_id = @MimetoModuleId
                                      AND ogl.status = @Status
                                      AND og.status = @Status;";

                var parameters = new
                {
                    OrgId = orgId,
                    PreferencesJson = orgGridPreference.PreferencesJson,
                    ModifiedOn = orgGridPreference.ModifiedOn,
                    ModifiedBy = orgGridPreference.ModifiedBy,
                    MimetoModuleId = orgGridPreference.MimetoModuleId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                return _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Lists the app module ids linked to a portal module id. Unlike the name-based lookup
        /// below, no status filter is applied.
        /// </summary>
        public List<int> GetAppModuleIdsByPortalModuleId(int portalModuleId)
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT
                                   mimeto_app_module_id
                                FROM mimeto_app_modules_lookup
                                WHERE mimeto_portal_module_id = @ModuleId;";

                var parameters = new { ModuleId = portalModuleId };

                // Query<int> maps the single selected column of each row straight to an int.
                return _conn.Query<int>(query, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Resolves a portal module by name and returns the names of its active linked app modules.
        /// Only the lookup row and the app module must be active; the portal module's own status is
        /// not checked.
        /// </summary>
        public List<string> GetAppModuleNamesByPortalModuleName(string portalModuleName)
        {
            var isOpened = false;

            try
            {
                // mimeto_modules is joined twice: once as the portal module, to match the name,
                // and once as the app module, to return the name.
                const string query = @"
                SELECT
                    app_module.name
                FROM mimeto_app_modules_lookup AS lookup
                JOIN mimeto_modules AS portal_module ON portal_module.id = lookup.mimeto_portal_module_id
                JOIN mimeto_modules AS app_module ON app_module.id = lookup.mimeto_app_module_id
                WHERE portal_module.name = @PortalModuleName
                    AND lookup.status = @Status
                    AND app_module.status = @Status;";

                var parameters = new
                {
                    PortalModuleName = portalModuleName,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // An unknown portal name or one with no active links yields an empty list rather
                // than null.
                return _conn.Query<string>(query, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        #endregion
    }
}
