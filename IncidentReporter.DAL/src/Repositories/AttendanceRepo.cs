/*
 * Collects the day's movement for the travel stats. The expected order is GetDistinctUserIdsAsync,
 * then GetUserAttendanceRecordsAsync for each user and organisation, then
 * InsertUserAttendanceStatsAsync with the computed distance and polyline. Each read takes its
 * window from DateTime.UtcNow when it is called, so it is the last 24 hours rather than a calendar
 * day, and separate calls see slightly shifted windows.
 */
using Dapper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Attendance check-in/check-out records and the per-user travel stats built from them. The
    /// stats cover the records of the last day (the midnight job's day).
    /// </summary>
    public partial class AttendanceRepo : BaseRepo
    {
        public AttendanceRepo(MySqlConnection conn) : base(conn)
        {
        }

        public AttendanceRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Users with an attendance record checked in during the last day.
        /// </summary>
        public async Task<IEnumerable<int>> GetDistinctUserIdsAsync()
        {
            bool isOpened = false;
            try
            {
                isOpened = await OpenConnectionAsync().ConfigureAwait(false);
                // DISTINCT runs across every organisation, so the result is user ids only and the
                // organisation is supplied separately to the next call.
                return await _conn.QueryAsync<int>(@"SELECT DISTINCT user_id FROM attendance
                                                     WHERE status = 1 AND check_in_time >= @Since
                                                     ORDER BY user_id;", new { Since = DateTime.UtcNow.AddDays(-1) }).ConfigureAwait(false);
            }
            finally { await CloseConnectionAsync(isOpened).ConfigureAwait(false); }
        }

        /// <summary>
        /// The user's check-in and check-out points of the last day in the organisation, in time
        /// order, each as "latitude,longitude".
        /// </summary>
        public async Task<List<string>> GetUserAttendanceRecordsAsync(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = await OpenConnectionAsync().ConfigureAwait(false);
                // The check-in and check-out points are merged into one time-ordered list. Both
                // halves filter on check_in_time, so a check-out belongs to the window of its
                // check-in. Points with a missing coordinate are skipped, an open record gives
                // only its check-in point, and UNION ALL keeps repeated points.
                var points = await _conn.QueryAsync<string>(@"SELECT point FROM (
                                                                  SELECT CONCAT(check_in_latitude, ',', check_in_longitude) AS point, check_in_time AS at_time
                                                                  FROM attendance
                                                                  WHERE user_id = @UserId AND organisation_id = @OrgId AND status = 1 AND check_in_time >= @Since
                                                                    AND check_in_latitude IS NOT NULL AND check_in_longitude IS NOT NULL
                                                                  UNION ALL
                                                                  SELECT CONCAT(check_out_latitude, ',', check_out_longitude), check_out_time
                                                                  FROM attendance
                                                                  WHERE user_id = @UserId AND organisation_id = @OrgId AND status = 1 AND check_in_time >= @Since
                                                                    AND check_out_time IS NOT NULL AND check_out_latitude IS NOT NULL AND check_out_longitude IS NOT NULL
                                                              ) p ORDER BY at_time;",
                    new { UserId = userId, OrgId = orgId, Since = DateTime.UtcNow.AddDays(-1) }).ConfigureAwait(false);
                return points.ToList();
            }
            finally { await CloseConnectionAsync(isOpened).ConfigureAwait(false); }
        }

        public async Task InsertUserAttendanceStatsAsync(int userId, double distance, string polyline, int orgId)
        {
            // Every call adds a new row, created_on taken from the current UTC time; running twice
            // for one user gives two rows, and GetUserAttendanceStatsAsync reads the newest.
            await ExecuteAsync(@"INSERT INTO user_attendance_stats (user_id, organisation_id, kms_travelled, google_maps_polyline, created_on, status)
                                 VALUES (@UserId, @OrgId, @Kms, @Polyline, @CreatedOn, 1);",
                new { UserId = userId, OrgId = orgId, Kms = distance, Polyline = polyline, CreatedOn = DateTime.UtcNow }).ConfigureAwait(false);
        }
    }
}
