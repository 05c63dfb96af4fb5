/*
 * Reads course and training data from MySQL through Dapper for three reports: the remark on each
 * course of a training need identification, the batches a set of users take part in, and weekly
 * and yearly training metrics for an organisation's sites. Each method opens the repository's
 * shared connection with OpenConnection and keeps the flag it returns. It passes that flag to
 * CloseConnection in a finally block, so the close step runs whether the query succeeds or throws.
 * The metrics method runs a weekly query, then a yearly query, on that one connection and merges
 * both result sets into a single TrainingMetrics object.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Dapper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// Get courses with record status active for a training need identification
        /// </summary>
        /// <param name="tniId"></param>
        /// <param name="organisationId"></param>
        /// <returns></returns>
        public async Task<List<KeyValuePair<string, string>>> GetCoursesWithRemarksByTniId(int tniId, int organisationId)
        {
            // Stays false if OpenConnection throws, so the finally block then passes false to
            // CloseConnection rather than the result of an open that never finished.
            var isOpened = false;
            var coursesWithRemarks = new List<KeyValuePair<string, string>>();
            try
            {
                // Both the link row and the course itself must carry the active status. A course
                // that is inactive drops out even when its link to the identification is still
                // active, and the inner join drops links whose course row is missing.
                var sqlQuery = @"
                   SELECT c.course_name AS CourseName,
                   tc.remarks AS Remark
                   FROM training_need_identification_courses tc
                   INNER JOIN courses c ON tc.course_id = c.Id
                   WHERE tc.training_need_identification_id = @TniId
                   AND tc.organisation_id = @OrgId
                   AND tc.status = @Status
                   AND c.status = @Status";
                var queryParameters = new
                {
                    TniId = tniId,
                    OrgId = organisationId,
                    Status = RecordStatus.Active
                };
                isOpened = this.OpenConnection();
                var results = await _conn.QueryAsync(sqlQuery, queryParameters);
                // Rows come back as dynamic objects, so a NULL column arrives as null and is
                // turned into an empty string. For example, a course named "Fire Safety" with a
                // NULL remark yields the pair ("Fire Safety", ""). A list is used rather than a
                // dictionary, so two courses with the same name both stay in the result.
                foreach (var row in results)
                {
                    string courseName = row.CourseName != null ? Convert.ToString(row.CourseName) : string.Empty;
                    string remark = row.Remark != null ? Convert.ToString(row.Remark) : string.Empty;
                    coursesWithRemarks.Add(new KeyValuePair<string, string>(courseName, remark));
                }
                return coursesWithRemarks;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // Get batches where user is participant
        public List<CourseBatchesDBO> GetBatchesWhereUserIsParticipant(List<int> userIds, int organisationId)
        {
            var hasConnection = false;
            try
            {
                // One row is produced per course, batch, participant status and user. GROUP_CONCAT
                // DISTINCT folds the course's several sites into one string; a course at sites 3
                // and 7 gives StringSiteIds "3, 7" together with the matching site names. The
                // inner joins leave out courses that have no site row or no matching creator in
                // users.
                var sql = @"
                                SELECT 
                                    c.id AS CourseId,
                                    c.course_name AS CourseName,
                                    c.organisation_id AS OrganisationId,
                                    c.is_online_training AS IsOnlineTraining,
                                    bp.batch_id AS BatchId,
                                    cb.batch_status AS BatchStatus,
                                    bp.participant_course_status AS ParticipantStatus,
                                    GROUP_CONCAT(DISTINCT cs.site_id SEPARATOR ', ') AS StringSiteIds,
                                    GROUP_CONCAT(DISTINCT il.location_name SEPARATOR ', ') AS SiteNames,
                                    bp.user_id AS BatchParticipantUserId,
                                    u.display_name AS CreatedByName,
                                    c.created_on AS CreatedOn
                                FROM batch_participants AS bp
                                JOIN course_batches AS cb 
                                      ON cb.id = bp.batch_id 
                                     AND cb.status = @Status
                                JOIN courses AS c 
                                      ON c.id = cb.course_id 
                                     AND c.status = @Status
                                JOIN course_sites AS cs 
                                      ON cs.course_id = c.id
                                JOIN incident_locations AS il 
                                      ON il.id = cs.site_id
                                JOIN users AS u 
                                      ON u.id = c.created_by
                                WHERE c.organisation_id = @OrgId
                                  AND cb.batch_status IN @BatchStatuses
                                  AND bp.user_id IN @UserIds
                                  AND bp.status = @Status
                                GROUP BY 
                                    c.id,
                                    c.course_name,
                                    c.organisation_id,
                                    c.is_online_training,
                                    cb.batch_status,
                                     bp.batch_id,
                                    bp.participant_course_status,
                                    bp.user_id,
                                    u.display_name,
                                    c.created_on;";
                // Dapper expands both list parameters into IN lists. Only pending and completed
                // batches are matched, so batches in any other batch status are left out.
                var parameters = new
                {
                    UserIds = userIds,
                    OrgId = organisationId,
                    Status = (int)RecordStatus.Active,
                    BatchStatuses = new List<CourseBatchStatus> { CourseBatchStatus.PENDING, CourseBatchStatus.COMPLETED }
                };
                hasConnection = this.OpenConnection();
                // A buffered query reads every row into memory before returning, so the finally
                // block can release the connection without cutting off the results.
                return _conn.Query<CourseBatchesDBO>(sql, parameters, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(hasConnection);
            }
        }

        /// <summary>
        /// Get weekly and yearly training metrics for a organisation, split by site and by Role Status.
        /// </summary>
        /// <param name="connection">MySQL connection</param>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="siteIds">Site IDs to report on</param>
        /// <param name="periods">Week and year boundaries of the report</param>
        /// <returns>TrainingMetrics object with weekly and yearly totals</returns>
        public TrainingMetrics GetTrainingMetricsForOrg(
            MySqlConnection connection,
            int orgId,
            List<int> siteIds,
            WeeklyReportPeriods periods)
        {
            // Holds what OpenConnection returned, so that the finally block passes CloseConnection
            // the same value.
            bool hasConnection = false;
            try
            {
                // Pass all params as regular DateTime
                var weeklyParams = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    WeekStart = periods.WeekStart,
                    WeekEnd = periods.WeekEnd
                };

                // Uses the same organisation, status and sites as the weekly parameters, but over
                // the year window, so the two result sets differ only in their date range.
                var yearlyParams = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    YearStart = periods.YearStart,
                    YearEnd = periods.YearEnd
                };



                // Execute raw queries via Dapper
                hasConnection = this.OpenConnection();
                // Runs the weekly query first, bounded by WeekStart and WeekEnd, and reads all of
                // its rows into a list before the next query uses the connection.
                var weeklyRows = _conn.Query<dynamic>(
                    WeeklyTrainingMainQuery,
                    weeklyParams,
                    buffered: true
                ).ToList();

                // Runs the yearly query second, on the same open connection. Its rows feed the
                // yearly eight-hour figures.
                var yearlyRows = _conn.Query<dynamic>(
                    YearlyTraining8HrsQuery,
                    yearlyParams,
                    buffered: true
                ).ToList();

                //  Build the TrainingMetrics object manually
                var metrics = new TrainingMetrics();

                // Populate weekly counts & site hours from weeklyRows
                BuildWeeklyMetrics(metrics, weeklyRows);

                // Populate yearly 8hr compliance & site yearly hours from yearlyRows
                BuildYearlyMetrics(metrics, yearlyRows);

                // Ensure that siteId has a zero entry even if "no training".
                EnsureAllSitesPresent(metrics, siteIds);

                // Returns the metrics only after the weekly build, the yearly build and the
                // zero-entry pass have all run on the same object.
                return metrics;
            }
            finally
            {
                CloseConnection(hasConnection);
            }
        }

    }
}
