/*
 * Reads and writes work-permit data in MySQL through Dapper, using the `_conn` connection held by
 * `BaseRepo`. Most methods follow one pattern: set a flag to false, call `OpenConnection` inside
 * `try`, run one SQL statement with an anonymous parameter object, then pass the flag to
 * `CloseConnection` in `finally`. `InsertWorkPermitStatusAsync` and
 * `InsertWorkPermitReminderStatus` skip that pair and use `_conn` as it stands. Writes that accept
 * a transaction hand it to Dapper, so a caller can commit related calls together, such as
 * soft-deleting company users and then bulk-inserting new ones. Most reads filter on
 * `RecordStatus.Active`, and reminder rows are merged by `WorkPermitUid` after loading.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.GeneralSvcs;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class WorkPermitRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors only pass their argument on to `BaseRepo`; the `_conn` used by every
        /// method here comes from there, built either from a connection string or from an existing
        /// connection.
        /// </summary>
        public WorkPermitRepo(string connectionString) : base(connectionString) { }
        public WorkPermitRepo(MySqlConnection conn) : base(conn) { }



        /// <summary>
        /// Stores one status row for an organisation, with its enum name, a display name in past
        /// tense and its numeric enum value as the position; nothing checks whether the row already
        /// exists.
        /// </summary>
        public async Task InsertWorkPermitStatusAsync(int orgId, WorkPermitStatusEnum status)
        {
            // The enum name is stored as the status name and is also the fallback display name;
            // for example, `Submit` is stored with name "Submit" and past-tense name "Submitted".
            var nameFromEnum = status.ToString();

            string pastTense = "";
            // The position is the numeric enum value, so reordering or renumbering the enum
            // changes the stored positions.
            int position = (int)status;
       
            // Statuses not listed below fall back to the enum name, so a new enum member still
            // gets a usable display name.
            switch (status)
            {
                case WorkPermitStatusEnum.Draft: pastTense = "Draft"; break;
                case WorkPermitStatusEnum.Submit: pastTense = "Submitted"; break;
                case WorkPermitStatusEnum.PartiallyApprove: pastTense = "Partially Approved"; break;
                case WorkPermitStatusEnum.Clarify: pastTense = "Clarified"; break;
                case WorkPermitStatusEnum.Approve: pastTense = "Approved"; break;
                case WorkPermitStatusEnum.Cancel: pastTense = "Canceled"; break;
                case WorkPermitStatusEnum.Reject: pastTense = "Rejected"; break;
                case WorkPermitStatusEnum.Close: pastTense = "Closed"; break;
                case WorkPermitStatusEnum.ExtensionRequest: pastTense = "Extension Requested"; break;
                case WorkPermitStatusEnum.ExtensionApprove: pastTense = "Extension Approved"; break;
                case WorkPermitStatusEnum.ExtensionPartiallyApprove: pastTense = "Extension Partially Approved"; break;
                case WorkPermitStatusEnum.ExtensionReject: pastTense = "Extension Rejected"; break;
                default: pastTense = nameFromEnum; break;
            }

            // The same `@SystemUserId` fills both `created_by` and `modified_by`, so a new status
            // row starts out as created and last modified by the same user.
            const string sql = @"
                            INSERT INTO work_permit_statuses
                            (organisation_id, past_tense_name, name, position, status, created_by, modified_by, created_on, modified_on) 
                            VALUES 
                            (@OrgId, @PastTenseName, @Name, @Position, @Status, @SystemUserId, @SystemUserId, @CreatedOn, @ModifiedOn);";

            // `Status` and `SystemUserId` are fixed at 1 for every row; `CreatedOn` and
            // `ModifiedOn` come from two separate `DateTime.UtcNow` reads, so they can differ by a
            // few ticks.
            var parameters = new
            {
                OrgId = orgId,
                PastTenseName = pastTense,
                Name = nameFromEnum,
                Position = position,
                Status = 1,
                SystemUserId = 1,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow
            };

            // The connection is used as it is, without the OpenConnection/CloseConnection pair, so
            // it must already be open when this is called.
            await _conn.ExecuteAsync(sql, parameters);
        }

        /// <summary>
        /// Returns the organisation's active shifts as a list, which is empty when the organisation
        /// has none.
        /// </summary>
        public async Task<List<WorkPermitShiftTiming>> GetWorkPermitShiftTimingsByOrganisationAsync(int orgId)
        {
            // The flag starts false so that `finally` still has a value to pass if
            // `OpenConnection` throws before assigning it.
            bool isOpened = false;
            try
            {
                // Opening inside `try` means the `finally` block calls `CloseConnection` even when
                // the query fails.
                isOpened = OpenConnection();

                var parameters = new { OrgId = orgId, Status = RecordStatus.Active };

                // `TIME_FORMAT` hands `EndTime` back as text such as "18:30:00", while
                // `GetShiftByIdAsync` selects the raw `shift_end_time`, so the two methods fill
                // `EndTime` from different column forms.
                const string sql = @"
                                SELECT 
                                    os.id AS Id,
                                    os.shift_name AS Name,
                                    TIME_FORMAT(os.shift_end_time, '%H:%i:%s') AS EndTime,
                                    os.shift_start_time_hours AS StartTimeHours
                                FROM work_permit_organisation_shifts os
                                WHERE os.organisation_id = @OrgId
                                AND os.status = @Status";

                // `ConfigureAwait(false)` lets the rest of the method resume without the captured
                // context; it is the only await here written that way.
                var results = await _conn.QueryAsync<WorkPermitShiftTiming>(sql, parameters).ConfigureAwait(false);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up a shift by id alone, with no organisation filter, and returns `OrganisationId`,
        /// which the list query above does not select.
        /// </summary>
        public async Task<WorkPermitShiftTiming> GetShiftByIdAsync(int shiftId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new { ShiftId = shiftId, Status = RecordStatus.Active };

                const string sql = @"SELECT 
                                id AS Id,
                                shift_name AS Name,
                                shift_end_time AS EndTime,
                                shift_start_time_hours AS StartTimeHours,
                                organisation_id AS OrganisationId
                             FROM work_permit_organisation_shifts
                             WHERE id = @ShiftId AND status = @Status";

                // Returns null when the shift does not exist or is not active.
                return await _conn.QueryFirstOrDefaultAsync<WorkPermitShiftTiming>(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts every user in one call; Dapper runs the statement once per list item, all inside
        /// the caller's transaction.
        /// </summary>
        public async Task InsertWorkPermitCompanyUsersBulkAsync(List<WorkPermitCompanyUserDBO> users, MySqlTransaction transaction)
        {
            // An empty or null list returns before the connection is touched.
            if (users == null || users.Count == 0)
                return;

            bool isOpened = false;
            try
            {
                // The connection is opened even though a transaction is passed, because Dapper
                // runs the statement on `_conn` and the transaction must belong to that same
                // connection.
                isOpened = OpenConnection();

                // Each `@` name must match a property of `WorkPermitCompanyUserDBO`, since the
                // list items themselves are the parameter objects.
                const string sql = @"
                        INSERT INTO work_permit_company_users
                            (company_name, user_email,country_code, mobile_number, work_permit_id, organisation_id, status, created_on, created_by)
                        VALUES
                            (@CompanyName, @UserEmail, @CountryCode, @MobileNumber, @WorkPermitId, @OrganisationId, @Status, @CreatedOn, @CreatedBy);";
                await _conn.ExecuteAsync(sql, users, transaction: transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks the permit's active contacts as inactive instead of deleting them, so they can be
        /// replaced by a new bulk insert in the same transaction.
        /// </summary>
        public async Task SoftDeleteWorkPermitCompanyUsers(int workPermitId, int organisationId, MySqlTransaction transaction)
        {

            bool isOpened = false;
            try
            {
                // Two status values are bound: only rows currently `Active` are matched, and each
                // is set to `Inactive`, so rows already inactive are left as they are.
                var parameters = new
                {
                    WorkPermitId = workPermitId,
                    OrganisationId = organisationId,
                    InActive = RecordStatus.Inactive,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                const string sql = @"
                                UPDATE work_permit_company_users
                                SET status = @InActive,
                                    modified_on = CURRENT_TIMESTAMP
                                WHERE work_permit_id = @WorkPermitId
                                  AND organisation_id = @OrganisationId
                                  AND status = @Status;";

                // Only this permit's rows in this organisation change; the affected-row count that
                // `ExecuteAsync` returns is discarded.
                await _conn.ExecuteAsync(sql, parameters, transaction: transaction);

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the contact details (company, email, mobile number, country code) of the
        /// permit's active contacts, not numeric ids; the list is empty when there are none.
        /// </summary>
        public async Task<List<WorkPermitCompanyUsersDTO>> GetActiveWorkPermitCompanyUserIds(int permitId, int orgId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    PermitId = permitId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                const string sql = @"
                    SELECT company_name AS CompanyName,
                           user_email AS UserEmail,
                           mobile_number AS MobileNumber,
                           country_code AS CountryCode
                    FROM work_permit_company_users
                    WHERE status = @Status
                      AND work_permit_id = @PermitId
                      AND organisation_id = @OrgId;";


                var result = await _conn.QueryAsync<WorkPermitCompanyUsersDTO>(sql, parameters);
                return result.ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// DISTINCT keeps a user listed against the same location more than once from appearing
        /// twice.
        /// </summary>
        public List<int> GetUserIdsByWorkPermitSite(int incidentLocationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The filter uses only the location id, so neither record status nor organisation
                // narrows the result.
                const string sql = @"
                            SELECT DISTINCT user_id 
                              FROM incident_sites 
                             WHERE incident_location_id = @IncidentLocationId;
                        ";

                var parameters = new
                {
                    IncidentLocationId = incidentLocationId
                };

                // Runs synchronously, unlike most methods here, so it blocks the calling thread
                // until the query returns.
                return _conn.Query<int>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts one reminder row and returns its new id, read back with `LAST_INSERT_ID()`.
        /// </summary>
        public async Task<int> InsertWorkPermitReminder(WorkPermitReminderDBO reminder, IDbTransaction transaction = null)
        {
            bool isOpened = false;

            try
            {
                // Only the first entry of `reminder.UserId` is stored; an empty list stores 0, and
                // a null list makes `FirstOrDefault` throw `ArgumentNullException`. Several users
                // therefore take one call each with the same `WorkPermitUid`, and
                // `GetWorkPermitRemindersByWorkPermitId` merges those rows back together.
                var parameters = new
                {
                    OrganisationId = reminder.OrganisationId,
                    WorkPermitId = reminder.WorkPermitId,
                    UserId = reminder.UserId.FirstOrDefault(),
                    Days = reminder.Days,
                    Hours = reminder.Hours,
                    Minutes = reminder.Minutes,
                    Notification = reminder.Notification,
                    Email = reminder.Email,
                    Whatsapp = reminder.Whatsapp,
                    ReminderTime = reminder.ReminderTime,
                    WorkPermitUid = reminder.WorkPermitUid,
                    CreatedBy = reminder.CreatedBy,
                    CreatedOn = reminder.CreatedOn,
                    Status = reminder.Status
                };

                isOpened = OpenConnection();

                // `LAST_INSERT_ID()` is scoped to the MySQL connection, so in this batch it yields
                // the id of the row just inserted, and `ExecuteScalarAsync` reads it as the
                // method's result.
                const string sql = @"
                                INSERT INTO work_permit_reminders
                                (organisation_id, work_permit_id, user_id, days, hours, minutes, 
                                 notification, email, whatsapp, reminder_time, work_permit_uid, 
                                 created_by, created_on, status)
                                VALUES
                                (@OrganisationId, @WorkPermitId, @UserId, @Days, @Hours, @Minutes, 
                                 @Notification, @Email, @Whatsapp, @ReminderTime, @WorkPermitUid, 
                                 @CreatedBy, @CreatedOn, @Status);
                                SELECT LAST_INSERT_ID();";

                // The transaction is passed through so the insert can commit or roll back with the
                // caller's other writes; when it is null the statement runs on its own.
                return await _conn.ExecuteScalarAsync<int>(sql, parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Records one delivery of a reminder; the connection must already be open, because this
        /// method does not open or close it.
        /// </summary>
        public async Task InsertWorkPermitReminderStatus(WorkPermitReminderStatusDBO reminderStatus, IDbTransaction transaction = null)
        {

            // Both timestamps and the trigger values come from the DBO, so the caller must set
            // `CreatedOn` and `ModifiedOn`; the database does not fill them here.
            const string sql = @"INSERT INTO work_permit_reminder_status
                            (organisation_id, reminder_id, work_permit_id, user_id, reminder_status, triggered_on, reminder_trigger_date, created_on, modified_on)
                            VALUES
                            (@OrganisationId, @ReminderId, @WorkPermitId, @UserId, @ReminderStatus, @TriggeredOn, @ReminderTriggerDate, @CreatedOn, @ModifiedOn);";

            var parameters = new
            {
                OrganisationId = reminderStatus.OrganisationId,
                ReminderId = reminderStatus.ReminderId,
                WorkPermitId = reminderStatus.WorkPermitId,
                UserId = reminderStatus.UserId,
                ReminderStatus = reminderStatus.ReminderStatus,
                TriggeredOn = reminderStatus.TriggeredOn,
                ReminderTriggerDate = reminderStatus.ReminderTriggerDate,
                CreatedOn = reminderStatus.CreatedOn,
                ModifiedOn = reminderStatus.ModifiedOn
            };

            // The optional transaction is passed positionally into Dapper's transaction argument;
            // when it is null, the insert stands alone.
            await _conn.ExecuteAsync(sql, parameters, transaction);

        }

        /// <summary>
        /// Soft-deletes every reminder of the permit by setting status to false, and returns the
        /// number of rows changed; their delivery records stay until removed separately.
        /// </summary>
        public async Task<int> DeleteWorkPermitRemindersByWorkPermitId(int workPermitId, IDbTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                // There is no status filter, so reminders that are already inactive also get a
                // fresh `modified_on`.
                const string sql = @"UPDATE work_permit_reminders 
                                 SET status = FALSE, modified_on = NOW() 
                                 WHERE work_permit_id = @WorkPermitId";

                var parameters = new { WorkPermitId = workPermitId };

                isOpened = OpenConnection();

                // The third positional argument to `ExecuteAsync` is Dapper's transaction
                // parameter, so this update joins the caller's transaction when one is given.
                return await _conn.ExecuteAsync(sql, parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Unlike reminders, delivery records are removed for good; the return value is the number
        /// of rows deleted, which is 0 when there were none.
        /// </summary>
        public async Task<int> DeleteWorkPermitReminderStatusByWorkPermitId(int workPermitId, IDbTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                // Rows are matched by permit id only, with no organisation or status condition.
                const string sql = @"DELETE from work_permit_reminder_status
                                 WHERE work_permit_id = @WorkPermitId";

                var parameters = new { WorkPermitId = workPermitId };

                isOpened = OpenConnection();

                return await _conn.ExecuteAsync(sql, parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs synchronously and returns one DTO per `WorkPermitUid`, each carrying every distinct
        /// user id found across that uid's active rows.
        /// </summary>
        public List<WorkPermitReminderDTO> GetWorkPermitRemindersByWorkPermitId(int workPermitId)
        {


            bool isOpened = false;
            try
            {
                // The `ORDER BY` on `reminder_time` also orders the result: LINQ `GroupBy` keeps
                // groups in the order their keys first appear, so groups come out by earliest
                // reminder time, and `group.First()` is each group's earliest row.
                const string sql = @"SELECT 
                                mr.work_permit_uid AS WorkPermitUid,
                                mr.user_id AS UserIdRaw,
                                mr.days AS Days,
                                mr.hours AS Hours,
                                mr.minutes AS Minutes,
                                mr.notification AS Notification,
                                mr.email AS Email,
                                mr.whatsapp AS Whatsapp,
                                mr.reminder_time AS ReminderTime
                                FROM work_permit_reminders AS mr
                                WHERE mr.work_permit_id = @WorkPermitId AND mr.status = @Status
                                ORDER BY mr.reminder_time ASC";

                var parameters = new
                {
                    WorkPermitId = workPermitId,
                    Status = RecordStatus.Active
                };

                // The connection is opened only after the SQL and parameters are ready, which
                // keeps the open span as short as the query itself.
                isOpened = OpenConnection();

                // Only active reminders are read, so ones soft-deleted above are left out.
                var resultsList = _conn.Query<WorkPermitReminderDBO>(sql, parameters).ToList();

                // For example, a raw value of "12" becomes the text "[12]", which is parsed into a
                // list holding 12 and stored back on the same row object.
                resultsList.ForEach(x =>
                {
                    // The user_id column holds one user id per row (INT), so each row's raw text is
                    // read as a one-item JSON array before grouping; rows that share a WorkPermitUid
                    // are then merged into one reminder.
                    var userIds = Helper.JSONDeserializeWithHandling<List<int>>("[" + x.UserIdRaw + "]");
                    x.UserId = userIds;
                });

                //Group by WorkPermitUid 
                var grouped = resultsList
               .GroupBy(item => item.WorkPermitUid)
               .Select(group => new WorkPermitReminderDTO
               {
                   WorkPermitUid = group.Key,
                   UserId = group.SelectMany(g => g.UserId).Distinct().ToList(),
                   Days = group.First().Days,
                   Hours = group.First().Hours,
                   Minutes = group.First().Minutes,
                   Notification = group.First().Notification,
                   Email = group.First().Email,
                   Whatsapp = group.First().Whatsapp,
                   ReminderTime = group.First().ReminderTime
               }).ToList();

                // Example: rows (uid A, user 5), (uid A, user 7) and (uid B, user 5) yield two
                // reminders, A with users [5, 7] and B with [5]. Days, hours, minutes, channels
                // and time come from each group's first row, so differing values in later rows of
                // the same uid are dropped, and `Distinct` removes repeated user ids.
                return grouped;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns the active permit of this organisation with its site, department, status and
        /// initiator names, or null when there is none. CategoryIds is not filled here.
        /// </summary>
        public async Task<WorkPermitDBO> GetWorkPermitById(int orgId, int workPermitId)
        {
            bool isOpened = false;
            try
            {
                // The `LEFT JOIN`s keep the permit even when its site, department, initiator or
                // status row is missing; the matching name columns are then null.
                const string sql = @"
                    SELECT
                        wp.id AS Id,
                        wp.organisation_id AS OrganisationId,
                        wp.uid AS Uid,
                        wp.site_id AS SiteId,
                        il.location_name AS SiteName,
                        wp.department_id AS DepartmentId,
                        d.name AS DepartmentName,
                        wp.department_incharge_id AS DepartmentInchargeId,
                        wp.initiated_by AS InitiatedBy,
                        u.display_name AS InitiatedByName,
                        wp.work_permit_status_id AS WorkPermitStatusId,
                        s.name AS WorkPermitStatusName,
                        wp.checks_json AS ChecksJson,
                        wp.is_online AS IsOnline,
                        wp.shift_id AS ShiftId,
                        wp.start_date AS StartDate,
                        wp.end_date AS EndDate,
                        wp.start_time AS StartTime,
                        wp.end_time AS EndTime,
                        wp.due_date AS DueDate,
                        wp.description AS Description,
                        wp.contractor AS Contractor,
                        wp.company_id AS CompanyId,
                        wp.project_id AS ProjectId,
                        wp.status AS Status,
                        wp.created_on AS CreatedOn,
                        wp.created_by AS CreatedBy,
                        wp.modified_on AS ModifiedOn,
                        wp.modified_by AS ModifiedBy
                    FROM work_permits wp
                    LEFT JOIN incident_locations il ON il.id = wp.site_id
                    LEFT JOIN departments d ON d.id = wp.department_id
                    LEFT JOIN users u ON u.id = wp.initiated_by
                    LEFT JOIN work_permit_statuses s ON s.id = wp.work_permit_status_id
                    WHERE wp.id = @WorkPermitId
                      AND wp.organisation_id = @OrgId
                      AND wp.status = @Status";

                isOpened = OpenConnection();
                // Because the query also filters on organisation, a permit id that belongs to
                // another organisation gives null, just as a missing or inactive permit does; the
                // status is cast to `int` here, while other queries bind the enum directly.
                return await _conn.QueryFirstOrDefaultAsync<WorkPermitDBO>(sql, new
                {
                    WorkPermitId = workPermitId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }

}
