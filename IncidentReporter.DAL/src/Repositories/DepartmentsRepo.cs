/*
 * Reads and writes department records, their site mappings, user memberships and comment history
 * in a MySQL database through Dapper. Most methods follow one shape: call OpenConnection, run one
 * parameterised statement on the shared _conn, and pass the returned flag to CloseConnection in a
 * finally block. UpdateDepartment and SoftDeleteDepartmentSiteMappings instead take a
 * MySqlTransaction from the caller, so opening the connection and committing are left to that
 * caller. No statement here deletes rows; removal sets status to the inactive RecordStatus value,
 * and most reads filter on the active value. GetAllDepartments builds its SQL at run time for site
 * filtering, text search, sorting and paging.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Department data access on top of BaseRepo, which supplies _conn, OpenConnection and
    /// CloseConnection.
    /// </summary>
    public class DepartmentsRepo : BaseRepo
    {
        /// <summary>
        /// Reuses a MySqlConnection that the caller already holds, so several repositories can
        /// share it.
        /// </summary>
        public DepartmentsRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Hands the connection string to BaseRepo, which builds the connection from it.
        /// </summary>
        public DepartmentsRepo(string connectionString) : base(connectionString) { }


        /// <summary>
        /// Returns the department only while its status is active, or the type's default (null for
        /// a class) when no active row has that id.
        /// </summary>
        public DepartmentDetailsDBO GetDepartmentDetailsById(int departmentId)
        {
            // isOpened starts false so that, if OpenConnection throws, the finally block still
            // reaches CloseConnection with a defined value.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The unaliased columns id, name and status still map, because Dapper matches
                // column names to properties without regard to case.
                string query = @"SELECT id,
                                name,
                                organisation_id AS OrganisationId,
                                created_on AS CreatedOn,
                                modified_on AS ModifiedOn,
                                location AS Location,
                                created_by AS CreatedBy,
                                modified_by AS ModifiedBy,
                                status
                            FROM departments 
                            WHERE id = @DepartmentId 
                              AND status = @Status
                            LIMIT 1;";

                return _conn.QueryFirstOrDefault<DepartmentDetailsDBO>(query, new
                {
                    DepartmentId = departmentId,
                    Status = (int)RecordStatus.Active,
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Checks a name during an edit: it excludes the department's own id, so saving a
        /// department under its current name is not reported as a duplicate. Example: department 7
        /// named "Stores" checking "Stores" counts only other active rows in the same organisation.
        /// </summary>
        public bool IsDepartmentNameDuplicateForUpdate(string departmentName, int orgId, int departmentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // This comparison has no LOWER(), so whether case matters depends on the column's
                // collation, unlike IsDepartmentNameDuplicate.
                var query = @"SELECT COUNT(*) FROM departments 
                         WHERE name = @Name 
                           AND organisation_id = @OrgId 
                           AND id != @DepartmentId 
                           AND status = @Status;";

                var result = _conn.ExecuteScalar<int>(query, new
                {
                    Name = departmentName,
                    OrgId = orgId,
                    DepartmentId = departmentId,
                    Status = (int)RecordStatus.Active
                });

                return result > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Does not open the connection; the caller must have _conn open and pass a transaction
        /// started on it, and must commit or roll back afterwards.
        /// </summary>
        public bool UpdateDepartment(DepartmentDetailsDBO department, MySqlTransaction transaction)
        {
            // Only active rows are updated, so an inactive or unknown id affects 0 rows and the
            // method returns false. ModifiedOn is written exactly as supplied, with no fallback to
            // the current time.
            var query = @"UPDATE departments 
                     SET name = @Name, 
                         location = @Location,
                         modified_by = @ModifiedBy, 
                         modified_on = @ModifiedOn 
                     WHERE id = @Id 
                       AND status = @Status;";

            int rowsAffected = _conn.Execute(query, new
            {
                Id = department.Id,
                Name = department.Name,
                Location = department.Location,
                ModifiedBy = department.ModifiedBy,
                ModifiedOn = department.ModifiedOn,
                Status = (int)RecordStatus.Active
            }, transaction);

            return rowsAffected > 0;
        }

        /// <summary>
        /// Marks every active site mapping of the department as inactive inside the caller's
        /// transaction, with the same connection precondition as UpdateDepartment. The affected row
        /// count is discarded.
        /// </summary>
        public void SoftDeleteDepartmentSiteMappings(int departmentId, 
            int modifiedBy, MySqlTransaction transaction)
        {
            var query = @"
        UPDATE department_sites
        SET status = @InactiveStatus,
            modified_by = @ModifiedBy,
            modified_on = UTC_TIMESTAMP()
        WHERE department_id = @DepartmentId
          AND status = @ActiveStatus;";

            var parameters = new
            {
                DepartmentId = departmentId,
                ModifiedBy = modifiedBy,
                InactiveStatus = (int)RecordStatus.Inactive,
                ActiveStatus = (int)RecordStatus.Active
            };

            _conn.Execute(query, parameters, transaction);
        }

        /// <summary>
        /// Inserts one department_sites row per site id and returns the total rows inserted. A null
        /// siteIds makes the LINQ Select throw; this overload has no guard, unlike the overload
        /// that takes departmentId.
        /// </summary>
        public int InsertDepartmentSiteMappings(DepartmentSiteDBO departmentSite, List<int> siteIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The modified fields are filled from the created values, so a new mapping starts
                // with identical created and modified data.
                var parameters = siteIds.Select(siteId => new
                {
                    DepartmentId = departmentSite.DepartmentId,
                    SiteId = siteId,
                    CreatedBy = departmentSite.CreatedBy,
                    CreatedOn = departmentSite.CreatedOn,
                    ModifiedBy = departmentSite.CreatedBy,
                    ModifiedOn = departmentSite.CreatedOn,
                    Status = (int)RecordStatus.Active
                });

                var query = @"INSERT INTO department_sites 
                         (department_id, site_id, created_by, created_on, modified_by, 
                         modified_on, status)
                         VALUES 
                         (@DepartmentId, @SiteId, @CreatedBy, @CreatedOn, @ModifiedBy, 
                         @ModifiedOn, @Status);";

                // Dapper runs the INSERT once per element of the parameter sequence and sums the
                // affected rows. Three site ids therefore give three executions and a return of 3.
                int rowsAffected = _conn.Execute(query, parameters);

                return rowsAffected;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same filter as GetDepartmentDetailsById, mapped into DepartmentDBO with explicit
        /// aliases.
        /// </summary>
        public DepartmentDBO GetDepartmentById(int departmentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
            SELECT 
                id AS Id,
                name AS Name,
                location AS Location,
                organisation_id AS OrganisationId,
                created_on AS CreatedOn,
                modified_on AS ModifiedOn,
                created_by AS CreatedBy,
                modified_by AS ModifiedBy,
                status AS Status
            FROM departments
            WHERE id = @DepartmentId
              AND status = @Status
            LIMIT 1;";

                return _conn.QueryFirstOrDefault<DepartmentDBO>(query, new
                {
                    DepartmentId = departmentId,
                    Status = (int)RecordStatus.Active
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the department's active site mappings with each site's name from
        /// incident_locations.
        /// </summary>
        public List<DepartmentSiteDetailsDBO> GetSitesByDepartmentId(int departmentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"SELECT ds.department_id AS DepartmentId,
                                ds.site_id AS SiteId,
                                il.location_name AS SiteName
                         FROM department_sites ds
                         INNER JOIN incident_locations il ON ds.site_id = il.id
                         WHERE ds.department_id = @DepartmentId AND ds.status = @Status
                               AND il.status = @Status AND il.is_active = @Status";
                return _conn.Query<DepartmentSiteDetailsDBO>(
                    query,
                    new
                    {
                        DepartmentId = departmentId,
                        Status = (int)RecordStatus.Active
                    }
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

      

        /// <summary>
        /// Returns one page of the organisation's active departments with per-department contractor
        /// and employee counts, plus the total number of departments that match the same filters
        /// regardless of paging. Two SQL strings are built side by side so that the count applies
        /// the same site and search conditions as the page query.
        /// </summary>
        public DepartmentListResult GetAllDepartments(int orgId, DepartmentFilterDTO filter)
        {
            bool isOpened = false;
            try
            {
                var mainQueryBuilder = new StringBuilder();
                var countQueryBuilder = new StringBuilder();

                // The joins multiply rows (each site mapping times each user membership), so the
                // counts use COUNT(DISTINCT user_id). A department with 3 sites and 2 employees
                // yields 6 joined rows, but NumberOfEmployees is 2.
                mainQueryBuilder.Append(@"
                SELECT 
                    d.id AS Id,
                    d.name AS Name,
                    d.location AS Location,
                    d.organisation_id AS OrganisationId,
                    d.created_on AS CreatedOn,
                    d.modified_on AS ModifiedOn,
                    d.created_by AS CreatedBy,
                    d.modified_by AS ModifiedBy,
                    d.status AS Status,
                    COUNT(DISTINCT CASE WHEN uo.user_type = @ContractorType 
                        THEN ud.user_id END) AS NumberOfContractors,
                    COUNT(DISTINCT CASE WHEN uo.user_type = @EmployeeType 
                        THEN ud.user_id END) AS NumberOfEmployees
                FROM departments d
                LEFT JOIN department_sites ds ON d.id = ds.department_id AND ds.status = @Status
                LEFT JOIN user_departments ud ON d.id = ud.department_id AND ud.status = @Status
                LEFT JOIN user_organisation uo ON ud.user_id = uo.user_id 
                    AND uo.organisation_id = @OrgId AND uo.status = @Status
                WHERE d.organisation_id = @OrgId AND d.status = @Status");

                // Simplified count query - counting distinct departments after joins
                countQueryBuilder.Append(@"
                SELECT d.id
                FROM departments d
                LEFT JOIN department_sites ds ON d.id = ds.department_id AND ds.status = @Status
                WHERE d.organisation_id = @OrgId AND d.status = @Status");

                // Because the site condition is placed in WHERE on the left-joined table,
                // departments with no active site mapping are excluded once any site id is given.
                // Dapper expands @SiteIds into one parameter per list element.
                if (filter.SiteId != null && filter.SiteId.Any())
                {
                    mainQueryBuilder.Append(" AND ds.site_id IN @SiteIds ");
                    countQueryBuilder.Append(" AND ds.site_id IN @SiteIds ");
                }

                // The same text is matched against the name and against both dates formatted as
                // two-digit day, abbreviated month name and four-digit year, so typing a month
                // abbreviation finds departments created or modified in that month.
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    mainQueryBuilder.Append(@"
                    AND (
                        d.name LIKE CONCAT('%', @SearchTerm, '%')
                        OR DATE_FORMAT(d.created_on, '%d-%b-%Y')
                            LIKE CONCAT('%', @SearchTerm, '%')
                        OR DATE_FORMAT(d.modified_on, '%d-%b-%Y') 
                                LIKE CONCAT('%', @SearchTerm, '%')
                    ) ");

                    countQueryBuilder.Append(@"
                    AND (
                        d.name LIKE CONCAT('%', @SearchTerm, '%')
                        OR DATE_FORMAT(d.created_on, '%d-%b-%Y') 
                                LIKE CONCAT('%', @SearchTerm, '%')
                        OR DATE_FORMAT(d.modified_on, '%d-%b-%Y') 
                            LIKE CONCAT('%', @SearchTerm, '%')
                    ) ");
                }

                // Grouping by d.id gives one row per department in both queries; the count query
                // then returns one id per matching department.
                mainQueryBuilder.Append(" GROUP BY d.id ");
                countQueryBuilder.Append(" GROUP BY d.id ");

                // SortingOrder[i] is read for every index of SortingColumn, so SortingOrder must
                // have at least as many entries as SortingColumn or an index error is thrown.
                if (filter.SortingColumn != null && filter.SortingOrder != null &&
                    filter.SortingColumn.Count > 0 && filter.SortingOrder.Count > 0)
                {
                    var orderClauses = new List<string>();
                    for (int i = 0; i < filter.SortingColumn.Count; i++)
                    {
                        // Client column names pass through a fixed mapping, and only its outputs
                        // reach the SQL text, never the raw input. Names it does not know map to
                        // an empty string and are skipped.
                        var dbColumn = ReturnDBColumnNameDepartments(
                                    filter.SortingColumn[i]);
                        // Only a case-insensitive "desc" gives DESC; null or any other value gives
                        // ASC.
                        var sortOrder = filter.SortingOrder[i]?.ToUpper() == "DESC"
                            ? "DESC" : "ASC";

                        if (!string.IsNullOrEmpty(dbColumn))
                        {
                            orderClauses.Add($"{dbColumn} {sortOrder}");
                        }
                    }

                    // If every requested column was unknown, no ORDER BY is added at all, and the
                    // default created_on DESC order is not applied either.
                    if (orderClauses.Any())
                    {
                        mainQueryBuilder.Append(" ORDER BY " + string.Join(", ", orderClauses));
                    }
                }
                else
                {
                    mainQueryBuilder.Append(" ORDER BY d.created_on DESC ");
                }

                // Paging is added only when both values are positive; otherwise every matching row
                // is returned.
                if (filter.PageNumber > 0 && filter.PageSize > 0)
                {
                    mainQueryBuilder.Append(" LIMIT @Offset, @PageSize");
                }

                // Offset is derived from the one-based page number: page 3 with size 10 gives (3 -
                // 1) * 10 = 20, so the query reads LIMIT 20, 10 and returns rows 21 to 30.
                var queryParams = new
                {
                    OrgId = orgId,
                    ContractorType = 1,
                    EmployeeType = 2,
                    Status = (int)RecordStatus.Active,
                    SiteIds = filter.SiteId?.ToList(),
                    SearchTerm = filter.SearchTerm,
                    Offset = (filter.PageNumber - 1) * filter.PageSize,
                    PageSize = filter.PageSize
                };

                isOpened = OpenConnection();

                // Both queries run on the same open connection with the same parameter object; the
                // count query does not reference @Offset or @PageSize, so paging does not reduce
                // the total.
                var departments = _conn.Query<DepartmentDBO>(
                    mainQueryBuilder.ToString(),
                    queryParams
                ).ToList();

                // Count query returns department IDs, then we count them
                var totalCount = _conn.Query<int>(
                    countQueryBuilder.ToString(),
                    queryParams
                ).Count();

                return new DepartmentListResult
                {
                    Department = departments,
                    TotalCount = totalCount
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps a client sort key, compared case-insensitively, to an SQL expression. A null key
        /// falls through to the empty string. The two count keys map to the SELECT aliases, which
        /// MySQL accepts in ORDER BY.
        /// </summary>
        private string ReturnDBColumnNameDepartments(string column)
        {
            return column?.ToLower() switch
            {
                "name" => "d.name",
                "location" => "d.location",
                "createdon" => "d.created_on",
                "modifiedon" => "d.modified_on",
                "numberofemployees" => "NumberOfEmployees",
                "numberofcontractors" => "NumberOfContractors",
                _ => string.Empty,
            };
        }
    

        /// <summary>
        /// Used before creating a department: it compares names case-insensitively among active
        /// departments of the same organisation, so "Stores" and "STORES" count as the same name.
        /// </summary>
        public bool IsDepartmentNameDuplicate(string departmentName, int orgId)
        {
            bool isOpened = false;
            try
            {
                var queryParams = new
                {
                    DepartmentName = departmentName,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var query = @"
                    SELECT COUNT(*) 
                    FROM departments 
                    WHERE LOWER(name) = LOWER(@DepartmentName)                      
                      AND organisation_id = @OrgId
                      AND status = @Status";

                var count = _conn.ExecuteScalar<int>(query, queryParams);
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a department and returns its new id.
        /// </summary>
        public int CreateDepartmentRecord(DepartmentDBO department)
        {
            bool isOpened = false;
            try
            {
                var queryParams = new
                {
                    Name = department.Name,
                    Location = department.Location,
                    OrganisationId = department.OrganisationId,
                    CreatedOn = department.CreatedOn != default(DateTime)
                     ? department.CreatedOn : DateTime.UtcNow,
                    ModifiedOn = department.ModifiedOn != default(DateTime)
                     ? department.ModifiedOn : DateTime.UtcNow,
                    CreatedBy = department.CreatedBy,
                    ModifiedBy = department.ModifiedBy,
                    Status = (int)department.Status
                };

                isOpened = OpenConnection();

                // The INSERT and SELECT LAST_INSERT_ID() are sent as one command, so ExecuteScalar
                // reads the id generated by this insert on this connection.
                var insertQuery = @"
            INSERT INTO departments 
                (name, location, organisation_id, created_on, modified_on, created_by, 
                modified_by, status) 
            VALUES 
                (@Name, @Location, @OrganisationId, @CreatedOn, @ModifiedOn, @CreatedBy, 
                @ModifiedBy, @Status); 
            SELECT LAST_INSERT_ID();";

                var insertedDepartmentId = _conn.ExecuteScalar<int>(
                    insertQuery,
                    queryParams
                );

                return insertedDepartmentId;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists every active department of the organisation. The Location column is not selected,
        /// so that property keeps its default value in the results.
        /// </summary>
        public async Task<List<DepartmentDBO>> GetDepartmentsByOrgIdAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
            SELECT 
                id AS Id, 
                name AS Name, 
                organisation_id AS OrganisationId, 
                created_on AS CreatedOn, 
                modified_on AS ModifiedOn, 
                created_by AS CreatedBy, 
                modified_by AS ModifiedBy, 
                status AS Status 
            FROM departments d
            WHERE organisation_id = @OrgId 
              AND status = @Status";

                var departments = await _conn.QueryAsync<DepartmentDBO>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }
                );

                return departments.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same listing, optionally narrowed to departments mapped to any of the given sites. A
        /// null or empty list leaves out the site condition and returns all of the organisation's
        /// active departments.
        /// </summary>
        public async Task<List<DepartmentDBO>> GetDepartmentsByOrgIdAsync(int orgId, List<int> siteId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = new StringBuilder(@"
            SELECT 
                d.id AS Id,
                d.name AS Name,
                d.organisation_id AS OrganisationId,
                d.created_on AS CreatedOn,
                d.modified_on AS ModifiedOn,
                d.created_by AS CreatedBy,
                d.modified_by AS ModifiedBy,
                d.status AS Status
            FROM departments d
            LEFT JOIN department_sites ds ON d.id = ds.department_id AND ds.status = @Status
            WHERE d.organisation_id = @OrgId AND d.status = @Status");
                if (siteId != null && siteId.Any())
                {
                    query.Append(" AND ds.site_id IN @SiteId");
                }

                // GROUP BY d.id collapses the left-join duplicates: without it, a department with
                // three active site mappings would appear three times.
                query.Append(" GROUP BY d.id");
                var departments = await _conn.QueryAsync<DepartmentDBO>(
                    query.ToString(),
                    new
                    {
                        OrgId = orgId,
                        SiteId = siteId,
                        Status = (int)RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                return departments.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the departments that a user belongs to in the organisation. The status and
        /// organisation conditions apply to the user_departments row; the department row's own
        /// status is only returned in the Status property.
        /// </summary>
        public List<DepartmentDBO> GetUserDepartments(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
            SELECT 
                d.id AS Id, 
                d.name AS Name, 
                d.organisation_id AS OrganisationId, 
                d.created_on AS CreatedOn, 
                d.modified_on AS ModifiedOn, 
                d.created_by AS CreatedBy, 
                d.modified_by AS ModifiedBy, 
                d.status AS Status
            FROM departments d
            INNER JOIN user_departments ud ON d.id = ud.department_id
            WHERE ud.user_id = @UserId 
              AND ud.status = @Status
              AND ud.organisation_id = @OrgId";

                var departments = _conn.Query<DepartmentDBO>(
                    query,
                    new
                    {
                        UserId = userId,
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }
                );

                return departments.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Bulk-inserts active site mappings and returns the number of rows written. A null or
        /// empty list returns 0 before any connection is opened.
        /// </summary>
        public int InsertDepartmentSiteMappings(int departmentId,
            List<int> siteIds, int createdBy)
        {
            if (siteIds == null || !siteIds.Any())
            {
                return 0;
            }

            bool isOpened = false;
            // Captured once, so every inserted row gets the same created and modified time.
            DateTime currentTime = DateTime.UtcNow;

            try
            {
                isOpened = OpenConnection();

                // The list is materialised so Dapper runs the INSERT once per site id; createdBy
                // fills both created_by and modified_by.
                var parameters = siteIds.Select(siteId => new
                {
                    DepartmentId = departmentId,
                    SiteId = siteId,
                    CurrentTime = currentTime,
                    CreatedBy = createdBy,
                    Status = (int)RecordStatus.Active
                }).ToList();

                const string query = @"
            INSERT INTO department_sites 
                (department_id, site_id, created_on, modified_on, created_by, modified_by, status)
            VALUES 
                (@DepartmentId, @SiteId, @CurrentTime, @CurrentTime, @CreatedBy, @CreatedBy, 
                @Status);";

                int rowsAffected = _conn.Execute(query, parameters);
                return rowsAffected;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of the organisation's sites whose status and is_active both equal the
        /// active value. This method makes no OpenConnection or CloseConnection call.
        /// </summary>
        public List<int> GetActiveSitesByOrganisationId(int organisationId)
        {
            Dictionary<string, object> queryParams = new Dictionary<string, object>
            {
                { "@OrganisationId", organisationId },
                { "@Status", RecordStatus.Active }
            };

            string query = @"SELECT id FROM incident_locations 
                             WHERE organisation_id = @OrganisationId 
                             AND status = @Status AND is_active = @Status";

            return _conn.Query<int>(query, queryParams).ToList();
        }

        /// <summary>
        /// Returns the active comment history of one department, newest first.
        /// </summary>
        public List<DepartmentHistoryDBO> GetDepartmentHistoryByEntityId(int departmentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT 
                        dh.id AS Id,
                        dh.entity_id AS EntityId,
                        dh.entity_type AS EntityType,
                        dh.comments AS Comments,
                        dh.created_on AS CreatedOn,
                        dh.modified_on AS ModifiedOn,
                        dh.created_by AS CreatedBy,
                        dh.modified_by AS ModifiedBy,
                        dh.status AS Status,
                        dh.commented_by AS CommentedBy,
                        u.display_name AS CommentedByDisplayName,
                        u.photo AS CreatedByPicture
                    FROM department_history dh
                    LEFT JOIN users u ON dh.commented_by = u.id AND u.status = @Status
                    WHERE dh.entity_id = @DepartmentId AND dh.entity_type = @EntityType AND dh.status = @Status
                    ORDER BY dh.created_on DESC";

                // EntityType is the enum member name as text, which is the same value
                // SoftDeleteDepartmentHistoryByDeptId writes as the literal 'Department'.
                return _conn.Query<DepartmentHistoryDBO>(query, new
                {
                    DepartmentId = departmentId,
                    EntityType = DepartmentEntityType.Department.ToString(),
                    Status = RecordStatus.Active
                }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts a history entry and returns its generated id. Dapper takes each @-parameter from
        /// the property of departmentHistory with the same name, so that object must carry all nine
        /// values.
        /// </summary>
        public async Task<int> InsertDepartmentHistoryAsync(DepartmentHistoryDBO departmentHistory)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string query = @"INSERT INTO department_history 
                            (entity_id, entity_type, comments, commented_by, created_by, 
                            modified_by, created_on, modified_on, status) 
                         VALUES 
                            (@EntityId, @EntityType, @Comments, @CommentedBy, @CreatedBy, 
                            @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);
                         SELECT LAST_INSERT_ID();";

                return await _conn.ExecuteScalarAsync<int>(query, departmentHistory);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds a display string of site names for the given ids, sorted alphabetically and
        /// joined with ", ". Ids 4 and 9 naming "North" and "East" give "East, North". Ids that are
        /// inactive or belong to another organisation are dropped without notice, and a null or
        /// empty list returns an empty string without querying.
        /// </summary>
        public string GetSiteNames(int organisationId, List<int> siteIds)
        {
            if (siteIds == null || !siteIds.Any())
            {
                return "";
            }

            bool isOpened = false;
            try
            {
                var queryParams = new
                {
                    SiteIds = siteIds,
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                var sql = @"SELECT location_name 
                 FROM incident_locations 
                 WHERE id IN @SiteIds
                     AND organisation_id = @OrganisationId
                     AND is_active = @Status
                     AND status = @Status
                 ORDER BY location_name";
                var siteNames = _conn.Query<string>(sql, queryParams);
                return string.Join(", ", siteNames);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks all history rows of the department inactive. It returns true when at least one row
        /// was affected, so a department with no history returns false.
        /// </summary>
        public async Task<bool> SoftDeleteDepartmentHistoryByDeptId(int deptId)
        {
            bool isOpened = false;
            try
            {
                const string deleteHistorySql = @"UPDATE department_history
                         SET status = @InactiveStatus
                         WHERE entity_id = @DeptId AND entity_type = 'Department'";

                var historyParameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    DeptId = deptId
                };

                int rowsAffected = await _conn.ExecuteAsync(deleteHistorySql, historyParameters);
                return rowsAffected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Marks the department inactive. Matching on both organisation and id means an id from
        /// another organisation affects nothing and returns false.
        /// </summary>
        public async Task<bool> SoftDeleteDepartmentById(int orgId, int deptId)
        {
            bool isOpened = false;
            try
            {
                const string deleteSql = @"UPDATE departments
                         SET status = @InactiveStatus
                         WHERE organisation_id = @OrgId AND id = @DeptId";

                var parameters = new
                {
                    OrgId = orgId,
                    InactiveStatus = RecordStatus.Inactive,
                    DeptId = deptId
                };
                int rowsAffected = await _conn.ExecuteAsync(deleteSql, parameters);
                return rowsAffected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks every user membership of the department inactive, whatever organisation the
        /// membership row records. The result is true only if at least one row was affected.
        /// </summary>
        public async Task<bool> SoftDeleteUserDepartmentsByDeptId(int deptId)
        {
            bool isOpened = false;
            try
            {
                const string deleteSql = @"UPDATE user_departments
                         SET status = @InactiveStatus
                         WHERE department_id = @DeptId";

                var parameters = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    DeptId = deptId
                };
                int rowsAffected = await _conn.ExecuteAsync(deleteSql, parameters);
                return rowsAffected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reports whether any active record in seven other tables still points at this department.
        /// Callers can use it to decide whether a department may be removed.
        /// </summary>
        public async Task<bool> CheckDepartmentHasAssociatedDataAsync(int orgId, int deptId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The CASE checks its EXISTS tests in order and stops at the first table that has
                // a row, so the query returns exactly one value, 1 or 0.
                const string checkSql = @"
                                SELECT 
                                    CASE 
                                        WHEN EXISTS (SELECT 1 FROM incidents WHERE organisation_id = @OrgId AND department_id = @DeptId AND status = 1) THEN 1
                                        WHEN EXISTS (SELECT 1 FROM work_permits WHERE organisation_id = @OrgId AND department_id = @DeptId AND status = 1) THEN 1
                                        WHEN EXISTS (SELECT 1 FROM incident_management_incidents WHERE organisation_id = @OrgId AND department_id = @DeptId AND status = 1) THEN 1
                                        WHEN EXISTS (SELECT 1 FROM safety_kaizen_requests WHERE organisation_id = @OrgId AND department_id = @DeptId AND status = 1) THEN 1
                                        WHEN EXISTS (SELECT 1 FROM health_requests WHERE organisation_id = @OrgId AND department_id = @DeptId AND status = 1) THEN 1
                                        WHEN EXISTS (SELECT 1 FROM moc_requests WHERE organisation_id = @OrgId AND department_id = @DeptId AND status = 1) THEN 1
                                        WHEN EXISTS (SELECT 1 FROM pssr_requests WHERE organisation_id = @OrgId AND department_id = @DeptId AND status = 1) THEN 1
                                        ELSE 0
                                    END AS HasData;";

                var parameters = new
                {
                    OrgId = orgId,
                    DeptId = deptId
                };

                int result = await _conn.ExecuteScalarAsync<int>(checkSql, parameters);
                return result == 1;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the ids of the user's active department memberships in the organisation,
        /// without reading the departments table.
        /// </summary>
        public List<int> GetDepartmentIdsByUserId(int userId, int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT department_id 
                    FROM user_departments 
                    WHERE user_id = @UserId AND organisation_id = @OrgId AND status = @Status;";

                return _conn.Query<int>(query, new
                {
                    UserId = userId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active                    
                }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
