/*
 * Reads and writes batch participant, batch contractor and document-extraction job rows in MySQL
 * through Dapper, and holds the pieces that build the participant training report query. Every
 * public method except AddBulkBatchParticipants follows one pattern: OpenConnection returns a
 * flag, the SQL runs on the shared _conn, and a finally block hands that flag back to
 * CloseConnection whether the query succeeds or throws. AddBulkBatchParticipants runs on the
 * connection of a transaction the caller supplies. The private Append* helpers each write one part
 * of a SQL statement into a shared StringBuilder, BuildParameters supplies every named value those
 * parts can use, and ExecuteQuery runs the text. Paging ties three helpers together: when
 * PageNumber and PageLimit are both positive, the select adds SQL_CALC_FOUND_ROWS, pagination adds
 * LIMIT plus SELECT FOUND_ROWS(), and ExecuteQuery reads two result sets, so all three must keep
 * the same test.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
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
        /// Returns the participant_course_status text of an active participant row for this user
        /// and batch, or null when no active row exists, since null is the default for string. If
        /// several active rows match, LIMIT 1 with no ORDER BY leaves it to the database which one
        /// is returned.
        /// </summary>
        public async Task<string> GetParticipantCourseStatusAsync(int userId, int batchId)
        {
            // Starts as false so that if OpenConnection throws, the finally block still passes a
            // defined value to CloseConnection; every method below repeats this pattern.
            var isNewConnection = false;

            try
            {
                isNewConnection = OpenConnection();

                var sql = @"SELECT participant_course_status
                                FROM batch_participants
                                WHERE user_id = @UserId
                                  AND batch_id = @BatchId
                                  AND status = @Status
                                LIMIT 1;";

                var param = new
                {
                    UserId = userId,
                    BatchId = batchId,
                    Status = (int)RecordStatus.Active
                };

                // The finally block runs only after the awaited query completes, so the connection
                // stays open for the whole read. ConfigureAwait(false) lets the continuation run
                // without the captured context.
                return await _conn.QueryFirstOrDefaultAsync<string>(sql, param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Writes all participants with one multi-row INSERT on the transaction's own connection.
        /// It never opens, closes or commits anything, so the caller owns the transaction and
        /// decides whether the rows are kept.
        /// </summary>
        public void AddBulkBatchParticipants(
            IEnumerable<BatchParticipantsDBO> batchParticipants,
            MySqlTransaction transaction)
        {
            // Returns before the transaction is touched, because an INSERT whose VALUES list is
            // empty is not valid SQL. As a result, a null transaction only fails when there are
            // rows to write.
            if (batchParticipants == null || !batchParticipants.Any())
            {
                return;
            }

            var conn = transaction.Connection;

            var insertTemplate = @"
                             INSERT INTO batch_participants
                                 (batch_id, user_id, participant_course_status, created_on, created_by, modified_on, modified_by, status)
                             VALUES";

            var valuesList = new List<string>();
            var parameters = new DynamicParameters();

            // The index suffix keeps every row's parameter names unique: two participants give
            // (@BatchId0, …, @Status0) and (@BatchId1, …, @Status1), which is 16 parameters in
            // all.
            int index = 0;
            foreach (var participant in batchParticipants)
            {
                var valueClause =
                    $"(@BatchId{index}, @UserId{index}, @ParticipantCourseStatus{index}, " +
                    $"@CreatedOn{index}, @CreatedBy{index}, @ModifiedOn{index}, @ModifiedBy{index}, @Status{index})";

                valuesList.Add(valueClause);

                parameters.Add($"BatchId{index}", participant.BatchId);
                parameters.Add($"UserId{index}", participant.UserId);
                parameters.Add($"ParticipantCourseStatus{index}", participant.ParticipantCourseStatus);
                parameters.Add($"CreatedOn{index}", participant.CreatedOn);
                parameters.Add($"CreatedBy{index}", participant.CreatedBy);
                parameters.Add($"ModifiedOn{index}", participant.ModifiedOn);
                parameters.Add($"ModifiedBy{index}", participant.ModifiedBy);
                parameters.Add($"Status{index}", participant.Status);

                index++;
            }

            // For two participants this produces the column list, then VALUES, then the two
            // clauses joined by a comma, and ends with a semicolon.
            var masterSql = $"{insertTemplate} {string.Join(", ", valuesList)};";

            // Passing the transaction runs the command inside the caller's unit of work on the
            // same connection.
            conn.Execute(masterSql, parameters, transaction);

        }

        /// <summary>
        /// Returns the active contractor links of one batch. Aliases map snake_case columns onto
        /// the DBO properties, and the list is empty when there are none.
        /// </summary>
        public List<BatchContractorsDBO> GetBatchContractorsByBatchId(int batchId)
        {
            var isNewConnection = false;

            try
            {
                var sql = @"
                                       SELECT 
                                           id AS Id,
                                           batch_id AS BatchId,
                                           ptw_company_id AS PtwCompanyId,
                                           created_on AS CreatedOn,
                                           created_by AS CreatedBy,
                                           modified_on AS ModifiedOn,
                                           modified_by AS ModifiedBy,
                                           status AS Status
                                       FROM batch_contractors
                                       WHERE batch_id = @BatchId
                                         AND status = @ActiveStatus;";

                var param = new
                {
                    BatchId = batchId,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isNewConnection = OpenConnection();
                return _conn.Query<BatchContractorsDBO>(sql, param).ToList();
            }
            finally
            {         
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Dapper runs the single-row INSERT once for each element when it is given a list.
        /// modified_on and modified_by are not written here, and there is no explicit transaction,
        /// so each row is its own command.
        /// </summary>
        public void AddBatchContractorsBulk(List<BatchContractorsDBO> contractors)
        {
            // Returns early so an empty list opens no connection.
            if (contractors == null || contractors.Count == 0)
            {
                return;
            }

            var isNewConnection = false;

            try
            {
                var sql = @"
                                     INSERT INTO batch_contractors
                                         (batch_id, ptw_company_id, created_on, created_by, status)
                                     VALUES
                                         (@BatchId, @PtwCompanyId, @CreatedOn, @CreatedBy, @Status);";

                isNewConnection = OpenConnection();
                _conn.Execute(sql, contractors);   
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        public List<UserCompanyMapDBO> GetUserCompaniesByUserIdsAndOrgId(List<int> userIds, int orgId)
        {
            if (userIds == null || userIds.Count == 0)
            {
                return new List<UserCompanyMapDBO>();
            }

            var isNewConnection = false;

            try
            {
                var sql = @"
                                       SELECT 
                                           user_id       AS UserId,
                                           ptw_company_id AS PtwCompanyId
                                       FROM user_companies
                                       WHERE organisation_id = @OrgId
                                         AND user_id IN @UserIds;";

                var param = new
                {
                    OrgId = orgId,
                    UserIds = userIds
                };

                isNewConnection = OpenConnection();
                return _conn.Query<UserCompanyMapDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Removes rows outright by primary key id, unlike the reads above, which filter on status.
        /// </summary>
        public void DeleteBatchContractorsByIds(List<int> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            var isNewConnection = false;

            try
            {
                var sql = "DELETE FROM batch_contractors WHERE id IN @Ids;";

                var param = new
                {
                    Ids = ids
                };

                isNewConnection = OpenConnection();
                _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Matches users on the literal status 1 rather than the RecordStatus.Active cast used
        /// elsewhere. Ids with no such user are simply absent, so the result can be shorter than
        /// the input.
        /// </summary>
        public List<BatchContractorUserDTO> GetBatchContractorUsersByIds(List<int> userIds)
        {
            if (userIds == null || !userIds.Any())
            {
                return new List<BatchContractorUserDTO>();
            }

            var isNewConnection = false;

            try
            {
                var sql = @"
                                 SELECT 
                                     id           AS Id,
                                     display_name AS DisplayName
                                 FROM users
                                 WHERE id IN @UserIds AND status = 1;";

                isNewConnection = OpenConnection();
                return _conn.Query<BatchContractorUserDTO>(sql, new { UserIds = userIds }).ToList();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// A company is returned only if it belongs to orgId and both status and is_active are 1.
        /// </summary>
        public List<BatchCompanyDTO> GetBatchCompaniesByIds(List<int> companyIds, int orgId)
        {
            if (companyIds == null || !companyIds.Any())
            {
                return new List<BatchCompanyDTO>();
            }

            var isNewConnection = false;

            try
            {
                var sql = @"
                                 SELECT 
                                     id            AS Id,
                                     company_name  AS CompanyName
                                 FROM ptw_companies
                                 WHERE id IN @CompanyIds 
                                   AND organisation_id = @OrgId
                                   AND status = 1
                                   AND is_active = 1;";

                isNewConnection = OpenConnection();
                return _conn.Query<BatchCompanyDTO>(sql, new { CompanyIds = companyIds, OrgId = orgId }).ToList();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Runs the shared IsDefaultPwaBatchQuery with BatchId. It yields false when no row comes
        /// back; otherwise the first row's value converted to bool.
        /// </summary>
        public bool IsDefaultPwaBatch(int batchId)
        {
            var isNewConnection = false;
            try
            {
                var param = new { BatchId = batchId };
                isNewConnection = OpenConnection();
                return _conn.Query<bool>(IsDefaultPwaBatchQuery, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Runs the shared BatchDetailsQuery with BatchId and the active status. It returns null
        /// when no batch row comes back.
        /// </summary>
        public CourseBatchesDBO GetBatchDetailsByIdForNotification(int batchId)
        {
            var isNewConnection = false;

            try
            {
                var param = new
                {
                    BatchId = batchId,
                    Status = (int)RecordStatus.Active
                };

                isNewConnection = OpenConnection();
                return _conn.Query<CourseBatchesDBO>(BatchDetailsQuery, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Returns the id of every active participant row for the pair. The list is empty if there
        /// are none and can hold more than one if duplicates exist.
        /// </summary>
        public List<int> GetBatchParticipantIdsByUserAndBatch(int userId, int batchId)
        {
            var isNewConnection = false;

            try
            {
                var sql = @"
                    SELECT id FROM batch_participants
                    WHERE user_id = @UserId AND batch_id = @BatchId AND status = 1;";

                isNewConnection = OpenConnection();
                return _conn.Query<int>(sql, new { UserId = userId, BatchId = batchId }).ToList();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Wrapping EXISTS in CASE means the query always returns exactly one row, 1 or 0, so
        /// FirstOrDefault never falls back to its default here.
        /// </summary>
        public bool IsVisitorDefaultPwaBatch(int batchId)
        {
            var isNewConnection = false;

            try
            {
                var sql = @"
                    SELECT CASE WHEN EXISTS (
                        SELECT 1 FROM pwa_default_courses
                        WHERE training_batch_id = @BatchId AND user_type = 'Visitor'
                    ) THEN 1 ELSE 0 END;";

                isNewConnection = OpenConnection();
                return _conn.Query<bool>(sql, new { BatchId = batchId }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// The participantId value is compared with user_organisation.user_id. The result is true
        /// when any of that user's rows, in any organisation, has user_creation_source
        /// 'PWARegistration'.
        /// </summary>
        public bool IsParticipantPwaSystemUser(int participantId)
        {
            var isNewConnection = false;

            try
            {
                var sql = @"
                    SELECT CASE WHEN EXISTS (
                        SELECT 1 FROM user_organisation uo
                        WHERE uo.user_id = @ParticipantId
                          AND uo.user_creation_source = 'PWARegistration'
                    ) THEN 1 ELSE 0 END;";

                isNewConnection = OpenConnection();
                return _conn.Query<bool>(sql, new { ParticipantId = participantId }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// The column aliases are the names Dapper maps onto the result objects. They are also
        /// exactly the sort keys ReturnParticipantsDBColumnName accepts. SQL_CALC_FOUND_ROWS is
        /// added only under the same paging test AppendPagination and ExecuteQuery use.
        /// </summary>
        private static void AppendSelectClause(System.Text.StringBuilder sql, ParticipantTrainingFilter filter)
        {
            sql.Append(
                filter.PageNumber > 0 && filter.PageLimit > 0
                    ? "SELECT SQL_CALC_FOUND_ROWS "
                    : "SELECT "
            );

            sql.Append(@"
                        s.location_name AS SiteName,
                        cb.id AS BatchId,
                        cb.batch_name AS BatchName,
                        u.display_name AS UserName,
                        u.employee_number AS EmpCode,
                        u.father_name AS FatherName,
                        od.name AS Designation,
                        u.date_of_joining AS DateOfJoining,
                        c.course_name AS CourseName,
                        c.id AS CourseId,
                        CASE
                            WHEN c.is_online_training = 1
                            THEN 'Online'
                            ELSE 'Offline'
                        END AS Mode,
                        bp.participant_course_status AS TrainingStatus,
                        cb.batch_status AS BatchStatus,
                        cb.start_date AS StartDate,
                        tni.name AS TNIName");
        }

        /// <summary>
        /// Inner joins drop a participant whose user is inactive or whose batch or course is
        /// missing. Left joins keep the row and leave designation, TNI name or site name null.
        /// Because the status tests for those joined tables sit in the ON clauses, an inactive
        /// designation or site gives a null value instead of removing the row.
        /// </summary>
        private static void AppendFromAndJoins(System.Text.StringBuilder sql)
        {
            sql.Append(@"
                    FROM batch_participants bp
                    JOIN users u
                        ON u.id = bp.user_id
                       AND u.status = @Status
                    LEFT JOIN organisation_designations od
                        ON od.id = u.designation_id
                       AND od.status = @Status
                    JOIN course_batches cb
                        ON cb.id = bp.batch_id
                    JOIN courses c
                        ON c.id = cb.course_id
                    LEFT JOIN training_need_identification tni
                        ON tni.id =
                           cb.training_need_identification_id
                       AND tni.organisation_id = @OrganisationId
                       AND tni.status = @Status
                    LEFT JOIN (
                        SELECT batch_id,
                               MIN(site_id) AS site_id
                        FROM batch_sites
                        GROUP BY batch_id
                    ) bs_agg
                        ON bs_agg.batch_id = cb.id
                    LEFT JOIN incident_locations s
                        ON s.id = bs_agg.site_id
                       AND s.status = @Status
                       AND s.is_active = @Status");
        }

        /// <summary>
        /// Must be appended after the joins and before any filter, because every filter clause
        /// begins with AND and relies on this WHERE being present.
        /// </summary>
        private static void AppendBaseWhere(System.Text.StringBuilder sql)
        {
            sql.Append(@"
                    WHERE bp.status = @Status
                      AND cb.status = @Status
                      AND c.status = @Status
                      AND c.organisation_id = @OrganisationId");
        }

        /// <summary>
        /// Each helper appends nothing when its input is null or empty. An empty filter therefore
        /// leaves only the base conditions.
        /// </summary>
        private static void AppendFilters(
            System.Text.StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            AppendSiteFilter(sql, filter);
            AppendUserFilter(sql, filter);
            AppendCourseFilter(sql, filter);
            AppendStatusFilter(sql, filter);
            AppendDateFilter(sql, filter);
            AppendTniFilter(sql, filter);
        }

        private static void AppendSiteFilter(
            System.Text.StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            // EXISTS checks every site linked to the batch, not only the lowest one shown. A batch
            // with sites 3 and 7 matches SiteIds [7] while its SiteName still shows site 3.
            if (filter.SiteIds == null || !filter.SiteIds.Any())
            {
                return;
            }

            sql.Append(@"
            AND EXISTS (
                SELECT 1
                FROM batch_sites bs2
                WHERE bs2.batch_id = cb.id
                  AND bs2.site_id IN @SiteIds
            )");
        }

        private static void AppendUserFilter(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            if (filter.UserIds == null || !filter.UserIds.Any())
            {
                return;
            }

            sql.Append(@" AND bp.user_id IN @UserIds");
        }

        private static void AppendCourseFilter(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            if (filter.CourseIds == null || !filter.CourseIds.Any())
            {
                return;
            }

            sql.Append(@" AND c.id IN @CourseIds");
        }

        private static void AppendStatusFilter(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            // The IN list is bound to StatusNames, which BuildParameters fills with the ToString
            // text of each entry, so the column is compared with those strings.
            if (filter.ParticipantsCourseStatus == null ||
                !filter.ParticipantsCourseStatus.Any())
            {
                return;
            }

            sql.Append(@" AND bp.participant_course_status IN @StatusNames");
        }

        private static void AppendDateFilter(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            // Both bounds are required; a filter with only one of them applies no date condition.
            // BETWEEN includes both ends.
            if (filter.FromDate == null || filter.ToDate == null)
            {
                return;
            }

            sql.Append(@" AND cb.start_date BETWEEN @FromDate AND @ToDate");
        }

        private static void AppendTniFilter(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            if (filter.TniIds == null || !filter.TniIds.Any())
            {
                return;
            }

            sql.Append(@" AND cb.training_need_identification_id IN @TniIds");
        }

        /// <summary>
        /// Performs a case-insensitive substring search over eight expressions; BuildParameters
        /// wraps the term in %, so "ram" becomes "%ram%". When a left join found nothing,
        /// LOWER(NULL) LIKE gives NULL, so only the other expressions can match that row. Join
        /// dates are matched on their day-abbreviated month-year text, so a month abbreviation
        /// finds joiners of that month.
        /// </summary>
        private static void AppendSearch(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            if (string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                return;
            }

            sql.Append(@"
                    AND (
                        LOWER(u.display_name)
                            LIKE LOWER(@SearchTerm)
                        OR LOWER(c.course_name)
                            LIKE LOWER(@SearchTerm)
                        OR LOWER(
                            CASE
                                WHEN c.is_online_training = 1
                                THEN 'Online'
                                ELSE 'Offline'
                            END
                        ) LIKE LOWER(@SearchTerm)
                        OR LOWER(tni.name)
                            LIKE LOWER(@SearchTerm)
                        OR LOWER(u.employee_number)
                            LIKE LOWER(@SearchTerm)
                        OR LOWER(u.father_name)
                            LIKE LOWER(@SearchTerm)
                        OR LOWER(od.name)
                            LIKE LOWER(@SearchTerm)
                        OR LOWER(DATE_FORMAT(u.date_of_joining, '%d-%b-%Y'))
                            LIKE LOWER(@SearchTerm)
                    )");
        }

        /// <summary>
        /// Pairs SortingColumn[i] with SortingOrder[i]. Missing lists or lists of different length
        /// fall back to newest start date first. Only column names from the
        /// ReturnParticipantsDBColumnName switch ever reach the SQL text, never the caller's own
        /// strings.
        /// </summary>
        private void AppendSorting(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            if (filter.SortingColumn == null ||
                filter.SortingOrder == null ||
                filter.SortingColumn.Count != filter.SortingOrder.Count)
            {
                sql.Append(" ORDER BY cb.start_date DESC");
                return;
            }

            var orderClauses = new List<string>();

            for (int index = 0;
                index < filter.SortingColumn.Count;
                index++)
            {
                var columnName =
                    ReturnParticipantsDBColumnName(
                        filter.SortingColumn[index]);

                if (string.IsNullOrWhiteSpace(columnName))
                {
                    continue;
                }

                // Convert.ToString tolerates a null entry. Any text that starts with DESC after
                // trimming, in any case, sorts descending; everything else, including empty text,
                // sorts ascending. For example, ["UserName","Foo"] with ["desc","asc"] gives "
                // ORDER BY u.display_name DESC".
                var sortOrder =
                    (Convert.ToString(filter.SortingOrder[index]) ?? string.Empty)
                        .Trim()
                        .StartsWith("DESC", StringComparison.OrdinalIgnoreCase)
                        ? "DESC"
                        : "ASC";

                orderClauses.Add(
                    $"{columnName} {sortOrder}");
            }

            // If every key was unknown, the list is empty and the default newest-first order is
            // used.
            sql.Append(
                orderClauses.Any()
                    ? " ORDER BY "
                        + string.Join(", ", orderClauses)
                    : " ORDER BY cb.start_date DESC"
            );
        }

        /// <summary>
        /// Must be appended last, after ORDER BY. The second statement returns one row holding the
        /// total match count without the LIMIT, which ExecuteQuery reads as recordCount.
        /// </summary>
        private static void AppendPagination(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            if (filter.PageNumber > 0 && filter.PageLimit > 0)
            {
                sql.Append(" LIMIT @Offset, @Limit; SELECT FOUND_ROWS();");
            }
        }

        /// <summary>
        /// Supplies every name any clause can reference, whether or not that clause was appended,
        /// so any combination of filters finds its parameters.
        /// </summary>
        private static object BuildParameters(
            ParticipantTrainingFilter filter)
        {
            return new
            {
                OrganisationId = filter.OrganisationId,
                SiteIds = filter.SiteIds,
                UserIds = filter.UserIds,
                CourseIds = filter.CourseIds,
                FromDate = filter.FromDate,
                ToDate = filter.ToDate,
                Offset =
                    (filter.PageNumber - 1)
                    * filter.PageLimit,
                Limit = filter.PageLimit,
                Status =
                    (int)RecordStatus.Active,
                SearchTerm =
                    $"%{filter.SearchTerm}%",
                StatusNames =
                    filter.ParticipantsCourseStatus?
                        .Select(x => x.ToString())
                        .ToList(),
                TniIds = filter.TniIds,
                RollRoleIds = filter.RollRoleIds,
                DepartmentIds = filter.DepartmentIds,
            };
        }

        /// <summary>
        /// Uses _conn directly and does not open it, so the caller must already have an open
        /// connection. The results must be read in statement order: the rows first, then the single
        /// count row. Single throws if that count set does not hold exactly one row.
        /// </summary>
        private List<ParticipantTrainingDBO> ExecuteQuery(
            string sql,
            object parameters,
            ParticipantTrainingFilter filter,
            out int recordCount)
        {
            recordCount = 0;

            if (filter.PageNumber > 0 && filter.PageLimit > 0)
            {
                using (var multi = _conn.QueryMultiple(sql, parameters))
                {
                    var result =
                        multi.Read<ParticipantTrainingDBO>().ToList();

                    recordCount = multi.Read<int>().Single();

                    return result;
                }
            }

            // Without paging, recordCount stays 0; the caller has only the list itself to count.
            return _conn.Query<ParticipantTrainingDBO>(
                sql,
                parameters).ToList();
        }

        /// <summary>
        /// Despite its name, this appends WHERE conditions, not joins, so it must follow
        /// AppendBaseWhere. A participant is kept only if they hold one of the listed roles in the
        /// organisation and have at least one incident_sites row at any site. When SiteIds is also
        /// given, it appends the same batch-site EXISTS that AppendSiteFilter writes.
        /// </summary>
        private static void AppendRoleJoins(
            StringBuilder sql,
            ParticipantTrainingFilter filter)
        {
            if (filter.RollRoleIds == null ||
                !filter.RollRoleIds.Any())
            {
                return;
            }

            sql.Append(@"
                AND EXISTS (
                  SELECT 1
                  FROM user_mimeto_role ua
                  WHERE ua.user_id = bp.user_id
                    AND ua.org_id = @OrganisationId
                    AND ua.mimeto_role_id IN @RollRoleIds
                  )
                  AND EXISTS (
                      SELECT 1
                      FROM incident_sites i
                      WHERE i.user_id = bp.user_id
                  )");

            if (filter.SiteIds == null || !filter.SiteIds.Any())
            {
                return;
            }

            sql.Append(@"
                  AND EXISTS (
                      SELECT 1
                      FROM batch_sites bs2
                      WHERE bs2.batch_id = cb.id
                        AND bs2.site_id IN @SiteIds
                  )");
        }

        /// <summary>
        /// Queues an extraction job with status 1 for the batch. If the insert collides with a
        /// unique key, only modified_on is refreshed, so the existing row keeps its status and
        /// created_on. The return value is MySQL's affected-row count, which is reported
        /// differently for a new row and for an updated one.
        /// </summary>
        public int InsertDocumentExtractorJob(int batchId)
        {
            var isNewConnection = false;

            try
            {
                var sql = @"
                    INSERT INTO batch_attendance_ocr_jobs
                        (batch_id, status, created_on, modified_on)
                    VALUES
                        (@BatchId, 1, UTC_TIMESTAMP(), UTC_TIMESTAMP())
                    ON DUPLICATE KEY UPDATE
                        modified_on = UTC_TIMESTAMP();";

                isNewConnection = OpenConnection();
                return _conn.Execute(sql, new { BatchId = batchId });
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Returns up to limit jobs with status 1, oldest created_on first; that is the status
        /// InsertDocumentExtractorJob writes. A job refreshed by a repeated insert keeps its place
        /// in the queue, because created_on is not changed.
        /// </summary>
        public List<BatchAttendanceDocumentExtractorJobsDto> GetPendingDocumentExtractorJobs(int limit = 50)
        {
            var isNewConnection = false;

            try
            {
                var sql = @"
                    SELECT
                        id AS Id,
                        batch_id AS BatchId,
                        status AS Status,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn
                    FROM batch_attendance_ocr_jobs
                    WHERE status = 1
                    ORDER BY created_on ASC
                    LIMIT @Limit;";

                isNewConnection = OpenConnection();
                return _conn.Query<BatchAttendanceDocumentExtractorJobsDto>(sql, new { Limit = limit }).AsList();
            }
            finally
            {
                CloseConnection(isNewConnection);
            }
        }

        /// <summary>
        /// Maps a sort key (a result property of the participant training list) to the column
        /// the select reads it from. An unknown key returns null and is skipped by the callers.
        /// </summary>
        private static string ReturnParticipantsDBColumnName(string sortColumn)
        {
            // Keys are trimmed, so " UserName " matches, but the switch is case-sensitive:
            // "username" falls to the default.
            switch (sortColumn?.Trim())
            {
                case "SiteName": return "s.location_name";
                case "BatchId": return "cb.id";
                case "BatchName": return "cb.batch_name";
                case "UserName": return "u.display_name";
                case "EmpCode": return "u.employee_number";
                case "FatherName": return "u.father_name";
                case "Designation": return "od.name";
                case "DateOfJoining": return "u.date_of_joining";
                case "CourseName": return "c.course_name";
                case "CourseId": return "c.id";
                case "Mode": return "c.is_online_training";
                case "TrainingStatus": return "bp.participant_course_status";
                case "BatchStatus": return "cb.batch_status";
                case "StartDate": return "cb.start_date";
                case "TNIName": return "tni.name";
                default: return null;
            }
        }
    }
}
