/*
 * Serves as the data access for organisation lookups and for cleaning up or converting links
 * between configurable items and sites, all on the shared _conn from BaseRepo. Simple readers
 * return a user's display name, an organisation's raw preferences JSON, and non-empty module flag
 * descriptions; GetOrganisationIdsWithVisibleModule parses every organisation's preferences in
 * memory to find those showing a named module. Each Get...SiteMappings reader joins a mapping
 * table to its parent so that only one organisation's rows come back, and each
 * Delete...SiteMapping removes one of those rows by its Id under a transaction the caller owns.
 * The ...ForConversion readers also return the parent's id, so incident categories can be
 * rewritten by deleting every site row for a category and then inserting a single all-sites row in
 * the same transaction. Readers open and close the connection around their own query, while most
 * writers only run on a connection and transaction the caller has already set up.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {

        /// <summary>
        /// Returns the display_name of the users row with this id, or null when no row matches,
        /// because FirstOrDefault over a string sequence yields null for an empty result.
        /// </summary>
        public string GetUserById(int userId)
        {
            bool isOpened = false;

            try
            {
                // The query text has no interpolated values despite the $@ prefix; userId reaches
                // MySQL only through the @userId parameter added below.
                StringBuilder sql = new StringBuilder($@"SELECT display_name FROM users where id = @userId;");

                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("userId", userId);

                // The flag from OpenConnection is kept outside the try so the finally block can
                // pass exactly that value back to CloseConnection.
                isOpened = OpenConnection();

                // If several rows share the id, only the first one returned is used; the rest are
                // ignored.
                var result = _conn.Query<string>(sql.ToString(), parameters).FirstOrDefault();

                return result;
            }
            finally
            {
                // Runs whether the query succeeds or throws, so every path hands the same flag
                // back to CloseConnection.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the raw preferences text for one organisation without parsing it; this is the
        /// same column that GetOrganisationIdsWithVisibleModule deserialises as a module list. The
        /// connection is opened synchronously and only the query itself is awaited.
        /// </summary>
        public async Task<string> GetOrganisationPreferencesAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // ExecuteScalarAsync takes the first column of the first row, so the result is
                // null when the organisation has no preferences row, and it is the first match if
                // there are several.
                string sql = @"
                    SELECT preferences
                    FROM organisation_preferences
                    WHERE org_id = @OrgId";

                // Execute the query and return the preferences as a string
                string preferences = await _conn.ExecuteScalarAsync<string>(sql, new { OrgId = orgId }).ConfigureAwait(false);

                return preferences; // Return the preferences directly
            }
            finally
            {
                // Runs after the awaited query has completed or faulted; because of
                // ConfigureAwait(false) it may run on a different thread from the caller.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only modules whose description is neither NULL nor an empty string; the JSON
        /// text is passed through unparsed in ModuleFlagDescriptionJson, with the module row id as
        /// Id.
        /// </summary>
        public async Task<List<ModuleFlagDescriptionDBO>> GetAllModuleFlagDescriptions()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var query = @"
            SELECT id          AS Id,
                   module_flags_description AS ModuleFlagDescriptionJson
            FROM   organisation_modules
            WHERE  module_flags_description IS NOT NULL
              AND  module_flags_description <> ''";

                // The rows are materialised with ToList before the finally block closes the
                // connection, so the caller never enumerates a live reader.
                return (await _conn.QueryAsync<ModuleFlagDescriptionDBO>(query)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites one module's description with the given text as it is. This method neither
        /// opens nor closes _conn and passes no transaction, so the connection must already be open
        /// when it is called. An id that matches no row changes nothing, and the affected count is
        /// discarded.
        /// </summary>
        public void UpdateModuleFlagsDescription(int moduleId, string moduleFlagsDescription)
        {
            string sql = @"
        UPDATE organisation_modules
        SET module_flags_description = @ModuleFlagsDescription
        WHERE id = @ModuleId";
            _conn.Execute(sql, new { ModuleFlagsDescription = moduleFlagsDescription, ModuleId = moduleId });
        }

        /// <summary>
        /// Loads every organisation's non-empty preferences and filters them in memory, so the cost
        /// grows with the number of organisations rather than with the number of matches.
        /// </summary>
        public List<int> GetOrganisationIdsWithVisibleModule(string moduleName)
        {
            bool isOpened = false;
            try
            {
                // The connection stays open only for the single query; all JSON parsing below
                // happens on the rows already loaded by ToList.
                isOpened = OpenConnection();

                // Query all preference values
                var orgs = _conn.Query<OrganisationPreferences>(@"
                    SELECT org_id AS OrgId, preferences AS Preferences
                    FROM organisation_preferences
                    WHERE preferences IS NOT NULL
                      AND preferences <> ''").ToList();

                // Gets one entry for each preferences row that qualifies; an empty list means no
                // organisation shows the module.
                List<int> result = new List<int>();
                foreach (var org in orgs)
                {
                    // Rows that hold only whitespace are skipped here. Text that Newtonsoft cannot
                    // read as a list of Modules throws, ending the whole scan with no partial
                    // result, although the finally block still runs.
                    if (!string.IsNullOrWhiteSpace(org.Preferences))
                    {
                        // Deserialize JSON to list
                        var modules = JsonConvert.DeserializeObject<List<Modules>>(org.Preferences);

                        // Look for the specific module, then check IsVisible = 1
                        if (modules != null && modules.Any())
                        {
                            // C# string equality is ordinal and case-sensitive, so "Incidents" and
                            // "incidents" do not match. A listed module whose IsVisible is 0 or
                            // any value other than 1 does not qualify the organisation.
                            if (modules.Any(module =>
                                module.ModuleName == moduleName && module.IsVisible == 1))
                            {
                                // Any stops at the first matching module, so an organisation is
                                // added at most once for each preferences row, even if the module
                                // is listed twice.
                                result.Add(org.OrgId);
                            }
                        }
                    }
                }
                // The ids come back in the order the database returned the preferences rows; there
                // is no sorting here.
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Every site-mapping reader below follows the same shape: it joins the mapping table to
        /// its parent type to scope by organisation, returns rows of every status (there is no
        /// status filter), and yields each mapping row's own Id, which is the key the matching
        /// Delete...SiteMapping method expects.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetAuditTypeSiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for audit types, scoped to sites.
                var query = @"
                    SELECT
                        ats.id AS Id,
                        ats.site_id AS SiteId,
                        ats.status AS Status
                    FROM audit_type_sites ats
                    INNER JOIN audit_types aut
                        ON ats.audit_type_id = aut.id
                    WHERE aut.organisation_id = @OrganisationId";

                // Returns an empty list when the organisation has no audit types or none of them
                // are mapped to sites.
                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through the health_type parent table; the returned Id values are the keys for
        /// DeleteHealthTypeSiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetHealthTypeSiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for health types, scoped to sites.
                var query = @"
                    SELECT
                        hts.id AS Id,
                        hts.site_id AS SiteId,
                        hts.status AS Status
                    FROM health_type_sites hts
                    INNER JOIN health_type ht
                        ON hts.health_type_id = ht.id
                    WHERE ht.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through the incident categories table; these Ids pair with
        /// DeleteIncidentCategorySiteMapping. Unlike the ForConversion variant, this reader does
        /// not filter by status.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetIncidentCategorySiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for incident types, scoped to sites.
                var query = @"
                    SELECT
                        imics.id AS Id,
                        imics.site_id AS SiteId,
                        imics.status AS Status
                    FROM incident_management_incident_category_sites imics
                    INNER JOIN incident_management_incident_categories imic
                        ON imics.category_id = imic.id
                    WHERE imic.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The imics and imic aliases are reused from the incident query but refer to the
        /// investigation tables here; the Ids pair with DeleteInvestigationCategorySiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetInvestigationCategorySiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for investigation categories, scoped to sites.
                var query = @"
                    SELECT
                        imics.id AS Id,
                        imics.site_id AS SiteId,
                        imics.status AS Status
                    FROM incident_management_investigation_category_sites imics
                    INNER JOIN incident_management_investigation_category imic
                        ON imics.category_id = imic.id
                    WHERE imic.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through inspection_types; the Ids pair with DeleteInspectionTypeSiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetInspectionTypeSiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for inspection types, scoped to sites.
                var query = @"
                    SELECT
                        its.id AS Id,
                        its.site_id AS SiteId,
                        its.status AS Status
                    FROM inspection_type_sites its
                    INNER JOIN inspection_types it
                        ON its.inspection_type_id = it.id
                    WHERE it.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through moc_categories by category_id; the Ids pair with
        /// DeleteMocCategorySiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetMocCategorySiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for MOC categories, scoped to sites.
                var query = @"
                    SELECT
                        msc.id AS Id,
                        msc.site_id AS SiteId,
                        msc.status AS Status
                    FROM moc_site_categories msc
                    INNER JOIN moc_categories mc
                        ON msc.category_id = mc.id
                    WHERE mc.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The parent health_checkup_setup is filtered on org_id rather than organisation_id; the
        /// Ids pair with DeletePmcSetupSiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetPmcSetupSiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for health checkup setups, scoped to sites.
                var query = @"
                    SELECT
                        hcssm.id AS Id,
                        hcssm.site_id AS SiteId,
                        hcssm.status AS Status
                    FROM health_checkup_setup_site_mapping hcssm
                    INNER JOIN health_checkup_setup hcs
                        ON hcssm.setup_id = hcs.id
                    WHERE hcs.org_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through organisation_ppe_items; the Ids pair with DeletePpeItemSiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetPpeItemSiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for PPE items, scoped to sites.
                var query = @"
                    SELECT
                        pis.id AS Id,
                        pis.site_id AS SiteId,
                        pis.status AS Status
                    FROM ppe_item_sites pis
                    INNER JOIN organisation_ppe_items opi
                        ON pis.ppe_item_id = opi.id
                    WHERE opi.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through risk_assessment_types; the Ids pair with
        /// DeleteRiskAssessmentTypeSiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetRiskAssessmentTypeSiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for risk assessment types, scoped to sites.
                var query = @"
                    SELECT
                        rats.id AS Id,
                        rats.site_id AS SiteId,
                        rats.status AS Status
                    FROM risk_assessment_type_sites rats
                    INNER JOIN risk_assessment_types rat
                        ON rats.risk_assessment_type_id = rat.id
                    WHERE rat.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through safety_kaizen_categories; the Ids pair with
        /// DeleteSafetyKaizenCategorySiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetSafetyKaizenCategorySiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for safety kaizen categories, scoped to sites.
                var query = @"
                    SELECT
                        sksc.id AS Id,
                        sksc.site_id AS SiteId,
                        sksc.status AS Status
                    FROM safety_kaizen_site_categories sksc
                    INNER JOIN safety_kaizen_categories skc
                        ON sksc.category_id = skc.id
                    WHERE skc.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The mapping table stores location_id, and it is aliased to SiteId so the rows fit the
        /// same SiteAssociationCleanupDBO shape as every site table; the Ids pair with
        /// DeleteTaskCategoryLocationMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetTaskCategoryLocationMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for task categories, scoped to locations.
                var query = @"
                    SELECT
                        tcl.id AS Id,
                        tcl.location_id AS SiteId,
                        tcl.status AS Status
                    FROM task_category_locations tcl
                    INNER JOIN task_categories tc
                        ON tcl.task_category_id = tc.id
                    WHERE tc.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through work_permit_categories; the Ids pair with
        /// DeleteWorkPermitCategorySiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetWorkPermitCategorySiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for work permit categories, scoped to sites.
                var query = @"
                    SELECT
                        wpsc.id AS Id,
                        wpsc.site_id AS SiteId,
                        wpsc.status AS Status
                    FROM work_permit_site_categories wpsc
                    INNER JOIN work_permit_categories wpc
                        ON wpsc.category_id = wpc.id
                    WHERE wpc.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// This is the only reader here without a join, since it filters the mapping table on its
        /// own organisation column; the Ids pair with DeleteSiteModuleAssociationMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetSiteModuleAssociationMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for site module associations, scoped to sites.
                // Note: site_module_association table has organisation_id directly
                var query = @"
                    SELECT
                        sma.id AS Id,
                        sma.site_id AS SiteId,
                        sma.status AS Status
                    FROM site_module_association sma
                    WHERE sma.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Scopes through category_configurations by category_id; the Ids pair with
        /// DeleteCategoryConfigurationSiteMapping.
        /// </summary>
        public List<SiteAssociationCleanupDBO> GetCategoryConfigurationSiteMappings(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Query mapping rows for category configurations, scoped to sites.
                var query = @"
                    SELECT
                        ccs.id AS Id,
                        ccs.site_id AS SiteId,
                        ccs.status AS Status
                    FROM category_configurations_sites ccs
                    INNER JOIN category_configurations cc
                        ON ccs.category_id = cc.id
                    WHERE cc.organisation_id = @OrganisationId";

                return _conn.Query<SiteAssociationCleanupDBO>(
                    query,
                    new { OrganisationId = organisationId }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Every Delete...SiteMapping method removes rows by the mapping row id from the matching
        /// reader. It runs on _conn inside the caller's transaction and neither opens nor closes
        /// the connection, so the caller owns both and decides whether to commit or roll back. It
        /// returns the number of rows deleted, which is 0 when no row has that id.
        /// </summary>
        public int DeleteAuditTypeSiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                DELETE
                FROM audit_type_sites
                WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from health_type_sites by the Id taken from GetHealthTypeSiteMappings; the
        /// caller's transaction and connection apply.
        /// </summary>
        public int DeleteHealthTypeSiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                DELETE
                FROM health_type_sites
                WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes one incident category site row by its own id, unlike
        /// DeleteIncidentCategoryMappingsByCategoryId, which removes every row for a category.
        /// </summary>
        public int DeleteIncidentCategorySiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                DELETE
                FROM incident_management_incident_category_sites
                WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from inspection_type_sites by the Id taken from GetInspectionTypeSiteMappings.
        /// </summary>
        public int DeleteInspectionTypeSiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM inspection_type_sites
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from moc_site_categories by the Id taken from GetMocCategorySiteMappings.
        /// </summary>
        public int DeleteMocCategorySiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM moc_site_categories
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from health_checkup_setup_site_mapping by the Id taken from
        /// GetPmcSetupSiteMappings.
        /// </summary>
        public int DeletePmcSetupSiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM health_checkup_setup_site_mapping
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from ppe_item_sites by the Id taken from GetPpeItemSiteMappings.
        /// </summary>
        public int DeletePpeItemSiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM ppe_item_sites
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from risk_assessment_type_sites by the Id taken from
        /// GetRiskAssessmentTypeSiteMappings.
        /// </summary>
        public int DeleteRiskAssessmentTypeSiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM risk_assessment_type_sites
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from safety_kaizen_site_categories by the Id taken from
        /// GetSafetyKaizenCategorySiteMappings.
        /// </summary>
        public int DeleteSafetyKaizenCategorySiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM safety_kaizen_site_categories
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// The id here is the task_category_locations row id, not the location id that the reader
        /// exposes as SiteId.
        /// </summary>
        public int DeleteTaskCategoryLocationMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM task_category_locations
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from work_permit_site_categories by the Id taken from
        /// GetWorkPermitCategorySiteMappings.
        /// </summary>
        public int DeleteWorkPermitCategorySiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM work_permit_site_categories
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from site_module_association by the Id taken from
        /// GetSiteModuleAssociationMappings.
        /// </summary>
        public int DeleteSiteModuleAssociationMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM site_module_association
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from category_configurations_sites by the Id taken from
        /// GetCategoryConfigurationSiteMappings.
        /// </summary>
        public int DeleteCategoryConfigurationSiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM category_configurations_sites
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Deletes from incident_management_investigation_category_sites by the Id taken from
        /// GetInvestigationCategorySiteMappings.
        /// </summary>
        public int DeleteInvestigationCategorySiteMapping(int mappingId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            var sql = @"
                    DELETE
                    FROM incident_management_investigation_category_sites
                    WHERE id = @Id";

            return _conn.Execute(
                sql,
                new { Id = mappingId },
                transaction
            );
        }

        /// <summary>
        /// Get all incident category site mappings for multi-tenant to single-tenant conversion
        /// NO TRANSACTION - used for data retrieval only
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetIncidentCategorySiteMappingsForConversion(int organisationId)
        {
            // Unlike GetIncidentCategorySiteMappings, this returns CategoryId as well, so the
            // caller can group the site rows under each category, and it keeps only rows where
            // both the category and the mapping have status 1.
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = @"
                        SELECT
                            imics.id AS Id,
                            imics.category_id AS CategoryId,
                            imics.site_id AS SiteId
                        FROM incident_management_incident_category_sites imics
                        INNER JOIN incident_management_incident_categories imic
                            ON imics.category_id = imic.id
                        WHERE imic.organisation_id = @OrganisationId
                            AND imic.status = @Status
                            AND imics.status = @Status";

                // The single Status value is bound once and used for both the category and the
                // mapping conditions, so changing it changes both filters together.
                return _conn.Query<SiteAssociationMigrationDBO>(
                    query,
                    new { OrganisationId = organisationId, Status = 1 }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Delete all mappings for a specific incident category
        /// Used when inserting ALL_SITES_MAPPING_ID
        /// </summary>
        public int DeleteIncidentCategoryMappingsByCategoryId(int categoryId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // Removes every site row of one category, including any existing all-sites row. It
            // must run before InsertIncidentCategoryAllSitesMapping in the same transaction; if
            // the order were reversed, this delete would remove the row just inserted.
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var sql = @"
                    DELETE
                    FROM incident_management_incident_category_sites
                    WHERE category_id = @CategoryId";

                // Returns the number of site rows removed; for example, a category mapped to three
                // sites gives 3, and an unmapped category gives 0.
                return _conn.Execute(
                    sql,
                    new { CategoryId = categoryId },
                    transaction
                );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Insert ALL_SITES_MAPPING_ID for a category
        /// Indicates category is visible across all sites
        /// </summary>
        public int InsertIncidentCategoryAllSitesMapping(int categoryId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // Run after DeleteIncidentCategoryMappingsByCategoryId in the same transaction, this
            // leaves exactly one row for the category. It returns 1 for the inserted row.
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // site_id is written as the literal -1 rather than a real site id, which is the
                // all-sites marker named in the summary; the other values are parameters.
                var sql = $@"
            INSERT INTO incident_management_incident_category_sites
            (
                category_id,
                site_id,
                created_on,
                modified_on,
                created_by,
                modified_by,
                status
            )
            VALUES
            (
                @CategoryId,
                -1,
                @CreatedOn,
                @ModifiedOn,
                @CreatedBy,
                @ModifiedBy,
                @Status
            )";

                // DateTime.UtcNow is read separately for CreatedOn and ModifiedOn, so the two can
                // differ by a few ticks. The author ids and the status are fixed at 1 and are not
                // taken from the caller.
                return _conn.Execute(
                    sql,
                    new
                    {
                        CategoryId = categoryId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        CreatedBy = 1,
                        ModifiedBy = 1,
                        Status = 1
                    },
                    transaction
                );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Each ForConversion wrapper passes fixed names to GetSiteMappingsForConversion in the
        /// same order: the mapping table, its column pointing at the parent, the site column, the
        /// parent table, the parent key, and the parent's organisation column.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetAuditTypeSiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "audit_type_sites",
                "audit_type_id",
                SiteIdColumn,
                "audit_types",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// This wrapper uses the health_type_sites table, its health_type_id column and the
        /// health_type parent table.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetHealthTypeSiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "health_type_sites",
                "health_type_id",
                SiteIdColumn,
                "health_type",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// The investigation mapping links to its parent through the shared CategoryIdColumn rather
        /// than a type-specific column name.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetInvestigationCategorySiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "incident_management_investigation_category_sites",
                CategoryIdColumn,
                SiteIdColumn,
                "incident_management_investigation_category",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// This wrapper uses the inspection_type_sites table, its inspection_type_id column and the
        /// inspection_types parent table.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetInspectionTypeSiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "inspection_type_sites",
                "inspection_type_id",
                SiteIdColumn,
                "inspection_types",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// MOC mappings also link through CategoryIdColumn, matching the category_id join used in
        /// GetMocCategorySiteMappings.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetMocCategorySiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "moc_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                "moc_categories",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// The mapping links to its parent through setup_id, matching the join in
        /// GetPmcSetupSiteMappings.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetPmcSetupSiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "health_checkup_setup_site_mapping",
                "setup_id",
                SiteIdColumn,
                "health_checkup_setup",
                "id",
                "org_id"); // Note: this table uses org_id instead of organisation_id
        }

        /// <summary>
        /// This wrapper uses the ppe_item_sites table, its ppe_item_id column and the
        /// organisation_ppe_items parent table, the same tables as GetPpeItemSiteMappings.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetPpeItemSiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "ppe_item_sites",
                "ppe_item_id",
                SiteIdColumn,
                "organisation_ppe_items",
                "id",
                "organisation_id");
        }
    }
}
