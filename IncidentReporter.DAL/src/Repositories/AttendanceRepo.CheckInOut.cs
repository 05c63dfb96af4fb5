/*
 * Stores and reads attendance rows: GetOpenAttendanceAsync finds a user's IN_PROGRESS row in an
 * organisation, InsertCheckInAsync opens a new one and returns its id, and UpdateCheckOutAsync
 * closes a row by that id. The read methods feed lists, single records, the latest status, map
 * points and travel stats from the same table, joined to users and incident_locations for names.
 * Every query here keeps only rows with status = 1, so rows with any other status are invisible to
 * all of them. The two session constants are the only values this code writes into session_status.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The attendance records as AttendanceBLL writes and reads them: a check-in opens a row
    /// (session IN_PROGRESS), the check-out closes it (session COMPLETED, duration in minutes).
    /// </summary>
    public partial class AttendanceRepo
    {
        /// <summary>
        /// GetOpenAttendanceAsync matches only this value, so a row counts as open until
        /// UpdateCheckOutAsync writes SessionCompleted over it.
        /// </summary>
        public const string SessionInProgress = "IN_PROGRESS";
        public const string SessionCompleted = "COMPLETED";

        /// <summary>
        /// Shared select list for the list and by-id reads; it needs the aliases a, u and il from
        /// their joins. UserName trims the joined names, so a first name "Ann" with a null last
        /// name gives "Ann". AttendanceTime repeats check_in_time, and geofence_config lands in
        /// GeofenceConfigRaw.
        /// </summary>
        private const string AttendanceColumns = @"a.id AS AttendanceId, a.user_id AS UserId,
                   TRIM(CONCAT(IFNULL(u.first_name, ''), ' ', IFNULL(u.last_name, ''))) AS UserName,
                   a.check_in_time AS CheckInTime, a.check_out_time AS CheckOutTime,
                   a.check_in_comment AS CheckInComment, a.check_out_comment AS CheckOutComment,
                   a.session_status AS SessionStatus, a.site_id AS SiteId, il.location_name AS SiteName,
                   a.check_in_time AS AttendanceTime, a.check_in_photo AS CheckInPhoto, a.check_out_photo AS CheckOutPhoto,
                   a.check_in_latitude AS CheckInLatitude, a.check_in_longitude AS CheckInLongitude,
                   a.check_out_latitude AS CheckOutLatitude, a.check_out_longitude AS CheckOutLongitude,
                   a.geofence_config AS GeofenceConfigRaw, a.created_on AS CreatedOn, a.updated_on AS UpdatedOn";

        /// <summary>The user's open (checked-in, not checked-out) record in the organisation, latest first.</summary>
        public async Task<AttendanceRecordDBO> GetOpenAttendanceAsync(int userId, int orgId)
        {
            // Ordering by check_in_time DESC with LIMIT 1 returns the newest IN_PROGRESS row when
            // several exist. Unlike the list reads, the geofence column maps to GeofenceConfig
            // here.
            return await QueryFirstOrDefaultAsync<AttendanceRecordDBO>(@"SELECT id AS Id, user_id AS UserId, organisation_id AS OrganisationId,
                       site_id AS SiteId, check_in_time AS CheckInTime, check_in_comment AS CheckInComment,
                       check_in_photo AS CheckInPhoto, check_in_latitude AS CheckInLatitude, check_in_longitude AS CheckInLongitude,
                       geofence_config AS GeofenceConfig, created_on AS CreatedOn, created_by AS CreatedBy
                FROM attendance
                WHERE user_id = @UserId AND organisation_id = @OrgId AND status = 1 AND session_status = @Session
                ORDER BY check_in_time DESC LIMIT 1;",
                new { UserId = userId, OrgId = orgId, Session = SessionInProgress }).ConfigureAwait(false);
        }

        public async Task<int> InsertCheckInAsync(AttendanceRecordDBO record)
        {
            // session_status and status are fixed to IN_PROGRESS and 1 whatever the record holds,
            // and record.Id and the check-out fields are not used. LAST_INSERT_ID runs in the same
            // batch, so the scalar result is the id of the row just inserted.
            return await ExecuteScalarAsync(@"INSERT INTO attendance (user_id, organisation_id, site_id, check_in_time, check_in_comment,
                       check_in_photo, check_in_latitude, check_in_longitude, geofence_config, session_status, status,
                       created_on, created_by, updated_on, updated_by)
                VALUES (@UserId, @OrganisationId, @SiteId, @CheckInTime, @CheckInComment, @CheckInPhoto, @CheckInLatitude,
                       @CheckInLongitude, @GeofenceConfig, @Session, 1, @CreatedOn, @CreatedBy, @UpdatedOn, @UpdatedBy);
                SELECT LAST_INSERT_ID();",
                new
                {
                    record.UserId, record.OrganisationId, record.SiteId, record.CheckInTime, record.CheckInComment, record.CheckInPhoto,
                    record.CheckInLatitude, record.CheckInLongitude, record.GeofenceConfig, Session = SessionInProgress,
                    record.CreatedOn, record.CreatedBy, record.UpdatedOn, record.UpdatedBy
                }).ConfigureAwait(false);
        }

        public async Task<int> UpdateCheckOutAsync(AttendanceRecordDBO record)
        {
            // The row is found by id and status = 1 only; session_status is not part of the WHERE.
            // Duration and geofence_config are written as given by the record, and session_status
            // is always set to COMPLETED.
            return await ExecuteAsync(@"UPDATE attendance SET check_out_time = @CheckOutTime, check_out_comment = @CheckOutComment,
                       check_out_photo = @CheckOutPhoto, check_out_latitude = @CheckOutLatitude, check_out_longitude = @CheckOutLongitude,
                       duration = @Duration, geofence_config = @GeofenceConfig, session_status = @Session,
                       updated_on = @UpdatedOn, updated_by = @UpdatedBy
                WHERE id = @Id AND status = 1;",
                new
                {
                    record.Id, record.CheckOutTime, record.CheckOutComment, record.CheckOutPhoto, record.CheckOutLatitude,
                    record.CheckOutLongitude, record.Duration, record.GeofenceConfig, Session = SessionCompleted,
                    record.UpdatedOn, record.UpdatedBy
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// The organisation's records filtered by date (a UTC range), user, sites and a search on the
        /// user or site name; sorted by a known column and paged (PageNumber from 1). The count is
        /// of all the rows the filter matches.
        /// </summary>
        public async Task<AttendanceResult> GetAttendanceListAsync(int orgId, AttendanceFilterParam filter, DateTime? fromUtc, DateTime? toUtc)
        {
            // These two conditions are always present; every optional filter below is appended and
            // the whole list is joined with AND.
            var where = new List<string> { "a.organisation_id = @OrgId", "a.status = 1" };
            var p = new DynamicParameters();
            p.Add("OrgId", orgId);
            // The range is half-open on check_in_time, so a check-in exactly at toUtc belongs to
            // the next range and is never counted twice.
            if (fromUtc.HasValue) { where.Add("a.check_in_time >= @FromUtc"); p.Add("FromUtc", fromUtc.Value); }
            if (toUtc.HasValue) { where.Add("a.check_in_time < @ToUtc"); p.Add("ToUtc", toUtc.Value); }
            // A UserId of zero or less means no user filter.
            if (filter.UserId > 0) { where.Add("a.user_id = @UserId"); p.Add("UserId", filter.UserId); }
            // A null or empty site list adds no condition, so every site matches; a non-empty list
            // is expanded by Dapper into the IN list.
            if (filter.SiteId != null && filter.SiteId.Any()) { where.Add("a.site_id IN @SiteIds"); p.Add("SiteIds", filter.SiteId); }
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                where.Add("(CONCAT(IFNULL(u.first_name, ''), ' ', IFNULL(u.last_name, '')) LIKE @Search OR il.location_name LIKE @Search)");
                // The trimmed term is wrapped in % for a substring match, and one parameter serves
                // both the user-name and the site-name test. Any % or _ typed by the user acts as
                // a LIKE wildcard.
                p.Add("Search", "%" + filter.SearchTerm.Trim() + "%");
            }

            // Maps the client's sort names, case-insensitively, to SQL expressions. UserName and
            // SiteName point at select aliases, while CheckInTime and AttendanceTime both sort on
            // check_in_time.
            var sortable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "UserName", "UserName" }, { "SiteName", "SiteName" }, { "CheckInTime", "a.check_in_time" },
                { "CheckOutTime", "a.check_out_time" }, { "SessionStatus", "a.session_status" }, { "Duration", "a.duration" },
                { "AttendanceTime", "a.check_in_time" }, { "CreatedOn", "a.created_on" }
            };
            // The last argument is the ordering passed as the fallback.
            string orderBy = SortClause.Build(sortable, filter.SortingColumn, filter.SortingOrder, "a.check_in_time DESC");

            // The rows query and the count share this text, so both see the same filter. LEFT
            // JOINs keep records whose user or site row is missing, with null names, and the
            // search condition needs the u and il aliases.
            string from = @" FROM attendance a
                LEFT JOIN users u ON u.id = a.user_id
                LEFT JOIN incident_locations il ON il.id = a.site_id
                WHERE " + string.Join(" AND ", where);
            string paging = "";
            // A PageLimit of zero or less returns every matching row. Offset example: PageNumber 3
            // with PageLimit 20 gives offset 40; PageNumber 0 or 1 gives 0.
            if (filter.PageLimit > 0)
            {
                paging = " LIMIT @Limit OFFSET @Offset";
                p.Add("Limit", filter.PageLimit);
                p.Add("Offset", Math.Max(filter.PageNumber - 1, 0) * filter.PageLimit);
            }

            // The flag from OpenConnectionAsync is handed to CloseConnectionAsync in finally, so
            // the close step runs even when a query throws.
            bool opened = false;
            try
            {
                opened = await OpenConnectionAsync().ConfigureAwait(false);
                // Duration is added only in this list query; the by-id read does not select it.
                var rows = (await _conn.QueryAsync<AttendanceRecordDTO>("SELECT " + AttendanceColumns + ", a.duration AS Duration" + from
                    + " ORDER BY " + orderBy + paging, p).ConfigureAwait(false)).ToList();
                // The count has no ORDER BY or paging, so it counts every matching row, while
                // RecordCount is only the size of this page.
                int total = await _conn.ExecuteScalarAsync<int>("SELECT COUNT(*)" + from, p).ConfigureAwait(false);
                return new AttendanceResult { AttendanceList = rows, RecordCount = rows.Count, TotalRecordCount = total };
            }
            finally { await CloseConnectionAsync(opened).ConfigureAwait(false); }
        }

        public async Task<AttendanceRecordByIdDTO> GetAttendanceByIdAsync(int orgId, int attendanceId)
        {
            // Adds Status, CreatedBy and UpdatedBy to the shared columns. The organisation check
            // means an id from another organisation gives no record.
            return await QueryFirstOrDefaultAsync<AttendanceRecordByIdDTO>("SELECT " + AttendanceColumns + @", a.status AS Status,
                       a.created_by AS CreatedBy, a.updated_by AS UpdatedBy
                FROM attendance a
                LEFT JOIN users u ON u.id = a.user_id
                LEFT JOIN incident_locations il ON il.id = a.site_id
                WHERE a.id = @Id AND a.organisation_id = @OrgId AND a.status = 1;",
                new { Id = attendanceId, OrgId = orgId }).ConfigureAwait(false);
        }

        /// <summary>The user's latest record (any organisation), or null when the user has none.</summary>
        public AttendanceStatusDTO GetLatestAttendanceStatus(int userId)
        {
            bool opened = false;
            try
            {
                opened = OpenConnection();
                // Synchronous, and without an organisation filter. A tie on check_in_time is
                // broken by the higher id, and there is no users join, so no UserName.
                return _conn.QueryFirstOrDefault<AttendanceStatusDTO>(@"SELECT a.user_id AS UserId, a.organisation_id AS OrganisationId,
                           a.site_id AS SiteId, il.location_name AS SiteName, a.session_status AS SessionStatus,
                           a.check_in_time AS CheckInTime, a.check_out_time AS CheckOutTime,
                           a.check_in_latitude AS CheckInLatitude, a.check_in_longitude AS CheckInLongitude,
                           a.check_out_latitude AS CheckOutLatitude, a.check_out_longitude AS CheckOutLongitude,
                           a.geofence_config AS GeofenceConfigRaw
                    FROM attendance a
                    LEFT JOIN incident_locations il ON il.id = a.site_id
                    WHERE a.user_id = @UserId AND a.status = 1
                    ORDER BY a.check_in_time DESC, a.id DESC LIMIT 1;", new { UserId = userId });
            }
            finally { CloseConnection(opened); }
        }

        /// <summary>The user's check-in/check-out points between two UTC instants, in time order.</summary>
        public async Task<List<AttendanceLocationDTO>> GetAttendanceLocationsAsync(int userId, int orgId, DateTime fromUtc, DateTime toUtc)
        {
            // Null coordinates come back as 0, so a missing point reads as 0,0. An open record's
            // CheckOutTime equals its check-in time. The time window is half-open on
            // check_in_time.
            return await QueryListAsync<AttendanceLocationDTO>(@"SELECT IFNULL(a.check_in_latitude, 0) AS CheckInLatitude,
                       IFNULL(a.check_in_longitude, 0) AS CheckInLongitude, IFNULL(a.check_out_latitude, 0) AS CheckOutLatitude,
                       IFNULL(a.check_out_longitude, 0) AS CheckOutLongitude, a.check_in_time AS CheckInTime,
                       IFNULL(a.check_out_time, a.check_in_time) AS CheckOutTime, il.location_name AS SiteName, il.short_code AS SiteCode
                FROM attendance a
                LEFT JOIN incident_locations il ON il.id = a.site_id
                WHERE a.user_id = @UserId AND a.organisation_id = @OrgId AND a.status = 1
                  AND a.check_in_time >= @FromUtc AND a.check_in_time < @ToUtc
                ORDER BY a.check_in_time;",
                new { UserId = userId, OrgId = orgId, FromUtc = fromUtc, ToUtc = toUtc }).ConfigureAwait(false);
        }

        /// <summary>The stats row the midnight job wrote for the user between two UTC instants, latest first.</summary>
        public async Task<UserAttendanceStatsDTO> GetUserAttendanceStatsAsync(int userId, int orgId, DateTime fromUtc, DateTime toUtc)
        {
            // Status is the result of the comparison status = 1, and the WHERE already demands
            // that, so it is always 1. The window applies to created_on, and the newest row wins.
            return await QueryFirstOrDefaultAsync<UserAttendanceStatsDTO>(@"SELECT id AS Id, user_id AS UserId, organisation_id AS OrganisationId,
                       kms_travelled AS KmsTravelled, google_maps_polyline AS GoogleMapsPolyline, created_on AS CreatedOn,
                       modified_on AS ModifiedOn, status = 1 AS Status
                FROM user_attendance_stats
                WHERE user_id = @UserId AND organisation_id = @OrgId AND status = 1
                  AND created_on >= @FromUtc AND created_on < @ToUtc
                ORDER BY created_on DESC LIMIT 1;",
                new { UserId = userId, OrgId = orgId, FromUtc = fromUtc, ToUtc = toUtc }).ConfigureAwait(false);
        }
    }
}
