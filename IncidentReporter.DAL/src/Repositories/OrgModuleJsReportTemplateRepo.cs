/*
 * Stores and looks up per-organisation report template rows in org_module_jsreport_templates,
 * keyed by organisation, module, category, an optional section and an optional usage. Each method
 * opens the _conn connection, runs one Dapper call and calls CloseConnection in finally. Inserts
 * go through AddTemplateAsync, which checks for null before handing off to InsertTemplateAsync.
 * Both insert and update fill a blank file extension with .pdf and stamp modified_on in UTC. The
 * lookups read absent filters differently: the active lookup turns a null section or blank usage
 * into a required NULL, while the list method drops such filters.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class OrgModuleJsReportTemplateRepo : BaseRepo
    {
        /// <summary>
        /// The trailing SELECT LAST_INSERT_ID() runs on the same connection right after the insert,
        /// so ExecuteScalarAsync returns the new row's id.
        /// </summary>
        private const string InsertTemplateQuery = @"
                INSERT INTO org_module_jsreport_templates
                (
                    organisation_id,
                    module_id,
                    category_id,
                    section_id,
                    template_usage,
                    template_name,
                    template_id,
                    template_version,
                    file_extension,
                    created_on,
                    created_by,
                    modified_on,
                    modified_by,
                    status
                )
                VALUES
                (
                    @OrganisationId,
                    @ModuleId,
                    @CategoryId,
                    @SectionId,
                    @TemplateUsage,
                    @TemplateName,
                    @TemplateId,
                    @TemplateVersion,
                    @FileExtension,
                    @CreatedOn,
                    @CreatedBy,
                    @ModifiedOn,
                    @ModifiedBy,
                    @Status
                );
                SELECT LAST_INSERT_ID();";

        public OrgModuleJsReportTemplateRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Returns the first active template matching every key, or null. Comparing with NULL in
        /// SQL is never true, so absent keys become IS NULL tests instead of bound comparisons. For
        /// example, sectionId null and templateUsage "  " append "AND section_id IS NULL AND
        /// template_usage IS NULL", so a row tied to a section is not returned for that call.
        /// </summary>
        public async Task<OrgModuleJsReportTemplateDbo> GetActiveTemplateByOrgModuleAndCategoryAsync(
            int organisationId,
            int moduleId,
            int categoryId,
            int? sectionId = null,
            string templateUsage = null)
        {
            bool isOpened = false;

            try
            {
                var query = new StringBuilder(@"
                    SELECT
                        id AS Id,
                        organisation_id AS OrganisationId,
                        module_id AS ModuleId,
                        category_id AS CategoryId,
                        section_id AS SectionId,
                        template_usage AS TemplateUsage,
                        template_name AS TemplateName,
                        template_id AS TemplateId,
                        template_version AS TemplateVersion,
                        file_extension AS FileExtension,
                        created_on AS CreatedOn,
                        created_by AS CreatedBy,
                        modified_on AS ModifiedOn,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM org_module_jsreport_templates
                    WHERE organisation_id = @OrganisationId
                      AND module_id = @ModuleId
                      AND category_id = @CategoryId
                      AND status = @Status");

                if (sectionId.HasValue)
                {
                    query.Append(" AND section_id = @SectionId");
                }
                else
                {
                    query.Append(" AND section_id IS NULL");
                }

                query.Append(string.IsNullOrWhiteSpace(templateUsage)
                    ? " AND template_usage IS NULL"
                    : " AND template_usage = @TemplateUsage");

                // LIMIT 1 stops at the first match. QueryFirstOrDefaultAsync then maps that row or
                // returns null when there is none.
                query.Append(" LIMIT 1;");

                isOpened = OpenConnection();
                // SectionId and TemplateUsage are bound even when the SQL uses IS NULL instead, in
                // which case the query does not reference them.
                return await _conn.QueryFirstOrDefaultAsync<OrgModuleJsReportTemplateDbo>(
                    query.ToString(),
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleId = moduleId,
                        CategoryId = categoryId,
                        SectionId = sectionId,
                        TemplateUsage = templateUsage,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The null check runs before any task is created. A null record therefore throws
        /// ArgumentNullException at the call itself rather than inside the returned task.
        /// </summary>
        public Task<int> AddTemplateAsync(OrgModuleJsReportTemplateDbo record)
        {
            if (record == null)
                throw new ArgumentNullException(nameof(record));

            return InsertTemplateAsync(record);
        }

        private async Task<int> InsertTemplateAsync(OrgModuleJsReportTemplateDbo record)
        {
            bool isOpened = false;

            try
            {
                // One UTC timestamp serves as both the CreatedOn fallback and ModifiedOn. A new
                // row that falls back therefore gets identical created_on and modified_on.
                var now = DateTime.UtcNow;
                isOpened = OpenConnection();
                // A blank usage is stored as NULL, which is what the active lookup's IS NULL test
                // expects for a blank usage. A blank extension becomes .pdf, and an unset
                // CreatedOn (DateTime.MinValue) becomes now.
                return await _conn.ExecuteScalarAsync<int>(InsertTemplateQuery, new
                {
                    record.OrganisationId,
                    record.ModuleId,
                    record.CategoryId,
                    record.SectionId,
                    TemplateUsage = string.IsNullOrWhiteSpace(record.TemplateUsage) ? null : record.TemplateUsage,
                    record.TemplateName,
                    record.TemplateId,
                    record.TemplateVersion,
                    FileExtension = string.IsNullOrWhiteSpace(record.FileExtension) ? ".pdf" : record.FileExtension,
                    CreatedOn = record.CreatedOn == default(DateTime) ? now : record.CreatedOn,
                    record.CreatedBy,
                    ModifiedOn = now,
                    record.ModifiedBy,
                    record.Status
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the editable columns of one row and returns how many rows changed. module_id,
        /// category_id, template_usage and the created_ columns keep their stored values. Matching
        /// on both id and organisation_id means an id that belongs to another organisation, or does
        /// not exist, updates nothing and returns 0.
        /// </summary>
        public async Task<int> UpdateTemplateByIdAsync(OrgModuleJsReportTemplateDbo record)
        {
            bool isOpened = false;

            const string query = @"
                    UPDATE org_module_jsreport_templates
                    SET
                        section_id = @SectionId,
                        template_name = @TemplateName,
                        template_id = @TemplateId,
                        template_version = @TemplateVersion,
                        file_extension = @FileExtension,
                        status = @Status,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE id = @Id AND organisation_id = @OrganisationId;";

            try
            {
                // modified_on is set to the current UTC time whatever the record holds. A blank
                // FileExtension is written as .pdf, as on insert.
                var modifiedOn = DateTime.UtcNow;
                isOpened = OpenConnection();

                return await _conn.ExecuteAsync(query, new
                {
                    record.Id,
                    record.OrganisationId,
                    record.SectionId,
                    record.TemplateName,
                    record.TemplateId,
                    record.TemplateVersion,
                    FileExtension = string.IsNullOrWhiteSpace(record?.FileExtension) ? ".pdf" : record.FileExtension,
                    record.Status,
                    ModifiedOn = modifiedOn,
                    record.ModifiedBy
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<System.Collections.Generic.IEnumerable<OrgModuleJsReportTemplateDbo>> GetAllTemplatesAsync(
            int organisationId,
            int? moduleId,
            int? categoryId,
            int? sectionId,
            RecordStatus? status,
            string templateUsage = null)
        {
            bool isOpened = false;

            try
            {
                var query = new StringBuilder(@"
                    SELECT
                        id AS Id,
                        organisation_id AS OrganisationId,
                        module_id AS ModuleId,
                        category_id AS CategoryId,
                        section_id AS SectionId,
                        template_usage AS TemplateUsage,
                        template_name AS TemplateName,
                        template_id AS TemplateId,
                        template_version AS TemplateVersion,
                        file_extension AS FileExtension,
                        created_on AS CreatedOn,
                        created_by AS CreatedBy,
                        modified_on AS ModifiedOn,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM org_module_jsreport_templates
                    WHERE organisation_id = @OrganisationId");

                if (moduleId.HasValue)
                    query.Append(" AND module_id = @ModuleId");

                if (categoryId.HasValue)
                    query.Append(" AND category_id = @CategoryId");

                if (sectionId.HasValue)
                    query.Append(" AND section_id = @SectionId");

                if (status.HasValue)
                    query.Append(" AND status = @Status");

                if (!string.IsNullOrWhiteSpace(templateUsage))
                    query.Append(" AND template_usage = @TemplateUsage");

                // All six values are bound whether or not their clause was appended; the query
                // ignores the ones it does not name.
                isOpened = OpenConnection();
                return await _conn.QueryAsync<OrgModuleJsReportTemplateDbo>(
                    query.ToString(),
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleId = moduleId,
                        CategoryId = categoryId,
                        SectionId = sectionId,
                        TemplateUsage = templateUsage,
                        Status = status
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Matches on id alone, with no organisation or status condition, so it returns the row
        /// whatever its status, or null if no row has that id.
        /// </summary>
        public async Task<OrgModuleJsReportTemplateDbo> GetTemplateByIdAsync(int id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<OrgModuleJsReportTemplateDbo>(@"
                    SELECT
                        id AS Id,
                        organisation_id AS OrganisationId,
                        module_id AS ModuleId,
                        category_id AS CategoryId,
                        section_id AS SectionId,
                        template_usage AS TemplateUsage,
                        template_name AS TemplateName,
                        template_id AS TemplateId,
                        template_version AS TemplateVersion,
                        file_extension AS FileExtension,
                        created_on AS CreatedOn,
                        created_by AS CreatedBy,
                        modified_on AS ModifiedOn,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM org_module_jsreport_templates
                    WHERE id = @Id;", new { Id = id }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
