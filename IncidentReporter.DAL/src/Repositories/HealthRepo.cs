/*
 * Reads and writes the health module's MySQL tables through Dapper. It covers health types and
 * their site links in site_module_association, health requests with their checks, processes,
 * statuses and comment history, incident rows linked to a request, and per-site walk-in counts for
 * reports. Each method builds its SQL text and passes an anonymous object or DynamicParameters. It
 * brackets the call with OpenConnection and CloseConnection around the shared _conn, handing the
 * flag from the first to the second in finally. Writers that take a transaction must share _conn
 * with it. InsertHealthTypeSites finds each type through a health_type row, so that row has to
 * exist or be inserted earlier in the same transaction. A few soft-delete methods never call
 * OpenConnection and work on whatever state _conn is already in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Repository for health record types, their site links, health requests with checks,
    /// processes, statuses, comment history and walk-in metrics. Reads keep only rows with status =
    /// RecordStatus.Active. Deletes mostly set status to RecordStatus.Inactive rather than removing
    /// rows.
    /// </summary>
    public class HealthRepo : BaseRepo
    {
        /// <summary>
        /// The connection string is handed straight to BaseRepo. Every method below works through
        /// the inherited _conn and the OpenConnection and CloseConnection pair, so this class keeps
        /// no connection state of its own.
        /// </summary>
        public HealthRepo(string connectionString) : base(connectionString) { }
        /// <summary>
        /// Passing an existing MySqlConnection lets this repository share a connection with its
        /// caller. The methods that accept a MySqlTransaction depend on that, because a MySQL
        /// transaction belongs to the single connection it was begun on.
        /// </summary>
        public HealthRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Sets the audit fields before the insert. CreatedOn and ModifiedOn get the same UTC
        /// instant, and ModifiedBy starts as CreatedBy. Returns the new id from LAST_INSERT_ID on
        /// the same connection.
        /// </summary>
        public int InsertHealthType(HealthTypeDBO healthType, MySqlTransaction transaction)
        {
            // isOpened starts false and changes only when OpenConnection returns. If anything
            // throws before that, finally hands false to CloseConnection.
            var isOpened = false;
            try
            {
                healthType.CreatedOn = DateTime.UtcNow;
                healthType.ModifiedOn = healthType.CreatedOn;
                healthType.ModifiedBy = healthType.CreatedBy;

                isOpened = OpenConnection();

                // The INSERT and the SELECT run as one batch on one connection. ExecuteScalar
                // reads the first column of the first result, which is the id from SELECT
                // LAST_INSERT_ID(). ConfigurationJson fills the configuration column, and Status
                // is written exactly as the caller set it, so the caller decides whether the new
                // type starts active.
                var sql = @"
                    INSERT INTO health_type 
                        (health_type_name, organisation_id, configuration, status, 
                    created_on, created_by, short_code, modified_by, modified_on, description)
                    VALUES 
                        (@HealthTypeName, @OrganisationId, @ConfigurationJson, @Status, 
                    @CreatedOn, @CreatedBy, @ShortCode, @ModifiedBy, @ModifiedOn, @Description);
                    SELECT LAST_INSERT_ID();";

                // The transaction must belong to _conn. Passing it makes the insert part of the
                // caller's unit of work, so the new row and its id disappear if the caller rolls
                // back.
                return _conn.ExecuteScalar<int>(sql, healthType, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Dapper runs the INSERT ... SELECT once per mapping. The organisation is copied from the
        /// health type row, so a mapping whose HealthTypeId has no health_type row inserts nothing.
        /// Then the affected-row total falls short of the count and the result is false. An empty
        /// list yields 0 == 0, which is true.
        /// </summary>
        public bool InsertHealthTypeSites(List<HealthTypeSiteDBO> siteMappings, MySqlTransaction transaction)
        {
            // The SELECT inside the INSERT reads health_type in this same transaction. A type
            // inserted earlier by InsertHealthType in that transaction is therefore visible here.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Module id is looked up by name 'Health'. If no such module exists, the subquery
                // yields NULL for module_id.
                var sql = @"
                    INSERT INTO site_module_association
                        (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT
                        h.organisation_id,
                        @SiteId,
                        (SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1),
                        @HealthTypeId,
                        @Status,
                        @CreatedOn
                    FROM health_type h
                    WHERE h.id = @HealthTypeId;";

                // Each mapping becomes its own anonymous parameter object. Because the argument is
                // a sequence of objects, Dapper's Execute runs the statement once per item and
                // adds up the affected rows. The lazy Select is enumerated inside Execute, while
                // the connection is open. ModuleName is the same 'Health' for every item.
                var parameters = siteMappings.Select(x => new
                {
                    x.HealthTypeId,
                    x.SiteId,
                    x.Status,
                    x.CreatedOn,
                    ModuleName = "Health"
                });

                // Returns true only when every mapping inserted exactly one row.
                return _conn.Execute(sql, parameters, transaction) == siteMappings.Count;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns null when no active type matches the organisation and exact name.
        /// </summary>
        public int? GetHealthTypeIdByOrgIdAndName(int orgId, string healthTypeName)
        {
            var isOpened = false;
            try
            {
                // Status is passed as the RecordStatus enum. Dapper sends an enum as its
                // underlying integer, so this compares the same way as the
                // (int)RecordStatus.Active casts used elsewhere in this class.
                var p = new
                {
                    OrgId = orgId,
                    HealthTypeName = healthTypeName,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // The name is compared under the column's collation, with no trimming. If several
                // active types in the organisation share the name, LIMIT 1 picks one of them, and
                // no ORDER BY decides which.
                var sql = @"
                                    SELECT id FROM health_type
                                    WHERE organisation_id = @OrgId
                                      AND health_type_name = @HealthTypeName
                                      AND status = @Status
                                    LIMIT 1";

                // ExecuteScalar<int?> gives null when the query returns no row, not 0. Callers can
                // therefore tell "no such type" apart from a real id.
                var result = _conn.ExecuteScalar<int?>( sql, p);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Connection is closed synchronously in finally even though the query is awaited.
        /// </summary>
        public async Task<List<CheckTypesDTO>> GetAllChecksType()
        {
            // No transaction is taken. The query runs on _conn as it stands after OpenConnection.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                
                // config_schema is aliased to ConfigSchemaString, so CheckTypesDTO receives the
                // raw column text. The other aliases follow the DTO's property names, which Dapper
                // matches without regard to case.
                var sql = @"
                    SELECT 
                        id AS Id,
                        name AS Name,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        config_schema AS ConfigSchemaString,
                        status AS Status
                    FROM checks_types_supported
                    WHERE status = @Status";

                // No organisation filter is applied. Every active supported check type is
                // returned, whichever organisation asks.
                var result = await _conn.QueryAsync<CheckTypesDTO>(
                    sql, 
                    new { Status = (int)RecordStatus.Active }
                );

                // ToList copies the buffered rows into a list before finally closes the
                // connection. The caller never holds a live reader.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        
        /// <summary>
        /// Updates only an active type within the given organisation. Returns false when no row
        /// matched. It also returns false when the new values equal the stored ones, because MySQL
        /// then reports 0 affected rows by default.
        /// </summary>
        public bool UpdateHealthType(HealthTypeDBO healthType, MySqlTransaction transaction)
        {
            // The connection is opened before the SQL and parameters are built. That is harmless
            // here because nothing in between touches the database.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Status and created_* are not in the SET list, so an update cannot reactivate a
                // type or change its creator.
                const string sql = @"
                                    UPDATE health_type
                                    SET
                                        health_type_name = @HealthTypeName,
                                        description = @Description, 
                                        configuration = @ConfigurationJson,
                                        short_code = @ShortCode,
                                        modified_by = @ModifiedBy,
                                        modified_on = @ModifiedOn
                                    WHERE
                                        id = @Id
                                        AND organisation_id = @OrganisationId
                                        AND status = @Status";

                // An explicit object binds only the names the SQL uses. Status is fixed to Active,
                // so the WHERE matches only live types whatever Status the passed object holds.
                // ModifiedBy and ModifiedOn are taken from the caller here, unlike
                // InsertHealthType, which stamps its audit fields itself.
                var dataToUpdate = new
                {
                    healthType.HealthTypeName,
                    healthType.Description,
                    ConfigurationJson = healthType.ConfigurationJson,
                    healthType.ShortCode,
                    healthType.ModifiedBy,
                    healthType.ModifiedOn,
                    healthType.Id,
                    healthType.OrganisationId,
                    Status = RecordStatus.Active
                };

                // Execute returns the affected-row count for the single UPDATE. The transaction
                // ties it to the caller's unit of work on _conn.
                var result = _conn.Execute(sql, dataToUpdate, transaction);

                return result > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists only active site links for the type under the 'Health' module.
        /// </summary>
        public async Task<List<HealthTypeSiteDBO>> GetSitesByHealthTypeId(int healthTypeId)
        {
            // The flag is named openedConnection here but plays the same role as isOpened
            // elsewhere: it records what OpenConnection returned for CloseConnection.
            var openedConnection = false;
            try
            {
                var parameters = new
                {
                    HealthTypeId = healthTypeId,
                    Status = (int)RecordStatus.Active,
                    ModuleName = "Health"
                };

                openedConnection = OpenConnection();

                // updated_on is read into ModifiedOn. The module subquery resolves the 'Health'
                // module id; if it yields NULL, module_id = NULL is never true and the list comes
                // back empty. Only module_type_id ties a link to the type, so links of other
                // modules that reuse the same number are excluded by the module_id test alone.
                var sql = @"
                    SELECT
                            module_type_id AS HealthTypeId,
                            site_id        AS SiteId,
                            created_on     AS CreatedOn,
                            updated_on     AS ModifiedOn,
                            status         AS Status
                    FROM site_module_association
                    WHERE module_type_id = @HealthTypeId
                        AND module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND status = @Status";

                // QueryAsync buffers every row before returning, so ToList below only copies them
                // while the connection is still open.
                var sites = await _conn.QueryAsync<HealthTypeSiteDBO>(sql, parameters);

                return sites.ToList();
            }
            finally
            {
                CloseConnection(openedConnection);
            }
        }

        /// <summary>
        /// Returns null when the type is missing, inactive, or belongs to another organisation.
        /// </summary>
        public async Task<HealthTypeDBO> GetHealthTypeById(int orgId, int healthTypeId)
        {
            // The id alone is not enough: the organisation and the active status must match too,
            // which keeps one organisation from reading another's type by id.
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    HealthTypeId = healthTypeId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Each alias matches a HealthTypeDBO property name, the same names
                // InsertHealthType binds from. A row read here can therefore be passed back to
                // UpdateHealthType unchanged.
                var sql = @"
                                SELECT 
                                    id                AS Id,
                                    health_type_name  AS HealthTypeName,
                                    organisation_id   AS OrganisationId,
                                    configuration     AS ConfigurationJson,
                                    description       AS Description,
                                    status            AS Status,
                                    created_by        AS CreatedBy,
                                    created_on        AS CreatedOn,
                                    modified_by       AS ModifiedBy,
                                    modified_on       AS ModifiedOn,
                                    short_code        AS ShortCode
                                FROM health_type
                                WHERE id = @HealthTypeId
                                  AND organisation_id = @OrgId
                                  AND status = @Status";

                // QueryFirstOrDefaultAsync returns the first row, or the default for a class,
                // which is null, when the query returns nothing.
                return await _conn.QueryFirstOrDefaultAsync<HealthTypeDBO>(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Does not open the connection itself. The caller must pass an open connection with a
        /// transaction. The result is always true unless Execute throws, since affected rows are
        /// never negative. Zero matching links is treated as success.
        /// </summary>
        public bool DeleteHealthTypeSiteMappings(int healthTypeId, MySqlTransaction transaction)
        {
            // UpdatedOn is read once, so every link touched by this call gets the same timestamp.
            // Status is sent as the Inactive enum value.
            var parameters = new
            {
                HealthTypeId = healthTypeId,
                Status = RecordStatus.Inactive,
                ModuleName = "Health",
                UpdatedOn = DateTime.UtcNow
            };

            // There is no status test in the WHERE, so links that are already inactive are updated
            // again and get a new updated_on. Links of every site for this type and module are
            // changed in one statement.
            const string sql = @"UPDATE site_module_association
                             SET status = @Status,
                                 updated_on = @UpdatedOn
                             WHERE module_type_id = @HealthTypeId
                               AND module_id = (SELECT id FROM mimeto_modules 
                                WHERE name = @ModuleName LIMIT 1);";

            return _conn.Execute(sql, parameters, transaction) >= 0;
        }

        /// <summary>
        /// Builds two queries that share filters, one for the page of rows and one for the total.
        /// Any WHERE clause added to one must be mirrored in the other, or TotalCount will disagree
        /// with the rows.
        /// </summary>
        public async Task<HealthTypeListResult> GetAllHealthTypes(int orgId, HealthTypeFilterDTO filter)
        {
            // The whole method reads without a transaction. The row query and the count query each
            // see the data as it is when they run.
            var isOpened = false;
            try
            {
                // Both builders get the same filter clauses in step. Only sql receives ORDER BY
                // and LIMIT, because ordering and paging mean nothing for a COUNT.
                var sql = new StringBuilder();
                var countQuery = new StringBuilder();

                // LEFT JOIN with the status OR NULL test keeps types that have no site link at
                // all. DISTINCT collapses the duplicate rows a type gets from several site links.
                sql.Append(@"
                            SELECT DISTINCT 
                                ht.id               AS Id,
                                ht.health_type_name AS HealthTypeName,
                                ht.organisation_id  AS OrganisationId,
                                ht.configuration    AS ConfigurationJson,
                                ht.status           AS Status,
                                ht.created_on       AS CreatedOn,
                                ht.created_by       AS CreatedBy,
                                ht.modified_on      AS ModifiedOn,
                                ht.modified_by      AS ModifiedBy,
                                ht.short_code       AS ShortCode
                            FROM health_type ht
                            LEFT JOIN site_module_association hts
                                   ON hts.module_type_id = ht.id
                                  AND hts.module_id = (SELECT id FROM mimeto_modules 
                                    WHERE name = @ModuleName LIMIT 1)
                                  AND hts.organisation_id = ht.organisation_id
                            WHERE ht.organisation_id = @OrgId
                                AND ht.status = @Status
                                AND (hts.status = @Status OR hts.status IS NULL)");

                // COUNT(DISTINCT ht.id) counts types rather than joined rows, matching the
                // DISTINCT in the row query. A type with three active site links therefore counts
                // once.
                countQuery.Append(@"
                            SELECT COUNT(DISTINCT ht.id)
                            FROM health_type ht
                            LEFT JOIN site_module_association hts
                                   ON hts.module_type_id = ht.id
                                  AND hts.module_id = (SELECT id FROM mimeto_modules 
                                    WHERE name = @ModuleName LIMIT 1)
                                  AND hts.organisation_id = ht.organisation_id
                            WHERE ht.organisation_id = @OrgId
                                AND ht.status = @Status
                                AND (hts.status = @Status OR hts.status IS NULL)");

                // DynamicParameters is used because the parameter set grows with the filters.
                // SearchPattern, SiteIds, UserId, Offset and PageSize are added only when their
                // clause is appended.
                var parameters = new DynamicParameters();
                parameters.Add("@OrgId", orgId);
                parameters.Add("@Status", (int)RecordStatus.Active);
                parameters.Add("@ModuleName", "Health");

                // The search text is wrapped in % on both sides. Any % or _ typed by the user
                // still acts as a LIKE wildcard.
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    // DATE_FORMAT with '%d-%b-%Y' renders a two-digit day, a short English month
                    // name and a four-digit year joined by hyphens. A partial search such as a
                    // month name followed by a year therefore matches types created or modified in
                    // that month.
                    const string searchClause = @" AND (
                        ht.health_type_name LIKE @SearchPattern
                        OR DATE_FORMAT(ht.created_on, '%d-%b-%Y')
                          LIKE @SearchPattern
                        OR DATE_FORMAT(ht.modified_on, '%d-%b-%Y') LIKE @SearchPattern
                    )";
                    sql.Append(searchClause);

                    // The count matches the same name and formatted created and modified dates as
                    // the row query.
                    countQuery.Append(searchClause);
                    // Example: SearchTerm 'flu' is bound as '%flu%', which matches any type name
                    // containing flu, in any position.
                    parameters.Add("@SearchPattern", $"%{filter.SearchTerm}%");
                }

                // The site test is on the LEFT JOIN alias. Once a site filter is set, a type with
                // no link has hts.site_id NULL, which fails both sides of the OR, so such types
                // drop out even though the base WHERE allows them.
                if (filter.SiteId != null && filter.SiteId.Any())
                {
                    // A site_id of -1 is also accepted whenever a site filter is given.
                    sql.Append(" AND (hts.site_id IN @SiteIds OR hts.site_id = -1)");
                    countQuery.Append(" AND (hts.site_id IN @SiteIds OR hts.site_id = -1)");
                    // Dapper expands @SiteIds into a parenthesised list with one parameter per id.
                    // The guard above keeps this code path from running with a null or empty list.
                    parameters.Add("@SiteIds", filter.SiteId);
                }

                // A UserId that is null, zero or negative skips the access clauses entirely, so
                // the list is not narrowed by user.
                if (filter.UserId.HasValue && filter.UserId.Value > 0)
                {
                    // Each helper call gets the same module subquery text, the @Status and @OrgId
                    // placeholder names and the ht.id column. Whatever it returns is appended
                    // straight after the other conditions, so it has to read as an added condition
                    // on the same WHERE.
                    sql.Append(UserAccessSqlHelper.BuildSiteAssociationExistsClause(
                "ht.id", "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)", "@Status", "@OrgId"));
                    sql.Append(UserAccessSqlHelper.BuildModuleTypeAccessClause(
                        "ht.id", "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)", "@Status", "@OrgId"));

                    // The count query gets the identical pair of clauses, in the same order, so
                    // TotalCount reflects the same user restriction as the rows.
                    countQuery.Append(UserAccessSqlHelper.BuildSiteAssociationExistsClause(
                "ht.id", "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)", "@Status", "@OrgId"));
                    countQuery.Append(UserAccessSqlHelper.BuildModuleTypeAccessClause(
                        "ht.id", "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)", "@Status", "@OrgId"));

                    // The added clauses refer to UserId, so it is added only together with them.
                    parameters.Add("UserId", filter.UserId.Value);
                }

                // Each column is mapped by position to the order at the same index. A missing
                // order defaults to asc, and any value other than asc or desc becomes asc.
                if (filter.SortingColumn?.Count > 0 &&
                    filter.SortingOrder?.Count > 0)
                {
                    // ORDER BY is written once, and each checked column and direction follow it,
                    // separated by commas.
                    sql.Append(" ORDER BY ");

                    // Example: columns [ht.created_on, bad-col] with orders [desc] give
                    // 'ht.created_on desc, ht.health_type_name asc'. The hyphen fails the column
                    // check, and the missing second order falls back to asc.
                    for (var i = 0; i < filter.SortingColumn.Count; i++)
                    {
                        var col = filter.SortingColumn[i];
                        var order = i < filter.SortingOrder.Count ? filter.SortingOrder[i] : "asc";

                        // Only letters, digits, underscore and dot may reach the ORDER BY text.
                        // Anything else falls back to the type name.
                        if (!IsSafeSortColumn(col))
                            col = "ht.health_type_name";

                        if (!string.Equals(order, "asc", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(order, "desc", StringComparison.OrdinalIgnoreCase))
                            order = "asc";

                        // The column and direction are pasted into the text, which is why both are
                        // checked just above. MySQL cannot take a column name or sort direction as
                        // a bound parameter.
                        sql.Append($"{col} {order}");

                        if (i < filter.SortingColumn.Count - 1)
                        {
                            sql.Append(", ");
                        }
                    }
                }
                else
                {
                    // Without sorting input, the list is ordered by type name, ascending.
                    sql.Append(" ORDER BY ht.health_type_name ASC");
                }

                // Page numbers start at 1. Offset example: page 3 with size 20 gives LIMIT 40, 20.
                // Paging is skipped unless both values are positive.
                if (filter.PageSize > 0 && filter.PageNumber > 0)
                {
                    sql.Append(" LIMIT @Offset, @PageSize");
                    // Example: PageNumber 1 with PageSize 10 gives offset 0, so the first ten
                    // types are returned.
                    parameters.Add("Offset", (filter.PageNumber - 1) * filter.PageSize);
                    parameters.Add("PageSize", filter.PageSize);
                }

                // The connection opens only after both SQL strings and the parameters are
                // complete.
                isOpened = OpenConnection();

                // Rows are mapped to HealthTypeDBO by the aliases. description is not selected
                // here, so Description stays at its default in this list.
                var healthTypes = await _conn.QueryAsync<HealthTypeDBO>(sql.ToString(), parameters);
                var items = healthTypes.ToList();

                // The count runs with the same parameter set. Extra entries it does not reference,
                // such as Offset, are ignored.
                var totalCount = await _conn.ExecuteScalarAsync<int>(countQuery.ToString(), parameters);

                var result = new HealthTypeListResult
                {
                    HealthTypes = items,
                    TotalCount = totalCount
                };

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Accepts only letters, digits, '_' and '.', so the column text can be pasted into SQL.
        /// Null or blank input is rejected.
        /// </summary>
        private static bool IsSafeSortColumn(string column)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. Example:
            // 'ht.created_on' passes, while 'created_on desc' fails on the space.
            return !string.IsNullOrWhiteSpace(column) &&
                   column.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.');
        }

        /// <summary>
        /// With no site ids, every active type in the organisation is returned, including types
        /// with no active site link. GROUP BY ht.id gives one row per type despite several links.
        /// </summary>
        public List<HealthTypeDropDownDTO> GetHealthTypeDropdownList(int orgId, List<int> siteIds = null)
        {
            var isOpened = false;

            try
            {
                // hts.status = @Status sits inside the ON clause, so an inactive link simply does
                // not join, and the type still appears through a NULL link row. Nothing is
                // appended after the WHERE base until the optional site filter.
                var sql = new StringBuilder(@"
                    SELECT 
                        ht.id AS HealthTypeId, 
                        ht.health_type_name AS HealthTypeName
                        FROM health_type ht
                        LEFT JOIN site_module_association hts
                            ON hts.module_type_id = ht.id
                            AND hts.module_id = (SELECT id FROM mimeto_modules 
                                WHERE name = @ModuleName LIMIT 1)
                            AND hts.organisation_id = ht.organisation_id
                            AND hts.status = @Status
                    WHERE ht.organisation_id = @OrgId 
                        AND ht.status = @Status
                ");

                if (siteIds != null && siteIds.Count > 0)
                {
                    // The site filter on the LEFT JOIN alias drops types with no active link to
                    // any listed site. In effect this makes it an inner join.
                    sql.Append(" AND hts.site_id IN @SiteIds AND hts.status = @Status ");
                }

                // GROUP BY also gives one row per type where a type has links to several listed
                // sites. The trailing semicolon ends the statement, so nothing can be appended
                // after this line.
                sql.Append(" GROUP BY ht.id ORDER BY ht.health_type_name ASC;");

                // SiteIds may be null. The SQL names @SiteIds only when the list has items, so a
                // null list is never expanded.
                var parameters = new
                {
                    OrgId = orgId,
                    SiteIds = siteIds,
                    ModuleName = "Health",
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // The synchronous Query buffers all rows, and ToList copies them before finally
                // runs.
                return _conn.Query<HealthTypeDropDownDTO>(sql.ToString(), parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns names joined with ", ". The result is an empty string when none match. The order
        /// is whatever the database returns.
        /// </summary>
        public string GetSiteNames(int organisationId, List<int> siteIds)
        {
            var isOpened = false;
            try
            {
                // Status is used both for is_active and for status, so both columns must hold the
                // active value.
                var parameters = new { SiteIds = siteIds, OrganisationId = organisationId, Status = RecordStatus.Active };
                isOpened = OpenConnection();

                // Both the active flag and the status column are compared with the same value, and
                // the organisation must match too. A site id from another organisation adds no
                // name.
                var siteNames = _conn.Query<string>(@"SELECT location_name 
                                 FROM incident_locations 
                                 WHERE id IN @SiteIds
                                 AND organisation_id = @OrganisationId
                                 AND is_active = @Status
                                 AND status = @Status", parameters);

                // string.Join walks the buffered names in the order the query returned them.
                // Example: names North Yard and Lab give 'North Yard, Lab'.
                return string.Join(", ", siteNames);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Writes a comment row and returns its new id. It uses no transaction parameter, so it
        /// commits on its own.
        /// </summary>
        public int InsertHealthHistory(HealthHistoryDbo healthHistory)
        {
            // The insert runs on _conn without a transaction argument, as the summary above says,
            // so it commits separately from any transaction the caller may hold.
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The DBO's Comment and CreatedBy properties fill the comments and commented_by
                // columns. The history readers below alias those columns back as Comments, and as
                // CreatedBy or CommentedById, so the property names used to write differ from
                // those used to read.
                var sql = @"
                                INSERT INTO health_history 
                                    (entity_id, entity_type, comments, created_on, status, commented_by)
                                VALUES 
                                    (@EntityId, @EntityType, @Comment, @CreatedOn, @Status, @CreatedBy);
                                SELECT LAST_INSERT_ID();";

                // CreatedOn and Status are written exactly as the caller set them. Unlike the
                // request and type inserts, this method stamps no time itself.
                return _conn.ExecuteScalar<int>(sql, healthHistory);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Audit fields are set here, so any values the caller put in them are overwritten. Returns
        /// the new request id.
        /// </summary>
        public int InsertHealthRequest(HealthRequestDBO dbo, MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                // UtcNow is read once, so CreatedOn and ModifiedOn hold exactly the same instant,
                // and ModifiedBy starts equal to CreatedBy.
                dbo.CreatedOn = DateTime.UtcNow;
                dbo.ModifiedOn = dbo.CreatedOn;
                dbo.ModifiedBy = dbo.CreatedBy;
                
                isOpened = OpenConnection();

                // Every column is bound by name from dbo, so each @ placeholder needs a matching
                // property on HealthRequestDBO, or MySQL rejects the undefined parameter. Uid is
                // stored as given; nothing here generates it or checks it for uniqueness.
                var sql = @"
                        INSERT INTO health_requests 
                            (uid, organisation_id, site_id, location, department_id, category_id, initiated_by, health_status_id,
                             created_on, modified_on, created_by, modified_by, status, due_date, description, patient_type, patient_name, patient_company, patient_company_id, patient_id, supervisor_id, type_of_illness_id)
                        VALUES 
                            (@Uid, @OrganisationId, @SiteId, @Location, @DepartmentId, @CategoryId, @InitiatedBy, @HealthStatusId,
                             @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @DueDate, @Description, @PatientType, @PatientName, @PatientCompany, @PatientCompanyId, @PatientId, @SupervisorId, @TypeOfIllnessId);
                        SELECT LAST_INSERT_ID();";

                // ExecuteScalar returns the LAST_INSERT_ID of this connection, which is the id of
                // the request just inserted inside the caller's transaction.
                return _conn.ExecuteScalar<int>(sql, dbo, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Called inside the caller's transaction. The health_checks row links to the request by
        /// HealthId.
        /// </summary>
        public void InsertHealthCheck(HealthCheckDBO dbo, MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                // The audit stamping matches InsertHealthRequest: one UtcNow read for both times,
                // and ModifiedBy copied from CreatedBy.
                dbo.CreatedOn = DateTime.UtcNow;
                dbo.ModifiedOn = dbo.CreatedOn;
                dbo.ModifiedBy = dbo.CreatedBy;
            
                isOpened = OpenConnection();

                // Checks is written as given into the checks column. The readers return it as the
                // HealthChecks string, so its format is whatever the caller serialised.
                var sql = @"
                        INSERT INTO health_checks 
                            (health_id, checks, created_on, modified_on, created_by, modified_by, status)
                        VALUES 
                            (@HealthId, @Checks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);";

                // The affected-row count is discarded. A failed insert shows up only as an
                // exception from Execute.
                _conn.Execute(sql, dbo, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns null when the type is missing, inactive, or in another organisation. The
        /// parameter named categoryId is matched against health_type.id.
        /// </summary>
        public string GetHealthTypeShortCodeById(int organisationId, int categoryId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    OrgId = organisationId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // organisation_id and status must both match, so a short code from another
                // organisation or from a soft-deleted type is never returned.
                var sql = @"
                        SELECT short_code 
                        FROM health_type 
                        WHERE organisation_id = @OrgId 
                          AND id = @CategoryId 
                          AND status = @Status;";

                // QueryFirstOrDefault<string> gives null when the query returns no row.
                var shortCode = _conn.QueryFirstOrDefault<string>(sql, parameters);

                return shortCode;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        
        /// <summary>
        /// Returns uids of active requests only, so uids from soft-deleted requests are not in the
        /// list.
        /// </summary>
        public List<string> GetExistingHealthUids(int organisationId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    OrgId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Every active uid of the organisation is loaded into memory in one query, so the
                // list grows with the number of requests.
                const string sql = @"SELECT uid 
                         FROM health_requests 
                         WHERE organisation_id = @OrgId 
                         AND status = @Status;";

                // The uids come back in whatever order MySQL returns, since the query has no ORDER
                // BY.
                return _conn.Query<string>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        
        /// <summary>
        /// Every lookup is a LEFT JOIN, so missing users, sites or types give null names instead of
        /// dropping the request. More than one active check row or linked incident would give
        /// several rows, and only the first is returned.
        /// </summary>
        public async Task<HealthDBO> GetHealthRequestById(int orgId, int healthId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    HealthId = healthId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Several lookup joins check no status. A deleted user, type, department or site
                // still supplies its name, while health_checks, linked incidents and illness types
                // must be active to join. InitiatedById, EmployeePatientName and SupervisorName
                // resolve three different users through three aliases of the users table.
                const string sql = @"
            SELECT 
                hr.id                AS Id,
                hr.uid               AS Uid,
                hr.organisation_id   AS OrganisationId,
                hr.site_id           AS SiteId,         
                hr.location          AS Location,
                hr.department_id     AS DepartmentId,   
                hr.category_id       AS CategoryId,     
                hr.initiated_by      AS InitiatedById,    
                hr.health_status_id  AS HealthStatusId,
                hr.created_on        AS CreatedOn,
                hr.modified_on       AS ModifiedOn,
                hr.created_by        AS CreatedBy,
                hr.modified_by       AS ModifiedBy,
                hr.status            AS Status,
                hr.due_date          AS DueDate,
                hr.patient_type      AS PatientType,
                hr.patient_company   AS PatientCompany,
                hr.patient_name      AS PatientName,
                hr.patient_id        AS PatientId,
                hr.supervisor_id     AS SupervisorId,
                pu.display_name      AS EmployeePatientName,
                su.display_name      AS SupervisorName,
                u.display_name       AS InitiatedByName,
                ht.health_type_name  AS CategoryName,
                d.name               AS DepartmentName,
                l.location_name      AS SiteName,
                hr.description       AS Description,
                hc.checks            AS HealthChecks,
                hr.type_of_illness_id AS TypeOfIllnessId,
                ini.uid AS AssociatedIncidentUID,
                ini.id AS AssociatedIncidentId,
                hti.name AS TypeOfIllnessName
            FROM health_requests hr
            LEFT JOIN users u             ON hr.initiated_by = u.id
            LEFT JOIN health_type ht      ON hr.category_id  = ht.id
            LEFT JOIN departments d       ON hr.department_id = d.id
            LEFT JOIN incident_locations l ON hr.site_id     = l.id
            LEFT JOIN health_checks hc ON hr.id = hc.health_id AND hc.status = @Status
            LEFT JOIN users pu             ON hr.patient_id = pu.id
            LEFT JOIN users su  ON hr.supervisor_id = su.id
            LEFT JOIN incident_management_incidents ini ON ini.associated_health_id = hr.id AND ini.organisation_id = hr.organisation_id AND ini.status = @Status
            LEFT JOIN health_type_of_illness hti ON hr.type_of_illness_id = hti.id AND hti.status = @Status
            WHERE hr.id = @HealthId 
              AND hr.organisation_id = @OrgId 
              AND hr.status = @Status;";

                // Only the request's own id, organisation and active status decide whether a row
                // comes back. When none does, the result is null.
                return await _conn.QueryFirstOrDefaultAsync<HealthDBO>(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns null when the status is missing, inactive, or belongs to another organisation.
        /// </summary>
        public string GetHealthStatusName(int organisationId, int healthStatusId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    OrgId = organisationId,
                    StatusId = healthStatusId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // The status row must belong to the given organisation, so a status id from
                // another organisation gives null.
                const string sql = @"
            SELECT name 
            FROM health_organisation_statuses 
            WHERE organisation_id = @OrgId AND id = @StatusId AND status = @Status;";

                // QueryFirstOrDefault<string> gives null both for no row and for a NULL name.
                return _conn.QueryFirstOrDefault<string>(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites ModifiedOn with the current UTC time. It does not change uid, creator,
        /// initiator or organisation. Returns false when no active request matched.
        /// </summary>
        public bool UpdateHealthRequest(HealthRequestDBO request, IDbTransaction transaction)
        {
            var isOpened = false;

            try
            {
                // The timestamp is written onto the passed request object, so the caller sees the
                // new ModifiedOn after the call returns.
                request.ModifiedOn = DateTime.UtcNow;
                isOpened = OpenConnection();
                // @Id, @OrganisationId and @Status are all bound from the request object. The row
                // is found only when its stored status equals request.Status, and the SET list
                // never touches status, uid, created_* or initiated_by.
                const string sql = @"
            UPDATE health_requests
            SET
                site_id = @SiteId,
                location = @Location,
                department_id = @DepartmentId,
                category_id = @CategoryId,
                health_status_id = @HealthStatusId,
                modified_by = @ModifiedBy,
                modified_on = @ModifiedOn,
                due_date = @DueDate,
                description = @Description,
                patient_type = @PatientType,
                patient_name = @PatientName,
                patient_company = @PatientCompany,
                patient_id = @PatientId,
                supervisor_id = @SupervisorId,
                type_of_illness_id = @TypeOfIllnessId
            WHERE
                id = @Id AND
                organisation_id = @OrganisationId AND
                status = @Status;";

                // An IDbTransaction is taken here while the other writers take MySqlTransaction.
                // Dapper accepts either, as long as it belongs to _conn.
                var rows = _conn.Execute(sql, request, transaction);
                return rows > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// SQL_CALC_FOUND_ROWS is added if either paging value is positive. FOUND_ROWS is read only
        /// when both are, so a half-set pair gets the modifier with no LIMIT, and the count falls
        /// back to the list size.
        /// </summary>
        public async Task<HealthRequestsListDTO> GetHealthRequestsPagedAsync(int orgId, HealthFilterDTO filters)
        {
            // All the SQL is built before the connection is opened, so an exception while building
            // leaves nothing to close.
            var sql = new StringBuilder();

            if (filters.PageNumber > 0 || filters.PageLimit > 0)
            {
                sql.Append(
                    "SELECT SQL_CALC_FOUND_ROWS "
                );
            }
            else
            {
                sql.Append(
                    "SELECT "
                );
            }
            
            // The process list joins can yield several rows per request. GROUP BY hr.id later
            // collapses them, and GROUP_CONCAT(DISTINCT) joins the process names.
            sql.Append(@"
        hr.id AS Id,
        hr.uid AS Uid,
        hr.organisation_id AS OrganisationId,

        hr.site_id AS SiteId,
        il.location_name AS SiteName,
        hr.location AS Location,

        hr.department_id AS DepartmentId,
        d.name AS DepartmentName,

        hr.category_id AS CategoryId,
        ht.health_type_name AS CategoryName,

        hr.initiated_by AS InitiatedBy,
        u.display_name AS InitiatedByName,
         
        COALESCE(NULLIF(hr.patient_name, ''), CONCAT(pu.first_name, ' ', pu.last_name)) AS PersonName,
        COALESCE(NULLIF(hr.patient_company, ''), pc.company_name) AS CompanyName,
        
        hr.health_status_id AS HealthStatusId,
        hos.past_tense_name AS HealthStatusPastTenseName,
        hos.name AS HealthStatusName,
        hc.checks AS HealthChecks,

        ini.uid AS AssociatedIncidentUID,
        ini.id AS AssociatedIncidentId,
        
        hr.created_on AS CreatedOn,
        hr.modified_on AS ModifiedOn,
        hr.created_by AS CreatedBy,
        hr.modified_by AS ModifiedBy,
        hr.status AS Status,
        hr.description AS Description,
        hr.due_date AS DueDate,
        GROUP_CONCAT(DISTINCT pl.process_name SEPARATOR ', ') AS ProcessName
        FROM health_requests hr
        LEFT JOIN users u               ON u.id = hr.initiated_by
        LEFT JOIN departments d         ON d.id = hr.department_id
        LEFT JOIN health_type ht        ON ht.id = hr.category_id
        LEFT JOIN health_checks hc ON hr.id = hc.health_id AND hc.status = @Status
        LEFT JOIN incident_locations il ON il.id = hr.site_id AND il.status = @Status AND il.is_active = @Status
        LEFT JOIN health_organisation_statuses hos ON hos.id = hr.health_status_id
        LEFT JOIN health_request_processes hrp ON hr.id = hrp.health_request_id AND hrp.status = @Status
        LEFT JOIN process_lists pl ON hrp.process_list_id = pl.id AND pl.status = @Status
        LEFT JOIN incident_management_incidents ini ON ini.associated_health_id = hr.id AND ini.organisation_id = hr.organisation_id AND ini.status = @Status
        LEFT JOIN users pu ON pu.id = hr.patient_id AND pu.status = @Status 
        LEFT JOIN user_companies uc ON uc.user_id = pu.id AND uc.organisation_id = hr.organisation_id 
        LEFT JOIN ptw_companies pc ON pc.id = uc.ptw_company_id AND pc.organisation_id = hr.organisation_id AND pc.status = @Status
        WHERE hr.organisation_id = @OrgId AND hr.status = @Status");

            // Status is added as the enum value, and that one name serves every status test in the
            // joins and in the WHERE.
            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);

            // Each IN filter is added only for a non-empty list, and its parameter has the same
            // name as its placeholder. Dapper expands each list into one parameter per value.
            if (filters.InitiatedBy != null && filters.InitiatedBy.Any())
            {
                sql.Append(" AND hr.initiated_by IN @InitiatedBy");
                parameters.Add("InitiatedBy", filters.InitiatedBy);
            }

            if (filters.DepartmentId != null && filters.DepartmentId.Any())
            {
                sql.Append(" AND hr.department_id IN @DepartmentId");
                parameters.Add("DepartmentId", filters.DepartmentId);
            }

            if (filters.HealthTypeId != null && filters.HealthTypeId.Any())
            {
                sql.Append(" AND hr.category_id IN @HealthTypeId");
                parameters.Add("HealthTypeId", filters.HealthTypeId);
            }

            // The date range applies only when both ends are set. Comparing DATE() values makes
            // both ends inclusive whole days.
            if (filters.FromDate != null && filters.FromDate != DateTime.MinValue &&
                filters.ToDate != null && filters.ToDate != DateTime.MinValue)
            {
                // Example: FromDate and ToDate on the same day keep every request created at any
                // time during that day, because both sides are cut to dates before comparing.
                sql.Append(" AND DATE(hr.created_on) >= DATE(@FromDate) AND DATE(hr.created_on) <= DATE(@ToDate)");
                // .Date drops the time part on the C# side as well, matching the DATE() calls in
                // the SQL.
                parameters.Add("FromDate", filters.FromDate.Value.Date);
                parameters.Add("ToDate", filters.ToDate.Value.Date);
            }

            if (filters.HealthStatusId != null && filters.HealthStatusId.Any())
            {
                sql.Append(" AND hr.health_status_id IN @HealthStatusId");
                parameters.Add("HealthStatusId", filters.HealthStatusId);
            }

            if (filters.PatientId != null && filters.PatientId.Any())
            {
                sql.Append(" AND hr.patient_id IN @PatientId");
                parameters.Add("PatientId", filters.PatientId);
            }

            if (filters.SiteIds != null && filters.SiteIds.Any())
            {
                sql.Append(" AND hr.site_id IN @SiteIds");
                parameters.Add("SiteIds", filters.SiteIds);
            }

            // A process filter goes through EXISTS so that it does not narrow the joined process
            // rows. GROUP_CONCAT still lists every process of a matching request.
            AppendProcessFilter(sql, parameters, filters.ProcessId);

            // Each term is compared with LIKE against uids, names, description, process names and
            // the formatted creation date.
            if (!string.IsNullOrWhiteSpace(filters.SearchTerm))
            {
                // The search is one OR group in parentheses, so it stays inside the AND chain. It
                // applies before GROUP BY: when only a process name matches, only those process
                // rows survive, and ProcessName then lists just the matching processes.
                sql.Append(" AND (");
                sql.Append("hr.uid LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("ini.uid LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("u.display_name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("ht.health_type_name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("d.name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("hos.name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("hos.past_tense_name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("il.location_name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("hr.description LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("pl.process_name LIKE CONCAT('%', @SearchTerm, '%') OR ");
                sql.Append("DATE_FORMAT(hr.created_on, '%d-%b-%Y') LIKE CONCAT('%', @SearchTerm, '%')");
                sql.Append(")");

                // The term is bound once and wrapped in % by CONCAT inside the SQL. Any % or _ in
                // it still acts as a LIKE wildcard.
                parameters.Add("SearchTerm", filters.SearchTerm);
            }

            // Filters must go before this GROUP BY, and ORDER BY and LIMIT after it.
            sql.Append(" group by hr.id ");

            // Sorting needs both lists non-null and non-empty. A column list longer than the order
            // list sorts the extra columns ascending.
            if (filters.SortingColumn != null && filters.SortingOrder != null &&
                filters.SortingColumn.Count > 0 && filters.SortingOrder.Count > 0)
            {
                var orderByClauses = new List<string>();

                for (int i = 0; i < filters.SortingColumn.Count; i++)
                {
                    var sortColumn = filters.SortingColumn[i];
                    // Unknown sort keys are skipped. If none are valid, newest first is used.
                    var sortOrder = i < filters.SortingOrder.Count ? filters.SortingOrder[i].ToUpper() : "ASC";

                    // Example: SortingColumn ['status', 'foo'] with ['desc'] yields 'ORDER BY
                    // hos.name DESC'. The map lookup ignores case, and 'foo' maps to nothing, so
                    // it is skipped.
                    var dbColumn = ReturnHealthDBColumnName(sortColumn);
                    if (!string.IsNullOrEmpty(dbColumn))
                    {
                        if (sortOrder != "ASC" && sortOrder != "DESC")
                            sortOrder = "ASC";

                        // Only a direction that upper-cases to ASC or DESC reaches the text.
                        // Anything else is replaced by ASC before the clause is added.
                        orderByClauses.Add($"{dbColumn} {sortOrder}");
                    }
                }

                if (orderByClauses.Count > 0)
                    sql.Append(" ORDER BY " + string.Join(", ", orderByClauses));
                else
                    sql.Append(" ORDER BY hr.created_on DESC"); 
            }
            else
            {
                sql.Append(" ORDER BY hr.created_on DESC");
            }
            
            // LIMIT is appended last, after GROUP BY and ORDER BY, which is the order MySQL
            // requires.
            if (filters.PageNumber > 0 && filters.PageLimit > 0)
            {
                sql.Append(" LIMIT @PageOffset, @PageLimit");
                // Page numbers start at 1. Example: page 2, limit 25 gives offset 25.
                var offset = (filters.PageNumber.Value - 1) * filters.PageLimit.Value;
                parameters.Add("PageOffset", offset);
                // PageLimit is bound as the nullable int. The guard above ensures it holds a
                // positive value here.
                parameters.Add("PageLimit", filters.PageLimit);
            }
            
            bool opened = false;
            try
            {
                // The same connection serves the list query and the FOUND_ROWS read below. That
                // shared session is what lets FOUND_ROWS report the paged query's total.
                opened = OpenConnection();
                
                // With SQL_CALC_FOUND_ROWS, MySQL counts how many grouped rows the query would
                // give without LIMIT, and FOUND_ROWS reads that count.
                var list = (await _conn.QueryAsync<HealthRequestListItemDTO>(sql.ToString(), parameters)).ToList();
                
                int totalCount;
                if (filters.PageNumber > 0 && filters.PageLimit > 0)
                {
                    // FOUND_ROWS must run on the same connection directly after the paged query,
                    // or it reports the wrong statement's count.
                    totalCount = await _conn.ExecuteScalarAsync<int>("SELECT FOUND_ROWS();");
                }
                else
                {
                    // Without paging, the list holds every match, so its length is the total.
                    totalCount = list.Count;
                }

                return new HealthRequestsListDTO
                {
                    HealthRequestList = list,
                    TotalRecords = totalCount
                };
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Maps client sort keys, ignoring case, to fixed column expressions. Returns null for
        /// unknown keys, so raw input never reaches ORDER BY.
        /// </summary>
        private string ReturnHealthDBColumnName(string sortColumn)
        {
            // The map is rebuilt on each call. Each value is an alias or column from the paged
            // query's joins, so it must stay valid in that query's FROM list if the joins change.
            var columnMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Uid", "hr.uid" },
                { "InitiatedBy", "u.display_name" },
                { "TypeOfHealthRecord", "ht.health_type_name" },
                { "Department", "d.name" },
                { "Site", "il.location_name" },
                { "CreatedOn", "hr.created_on" },
                { "Description", "hr.description" },
                { "Status", "hos.name" },
                { "ProcessName", "pl.process_name" },
                { "AssociatedIncident", "ini.uid" }
            };

            // A null sortColumn makes ContainsKey throw ArgumentNullException, so every entry in
            // SortingColumn must be non-null.
            if (!columnMap.ContainsKey(sortColumn))
                return null;

            return columnMap[sortColumn];
        }

        /// <summary>
        /// Nothing is added for a null or empty list, because an empty IN list would be invalid
        /// SQL.
        /// </summary>
        private static void AppendProcessFilter(StringBuilder sql, DynamicParameters parameters, IEnumerable<int> processIds)
        {
            if (processIds is null || !processIds.Any())
                return;

            // The subquery reuses @Status, which the caller has already added, so this helper adds
            // only ProcessId. hrp2 is a separate alias from hrp, so the outer join rows are
            // unaffected.
            sql.Append(@"
            AND EXISTS (
                SELECT 1
                FROM health_request_processes hrp2
                WHERE hrp2.health_request_id = hr.id
                  AND hrp2.status = @Status
                  AND hrp2.process_list_id IN @ProcessId
            )");

            // processIds is bound as the sequence it arrived as. Dapper enumerates it when it
            // expands @ProcessId, after the Any check above.
            parameters.Add("ProcessId", processIds);
        }   

        /// <summary>
        /// The enum name becomes the status name, and its numeric value becomes the position. The
        /// past-tense name is "Draft" for Draft and "Submitted" for every other value.
        /// </summary>
        public async Task InsertHealthStatusAsync(int organisationId, HealthStatusEnum status)
        {
            var isOpened = false;

            try
            {
                // The enum member name is stored as the status name. Renaming an enum member
                // therefore changes what new rows are called.
                var statusName = status.ToString();
                var pastTenseName = status == HealthStatusEnum.Draft ? "Draft" : "Submitted";
                var position = (int)status;

                // Status is written as the literal 1. The two timestamps come from separate UtcNow
                // calls, so they can differ slightly.
                var parameters = new
                {
                    OrganisationId = organisationId,
                    PastTenseName = pastTenseName,
                    Name = statusName,
                    Position = position,
                    Status = 1,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow
                };

                isOpened = OpenConnection();

                // created_by and modified_by come from the first user whose display_name is
                // 'System User'. If no such user exists, both subqueries yield NULL.
                const string sql = @"
            INSERT INTO health_organisation_statuses
                (organisation_id, past_tense_name, name, position, status, created_by, modified_by, created_on, modified_on)
            VALUES
                (@OrganisationId, @PastTenseName, @Name, @Position, @Status,
                (SELECT id FROM users WHERE display_name = 'System User' LIMIT 1),
                (SELECT id FROM users WHERE display_name = 'System User' LIMIT 1), @CreatedOn, @ModifiedOn);";

                await _conn.ExecuteAsync(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the organisation's active statuses, ordered by position, mapped to
        /// HealthStatusDBO. The columns are the same as in GetHealthOrganisationStatusesByOrgId.
        /// </summary>
        public async Task<List<HealthStatusDBO>> GetHealthStatusesByOrgId(int orgId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                const string sql = @"
            SELECT
                id              AS Id,
                organisation_id AS OrganisationId,
                name            AS Name,
                past_tense_name AS PastTenseName,
                status          AS Status,
                position        AS Position,
                created_on      AS CreatedOn,
                created_by      AS CreatedBy,
                modified_on     AS ModifiedOn,
                modified_by     AS ModifiedBy
            FROM health_organisation_statuses
            WHERE organisation_id = @OrgId AND status = @Status
            ORDER BY position ASC;";

                var entities = await _conn.QueryAsync<HealthStatusDBO>(sql, parameters);
                return entities.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Removes rows physically rather than soft-deleting. Always returns true unless Execute
        /// throws, since zero deleted rows still counts as success.
        /// </summary>
        public bool DeleteHealthChecksByHealthId(int healthId, MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();
                // There is no status or organisation filter: every check row for the request is
                // removed, active or not.
                const string sql = "DELETE FROM health_checks WHERE health_id = @HealthId;";

                var rows = _conn.Execute(sql, new { HealthId = healthId }, transaction);
                return rows >= 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the checks JSON of the first active row, or null if there is none.
        /// </summary>
        public async Task<string> GetHealthChecksJsonByHealthId(int healthId)
        {
            var isOpened = false;

            try
            {
                var parameters = new { HealthId = healthId, Status = RecordStatus.Active };
                isOpened = OpenConnection();

                // LIMIT 1 without ORDER BY leaves the choice to MySQL if several active check rows
                // exist for one request.
                const string sql = @"SELECT checks FROM health_checks 
                    WHERE health_id = @HealthId AND status = @Status LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<string>(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same query and ordering as GetHealthStatusesByOrgId, but mapped to
        /// HealthOrganisationStatusDBO.
        /// </summary>
        public async Task<List<HealthOrganisationStatusDBO>> GetHealthOrganisationStatusesByOrgId(int orgId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                const string sql = @"
                            SELECT
                                id              AS Id,
                                organisation_id AS OrganisationId,
                                name            AS Name,
                                past_tense_name AS PastTenseName,
                                position        AS Position,
                                created_on      AS CreatedOn,
                                created_by      AS CreatedBy,
                                modified_on     AS ModifiedOn,
                                modified_by     AS ModifiedBy,
                                status          AS Status
                            FROM health_organisation_statuses
                            WHERE organisation_id = @OrgId
                              AND status = @Status
                            ORDER BY position ASC;";

                var entities = await _conn.QueryAsync<HealthOrganisationStatusDBO>(sql, parameters);
                return entities.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A null id matches no row under '=', so the result is null.
        /// </summary>
        public string GetTypeOfIllnessName(int? id)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    Id = id,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // There is no organisation filter: illness types are looked up across all
                // organisations by id and active status alone.
                const string sql = @"
                        SELECT name 
                        FROM health_type_of_illness 
                        WHERE id = @Id AND status = @Status;";

                return _conn.QueryFirstOrDefault<string>(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        
        /// <summary>
        /// Lists every active illness type sorted by name, with no organisation filter. The alias
        /// ht here stands for health_type_of_illness, not health_type.
        /// </summary>
        public List<IllnessDropDownDTO> GetIllnessDropdownList()
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var sql = @"SELECT 
                                    ht.id AS TypeOfIllnessId, 
                                    ht.name AS TypeOfIllnessName
                                FROM health_type_of_illness ht
                                WHERE ht.status = @Status
                                ORDER BY ht.name ASC";

                return _conn.Query<IllnessDropDownDTO>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The name match ignores case and leading or trailing spaces. Returns null when no active
        /// category matches.
        /// </summary>
        public async Task<int?> GetIncidentCategoryIdByName(int orgId, string categoryName)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();
                var p = new
                {
                    CategoryName = categoryName,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                // Example: a stored ' Injury ' matches the input 'injury', because both sides are
                // trimmed and lowered. Wrapping the column in functions stops MySQL from using an
                // index on category_name for this test.
                const string sql = @"SELECT id 
                                 FROM incident_management_incident_categories
                                 WHERE LOWER(TRIM(category_name)) = LOWER(TRIM(@CategoryName))
                                 AND organisation_id = @OrgId
                                 AND status = @Status
                                 LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<int?>(sql, p);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns each user once. A user qualifies through a role named in the module preference,
        /// a link to the site, and an active organisation membership.
        /// </summary>
        public List<int> GetSiteEHSUserIdFromPreferences(int orgId, int siteId, int moduleId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // ar is joined but not filtered, so it only requires the role row to exist. A user
                // linked to the site more than once, or holding the role through several
                // preferences, produces repeated rows, which GROUP BY uar.user_id collapses.
                const string sql = @"
                            SELECT uar.user_id
                            FROM module_assigned_to_preferences pref
                            JOIN user_mimeto_role uar 
                                ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id 
                                AND uar.org_id = pref.organisation_id
                            JOIN mimeto_roles ar 
                                ON ar.id = uar.mimeto_role_id
                            JOIN incident_sites i
                                ON i.user_id = uar.user_id
                            JOIN user_organisation uo 
                                ON uo.user_id = uar.user_id
                                AND uo.organisation_id = @OrgId
                            WHERE pref.organisation_id = @OrgId
                              AND pref.mimeto_module_id = @ModuleId
                              AND i.incident_location_id = @SiteId
                              AND pref.status = @Status
                              AND pref.inform_to_mimeto_role_id IS NOT NULL
                              AND uo.status = @Status
                              AND uo.is_active = @Status
                            GROUP BY uar.user_id";

                // Status is the literal 1 and is compared against pref.status, uo.status and
                // uo.is_active.
                var parameters = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    ModuleId = moduleId,
                    Status = 1
                };

                return _conn.Query<int>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of active requests in the organisation whose category is the given type.
        /// That is the id list SoftDeleteHealthRequestsByTypeId takes.
        /// </summary>
        public async Task<List<int>> GetAllHealthRequestsByTypeId(int orgId, int healthTypeId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    HealthTypeId = healthTypeId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // category_id on a request holds the health type id, so this picks every live
                // request filed under the type.
                const string sql = @"SELECT id 
                         FROM health_requests 
                         WHERE organisation_id = @OrgId 
                         AND category_id = @HealthTypeId 
                         AND status = @Status";

                var result = await _conn.QueryAsync<int>(sql, parameters);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The two updates run separately without a transaction, so a failure between them leaves
        /// requests inactive while their checks stay active. An empty id list gives an empty IN
        /// clause.
        /// </summary>
        public async Task SoftDeleteHealthRequestsByTypeId(int orgId, List<int> requestIds)
        {
            var isOpened = false;

            try
            {
                // One parameter object feeds both statements. The checks update refers only to
                // RequestIds and InactiveStatus.
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    OrgId = orgId,
                    RequestIds = requestIds
                };

                isOpened = OpenConnection();

                // update health_requests
                var sqlHealthRequests = @"UPDATE health_requests 
                                       SET status = @InactiveStatus 
                                       WHERE organisation_id = @OrgId AND id IN @RequestIds";
                await _conn.ExecuteAsync(sqlHealthRequests, parameters);

                // update health_checks
                var sqlHealthChecks = @"UPDATE health_checks 
                                     SET status = @InactiveStatus 
                                     WHERE health_id IN @RequestIds";
                // This statement has no organisation test, so check rows are matched by request id
                // alone.
                await _conn.ExecuteAsync(sqlHealthChecks, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Does not open the connection itself, so the caller must provide an open connection.
        /// Returns false when no link matched.
        /// </summary>
        public async Task<bool> SoftDeleteHealthTypeSites(int healthTypeId)
        {
            // isOpened is never set to true here, so CloseConnection always receives false.
            var isOpened = false;

            try
            {
                const string sql = @"UPDATE site_module_association
                                 SET status = @InactiveStatus,
                                     updated_on = @UpdatedOn
                                 WHERE module_type_id = @HealthTypeId
                                   AND module_id = (SELECT id FROM mimeto_modules 
                                    WHERE name = @ModuleName LIMIT 1)";

                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    HealthTypeId = healthTypeId,
                    ModuleName = "Health",
                    UpdatedOn = DateTime.UtcNow
                };

                // ConfigureAwait(false) lets the continuation, including finally, run on any
                // thread rather than the captured context.
                return await _conn.ExecuteAsync(sql, parameters).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns false when no type matched in the organisation.
        /// </summary>
        public async Task<bool> SoftDeleteHealthTypeById(int orgId, int healthTypeId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    OrgId = orgId,
                    HealthTypeId = healthTypeId
                };

                isOpened = OpenConnection();

                // Only the type row is updated. Its site links are handled by
                // SoftDeleteHealthTypeSites.
                const string sql = @"UPDATE health_type 
                                 SET status = @InactiveStatus 
                                 WHERE id = @HealthTypeId AND organisation_id = @OrgId";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the first matching incident id, or null when none is active.
        /// </summary>
        public async Task<int?> GetIncidentIdByHealthId(int orgId, int healthId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    HealthId = healthId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // With no LIMIT or ORDER BY, ExecuteScalar takes the first column of the first row
                // MySQL returns if several mappings are active.
                const string sql = @"SELECT incident_id 
                                 FROM health_incident_mapping 
                                 WHERE organisation_id = @OrgId 
                                 AND health_id = @HealthId 
                                 AND status = @Status";

                return await _conn.ExecuteScalarAsync<int?>(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Needs an open connection from the caller. Returns false when the request had no checks
        /// to update.
        /// </summary>
        public async Task<bool> SoftDeleteHealthChecksByHealthId(int healthId)
        {
            // OpenConnection is never called, so the UPDATE runs on _conn as it stands and
            // CloseConnection gets false.
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    HealthId = healthId
                };

                const string sql = @"UPDATE health_checks 
                                 SET status = @InactiveStatus 
                                 WHERE health_id = @HealthId";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Needs an open connection from the caller. Returns false when no request matched in the
        /// organisation.
        /// </summary>
        public async Task<bool> SoftDeleteHealthById(int orgId, int healthId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    OrgId = orgId,
                    HealthId = healthId
                };

                // Only the request row is updated. Checks, processes and history each have their
                // own soft-delete method here.
                const string sql = @"UPDATE health_requests 
                                 SET status = @InactiveStatus 
                                 WHERE organisation_id = @OrgId AND id = @HealthId";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Each cascade step below is its own statement with its own result. False only means
        /// nothing matched, not an error.
        /// </summary>
        public async Task<bool> SoftDeleteIncidentById(int orgId, int incidentId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    OrgId = orgId,
                    IncidentId = incidentId
                };

                isOpened = OpenConnection();

                // Only the incident row itself is updated. Comments, attachments, checks and
                // approvers are each handled by the methods below.
                const string sql = @"UPDATE incident_management_incidents 
                                 SET status = @InactiveStatus 
                                 WHERE organisation_id = @OrgId AND id = @IncidentId";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Incident comments live in incident_management_incident_history under entity_type
        /// 'Incident'. The result is false when the incident has none.
        /// </summary>
        public async Task<bool> SoftDeleteIncidentComments(int incidentId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    IncidentId = incidentId,
                    EntityType = "Incident"
                };

                isOpened = OpenConnection();

                const string sql = @"UPDATE incident_management_incident_history 
                                 SET status = @InactiveStatus 
                                 WHERE entity_id = @IncidentId 
                                 AND entity_type = @EntityType";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The attachments table is shared across entity types, so entity_type 'Incident' keeps
        /// this from touching attachments of other entities with the same id.
        /// </summary>
        public async Task<bool> SoftDeleteIncidentAttachments(int incidentId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    IncidentId = incidentId,
                    EntityType = "Incident"
                };

                isOpened = OpenConnection();

                const string sql = @"UPDATE attachments 
                                 SET status = @InactiveStatus 
                                 WHERE entity_id = @IncidentId 
                                 AND entity_type = @EntityType";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Every check row of the incident is set inactive, whatever its current status.
        /// </summary>
        public async Task<bool> SoftDeleteIncidentChecks(int incidentId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    IncidentId = incidentId
                };

                isOpened = OpenConnection();

                const string sql = @"UPDATE incident_management_incident_checks 
                                 SET status = @InactiveStatus 
                                 WHERE incident_management_incident_id = @IncidentId";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Every approver row of the incident is set inactive. False means the incident had no
        /// approver rows.
        /// </summary>
        public async Task<bool> SoftDeleteIncidentApprovers(int incidentId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    IncidentId = incidentId
                };

                isOpened = OpenConnection();

                const string sql = @"UPDATE incident_management_incident_approvers
                                 SET status = @InactiveStatus 
                                 WHERE incident_management_incident_id = @IncidentId";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Matches entity_type 'Health', the same text that
        /// HealthCommentEntityType.Health.ToString() gives the history readers below.
        /// </summary>
        public async Task<bool> SoftDeleteHealthHistoryByHealthId(int healthId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    HealthId = healthId,
                    EntityType = "Health"
                };

                isOpened = OpenConnection();

                const string sql = @"UPDATE health_history 
                                 SET status = @InactiveStatus 
                                 WHERE entity_id = @HealthId 
                                 AND entity_type = @EntityType";

                return await _conn.ExecuteAsync(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The connection parameter is not used; the repository's own connection is. Every
        /// requested site gets a zero entry for each type in the dropdown. Rows for types outside
        /// that list are dropped.
        /// </summary>
        public OHCWalkinsMetrics GetOHCWalkinsMetricsForOrg(MySqlConnection connection, int orgId,
            List<int> siteIds, WeeklyReportPeriods periods
        )
        {
            var openedConnection = false;

            try
            {
                // Called before OpenConnection. It opens and closes the connection itself if it is
                // closed.
                var healthTypeList = GetHealthTypeDropdownList(orgId, siteIds)
                    .Select(ht => ht.HealthTypeName)
                    .ToList();

                // The INNER JOIN to health_type has no status test, so requests under an inactive
                // type are counted under its name. Those names are not in the dropdown list, and
                // the loop below drops them. The IN test on il.id in the WHERE makes the site LEFT
                // JOIN act as an inner join.
                var sql = new StringBuilder();

                // BETWEEN counts both ends. Period ends need a time part, or records later on the
                // last day are missed.
                sql.Append(@"SELECT
                        il.id AS SiteId,
                        ht.health_type_name AS HealthType,
                        SUM(CASE
                            WHEN hr.created_on BETWEEN @LastWeekStart AND @LastWeekEnd
                            THEN 1 ELSE 0
                        END) AS LastWeekCount,
                        SUM(CASE
                            WHEN hr.created_on BETWEEN @MonthStart AND @MonthEnd
                            THEN 1 ELSE 0
                        END) AS MTDCount,
                        SUM(CASE
                            WHEN hr.created_on BETWEEN @YearStart AND @YearEnd
                            THEN 1 ELSE 0
                        END) AS YTDCount
                    FROM health_requests hr
                    INNER JOIN health_type ht
                        ON hr.category_id = ht.id
                    LEFT JOIN incident_locations il
                        ON hr.site_id = il.id
                    WHERE
                        hr.organisation_id = @OrgId
                        AND hr.status = @ActiveStatus
                        AND il.id IN @SiteIds
                    GROUP BY
                        il.id, ht.health_type_name;");

                // Each SUM counts rows whose created_on falls in its own window, so one request
                // can count toward last week, month-to-date and year-to-date at once.
                var p = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    LastWeekStart = periods.LastWeekStart,
                    LastWeekEnd = periods.LastWeekEnd,
                    MonthStart = periods.MonthStart,
                    MonthEnd = periods.MonthEnd,
                    YearStart = periods.YearStart,
                    YearEnd = periods.YearEnd
                };

                openedConnection = OpenConnection();

                // dynamic rows let the aliased columns be read by name below without a dedicated
                // DTO.
                var queryResult = _conn.Query<dynamic>(
                    sql.ToString(),
                    p
                ).ToList();

                // Group results by siteId
                var result = new OHCWalkinsMetrics();

                // Initialize with empty dictionaries for all sites
                foreach (var siteId in siteIds)
                {
                    result.SiteWalkinsLastWeek[siteId] = new Dictionary<string, int>();
                    result.SiteWalkinsMTD[siteId] = new Dictionary<string, int>();
                    result.SiteWalkinsYTD[siteId] = new Dictionary<string, int>();

                    // Example: sites [4, 7] and types [A, B] give three maps, each with two sites
                    // holding A and B at 0, before any counts are copied in.
                    foreach (var healthType in healthTypeList)
                    {
                        result.SiteWalkinsLastWeek[siteId][healthType] = 0;
                        result.SiteWalkinsMTD[siteId][healthType] = 0;
                        result.SiteWalkinsYTD[siteId][healthType] = 0;
                    }
                }

                // Fill in the actual data
                foreach (var record in queryResult)
                {
                    // SiteId comes from il.id, which cannot be NULL here because the WHERE
                    // requires il.id to be in the site list.
                    int siteId = (int)record.SiteId;
                    string healthType = (string)record.HealthType;

                    // Only keys created above are filled, so every dictionary keeps the same type
                    // set across sites.
                    if (result.SiteWalkinsLastWeek.ContainsKey(siteId) &&
                        result.SiteWalkinsLastWeek[siteId].ContainsKey(healthType))
                    {
                        // SUM over MySQL rows may come back as decimal. The (int) cast on dynamic
                        // needs the runtime type to unbox to int.
                        result.SiteWalkinsLastWeek[siteId][healthType] = (int)record.LastWeekCount;
                        result.SiteWalkinsMTD[siteId][healthType] = (int)record.MTDCount;
                        result.SiteWalkinsYTD[siteId][healthType] = (int)record.YTDCount;
                    }
                }

                return result;
            }
            finally
            {
                CloseConnection(openedConnection);
            }
        }

        /// <summary>
        /// Dapper inserts one row per list item. Returns the total inserted count, which is 0 for
        /// an empty list.
        /// </summary>
        public async Task<int> InsertHealthRequestProcessesAsync(List<HealthRequestProcessDBO> processList)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                                        INSERT INTO health_request_processes
                                            (health_request_id, process_list_id, created_on, created_by, modified_on, modified_by, status)
                                        VALUES
                                            (@HealthRequestId, @ProcessListId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);";

                // The items are inserted one by one without a transaction, so the items inserted
                // before a failing one stay in the table.
                return await _conn.ExecuteAsync(sql, processList);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns how many active links were deactivated. Already inactive links are left
        /// untouched.
        /// </summary>
        public async Task<int> SoftDeleteHealthRequestProcessesAsync(int healthRequestId, int modifiedBy)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    HealthRequestId = healthRequestId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                };

                isOpened = OpenConnection();

                // All the updated rows get the same modified_on and modified_by. Rows that are
                // already inactive are left untouched.
                const string sql = @"
                                        UPDATE health_request_processes
                                        SET status = @InactiveStatus,
                                            modified_on = @ModifiedOn,
                                            modified_by = @ModifiedBy
                                        WHERE health_request_id = @HealthRequestId
                                          AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the request's active process links whose process_lists row is also active, ordered
        /// by process id.
        /// </summary>
        public async Task<List<ProcessListDTO>> GetHealthRequestProcessesAsync(int healthRequestId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    HealthRequestId = healthRequestId,
                    ActiveStatus = RecordStatus.Active
                };

                isOpened = OpenConnection();

                const string sql = @"
                                        SELECT
                                            pl.id AS Id,
                                            pl.process_name AS ProcessName
                                        FROM health_request_processes hrp
                                        INNER JOIN process_lists pl ON hrp.process_list_id = pl.id
                                        WHERE hrp.health_request_id = @HealthRequestId
                                          AND hrp.status = @ActiveStatus
                                          AND pl.status = @ActiveStatus
                                        ORDER BY pl.id ASC;";

                var processes = await _conn.QueryAsync<ProcessListDTO>(sql, parameters);
                return processes.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Types are bucketed by keyword in the trimmed name, ignoring case, and the first matching
        /// rule wins. For example, "Workplace Illness" goes to HealthIllness. Types matching no
        /// keyword are not counted.
        /// </summary>
        public async Task<Dictionary<int, OHCWalkinMetric>> GetOHCWalkinsMetricsBySite(int orgId,
            List<int> siteIds, MonthlyReportPeriods periods
        )
        {
            var openedConnection = false;

            try
            {
                // Only types returned by the dropdown are bucketed, so inactive types, and types
                // with no active link to the requested sites, never reach the map.
                var healthTypeList = GetHealthTypeDropdownList(orgId, siteIds);
                var healthTypeMap = new Dictionary<string, string>();

                foreach (var ht in healthTypeList)
                {
                    // The trimmed name is both the input to the keyword tests and the key stored
                    // in the map.
                    var name = ht.HealthTypeName.Trim();

                    // Rule order matters: "illness" is checked before "review", "joinee" and
                    // "injury".
                    if (name.IndexOf("illness", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        healthTypeMap[name] = "HealthIllness";
                    }
                    else if (name.IndexOf("review", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("doctor", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        healthTypeMap[name] = "HealthReview";
                    }
                    else if (name.IndexOf("joinee", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("checkup", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        healthTypeMap[name] = "NewJoineeCheckup";
                    }
                    else if (name.IndexOf("injury", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("workplace", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        healthTypeMap[name] = "WorkplaceInjury";
                    }
                }

                var sql = new StringBuilder();

                // Only last month is counted here. The other joins and filters follow the weekly
                // query in GetOHCWalkinsMetricsForOrg.
                sql.Append(@"SELECT
                    il.id AS SiteId,
                    ht.health_type_name AS HealthType,
                    SUM(CASE
                        WHEN hr.created_on BETWEEN @LastMonthStart AND @LastMonthEnd
                        THEN 1 ELSE 0
                    END) AS LastMonthCount
                FROM health_requests hr
                INNER JOIN health_type ht
                    ON hr.category_id = ht.id
                LEFT JOIN incident_locations il
                    ON hr.site_id = il.id
                WHERE
                    hr.organisation_id = @OrgId
                    AND hr.status = @ActiveStatus
                    AND il.id IN @SiteIds
                GROUP BY
                    il.id, ht.health_type_name;");

                var p = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    LastMonthStart = periods.LastMonthStart,
                    LastMonthEnd = periods.LastMonthEnd,
                };

                openedConnection = OpenConnection();

                var queryResult = _conn.Query<dynamic>(
                    sql.ToString(),
                    p
                ).ToList();

                // Group results by siteId
                var result = new Dictionary<int, OHCWalkinMetric>();

                // Initialize with empty metrics for all sites
                foreach (var siteId in siteIds)
                {
                    // Every requested site gets a metric with all four buckets at 0, so sites with
                    // no requests still appear in the result.
                    result[siteId] = new OHCWalkinMetric
                    {
                        HealthIllness = 0,
                        HealthReview = 0,
                        NewJoineeCheckup = 0,
                        WorkplaceInjury = 0
                    };
                }

                // Fill in the actual data
                foreach (var record in queryResult)
                {
                    int siteId = (int)record.SiteId;
                    // Query rows carry the untrimmed name, so a stored name with surrounding
                    // spaces misses the map and is not counted.
                    string healthType = (string)record.HealthType;

                    // Example: a site with 3 requests under 'Eye Illness' and 2 under 'Heat
                    // Illness' ends with HealthIllness 5.
                    if (result.ContainsKey(siteId) && healthTypeMap.ContainsKey(healthType))
                    {
                        var metricPath = healthTypeMap[healthType];

                        switch (metricPath)
                        {
                            case "HealthIllness":
                                // Uses += because several type names can fall into one bucket.
                                result[siteId].HealthIllness += (int)record.LastMonthCount;
                                break;
                            case "HealthReview":
                                result[siteId].HealthReview += (int)record.LastMonthCount;
                                break;
                            case "NewJoineeCheckup":
                                result[siteId].NewJoineeCheckup += (int)record.LastMonthCount;
                                break;
                            case "WorkplaceInjury":
                                result[siteId].WorkplaceInjury += (int)record.LastMonthCount;
                                break;
                        }
                    }
                }

                return result;
            }
            finally
            {
                CloseConnection(openedConnection);
            }
        }

        /// <summary>
        /// Throws when no active company matches, rather than returning null.
        /// </summary>
        public string GetCompanyNameById(int ptwCompanyId, int orgId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    PtwCompanyId = ptwCompanyId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var sql = @"
                                SELECT company_name 
                                FROM ptw_companies 
                                WHERE id = @PtwCompanyId 
                                  AND organisation_id = @OrganisationId 
                                  AND status = @Status 
                                LIMIT 1;";

                // ExecuteScalar<string> gives null when no row matches. A stored empty name also
                // fails the check below and throws.
                var companyName = _conn.ExecuteScalar<string>(sql, parameters);

                // No active company found
                if (string.IsNullOrEmpty(companyName))
                {
                    // A plain Exception is thrown, so a caller must catch Exception itself to
                    // handle a missing company.
                    throw new Exception($"No active company found for ID {ptwCompanyId} under Organisation {orgId}.");
                }

                return companyName;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<bool> SoftDeleteHealthProcessesByHealthId(int healthId)
        {
            var isOpened = false;
            try
            {
                // Only active links are changed, so the result is false when none were active.
                // Unlike SoftDeleteHealthRequestProcessesAsync, modified_on and modified_by keep
                // their old values.
                var p = new
                {
                    HealthId = healthId,
                    EntityType = "Health",
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active,
                };

                isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"UPDATE health_request_processes 
                                                  SET status = @InactiveStatus 
                                                  WHERE health_request_id = @HealthId 
                                                  AND status = @ActiveStatus", p) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True only if an active linked incident has an active status whose position is not 1.
        /// </summary>
        public async Task<bool> GetIsAssociatedIncidentSubmittedAsync(int healthId, int orgId)
        {
            var isOpened = false;

            try
            {
                var p = new
                {
                    HealthId = healthId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // SELECT 1 with LIMIT 1 makes the query an existence test. The incident, its
                // status row and the organisation must all be active or match.
                const string sql = @"
                                SELECT 1
                                FROM incident_management_incidents i
                                INNER JOIN incident_management_incident_statuses s 
                                    ON i.status_id = s.id
                                WHERE i.associated_health_id = @HealthId
                                  AND i.organisation_id = @OrganisationId
                                  AND i.status = @Status
                                  AND s.status = @Status
                                  AND s.position <> 1
                                LIMIT 1;";

                var exists = await _conn.ExecuteScalarAsync<int?>(sql, p);

                // ExecuteScalar<int?> yields null when nothing matches, and null == 1 is false.
                return exists == 1;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Dapper calls the map function once per row. The lookup merges rows into one DTO per
        /// user, and record ids follow the ORDER BY. An empty user list returns early, because an
        /// empty IN list would fail.
        /// </summary>
        public async Task<List<UserDraftHealthRecordsDTO>> GetUsersWithDraftHealthRecordsAsync(
            int orgId,
            List<int> userIds,
            List<int> draftStatuses)
        {
            if (userIds == null || userIds.Count == 0)
                return new List<UserDraftHealthRecordsDTO>();

            var isOpened = false;

            try
            {
                var p = new
                {
                    OrgId = orgId,
                    UserIds = userIds,
                    DraftStatuses = draftStatuses,
                    ActiveStatus = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // lookup lives outside the map lambda, so the rows for one user gather into the
                // same DTO across calls.
                var lookup = new Dictionary<int, UserDraftHealthRecordsDTO>();

                // The sequence QueryAsync returns is not used. The result is built from lookup
                // instead, because the mapper returns the same DTO once per row.
                await _conn.QueryAsync<UserDraftHealthRecordsDTO, int, UserDraftHealthRecordsDTO>(
                    @"
            SELECT 
                u.id AS UserId,
                u.display_name AS DisplayName,
                u.email AS Email,
                hr.id AS HealthRecordId
            FROM health_requests hr
            INNER JOIN users u 
                ON u.id = hr.initiated_by
               AND u.status = @ActiveStatus
            WHERE hr.organisation_id = @OrgId
              AND hr.status = @ActiveStatus
              AND hr.health_status_id IN @DraftStatuses
              AND hr.initiated_by IN @UserIds
            ORDER BY u.id, hr.id;",
                    (user, recordId) =>
                    {
                        // Example: rows (user 5, record 10), (5, 11) and (8, 12) give two DTOs:
                        // user 5 with [10, 11] and user 8 with [12].
                        if (!lookup.TryGetValue(user.UserId, out var existingUser))
                        {
                            existingUser = user;
                            existingUser.DraftHealthRecordIds = new List<int>();
                            lookup.Add(user.UserId, existingUser);
                        }

                        existingUser.DraftHealthRecordIds.Add(recordId);
                        return existingUser;
                    },
                    p,
                    splitOn: "HealthRecordId"
                );

                // Dictionary enumeration order is not guaranteed by contract, so callers should
                // not rely on users coming back in u.id order.
                return lookup.Values.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// ExecuteScalar gives null when no row matches, so HasValue means at least one draft
        /// exists.
        /// </summary>
        public async Task<bool> UserHasDraftHealthRecordsAsync(
        int orgId,
        int userId,
        List<int> draftStatuses)
        {
            var isOpened = false;

            try
            {
                var p = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    DraftStatuses = draftStatuses,
                    ActiveStatus = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Only the initiator's drafts count, and the request must be active and belong to
                // the organisation.
                var sql = @"
                    SELECT 1
                    FROM health_requests hr
                    WHERE hr.organisation_id = @OrgId
                      AND hr.initiated_by = @UserId
                      AND hr.status = @ActiveStatus
                      AND hr.health_status_id IN @DraftStatuses
                    LIMIT 1;";

                var result = await _conn.ExecuteScalarAsync<int?>(sql, p);

                return result.HasValue; // exists OR not
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns each role id once, and only while the user and their organisation membership are
        /// active.
        /// </summary>
        public async Task<List<int>> GetMimetoRoleIdsByUserIdAsync(int orgId, int userId)
        {
            var isOpened = false;

            try
            {
                var p = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    ActiveStatus = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // uo.is_active is not tested here, unlike GetSiteEHSUserIdFromPreferences.
                // Membership counts when uo.status is active.
                var sql = @"
            SELECT DISTINCT 
                uar.mimeto_role_id
            FROM user_mimeto_role uar
            INNER JOIN users u
                ON u.id = uar.user_id
               AND u.status = @ActiveStatus
            INNER JOIN user_organisation uo
                ON uo.user_id = u.id
               AND uo.organisation_id = @OrgId
               AND uo.status = @ActiveStatus
            WHERE uar.org_id = @OrgId
              AND uar.user_id = @UserId;";

                return (await _conn.QueryAsync<int>(sql, p)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    
    /// <summary>
    /// Returns only Id and Uid. Other fields keep their defaults. An empty id list returns early.
    /// </summary>
    public async Task<List<HealthDBO>> GetHealthRecordIdAndUidsAsync(int orgId, List<int> recordIds)
    {
        if (recordIds == null || recordIds.Count == 0)
            return new List<HealthDBO>();

        var isOpened = false;

        try
        {
            var p = new
            {
                OrgId = orgId,
                Ids = recordIds,
                ActiveStatus = RecordStatus.Active
            };

            isOpened = OpenConnection();

            // Only rows of the organisation that are active and in the list are returned, so the
            // result can be shorter than recordIds.
            var sql = @"
            SELECT 
                hr.id AS Id,
                hr.uid AS Uid
            FROM health_requests hr
            WHERE hr.organisation_id = @OrgId
              AND hr.status = @ActiveStatus
              AND hr.id IN @Ids
            ORDER BY hr.id ASC;";

            var result = await _conn.QueryAsync<HealthDBO>(sql, p);

            return result.ToList();
        }
        finally
        {
            CloseConnection(isOpened);
        }
    }

    /// <summary>
    /// Entries are listed newest first. An inactive or missing commenter leaves the name and
    /// picture null.
    /// </summary>
    public List<HealthHistoryDbo> GetHealthRequestHistoryById(int healthRequestId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // EntityType comes from the enum member name, so it matches the 'Health' text used
                // by SoftDeleteHealthHistoryByHealthId.
                var parameters = new
                {
                    HealthRequestId = healthRequestId,
                    EntityType = HealthCommentEntityType.Health.ToString(),
                    Status = RecordStatus.Active
                };

                // The comments column is read as Comments, while InsertHealthHistory writes it
                // from Comment. The LEFT JOIN keeps entries whose commenter is missing.
                const string sql = @"
                                SELECT 
                                    hh.id AS Id,
                                    hh.entity_id AS EntityId,
                                    hh.entity_type AS EntityType,
                                    hh.comments AS Comments,
                                    hh.created_on AS CreatedOn,
                                    hh.status AS Status,
                                    hh.commented_by AS CreatedBy,
                                    u.display_name AS CreatedByName,
                                    u.photo AS CreatedByPicture
                                FROM health_history hh
                                LEFT JOIN users u ON hh.commented_by = u.id AND u.status = @Status
                                WHERE hh.entity_id = @HealthRequestId 
                                  AND hh.entity_type = @EntityType 
                                  AND hh.status = @Status
                                ORDER BY hh.created_on DESC";

                return _conn.Query<HealthHistoryDbo>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The column aliases differ from GetHealthRequestHistoryById: CommentedById and
        /// CommentedByDisplayName here, CreatedBy and CreatedByName there.
        /// </summary>
        public List<HealthHistoryDbo> GetHealthRequestHistoryByTypeId(int entityId,
            HealthCommentEntityType entityType)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // entityType.ToString() gives the enum member name, which entity_type must hold
                // exactly for a row to match.
                var parameters = new
                {
                    EntityId = entityId,
                    EntityType = entityType.ToString(),
                    Status = RecordStatus.Active
                };

                // Requests and other entity types share health_history, told apart only by
                // entity_type, so the same entityId can return different lists for different
                // types.
                const string sql = @"
            SELECT 
                hh.id AS Id,
                hh.entity_id AS EntityId,
                hh.entity_type AS EntityType,
                hh.comments AS Comments,
                hh.created_on AS CreatedOn,
                hh.status AS Status,
                hh.commented_by AS CommentedById,
                u.display_name AS CommentedByDisplayName,
                u.photo AS CreatedByPicture
            FROM health_history hh
            LEFT JOIN users u ON hh.commented_by = u.id AND u.status = @Status
            WHERE hh.entity_id = @EntityId 
              AND hh.entity_type = @EntityType 
              AND hh.status = @Status
            ORDER BY hh.created_on DESC";

                return _conn.Query<HealthHistoryDbo>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns names sorted and joined with ", ", or null when there are none.
        /// </summary>
        public string GetProcessNamesByHealthId(int healthRequestId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var p = new { HealthRequestId = healthRequestId, ActiveStatus = RecordStatus.Active };

                // Both the link and the process must be active. The names are sorted by the
                // database before they are joined.
                const string sql = @"
                                    SELECT 
                                        pl.process_name
                                    FROM health_request_processes hrp
                                    INNER JOIN process_lists pl ON hrp.process_list_id = pl.id
                                    WHERE hrp.health_request_id = @HealthRequestId
                                      AND hrp.status = @ActiveStatus
                                      AND pl.status = @ActiveStatus
                                    ORDER BY pl.process_name ASC;";

                var processNames = _conn.Query<string>(sql, p).ToList();
                // Example: processes Welding and Blasting give 'Blasting, Welding'. An empty list
                // gives null rather than an empty string.
                return processNames.Any() ? string.Join(", ", processNames) : null;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        
        /// <summary>
        /// Returns one row per draft record rather than per user. An empty user list returns early.
        /// </summary>
        public List<HealthDraftReminderResponseDto> GetUsersWithDraftHealthRecords(
            int orgId,
            List<int> userIds,
            List<int> draftStatuses)
        {
            if (userIds == null || !userIds.Any())
            {
                return new List<HealthDraftReminderResponseDto>();
            }

            var isOpened = false;

            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    UserIds = userIds,
                    DraftStatuses = draftStatuses,
                    ActiveStatus = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // The site and type joins require active rows. An inactive site or type leaves
                // SiteName or TypeName null while the record still appears.
                var sql = @"
                SELECT
                    u.id AS UserId,
                    u.display_name AS DisplayName,
                    u.email AS Email,

                    hr.id AS HealthRecordId,
                    hr.uid AS Uid,
                    hr.created_on AS CreatedOn,
                    hr.site_id AS Site,
                    il.location_name AS SiteName,
                    ht.health_type_name AS TypeName

                FROM health_requests hr
                INNER JOIN users u
                    ON u.id = hr.initiated_by
                    AND u.status = @ActiveStatus
                
                LEFT JOIN incident_locations il
                    ON il.id = hr.site_id
                    AND il.status = @ActiveStatus

                LEFT JOIN health_type ht
                    ON ht.id = hr.category_id
                    AND ht.status = @ActiveStatus

                WHERE hr.organisation_id = @OrgId
                    AND hr.status = @ActiveStatus
                    AND hr.health_status_id IN @DraftStatuses
                    AND hr.initiated_by IN @UserIds

                ORDER BY hr.created_on DESC;";

                return _conn.Query<HealthDraftReminderResponseDto>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same lookup as GetHealthTypeIdByOrgIdAndName. Returns null when nothing matches.
        /// </summary>
        public int? GetHealthTypeIdByOrgId(int orgId, string healthTypeName)
        {
            var isOpened = false;
            try
            {
                var p = new
                {
                    OrgId = orgId,
                    HealthTypeName = healthTypeName,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var sql = @"
                                    SELECT id
                                    FROM health_type
                                    WHERE organisation_id = @OrgId
                                      AND health_type_name = @HealthTypeName
                                      AND status = @Status
                                    LIMIT 1;";

                // Query<int?> with FirstOrDefault gives null for no rows, the same outcome as
                // ExecuteScalar<int?> in GetHealthTypeIdByOrgIdAndName.
                var result = _conn.Query<int?>(sql, p, buffered: true).FirstOrDefault();

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The query has no status filter, so inactive attachments are returned too.
        /// </summary>
        public async Task<List<HealthCommentAttachmentDbo>> GetHealthAttachments(int healthHistoryCommentId, EntityType entityType)
        {
            var isOpened = false;
            try
            {
                // The lower-case property names are matched to the @entityId and @entityType
                // placeholders. entityType is sent as the enum member name.
                var parameters = new
                {
                    entityId = healthHistoryCommentId,
                    entityType = entityType.ToString()
                };
                
                isOpened = OpenConnection();

                // The aliases follow HealthCommentAttachmentDbo: attachment_type fills
                // AttachmentTypeName and created fills Created. ConfigureAwait(false) applies
                // before ToList copies the rows.
                return (await _conn.QueryAsync<HealthCommentAttachmentDbo>(@"SELECT a.id AS Id, 
                                a.entity_type AS EntityType, 
                                a.entity_id AS EntityId,
                                a.attachment_type AS AttachmentTypeName,
                                a.path AS Path,
                                a.created AS Created,
                                a.created_by AS CreatedBy,
                                a.file_name AS FileName
                         FROM attachments AS a
                         WHERE a.entity_id = @entityId AND a.entity_type = @entityType", parameters).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

    }
}
