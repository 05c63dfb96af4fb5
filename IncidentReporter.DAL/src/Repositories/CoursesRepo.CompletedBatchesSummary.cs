/*
 * Computes figures for training registers and dashboards, and handles batch membership driven by
 * roles. GetCompletedBatchesSummary builds one SQL statement from a fixed body plus optional
 * filters, then sums per-batch figures into a single row. The static helpers fill per-site metric
 * dictionaries so every requested site has an entry with zeros where nothing was counted. The role
 * methods join course_batches through training_need_identification to its role rows, to find or
 * soft-delete the batches a role is targeted by. Each public method opens the connection and
 * closes it in finally.
 */
using Dapper;
using IncidentReporter.DAL.Constants;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// For each 8-hour row, writes the on-role and off-role counts into that site's metric.
        /// Existing values are replaced, not added to. A site not yet in the dictionary gets a new
        /// metric holding only these two counts. A null count becomes 0 through ToInt.
        /// </summary>
        private static void MergeEightHourCounts(
        Dictionary<int, TrainingMetric> metrics,
        IEnumerable<dynamic> results8Hrs)
        {
            foreach (var row in results8Hrs)
            {
                int siteId = (int)row.SiteId;
                int onRoleCount = ToInt(row.OnRolePeopleCompleted8Hrs);
                int offRoleCount = ToInt(row.OffRolePeopleCompleted8Hrs);

                if (metrics.TryGetValue(siteId, out TrainingMetric existing))
                {
                    existing.OnRolePeopleCompleted8Hrs = onRoleCount;
                    existing.OffRolePeopleCompleted8Hrs = offRoleCount;
                }
                else
                {
                    metrics[siteId] = new TrainingMetric
                    {
                        OnRolePeopleCompleted8Hrs = onRoleCount,
                        OffRolePeopleCompleted8Hrs = offRoleCount
                    };
                }
            }
        }
        /// <summary>
        /// Adds an empty TrainingMetric for every requested site id that is not yet present. Sites
        /// already present keep their data. A repeated id in siteIds is harmless: the filter runs
        /// lazily, so the second occurrence finds the key already added.
        /// </summary>
        private static void EnsureAllSitesPresent(
        Dictionary<int, TrainingMetric> metrics,
        List<int> siteIds)
        {
            foreach (var id in siteIds.Where(id => !metrics.ContainsKey(id)))
            {
                metrics[id] = new TrainingMetric();
            }
        }
        /// <summary>
        /// Same guarantee for the flat TrainingMetrics shape. Each per-site dictionary gets a zero
        /// (0 or 0.0) for every site it lacks, and existing values are never touched.
        /// </summary>
        private static void EnsureAllSitesPresent(TrainingMetrics metrics, List<int> siteIds)
        {
            foreach (var id in siteIds)
            {
                SetIfAbsent(metrics.SiteOnRoleTrainedCount, id, 0);
                SetIfAbsent(metrics.SiteOffRoleTrainedCount, id, 0);
                SetIfAbsent(metrics.SiteOnRoleHours, id, 0.0);
                SetIfAbsent(metrics.SiteOffRoleHours, id, 0.0);
                SetIfAbsent(metrics.SiteOnRolePeopleCount, id, 0);
                SetIfAbsent(metrics.SiteYearlyOnRoleTotalPeople, id, 0);
                SetIfAbsent(metrics.SiteYearlyPeopleCompleted8Hrs, id, 0);
                SetIfAbsent(metrics.SiteYearlyOnRoleHours, id, 0.0);
                SetIfAbsent(metrics.SiteAverageTrainingHours, id, 0.0);
                SetIfAbsent(metrics.SitePeopleCompleted8Hrs, id, 0);
            }
        }
        /// <summary>
        /// Writes the default only when the key is absent, so a computed figure is never
        /// overwritten.
        /// </summary>
        private static void SetIfAbsent<T>(Dictionary<int, T> dict, int key, T defaultValue)
        {
            if (!dict.ContainsKey(key))
                dict[key] = defaultValue;
        }
        /// <summary>
        /// Null, such as a SUM over no rows, becomes 0. Other values go through Convert, so a
        /// decimal 8 from SUM becomes 8. Convert.ToInt32 rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        private static int ToInt(dynamic value) => value == null ? 0 : Convert.ToInt32(value);
        private static double ToDouble(dynamic value) => value == null ? 0 : Convert.ToDouble(value);
        /// <summary>
        /// Sums the per-batch figures of the inner query into one
        /// TrainingRegisterSummaryCountsV2DTO. The SQL is built in a StringBuilder because the
        /// site, course and date conditions are added only when given.
        /// </summary>
        public TrainingRegisterSummaryCountsV2DTO GetCompletedBatchesSummary(BatchFilters batchFilters)
        {
            var canCloseConnection = false;
            try
            {
                var sql = new System.Text.StringBuilder();

                // The inner query yields one row per active batch of an active course in the given
                // organisations. Each LEFT JOIN subquery is grouped by batch_id first, so the
                // joins cannot multiply rows, and a missing subquery row becomes 0 through
                // COALESCE. Man-hours count only for completed batches: course_hrs 4 with 10
                // distinct participants and 3 contractor rows gives 4 × (10 + 3) = 52. The
                // employee and contractor user counts cover completed participants whose active
                // user has that user_type. TotalParticipantsTrained adds completed users to all
                // contractor rows of the batch.
                sql.Append(@"
                                SELECT
                                    SUM(t.BatchTrainingManHours) AS TotalTrainingManHours,
                                    SUM(t.IsBatchCompleted) AS TotalTrainingCompletedCount,
                                    SUM(t.CompletedParticipants + t.ContractorParticipantsCount) AS TotalParticipantsTrained,
                                    SUM(t.UserEmployeeParticipantsCount) AS UserEmployeeParticipantsCount,
                                    SUM(t.UserContractorParticipantsCount) AS UserContractorParticipantsCount,
                                    SUM(t.ContractorParticipantsCount) AS ContractorParticipantsCount
                                FROM (
                                    SELECT
                                        cb.id,
                                        CASE WHEN cb.batch_status = @BatchStatusCompleted
                                             THEN (c.course_hrs * (COALESCE(pc.ParticipantCount, 0) + COALESCE(bcp.ContractorParticipantsCount, 0)))
                                             ELSE 0
                                        END AS BatchTrainingManHours,
                                        COALESCE(
                                            pcc.CompletedParticipants,
                                            0
                                        ) AS CompletedParticipants,
                                        COALESCE(
                                            ucc.UserEmployeeParticipantsCount,
                                            0
                                        ) AS UserEmployeeParticipantsCount,
                                        COALESCE(
                                            ucc.UserContractorParticipantsCount,
                                            0
                                        ) AS UserContractorParticipantsCount,
                                        COALESCE(
                                            bcp.ContractorParticipantsCount,
                                            0
                                        ) AS ContractorParticipantsCount,
                                        CASE
                                            WHEN cb.batch_status = @BatchStatusCompleted
                                                THEN 1
                                            ELSE 0
                                        END
                                            AS IsBatchCompleted
                                    FROM course_batches cb
                                    JOIN courses c ON c.id = cb.course_id

                                    LEFT JOIN (
                                        SELECT
                                            bp.batch_id,
                                            COUNT(
                                                DISTINCT bp.user_id
                                            ) AS ParticipantCount
                                        FROM batch_participants bp
                                        WHERE bp.status = @RecordStatusActive
                                        GROUP BY bp.batch_id
                                    ) pc ON pc.batch_id = cb.id

                                    LEFT JOIN (
                                        SELECT
                                            bp.batch_id,
                                            COUNT(
                                                DISTINCT bp.user_id
                                            ) AS CompletedParticipants
                                        FROM batch_participants bp
                                        WHERE bp.status = @RecordStatusActive
                                          AND bp.participant_course_status = 'Completed'
                                        GROUP BY bp.batch_id
                                    ) pcc ON pcc.batch_id = cb.id

                                    LEFT JOIN (
                                        SELECT
                                            bp.batch_id,
                                            COUNT(DISTINCT CASE WHEN u.user_type = 'Employee' THEN bp.user_id END) AS UserEmployeeParticipantsCount,
                                            COUNT(DISTINCT CASE WHEN u.user_type = 'Contractor' THEN bp.user_id END) AS UserContractorParticipantsCount
                                        FROM batch_participants bp
                                        LEFT JOIN users u ON u.id = bp.user_id
                                            AND u.status = @RecordStatusActive
                                        WHERE bp.status = @RecordStatusActive
                                          AND bp.participant_course_status = 'Completed'
                                        GROUP BY bp.batch_id
                                    ) ucc ON ucc.batch_id = cb.id

                                    LEFT JOIN (
                                        SELECT
                                            bcp.batch_id,
                                            COUNT(*) AS ContractorParticipantsCount
                                        FROM batch_contractor_participants bcp
                                        WHERE bcp.status = @RecordStatusActive
                                        GROUP BY bcp.batch_id
                                    ) bcp ON bcp.batch_id = cb.id

                                    WHERE c.organisation_id IN @OrgId
                                      AND cb.status = @RecordStatusActive
                                      AND c.status = @RecordStatusActive");

                // Appended inside the inner query, before it is closed below, so it narrows which
                // batches are summed. A batch is kept when a batch_sites row links it to any of
                // the sites. A null or empty SiteId list adds no site condition.
                if (batchFilters.SiteId != null && batchFilters.SiteId.Count > 0)
                {
                    sql.Append(@"
                                    AND EXISTS (
                                      SELECT 1
                                      FROM batch_sites s
                                      WHERE s.batch_id = cb.id
                                        AND s.site_id IN @SiteId
                                    )
                                ");
                }


                // Likewise, a null or empty CourseId list means every course.
                if (batchFilters.CourseId != null && batchFilters.CourseId.Count > 0)
                {
                    sql.Append(" AND cb.course_id IN @CourseId ");
                }

                // Add date filter if provided
                if (batchFilters.FromDate != null)
                {
                    // The date range applies only when both ends are given, so a FromDate alone
                    // adds nothing. BETWEEN includes both ends.
                    if (batchFilters.ToDate != null)
                    {
                        sql.Append(" AND cb.start_date BETWEEN @FromDate AND @ToDate ");
                    }
                }

                // Closes the inner query, so every filter must be appended before this line.
                sql.Append(@"
                                ) AS t;
                            ");


                // OrgId is used with IN, so it must be a list. BatchStatusCompleted is the
                // upper-case name of BatchStatus.Completed and is compared as text with
                // batch_status. The active record status goes in as its integer.
                var dataBag = new
                {
                    OrgId = batchFilters.OrgId,
                    CourseId = batchFilters.CourseId,
                    SiteId = batchFilters.SiteId,
                    FromDate = batchFilters.FromDate,
                    ToDate = batchFilters.ToDate,
                    RecordStatusActive = (int)RecordStatus.Active,
                    BatchStatusCompleted = BatchStatus.Completed.ToString().ToUpper(),
                };
                canCloseConnection = OpenConnection();
                // The aggregate query returns a single row. The null fallback still guarantees
                // callers an object, never null.
                var results = _conn.Query<TrainingRegisterSummaryCountsV2DTO>(sql.ToString(), dataBag).FirstOrDefault();
                if (results == null)
                {
                    results = new TrainingRegisterSummaryCountsV2DTO();
                }

                return results;
            }
            finally
            {
                CloseConnection(canCloseConnection);
            }
        }

        public List<int> FetchBatchIdsdsByRoleIds(List<int> roleIds)
        {
            var canCloseConnection = false;
            try
            {
                // A batch counts when its TNI is active and has an active role link to any of
                // roleIds. The join yields one row per matching role link, so a batch whose TNI
                // lists two of the roles appears twice in the result.
                string query = @"SELECT 
	                                cb.id
                                FROM course_batches AS cb
                                JOIN training_need_identification AS tni ON tni.id = cb.training_need_identification_id AND tni.status = @Status
                                JOIN training_need_identification_roles AS tnir ON tnir.training_need_identification_id = tni.id AND tnir.status = @Status
                                WHERE tnir.mimeto_role_id IN @RoleIds AND cb.status = @Status;";
                var dataBag = new
                {
                    RoleIds = roleIds,
                    Status = (int)RecordStatus.Active
                };
                canCloseConnection = OpenConnection();
                return _conn.Query<int>(query, dataBag).ToList();
            }
            finally
            {
                CloseConnection(canCloseConnection);
            }
        }

        public int DeleteUserFromBatchParticipantByRoleIds(List<int> roleIds, int modifiedById, int userId)
        {
            var canCloseConnection = false;
            try
            {
                // Soft-deletes the user's active participant rows in active batches whose active
                // TNI targets any of the roles, and stamps the modifier and the UTC time. The
                // result is the row count Execute reports, which is 0 when the user is in none of
                // those batches.
                string query = @"UPDATE batch_participants AS bp
                                JOIN course_batches AS cb 
                                    ON cb.id = bp.batch_id 
                                JOIN training_need_identification AS tni 
                                    ON tni.id = cb.training_need_identification_id
                                JOIN training_need_identification_roles AS tnir 
                                    ON tnir.training_need_identification_id = tni.id
                                SET
                                    bp.modified_on = @ModifiedOn,
                                    bp.modified_by = @ModifiedBy,
                                    bp.status = @InActiveStatus
                                WHERE
                                    cb.status = @Status
                                    AND tni.status = @Status
                                    AND tnir.status = @Status
                                    AND bp.status = @Status
                                    AND bp.user_id = @UserId
                                    AND tnir.mimeto_role_id IN @RoleIds;";
                canCloseConnection = OpenConnection();
                var dataBag = new
                {
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedById,
                    UserId = userId,
                    RoleIds = roleIds,
                    Status = (int)RecordStatus.Active,
                    InActiveStatus = (int)RecordStatus.Inactive
                };
                return _conn.Execute(query, dataBag);

            }
            finally
            {
                CloseConnection(canCloseConnection);
            }
        }

        public List<int> FetchBatchIdsWhereGivenUserIdIsPartOf(List<int> batchIds, int userId)
        {
            // A null or empty id list returns an empty list without running a query.
            if (batchIds == null || !batchIds.Any())
            {
                return new List<int>();
            }

            var canCloseConnection = false;
            try
            {
                // Returns those of the given batches where the user has an active participant row.
                // There is no DISTINCT, so a batch id repeats if the user has several active rows
                // in that batch.
                string query = @"SELECT bp.batch_id
                                 FROM batch_participants AS bp
                                 WHERE bp.batch_id IN @BatchIds
                                    AND bp.user_id = @UserId AND bp.status = @Status;";
                var dataBag = new
                {
                    BatchIds = batchIds,
                    UserId = userId,
                    Status = (int)RecordStatus.Active
                };
                canCloseConnection = OpenConnection();
                return _conn.Query<int>(query, dataBag).ToList();

            }
            finally
            {
                CloseConnection(canCloseConnection);
            }
        }

        public List<int> GetUserBatchIds(int userId)
        {
            var query = "SELECT batch_id FROM batch_participants WHERE user_id = @UserId AND status = @Status";
            return _conn.Query<int>(query, new { UserId = userId, Status = (int)RecordStatus.Active })
                        .ToList();
        }
    }
}
