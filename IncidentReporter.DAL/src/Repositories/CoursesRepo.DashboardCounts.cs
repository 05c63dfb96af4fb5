/*
 * Computes training dashboard counts with Dapper from the courses, course batches, batch
 * participants and batch sites tables. Each method starts from a fixed aggregate SQL query and
 * appends optional site and date conditions only when the filter supplies them. It then opens the
 * shared connection, reads a single row into a counts DTO, and passes the flag OpenConnection
 * returned to CloseConnection in a finally block. Status is bound to RecordStatus.Active and
 * applied to every joined table.
 */
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// Site-level counts, one per completed participant row: a person who completes two batches
        /// counts twice. ManHoursTrained adds course_hrs once per such row, so three completers of
        /// a 4-hour course give 12. CriteriaBasedPeopleTrained counts only rows whose course hours
        /// are at least durationCriteria.
        /// </summary>
        public async Task<CourseDashboardCountsDTO> GetDashboardCounts(
                   DashboardCountFilters filter,
            int siteId,
            int orgId,
            int durationCriteria)
        {
            // Starts false so the finally block has a defined value if an exception is thrown
            // before OpenConnection runs.
            bool shouldClose = false;
            try
            {
                // Dynamic WHERE builder
                var sqlBuilder = new System.Text.StringBuilder(@"
                    SELECT
                        COUNT(bp.id) AS PeopleTrained,
                        SUM(c.course_hrs) AS ManHoursTrained,
                        COUNT(CASE WHEN c.course_hrs >= @Duration THEN bp.id END) AS CriteriaBasedPeopleTrained
                    FROM course_batches cb
                    INNER JOIN batch_sites bs 
                        ON cb.id = bs.batch_id
                    INNER JOIN batch_participants bp 
                        ON cb.id = bp.batch_id
                    INNER JOIN courses c 
                        ON cb.course_id = c.id
                    WHERE bp.participant_course_status = 'Completed'
                      AND cb.status = @Status
                      AND bs.status = @Status
                      AND bp.status = @Status
                      AND c.status = @Status
                      AND bs.organisation_id = @OrgId
                      AND bs.site_id = @SiteId");

                // A null filter or a missing bound leaves that condition out, so all start dates
                // are counted; both bounds are inclusive on the batch start date.
                if (filter?.FromDate != null)
                    sqlBuilder.Append(" AND cb.start_date >= @FromDate");

                if (filter?.ToDate != null)
                    sqlBuilder.Append(" AND cb.start_date <= @ToDate");

                // The connection is opened only after the SQL text is finished, just before the
                // query runs.
                shouldClose = OpenConnection();

                // Aggregates without GROUP BY always yield one row; when nothing matches, the
                // COUNTs are 0 but the SUM for ManHoursTrained is NULL in SQL.
                var result = await _conn.QueryFirstOrDefaultAsync<CourseDashboardCountsDTO>(
                    sqlBuilder.ToString(),
                    new
                    {
                        SiteId = siteId,
                        OrgId = orgId,
                        FromDate = filter?.FromDate,
                        ToDate = filter?.ToDate,
                        Status = RecordStatus.Active,
                        Duration = durationCriteria
                    });

                return result;
            }
            finally
            {
                // Runs on both success and exception.
                CloseConnection(shouldClose);
            }
        }

        // Individual User Dashboard
        public async Task<IndividualCourseDashboardCountsDTO> GetIndividualDashboardCounts(
            MultiDashboardCountFilters filter,
            int userId,
            int orgId,
            int durationCriteria
        )
        {
            bool shouldClose = false;
            try
            {
                // Starts from the user's own participant rows and filters by the course's
                // organisation rather than a batch site. Completed and pending rows are both kept
                // and split by the CASE expressions. CourseCriteriaCount counts every row meeting
                // the duration, whether completed or not.
                var sqlBuilder = new System.Text.StringBuilder(@"
                    SELECT
                        -- Trainings pending (user is participant but not completed)
                        COUNT(CASE WHEN bp.participant_course_status != 'Completed' THEN 1 END) AS TrainingsPending,

                        -- Trainings completed
                        COUNT(CASE WHEN bp.participant_course_status = 'Completed' THEN 1 END) AS TrainingsCompleted,

                        -- Duration compliance (all batches with course hrs >= @Duration)
                        COUNT(CASE WHEN c.course_hrs >= @Duration THEN 1 END) AS CourseCriteriaCount,

                        -- Duration compliance (only completed with course hrs >= @Duration)
                        COUNT(CASE WHEN c.course_hrs >= @Duration 
                                   AND bp.participant_course_status = 'Completed' THEN 1 END) AS CourseCriteriaCompletedCount
                    FROM batch_participants bp
                    INNER JOIN course_batches cb ON bp.batch_id = cb.id
                    INNER JOIN courses c ON cb.course_id = c.id
                    WHERE bp.status = @Status
                      AND cb.status = @Status
                      AND c.status = @Status
                      AND c.organisation_id = @OrgId
                      AND bp.user_id = @UserId");

                // ✅ Filter by batch sites if provided
                if (filter?.SiteIds != null && filter.SiteIds.Any())
                {
                    // EXISTS keeps each participant row once even when the batch is linked to
                    // several of the chosen sites, where a join would repeat it and inflate every
                    // count. Without SiteIds, batches at any site count.
                    sqlBuilder.Append(@"
                        AND EXISTS (
                            SELECT 1
                            FROM batch_sites bs
                            WHERE bs.batch_id = cb.id
                              AND bs.status = @Status
                              AND bs.site_id IN @SiteIds
                        )");
                }

                // ✅ Date filters
                if (filter?.FromDate != null)
                    sqlBuilder.Append(" AND cb.start_date >= @FromDate");

                // Inclusive upper bound, matching the site-level query.
                if (filter?.ToDate != null)
                    sqlBuilder.Append(" AND cb.start_date <= @ToDate");

                shouldClose = OpenConnection();

                // All four columns are COUNTs, so a user with no matching rows still gets one row
                // of zeros.
                var result = await _conn.QueryFirstOrDefaultAsync<IndividualCourseDashboardCountsDTO>(
                    sqlBuilder.ToString(),
                    new
                    {
                        UserId = userId,
                        SiteIds = filter?.SiteIds,   // Dapper binds list → IN @SiteIds
                        OrgId = orgId,
                        FromDate = filter?.FromDate,
                        ToDate = filter?.ToDate,
                        Status = RecordStatus.Active,
                        Duration = durationCriteria
                    });

                return result;
            }
            finally
            {
                CloseConnection(shouldClose);
            }
        }

    }
}
