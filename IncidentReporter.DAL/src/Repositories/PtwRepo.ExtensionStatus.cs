/*
 * Reads and writes the records behind permit extensions with Dapper over a MySQL connection.
 * Extension rows live in ptw_tertiary_status_users, the permit's status, end date and version live
 * in permit_to_work, and recorded latitude and longitude live in permit_to_work_activity. Every
 * method uses the class's shared _conn. Most wrap their work in OpenConnection and a finally that
 * hands the returned flag to CloseConnection; the transaction overloads and several update and
 * lookup methods run straight on _conn and leave its state to the caller. Each write to
 * permit_to_work takes an optional PtwVersion and then touches the row only while the stored
 * ptw_version still equals it, so a zero row count means the permit changed, is missing or is not
 * in status 1. Extension statuses are stored as enum names, whereas permit_to_work.ptw_status
 * stores the integer of the matching WorkPermitStatus member.
 */
namespace IncidentReporter.DAL.Repositories
{
    using Dapper;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using IncidentReporter.DAL.Models;
    using MySql.Data.MySqlClient;

    public sealed partial class PtwRepo : BaseRepo
    {
        #region ptw tertiary status update & ptw status update

        /// <summary>
        /// Transactional variant of the permit status change. It runs on the caller's transaction
        /// without opening or closing _conn, so it commits or rolls back together with the caller's
        /// other steps, and modified_by is taken from request.CreatedBy. Each successful call
        /// raises ptw_version by one. For example, a permit read at version 4 and updated with
        /// PtwVersion 4 ends at version 5, and a second caller still holding 4 then gets 0 rows
        /// back.
        /// </summary>
        public int UpdatePermitToWorkStatus(PTWTertiaryStatusUserDBO request, MySqlTransaction transaction)
        {
            // Maps the request status to WorkPermitStatus by its name rather than its numeric
            // value. A name that WorkPermitStatus lacks makes Enum.Parse throw ArgumentException
            // before any SQL runs; otherwise the integer of the matched member is what gets
            // stored.
            int ptwStatus = (int)Enum.Parse(typeof(WorkPermitStatus), request.Status.ToString());
            // Only rows whose status column is 1 are touched. When PtwVersion is supplied the
            // stored ptw_version must equal it, and a null PtwVersion skips the version check
            // entirely.
            string query = @"UPDATE permit_to_work
                                   SET ptw_status = @PtwStatus,
                                       ptw_version = ptw_version + 1,
                                       modified_on = @ModifiedOn,
                                       modified_by = @CreatedBy,
                                       status_updated_on = @StatusUpdatedOn
                                   WHERE id = @PtwId
                                     AND status = 1
                                     AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)";
            // Returns the affected row count: 1 when the update applies, and 0 when the id, the
            // status 1 filter or the version check does not match.
            return _conn.Execute(query, new
            {
                PtwStatus = ptwStatus,
                ModifiedOn = DateTime.UtcNow,
                CreatedBy = request.CreatedBy,
                PtwId = request.PtwId,
                StatusUpdatedOn = request.StatusUpdatedOn,
                PtwVersion = request.PtwVersion
            }, transaction);
        }

        /// <summary>
        /// Reports whether any extension row carries the given extension UID, opening _conn only
        /// for the duration of this lookup.
        /// </summary>
        private bool VerifyWhetherExtensionUIDExists(string extensionUid)
        {
            // Starts false so that, if OpenConnection itself throws, the finally still runs and
            // passes false to CloseConnection.
            bool opened = false;
            try
            {
                string query = @"SELECT COUNT(1) FROM ptw_tertiary_status_users WHERE extension_uid = @ExtensionUid;";
                var parameters = new { ExtensionUid = extensionUid };
                opened = OpenConnection();
                // COUNT(1) always returns exactly one row, so an unknown or null UID yields 0 and
                // false rather than a null scalar; duplicate UIDs still give true.
                return _conn.ExecuteScalar<int>(query, parameters) > 0;
            }
            finally
            {
                // Runs even when the query throws, handing CloseConnection the flag that
                // OpenConnection returned.
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Same existence check, bound to the caller's transaction. It neither opens nor closes
        /// _conn, so the connection and transaction must already be live. Because it runs inside
        /// that transaction, the count includes extension rows the transaction has written but not
        /// yet committed.
        /// </summary>
        private bool VerifyWhetherExtensionUIDExists(string extensionUid, MySqlTransaction transaction)
        {
            string query = @"SELECT COUNT(1) FROM ptw_tertiary_status_users WHERE extension_uid = @ExtensionUid;";
            var parameters = new { ExtensionUid = extensionUid };
            return _conn.ExecuteScalar<int>(query, parameters, transaction) > 0;
        }

        /// <summary>
        /// Retrieves Ptw extension status details for the specified Permit ID.
        /// </summary>
        /// <param name="permitId">The ID of the Ptw whose status needs to be retrieved.</param>
        /// <param name="extensionUid">The unique ID of the extension.</param>
        /// <returns>The Ptw tertiary status data.</returns>
        public PTWTertiaryStatusUpdateDTO GetWorkPermitExtensionDetailsByPermitId(int permitId, string extensionUid)
        {
            // Several rows can share a permit id and extension UID. Ordering by modified_on
            // descending and taking the first returns the most recently modified one, or null when
            // none match. Here ptw_id is mapped into PermitId, and the assignee columns are not
            // read.
            bool opened = false;
            try
            {
                string query = @"
            SELECT tsu.id AS Id,
                   tsu.ptw_id AS PermitId,
                   tsu.extension_uid AS ExtensionUid,
                   tsu.user_id AS UserId,
                   tsu.company_id AS CompanyId,
                   tsu.status AS Status,
                   tsu.created_on AS CreatedOn,
                   tsu.created_by AS CreatedBy,
                   tsu.duration AS Duration,
                   tsu.rejection_reason AS RejectionReason,
                   tsu.modified_on AS ModifiedOn,
                   tsu.modified_by AS ModifiedBy,
                   tsu.ptw_end_date AS PtwEndDate,
                   tsu.ptw_end_time AS PtwEndTime
            FROM ptw_tertiary_status_users tsu
            WHERE tsu.ptw_id = @PermitId AND tsu.extension_uid = @ExtensionUid ORDER BY tsu.modified_on DESC;";

                var parameters = new { PermitId = permitId, ExtensionUid = extensionUid };
                opened = OpenConnection();

                // FirstOrDefault yields null when the query returns no rows, and the finally still
                // runs before the value reaches the caller.
                return _conn.Query<PTWTertiaryStatusUpdateDTO>(query, parameters)?.FirstOrDefault();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Insert a newly created PTW tertiary records.
        /// </summary>
        /// <param name="request">The PTW tertiary status update DTO containing the new status information</param>
        /// <param name="permitToWorkExtensionChecksJson">The extension checks as JSON</param>
        /// <returns>The ID of the inserted PTW tertiary status.</returns>
        public int InsertPtwTertiaryStatus(PTWTertiaryStatusUpdateDTO request, string permitToWorkExtensionChecksJson)
        {
            // Inserts one extension row and returns its new id. The INSERT and SELECT
            // LAST_INSERT_ID() are sent as one command on the same connection, so ExecuteScalar
            // reads the id generated by this insert.
            bool opened = false;
            try
            {
                // Stamps the caller's request object itself, so after the call request.ModifiedOn
                // holds the UTC time written to the row; CreatedOn and ModifiedBy are written
                // exactly as supplied.
                request.ModifiedOn = DateTime.UtcNow;
                string query = @"INSERT INTO ptw_tertiary_status_users (ptw_id, extension_uid, user_id, company_id, status, created_on, created_by, duration, rejection_reason, modified_on, modified_by, extension_checks, issuer_assigned_to, reviewer_assigned_to , approver_assigned_to)
                                VALUES (@PtwId, @ExtensionUid, @UserId, @CompanyId, @Status, @CreatedOn, @CreatedBy, @Duration, @RejectionReason, @ModifiedOn, @ModifiedBy, @ExtensionChecks, @IssuerAssignedTo, @ReviewerAssignedTo, @ApproverAssignedTo);SELECT LAST_INSERT_ID();";
                // Status is stored as the enum member's name, the same form the lookups below
                // compare against with Status.ToString(). The extension checks arrive already
                // serialised and go into extension_checks unchanged.
                var parameters = new
                {
                    request.PtwId,
                    request.ExtensionUID,
                    request.UserId,
                    request.CompanyId,
                    Status = request.Status.ToString(),
                    request.CreatedOn,
                    request.CreatedBy,
                    request.Duration,
                    request.RejectionReason,
                    request.ModifiedOn,
                    request.ModifiedBy,
                    ExtensionChecks = permitToWorkExtensionChecksJson,
                    request.IssuerAssignedTo,
                    request.ReviewerAssignedTo,
                    request.ApproverAssignedTo
                };

                opened = OpenConnection();
                return _conn.ExecuteScalar<int>(query, parameters);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Updates permit to work status in the database.
        /// </summary>
        /// <param name="request">Permit status request.</param>
        /// <returns>Number of rows affected.</returns>
        public int UpdatePermitToWorkStatus(PTWTertiaryStatusUpdateDTO request)
        {
            // Non-transactional counterpart of the status update above, with the same SQL and
            // version rule. It takes modified_by from request.ModifiedBy, and it neither opens
            // _conn nor takes a transaction, so it runs in whatever state _conn is in.
            StringBuilder query = new StringBuilder();
            query.Append(@"UPDATE permit_to_work
                                SET            
                                  ptw_status = @PtwStatus,
                                  ptw_version = ptw_version + 1,
                                  modified_on = @ModifiedOn,
                                  modified_by = @ModifiedBy,
                                  status_updated_on = @StatusUpdatedOn");

            // Add WHERE clause
            query.Append(" WHERE id = @PtwId AND status = 1 AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)");

            // Execute the SQL query with the provided parameters
            var parameters = new
            {
                PtwStatus = (int)Enum.Parse(typeof(WorkPermitStatus), request.Status.ToString()),
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = request.ModifiedBy,
                PtwId = request.PtwId,
                StatusUpdatedOn = request.StatusUpdatedOn,
                PtwVersion = request.PtwVersion
            };

            // Returns 0 when the permit is missing, not in status 1, or its ptw_version no longer
            // equals a supplied PtwVersion.
            return _conn.Execute(query.ToString(), parameters);
        }

        /// <summary>
        /// Updates Permit to work status in the database.
        /// </summary>
        /// <param name="request">Permit status request.</param>
        /// <returns>Number of rows affected.</returns>
        public int UpdatePTWStatus(PTWTertiaryStatusUpdateDTO request)
        {
            // Builds the same UPDATE as UpdatePermitToWorkStatus(PTWTertiaryStatusUpdateDTO) in
            // one piece. The parameters, version check and connection handling are identical, so
            // both return the same count for the same request and database state.
            StringBuilder query = new StringBuilder();
            query.Append(@"UPDATE permit_to_work
                      SET            
                        ptw_status = @PtwStatus,
                        ptw_version = ptw_version + 1,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy,
                        status_updated_on = @StatusUpdatedOn
                    WHERE id = @PtwId AND status = 1 AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)");

            // Execute the SQL query with the provided parameters
            var parameters = new
            {
                PtwStatus = (int)Enum.Parse(typeof(WorkPermitStatus), request.Status.ToString()),
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = request.ModifiedBy,
                PtwId = request.PtwId,
                StatusUpdatedOn = request.StatusUpdatedOn,
                PtwVersion = request.PtwVersion
            };

            return _conn.Execute(query.ToString(), parameters);
        }

        /// <summary>
        /// Updates extension end time for those taken from extenstion_checks in the database.
        /// </summary>
        /// <param name="request">The extension request holding the permit id and duration.</param>
        /// <returns>Number of rows affected.</returns>
        public int UpdatePermitToWorkWithNewEndDate(PTWTertiaryStatusUpdateDTO request)
        {
            // Pushes the permit's end forward by request.Duration hours, but only while ptw_status
            // equals the value passed as ReviewedStatus and the record has status 1. The version
            // rule differs from the status updates. With a PtwVersion, the row must still hold
            // that version and ptw_version is left as it is; with a null PtwVersion, the check is
            // skipped and ptw_version goes up by one.
            bool opened = false;
            try
            {
                opened = OpenConnection();
                // ptw_end_date and ptw_end_time are first joined into one DATETIME before the
                // hours are added, so a shift that crosses midnight carries into the date. For
                // example, an end time of 22:00 plus a Duration of 4 gives 02:00 on the following
                // day.
                string updateQuery = @"UPDATE permit_to_work
                                              SET ptw_end_date = DATE_ADD(ADDTIME(CONVERT(ptw_end_date, DATETIME), ptw_end_time), INTERVAL @Duration HOUR),
                                                  ptw_end_time = TIME(DATE_ADD(ADDTIME(CONVERT(ptw_end_date, DATETIME), ptw_end_time), INTERVAL @Duration HOUR)),
                                                  ptw_version = CASE WHEN @PtwVersion IS NULL THEN ptw_version + 1 ELSE ptw_version END
                                              WHERE id = @PtwId AND ptw_status = @ReviewedStatus
                                                AND status = 1
                                                AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion);";
                // Returns 0 when the permit's ptw_status is not the ReviewedStatus value, which
                // tells the caller the end was not moved.
                var parameters = new { PtwId = request.PtwId, Duration = request.Duration, ReviewedStatus = 11, PtwVersion = request.PtwVersion };
                return _conn.Execute(updateQuery, parameters);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Gets ptw end date & end time for extension reviewed status for a same date as request.
        /// </summary>
        /// <returns>PermitToWorkTertiaryStatusDTO.</returns>
        public PermitToWorkTertiaryStatusDTO GetExtensionReviewedRecordsForCertainDate(PTWTertiaryStatusUpdateDTO request)
        {
            // Applies no date filter. It returns the most recently created ExtReviewed extension
            // row of the permit whose end date and end time are both filled in, or null if there
            // is none. Here created_on is mapped to Created rather than CreatedOn.
            bool opened = false;
            try
            {
                string query = @"SELECT tsu.id AS Id,
                                       tsu.ptw_id AS PermitId,
                                       tsu.extension_uid AS ExtensionUid,
                                       tsu.user_id AS UserId,
                                       tsu.company_id AS CompanyId,
                                       tsu.status AS Status,
                                       tsu.created_on AS Created,
                                       tsu.duration AS Duration,
                                       tsu.rejection_reason AS RejectionReason,
                                       tsu.modified_on AS ModifiedOn,
                                       tsu.modified_by AS ModifiedBy,
                                       tsu.ptw_end_date AS PtwEndDate,
                                       tsu.ptw_end_time AS PtwEndTime
                                FROM ptw_tertiary_status_users tsu
                                WHERE tsu.ptw_id = @PermitId AND tsu.status = @Status AND tsu.ptw_end_date IS NOT NULL AND tsu.ptw_end_time IS NOT NULL ORDER BY tsu.created_on DESC;";

                // The status is compared by enum name, matching how InsertPtwTertiaryStatus stores
                // it.
                var parameters = new { PermitId = request.PtwId, Status = PTWTertiaryStatus.ExtReviewed.ToString() };
                opened = OpenConnection();

                return _conn.Query<PermitToWorkTertiaryStatusDTO>(query, parameters)?.FirstOrDefault();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Updates ptw tertiary ptw end date from original table while an extension is reviewed.
        /// </summary>
        /// <returns>int.</returns>
        public int UpdateExtensionPtwEndDate(PTWTertiaryStatusUpdateDTO request)
        {
            // Copies the permit's current end date and time into its ExtReviewed extension row
            // with the given UID, through a join on ptw_id. This happens only while the permit has
            // status 1 and, when PtwVersion is given, the expected ptw_version. The values copied
            // are whatever permit_to_work holds at the moment of the call, so calling this after
            // UpdatePermitToWorkWithNewEndDate records the extended end.
            bool opened = false;
            try
            {
                opened = OpenConnection();
                string updateQuery = @"UPDATE ptw_tertiary_status_users AS pt
                                            INNER JOIN permit_to_work AS p ON p.id = pt.ptw_id
                                            SET pt.ptw_end_date = p.ptw_end_date,
	                                            pt.ptw_end_time = p.ptw_end_time
                                            WHERE pt.ptw_id = @PtwId AND pt.extension_uid = @ExtensionUid AND pt.status = @ReviewedStatus
                                              AND p.status = 1 AND (@PtwVersion IS NULL OR p.ptw_version = @PtwVersion);";
                var parameters = new { PtwId = request.PtwId, Duration = request.Duration, ReviewedStatus = PTWTertiaryStatus.ExtReviewed.ToString(), ExtensionUid = request.ExtensionUID, PtwVersion = request.PtwVersion };
                opened |= OpenConnection();
                // Returns the number of extension rows changed, which is 0 when no reviewed row
                // with that UID exists or the permit check fails.
                return _conn.Execute(updateQuery, parameters);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Updates ptw tertiary ptw end date in its own table while an extension is reviewed.
        /// </summary>
        /// <returns>int.</returns>
        public int UpdateExtensionPtwEndDateInTertiaryTable(PTWTertiaryStatusUpdateDTO request, DateTime forDate)
        {
            // Writes an explicit end into the reviewed extension row instead of copying it from
            // the permit. An EXISTS check requires the permit to have status 1 and, when
            // PtwVersion is given, the expected version; the permit row itself is not changed.
            bool opened = false;
            try
            {
                opened = OpenConnection();
                string updateQuery = @"UPDATE ptw_tertiary_status_users
                                            SET ptw_end_date = @PtwEndDate,
	                                            ptw_end_time = @PtwEndTime
                                            WHERE ptw_id = @PtwId AND extension_uid = @ExtensionUid AND status = @ReviewedStatus
                                              AND EXISTS (SELECT 1 FROM permit_to_work p WHERE p.id = @PtwId AND p.status = 1
                                                         AND (@PtwVersion IS NULL OR p.ptw_version = @PtwVersion));";
                // forDate is split into its date at midnight and its TimeOfDay. A value at 18:30
                // stores that calendar day in ptw_end_date and 18:30:00 in ptw_end_time.
                var parameters = new { PtwId = request.PtwId, Duration = request.Duration, ReviewedStatus = PTWTertiaryStatus.ExtReviewed.ToString(), ExtensionUid = request.ExtensionUID, PtwVersion = request.PtwVersion,
                    PtwEndDate = forDate.Date, PtwEndTime = forDate.TimeOfDay
                };
                return _conn.Execute(updateQuery, parameters);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Nullify userIDs of PermitToWorkTertiaryStatus
        /// </summary>
        /// <param name="extensionUid">extension unique ID</param>
        public void NullifyUserIdForExtension(string extensionUid)
        {
            // Clears user_id on every extension row with this UID, whatever its permit or status,
            // running on _conn without opening it. Those rows then drop out of
            // GetPermitToWorkTertiaryStatus, whose inner join to users needs a non-null user_id.
            string updateQuery = "UPDATE ptw_tertiary_status_users SET user_id = NULL WHERE extension_uid = @ExtensionUID;";
            _conn.Execute(updateQuery, new { ExtensionUID = extensionUid });
        }

        /// <summary>
        /// Nullify location of a user for Permit to work activity status
        /// </summary>
        /// <param name="extensionIds">extensionIDs</param>
        /// <param name="modifiedBy">ID of the modifying user</param>
        public void NullifyPtwActivityForExtension(List<int> extensionIds, int modifiedBy)
        {
            // Blanks the recorded location of every activity row linked to the given extension ids
            // and stamps who did it and when, in UTC. Dapper expands the list into an IN list, and
            // an empty list matches no rows.
            bool opened = false;
            try
            {
                var modifiedOn = DateTime.UtcNow;
                // `long` is backquoted because LONG is a reserved word in MySQL; the same quoting
                // appears in every query on this table.
                string updateQuery = @"UPDATE permit_to_work_activity
                                        SET
                                        lat = NULL,
                                        `long` = NULL,
                                        modified_by = @ModifiedBy,
                                        modified_on = @ModifiedOn
                                        WHERE ptw_extension_id IN @ExtensionIds;";
                opened = OpenConnection();
                var parameters = new { ModifiedBy = modifiedBy, ModifiedOn = modifiedOn, ExtensionIds = extensionIds };
                _conn.Execute(updateQuery, parameters);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Retrieves the status of a specific extension from NewPermitToWorkTertiaryStatusRequest.
        /// </summary>
        /// <param name="permitId">Permit Id</param>
        /// <param name="extensionUid">Extension unique ID</param>
        /// <param name="newRequest">Ptw Request</param>
        /// <returns> Returns the Permit to Work Tertiary Status.</returns>
        public PTWTertiaryStatusUpdateDTO GetSpecificExtensionStatus(int permitId, string extensionUid, PTWTertiaryStatusUpdateDTO newRequest)
        {
            // Only non-rejected statuses are looked up here, matching the row with the same
            // permit, UID and status as newRequest. A rejected request returns null without a
            // query, and that case is covered by GetSpecificExtensionRejectedStatus. Runs on _conn
            // without opening it.
            if (newRequest.Status != PTWTertiaryStatus.ExtRejected)
            {
                string query = @"SELECT tsu.id AS Id,
                                       tsu.ptw_id AS PtwId,
                                       tsu.extension_uid AS ExtensionUid,
                                       tsu.user_id AS UserId,
                                       tsu.company_id AS CompanyId,
                                       tsu.status AS Status,
                                       tsu.created_on AS CreatedOn,
                                       tsu.created_by AS CreatedBy,
                                       tsu.duration AS Duration,
                                       tsu.rejection_reason AS RejectionReason,
                                       tsu.modified_on AS ModifiedOn,
                                       tsu.modified_by AS ModifiedBy,
                                       tsu.ptw_end_date AS PtwEndDate,
                                       tsu.ptw_end_time AS PtwEndTime,
                                       tsu.issuer_assigned_to AS IssuerAssignedTo,
                                       tsu.approver_assigned_to AS ApproverAssignedTo,
                                       tsu.reviewer_assigned_to AS ReviewerAssignedTo
                                       FROM ptw_tertiary_status_users tsu 
                                       WHERE tsu.ptw_id = @PermitId AND tsu.extension_uid = @ExtensionUID AND tsu.status = @Status;";

                // QueryFirstOrDefault yields the first matching row or null. With no ORDER BY,
                // duplicate rows with the same status collapse to one row in no defined order.
                var result = _conn.QueryFirstOrDefault<PTWTertiaryStatusUpdateDTO>(query, new { PermitId = permitId, ExtensionUID = extensionUid, Status = newRequest.Status.ToString() });
                return result != null ? result : null;
            }
            return null;
        }

        /// <summary>
        /// Retrieves the Ptw Activity Status of a specific extension from NewPermitToWorkTertiaryStatusRequest.
        /// </summary>
        /// <param name="existingExtension">Ptw Extension Request</param>
        /// <returns> Returns the existing Activity Status.</returns>
        public PtwActivityStatusDBO GetExistingActivityStatusByExtensionIdAndStatus(PTWTertiaryStatusUpdateDTO existingExtension)
        {
            // Finds the active activity row for one extension. ptw_extension_id is matched against
            // the extension row's own numeric Id, not its UID, and ptw_activity_status is matched
            // against the extension's status name.
            bool opened = false;
            try
            {
                // A rejected extension gets no lookup; opened stays false, so the finally passes
                // false to CloseConnection.
                if (existingExtension.Status != PTWTertiaryStatus.ExtRejected)
                {
                    var query = @"SELECT id AS Id,
                                        ptw_id AS PtwId,
                                        ptw_validation_id AS PtwValidationId,
                                        ptw_extension_id AS PtwExtensionId,
                                        ptw_activity_status AS PtwActivityStatus,
                                        lat AS Latitude,
                                        `long` AS Longitude,
                                        created_by AS CreatedBy,
                                        created_on AS CreatedOn,
                                        modified_by AS ModifiedBy,
                                        modified_on AS ModifiedOn,
                                        status AS Status
                                    FROM permit_to_work_activity
                                    WHERE ptw_id = @PermitId AND ptw_extension_id = @ExtensionId 
                                    AND ptw_activity_status = @PtwStatus AND status = @Status;";
                    // (int)RecordStatus.Active is compared with the numeric status column, while
                    // ptw_activity_status holds text.
                    var parameters = new { PermitId = existingExtension.PtwId, ExtensionId = existingExtension.Id, PtwStatus = existingExtension.Status.ToString(), Status = (int)RecordStatus.Active };
                    opened = OpenConnection();
                    var result = _conn.QueryFirstOrDefault<PtwActivityStatusDBO>(query, parameters);
                    return result != null ? result : null;
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Retrieves the Ptw Activity Status of a permit that is tied to neither an extension nor a validation.
        /// </summary>
        /// <param name="ptwId">Permit Id</param>
        /// <param name="ptwStatus">Activity status</param>
        /// <returns> Returns the existing Activity Status.</returns>
        public PtwActivityStatusDBO GetExistingActivityStatusByPtwIdAndStatus(int ptwId, string ptwStatus)
        {
            // Looks up the active permit-level activity row. Both link columns must be NULL, so
            // rows tied to an extension or a validation never match. ptwStatus is compared as text
            // and must use the spelling stored in ptw_activity_status; a miss returns null.
            bool opened = false;
            try
            {
                var query = @"SELECT id AS Id,
                                        ptw_id AS PtwId,
                                        ptw_validation_id AS PtwValidationId,
                                        ptw_extension_id AS PtwExtensionId,
                                        ptw_activity_status AS PtwActivityStatus,
                                        lat AS Latitude,
                                        `long` AS Longitude,
                                        created_by AS CreatedBy,
                                        created_on AS CreatedOn,
                                        modified_by AS ModifiedBy,
                                        modified_on AS ModifiedOn,
                                        status AS Status
                                    FROM permit_to_work_activity
                                    WHERE ptw_id = @PermitId 
                                    AND ptw_activity_status = @PtwStatus 
                                    AND status = @Status 
                                    AND ptw_extension_id IS NULL AND ptw_validation_id IS NULL;";
                var parameters = new { PermitId = ptwId, PtwStatus = ptwStatus, Status = (int)RecordStatus.Active };
                opened = OpenConnection();
                return _conn.QueryFirstOrDefault<PtwActivityStatusDBO>(query, parameters);
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Update the latitude and longitude for the existing Ptw Activity Status.
        /// </summary>
        /// <param name="ptwActivity">Ptw Activity details</param>
        /// <returns> Number of rows updated.</returns>
        public int UpdatePtwActivityStatusById(PtwActivityStatusDBO ptwActivity)
        {
            // Sets ModifiedOn on the caller's object to the current UTC time before writing. The
            // object itself is then passed as the parameter set, so Dapper binds Latitude,
            // Longitude, ModifiedBy, ModifiedOn and Id from its properties by name. Only the
            // location and modification columns change; the status and link columns stay as they
            // are.
            bool opened = false;
            try
            {
                ptwActivity.ModifiedOn = DateTime.UtcNow;
                var query = @"UPDATE permit_to_work_activity
                                        SET
                                        lat = @Latitude,
                                        `long` = @Longitude,
                                        modified_by = @ModifiedBy,
                                        modified_on = @ModifiedOn
                                        WHERE id = @Id;";
                opened = OpenConnection();

                // Execute the query and return the number of affected rows
                return _conn.Execute(query, ptwActivity);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Retrieves the rejected status of a specific extension.
        /// </summary>
        /// <param name="permitId">Permit Id.</param>
        /// <param name="extensionUid">Extension unique ID.</param>
        /// <param name="newRequest"> Request Details.</param>
        /// <returns> Returns the Permit to Work Tertiary Status.</returns>
        public PTWTertiaryStatusUpdateDTO GetSpecificExtensionRejectedStatus(int permitId, string extensionUid, PTWTertiaryStatusUpdateDTO newRequest)
        {
            // Rejected-status counterpart of GetSpecificExtensionStatus. It always filters on
            // ExtRejected, whatever newRequest holds, returns the first matching row or null, and
            // runs on _conn without opening it.
            var query = @"SELECT tsu.id AS Id,
                                       tsu.ptw_id AS PtwId,
                                       tsu.extension_uid AS ExtensionUid,
                                       tsu.user_id AS UserId,
                                       tsu.company_id AS CompanyId,
                                       tsu.status AS Status,
                                       tsu.created_on AS CreatedOn,
                                       tsu.created_by AS CreatedBy,
                                       tsu.duration AS Duration,
                                       tsu.rejection_reason AS RejectionReason,
                                       tsu.modified_on AS ModifiedOn,
                                       tsu.modified_by AS ModifiedBy,
                                       tsu.ptw_end_date AS PtwEndDate,
                                       tsu.ptw_end_time AS PtwEndTime,
                                       tsu.issuer_assigned_to AS IssuerAssignedTo,
                                       tsu.approver_assigned_to AS ApproverAssignedTo,
                                       tsu.reviewer_assigned_to AS ReviewerAssignedTo 
                                       FROM ptw_tertiary_status_users tsu
                                       WHERE tsu.ptw_id = @PermitId AND tsu.extension_uid = @ExtensionUID AND tsu.status = @Status;";
            var result = _conn.QueryFirstOrDefault<PTWTertiaryStatusUpdateDTO>(query, new { PermitId = permitId, ExtensionUID = extensionUid, Status = PTWTertiaryStatus.ExtRejected.ToString() });
            return result != null ? result : null;
        }

        /// <summary>
        /// Updates an existing permit extension.
        /// </summary>
        /// <param name="newRequest">PTW Tertiary Status Extension Request.</param>
        /// <param name="extId">ExtensionID.</param>
        /// <param name="extensionChecks">extension checks.</param>
        public void UpdateExtensionStatus(PTWTertiaryStatusUpdateDTO newRequest, int? extId, string extensionChecks)
        {
            // Overwrites the mutable columns of one extension row by its id, including status and
            // the three assignees. ModifiedOn is taken from the request rather than stamped here.
            // A null extId matches no row, because id = NULL is never true in SQL, and nothing is
            // returned, so the caller cannot tell whether a row changed.
            var query = @"UPDATE ptw_tertiary_status_users 
                    SET user_id = @UserId, 
                        status = @Status, 
                        duration = @Duration, 
                        rejection_reason = @RejectionReason,
                        extension_checks = @ExtensionChecks,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn,
                        issuer_assigned_to = @IssuerAssignedTo,
                        reviewer_assigned_to = @ReviewerAssignedTo,
                        approver_assigned_to = @ApproverAssignedTo
                    WHERE id = @Id;";

            _conn.Execute(query, new
            {
                UserId = newRequest.UserId,
                Status = newRequest.Status.ToString(),
                Duration = newRequest.Duration,
                RejectionReason = newRequest.RejectionReason,
                ExtensionChecks = extensionChecks,
                ModifiedBy = newRequest.ModifiedBy,
                ModifiedOn = newRequest.ModifiedOn,
                Id = extId,
                IssuerAssignedTo = newRequest.IssuerAssignedTo,
                ReviewerAssignedTo = newRequest.ReviewerAssignedTo,
                ApproverAssignedTo = newRequest.ApproverAssignedTo
            });
        }

        /// <summary>
        /// Updates an existing rejected permit extension.
        /// </summary>
        /// <param name="newRequest">PTW Tertiary Status Extension Request.</param>
        /// <param name="extId">ExtensionID.</param>
        /// <param name="extensionChecks">extension checks.</param>
        public void UpdateExtensionRejectedStatus(PTWTertiaryStatusUpdateDTO newRequest, int? extId, string extensionChecks)
        {
            // Like UpdateExtensionStatus, but leaves the status and the three assignee columns
            // untouched. The row keeps its current status while its user, duration, reason, checks
            // and modification stamp are refreshed.
            var query = @"UPDATE ptw_tertiary_status_users 
                    SET user_id = @UserId, 
                        duration = @Duration, 
                        rejection_reason = @RejectionReason,
                        extension_checks  = @ExtensionChecks,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE id = @Id;";

            _conn.Execute(query, new
            {
                UserId = newRequest.UserId,
                Status = newRequest.Status.ToString(),
                Duration = newRequest.Duration,
                RejectionReason = newRequest.RejectionReason,
                ExtensionChecks = extensionChecks,
                ModifiedBy = newRequest.ModifiedBy,
                ModifiedOn = newRequest.ModifiedOn,
                Id = extId
            });
        }

        /// <summary>
        /// Gets all PermitToWorkTertiaryStatus mapped to a particular Ptw.
        /// </summary>
        /// <param name="permitId">Permit Id.</param>
        /// <returns> Returns the Permit to Work Tertiary Status.</returns>
        public List<PermitToWorkTertiaryStatusDTO> GetPermitToWorkTertiaryStatus(int permitId)
        {
            // Lists every extension row of a permit in creation order, oldest first, joined to
            // users for the display name and phone number. The inner join drops rows whose user_id
            // is NULL or points to no user. When nothing matches, the result is an empty list
            // rather than null.
            bool opened = false;
            try
            {
                string query = @"
            SELECT
                ptws.id AS Id,
                ptws.extension_uid AS ExtensionUid,
                ptws.user_id AS UserId,
                u.display_name AS UserName,
                CONCAT(u.country_code, '', u.mobile_number) AS MobileNumber,
                ptws.status AS Status,
                ptws.created_on AS Created,
                ptws.modified_on AS ModifiedOn,
                ptws.duration AS Duration,
                ptws.extension_checks AS ExtensionChecks,
                ptws.ptw_end_date AS PtwEndDate,
                ptws.ptw_end_time AS PtwEndTime
            FROM ptw_tertiary_status_users ptws
            JOIN users u ON ptws.user_id = u.id
            WHERE ptws.ptw_id = @PermitId
            ORDER BY ptws.created_on;";

                var parameters = new { PermitId = permitId };
                opened = OpenConnection();

                // CONCAT with an empty separator joins country code and number directly, so 44 and
                // 7000 give 447000, and MySQL's CONCAT yields NULL if either part is NULL.
                return _conn.Query<PermitToWorkTertiaryStatusDTO>(query, parameters)?.ToList();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Retrieves the latitude and longitude of the activity recorded for an extension.
        /// </summary>
        /// <param name="tertiaryStatus">Ptw Extension Request.</param>
        /// <param name="permitId">Permit Id.</param>
        /// <returns> Returns the activity location.</returns>
        public PtwActivityStatusDBO GetExtensionActivityLatitudeAndLongitude(PermitToWorkTertiaryStatusDTO tertiaryStatus, int permitId)
        {
            // Reads only the location of the active activity row for an extension, matching
            // ptw_extension_id to the extension row's Id and ptw_activity_status to its status
            // name. Every other property of the returned object stays at its default value, and
            // null comes back when no row matches.
            bool opened = false;
            try
            {
                var query = @"SELECT lat AS Latitude,
                                        `long` AS Longitude
                                    FROM permit_to_work_activity
                                    WHERE ptw_id = @PermitId AND 
                                    ptw_extension_id = @PtwExtensionId AND 
                                    ptw_activity_status = @PtwStatus AND status = @Status;";
                var parameters = new { PermitId = permitId, PtwExtensionId = tertiaryStatus.Id, PtwStatus = tertiaryStatus.Status.ToString(), Status = (int)RecordStatus.Active };
                opened = OpenConnection();
                return _conn.Query<PtwActivityStatusDBO>(query, parameters)?.FirstOrDefault();
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        #endregion
    }
}
