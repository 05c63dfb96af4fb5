/*
 * Data access for permit-to-work records, run through Dapper on the shared _conn connection. Each
 * method sets a local isOpened flag from OpenConnection, runs its SQL, and hands that flag to
 * CloseConnection in a finally block, so cleanup runs even when the query throws. The methods
 * cover a count of a user's open permits, organisation shift timings, inspection links, soft
 * deletion of a permit and its child rows, and lookups of history and extension assignees keyed by
 * permit id. They also cover the daily summary query and the pending-reminder query, which works
 * with MarkPendingNotificationSent. Soft deletion sets a status column to RecordStatus.Inactive
 * and does not remove rows.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.Ptw;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static BCrypt.Net.BCrypt;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        #region Validation Related

        /// <summary>
        /// Counts the permits this user requested in the organisation that are still active records
        /// and not closed, cancelled or rejected. Only permits requested before the current UTC
        /// date are counted.
        /// </summary>
        public ActivePtwByUserDTO GetActivePtwByUser(int orgId, int userId)
        {
            // The flag starts false, so if OpenConnection throws, the finally block passes false
            // to CloseConnection.
            bool isOpened = false;
            try
            {
                // DATE(requested_on) < UTC_DATE() leaves out permits requested today by the UTC
                // calendar. A permit requested yesterday at 23:00 UTC counts, and one requested at
                // 00:30 UTC today does not.
                string qry = @"
                                SELECT 
                                    COUNT(*) AS ActivePtwCount
                                FROM permit_to_work
                                WHERE organisation_id = @OrgId
                                  AND requested_by = @UserId
                                  AND ptw_status NOT IN @ExcludedStatuses
                                  AND status = @Status
                                  AND DATE(requested_on) < UTC_DATE();";

                // Dapper expands the ExcludedStatuses list into a parenthesised value list for NOT
                // IN. The enums are cast to int so they match the integer columns.
                var parms = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    Status = (int)RecordStatus.Active,
                    ExcludedStatuses = new List<int> {
                        (int)WorkPermitStatus.Closed,
                        (int)WorkPermitStatus.Cancelled,
                        (int)WorkPermitStatus.Rejected
                    }
                };
                isOpened = OpenConnection();

                // COUNT(*) without GROUP BY always yields exactly one row, so a permit-free user
                // gets a DTO with a zero count rather than a null result.
                return _conn.QueryFirstOrDefault<ActivePtwByUserDTO>(qry, parms);

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        /// <summary>
        /// Inserts one shift row for the organisation and returns its new id. The INSERT and SELECT
        /// LAST_INSERT_ID() run as one batch inside the caller's transaction, so the transaction
        /// must belong to the same connection that _conn refers to.
        /// </summary>
        public async Task<int> InsertShiftAsync(int orgId, PtwShiftTiming shift, int createdBy, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                string qry = @"
                                INSERT INTO ptw_organisation_shifts 
                                    (shift_name, shift_end_time, shift_start_time_hours, organisation_id, created_on, created_by, modified_on, modified_by, status) 
                                VALUES 
                                    (@Name, @EndTime, @StartTimeHours, @OrganisationId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                                SELECT LAST_INSERT_ID();";
                // The modified fields are set to the creator and the current UTC time, so a new
                // row looks as if it was last changed at creation. Dapper sends the RecordStatus
                // enum as its integer value.
                var paras = new
                {
                    Name = shift.Name,
                    EndTime = shift.EndTime,
                    StartTimeHours = shift.StartTimeHours,
                    OrganisationId = orgId,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = createdBy,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = createdBy,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // MySQL tracks LAST_INSERT_ID per connection, so the scalar read here is the id
                // generated by this INSERT and not one from another session.
                return await _conn.ExecuteScalarAsync<int>(qry, paras, transaction).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the organisation's active shifts as a list, which is empty when none exist.
        /// </summary>
        public async Task<List<PtwShiftTiming>> GetPtwShiftTimingsByOrganisationAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                // TIME_FORMAT turns the stored time into an hours:minutes:seconds string, for
                // example 08:30:00, before it is mapped to EndTime.
                string qry = @"
                                SELECT 
                                    os.id AS Id,
                                    os.shift_name AS Name,
                                    TIME_FORMAT(os.shift_end_time, '%H:%i:%s') AS EndTime,
                                    os.shift_start_time_hours AS StartTimeHours
                                FROM ptw_organisation_shifts os
                                WHERE os.organisation_id = @OrgId
                                AND os.status = @Status";
                var paras = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<PtwShiftTiming>(qry, paras).ConfigureAwait(false);
                return result.ToList();
            }
            finally { CloseConnection(isOpened); }
        }
        /// <summary>
        /// Looks up one active shift by id alone. It returns null when the id is unknown or the row
        /// is inactive. The organisation is selected, not filtered, so a caller that needs a match
        /// must compare OrganisationId itself.
        /// </summary>
        public async Task<PtwShiftTiming> GetShiftByIdAsync(int shiftId)
        {
            bool isOpened = false;
            try
            {
                // Unlike the organisation-wide query, shift_end_time is read here without
                // TIME_FORMAT, so EndTime gets the column value as the driver maps it.
                string qry = @"SELECT 
                                id AS Id,
                                shift_name AS Name,
                                shift_end_time AS EndTime,
                                shift_start_time_hours AS StartTimeHours,
                                organisation_id AS OrganisationId
                             FROM ptw_organisation_shifts
                             WHERE id = @ShiftId AND status = @Status";
                var paras = new { ShiftId = shiftId, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<PtwShiftTiming>(qry, paras);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the email addresses of active company users linked to the permit within the
        /// organisation. The list is empty when none match.
        /// </summary>
        public async Task<List<string>> GetPtwCompanyUserEmails(int ptwId, int orgId)
        {
            bool isOpened = false;
            try
            {
                string qry = @"SELECT user_email FROM ptw_company_users 
                                    WHERE ptw_id = @PtwId 
                                    AND organisation_id = @OrgId 
                                    AND status = @Status";
                var paras = new
                {
                    PtwId = ptwId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var emails = await _conn.QueryAsync<string>(qry, paras);
                return emails.ToList();
            }
            finally { CloseConnection(isOpened); }

        }

        /// <summary>
        /// Dapper runs the INSERT once for each element of the list and binds each object's
        /// properties to the named parameters. An empty list sends no statement.
        /// </summary>
        public void AddInspectionsToPtw(List<PtwInspectionDBO> ptwInspections)
        {
            bool isOpened = false;
            try
            {
                var qry = @"INSERT INTO ptw_inspections 
                                (ptw_id, inspection_id, created_by, created_on, modified_by, modified_on, status)
                                VALUES 
                                (@PtwId, @InspectionId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);";
                isOpened = OpenConnection();
                _conn.Execute(qry, ptwInspections);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Marks every inspection link of the permit inactive, whatever its current status. After
        /// this call, GetInspectionIdsByPermitId returns an empty list for that permit.
        /// </summary>
        public void DeleteInspectionsByPermitId(int ptwId)
        {
            bool isOpened = false;
            try
            {
                var qry = @"
                                UPDATE ptw_inspections
                                SET 
                                status = @Status
                                WHERE 
                                ptw_id = @PtwId";
                var paras = new
                {
                    Status = RecordStatus.Inactive,
                    PtwId = ptwId
                };
                isOpened = OpenConnection();
                _conn.Execute(qry, paras);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only active links are returned, so links soft-deleted by DeleteInspectionsByPermitId are
        /// left out.
        /// </summary>
        public List<int> GetInspectionIdsByPermitId(int permitId)
        {
            bool isOpened = false;
            try
            {
                string qry = @"SELECT inspection_id FROM ptw_inspections WHERE ptw_id = @PermitId AND status = @Status";
                var paras = new { PermitId = permitId, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                return _conn.Query<int>(qry, paras).ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The soft-delete methods below each mark one table's rows for a permit inactive and
        /// return the affected-row count from ExecuteAsync. That count is 0 when nothing matched.
        /// </summary>
        public async Task<int> SoftDeleteFromConversations(int permitId)
        {
            bool isOpened = false;
            try
            {
                string qry = @"UPDATE conversations SET status = @Status WHERE ptw_id = @PermitId;";
                var paras = new { PermitId = permitId, Status = (int)RecordStatus.Inactive };
                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(qry, paras);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Marks the permit's activity rows inactive and returns the affected-row count.
        /// </summary>
        public async Task<int> SoftDeleteFromPermitToWorkActivity(int permitId)
        {
            bool isOpened = false;
            try
            {
                string qry = @"UPDATE permit_to_work_activity SET status = @Status WHERE ptw_id = @PermitId;";
                var paras = new { PermitId = permitId, Status = (int)RecordStatus.Inactive };
                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(qry, paras);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// This table links permits through permit_to_work_id rather than ptw_id. The permit id is
        /// bound to that column.
        /// </summary>
        public async Task<int> SoftDeleteFromPermitToWorkJobTypes(int permitId)
        {
            bool isOpened = false;
            try
            {
                string qry = @"UPDATE permit_to_work_job_types SET status = @Status WHERE permit_to_work_id = @PermitId;";
                var paras = new { PermitId = permitId, Status = (int)RecordStatus.Inactive };
                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(qry, paras);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Soft-deletes the permit's active PPE issues and the issued items under them. The issue
        /// ids are read first because ppe_issued_items links to issues, not to the permit.
        /// </summary>
        public async Task<int> SoftDeleteFromPpeIssuesCascade(int permitId)
        {
            bool isOpened = false;
            try
            {
                // The connection is opened before the first query because this method runs a
                // select and up to two updates on it.
                isOpened = OpenConnection();
                int affectedRows = 0;

                // Only issues that are still active are collected, so issues already inactive, and
                // their items, are left untouched.
                string selectQry = @"SELECT id FROM ppe_issues WHERE ptw_id = @PermitId AND status = @Status;";
                var ppeConnParamsForIssuedItems
                    = await _conn.QueryAsync<int>(selectQry, new { PermitId = permitId, Status = (int)RecordStatus.Active });

                var ppeIssueIds = ppeConnParamsForIssuedItems.ToList();

                // With no active issues, both updates are skipped and the method returns 0.
                if (ppeIssueIds.Any())
                {
                    // The same parameter object serves both updates, and Dapper expands Ids into
                    // an IN list each time.
                    var updateParms = new { Ids = ppeIssueIds, Status = (int)RecordStatus.Inactive };

                    string updatePpeIssuesQry = @"UPDATE ppe_issues SET status = @Status WHERE id IN @Ids;";
                    await _conn.ExecuteAsync(updatePpeIssuesQry, updateParms);

                    string updatePpeIssuedItemsQry = @"UPDATE ppe_issued_items SET status = @Status WHERE ppe_issue_id IN @Ids;";
                    // Only the ppe_issued_items update is added to affectedRows. For example, 2
                    // issues holding 5 items give a result of 5.
                    affectedRows += await _conn.ExecuteAsync(updatePpeIssuedItemsQry, updateParms);
                }
                return affectedRows;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks every involved-user row of the permit inactive and returns the affected-row count.
        /// </summary>
        public async Task<int> SoftDeleteFromPtwUsersInvolved(int permitId)
        {
            bool isOpened = false;
            try
            {
                string qry = @"UPDATE ptw_users_involved SET status = @Status WHERE ptw_id = @PermitId;";
                var paras = new { PermitId = permitId, Status = (int)RecordStatus.Inactive };
                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(qry, paras);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Soft-deletes the permit row itself and increments its ptw_version in the same statement.
        /// For example, a permit at version 3 becomes inactive at version 4.
        /// </summary>
        public async Task<int> SoftDeleteFromPermitToWork(int permitId)
        {
            bool isOpened = false;
            try
            {
                string qry = @"UPDATE permit_to_work
                                 SET status = @Status,
                                     ptw_version = ptw_version + 1
                                 WHERE id = @PermitId;";
                var paras = new { PermitId = permitId, Status = (int)RecordStatus.Inactive };
                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(qry, paras);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Maps each permit id to the status recorded in its second-latest history row, the row
        /// just before the most recent one.
        /// </summary>
        public async Task<Dictionary<int, int>> FetchSecondLatestHistory(List<int> permitIds)
        {
            // A null or empty list returns an empty dictionary without opening a connection.
            if (permitIds == null || !permitIds.Any())
                return new Dictionary<int, int>();

            bool isOpened = false;
            try
            {
                // The correlated subquery keeps a history row when exactly one later row exists
                // for the same permit. For history ids 10, 15 and 22, only row 15 has one later
                // row, so its status is returned. A permit with a single history row gets no
                // entry.
                string query = @"
                    SELECT h.entity_id  AS PermitId,
                           h.ptw_status AS PermitStatusId
                    FROM   ptw_history h
                    WHERE  h.entity_id IN @PermitIds
                           AND h.entity_type = @EntityType
                           AND (SELECT Count(*)
                                FROM   ptw_history h2
                                WHERE  h2.entity_id = h.entity_id
                                       AND h2.entity_type = 'Ptw'
                                       AND h2.id > h.id) = 1; ";

                var parameters = new
                {
                    PermitIds = permitIds,
                    EntityType = PtwEntityType.Ptw.ToString(),
                };
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<PermitToWorkStatusMapped>(query, parameters).ConfigureAwait(false);

                // Rows with a null status are dropped before the dictionary is built, so callers
                // must handle missing keys for those permits as well.
                return result?.ToList()
                    .Where(x => x.PermitStatusId.HasValue)
                    .ToDictionary(x => x.PermitId, x => x.PermitStatusId.Value);
            }
            finally { CloseConnection(isOpened); }
        }


        /// <summary>
        /// Returns, for each permit that has one, its newest ptw_tertiary_status_users row with the
        /// user and assignee ids, keyed by permit id. Permits without such rows are absent from the
        /// dictionary.
        /// </summary>
        public async Task<Dictionary<int, PTWTertiaryStatusUserDBO>> FetchLatestExtensionForAllPermits(List<int> permitIds)
        {

            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    PermitIds = permitIds
                };
                isOpened = OpenConnection();
                // The derived table finds MAX(id) per permit and joins back on both ptw_id and id,
                // so exactly one row, the highest id, survives per permit. No status filter is
                // applied.
                var result = await _conn.QueryAsync<PTWTertiaryStatusUserDBO>(
                    @"
                    SELECT 
                        t.ptw_id AS PtwId,
                        t.user_id AS UserId,
                        t.issuer_assigned_to AS IssuerAssignedTo,
                        t.reviewer_assigned_to AS ReviewerAssignedTo,
                        t.approver_assigned_to AS ApproverAssignedTo
                    FROM ptw_tertiary_status_users t
                    INNER JOIN (
                        SELECT 
                            ptw_id,
                            MAX(id) AS max_id
                        FROM ptw_tertiary_status_users
                        WHERE ptw_id IN @PermitIds
                        GROUP BY ptw_id
                    ) x
                        ON t.ptw_id = x.ptw_id
                       AND t.id = x.max_id
                    ;", parameters).ConfigureAwait(false);

                // The key comes from PtwId.Value. The join on ptw_id means only rows with a
                // matching permit id are returned.
                return result.ToDictionary(f => f.PtwId.Value, f => f);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Lists the organisation's active-record permits whose status is in activeStatuses and
        /// whose start-to-end date range covers orgDate. Results are ordered by start date.
        /// </summary>
        public List<PermitToWorkDBO> GetActivePtwsForDailySummary(int orgId, List<int> activeStatuses, string orgDate)
        {
            bool isOpened = false;
            try
            {
                // The date test is inclusive on both ends, so a permit running from day 1 to day 3
                // is returned for each of those three days. The inner joins on ptw_companies and
                // incident_locations drop permits that lack a matching company or site row.
                string qry = @"
                    SELECT
                        p.id AS Id,
                        p.organisation_id AS OrganisationId,
                        p.company_id AS CompanyId,
                        p.site_id AS SiteId,
                        pc.company_name AS CompanyName,
                        il.location_name AS SiteName,
                        p.ptw_uid AS PermitToWorkUId,
                        p.work_location AS WorkLocation,
                        p.ptw_start_date AS PermitToWorkStartDate,
                        p.ptw_end_date AS PermitToWorkEndDate,
                        p.ptw_start_time AS PtwStartTime,
                        p.ptw_end_time AS PtwEndTime,
                        p.no_of_workers AS NoOfWorkers,
                        ptwc.permit_to_work_checks AS PermitToWorkChecksString,
                        p.requested_on AS RequestedOn,
                        p.ptw_status AS PermitToWorkStatus,
                        p.ptw_version AS PtwVersion,
                        p.created_on AS CreatedOn,
                        p.status AS Status,
                        GROUP_CONCAT(DISTINCT pj.job_type SEPARATOR ', ')
                            AS JobTypeNamesString
                    FROM permit_to_work p
                    JOIN ptw_companies pc ON pc.id = p.company_id
                    JOIN incident_locations il ON il.id = p.site_id
                    LEFT JOIN ptw_checks ptwc ON ptwc.permit_to_work_id = p.id
                    LEFT JOIN permit_to_work_job_types ptwjt
                        ON ptwjt.permit_to_work_id = p.id
                    LEFT JOIN ptw_job_types pj ON pj.id = ptwjt.job_type_id
                    WHERE p.organisation_id = @OrgId
                      AND p.ptw_status IN @ActiveStatuses
                      AND p.status = @RecordStatus
                      AND DATE(p.ptw_start_date) <= @OrgDate
                      AND DATE(p.ptw_end_date) >= @OrgDate
                    GROUP BY p.id
                    ORDER BY p.ptw_start_date ASC";
                // orgDate is bound as a string and compared with DATE() values, so it must be in a
                // form MySQL reads as a date.
                var paras = new
                {
                    OrgId = orgId,
                    ActiveStatuses = activeStatuses,
                    RecordStatus = (int)RecordStatus.Active,
                    OrgDate = orgDate
                };
                isOpened = OpenConnection();
                return _conn.Query<PermitToWorkDBO>(qry, paras).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches the organisation's online PTWs in a pending status whose last pending reminder was
        /// sent at least reminderInMins minutes ago (or never), with their current assignees,
        /// site name and job type names.
        /// </summary>
        public List<PermitToWorkDBO> FetchPtwsPendingWithReminder(int orgId, int reminderInMins, DateTime currentDateTime)
        {
            bool isOpened = false;
            try
            {
                // Only permits in these statuses are candidates for a pending reminder.
                var pendingStatuses = new List<int>
                {
                    (int)WorkPermitStatus.Requested,  // 3
                    (int)WorkPermitStatus.Issued,     // 2
                    (int)WorkPermitStatus.Approved,   // 1
                    (int)WorkPermitStatus.ExtRequested, // 9
                    (int)WorkPermitStatus.ExtIssued, // 10
                    (int)WorkPermitStatus.ExtApproved,  // 12
                    (int)WorkPermitStatus.ValidationRequested, // 14
                    (int)WorkPermitStatus.ValidationIssued,  // 17
                    (int)WorkPermitStatus.RequestAgain   // 21
                };
                // For statuses 9 to 12, the assignees come from the newest
                // ptw_tertiary_status_users row. For 14, 17 and 18, the issuer and approver come
                // from the newest ptw_validations row. All other statuses use the permit's own
                // columns, and the reviewer has no validation branch.
                string qry = @"SELECT
                            p.id AS Id,
                            p.organisation_id AS OrganisationId,
                            p.company_id AS CompanyId,
                            p.site_id AS SiteId,
                            il.location_name AS SiteName,
                            p.ptw_uid AS PermitToWorkUId,
                            p.work_location AS WorkLocation,
                            p.scope_of_work AS ScopeOfWork,
                            p.ptw_start_date AS PermitToWorkStartDate,
                            p.ptw_end_date AS PermitToWorkEndDate,
                            p.ptw_start_time AS PtwStartTime,
                            p.ptw_end_time AS PtwEndTime,
                            p.requested_by AS RequestedBy,
                            p.requested_on AS RequestedOn,
                            CASE
                                WHEN p.ptw_status IN (9,10,11,12) THEN ext.issuer_assigned_to
                                WHEN p.ptw_status IN (14,17,18) THEN val.issuer_assigned_to
                                ELSE p.issuer_assigned_to
                            END AS IssuerAssignedTo,
                            CASE
                                WHEN p.ptw_status IN (9,10,11,12) THEN ext.approver_assigned_to
                                WHEN p.ptw_status IN (14,17,18) THEN val.approver_assigned_to
                                ELSE p.approver_assigned_to
                            END AS ApproverAssignedTo,
                            CASE
                                WHEN p.ptw_status IN (9,10,11,12) THEN ext.reviewer_assigned_to
                                ELSE p.reviewer_assigned_to
                            END AS ReviewerAssignedTo,
                            p.ptw_status AS PermitToWorkStatus,
                            p.ptw_version AS PtwVersion,
                            p.status_updated_on AS StatusUpdatedOn,
                            p.modified_on AS ModifiedOn,
                            p.latest_extension_uid AS LatestExtensionUid,
                            GROUP_CONCAT(jt.job_type SEPARATOR ', ') AS StringJobTypeNames
                        FROM permit_to_work AS p
                        LEFT JOIN permit_to_work_job_types ptwjt ON p.id = ptwjt.permit_to_work_id AND ptwjt.status = @Status
                        LEFT JOIN ptw_job_types jt ON ptwjt.job_type_id = jt.id AND jt.status = @Status
                        LEFT JOIN incident_locations AS il ON il.id = p.site_id AND il.status = @Status
                        LEFT JOIN (
                            SELECT t1.ptw_id, t1.issuer_assigned_to, t1.approver_assigned_to, t1.reviewer_assigned_to
                            FROM ptw_tertiary_status_users t1
                            INNER JOIN (
                                SELECT ptw_id, MAX(id) AS max_id
                                FROM ptw_tertiary_status_users
                                GROUP BY ptw_id
                            ) t2 ON t1.id = t2.max_id
                        ) ext ON ext.ptw_id = p.id
                        LEFT JOIN (
                            SELECT v1.ptw_id, v1.issuer_assigned_to, v1.approver_assigned_to
                            FROM ptw_validations v1
                            INNER JOIN (
                                SELECT ptw_id, MAX(id) AS max_id
                                FROM ptw_validations
                                GROUP BY ptw_id
                            ) v2 ON v1.id = v2.max_id
                        ) val ON val.ptw_id = p.id
                        WHERE p.organisation_id = @OrgId
                          AND p.is_online = 1
                          AND p.ptw_status IN @PendingStatuses
                          AND ( p.last_pending_notification_sent_on IS NULL
                                  OR TIMESTAMPDIFF(MINUTE, p.last_pending_notification_sent_on, UTC_TIMESTAMP()) >= @ReminderInMins )
                        GROUP BY p.id;";
                // The reminder window is measured with the database's UTC_TIMESTAMP().
                var qryParams = new
                {
                    OrgId = orgId,
                    PendingStatuses = pendingStatuses,
                    CurrentUtcTimestamp = currentDateTime,
                    ReminderInMins = reminderInMins,
                    CronCadenceSeconds = PendingWithReminderCronCadenceSeconds,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();
                // Only online permits are returned. Job type names come only from active link and
                // job type rows, and SiteName is null when the site row is missing or inactive.
                return _conn.Query<PermitToWorkDBO>(qry, qryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Stamps last_pending_notification_sent_on = UTC_TIMESTAMP() on the given rows so the
        /// reminder query skips them until the next reminder window.
        /// </summary>
        public int MarkPendingNotificationSent(List<int> ptwIds)
        {
            bool isOpened = false;
            try
            {
                // UTC_TIMESTAMP() is the same database clock that the reminder query compares
                // against, so both sides of the window use one time source. Dapper expands Ids
                // into an IN list. The return value is the number of permits stamped.
                var qry = @"UPDATE permit_to_work
                         SET last_pending_notification_sent_on = UTC_TIMESTAMP()
                         WHERE id IN @Ids;";
                var parms = new
                {
                    Ids = ptwIds
                };
                isOpened = OpenConnection();
                return _conn.Execute(qry, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
