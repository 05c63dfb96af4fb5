/*
 * Data access for appointments and appointment_settings, run with Dapper over the connection held
 * by BaseRepo. Every method opens the connection, runs one or two statements and closes it in
 * finally, passing back the flag that OpenConnection returned. The reads share column and join
 * constants whose aliases match the DBO property names. They only see rows with status 1, and the
 * writes insert status 1 and stamp UTC times. Where an organisation has several active settings,
 * the lookups take the one with the lowest id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Appointments of users with an organisation (appointments) and the organisation's appointment
    /// settings: opening hours, slot length and size, auto-approval (appointment_settings), as
    /// AppointmentsBLL and the user data export read and write them.
    /// </summary>
    public partial class AppointmentsRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors only hand over to BaseRepo, which supplies the _conn that every method
        /// here uses.
        /// </summary>
        public AppointmentsRepo(string connectionString) : base(connectionString) { }

        public AppointmentsRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// The aliases must match AppointmentDBO property names for Dapper to fill them. The u., o.
        /// and il. prefixes mean these columns work only when AppointmentJoins follows them.
        /// </summary>
        private const string AppointmentColumns = @"a.id AS Id, a.user_id AS UserId, u.mobile_number AS MobileNumber,
                u.country_code AS CountryCode, u.display_name AS UserName, a.organisation_id AS OrganisationId,
                o.organisation_name AS OrganisationName, a.appointment_start_time AS AppointmentStartTime,
                a.appointment_end_time AS AppointmentEndTime, a.approval_status AS ApprovalStatus, a.purpose AS Purpose,
                a.location_id AS LocationId, il.location_name AS LocationName, a.created_on AS CreatedOn, a.modified_on AS ModifiedOn";

        /// <summary>
        /// Starts with a space so it can be appended straight after a column list. The LEFT JOINs
        /// keep an appointment whose user, organisation or location row is missing, leaving those
        /// names null.
        /// </summary>
        private const string AppointmentJoins = @" FROM appointments a
                LEFT JOIN users u ON u.id = a.user_id
                LEFT JOIN organisations o ON o.id = a.organisation_id
                LEFT JOIN incident_locations il ON il.id = a.location_id";

        /// <summary>
        /// Same scheme as AppointmentColumns, for AppointmentSettingDBO. It needs SettingJoins for
        /// the o. and il. columns.
        /// </summary>
        private const string SettingColumns = @"s.id AS Id, s.organisation_id AS OrganisationId, o.organisation_name AS OrganisationName,
                s.start_time AS StartTime, s.end_time AS EndTime, s.appointments_limit_per_slot AS AppointmentsLimitPerSlot,
                s.slot_duration AS SlotDuration, s.auto_approval AS AutoApproval, s.working_days AS WorkingDays,
                s.location_id AS LocationId, il.location_name AS LocationName, s.created_on AS CreatedOn, s.modified_on AS ModifiedOn";

        private const string SettingJoins = @" FROM appointment_settings s
                LEFT JOIN organisations o ON o.id = s.organisation_id
                LEFT JOIN incident_locations il ON il.id = s.location_id";

        /// <summary>
        /// Only these keys can reach ORDER BY, so caller strings never enter the SQL text, and
        /// unknown names are dropped. Matching ignores case, so "username" finds u.display_name.
        /// </summary>
        private static readonly Dictionary<string, string> SortColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AppointmentStartTime", "a.appointment_start_time" },
            { "AppointmentEndTime", "a.appointment_end_time" },
            { "UserName", "u.display_name" },
            { "OrganisationName", "o.organisation_name" },
            { "ApprovalStatus", "a.approval_status" },
            { "LocationName", "il.location_name" },
            { "CreatedOn", "a.created_on" }
        };

        /// <summary>
        /// One page of the organisations' appointments, filtered by a search over the user's name
        /// and number and the purpose, a period of start times, sites and a user; the number of all
        /// matches comes out in total. With no sorting the newest start comes first. pageNumber is the
        /// row offset, which AppointmentsBLL works out from the page index.
        /// </summary>
        public List<AppointmentDBO> GetAppointments(List<int> orgIds, int? pageNumber, int? pageLimit, string searchTerm,
            List<string> sortingColumns, List<string> sortingOrders, DateTime? fromDate, DateTime? toDate,
            List<int> locationIds, int? userId, out int total)
        {
            // total is an out parameter, so it is set before the early return.
            total = 0;
            // With no organisations there is nothing to show, and no query is run.
            if (orgIds == null || orgIds.Count == 0)
                return new List<AppointmentDBO>();

            // Dapper expands IN @OrgIds into one parameter per id in the list.
            var where = new StringBuilder(" WHERE a.status = 1 AND a.organisation_id IN @OrgIds");
            // A blank or whitespace-only term adds no filter, though the Search parameter is still
            // bound below.
            if (!string.IsNullOrWhiteSpace(searchTerm))
                where.Append(" AND (u.display_name LIKE @Search OR u.mobile_number LIKE @Search OR a.purpose LIKE @Search)");
            if (fromDate.HasValue)
                where.Append(" AND a.appointment_start_time >= @FromDate");
            // The bound is inclusive on the full timestamp, so a toDate at midnight admits only
            // starts at exactly that instant of the day.
            if (toDate.HasValue)
                where.Append(" AND a.appointment_start_time <= @ToDate");
            if (locationIds != null && locationIds.Count > 0)
                where.Append(" AND a.location_id IN @LocationIds");
            // A zero or negative userId is treated as no user filter.
            if (userId.HasValue && userId.Value > 0)
                where.Append(" AND a.user_id = @UserId");

            var order = new List<string>();
            // sortingColumns[i] pairs with sortingOrders[i]. A missing order, or anything other
            // than "desc", gives ASC. For example, columns ["UserName","Bogus","CreatedOn"] with
            // orders ["desc"] give "u.display_name DESC, a.created_on ASC".
            for (int i = 0; sortingColumns != null && i < sortingColumns.Count; i++)
            {
                if (sortingColumns[i] != null && SortColumns.TryGetValue(sortingColumns[i], out var column))
                {
                    bool desc = sortingOrders != null && i < sortingOrders.Count
                        && string.Equals(sortingOrders[i], "desc", StringComparison.OrdinalIgnoreCase);
                    order.Add(column + (desc ? " DESC" : " ASC"));
                }
            }
            string orderBy = " ORDER BY " + (order.Count > 0 ? string.Join(", ", order) : "a.appointment_start_time DESC");

            // A null, zero or negative pageLimit falls back to 10 rows.
            int limit = pageLimit.GetValueOrDefault() > 0 ? pageLimit.Value : 10;
            // pageNumber goes straight to OFFSET, so 20 skips the first 20 matches. A negative or
            // null value becomes 0.
            int offset = Math.Max(pageNumber.GetValueOrDefault(), 0);

            // One object serves both queries, and members a query does not use are simply ignored.
            // The term is wrapped in % but not escaped, so % or _ typed by the user also act as
            // wildcards.
            var parameters = new
            {
                OrgIds = orgIds,
                Search = "%" + searchTerm + "%",
                FromDate = fromDate,
                ToDate = toDate,
                LocationIds = locationIds,
                UserId = userId,
                Limit = limit,
                Offset = offset
            };

            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // The count uses the same joins and filters without ORDER BY or LIMIT, so total
                // covers every match, not just this page. The two statements run separately, so
                // rows written in between can make total and the page disagree.
                total = _conn.ExecuteScalar<int>("SELECT COUNT(*)" + AppointmentJoins + where, parameters);
                return _conn.Query<AppointmentDBO>("SELECT " + AppointmentColumns + AppointmentJoins + where + orderBy
                    + " LIMIT @Limit OFFSET @Offset", parameters).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>The organisation's appointment setting, or null when it has none.</summary>
        public AppointmentSettingDBO CheckAppointmentSettingsExits(int orgId)
        {
            // GetAppointmentSettings orders by s.id, so this is the lowest-id active setting.
            // FirstOrDefault gives null for an empty list.
            return GetAppointmentSettings(new List<int> { orgId }).FirstOrDefault();
        }

        public long CreateAppointmentsetting(AppointmentSettingDBO setting)
        {
            bool openConn = false;
            try
            {
                // Both statements run in one command on the same connection, so LAST_INSERT_ID
                // returns the id of this insert. That id is what the method returns. Id and
                // OrganisationName on the setting are not written.
                const string sql = @"INSERT INTO appointment_settings
                        (organisation_id, start_time, end_time, appointments_limit_per_slot, slot_duration, auto_approval,
                         working_days, location_id, created_on, modified_on, status)
                    VALUES (@OrganisationId, @StartTime, @EndTime, @AppointmentsLimitPerSlot, @SlotDuration, @AutoApproval,
                         @WorkingDays, @LocationId, @Now, @Now, 1);
                    SELECT LAST_INSERT_ID();";
                openConn = OpenConnection();
                // created_on and modified_on share one UtcNow value, so a new row has equal
                // timestamps.
                return _conn.ExecuteScalar<long>(sql, new
                {
                    setting.OrganisationId,
                    setting.StartTime,
                    setting.EndTime,
                    setting.AppointmentsLimitPerSlot,
                    setting.SlotDuration,
                    setting.AutoApproval,
                    setting.WorkingDays,
                    setting.LocationId,
                    Now = DateTime.UtcNow
                });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        public int UpdateAppointmentsetting(AppointmentSettingDBO setting)
        {
            bool openConn = false;
            try
            {
                // organisation_id is a guard, not an updated column. An id belonging to another
                // organisation, or an inactive row, matches nothing and the method returns 0
                // affected rows.
                const string sql = @"UPDATE appointment_settings
                    SET start_time = @StartTime, end_time = @EndTime, appointments_limit_per_slot = @AppointmentsLimitPerSlot,
                        slot_duration = @SlotDuration, auto_approval = @AutoApproval, working_days = @WorkingDays,
                        location_id = @LocationId, modified_on = @Now
                    WHERE id = @Id AND organisation_id = @OrganisationId AND status = 1";
                openConn = OpenConnection();
                return _conn.Execute(sql, new
                {
                    setting.Id,
                    setting.OrganisationId,
                    setting.StartTime,
                    setting.EndTime,
                    setting.AppointmentsLimitPerSlot,
                    setting.SlotDuration,
                    setting.AutoApproval,
                    setting.WorkingDays,
                    setting.LocationId,
                    Now = DateTime.UtcNow
                });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        public List<AppointmentSettingDBO> GetAppointmentSettings(List<int> orgIds)
        {
            // An empty or null list returns no settings without touching the database.
            if (orgIds == null || orgIds.Count == 0)
                return new List<AppointmentSettingDBO>();

            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // Several active settings per organisation are all returned, lowest id first.
                return _conn.Query<AppointmentSettingDBO>("SELECT " + SettingColumns + SettingJoins
                    + " WHERE s.status = 1 AND s.organisation_id IN @OrgIds ORDER BY s.id", new { OrgIds = orgIds }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>Whether the organisation approves appointments by itself; OFF when it has no setting.</summary>
        public AutoApproval GetOrganisationAutoApprovalValue(int? orgId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // A null orgId compares as organisation_id = NULL, which matches no row. The
                // scalar is null when no row matches or auto_approval is null.
                var value = _conn.ExecuteScalar<bool?>(
                    "SELECT auto_approval FROM appointment_settings WHERE organisation_id = @OrgId AND status = 1 ORDER BY id LIMIT 1",
                    new { OrgId = orgId });
                // Anything other than true, including no setting at all, maps to OFF.
                return value == true ? AutoApproval.ON : AutoApproval.OFF;
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        public long CreateAppointment(AppointmentDBO appointment)
        {
            bool openConn = false;
            try
            {
                const string sql = @"INSERT INTO appointments
                        (user_id, organisation_id, appointment_start_time, appointment_end_time, approval_status, purpose,
                         location_id, created_on, modified_on, status)
                    VALUES (@UserId, @OrganisationId, @AppointmentStartTime, @AppointmentEndTime, @ApprovalStatus, @Purpose,
                         @LocationId, @Now, @Now, 1);
                    SELECT LAST_INSERT_ID();";
                openConn = OpenConnection();
                return _conn.ExecuteScalar<long>(sql, new
                {
                    appointment.UserId,
                    appointment.OrganisationId,
                    appointment.AppointmentStartTime,
                    appointment.AppointmentEndTime,
                    ApprovalStatus = (int?)appointment.ApprovalStatus,
                    appointment.Purpose,
                    appointment.LocationId,
                    Now = DateTime.UtcNow
                });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>The organisation's opening hours and slots, or null when it has no setting.</summary>
        public OrganisationAppointmentTimingsDBO GetOrganisationAppointmentTimings(int orgId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // Takes the same lowest-id active setting as the other lookups.
                // QueryFirstOrDefault yields null when the organisation has none.
                return _conn.QueryFirstOrDefault<OrganisationAppointmentTimingsDBO>(
                    @"SELECT start_time AS StartTime, end_time AS EndTime, slot_duration AS SlotDuration,
                             appointments_limit_per_slot AS AppointmentsLimitPerSlot
                      FROM appointment_settings WHERE organisation_id = @OrgId AND status = 1 ORDER BY id LIMIT 1",
                    new { OrgId = orgId });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>The organisation's appointments starting on the given day that are not rejected or cancelled.</summary>
        public List<AppointmentDBO> GetAppointmentsScheduledOnGivenDay(DateTime day, int orgId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // The window is half-open from day.Date to the next midnight, so the time of day
                // is ignored. For example, a day at 15:30 covers that midnight up to, but not
                // including, the following one. Rows with a null approval_status are kept
                // explicitly, because NOT IN on NULL is unknown and would drop them.
                return _conn.Query<AppointmentDBO>("SELECT " + AppointmentColumns + AppointmentJoins
                    + @" WHERE a.status = 1 AND a.organisation_id = @OrgId
                          AND a.appointment_start_time >= @DayStart AND a.appointment_start_time < @DayEnd
                          AND (a.approval_status IS NULL OR a.approval_status NOT IN (@Rejected, @Cancelled))
                         ORDER BY a.appointment_start_time",
                    new
                    {
                        OrgId = orgId,
                        DayStart = day.Date,
                        DayEnd = day.Date.AddDays(1),
                        Rejected = (int)AppointmentApprovalStatus.Rejected,
                        Cancelled = (int)AppointmentApprovalStatus.Cancelled
                    }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        public int UpdateAppointmentStatus(AppointmentApprovalStatus? approvalStatus, int appointmentId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // A null status clears the column. The result is the number of rows affected, 0
                // for an unknown or inactive id.
                return _conn.Execute(
                    "UPDATE appointments SET approval_status = @ApprovalStatus, modified_on = @Now WHERE id = @Id AND status = 1",
                    new { ApprovalStatus = (int?)approvalStatus, Now = DateTime.UtcNow, Id = appointmentId });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        public List<AppointmentDBO> GetAppointmentsByUser(int userId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // Spans every organisation the user has appointments with, newest start first.
                return _conn.Query<AppointmentDBO>("SELECT " + AppointmentColumns + AppointmentJoins
                    + " WHERE a.status = 1 AND a.user_id = @UserId ORDER BY a.appointment_start_time DESC",
                    new { UserId = userId }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>The organisation's appointments whose user's name or number, or whose purpose, holds the search term.</summary>
        public List<AppointmentDBO> GetAppointmentsInfo(int orgId, string searchTerm)
        {
            bool openConn = false;
            try
            {
                // Unlike GetAppointments, there is no paging or total, so every match for the
                // organisation comes back.
                string sql = "SELECT " + AppointmentColumns + AppointmentJoins + " WHERE a.status = 1 AND a.organisation_id = @OrgId";
                if (!string.IsNullOrWhiteSpace(searchTerm))
                    sql += " AND (u.display_name LIKE @Search OR u.mobile_number LIKE @Search OR a.purpose LIKE @Search)";
                sql += " ORDER BY a.appointment_start_time DESC";
                openConn = OpenConnection();
                // Search is bound even when the filter was not added; a query that does not
                // reference it ignores it.
                return _conn.Query<AppointmentDBO>(sql, new { OrgId = orgId, Search = "%" + searchTerm + "%" }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}
