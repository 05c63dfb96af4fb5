/*
 * Reads default PWA course batches, training need identification (TNI) progress and per-site
 * training metrics for an organisation, using Dapper over the shared _conn connection. Each public
 * method passes the flag returned by OpenConnection to CloseConnection in a finally block, so the
 * connection is released even when a query throws. The visitor lookups fix user_type to the name
 * of UserType.Visitor and every status filter to RecordStatus.Active. The TNI progress query is
 * assembled piece by piece from the filter, and with paging it reads the rows and a MySQL
 * FOUND_ROWS total as two result sets from one batch.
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
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// Gets all default course batches for a specific visitor user type.
        /// </summary>
        /// <param name="orgId">Organisation ID (filter)</param>
        /// <param name="siteId">Site ID (filter)</param>
        /// <returns>List of default course batches</returns>
        public async Task<List<PwaDefaultCourseBatchDBO>> GetDefaultCourseBatchesForVisitorAsync(int orgId, int siteId)
        {
            // isOpened starts false so that CloseConnection in the finally block gets a defined
            // value even if OpenConnection throws before assigning it.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT
                        id AS Id,
                        org_id AS OrgId,
                        site_id AS SiteId,
                        course_id AS CourseId,
                        training_batch_id AS TrainingBatchId,
                        user_type AS UserType,
                        role_id AS RoleId,
                        status AS Status,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy
                    FROM pwa_default_courses
                    WHERE org_id = @OrgId
                      AND site_id = @SiteId
                      AND user_type = @UserType
                      AND status = @Status
                    ORDER BY created_on ASC";

                // UserType is bound as the enum's name text, while Status is bound as its integer
                // value. Rows come back oldest first by created_on.
                var result = await _conn.QueryAsync<PwaDefaultCourseBatchDBO>(query,
                    new
                    {
                        OrgId = orgId,
                        SiteId = siteId,
                        UserType = UserType.Visitor.ToString(),
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                // Dapper yields an empty sequence when nothing matches, so callers get an empty
                // list rather than null.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets the latest course batch for a user from visitor default courses.
        /// Checks batch_participants for a matching user, ordered by batch participant ID descending.
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="orgId">Organisation ID (filter)</param>
        /// <param name="siteId">Site ID (filter)</param>
        /// <returns>Course and batch details, or null if no batch found</returns>
        public async Task<VisitorLatestBatchDbo> GetLatestDefaultBatchForUserAsync(int userId, int orgId, int siteId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The inner join keeps only default visitor batches in which this user has an
                // active participant row, and the one @Status value applies to both tables. ORDER
                // BY bp.id DESC with LIMIT 1 picks the participant row with the highest id, so the
                // batch joined most recently wins.
                var query = @"
                    SELECT
                        pdc.course_id AS CourseId,
                        pdc.training_batch_id AS BatchId
                    FROM pwa_default_courses pdc
                    INNER JOIN batch_participants bp
                        ON bp.batch_id = pdc.training_batch_id
                        AND bp.user_id = @UserId
                        AND bp.status = @Status
                    WHERE pdc.org_id = @OrgId
                      AND pdc.site_id = @SiteId
                      AND pdc.user_type = @UserType
                      AND pdc.status = @Status
                    ORDER BY bp.id DESC
                    LIMIT 1";

                // QueryFirstOrDefaultAsync returns null when the join finds no row, which is the
                // null result described in the summary.
                var result = await _conn.QueryFirstOrDefaultAsync<VisitorLatestBatchDbo>(query,
                    new
                    {
                        UserId = userId,
                        OrgId = orgId,
                        SiteId = siteId,
                        UserType = UserType.Visitor.ToString(),
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Like the visitor lookup, but it also filters by a set of role ids and by the given user
        /// type.
        /// </summary>
        public async Task<List<PwaDefaultCourseBatchDBO>> GetDefaultCourseBatchesForPwa(
      int orgId,
      int siteId,
      List<int> roleIds,
      UserType? userType)
        {
            // A null or empty role list returns an empty list at once, without opening a
            // connection or running the IN query.
            if (roleIds == null || !roleIds.Any())
            {
                return new List<PwaDefaultCourseBatchDBO>();
            }
            bool isOpened = false;
            try
            {
                string query = @"
                                SELECT 
                                    id AS Id,
                                    org_id AS OrgId,
                                    site_id AS SiteId,
                                    course_id AS CourseId,
                                    training_batch_id AS TrainingBatchId,
                                    user_type AS UserType,
                                    role_id AS RoleId,
                                    status AS Status,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy
                                FROM pwa_default_courses
                                WHERE org_id = @OrgId
                                    AND site_id = @SiteId
                                    AND role_id IN @RoleIds
                                    AND user_type = @UserType
                                    AND status = @Status
                                ORDER BY created_on ASC";

                isOpened = OpenConnection();
                // userType is nullable and is bound through ToString, so it is compared as text
                // against user_type.
                var parms = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    RoleIds = roleIds,
                    UserType = userType.ToString(),
                    Status = (int)RecordStatus.Active
                };
                // Dapper expands the RoleIds list into the IN clause, one parameter per element.
                var result = await _conn.QueryAsync<PwaDefaultCourseBatchDBO>(query, parms);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one row per TNI and course pair with its role names, assigned and completed
        /// counts, and a total count; paging is used when PageNumber or PageLimit is above zero.
        /// </summary>
        public async Task<GetAllTNIProgressResponseDTO> GetTNIProgressAsync(TniProgressFilters filter, int orgId)
        {
            bool isOpened = false;
            // result starts with an empty list and a zero count.
            GetAllTNIProgressResponseDTO result = new GetAllTNIProgressResponseDTO()
            {
                TNIProgress = new List<TNIProgressResponseDTO>(),
                TotalRecordCount = 0
            };
            try
            {
                StringBuilder queryBuilder = new StringBuilder();

                // MySQL-only optimization: Use SQL_CALC_FOUND_ROWS for pagination count
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // The count this produces is read back by the SELECT FOUND_ROWS() statement
                    // appended later in the same batch, and it ignores the LIMIT clause.
                    queryBuilder.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    queryBuilder.Append("SELECT ");
                }

                // RoleNames joins the distinct names of the TNI's roles, sorted and separated by a
                // comma and a space. AssignedCount is a correlated subquery that counts distinct
                // active participants across all active batches of the TNI, whatever their course,
                // so every course row of one TNI shows the same figure. CompletedCount counts,
                // within this course's batches of the TNI, the distinct users marked Completed who
                // also hold one of the TNI's roles in the same organisation.
                queryBuilder.Append(@"
                                tni.uid AS Uid,
                                tni.name AS Name,
                                tni.created_on AS CreatedOn,
                                tni.modified_on AS ModifiedOn,
                                GROUP_CONCAT(DISTINCT r.name ORDER BY r.name SEPARATOR ', ') AS RoleNames,
                                c.course_name AS CourseName,
                                (
                                    SELECT COUNT(DISTINCT bp2.user_id)
                                    FROM course_batches cb2
                                    JOIN batch_participants bp2
                                        ON bp2.batch_id = cb2.id
                                       AND bp2.status = @Status
                                    WHERE cb2.training_need_identification_id = tni.id
                                      AND cb2.status = @Status
                                ) AS AssignedCount,
                                COUNT(DISTINCT CASE WHEN bp.participant_course_status = 'Completed' THEN bp.user_id END) AS CompletedCount
                            FROM training_need_identification AS tni
                            JOIN training_need_identification_roles AS tir 
                                  ON tir.training_need_identification_id = tni.id 
                                 AND tir.status = @Status
                            JOIN mimeto_roles AS r 
                                  ON r.id = tir.mimeto_role_id
                            JOIN user_mimeto_role AS uar 
                                  ON uar.mimeto_role_id = r.id 
                                 AND uar.org_id = tni.organisation_id
                            JOIN training_need_identification_courses AS tc 
                                  ON tc.training_need_identification_id = tni.id 
                                 AND tc.status = @Status
                            JOIN courses AS c 
                                  ON c.id = tc.course_id 
                                 AND c.status = @Status
                            LEFT JOIN course_batches AS cb 
                                  ON cb.course_id = c.id 
                                 AND cb.training_need_identification_id = tni.id 
                                 AND cb.status = @Status
                            LEFT JOIN batch_participants AS bp 
                                  ON bp.batch_id = cb.id 
                                 AND bp.user_id = uar.user_id 
                                 AND bp.status = @Status
                            WHERE tni.organisation_id = @OrgId
                              AND tni.status = @Status");

                // Filters
                if (filter.TniIds != null && filter.TniIds.Any())
                {
                    // Dapper expands TniIds into the IN list.
                    queryBuilder.Append(" AND tni.id IN @TniIds");
                }
                if (filter.RoleIds != null && filter.RoleIds.Any())
                {
                    // The role filter uses EXISTS instead of narrowing the joined tir rows, so a
                    // TNI that matches still lists all of its active roles in RoleNames.
                    queryBuilder.Append(@"
                                    AND EXISTS (
                                        SELECT 1 
                                        FROM training_need_identification_roles tir
                                        WHERE tir.training_need_identification_id = tni.id
                                          AND tir.mimeto_role_id IN @RoleIds
                                          AND tir.status = @Status
                                    )");
                }
                if (filter.CourseIds != null && filter.CourseIds.Any())
                {
                    // This filters the joined course rows, so only groups for the chosen courses
                    // remain.
                    queryBuilder.Append(" AND c.id IN @CourseIds");
                }
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    // The search term matches as a substring of the uid, the name, the course
                    // name, either date formatted as two-digit day, abbreviated month name and
                    // four-digit year joined by hyphens, or the name of any active role of the
                    // TNI. The one @SearchTerm parameter is reused in every LIKE.
                    queryBuilder.Append(@" AND (
                        tni.uid LIKE CONCAT('%', @SearchTerm, '%')
                        OR tni.name LIKE CONCAT('%', @SearchTerm, '%')
                        OR c.course_name LIKE CONCAT('%', @SearchTerm, '%')
                        OR DATE_FORMAT(tni.created_on, '%d-%b-%Y')
                        LIKE CONCAT('%', @SearchTerm, '%')
                        OR DATE_FORMAT(tni.modified_on, '%d-%b-%Y')
                        LIKE CONCAT('%', @SearchTerm, '%')
                        OR EXISTS (
                            SELECT 1
                            FROM training_need_identification_roles tir3
                            JOIN mimeto_roles r2 ON r2.id = tir3.mimeto_role_id
                            WHERE tir3.training_need_identification_id = tni.id
                                AND tir3.status = @Status
                                AND r2.name LIKE CONCAT('%', @SearchTerm, '%')
                        )
                    )");
                }

                // Grouping
                queryBuilder.Append(" GROUP BY tni.id, c.id");

                // Sorting
                List<string> orderByParts = new List<string>();
                // The loop runs over SortingOrder and indexes SortingColumn with the same i, so
                // SortingColumn needs at least as many entries as SortingOrder.
                if (filter.SortingColumn != null && filter.SortingOrder != null && filter.SortingOrder.Count > 0)
                {
                    for (int i = 0; i < filter.SortingOrder.Count; i++)
                    {
                        string columnName = ReturnTniProgressDBColumnName(filter.SortingColumn[i]);
                        // Only ASC or DESC reach the SQL, and any other text becomes ASC. The
                        // column also comes from a fixed mapping, which is what allows both to be
                        // concatenated into ORDER BY.
                        string sortOrder = filter.SortingOrder[i].ToUpper();
                        if (sortOrder != "ASC" && sortOrder != "DESC")
                            sortOrder = "ASC";

                        // A key that does not map is skipped. For example, columns ["Name", "Foo"]
                        // with orders ["desc", "asc"] give "ORDER BY tni.name DESC".
                        if (!string.IsNullOrWhiteSpace(columnName))
                        {
                            orderByParts.Add($"{columnName} {sortOrder}");
                        }
                    }
                }

                if (orderByParts.Count > 0)
                {
                    queryBuilder.Append(" ORDER BY " + string.Join(", ", orderByParts));
                }
                else
                {
                    // Without any usable sort keys, rows are ordered newest TNI first.
                    queryBuilder.Append(" ORDER BY tni.created_on DESC");
                }

                // Pagination (MySQL-only with LIMIT)
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // MySQL reads LIMIT as offset, count, so PageNumber is the number of rows to
                    // skip, not a page index. PageNumber 20 with PageLimit 10 returns rows 21 to
                    // 30 of the full result.
                    queryBuilder.Append(" LIMIT @PageNumber, @PageLimit;");
                    // This second statement returns the total that SQL_CALC_FOUND_ROWS recorded,
                    // as its own one-row result set.
                    queryBuilder.Append(" SELECT FOUND_ROWS();");
                }

                // Parameters
                var queryParameters = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    PageNumber = filter.PageNumber,
                    PageLimit = filter.PageLimit,
                    SearchTerm = filter.SearchTerm,
                    TniIds = filter.TniIds,
                    RoleIds = filter.RoleIds,
                    CourseIds = filter.CourseIds
                };

                // The connection is opened only after the SQL and parameters are built.
                isOpened = OpenConnection();

                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // Execute main query + FOUND_ROWS()
                    SqlMapper.GridReader multiResult = await _conn.QueryMultipleAsync(
                        queryBuilder.ToString(), queryParameters);

                    // The result sets must be read in the order they were produced: first the
                    // rows, then the count. Single expects exactly one count row.
                    result.TNIProgress = multiResult.Read<TNIProgressResponseDTO>(true).ToList();
                    result.TotalRecordCount = multiResult.Read<int>(true).Single();
                }
                else
                {
                    // Without pagination, just execute main query
                    result.TNIProgress = _conn.Query<TNIProgressResponseDTO>(
                        queryBuilder.ToString(), queryParameters, buffered: true).ToList();
                    // Without paging, all rows are returned, so the total equals the number of
                    // rows read.
                    result.TotalRecordCount = result.TNIProgress.Count;
                }

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs the main training query and the eight-hour query with the same parameters, one
        /// after the other on one connection. It builds the dictionary from the first query, adds
        /// the counts from the second, and then fills in any requested site ids still missing.
        /// </summary>
        public async Task<Dictionary<int, TrainingMetric>> GetTrainingMetricsBySite(
    int orgId,
    List<int> siteIds,
    MonthlyReportPeriods periods)
        {
            bool isOpened = false;
            try
            {
                // YearStart and YearEnd from periods bound the queries, and SiteIds is passed as a
                // list for the queries to expand.
                var parms = new
                {
                    OrgId = orgId,
                    ActiveStatus = 1,
                    SiteIds = siteIds,
                    YearStart = periods.YearStart,
                    YearEnd = periods.YearEnd
                };

                isOpened = OpenConnection();

                var results = await _conn.QueryAsync<dynamic>(
                    TrainingMainQuery,
                    parms).ConfigureAwait(false);

                var eightHourResults = await _conn.QueryAsync<dynamic>(
                    Training8HrsQuery,
                    parms).ConfigureAwait(false);

                // The order matters: MergeEightHourCounts works on the dictionary built from the
                // main results, and EnsureAllSitesPresent runs last so that every id in siteIds
                // ends up in the returned dictionary.
                var metrics = BuildMetricsFromMain(results);
                MergeEightHourCounts(metrics, eightHourResults);
                EnsureAllSitesPresent(metrics, siteIds);

                return metrics;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps a sort key (a result property of the TNI progress list) to its column or select
        /// alias. An unknown key returns null and is skipped by the caller.
        /// </summary>
        private string ReturnTniProgressDBColumnName(string sortColumn)
        {
            // Matching trims the key and is case-sensitive, and a null key falls to the default.
            // The RoleNames, AssignedCount and CompletedCount entries return select aliases, which
            // MySQL accepts in ORDER BY.
            switch (sortColumn?.Trim())
            {
                case "Uid": return "tni.uid";
                case "Name": return "tni.name";
                case "CreatedOn": return "tni.created_on";
                case "ModifiedOn": return "tni.modified_on";
                case "RoleNames": return "RoleNames";
                case "CourseName": return "c.course_name";
                case "AssignedCount": return "AssignedCount";
                case "CompletedCount": return "CompletedCount";
                default: return null;
            }
        }
    }
}
