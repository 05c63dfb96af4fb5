/*
 * Reads and writes work permit data with Dapper and MySQL-style SQL over the shared _conn: closure
 * checks stored as JSON, categories and their job-type links, status lookups, extensions, history
 * rows, approvers and dashboard counts. Most methods take the flag returned by OpenConnection and
 * hand it to CloseConnection in a finally block, so that step runs even when a query or JSON parse
 * throws. The extension update, the two extension reads and the two job-type writers call no
 * OpenConnection and use _conn as the caller left it. The writers run inside the caller's
 * transaction. Many queries pass RecordStatus.Active to keep only live rows, and list parameters
 * are expanded by Dapper into IN lists.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class WorkPermitRepo : BaseRepo
    {
        /// <summary>
        /// Returns every closure check of the permit as one flat list of JSON tokens. Each
        /// work_permit_checks row for the permit holds a JSON array. Rows with a null or empty
        /// string are skipped, and the rest are parsed and concatenated, so rows holding arrays of
        /// 2 and 3 checks give a list of 5. No rows gives an empty list. The query has no ORDER BY,
        /// so the order between rows is whatever the database returns. JArray.Parse throws on a
        /// value that is not a JSON array, including a whitespace-only string, which the filter
        /// lets through.
        /// </summary>
        public async Task<List<JToken>> GetClosureChecksByWorkPermitId(int workPermitId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Query the raw strings
                var rawChecks = (await _conn.QueryAsync<string>(@"
                SELECT 
                closure_checks
                FROM work_permit_checks
                WHERE work_permit_id = @workPermitId;",
                    new { workPermitId }
                )).ToList();

                // Parse each JSON string into JArray and flatten
                var checkList = rawChecks
                    .Where(x => !string.IsNullOrEmpty(x)) // avoid null/empty
                    .SelectMany(x => JArray.Parse(x))     // parse and flatten
                    .ToList();

                return checkList;
            }
            finally
            {
                // Runs both on success and when the query or parse throws; isOpened is still false
                // if OpenConnection itself throws.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds the organisation's active category whose name equals categoryType and whose
        /// created_source is 'System', so a category created any other way with the same name is
        /// not returned. When several rows match, the first row the database yields is used; none
        /// gives null.
        /// </summary>
        public async Task<WorkPermitCategoryDBO?> GetWorkPermitCategoryByType(int orgId, string categoryType)
        {
            bool isOpened = false;
            try
            {
                // RecordStatus.Active is passed as the enum; Dapper binds its underlying integer
                // value.
                var param = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active,
                    CategoryName = categoryType
                };
                isOpened = OpenConnection();
                var result = await _conn.QueryFirstOrDefaultAsync<WorkPermitCategoryDBO>(
                    @"SELECT id AS Id, category_name AS CategoryName, 
                                organisation_id AS OrganisationId, 
                                configuration AS ConfigurationJson, status AS Status,
                                created_by AS CreatedBy, created_on AS CreatedOn,
                                modified_by AS ModifiedBy, modified_on AS ModifiedOn, short_code AS ShortCode
                                FROM work_permit_categories
                                WHERE organisation_id = @OrgId 
                                AND status = @Status
                                AND category_name = @CategoryName
                                AND created_source = 'System'",
                    param                    
                );
                // The configuration JSON goes into ClosureConfiguration here, whereas
                // GetWorkPermitCategoryById fills Configuration. A null or blank string leaves it
                // unset, and malformed JSON makes JToken.Parse throw.
                if (result != null && !string.IsNullOrWhiteSpace(result.ConfigurationJson))
                {
                    result.ClosureConfiguration = JToken.Parse(result.ConfigurationJson);
                }

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps status names to the ids of the organisation's active statuses with those names. A
        /// name with no active row adds nothing and a name with several active rows adds each id,
        /// so the result can be shorter or longer than statusNames and is not in input order.
        /// </summary>
        public async Task<IList<int>> GetWorkPermitStatusIdsAsync(
                            int orgId,
                            IEnumerable<string> statusNames)
        {
            bool isOpened = false;
            try
            {
                const string sql = @"
                                      SELECT id
                                      FROM work_permit_statuses
                                      WHERE organisation_id = @OrgId
                                        AND status = @Status
                                        AND name IN @StatusNames;";

                // ToList enumerates statusNames once so Dapper gets a concrete list to expand into
                // the IN list; an empty list matches no rows and gives an empty result.
                var parameters = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    StatusNames = statusNames.ToList()
                };
                isOpened = OpenConnection();
                // QueryAsync with a collection param will automatically use IN clause
                var rows = await _conn.QueryAsync<int>(sql, parameters);
                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }        

        /// <summary>
        /// Returns one row of counts for the organisation's active permits at status position 2
        /// that have siteId either as company or as site, start within the filter's day range and
        /// sit on an active location.
        /// </summary>
        public async Task<PermitToWorkDashboardCountsDTO> GetDashboardPermitToWorkCounts(int orgId,int siteId, DashboardCountFilters filter)
        {
            bool isOpened = false;
            try
            {
                // The start is cut to midnight, and the end becomes the following midnight as an
                // exclusive bound, so every permit starting on the end day is counted. With a null
                // filter or a null date, the comparison is with NULL and no permit is counted.
                var parameters = new
                {
                    OrgId = orgId,
                    HiderSiteId = siteId,
                    Status = RecordStatus.Active,
                    StartDate = filter?.StartDate?.Date,
                    EndDate = filter?.EndDate?.Date.AddDays(1),
                    SiteId = filter?.SiteId,
                };

                // Because the WHERE clause keeps only position 2, TotalActivePermit always equals
                // TotalHiderPtws. TotalExpiredPermits counts a permit whose state is Active or
                // Pending when its own end date has passed, or when at least one of its active
                // extensions has already ended, whatever its other extensions say. COUNT gives 0
                // on no rows, while each SUM gives NULL.
                string sql = @"
                                SELECT 
                                    COUNT(*) AS TotalHiderPtws,
                                    SUM(CASE WHEN s.position = 2 THEN 1 ELSE 0 END) AS TotalActivePermit,
                                    SUM(
                                        CASE 
                                          WHEN s.state IN ('Active', 'Pending')
                                           AND (
                                                wp.end_date < UTC_TIMESTAMP()   -- expired
                                                OR EXISTS (
                                                    SELECT 1 
                                                    FROM work_permit_extensions wpe
                                                    WHERE wpe.work_permit_id = wp.id
                                                      AND wpe.status = @Status
                                                      AND wpe.end_date < UTC_TIMESTAMP()  -- expired extension
                                                )
                                           )
                                          THEN 1 ELSE 0 END
                                    ) AS TotalExpiredPermits
                                FROM work_permits wp
                                INNER JOIN work_permit_statuses s ON wp.work_permit_status_id = s.id AND s.organisation_id = wp.organisation_id
                                INNER JOIN incident_locations il ON il.id = wp.site_id AND il.status = @Status
                                WHERE wp.organisation_id = @OrgId
                                  AND (wp.company_id = @HiderSiteId OR wp.site_id = @HiderSiteId )
                                  AND s.position IN (2)
                                  AND wp.status = @Status
                                  AND wp.start_date >= @StartDate AND wp.start_date < @EndDate
                                ";

                // The optional site list narrows the result further. It is appended only when
                // non-empty, because an empty list expanded into IN would match nothing; a null or
                // empty list leaves all of siteId's permits in.
                if (filter?.SiteId != null && filter.SiteId.Count > 0)
                {
                    sql += " AND wp.site_id IN @SiteId";
                }

                isOpened = OpenConnection();
                var result = await _conn.QueryFirstOrDefaultAsync<PermitToWorkDashboardCountsDTO>(sql, parameters);

                // An aggregate without GROUP BY returns one row even when nothing matches, so the
                // fallback object is used only when no row comes back at all.
                return result ?? new PermitToWorkDashboardCountsDTO();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts the organisation's active permits whose status id is in liveStatusIds and,
        /// separately, in pendingStatusIds. A permit whose status id is in both lists adds to both
        /// totals, and an empty list adds to neither.
        /// </summary>
        public async Task<PtwStatusCountsResponseDTO> GetPtwStatusCounts(int orgId, PermitToWorkStatusCounts filter, IList<int> liveStatusIds, IList<int> pendingStatusIds)
        {
            bool isOpened = false;
            try
            {
                // The LEFT JOINs add no columns, and a permit without a matching status or site
                // row is still kept with nulls, so they do not remove permits from the counts.
                var sb = new StringBuilder(@"
                                            SELECT
                                                SUM(CASE WHEN wp.work_permit_status_id IN @LiveStatuses THEN 1 ELSE 0 END) AS TotalLivePtwsCount,
                                                SUM(CASE WHEN wp.work_permit_status_id IN @PendingStatuses THEN 1 ELSE 0 END) AS TotalPendingPtwsCount
                                            FROM work_permits wp
                                            LEFT JOIN work_permit_statuses s 
                                                ON wp.work_permit_status_id = s.id 
                                               AND s.organisation_id = wp.organisation_id
                                            LEFT JOIN incident_locations il 
                                                ON il.id = wp.site_id 
                                               AND il.status = @Status
                                            WHERE wp.organisation_id = @OrganisationId
                                              AND wp.status = @Status");

                // Unlike the dashboard methods, the dates are used as given and BETWEEN includes
                // both ends, so a ToDate at midnight of the last day keeps only the permits of
                // that day that start exactly at midnight. With either date missing, no date limit
                // is applied at all.
                if (filter.FromDate.HasValue && filter.ToDate.HasValue)
                {
                    sb.Append(" AND wp.start_date BETWEEN @FromDate AND @ToDate ");
                }

                // Appended only for a non-empty list; otherwise permits at every site are counted.
                if (filter.SiteId != null && filter.SiteId.Count > 0)
                {
                    sb.Append(" AND wp.site_id IN @SiteId");
                }

                var param = new
                {
                    OrganisationId = orgId,
                    LiveStatuses = liveStatusIds,
                    PendingStatuses = pendingStatusIds,
                    FromDate = filter.FromDate,
                    ToDate = filter.ToDate,
                    CompanyId = filter.CompanyId,
                    SiteId = filter.SiteId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var result = await _conn.QueryFirstOrDefaultAsync<PtwStatusCountsResponseDTO>(sb.ToString(), param);

                // The aggregate always yields one row, so the new empty DTO covers only a missing
                // result.
                return result ?? new PtwStatusCountsResponseDTO();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same counts as GetDashboardPermitToWorkCounts, but for the whole organisation with no
        /// siteId condition, and one row per distinct start_date, carried in PermitStartDate.
        /// </summary>
        public async Task<List<PermitToWorkDashboardCountsDTO>> GetDashboardPermitToWorkCountsAll(int orgId, MultiDashboardCountFilters filter)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active,
                    StartDate = filter?.StartDate?.Date,
                    EndDate = filter?.EndDate?.Date.AddDays(1),
                    SiteId = filter?.SiteId,
                };

                // Rows are grouped by the exact stored start_date value, so two permits share a
                // row only when their start values are equal. If start values carry a time part,
                // permits of one day can fall into several rows. The date range runs from
                // StartDate's midnight up to the midnight after EndDate, and a null filter or date
                // matches no permit.
                string sql = @"
                            SELECT 
                                wp.start_date as PermitStartDate,
                                COUNT(*) AS TotalHiderPtws,
                                SUM(CASE WHEN s.position = 2 THEN 1 ELSE 0 END) AS TotalActivePermit,
                                SUM(
                                    CASE 
                                      WHEN s.state IN ('Active', 'Pending')
                                       AND (
                                            wp.end_date < UTC_TIMESTAMP()   -- expired
                                            OR EXISTS (
                                                SELECT 1 
                                                FROM work_permit_extensions wpe
                                                WHERE wpe.work_permit_id = wp.id
                                                  AND wpe.status = @Status
                                                  AND wpe.end_date < UTC_TIMESTAMP()  -- expired extension
                                            )
                                       )
                                      THEN 1 ELSE 0 END
                                ) AS TotalExpiredPermits
                            FROM work_permits wp
                            INNER JOIN work_permit_statuses s ON wp.work_permit_status_id = s.id AND s.organisation_id = wp.organisation_id
                            INNER JOIN incident_locations il ON il.id = wp.site_id AND il.status = @Status
                            WHERE wp.organisation_id = @OrgId and wp.start_date is not null
                              AND s.position IN (2)
                              AND wp.status = @Status
                              AND wp.start_date >= @StartDate AND wp.start_date < @EndDate
                            ";

                if (filter?.SiteId != null && filter.SiteId.Count > 0)
                {
                    sql += " AND wp.site_id IN @SiteId";
                }
                // GROUP BY is added after the optional site condition so that it follows the whole
                // WHERE clause.
                sql += " group by wp.start_date";
                isOpened = OpenConnection();
                // No matching permit gives an empty list rather than a row of zeros, since a
                // grouped query returns no groups.
                var result = await _conn.QueryAsync<PermitToWorkDashboardCountsDTO>(sql, parameters);

                if (result != null)
                {
                    return result.ToList() ?? new List<PermitToWorkDashboardCountsDTO>();
                }
                else
                {
                    return new List<PermitToWorkDashboardCountsDTO>();
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets the extension's start and end dates, stamps modified_on with the current UTC time
        /// and modified_by with the given user. It matches on id alone, whatever the extension's
        /// status, and returns the number of affected rows: 0 when no extension has this id.
        /// </summary>
        public async Task<int> UpdateWorkPermitExtensionTimes(int extensionId, DateTime startDate, DateTime endDate, int modifiedById)
        {
            var param = new
            {
                Id = extensionId,
                StartDate = startDate,
                EndDate = endDate,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = modifiedById
            };
            return await _conn.ExecuteAsync(
                @"
                                    UPDATE work_permit_extensions
                                    SET 
                                        start_date = @StartDate,
                                        end_date = @EndDate,
                                        modified_on = @ModifiedOn,
                                        modified_by = @ModifiedBy
                                    WHERE id = @Id;",
                param
            );
        }

        /// <summary>
        /// Reads one extension by id with no status condition, so inactive extensions are returned
        /// too; null when none. The checks column stays an unparsed string.
        /// </summary>
        public async Task<WorkPermitExtensionDBO?> GetWorkPermitExtensionById(int id)
        {
            string sql = @"
                                SELECT 
                                    id AS Id,
                                    work_permit_id AS WorkPermitId,
                                    start_date AS StartDate,
                                    end_date AS EndDate,
                                    duration_in_hours AS DurationInHours,
                                    handover_user_id AS HandoverUserId,
                                    job_performer_name AS JobPerformerName,
                                    extension_checks AS ExtensionChecksString, -- maps raw DB string
                                    extension_status AS ExtensionStatus,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    status AS Status
                                FROM work_permit_extensions
                                WHERE id = @Id;";

            var parameters = new { Id = id };

            return await _conn.QueryFirstOrDefaultAsync<WorkPermitExtensionDBO>(sql, parameters);
        }

        /// <summary>
        /// Dapper runs the INSERT once per element of list, binding that element's properties, all
        /// inside the caller's transaction tx, so the rows commit or roll back with the rest of
        /// that transaction. An empty list inserts nothing.
        /// </summary>
        public async Task BulkInsertWorkPermitJobTypes(List<WorkPermitJobTypeDBO> list, IDbTransaction tx)
        {
            await _conn.ExecuteAsync(
                @"
                                INSERT INTO work_permit_job_types
                                  (work_permit_id, category_id, created_on, modified_on, created_by, modified_by, status)
                                VALUES
                                  (@WorkPermitId, @CategoryId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                list,
                transaction: tx
            );
        }    

        /// <summary>
        /// Marks the permit's active job-type rows for the given categories as inactive and sets
        /// modified_on to the current UTC time, inside tx. Only rows still active are touched, so
        /// repeating the call leaves earlier modified_on values alone. Example: a permit with
        /// active categories 3 and 5 and categoryIds [5, 9] ends with 5 inactive, 3 unchanged and
        /// nothing done for 9.
        /// </summary>
        public async Task SoftDeleteWorkPermitJobTypes(
            int workPermitId,
            List<int> categoryIds,
            IDbTransaction tx)
        {
            const string sql = "UPDATE work_permit_job_types\r\n" +
"                                 SET status = @Status, \r\n                                     modified_on = @ModifiedOn\r\n" +
"                                 WHERE work_permit_id = @WorkPermitId\r\n" +
"                                   AND category_id IN @CategoryIds\r\n" +
"                                   AND status = @ActiveStatus;";

            // Status is the value written and ActiveStatus the one a row must have before the
            // update; both are bound as integers.
            var parameters = new
            {
                WorkPermitId = workPermitId,
                CategoryIds = categoryIds,
                Status = (int)RecordStatus.Inactive,
                ActiveStatus = (int)RecordStatus.Active,
                ModifiedOn = DateTime.UtcNow
            };

            await _conn.ExecuteAsync(sql, parameters, transaction: tx);
        }

        /// <summary>
        /// Builds, for many permits in one query, a map from permit id to the names of its active
        /// categories. A permit with no active job type or no active category has no key, so a
        /// lookup needs TryGetValue or ContainsKey. Example: rows (7, A), (7, B) and (9, C) give
        /// {7: [A, B], 9: [C]}.
        /// </summary>
        public Dictionary<int, List<string>> GetJobCategoriesByWorkPermitIds(List<int> workPermitIds)
        {
            // A null or empty list returns at once without opening the connection.
            if (workPermitIds == null || !workPermitIds.Any())
                return new Dictionary<int, List<string>>();

            bool isOpened = false;
            try
            {
                // The same active status is required of both the job-type row and its category, so
                // a permit linked to an inactive category leaves that name out.
                var param = new
                {
                    WorkPermitIds = workPermitIds,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                var flatList = _conn.Query<WorkPermitJobCategoryDBO>(
                    @"SELECT wp.work_permit_id AS WorkPermitId, 
                                c.category_name AS CategoryName
                                FROM work_permit_job_types wp
                                JOIN work_permit_categories c ON wp.category_id = c.id
                                WHERE wp.status = @Status
                                  AND c.status = @Status
                                  AND wp.work_permit_id IN @WorkPermitIds"
                                  ,param
                ).ToList();

                return flatList.GroupBy(x => x.WorkPermitId)
                               .ToDictionary(g => g.Key, g => g.Select(x => x.CategoryName).ToList());
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the category ids of the permit's active job-type rows, one per row, so a
        /// category linked by two active rows appears twice; an unknown permit gives an empty list.
        /// </summary>
        public List<int> GetJobCategoriesByWorkPermitId(int workPermitId, int orgId)
        {
            bool isOpened = false;
            try
            {
                var param = new
                {
                    WorkPermitId = workPermitId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                var flatList = _conn.Query<int>(
                    @"SELECT category_id
                                FROM work_permit_job_types 
                                WHERE status = @Status
                                  AND status = @Status
                                  AND work_permit_id = @WorkPermitId",
                    param
                );

                return flatList.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the names of the permit's active categories in this organisation as one string
        /// joined by a comma and a space, such as A, B.
        /// </summary>
        public string? GetCategoryNamesByWorkPermitId(int orgId, int workPermitId)
        {
            bool isOpened = false;
            try
            {
                var param = new
                {
                    OrgId = orgId,
                    WorkPermitId = workPermitId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // GROUP_CONCAT has no ORDER BY, so the order of names is not fixed. It yields NULL
                // when no row matches, which the return turns into an empty string, so this method
                // does not return null.
                var commaSeparatedCategories = _conn.QueryFirstOrDefault<string>(
                    @"SELECT GROUP_CONCAT(c.category_name SEPARATOR ', ') AS CategoryNames
                                 FROM work_permit_job_types wp
                                 INNER JOIN work_permit_categories c ON wp.category_id = c.id
                                 WHERE wp.work_permit_id = @WorkPermitId
                                   AND wp.status = @Status
                                   AND c.status = @Status
                                   AND c.organisation_id = @OrgId",
                                      param
                );

                return commaSeparatedCategories ?? string.Empty;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the permit's active extensions, oldest first by created_on, with the display names
        /// of the handover user and of the user who created each extension. The LEFT JOINs keep an
        /// extension whose user row is missing, with a null name. No OpenConnection is called here.
        /// </summary>
        public async Task<List<WorkPermitExtensionDetailsDTO>> GetWorkPermitExtensionDetailsById(int workPermitId)
        {
            var sql = @"
                            SELECT 
                                wpe.id AS Id,
                                wpe.work_permit_id AS WorkPermitId,
                                wpe.start_date AS StartDate,
                                wpe.end_date AS EndDate,
                                wpe.duration_in_hours AS DurationInHours,
                                wpe.handover_user_id AS HandoverUserId,
                                uho.display_name AS HandoverUserName,
                                wpe.job_performer_name AS JobPerformerName,
                                wpe.created_by AS PermitInitiatorId,
                                upi.display_name AS PermitInitiatorName
                            FROM work_permit_extensions wpe
                            LEFT JOIN users uho ON uho.id = wpe.handover_user_id
                            LEFT JOIN users upi ON upi.id = wpe.created_by
                            WHERE wpe.work_permit_id = @WorkPermitId 
                              AND wpe.status = @Status
                            ORDER BY wpe.created_on ASC;";

            return (await _conn.QueryAsync<WorkPermitExtensionDetailsDTO>(sql, new
            {
                WorkPermitId = workPermitId,
                Status = RecordStatus.Active
            })).ToList();
        }

        /// <summary>
        /// Counts permits the user initiated in the organisation that are active, whose status row
        /// is active and not at an excluded position, and that were created before the current UTC
        /// date, so permits created today are left out. COUNT returns one row even when nothing
        /// matches, so ActiveWorkPermitCount is then 0.
        /// </summary>
        public ActiveWorkPermitByUserDTO? GetActiveWorkPermitByUser(int orgId, int userId)
        {
            bool isOpened = false;
            try
            {
                // Positions expanded by Dapper into the NOT IN list.
                var excludedPositions = new List<int> { 1, 8, 6, 7 };
                var param = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active,
                    ExcludedPositions = excludedPositions
                };

                isOpened = OpenConnection();
                var result = _conn.QueryFirstOrDefault<ActiveWorkPermitByUserDTO>(
                    @"
                                SELECT COUNT(*) AS ActiveWorkPermitCount
                                FROM work_permits wp
                                INNER JOIN work_permit_statuses wps
                                    ON wp.work_permit_status_id = wps.id
                                   AND wps.organisation_id = wp.organisation_id
                                   AND wps.status = @Status
                                WHERE wp.organisation_id = @OrgId
                                  AND wp.initiated_by = @UserId
                                  AND wps.position NOT IN @ExcludedPositions
                                  AND wp.status = @Status
                                  AND DATE(wp.created_on) < UTC_DATE();",
                    param);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same query as GetClosureChecksByWorkPermitId, but each row's JSON array is deserialized
        /// into WorkPermitSectionCheck objects before flattening, so rows holding 2 and 1 checks
        /// yield 3 objects. JSON that does not fit the list type makes DeserializeObject throw, and
        /// the exception passes through the finally block.
        /// </summary>
        public async Task<List<WorkPermitSectionCheck>> GetClosureCheckByWorkPermitId(int workPermitId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Query the raw strings
                var rawChecks = (await _conn.QueryAsync<string>(@"
                    SELECT 
                    closure_checks
                    FROM work_permit_checks
                    WHERE work_permit_id = @workPermitId;",
                    new { workPermitId }
                )).ToList();

                // Parse each JSON string into JArray and flatten
                var checkList = rawChecks
                    .Where(x => !string.IsNullOrEmpty(x)) // avoid null/empty
                    .SelectMany(x => JsonConvert.DeserializeObject<List<WorkPermitSectionCheck>>(x))     // parse and flatten
                    .ToList();

                return checkList;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Column list and table shared by the status lookups below. Each one appends its own WHERE
        /// clause, so the string ends right after the table name.
        /// </summary>
        private const string WorkPermitStatusColumns = @"
                                      SELECT id AS Id,
                                             organisation_id AS OrganisationId,
                                             name AS Name,
                                             past_tense_name AS PastTenseName,
                                             position AS Position,
                                             created_on AS CreatedOn,
                                             created_by AS CreatedBy,
                                             modified_on AS ModifiedOn,
                                             modified_by AS ModifiedBy,
                                             status AS Status
                                      FROM work_permit_statuses";

        /// <summary>
        /// The organisation's active work permit status at this position of its workflow, or null.
        /// </summary>
        public WorkPermitStatusDBO GetWorkPermitStatusByOrgIdAndPosition(int orgId, int position)
        {
            bool isOpened = false;
            try
            {
                // LIMIT 1 with no ORDER BY: if several active statuses share the position, which
                // one comes back is not fixed.
                string sql = WorkPermitStatusColumns + @"
                                      WHERE organisation_id = @OrgId
                                        AND position = @Position
                                        AND status = @Status
                                      LIMIT 1;";

                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<WorkPermitStatusDBO>(sql, new { OrgId = orgId, Position = position, Status = (int)RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's work permit status with this id, or null when it belongs to another
        /// organisation or does not exist.
        /// </summary>
        public WorkPermitStatusDBO GetWorkPermitStatusById(int? statusId, int? orgId)
        {
            bool isOpened = false;
            try
            {
                // There is no status condition, so an inactive status is returned too. A null
                // statusId or orgId compares with NULL, matches nothing and gives null.
                string sql = WorkPermitStatusColumns + @"
                                      WHERE id = @StatusId
                                        AND organisation_id = @OrgId
                                      LIMIT 1;";

                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<WorkPermitStatusDBO>(sql, new { StatusId = statusId, OrgId = orgId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The name of the organisation's active work permit status with this id, or null.
        /// </summary>
        public string GetWorkPermitStatusName(int? orgId, int? statusId)
        {
            bool isOpened = false;
            try
            {
                // A null statusId or orgId matches no row, and QueryFirstOrDefault<string> then
                // returns null.
                const string sql = @"SELECT name
                                      FROM work_permit_statuses
                                      WHERE id = @StatusId
                                        AND organisation_id = @OrgId
                                        AND status = @Status
                                      LIMIT 1;";

                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<string>(sql, new { StatusId = statusId, OrgId = orgId, Status = (int)RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds one history (comment) row for a work permit or a work permit category and returns
        /// its id.
        /// </summary>
        public int InsertWorkPermitHistory(WorkPermitHistoryDBO history)
        {
            bool isOpened = false;
            try
            {
                // LAST_INSERT_ID in the same command returns the id this connection's insert
                // generated, and ExecuteScalar reads it back as the result.
                const string sql = @"INSERT INTO work_permit_history
                                        (work_permit_id, entity_id, entity_type, comments,
                                         created_by, created_on, modified_by, modified_on, status)
                                     VALUES
                                        (@WorkPermitId, @EntityId, @EntityType, @Comments,
                                         @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                                     SELECT LAST_INSERT_ID();";

                // When WorkPermitId is 0 it is derived: for a permit entity, EntityId is the
                // permit id, and for any other entity the column gets NULL. Example: WorkPermitId
                // 0, EntityType WorkPermit and EntityId 42 store 42; a category entity with
                // WorkPermitId 0 stores NULL; WorkPermitId 15 is kept for either type.
                var param = new
                {
                    WorkPermitId = history.WorkPermitId != 0 ? history.WorkPermitId
                        : (history.EntityType == WorkPermitCommentEntityType.WorkPermit ? history.EntityId : (int?)null),
                    history.EntityId,
                    EntityType = (int)history.EntityType,
                    history.Comments,
                    history.CreatedBy,
                    history.CreatedOn,
                    history.ModifiedBy,
                    history.ModifiedOn,
                    Status = (int)history.Status
                };

                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's active work permit category with this id, its configuration parsed
        /// into Configuration, or null.
        /// </summary>
        public async Task<WorkPermitCategoryDBO> GetWorkPermitCategoryById(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // There is no created_source condition, so a category matches however it was
                // created, unlike GetWorkPermitCategoryByType.
                var result = await _conn.QueryFirstOrDefaultAsync<WorkPermitCategoryDBO>(
                    @"SELECT id AS Id, category_name AS CategoryName,
                                organisation_id AS OrganisationId,
                                configuration AS ConfigurationJson, status AS Status,
                                created_by AS CreatedBy, created_on AS CreatedOn,
                                modified_by AS ModifiedBy, modified_on AS ModifiedOn, short_code AS ShortCode
                                FROM work_permit_categories
                                WHERE id = @CategoryId
                                AND organisation_id = @OrgId
                                AND status = @Status",
                    new { CategoryId = categoryId, OrgId = orgId, Status = RecordStatus.Active });
                // A null or blank configuration leaves Configuration unset, and malformed JSON
                // makes JToken.Parse throw.
                if (result != null && !string.IsNullOrWhiteSpace(result.ConfigurationJson))
                {
                    result.Configuration = JToken.Parse(result.ConfigurationJson);
                }

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The id of the organisation's active work permit category with this name (compared as
        /// the database collation does), or null when there is none.
        /// </summary>
        public int? GetWorkPermitCategoryIdByOrgIdAndName(int orgId, string categoryName)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Reading as int? turns no row into null rather than 0, so a missing category
                // cannot be taken for id 0.
                return _conn.QueryFirstOrDefault<int?>(
                    @"SELECT id FROM work_permit_categories
                      WHERE organisation_id = @OrgId
                        AND category_name = @CategoryName
                        AND status = @Status
                      LIMIT 1",
                    new { OrgId = orgId, CategoryName = categoryName, Status = RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// All approver rows of a permit of this organisation (active and inactive), in approval
        /// order. ApproverLevel is read from the stored level name (L1, L2).
        /// </summary>
        public List<WorkPermitApproverDBO> GetApproversByWorkPermitId(int workPermitId, int orgId)
        {
            bool isOpened = false;
            try
            {
                // The join to work_permits applies the organisation check, so a permit id from
                // another organisation gives an empty list. Rows with the same sequence are
                // ordered by id, so the order is stable. level_of_approver is read twice, into
                // ApproverLevel and into ApproverLevelString.
                const string sql = @"SELECT a.id AS Id,
                                            a.work_permit_id AS WorkPermitId,
                                            a.mimeto_role_id AS MimetoRoleId,
                                            a.user_id AS UserId,
                                            a.work_permit_status_id AS WorkPermitStatusId,
                                            a.action_date AS ActionDate,
                                            a.is_approved AS IsApproved,
                                            a.sequence AS Sequence,
                                            a.level_of_approver AS ApproverLevel,
                                            a.level_of_approver AS ApproverLevelString,
                                            a.created_on AS CreatedOn,
                                            a.modified_on AS ModifiedOn,
                                            a.created_by AS CreatedBy,
                                            a.modified_by AS ModifiedBy,
                                            a.status AS Status
                                     FROM work_permit_approvers a
                                     INNER JOIN work_permits wp ON wp.id = a.work_permit_id
                                     WHERE a.work_permit_id = @WorkPermitId
                                       AND wp.organisation_id = @OrgId
                                     ORDER BY a.sequence, a.id";

                isOpened = OpenConnection();
                // A permit with no approver rows gives an empty list, not null.
                return _conn.Query<WorkPermitApproverDBO>(sql, new { WorkPermitId = workPermitId, OrgId = orgId }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
