/*
 * Keeps site_module_association in step with each module's type- or category-to-site mapping
 * tables: one pass inserts the active links that are missing, and per-module cleanups delete links
 * whose (type, site) pair is gone from the source table. It also bulk-deactivates and re-creates
 * per-user module mappings, rewrites task UID prefixes for one organisation, and reads or writes
 * organisation time zones, settings and history comments. Every method works on the shared _conn
 * and brackets its work with OpenConnection and CloseConnection, passing back the flag
 * OpenConnection returned. Methods taking an optional transaction skip both calls when one is
 * given, so the caller must already have _conn open with that transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {
        /// <summary>
        /// InsertMissingSiteModuleAssociations with the eleven modules' ids read from mimeto_modules
        /// by name; a module not there is passed as 0. Run after a type's or category's sites are
        /// written (MOC categories, inspection types), so their readers of site_module_association
        /// find them.
        /// </summary>
        public int InsertMissingSiteModuleAssociations()
        {
            // Keys are the fixed names the two-argument overload reads; values are display names
            // used to look up module ids, e.g. "kaizen" maps to "Safety Kaizen". Assets and
            // library are not in this map, so it cannot be passed to
            // UpsertUserModuleTypeMappingsForAllUsers, which would throw KeyNotFoundException on
            // "assets".
            var names = new Dictionary<string, string>
            {
                { "tickets", "Tickets" }, { "tasks", "Tasks" }, { "incidentManagement", "Incident Management" },
                { "investigation", "Investigations" }, { "inspections", "Inspections" }, { "audit", "Audit Management" },
                { "moc", "MOC" }, { "workPermit", "Work Permit" }, { "hira", "HIRA" }, { "health", "Health" }, { "kaizen", "Safety Kaizen" }
            };
            // The result is keyed by display name, which is why the next line looks up n.Value
            // rather than the short key.
            var ids = GetAppModuleIdsByName(names.Values.ToList());
            // Re-keys from display name to short key: { "kaizen", "Safety Kaizen" } together with
            // ids["Safety Kaizen"] = 14 becomes { "kaizen", 14 }. With no transaction passed, the
            // overload opens and closes its own connection.
            return InsertMissingSiteModuleAssociations(names.ToDictionary(n => n.Key, n => ids.TryGetValue(n.Value, out int id) ? id : 0));
        }

        /// <summary>
        /// Runs eleven INSERT ... SELECT statements, one per module, in a fixed order on the same
        /// connection and optional transaction, and returns the sum of their affected-row counts.
        /// Each copies active (type or category, site) pairs from a module's source tables into
        /// site_module_association, skipping pairs that already have an active link.
        /// </summary>
        public int InsertMissingSiteModuleAssociations(Dictionary<string, int> moduleIds, IDbTransaction transaction = null)
        {
            // Stays false if validation throws before OpenConnection, so the finally block passes
            // false to CloseConnection.
            bool isOpened = false;
            try
            {
                // Checked inside the try, so the finally block still runs when this throws; no
                // connection has been opened by then.
                if (moduleIds == null)
                {
                    throw new ArgumentNullException(nameof(moduleIds));
                }

                // Every one of the eleven keys must be present, or the Dictionary indexer throws
                // KeyNotFoundException before any SQL runs; extra keys are ignored.
                var ticketsModuleId = moduleIds["tickets"];
                var tasksModuleId = moduleIds["tasks"];
                var incidentManagementModuleId = moduleIds["incidentManagement"];
                var investigationModuleId = moduleIds["investigation"];
                var inspectionModuleId = moduleIds["inspections"];
                var auditModuleId = moduleIds["audit"];
                var mocModuleId = moduleIds["moc"];
                var workPermitModuleId = moduleIds["workPermit"];
                var hiraModuleId = moduleIds["hira"];
                var healthModuleId = moduleIds["health"];
                var kaizenModuleId = moduleIds["kaizen"];

                // With a caller's transaction, _conn is assumed open already, and the finally
                // block leaves it open for the caller to commit or roll back.
                if (transaction == null)
                {
                    isOpened = base.OpenConnection();
                }

                // Accumulates the affected-row count of each statement, so a run that finds
                // nothing missing returns 0.
                var insertedRecords = 0;

                // 1) Incident Management category-site mapping -> module associations
                var sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        c.organisation_id,
                        cs.site_id,
                        {incidentManagementModuleId} AS module_id,
                        cs.category_id AS module_type_id,
                        1 AS status,
                        COALESCE(cs.created_on, NOW())
                    FROM incident_management_incident_category_sites cs
                    INNER JOIN incident_management_incident_categories c ON cs.category_id = c.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = c.organisation_id
                        AND sma.site_id = cs.site_id
                        AND sma.module_id = {incidentManagementModuleId}
                        AND sma.module_type_id = cs.category_id
                        AND sma.status = 1
                    )
                    AND c.status = 1
                    AND cs.status = 1;";

                // Module ids are ints written straight into the SQL text. NOT EXISTS matches only
                // links with status = 1, so an inactive link for the same organisation, site,
                // module and category does not stop a new active one being added. DISTINCT drops
                // source rows identical in every selected column. A mapping row with a null
                // created_on gets the insert time instead.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 2) Investigation category-site mapping -> module associations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        c.organisation_id,
                        cs.site_id,
                        {investigationModuleId} AS module_id,
                        cs.category_id AS module_type_id,
                        1 AS status,
                        COALESCE(cs.created_on, NOW())
                    FROM incident_management_investigation_category_sites cs
                    INNER JOIN incident_management_investigation_category c ON cs.category_id = c.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = c.organisation_id
                        AND sma.site_id = cs.site_id
                        AND sma.module_id = {investigationModuleId}
                        AND sma.module_type_id = cs.category_id
                        AND sma.status = 1
                    )
                    AND c.status = 1
                    AND cs.status = 1;";

                // Same shape as the incident step, but reading the investigation category tables;
                // only rows where both the category and its site mapping have status 1 are copied.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 3) Inspection type site mapping -> module associations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        t.organisation_id,
                        ts.site_id,
                        {inspectionModuleId} AS module_id,
                        ts.inspection_type_id AS module_type_id,
                        1 AS status,
                        NOW()
                    FROM inspection_type_sites ts
                    INNER JOIN inspection_types t ON ts.inspection_type_id = t.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = t.organisation_id
                        AND sma.site_id = ts.site_id
                        AND sma.module_id = {inspectionModuleId}
                        AND sma.module_type_id = ts.inspection_type_id
                        AND sma.status = 1
                    )
                    AND t.status = 1
                    AND ts.status = 1;";

                // Inspection type mappings carry no created_on here, so every inserted link is
                // stamped with NOW() rather than the mapping's own date.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 4) Audit type site mapping -> module associations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        t.organisation_id,
                        ats.site_id,
                        {auditModuleId} AS module_id,
                        ats.audit_type_id AS module_type_id,
                        ats.status,
                        COALESCE(ats.created_on, NOW())
                    FROM audit_type_sites ats
                    INNER JOIN audit_types t ON ats.audit_type_id = t.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = t.organisation_id
                        AND sma.site_id = ats.site_id
                        AND sma.module_id = {auditModuleId}
                        AND sma.module_type_id = ats.audit_type_id
                        AND sma.status = 1
                    )
                    AND t.status = 1
                    AND ats.status = 1;";

                // The inserted status is copied from ats.status, but the WHERE clause admits only
                // ats.status = 1, so every row written here is active, as in the steps that
                // hard-code 1.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 5) MOC category site mapping -> module associations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        c.organisation_id,
                        msc.site_id,
                        {mocModuleId} AS module_id,
                        msc.category_id AS module_type_id,
                        msc.status,
                        COALESCE(msc.created_on, NOW())
                    FROM moc_site_categories msc
                    INNER JOIN moc_categories c ON msc.category_id = c.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = c.organisation_id
                        AND sma.site_id = msc.site_id
                        AND sma.module_id = {mocModuleId}
                        AND sma.module_type_id = msc.category_id
                        AND sma.status = 1
                    )
                    AND c.status = 1
                    AND msc.status = 1;";

                // Status is again copied from the mapping row and is always 1 after the filter;
                // organisation_id comes from the MOC category, not from the site mapping.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 6) Work permit category site mapping -> module associations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        c.organisation_id,
                        wpsc.site_id,
                        {workPermitModuleId} AS module_id,
                        wpsc.category_id AS module_type_id,
                        wpsc.status,
                        COALESCE(wpsc.created_on, NOW())
                    FROM work_permit_site_categories wpsc
                    INNER JOIN work_permit_categories c ON wpsc.category_id = c.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = c.organisation_id
                        AND sma.site_id = wpsc.site_id
                        AND sma.module_id = {workPermitModuleId}
                        AND sma.module_type_id = wpsc.category_id
                        AND sma.status = 1
                    )
                    AND c.status = 1
                    AND wpsc.status = 1;";

                // Work permit categories follow the same rule: both the category and the site
                // mapping must be active, and organisation_id is taken from the category.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 7) HIRA risk assessment type site mapping -> module associations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        t.organisation_id,
                        rats.site_id,
                        {hiraModuleId} AS module_id,
                        rats.risk_assessment_type_id AS module_type_id,
                        rats.status,
                        NOW()
                    FROM risk_assessment_type_sites rats
                    INNER JOIN risk_assessment_types t ON rats.risk_assessment_type_id = t.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = t.organisation_id
                        AND sma.site_id = rats.site_id
                        AND sma.module_id = {hiraModuleId}
                        AND sma.module_type_id = rats.risk_assessment_type_id
                        AND sma.status = 1
                    )
                    AND t.status = 1
                    AND rats.status = 1;";

                // HIRA links use NOW() for created_on, like inspections, and take organisation_id
                // from the risk assessment type.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 8) Health type site mapping -> module associations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        h.organisation_id,
                        hts.site_id,
                        {healthModuleId} AS module_id,
                        hts.health_type_id AS module_type_id,
                        hts.status,
                        COALESCE(hts.created_on, NOW())
                    FROM health_type_sites hts
                    INNER JOIN health_type h ON hts.health_type_id = h.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = h.organisation_id
                        AND sma.site_id = hts.site_id
                        AND sma.module_id = {healthModuleId}
                        AND sma.module_type_id = hts.health_type_id
                        AND sma.status = 1
                    )
                    AND h.status = 1
                    AND hts.status = 1;";

                // Health links are keyed on health_type_id and take organisation_id from the
                // joined health_type row.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 9) Safety Kaizen category site mapping -> module associations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        c.organisation_id,
                        sksc.site_id,
                        {kaizenModuleId} AS module_id,
                        sksc.category_id AS module_type_id,
                        sksc.status,
                        COALESCE(sksc.created_on, NOW())
                    FROM safety_kaizen_site_categories sksc
                    INNER JOIN safety_kaizen_categories c ON sksc.category_id = c.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = c.organisation_id
                        AND sma.site_id = sksc.site_id
                        AND sma.module_id = {kaizenModuleId}
                        AND sma.module_type_id = sksc.category_id
                        AND sma.status = 1
                    )
                    AND c.status = 1
                    AND sksc.status = 1;";

                // Kaizen links copy status from sksc, which the filter limits to 1, and keep the
                // mapping's created_on when it is set.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 10) Tickets module association based on incident type locations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        d.organisation_id,
                        itl.incident_location_id AS site_id,
                        {ticketsModuleId} AS module_id,
                        itl.incident_type_id AS module_type_id,
                        1 AS status,
                        NOW()
                    FROM incident_type_locations itl
                    INNER JOIN organisation_divisions d ON itl.incident_type_id = d.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = d.organisation_id
                        AND sma.site_id = itl.incident_location_id
                        AND sma.module_id = {ticketsModuleId}
                        AND sma.module_type_id = itl.incident_type_id
                        AND sma.status = 1
                    )
                    AND d.status = 1;";

                // Ticket links take the site from incident_location_id and the organisation from
                // the organisation_divisions row whose id equals incident_type_id. Only d.status
                // is filtered; incident_type_locations has no status condition here, and
                // created_on is always NOW().
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // 11) Tasks module association based on task category locations
                sql = $@"
                    INSERT INTO site_module_association 
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT DISTINCT
                        tc.organisation_id,
                        tcl.location_id AS site_id,
                        {tasksModuleId} AS module_id,
                        tcl.task_category_id AS module_type_id,
                        1 AS status,
                        COALESCE(tcl.created_on, NOW())
                    FROM task_category_locations tcl
                    INNER JOIN task_categories tc ON tcl.task_category_id = tc.id
                    WHERE NOT EXISTS (
                        SELECT 1 FROM site_module_association sma
                        WHERE sma.organisation_id = tc.organisation_id
                        AND sma.site_id = tcl.location_id
                        AND sma.module_id = {tasksModuleId}
                        AND sma.module_type_id = tcl.task_category_id
                        AND sma.status = 1
                    )
                    AND tc.status = 1
                    AND tcl.status = 1;";

                // Task links use location_id as the site and keep the mapping's created_on when
                // set; both the category and its location row must have status 1.
                insertedRecords += _conn.Execute(sql, transaction: transaction);

                // The total mixes all modules: for example, 3 new incident links and 2 new task
                // links return 5, with no per-module breakdown.
                return insertedRecords;
            }
            finally
            {
                // Closes only when this method did the opening; a caller-supplied transaction
                // keeps its connection open.
                if (transaction == null)
                {
                    base.CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Mirrors step 10 of the insert: a ticket link survives only while incident_type_locations
        /// still has a row with the same incident_type_id and incident_location_id.
        /// </summary>
        public int CleanupStaleTicketsSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "incident_type_locations",
                "incident_type_id",
                "incident_location_id",
                transaction);
        }

        /// <summary>
        /// Mirrors step 11: pairs are matched on task_category_id and location_id of
        /// task_category_locations.
        /// </summary>
        public int CleanupStaleTasksSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "task_category_locations",
                "task_category_id",
                "location_id",
                transaction);
        }

        /// <summary>
        /// Uses the same source table as step 1 of the insert, so a category-site pair removed
        /// there loses its incident management link on the next cleanup.
        /// </summary>
        public int CleanupStaleIncidentManagementSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "incident_management_incident_category_sites",
                CategoryIdColumn,
                SiteIdColumn,
                transaction);
        }

        public int CleanupStaleInvestigationSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "incident_management_investigation_category_sites",
                CategoryIdColumn,
                SiteIdColumn,
                transaction);
        }

        public int CleanupStaleInspectionsSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "inspection_type_sites",
                "inspection_type_id",
                SiteIdColumn,
                transaction);
        }

        public int CleanupStaleAuditSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "audit_type_sites",
                "audit_type_id",
                SiteIdColumn,
                transaction);
        }

        public int CleanupStaleMocSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "moc_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                transaction);
        }

        public int CleanupStaleWorkPermitSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "work_permit_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                transaction);
        }

        public int CleanupStaleHiraSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "risk_assessment_type_sites",
                "risk_assessment_type_id",
                SiteIdColumn,
                transaction);
        }

        public int CleanupStaleHealthSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "health_type_sites",
                "health_type_id",
                SiteIdColumn,
                transaction);
        }

        public int CleanupStaleKaizenSiteModuleAssociations(int moduleId, IDbTransaction transaction = null)
        {
            return CleanupStaleSiteModuleAssociationByModule(
                moduleId,
                "safety_kaizen_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                transaction);
        }

        /// <summary>
        /// Deletes, for one module, every site_module_association row whose module_type_id and
        /// site_id have no matching row in sourceTable. A link with module_id 7, type 12 and site 3
        /// is removed unless sourceTable has a row with type 12 and site 3. The match ignores
        /// organisation and the status of either side. The table and column names are spliced into
        /// the SQL as text; the wrappers above pass fixed literals and constants.
        /// </summary>
        private int CleanupStaleSiteModuleAssociationByModule(
            int moduleId,
            string sourceTable,
            string moduleTypeColumn,
            string siteColumn,
            IDbTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                // Follows the same rule as the insert: open only when no transaction is given.
                if (transaction == null)
                {
                    isOpened = base.OpenConnection();
                }

                // LEFT JOIN with an IS NULL test works as an anti-join: src columns are null
                // exactly when no source row matched the link. MySQL's multi-table DELETE sma form
                // removes rows from site_module_association only, never from the source table.
                var sql = $@"
                    DELETE sma
                    FROM site_module_association sma
                    LEFT JOIN {sourceTable} src
                        ON sma.module_type_id = src.{moduleTypeColumn}
                        AND sma.site_id = src.{siteColumn}
                    WHERE sma.module_id = @ModuleId
                    AND src.{moduleTypeColumn} IS NULL;";

                // Unlike the table and column names, the module id is bound as a parameter; the
                // return value is the number of links deleted.
                return _conn.Execute(sql, new { ModuleId = moduleId }, transaction: transaction);
            }
            finally
            {
                if (transaction == null)
                {
                    base.CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Turns off every user module mapping in all organisations and returns how many rows
        /// changed.
        /// </summary>
        public int DeactivateAllUserModuleTypeMappings(IDbTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                if (transaction == null)
                {
                    isOpened = base.OpenConnection();
                }

                // A row counts as active if either flag is 1, and both flags are then cleared
                // together; rows already 0 on both are left alone, so their modified_on is kept.
                var sql = @"
                    UPDATE user_module_type_mapping
                    SET status = @Inactive,
                        is_active = @Inactive,
                        modified_on = @ModifiedOn
                    WHERE status = @Active
                       OR is_active = @Active;";

                // modified_on comes from the application clock in UTC, whereas the upsert below
                // stamps rows with the database's NOW().
                return _conn.Execute(sql, new
                {
                    Active = 1,
                    Inactive = 0,
                    ModifiedOn = DateTime.UtcNow
                }, transaction: transaction);
            }
            finally
            {
                if (transaction == null)
                {
                    base.CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Gives every active user-role assignment in an active user-organisation membership one
        /// mapping per module, with module_type_id 0, inserting or reactivating rows in a single
        /// statement. If it runs after DeactivateAllUserModuleTypeMappings on the same transaction,
        /// only mappings it touches end up active. Returns MySQL's affected-row count for the
        /// statement, which is not a count of users.
        /// </summary>
        public int UpsertUserModuleTypeMappingsForAllUsers(Dictionary<string, int> moduleIds, int modifiedBy, IDbTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                // Thrown inside the try, so the finally block runs with isOpened still false.
                if (moduleIds == null)
                {
                    throw new ArgumentNullException(nameof(moduleIds));
                }

                // Thirteen keys are required here, the eleven of the insert method plus "assets"
                // and "library"; a missing key throws KeyNotFoundException before the connection
                // opens.
                var ticketsModuleId = moduleIds["tickets"];
                var tasksModuleId = moduleIds["tasks"];
                var incidentManagementModuleId = moduleIds["incidentManagement"];
                var investigationModuleId = moduleIds["investigation"];
                var inspectionModuleId = moduleIds["inspections"];
                var auditModuleId = moduleIds["audit"];
                var mocModuleId = moduleIds["moc"];
                var workPermitModuleId = moduleIds["workPermit"];
                var hiraModuleId = moduleIds["hira"];
                var healthModuleId = moduleIds["health"];
                var kaizenModuleId = moduleIds["kaizen"];
                var assetsModuleId = moduleIds["assets"];
                var libraryModuleId = moduleIds["library"];

                // Opened only after all keys have been read, so a bad dictionary never opens a
                // connection.
                if (transaction == null)
                {
                    isOpened = base.OpenConnection();
                }

                // Ids of 0 or less are dropped and repeats are collapsed: with tickets = 4, tasks
                // = 4 and library = 0 among them, 4 appears once and 0 not at all.
                var moduleList = new List<int>
                {
                    ticketsModuleId,
                    tasksModuleId,
                    incidentManagementModuleId,
                    investigationModuleId,
                    inspectionModuleId,
                    auditModuleId,
                    mocModuleId,
                    workPermitModuleId,
                    hiraModuleId,
                    healthModuleId,
                    kaizenModuleId,
                    assetsModuleId,
                    libraryModuleId
                }.Where(id => id > 0).Distinct().ToList();

                // Returns without touching the database when no usable module id remains, which
                // also avoids building an empty derived table below.
                if (!moduleList.Any())
                {
                    return 0;
                }

                // Module ids are passed as parameters; only the generated parameter names are
                // concatenated into the SQL.
                var parameters = new DynamicParameters();
                parameters.Add("@Active", 1);
                parameters.Add("@ModifiedBy", modifiedBy);

                var valuesParts = new List<string>();
                // For ids [5, 9] this yields "SELECT @ModuleId0 AS module_id" and "SELECT
                // @ModuleId1 AS module_id", bound to 5 and 9.
                for (int i = 0; i < moduleList.Count; i++)
                {
                    var paramName = "@ModuleId" + i;
                    valuesParts.Add("SELECT " + paramName + " AS module_id");
                    parameters.Add(paramName, moduleList[i]);
                }

                // UNION ALL is enough because moduleList is already distinct.
                var unionModuleSql = string.Join(" UNION ALL ", valuesParts);

                // The join ON 1 = 1 pairs each qualifying user_mimeto_role row with every module
                // in m, so 3 such rows and 13 modules give 39 candidate rows. A user must have
                // status 1, and the membership in uar.org_id must have status and is_active both
                // 1. When a row clashes with a unique key of user_module_type_mapping, the
                // existing row is reactivated and its modified fields restamped, while created_by
                // and created_on keep their first values.
                var sql = @"
                    INSERT INTO user_module_type_mapping
                    (
                        organisation_id,
                        user_id,
                        mimeto_role_id,
                        module_id,
                        module_type_id,
                        is_active,
                        status,
                        created_by,
                        created_on,
                        modified_by,
                        modified_on
                    )
                    SELECT
                        uar.org_id AS organisation_id,
                        uar.user_id AS user_id,
                        uar.mimeto_role_id AS mimeto_role_id,
                        m.module_id,
                        0 AS module_type_id,
                        @Active AS is_active,
                        @Active AS status,
                        @ModifiedBy AS created_by,
                        NOW() AS created_on,
                        @ModifiedBy AS modified_by,
                        NOW() AS modified_on
                    FROM user_mimeto_role uar
                    INNER JOIN users u
                        ON u.id = uar.user_id
                       AND u.status = @Active
                    INNER JOIN user_organisation uo
                        ON uo.user_id = uar.user_id
                       AND uo.organisation_id = uar.org_id
                       AND uo.status = @Active
                       AND uo.is_active = @Active
                    INNER JOIN
                    (
                        " + unionModuleSql + @"
                    ) m
                        ON 1 = 1
                    ON DUPLICATE KEY UPDATE
                        is_active = VALUES(is_active),
                        status = VALUES(status),
                        modified_by = VALUES(modified_by),
                        modified_on = VALUES(modified_on);";

                // Runs as one statement, so within a caller's transaction all rows are written or
                // none are.
                return _conn.Execute(sql, parameters, transaction: transaction);
            }
            finally
            {
                if (transaction == null)
                {
                    base.CloseConnection(isOpened);
                }
            }
        }
        /// <summary>
        /// Renames task UIDs in one organisation from the "TA/" prefix to "AT/", for active tasks
        /// only, and returns the number of rows changed.
        /// </summary>
        public int UpdateTaskUidAcrossOrg(MySqlTransaction transaction, int orgId)
        {
            int returnValue = 0;
            var isOpened = false;
            try
            {
                // Opens a connection whether or not a transaction is given, and closes it through
                // the flag in the finally block.
                isOpened = OpenConnection();
                using (var command = _conn.CreateCommand())
                {
                    // Attaching the caller's transaction makes the update part of its commit or
                    // rollback.
                    command.Transaction = transaction;
                    // SUBSTRING keeps everything after the old prefix and separator: for
                    // "TA/0042", LENGTH("TA/") + 1 = 4, giving "0042", which is rebuilt as
                    // "AT/0042". The LIKE filter limits the update to UIDs that start with exactly
                    // "TA/".
                    command.CommandText = @"
                UPDATE tasks 
                SET task_uid = CONCAT(
                    @NewPrefix,
                    @Separator,
                    SUBSTRING(task_uid, LENGTH(CONCAT(@OldPrefix, @Separator)) + 1))
                WHERE organisation_id = @OrgId 
                AND task_uid LIKE CONCAT(@OldPrefix, @Separator, '%')
                AND status = @ActiveStatus";
                    command.Parameters.AddWithValue("@OrgId", orgId);
                    command.Parameters.AddWithValue("@Separator", "/");
                    command.Parameters.AddWithValue("@OldPrefix", "TA");
                    command.Parameters.AddWithValue("@NewPrefix", "AT");
                    command.Parameters.AddWithValue("@ActiveStatus", RecordStatus.Active);
                    // ExecuteNonQuery returns the rows updated; 0 means no active task in this
                    // organisation had the old prefix.
                    returnValue = command.ExecuteNonQuery();
                }
                return returnValue;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps organisation id to its time zone's timezone_code for the ids given.
        /// </summary>
        public Dictionary<int, string> GetTimeZonesByOrgIds(List<int> orgIds)
        {
            bool isOpened = default;
            try
            {
                // Dapper expands the list behind IN @orgIds into one parameter per element.
                var parameters = new
                {
                    orgIds
                };

                // The inner join leaves out any organisation whose timezone_id matches no row in
                // timezones, so callers must handle absent keys.
                string sql = @"
                    SELECT 
                        o.id AS OrgId,
                        t.timezone_code AS TimeZone
                    FROM organisations o
                    JOIN timezones t ON o.timezone_id = t.id
                    WHERE o.id IN @orgIds;
                ";

                isOpened = base.OpenConnection();
                // ToDictionary throws if the query returns the same OrgId twice.
                return _conn.Query<OrgTimeZoneDto>(sql, parameters)
                     .ToDictionary(x => x.OrgId, x => x.TimeZone);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Loads the settings row for one organisation together with its name, or returns null when
        /// none exists; this async method and GetOrganisationSettingByOrgId run the same query.
        /// </summary>
        public async Task<OrganisationSettings> GetOrganisationSettingsByOrgId(int orgId)
        {
            bool isOpened = default;
            try
            {
                var parameters = new
                {
                    OrgId = orgId
                };


                // The aliases match the property names Dapper fills on OrganisationSettings;
                // additional_settings is read as raw text into AdditionalSettingsJson. The inner
                // join also needs the organisations row to exist.
                const string sql =
                    "SELECT os.id                  AS Id,\r\n                           os.organisation_id     AS OrganisationId,\r\n                           o.organisation_name    AS OrganisationName,\r\n                           os.audio_size          AS AudioSize,\r\n                           os.video_size          AS VideoSize,\r\n                           os.audio_duration      AS AudioDuration,\r\n                           os.video_duration      AS VideoDuration,\r\n                           os.image_size          AS ImageSize,\r\n                           os.file_size           AS FileSize,\r\n                           os.additional_settings AS AdditionalSettingsJson,\r\n                           os.created             AS CreatedOn,\r\n                           os.modified            AS ModifiedOn\r\n                    FROM   organisation_settings os\r\n                           JOIN organisations o\r\n                             ON o.id = os.organisation_id\r\n                    WHERE  os.organisation_id = @OrgId;";

                isOpened = base.OpenConnection();
                // ConfigureAwait(false) lets the continuation run on any thread; the finally block
                // waits for the query to finish before closing. With no ORDER BY, if several
                // settings rows share the organisation, which one comes first is not fixed.
                return (await _conn
                    .QueryAsync<OrganisationSettings>(sql, parameters)
                    .ConfigureAwait(false))
                    .FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Synchronous form of GetOrganisationSettingsByOrgId, with the same query text and the
        /// same null result when no row exists.
        /// </summary>
        public OrganisationSettings GetOrganisationSettingByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId
                };

                const string sql =
                    "SELECT os.id                  AS Id,\r\n                           os.organisation_id     AS OrganisationId,\r\n                           o.organisation_name    AS OrganisationName,\r\n                           os.audio_size          AS AudioSize,\r\n                           os.video_size          AS VideoSize,\r\n                           os.audio_duration      AS AudioDuration,\r\n                           os.video_duration      AS VideoDuration,\r\n                           os.image_size          AS ImageSize,\r\n                           os.file_size           AS FileSize,\r\n                           os.additional_settings AS AdditionalSettingsJson,\r\n                           os.created             AS CreatedOn,\r\n                           os.modified            AS ModifiedOn\r\n                    FROM   organisation_settings os\r\n                           JOIN organisations o\r\n                             ON o.id = os.organisation_id\r\n                    WHERE  os.organisation_id = @OrgId;";

                isOpened = base.OpenConnection();
                // buffered: true reads every matching row into memory before FirstOrDefault picks
                // the first.
                return _conn.Query<OrganisationSettings>(sql, parameters, buffered: true)
                    .FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Insert a new organisation history record
        /// </summary>
        /// <param name="organisationHistory">Organisation history details</param>
        /// <returns>Inserted record ID</returns>
        public int InsertOrganisationComment(OrganisationHistoryDBO organisationHistory)
        {
            bool isOpened = default;
            try
            {
                // Both statements run as one command on one connection; LAST_INSERT_ID() is
                // tracked per connection, so it returns the id generated by this insert.
                string sql = @"INSERT INTO organisation_history 
                         (entity_id, comments, created_on, modified_on, 
                          created_by, modified_by, status, commented_by) 
                         VALUES 
                         (@EntityId, @Comments, @CreatedOn, @ModifiedOn, 
                          @CreatedBy, @ModifiedBy, @Status, @CommentedBy);
                         SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                // The parameters are read from the OrganisationHistoryDBO properties named in the
                // SQL. ExecuteScalar<int> takes the first column of the first row returned, which
                // is the id from the SELECT.
                return _conn.ExecuteScalar<int>(sql, organisationHistory);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get organisation history by organisation ID
        /// </summary>
        /// <param name="entityId">Organisation ID</param>
        /// <returns>List of organisation history records</returns>
        public List<OrganisationHistoryDBO> GetOrganisationHistoryByEntityId(int entityId)
        {
            // Returns all history rows for one entity id, newest first, whatever their status.
            bool isOpened = default;
            try
            {
                // The LEFT JOIN keeps comments whose commented_by has no dashboard_users row,
                // leaving CommentedByDisplayName null. If a user_id appears in several
                // dashboard_users rows, the comment is returned once for each of them.
                string sql = @"
                                SELECT 
                                    oh.id AS Id,
                                    oh.entity_id AS EntityId,
                                    oh.comments AS Comments,
                                    oh.created_on AS CreatedOn,
                                    oh.modified_on AS ModifiedOn,
                                    oh.created_by AS CreatedBy,
                                    oh.modified_by AS ModifiedBy,
                                    oh.status AS Status,
                                    oh.commented_by AS CommentedBy,
                                    du.name AS CommentedByDisplayName
                                FROM organisation_history oh
                                LEFT JOIN dashboard_users du ON oh.commented_by = du.user_id
                                WHERE oh.entity_id = @EntityId
                                ORDER BY oh.created_on DESC";
                isOpened = OpenConnection();
                // Query buffers by default, so ToList only copies the rows that have already been
                // read.
                var result = _conn.Query<OrganisationHistoryDBO>(sql, new { EntityId = entityId });
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
