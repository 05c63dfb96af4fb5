/*
 * Provides the data-access steps for converting per-site category mappings into single "all sites"
 * mappings, along with organisation settings, notification-queue and sub-domain queries. The
 * conversion methods come in three kinds. The Get…ForConversion methods read active mapping rows
 * for an organisation. The Delete…ByCategoryId methods remove every mapping row of one category.
 * The Insert…AllSitesMapping methods add one row whose site column is -1. Most wrappers pass a
 * table and column names to a shared private helper that builds the SQL text. Each method brackets
 * its query with OpenConnection and CloseConnection(isOpened), so a connection the method did not
 * open is left as it found it. The delete and insert methods pass the caller's MySqlTransaction to
 * Dapper, so a caller can put them in one unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {
        /// <summary>
        /// Returns the active risk-assessment-type-to-site rows of one organisation. The
        /// organisation and status filters are applied through a join to the parent
        /// risk_assessment_types row, because the mapping table is not filtered by organisation
        /// directly.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetRiskAssessmentTypeSiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "risk_assessment_type_sites",
                "risk_assessment_type_id",
                SiteIdColumn,
                "risk_assessment_types",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// Same read as the risk assessment variant, but for safety kaizen categories, whose
        /// mapping table keys the category by the shared category-id column.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetSafetyKaizenCategorySiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "safety_kaizen_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                "safety_kaizen_categories",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// Task categories map to sites through a column named location_id rather than the shared
        /// site-id column, so that name is passed explicitly. It is returned under the SiteId alias
        /// like the others.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetTaskCategoryLocationMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "task_category_locations",
                "task_category_id",
                "location_id",
                "task_categories",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// Work permit variant of the conversion read. It joins work_permit_site_categories to
        /// work_permit_categories and keeps only rows where both sides are active.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetWorkPermitCategorySiteMappingsForConversion(int organisationId)
        {
            return GetSiteMappingsForConversion(
                organisationId,
                "work_permit_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                "work_permit_categories",
                "id",
                "organisation_id");
        }

        /// <summary>
        /// Reads site_module_association directly instead of through the shared helper. This table
        /// carries organisation_id itself, so no join to a category table is needed to scope the
        /// rows.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetSiteModuleAssociationMappingsForConversion(int organisationId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // module_type_id is aliased to CategoryId and module_id to ModuleId, so these rows
                // fill the same SiteAssociationMigrationDBO shape as the per-table reads. Only
                // rows with the active status value are returned.
                const string sql = @"
                        SELECT
                            sma.id AS Id,
                            sma.module_id AS ModuleId,
                            sma.module_type_id AS CategoryId,
                            sma.site_id AS SiteId
                        FROM site_module_association sma
                        WHERE sma.organisation_id = @OrganisationId
                            AND sma.status = @Status";

                // Dapper maps columns onto the DBO by the aliases above. ToList materialises the
                // rows before the finally block closes the connection.
                return _conn.Query<SiteAssociationMigrationDBO>(
                    sql,
                    new
                    {
                        OrganisationId = organisationId,
                        Status = (int)RecordStatus.Active
                    }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Category configuration mappings carry no module id of their own. The module is taken
        /// from the parent category_configurations row, which is also where the organisation filter
        /// is applied.
        /// </summary>
        public List<SiteAssociationMigrationDBO> GetCategoryConfigurationSiteMappingsForConversion(int organisationId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Both the parent category and the mapping row must be active. A mapping whose
                // category is inactive is excluded even if the mapping itself is active.
                const string sql = @"
                        SELECT
                            ccs.id AS Id,
                            cc.module_id AS ModuleId,
                            ccs.category_id AS CategoryId,
                            ccs.site_id AS SiteId
                        FROM category_configurations_sites ccs
                        INNER JOIN category_configurations cc
                            ON ccs.category_id = cc.id
                        WHERE cc.organisation_id = @OrganisationId
                            AND cc.status = @Status
                            AND ccs.status = @Status";

                return _conn.Query<SiteAssociationMigrationDBO>(
                    sql,
                    new
                    {
                        OrganisationId = organisationId,
                        Status = (int)RecordStatus.Active
                    }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Removes every row for this audit type from audit_type_sites, whatever its site or
        /// status. The return value is the affected-row count, so 0 means there was nothing to
        /// delete.
        /// </summary>
        public int DeleteAuditTypeMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "audit_type_sites",
                "audit_type_id",
                categoryId,
                transaction);
        }

        public int DeleteHealthTypeMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "health_type_sites",
                "health_type_id",
                categoryId,
                transaction);
        }

        /// <summary>
        /// Investigation categories use the shared category-id column in their mapping table,
        /// unlike audit and health types, which use a type-specific column name.
        /// </summary>
        public int DeleteInvestigationCategoryMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "incident_management_investigation_category_sites",
                CategoryIdColumn,
                categoryId,
                transaction);
        }

        public int DeleteInspectionTypeMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "inspection_type_sites",
                "inspection_type_id",
                categoryId,
                transaction);
        }

        public int DeleteMocCategoryMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "moc_site_categories",
                CategoryIdColumn,
                categoryId,
                transaction);
        }

        /// <summary>
        /// PMC setups are keyed by setup_id in health_checkup_setup_site_mapping. The categoryId
        /// argument is matched against that column.
        /// </summary>
        public int DeletePmcSetupMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "health_checkup_setup_site_mapping",
                "setup_id",
                categoryId,
                transaction);
        }

        public int DeletePpeItemMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "ppe_item_sites",
                "ppe_item_id",
                categoryId,
                transaction);
        }

        public int DeleteRiskAssessmentTypeMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "risk_assessment_type_sites",
                "risk_assessment_type_id",
                categoryId,
                transaction);
        }

        public int DeleteSafetyKaizenCategoryMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "safety_kaizen_site_categories",
                CategoryIdColumn,
                categoryId,
                transaction);
        }

        /// <summary>
        /// Deletes from task_category_locations by task_category_id. This mirrors the
        /// location-based read above.
        /// </summary>
        public int DeleteTaskCategoryMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "task_category_locations",
                "task_category_id",
                categoryId,
                transaction);
        }

        public int DeleteWorkPermitCategoryMappingsByCategoryId(int categoryId, MySqlTransaction transaction)
        {
            return DeleteSiteMappingsByCategoryId(
                "work_permit_site_categories",
                CategoryIdColumn,
                categoryId,
                transaction);
        }

        /// <summary>
        /// Unlike the per-table deletes, this one is scoped by organisation and module as well as
        /// category, because site_module_association holds rows for many modules in one table.
        /// </summary>
        public int DeleteSiteModuleAssociationMappingsByModuleAndCategoryId(
            int organisationId,
            int moduleId,
            int categoryId,
            MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // No status filter is applied, so inactive association rows for this organisation,
                // module and category are removed too.
                const string sql = @"
                    DELETE
                    FROM site_module_association
                    WHERE organisation_id = @OrganisationId
                        AND module_id = @ModuleId
                        AND module_type_id = @CategoryId";

                return _conn.Execute(
                    sql,
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleId = moduleId,
                        CategoryId = categoryId
                    },
                    transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes category configuration mappings only where the parent configuration belongs to
        /// the given module. A category id under a different module is left untouched, even if the
        /// same id is passed.
        /// </summary>
        public int DeleteCategoryConfigurationSiteMappingsByModuleAndCategoryId(
            int moduleId,
            int categoryId,
            MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The multi-table DELETE ccs form removes rows only from
                // category_configurations_sites. The joined category_configurations row is used
                // purely as a filter and is not deleted.
                const string sql = @"
                    DELETE ccs
                    FROM category_configurations_sites ccs
                    INNER JOIN category_configurations cc
                        ON ccs.category_id = cc.id
                    WHERE cc.module_id = @ModuleId
                        AND ccs.category_id = @CategoryId";

                return _conn.Execute(
                    sql,
                    new
                    {
                        ModuleId = moduleId,
                        CategoryId = categoryId
                    },
                    transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds one audit_type_sites row for the category, with -1 in the site column and the audit
        /// columns filled. It returns the inserted-row count (1 on success).
        /// </summary>
        public int InsertAuditTypeAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "audit_type_sites",
                "audit_type_id",
                SiteIdColumn,
                categoryId,
                transaction);
        }

        public int InsertHealthTypeAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "health_type_sites",
                "health_type_id",
                SiteIdColumn,
                categoryId,
                transaction);
        }

        public int InsertInvestigationCategoryAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "incident_management_investigation_category_sites",
                CategoryIdColumn,
                SiteIdColumn,
                categoryId,
                transaction);
        }

        /// <summary>
        /// Inspection type mappings are written through the status-only helper. Their insert sets
        /// no created/modified columns, unlike most other tables here.
        /// </summary>
        public int InsertInspectionTypeAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithStatusOnly(
                "inspection_type_sites",
                "inspection_type_id",
                SiteIdColumn,
                categoryId,
                transaction);
        }

        public int InsertMocCategoryAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "moc_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                categoryId,
                transaction);
        }

        /// <summary>
        /// PMC setup mappings also use the status-only insert. They are keyed by setup_id, as in
        /// the matching delete.
        /// </summary>
        public int InsertPmcSetupAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithStatusOnly(
                "health_checkup_setup_site_mapping",
                "setup_id",
                SiteIdColumn,
                categoryId,
                transaction);
        }

        public int InsertPpeItemAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "ppe_item_sites",
                "ppe_item_id",
                SiteIdColumn,
                categoryId,
                transaction);
        }

        public int InsertRiskAssessmentTypeAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "risk_assessment_type_sites",
                "risk_assessment_type_id",
                SiteIdColumn,
                categoryId,
                transaction);
        }

        public int InsertSafetyKaizenCategoryAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "safety_kaizen_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                categoryId,
                transaction);
        }

        /// <summary>
        /// The site value -1 goes into location_id, because task categories name their site column
        /// that way.
        /// </summary>
        public int InsertTaskCategoryAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "task_category_locations",
                "task_category_id",
                "location_id",
                categoryId,
                transaction);
        }

        public int InsertWorkPermitCategoryAllSitesMapping(int categoryId, MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "work_permit_site_categories",
                CategoryIdColumn,
                SiteIdColumn,
                categoryId,
                transaction);
        }

        /// <summary>
        /// Writes the site_module_association form of the -1 site row. This table also needs
        /// organisation_id and module_id, and it uses updated_on instead of modified_on, so it
        /// cannot reuse the shared insert helper.
        /// </summary>
        public int InsertSiteModuleAssociationAllSitesMapping(
            int organisationId,
            int moduleId,
            int categoryId,
            MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The site id -1 is written as a literal in the SQL, not as a parameter. The
                // timestamps and status are bound below.
                const string sql = @"
            INSERT INTO site_module_association
            (
                organisation_id,
                site_id,
                module_id,
                module_type_id,
                status,
                created_on,
                updated_on
            )
            VALUES
            (
                @OrganisationId,
                -1,
                @ModuleId,
                @CategoryId,
                @Status,
                @CreatedOn,
                @UpdatedOn
            )";

                // CreatedOn and UpdatedOn come from two separate DateTime.UtcNow reads, so they
                // can differ by a tick.
                return _conn.Execute(
                    sql,
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleId = moduleId,
                        CategoryId = categoryId,
                        CreatedOn = DateTime.UtcNow,
                        UpdatedOn = DateTime.UtcNow,
                        Status = (int)RecordStatus.Active
                    },
                    transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Category configuration sites take the audit-column insert. Only the category id is
        /// bound, and the module is implied by the parent configuration row.
        /// </summary>
        public int InsertCategoryConfigurationAllSitesMapping(
            int categoryId,
            MySqlTransaction transaction)
        {
            return InsertAllSitesMappingWithAuditColumns(
                "category_configurations_sites",
                CategoryIdColumn,
                SiteIdColumn,
                categoryId,
                transaction);
        }

        /// <summary>
        /// Shared reader behind the per-table Get…ForConversion wrappers. The table and column
        /// names are joined into the SQL text because Dapper parameters can bind only values, not
        /// identifiers. Every caller in this file passes literal names or the shared column
        /// constants. ModuleId is not selected, so the query does not set it on the returned
        /// objects.
        /// </summary>
        private List<SiteAssociationMigrationDBO> GetSiteMappingsForConversion(
            int organisationId,
            string mappingTable,
            string mappingCategoryColumn,
            string mappingSiteColumn,
            string categoryTable,
            string categoryIdColumn,
            string organisationIdColumn)
        {
            // For example, the risk-assessment wrapper produces: SELECT m.id,
            // m.risk_assessment_type_id AS CategoryId, m.site_id-column AS SiteId FROM
            // risk_assessment_type_sites m INNER JOIN risk_assessment_types c ON
            // m.risk_assessment_type_id = c.id WHERE c.organisation_id = @OrganisationId, with
            // both statuses active.
            var sql = @"
                        SELECT
                            m.id AS Id,
                            m." + mappingCategoryColumn + @" AS CategoryId,
                            m." + mappingSiteColumn + @" AS SiteId
                        FROM " + mappingTable + @" m
                        INNER JOIN " + categoryTable + @" c
                            ON m." + mappingCategoryColumn + @" = c." + categoryIdColumn + @"
                        WHERE c." + organisationIdColumn + @" = @OrganisationId
                            AND c.status = @Status
                            AND m.status = @Status";

            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The same Status parameter is bound to both the parent status check and the
                // mapping status check in the SQL.
                return _conn.Query<SiteAssociationMigrationDBO>(
                    sql,
                    new
                    {
                        OrganisationId = organisationId,
                        Status = (int)RecordStatus.Active
                    }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Generic delete used by the per-table wrappers. It has no organisation or status filter,
        /// so it removes every row carrying the category id in the given column.
        /// </summary>
        private int DeleteSiteMappingsByCategoryId(
            string mappingTable,
            string mappingCategoryColumn,
            int categoryId,
            MySqlTransaction transaction)
        {
            // Only the category value is parameterised. The table and column names are spliced
            // into the text, so they must be valid identifiers for that table.
            var sql = @"
                    DELETE
                    FROM " + mappingTable + @"
                    WHERE " + mappingCategoryColumn + @" = @CategoryId";

            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The transaction is passed through to Dapper so this delete runs inside the
                // caller's transaction. The value returned is the number of rows removed.
                return _conn.Execute(
                    sql,
                    new
                    {
                        CategoryId = categoryId
                    },
                    transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one mapping row with site -1 for tables that track created_on, modified_on,
        /// created_by and modified_by alongside status.
        /// </summary>
        private int InsertAllSitesMappingWithAuditColumns(
            string mappingTable,
            string mappingCategoryColumn,
            string mappingSiteColumn,
            int categoryId,
            MySqlTransaction transaction)
        {
            // The category and site columns are named by the caller. The site value -1 is part of
            // the SQL text, and everything else is bound below.
            var sql = @"
            INSERT INTO " + mappingTable + @"
            (
                " + mappingCategoryColumn + @",
                " + mappingSiteColumn + @",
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

            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Both user columns are written with the fixed value 1, and the two timestamps
                // come from separate UtcNow reads. The row is inserted as active.
                return _conn.Execute(
                    sql,
                    new
                    {
                        CategoryId = categoryId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        CreatedBy = 1,
                        ModifiedBy = 1,
                        Status = (int)RecordStatus.Active
                    },
                    transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Variant of the insert for tables whose rows here carry only category, site and status.
        /// No timestamps or user columns are written.
        /// </summary>
        private int InsertAllSitesMappingWithStatusOnly(
            string mappingTable,
            string mappingCategoryColumn,
            string mappingSiteColumn,
            int categoryId,
            MySqlTransaction transaction)
        {
            // Same shape as the audit-column insert minus the four audit fields. Site is again the
            // literal -1.
            var sql = @"
            INSERT INTO " + mappingTable + @"
            (
                " + mappingCategoryColumn + @",
                " + mappingSiteColumn + @",
                status
            )
            VALUES
            (
                @CategoryId,
                -1,
                @Status
            )";

            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return _conn.Execute(
                    sql,
                    new
                    {
                        CategoryId = categoryId,
                        Status = (int)RecordStatus.Active
                    },
                    transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Reads the organisation_settings.additional_settings JSON for one organisation. It
        /// returns null both when no row exists and when the stored text is empty or whitespace.
        /// </summary>
        public AdditionalSettings GetAdditionalSettings(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var result = _conn.QueryFirstOrDefault<string>(@"
                        SELECT additional_settings
                        FROM organisation_settings
                        WHERE organisation_id = @orgId;",
                    new { orgId });
                // QueryFirstOrDefault<string> yields null when there is no row, so this single
                // check covers both a missing row and a blank value.
                if (string.IsNullOrWhiteSpace(result))
                {
                    return null;
                }
                // Newtonsoft throws on malformed JSON. That exception escapes after the finally
                // block closes the connection.
                return JsonConvert.DeserializeObject<AdditionalSettings>(result);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds one notification_queue row built from the supplied object and returns the
        /// affected-row count, not the new row id. No transaction is involved, so the insert
        /// commits on its own.
        /// </summary>
        public int InsertNotificationQueue(NotificationQueue notificationQueue)
        {
            var isOpened = false;
            try
            {
                const string sql = @"
                        INSERT INTO notification_queue
                        (org_id, topic_name, event_name, event_json, scheduled_for, processed_on, queue_status, retry_count, last_error, created_by, modified_by, status)
                        VALUES
                        (@OrgId, @TopicName, @EventName, @EventJson, @ScheduledFor, @ProcessedOn, @QueueStatus, @RetryCount, @LastError, @CreatedBy, @ModifiedBy, @Status);";
                isOpened = OpenConnection();
                // The QueueStatus and Status enums are cast to int so they bind as numbers. The
                // other members bind under their own property names, which match the @
                // placeholders in the SQL.
                var parameters = new
                {
                    notificationQueue.OrgId,
                    notificationQueue.TopicName,
                    notificationQueue.EventName,
                    notificationQueue.EventJson,
                    notificationQueue.ScheduledFor,
                    notificationQueue.ProcessedOn,
                    QueueStatus = (int)notificationQueue.QueueStatus,
                    notificationQueue.RetryCount,
                    notificationQueue.LastError,
                    notificationQueue.CreatedBy,
                    notificationQueue.ModifiedBy,
                    Status = (int)notificationQueue.Status
                };
                // created_on and modified_on are not among the inserted columns, so this call does
                // not set them.
                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the queue rows a worker should attempt now, oldest scheduled first. Rows marked
        /// Failed are included, so a failure leads to another attempt. Rows marked Dead or
        /// Processed are never returned.
        /// </summary>
        public List<NotificationQueue> GetPendingNotificationQueueItems()
        {
            var isOpened = false;
            try
            {
                // Processing rows are selected alongside Pending and Failed, so a row left in
                // Processing is returned again on the next read. Rows scheduled in the future are
                // held back by the comparison with the database's UTC_TIMESTAMP.
                const string sql = @"
                            SELECT id,
                                   org_id AS OrgId,
                                   topic_name AS TopicName,
                                   event_name AS EventName,
                                   event_json AS EventJson,
                                   scheduled_for AS ScheduledFor,
                                   processed_on AS ProcessedOn,
                                   queue_status AS QueueStatus,
                                   retry_count AS RetryCount,
                                   last_error AS LastError,
                                   created_on AS CreatedOn,
                                   modified_on AS ModifiedOn,
                                   created_by AS CreatedBy,
                                   modified_by AS ModifiedBy,
                                   status AS Status
                            FROM notification_queue
                            WHERE queue_status IN (@PendingStatus, @FailedStatus, @ProcessingStatus)
                              AND scheduled_for <= UTC_TIMESTAMP()
                              AND status = @Status
                            ORDER BY scheduled_for ASC;";
                isOpened = OpenConnection();
                var queueStatus = new
                {
                    PendingStatus = (int)NotificationQueueStatus.Pending,
                    FailedStatus = (int)NotificationQueueStatus.Failed,
                    ProcessingStatus = (int)NotificationQueueStatus.Processing,
                    Status = (int)RecordStatus.Active
                };
                return _conn.Query<NotificationQueue>(sql, queueStatus).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets only queue_status and modified_on for one row, for example to move a row to
        /// Processing before work starts. It returns 0 if the id does not exist.
        /// </summary>
        public int UpdateQueueStatus(long id, NotificationQueueStatus queueStatus)
        {
            var isOpened = false;
            try
            {
                const string sql = @"
                        UPDATE notification_queue
                        SET queue_status = @QueueStatus, 
                        modified_on = @ModifiedOn
                        WHERE id = @Id;";
                isOpened = OpenConnection();
                var parameters = new
                {
                    Id = id,
                    QueueStatus = (int)queueStatus,
                    ModifiedOn = DateTime.UtcNow
                };
                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Final success transition. It sets Processed and stamps processed_on, which removes the
        /// row from the pending read.
        /// </summary>
        public int MarkNotificationProcessed(long id)
        {
            var isOpened = false;
            try
            {
                const string sql = @"
                        UPDATE notification_queue
                        SET queue_status = @QueueStatus,
                            processed_on = @ProcessedOn,
                            modified_on = @ModifiedOn   
                        WHERE id = @Id;";
                isOpened = OpenConnection();
                var parameters = new
                {
                    Id = id,
                    QueueStatus = (int)NotificationQueueStatus.Processed,
                    ProcessedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow
                };
                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Records a failed attempt. The caller supplies the new retry count, because this method
        /// writes it as given rather than incrementing it. The row stays eligible for the pending
        /// read.
        /// </summary>
        public int MarkNotificationFailed(long id, int retryCount, string error)
        {
            var isOpened = false;
            try
            {
                const string sql = @"
                        UPDATE notification_queue
                        SET queue_status = @QueueStatus,
                            retry_count = @RetryCount,
                            last_error = @LastError,
                            modified_on = @ModifiedOn
                        WHERE id = @Id;";
                isOpened = OpenConnection();
                var parameters = new
                {
                    Id = id,
                    QueueStatus = (int)NotificationQueueStatus.Failed,
                    RetryCount = retryCount,
                    LastError = error,
                    ModifiedOn = DateTime.UtcNow
                };
                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same update as MarkNotificationFailed, but it sets the Dead status. Dead is not among
        /// the statuses the pending read selects, so the row is not retried.
        /// </summary>
        public int MarkNotificationDead(long id, int retryCount, string error)
        {
            var isOpened = false;
            try
            {
                const string sql = @"
                            UPDATE notification_queue
                            SET queue_status = @QueueStatus,
                                retry_count = @RetryCount,
                                last_error = @LastError,
                                modified_on = @ModifiedOn
                            WHERE id = @Id;";
                isOpened = OpenConnection();
                var parameters = new
                {
                    Id = id,
                    QueueStatus = (int)NotificationQueueStatus.Dead,
                    RetryCount = retryCount,
                    LastError = error,
                    ModifiedOn = DateTime.UtcNow
                };
                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the preferences text of an existing organisation_preferences row. If no row
        /// exists for orgId, nothing is written and no error is raised, because the affected-row
        /// count is discarded.
        /// </summary>
        public async Task UpdateOrganisationPreferences(int orgId, string preferences)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new
                {
                    orgId,
                    preferences
                };

                const string sql = @"
                            UPDATE organisation_preferences
                            SET preferences = @preferences
                            WHERE org_id = @orgId;";

                // Only the execution is awaited. The connection is opened synchronously above and
                // closed in finally once the update completes.
                await _conn.ExecuteAsync(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Despite its name, this returns an OrganisationDBO with id, name and banner. It returns
        /// null when no active organisation matches the sub-domain.
        /// </summary>
        public async Task<OrganisationDBO> GetOrganisationIdBySubDomainAsync(string subDomain)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The stored sub_domain is trimmed before comparison but @SubDomain is not, so the
                // caller must pass a trimmed value. If several active rows match, ORDER BY id with
                // LIMIT 1 returns the one with the lowest id.
                const string sql = @"
                    SELECT 
                        id AS Id, 
                        organisation_name AS OrganisationName,
                        organisation_banner AS OrganisationBanner
                    FROM organisations
                    WHERE status = 1
                        AND sub_domain IS NOT NULL
                        AND TRIM(sub_domain) = @SubDomain
                    ORDER BY id
                    LIMIT 1;";

                // ConfigureAwait(false) means the rest of the method, including CloseConnection,
                // may run on a pool thread rather than the caller's context.
                return await _conn.QueryFirstOrDefaultAsync<OrganisationDBO>(
                    sql,
                    new 
                    { 
                        SubDomain = subDomain
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds an organisation-id to sub-domain lookup for active organisations that have a
        /// non-blank sub-domain. The lookup is empty when none qualify.
        /// </summary>
        public async Task<Dictionary<int, string>> GetSubDomainsForActiveOrganisationsAsync()
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Blank and null sub-domains are filtered out in SQL, and the value comes back
                // already trimmed under the SubDomain alias.
                const string sql = @"
                    SELECT
                        org.id AS OrganisationId,
                        TRIM(org.sub_domain) AS SubDomain
                    FROM organisations org
                    WHERE org.status = 1
                        AND org.sub_domain IS NOT NULL
                        AND TRIM(org.sub_domain) <> '';";
                var rows = await _conn.QueryAsync<OrganisationSubDomainDBO>(sql).ConfigureAwait(false);
                // The loop below checks for blank values again and trims again, so an entry is
                // added only when a usable sub-domain is present.
                var subDomainsByOrg = new Dictionary<int, string>();
                foreach (var row in rows)
                {
                    if (!string.IsNullOrWhiteSpace(row.SubDomain))
                    {
                        // The indexer is used rather than Add, so a repeated organisation id
                        // overwrites the earlier entry instead of throwing.
                        subDomainsByOrg[row.OrganisationId] = row.SubDomain.Trim();
                    }
                }
                return subDomainsByOrg;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the trimmed sub-domain of one active organisation. It returns null when the
        /// organisation is missing, inactive or has a blank sub-domain.
        /// </summary>
        public async Task<string> GetSubDomainByOrgIdAsync(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
                    SELECT TRIM(sub_domain)
                    FROM organisations
                    WHERE id = @OrgId
                      AND status = 1
                      AND sub_domain IS NOT NULL
                      AND TRIM(sub_domain) <> ''
                    LIMIT 1;";
                // QueryFirstOrDefaultAsync<string> returns null for no row, which covers every
                // excluded case in the WHERE clause.
                return await _conn.QueryFirstOrDefaultAsync<string>(sql,
                    new
                    {
                        OrgId = orgId
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
