/*
 * Reads and writes category configurations and their site mappings in MySQL through Dapper,
 * scoping most queries by organisation, module and an active record status. Deletions are soft:
 * rows are flagged with RecordStatus.Inactive instead of removed, and every read filters on
 * RecordStatus.Active. Edits land in pending_configuration and only reach configuration when
 * PublishCategoryConfigurationAsync runs with isPublished true. Each write method takes an
 * optional connection and transaction and routes through RunAsync, so a caller can group an insert
 * with its site mappings, or a soft delete with its mapping cleanup, on one connection; reads
 * always go through BaseRepo's ExecuteQueryAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.CategoryConfigurations;

namespace IncidentReporter.DAL.Repositories
{
    public class CategoryConfigurationsRepo : BaseRepo
    {
        public CategoryConfigurationsRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Chooses where a write runs: on the caller's connection and transaction when one is
        /// given, otherwise on a connection supplied by ExecuteQueryAsync. A transaction passed
        /// without a connection is dropped, because the own-connection branch always passes null.
        /// </summary>
        private Task<T> RunAsync<T>(IDbConnection connection, IDbTransaction transaction, System.Func<IDbConnection, IDbTransaction, Task<T>> query)
        {
            if (connection == null)
            {
                // There is no caller transaction to join here, so the query runs on its own with a
                // null transaction.
                return this.ExecuteQueryAsync(ownConnection =>
                    query(ownConnection, null));
            }

            return query(connection, transaction);
        }
        /// <summary>
        /// Returns the new row's id, or throws if the insert fails. The caller must fill every
        /// column value, including audit fields and Status, because the SQL sets no defaults.
        /// </summary>
        public async Task<int> InsertCategoryConfigurationAsync(CategoryConfigurationsDbo category, IDbConnection connection = null, IDbTransaction transaction = null)
        {
            const string query = @"
                    INSERT INTO category_configurations
                        (organisation_id, module_id, name, configuration, pending_configuration,
                         is_published, short_code, created_on, created_by, modified_on, modified_by, status)
                    VALUES
                        (@OrganisationId, @ModuleId, @Name, @Configuration, @PendingConfiguration,
                         @IsPublished, @ShortCode, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();
                ";

            // ExecuteScalarAsync returns the first column of the first result, which is the SELECT
            // LAST_INSERT_ID() value. LAST_INSERT_ID is tracked per connection in MySQL, so it
            // must run in the same batch and on the same connection as the INSERT.
            return await RunAsync(connection, transaction, (conn, tx) => 
                conn.ExecuteScalarAsync<int>(query, category, tx)).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports true only when every mapping produced exactly one inserted row. For example,
        /// three mappings must give an affected count of 3. An empty list gives 0 == 0 and returns
        /// true.
        /// </summary>
        public async Task<bool> InsertCategoryConfigurationSiteMappingsAsync(List<CategoryConfigurationsSitesDbo> mappings, IDbConnection connection = null, IDbTransaction transaction = null)
        {
            const string query = @"
                INSERT INTO category_configurations_sites
                    (category_id, site_id, created_on, modified_on, created_by, 
                    modified_by, status)
                VALUES
                    (@CategoryId, @SiteId, @CreatedOn, @ModifiedOn, @CreatedBy, 
                    @ModifiedBy, @Status);
            ";

            // Given a list, Dapper's ExecuteAsync runs the INSERT once per element and returns the
            // summed affected-row count.
            var insertedCount = await RunAsync(connection, transaction, (conn, tx) => 
                conn.ExecuteAsync(query, mappings, tx)).ConfigureAwait(false);

            return insertedCount == mappings.Count;
        }

        /// <summary>
        /// Returns null when no row matches or the row is inactive. The row must also belong to the
        /// given organisation and module, so an id from another organisation yields null.
        /// </summary>
        public async Task<CategoryConfigurationsDbo> GetCategoryConfigurationByIdAsync(int orgId, int moduleId, int categoryId)
        {
            var parameters = new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                CategoryId = categoryId,
                Status = RecordStatus.Active
            };

            const string query = @"
        SELECT
            id AS Id,
            organisation_id AS OrganisationId,
            module_id AS ModuleId,
            name AS Name,
            configuration AS Configuration,
            pending_configuration AS PendingConfiguration,
            is_published AS IsPublished,
            created_on AS CreatedOn,
            modified_on AS ModifiedOn,
            created_by AS CreatedBy,
            modified_by AS ModifiedBy,
            status AS Status,
            short_code AS ShortCode
        FROM category_configurations
        WHERE id = @CategoryId AND organisation_id = @OrgId
          AND module_id = @ModuleId AND status = @Status;
            ";
            // QueryFirstOrDefaultAsync maps the aliased columns onto CategoryConfigurationsDbo by
            // name.
            return await ExecuteQueryAsync(async connection =>
                await connection.QueryFirstOrDefaultAsync<CategoryConfigurationsDbo>(query, parameters).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Filters the given ids down to those that exist, are active and belong to this
        /// organisation and module. For example, [3, 7, 9] with 7 inactive gives [3, 9]. With no
        /// ORDER BY, the order is whatever MySQL returns.
        /// </summary>
        public async Task<List<int>> GetValidCategoryIdsAsync(int orgId, int moduleId, List<int> categoryIds)
        {
            // Null or empty input returns an empty list without touching the database.
            if (categoryIds == null || !categoryIds.Any()) return new List<int>();

            var parameters = new
            {
                CategoryIds = categoryIds,
                OrgId = orgId,
                ModuleId = moduleId,
                Status = RecordStatus.Active
            };

            // Dapper expands IN @CategoryIds into one parameter per list element.
            const string query = @"
                SELECT id
                FROM category_configurations
                WHERE id IN @CategoryIds
                  AND organisation_id = @OrgId
                  AND module_id = @ModuleId
                  AND status = @Status;
            ";

            return await ExecuteQueryAsync(async connection =>
            {
                var result = await connection.QueryAsync<int>(query, parameters).ConfigureAwait(false);
                return result.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the number of affected rows. Only name, short code, pending configuration and
        /// the modified fields are written. The live configuration and is_published stay as they
        /// are until a publish promotes the pending value.
        /// </summary>
        public async Task<int> UpdateCategoryConfigurationAsync(CategoryConfigurationsDbo category, IDbConnection connection = null, IDbTransaction transaction = null)
        {
            var parameters = new
            {
                category.Id,
                category.Name,
                category.PendingConfiguration,
                category.ShortCode,
                category.ModifiedBy,
                category.ModifiedOn,
                category.OrganisationId,
                category.ModuleId
            };

            // The WHERE clause matches on id, organisation and module only; status is not part of
            // it.
            const string query = @"
                UPDATE category_configurations
                SET
                    name = @Name,
                    pending_configuration = @PendingConfiguration,
                    short_code = @ShortCode,
                    modified_by = @ModifiedBy,
                    modified_on = @ModifiedOn
                WHERE
                    id = @Id AND
                    organisation_id = @OrganisationId AND
                    module_id = @ModuleId;
            ";

            return await RunAsync(connection, transaction, (conn, tx) => 
                conn.ExecuteAsync(query, parameters, tx)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns 1 when an active row was flagged inactive and 0 when the row is missing, already
        /// inactive or in another organisation or module. The category's site mappings are left
        /// alone; DeleteCategoryConfigurationSitesByCategoryIdAsync clears them and can share this
        /// connection and transaction.
        /// </summary>
        public async Task<int> SoftDeleteCategoryConfigurationByIdAsync(int orgId, int moduleId, int categoryId, int currentUserId, IDbConnection connection = null, IDbTransaction transaction = null)
        {
            var parameters = new
            {
                CategoryId = categoryId,
                OrgId = orgId,
                ModuleId = moduleId,
                InactiveStatus = RecordStatus.Inactive,
                ActiveStatus = RecordStatus.Active,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = currentUserId
            };

            // Requiring status = @ActiveStatus makes a repeated delete a no-op that affects 0 rows
            // and keeps the first modified_on and modified_by.
            const string query = @"
                UPDATE category_configurations
                SET
                    status = @InactiveStatus,
                    modified_on = @ModifiedOn,
                    modified_by = @ModifiedBy
                WHERE
                    id = @CategoryId AND
                    organisation_id = @OrgId AND
                    module_id = @ModuleId AND
                    status = @ActiveStatus;
            ";

            return await RunAsync(connection, transaction, (conn, tx) => 
                conn.ExecuteAsync(query, parameters, tx)).ConfigureAwait(false);
        }

        /// <summary>
        /// Soft-deletes every active site mapping of the category and returns how many were
        /// flagged. It filters by category id alone, sets modified_on, and leaves modified_by
        /// untouched.
        /// </summary>
        public async Task<int> DeleteCategoryConfigurationSitesByCategoryIdAsync(int categoryId, IDbConnection connection = null, IDbTransaction transaction = null)
        {
            var parameters = new
            {
                CategoryId = categoryId,
                ModifiedOn = DateTime.UtcNow,
                UpdatedStatus = RecordStatus.Inactive,
                Status = RecordStatus.Active
            };

            const string query = @"
                UPDATE category_configurations_sites
                SET
                    modified_on = @ModifiedOn,
                    Status = @UpdatedStatus
                WHERE 
                    category_id = @CategoryId AND
                    status = @Status;
            ";

            return await RunAsync(connection, transaction, (conn, tx) => 
                conn.ExecuteAsync(query, parameters, tx)).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists the category's active site mappings; an unknown or unmapped category gives an
        /// empty list.
        /// </summary>
        public async Task<List<CategoryConfigurationsSitesDbo>> GetSitesByCategoryIdAsync(int categoryId)
        {
            var parameters = new
            {
                CategoryId = categoryId,
                Status = RecordStatus.Active
            };

            const string query = @"
                SELECT 
                    id AS Id,
                    category_id AS CategoryId,
                    site_id AS SiteId,
                    created_on AS CreatedOn,
                    modified_on AS ModifiedOn,
                    created_by AS CreatedBy,
                    modified_by AS ModifiedBy,
                    status AS Status
                FROM category_configurations_sites
                WHERE category_id = @CategoryId AND status = @Status;
            ";

            return await ExecuteQueryAsync(async connection =>
            {
                var result = await connection.QueryAsync<CategoryConfigurationsSitesDbo>(
                    query, parameters).ConfigureAwait(false);
                return result.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps site ids to the ids of categories that have an active mapping to any of them. No
        /// DISTINCT is applied, so a category mapped to sites 2 and 3 appears twice for input [2,
        /// 3].
        /// </summary>
        public async Task<List<int>> GetCategoryConfigurationIdsBySiteIdsAsync(List<int> siteIds)
        {
            // Unlike GetValidCategoryIdsAsync, empty input returns null instead of an empty list,
            // so callers must check for null.
            if (siteIds == null || !siteIds.Any()) return null;

            var parameters = new
            {
                SiteIds = siteIds,
                Status = RecordStatus.Active
            };

            // Mappings stored with site_id -1 match every request, so those categories come back
            // for any non-empty set of sites.
            const string query = @"
                    SELECT
                        category_id AS CategoryId
                    FROM category_configurations_sites
                    WHERE (site_id IN @SiteIds OR site_id = -1)
                        AND status = @Status;
                ";

            return await ExecuteQueryAsync(async connection =>
            {
                var result = await connection.QueryAsync<int>(query, parameters).ConfigureAwait(false);
                return result.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the list query step by step from the filter. It adds optional filters for module
        /// scope, id list, published flag and a text search. With paging, it also returns the total
        /// row count before LIMIT in RecordCount.
        /// </summary>
        public async Task<GetCategoryConfigurationListDto> GetCategoryConfigurationsAsync(int orgId, int moduleId, CategoryConfigurationFilterParamsDto filter, List<int> categoryIds = null, bool isCategoryIdMatchRequired = false)
        {
            // Paging switches on if either value is positive. For example, PageNumber 0 with
            // PageLimit 10 still pages.
            var hasPaging = filter.PageNumber > 0 || filter.PageLimit > 0;

            var query = new System.Text.StringBuilder();
            // SQL_CALC_FOUND_ROWS lets the later SELECT FOUND_ROWS() report how many rows matched
            // before LIMIT trimmed them.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            
            query.Append(@"
                                cc.id AS Id,
                                cc.organisation_id AS OrganisationId,
                                cc.module_id AS ModuleId,
                                cc.name AS Name,
                                cc.is_published AS IsPublished,
                                (cc.pending_configuration IS NOT NULL) AS HasPendingChanges,
                                cc.created_on AS CreatedOn,
                                cc.modified_on AS ModifiedOn,
                                cc.created_by AS CreatedBy,
                                cc.modified_by AS ModifiedBy,
                                cc.status AS Status,
                                cc.short_code AS ShortCode,
                                cc.for_module_id AS ForModuleId
                        FROM category_configurations cc
                        WHERE cc.organisation_id = @OrgId
                            AND cc.status = @Status
            ");

            // Without FetchAll, rows with a for_module_id are left out. With it, they are
            // included, but the rows are still limited to @ModuleId.
            if (!filter.FetchAll)
            {
                query.Append(" AND cc.module_id = @ModuleId AND cc.for_module_id IS NULL");
            }
            else
            {
                query.Append(" AND cc.module_id = @ModuleId");
            }

            // When isCategoryIdMatchRequired is true and no ids are given, CategoryIds becomes an
            // empty list. Dapper renders an empty IN list as a condition that matches nothing, so
            // the result is empty instead of unfiltered.
            if (isCategoryIdMatchRequired || (categoryIds != null && categoryIds.Any()))
            {
                query.Append(" AND id IN @CategoryIds");
            }

            if (filter.IsPublished.HasValue)
            {
                query.Append(" AND cc.is_published = @IsPublished");
            }

            string offsetString = null;
            // Searching needs the organisation's UTC offset so that dates are compared as that
            // organisation sees them.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                var orgRepo = new OrganisationRepo(_conn);
                var orgTimeZone = orgRepo.GetTimeZoneByOrgId(orgId);
                // BaseUtcOffset is the zone's standard offset, so daylight saving time is not
                // applied to the converted dates.
                var offset = System.TimeZoneInfo.FindSystemTimeZoneById(orgTimeZone).BaseUtcOffset;
                // TimeSpan's hh\:mm format drops the sign, so it is prefixed by hand. For example,
                // -5 hours becomes "-05:00" and 5.5 hours becomes "+05:30", which is the form
                // CONVERT_TZ accepts.
                offsetString = (offset >= TimeSpan.Zero ? "+" : "-") + offset.ToString(@"hh\:mm");

                // Matches the term against name, short code and both timestamps. Each timestamp is
                // rendered in the organisation's local time as day, abbreviated month, four-digit
                // year and 12-hour time with AM/PM.
                query.Append($@"
                    AND (
                        cc.name LIKE @SearchTerm
                        OR cc.short_code LIKE @SearchTerm
                        OR DATE_FORMAT(CONVERT_TZ(created_on, 
                    '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm
                        OR DATE_FORMAT(CONVERT_TZ(modified_on, 
                    '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm
                    )");
            }

            // Newest ids come first, which keeps page boundaries stable between requests.
            query.Append(" ORDER BY cc.id DESC");

            var finalQuery = new System.Text.StringBuilder();
            finalQuery.Append(query);
            if (hasPaging)
            {
                // MySQL's LIMIT a, b treats a as a row offset. For example, PageNumber 20 with
                // PageLimit 10 returns rows 21 to 30, and PageNumber 20 with PageLimit 0 returns
                // no rows but still a count.
                finalQuery.Append(" LIMIT @PageNumber, @PageLimit;");
                finalQuery.Append("SELECT FOUND_ROWS();");
            }

            // Every named parameter is supplied even when its clause was not appended; unused ones
            // are simply not referenced by the SQL.
            var parameters = new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                CategoryIds = categoryIds ?? new List<int>(),
                Status = RecordStatus.Active,
                filter.PageNumber,
                filter.PageLimit,
                SearchTerm = string.IsNullOrWhiteSpace(filter.SearchTerm) ? null : $"%{filter.SearchTerm}%",
                OrgTimezoneOffset = offsetString,
                filter.IsPublished,
                UserId = filter.UserId
            };

            var categoryResult = new GetCategoryConfigurationListDto();
            return await ExecuteQueryAsync(async connection =>
            {
                // The paged form returns two result sets, read in order: first the rows, then the
                // FOUND_ROWS() total.
                if (hasPaging)
                {
                    using (var results = await connection.QueryMultipleAsync(finalQuery.ToString(), parameters).ConfigureAwait(false))
                    {
                        categoryResult.CategoryConfigurations = (await results.ReadAsync<BaseCategoryConfigurationResponseDto>().ConfigureAwait(false)).ToList();
                        // Single throws if the second result set does not hold exactly one value.
                        categoryResult.RecordCount = results.Read<int>().Single();
                    }
                }
                else
                {
                    // Without paging, RecordCount is not assigned and keeps the DTO's default
                    // value.
                    categoryResult.CategoryConfigurations = (await connection.QueryAsync<BaseCategoryConfigurationResponseDto>(finalQuery.ToString(), parameters).ConfigureAwait(false)).ToList();
                }
                return categoryResult;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns affected rows; 0 means no active row matched the id, organisation and module.
        /// </summary>
        public async Task<int> PublishCategoryConfigurationAsync(
            int orgId, int moduleId, int categoryId, bool isPublished,
            int modifiedBy,
            IDbConnection connection = null, IDbTransaction transaction = null)
        {
            var parameters = new
            {
                CategoryId = categoryId,
                OrgId = orgId,
                ModuleId = moduleId,
                ModifiedBy = modifiedBy,
                ModifiedOn = System.DateTime.UtcNow,
                Status = RecordStatus.Active
            };

            string query;
            // Publishing promotes pending_configuration into configuration and clears it. COALESCE
            // keeps the current configuration when nothing is pending, so republishing with no
            // edits only sets the flag and modified fields.
            if (isPublished)
            {
                query = @"UPDATE category_configurations
                    SET
                        configuration = COALESCE(pending_configuration, configuration),
                        pending_configuration = NULL,
                        is_published = 1,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE id = @CategoryId AND organisation_id = @OrgId AND module_id = @ModuleId
                      AND status = @Status;";
            }
            else
            {
                // Unpublishing only clears the flag; any pending_configuration stays for a later
                // publish.
                query = @"UPDATE category_configurations
                    SET
                        is_published = 0,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE id = @CategoryId AND organisation_id = @OrgId AND module_id = @ModuleId
                      AND status = @Status;";
            }

            return await RunAsync(connection, transaction, (conn, tx) =>
                conn.ExecuteAsync(query, parameters, tx)).ConfigureAwait(false);
        }

        /// <summary>
        /// Looks categories up by module name instead of id, through a join on mimeto_modules. It
        /// returns only the live configuration, not pending edits.
        /// </summary>
        public async Task<List<CategoryConfigurationsDbo>> GetCategoryConfigurationsByModuleNameAsync(int orgId, string moduleName)
        {
            var parameters = new
            {
                OrgId = orgId,
                ModuleName = moduleName,
                Status = RecordStatus.Active
            };

            // The same @Status filters both tables, so an inactive module hides all of its
            // categories.
            const string query = @"
                SELECT 
                    cc.id AS Id,
                    cc.organisation_id AS OrganisationId,
                    cc.module_id AS ModuleId,
                    cc.name AS Name,
                    cc.configuration AS Configuration,
                    cc.created_on AS CreatedOn,
                    cc.modified_on AS ModifiedOn,
                    cc.created_by AS CreatedBy,
                    cc.modified_by AS ModifiedBy,
                    cc.status AS Status,
                    cc.short_code AS ShortCode
                FROM category_configurations cc
                INNER JOIN mimeto_modules am ON cc.module_id = am.id
                WHERE cc.organisation_id = @OrgId
                  AND am.name = @ModuleName
                  AND cc.status = @Status
                  AND am.status = @Status
                ORDER BY cc.id DESC;
            ";

            return await ExecuteQueryAsync(async connection =>
            {
                var result = await connection.QueryAsync<CategoryConfigurationsDbo>(query, parameters).ConfigureAwait(false);
                return result.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Feeds selection lists with published, active categories only, newest first.
        /// </summary>
        public async Task<List<GetCategoryConfigurationDropdownDataDto>> GetCategoryConfigurationsDropdownAsync(int orgId, int moduleId)
        {
            var parameters = new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                Status = RecordStatus.Active
            };

            const string query = @"
                SELECT
                    id AS CategoryId,
                    name AS CategoryName
                FROM category_configurations
                WHERE organisation_id = @OrgId
                    AND module_id = @ModuleId
                    AND status = @Status
                    AND is_published = 1
                ORDER BY id DESC;
            ";

            return await ExecuteQueryAsync(async connection =>
            {
                var result = await connection.QueryAsync<GetCategoryConfigurationDropdownDataDto>(query, parameters).ConfigureAwait(false);
                return result.ToList();
            }).ConfigureAwait(false);
        }
    }
}
