/*
 * Reads and writes inspection records, their task links, their reminders and their reminder
 * firings through Dapper on the shared _conn field. Most methods follow one pattern: build an
 * anonymous parameter object, call OpenConnection, run one or more statements, and pass the
 * returned flag to CloseConnection in a finally block. Removal is mostly soft, setting a status
 * column to RecordStatus.Inactive or FALSE, but inspection_tasks links are hard-deleted and then
 * rebuilt. Reminders are stored in inspection_reminders and their firings in
 * inspection_reminder_status, and a polling query joins the firings with inspection, user and site
 * data for a three-minute window. The multi-statement methods run each statement on its own
 * without a shared transaction, so their statement order decides what a mid-way failure leaves
 * behind.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static Dapper.SqlMapper;

namespace IncidentReporter.DAL.Repositories
{
    public partial class InspectionsRepo : BaseRepo
    {

        /// <summary>
        /// Update inspection associated tasks
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <param name="TaskIds"></param>
        /// <returns></returns>
        public async Task UpdateInspectionAssociatedTasks(long inspectionId, List<int> TaskIds)
        {
            // The flag starts false so that the finally block passes false to CloseConnection if
            // anything throws before OpenConnection returns.
            bool isOpened = false;

            try
            {
                // The value returned by OpenConnection is kept and handed back to CloseConnection
                // in finally, so the close step runs even when a query throws.
                isOpened = OpenConnection();

                ////Hard-Deleting the tasks
                string deleteInspectionAssoQuery = @"
                    DELETE FROM inspection_tasks 
                    WHERE inspection_id = @inspectionId;
                ";
                // Every existing link for the inspection is removed before the null or empty check
                // below, so passing null or an empty list clears all of its tasks.
                await _conn.ExecuteAsync(deleteInspectionAssoQuery, new { inspectionId = inspectionId });

                // With no task ids there is nothing to insert, and returning here also avoids
                // building an INSERT with an empty VALUES list, which would be invalid SQL.
                if (TaskIds == null || TaskIds.Count == 0) return;

                //// Construct the bulk insert query
                string inspectionValues = string.Join(",", TaskIds.Select(taskId => $"({inspectionId}, {taskId})"));
                // The values are inlined as literal tuples rather than bound as parameters; for
                // inspectionId 7 and TaskIds [3, 9], inspectionValues is "(7, 3),(7, 9)", giving
                // one multi-row INSERT. A task id that appears twice in the list produces two
                // identical tuples.
                string insertQuery = $@"
                    INSERT INTO inspection_tasks (inspection_id, task_id) 
                    VALUES {inspectionValues};
                ";
                // The delete and the insert run as separate statements with no transaction, so if
                // the insert fails the inspection is left with no task links at all.
                await _conn.ExecuteAsync(insertQuery);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates the due_date of the inspection when the user changes the task status.
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <returns></returns>
        public async Task<int> UpdateInspectionDueDate(int inspectionId, DateTime? dueDate, int modifiedBy, IDbTransaction transaction)
        {
            // Returns the number of rows the UPDATE reports, which is 0 when no inspection has the
            // given id.
            bool isOpened = false;

            try
            {
                // A null dueDate is bound as NULL and clears the due date, while modified_on takes
                // the application's UTC clock at the time the parameters are built.
                var parameters = new { InspectionId = inspectionId, DueDate = dueDate, ModifiedOn = DateTime.UtcNow, ModifiedBy = modifiedBy };

                // OpenConnection is still called even though a transaction is passed in, and that
                // transaction goes to Dapper so the UPDATE can run inside the caller's unit of
                // work.
                isOpened = OpenConnection();

                // The statement is scoped only by id, with no organisation or status filter, so an
                // inactive inspection is updated as well.
                return await _conn.ExecuteAsync(@"UPDATE inspections 
                         SET due_date = @DueDate,
                             modified_on = @ModifiedOn,
                             modified_by = @ModifiedBy
                         WHERE id = @InspectionId", parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates the save status of inspection 
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <param name="saveStatus"></param>
        /// <returns></returns>
        public async Task UpdateSaveStatusInspection(int inspectionId, SaveStatus saveStatus, int modifiedBy)
        {
            bool isOpened = false;

            try
            {
                // SaveStatus is passed as the enum value, and Dapper binds an enum by its
                // underlying number unless a type handler is registered.
                var parameters = new { InspectionId = inspectionId, SaveStatus = saveStatus, ModifiedOn = DateTime.UtcNow, ModifiedBy = modifiedBy };

                isOpened = OpenConnection();

                // There is no return value, so the caller cannot tell whether the id matched a
                // row.
                await _conn.ExecuteAsync(@"UPDATE inspections 
                                 SET save_status = @SaveStatus,
                                     modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy
                                 WHERE id = @InspectionId", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// UpdateInspectionLocation
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <param name="location"></param>
        /// <param name="modifiedBy"></param>
        /// <returns></returns>
        public async Task UpdateInspectionLocation(int inspectionId, string location, int modifiedBy)
        {
            bool isOpened = false;

            try
            {
                // A null location is bound as NULL and clears the column, and the stamp comes from
                // DateTime.UtcNow like the other single-field updates here.
                var parameters = new { InspectionId = inspectionId, Location = location, ModifiedOn = DateTime.UtcNow, ModifiedBy = modifiedBy };

                isOpened = OpenConnection();

                // The UPDATE has the same shape as the other single-column updates: one field plus
                // modified_on and modified_by, filtered by id alone.
                await _conn.ExecuteAsync(@"UPDATE inspections 
                                 SET location = @Location,
                                     modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy
                                 WHERE id = @InspectionId", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// UpdateInspectionAsset
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <param name="assetId"></param>
        /// <param name="modifiedBy"></param>
        /// <returns></returns>
        public async Task UpdateInspectionAsset(int inspectionId, int assetId, int modifiedBy)
        {
            bool isOpened = false;

            try
            {
                // assetId is a non-nullable int, so this method cannot clear the asset; it can
                // only set it to another value.
                var parameters = new { InspectionId = inspectionId, AssetId = assetId, ModifiedOn = DateTime.UtcNow, ModifiedBy = modifiedBy };

                isOpened = OpenConnection();

                // The UPDATE writes asset_id together with the modification stamp, filtered by the
                // inspection id only.
                await _conn.ExecuteAsync(@"UPDATE inspections 
                                 SET asset_id = @AssetId,
                                     modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy
                                 WHERE id = @InspectionId", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// UpdateInspectionAssetType
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <param name="assetTypeId"></param>
        /// <param name="modifiedBy"></param>
        /// <returns></returns>
        public async Task UpdateInspectionAssetType(int inspectionId, int assetTypeId, int modifiedBy)
        {
            bool isOpened = false;

            try
            {
                // The id is written as given, with no check here that the asset type exists or
                // belongs to the same organisation.
                var parameters = new { InspectionId = inspectionId, AssetTypeId = assetTypeId, ModifiedOn = DateTime.UtcNow, ModifiedBy = modifiedBy };

                isOpened = OpenConnection();

                // The asset type and the modification stamp are written together for the one
                // matching inspection id.
                await _conn.ExecuteAsync(@"UPDATE inspections 
                                 SET asset_type_id = @AssetTypeId,
                                     modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy
                                 WHERE id = @InspectionId", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// UpdateInspectionCompany
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <param name="companyId"></param>
        /// <param name="modifiedBy"></param>
        /// <returns></returns>
        public async Task UpdateInspectionCompany(
                int inspectionId,
                int? companyId,
                int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                // Because companyId is nullable, passing null writes NULL and detaches the
                // inspection from any company.
                var parms = new
                {
                    InspectionId = inspectionId,
                    CompanyId = companyId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                };

                isOpened = OpenConnection();

                // ConfigureAwait(false) means the remainder of the method, including the finally,
                // does not resume on the caller's synchronisation context.
                await _conn.ExecuteAsync(@"UPDATE inspections
                                 SET company_id = @CompanyId,
                                     modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy
                                 WHERE id = @InspectionId", parms).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// GetInspectionCompanyBackfillDataByOrgId
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<List<InspectionResponseDBO>> GetInspectionCompanyBackfillDataByOrgId(int orgId)
        {
            bool isOpened = false;

            try
            {
                // The single Status value filters both the inspections and the joined checks, so
                // both sides must be Active.
                var parms = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // The LEFT JOIN yields one row per active check. For example, an inspection with
                // two active checks appears twice with different ConfigChecks, and an inspection
                // with none appears once with ConfigChecks null.
                var results = await _conn.QueryAsync<InspectionResponseDBO>(@"
                    SELECT
                        i.id AS Id,
                        i.company_id AS CompanyId,
                        ic.config_checks AS ConfigChecks
                    FROM inspections i
                    LEFT JOIN inspection_checks ic
                        ON ic.inspection_id = i.id
                       AND ic.status = @Status
                    WHERE i.organisation_id = @OrgId
                      AND i.status = @Status;", parms).ConfigureAwait(false);

                // The rows are materialised into a list before the finally block closes the
                // connection.
                return results.ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// UpdateInspectionProcess
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <param name="processId"></param>
        /// <param name="modifiedBy"></param>
        /// <returns></returns>
        public async Task UpdateInspectionProcess(int inspectionId, int processId, int modifiedBy)
        {
            bool isOpened = false;

            try
            {
                // processId is a plain int, so the process can be changed here but not cleared.
                var parms = new
                {
                    InspectionId = inspectionId,
                    ProcessId = processId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                };

                isOpened = OpenConnection();

                // The UPDATE writes process_id with the modification stamp and is filtered only by
                // the inspection id.
                await _conn.ExecuteAsync(@"UPDATE inspections
                                 SET process_id = @ProcessId,
                                     modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy
                                 WHERE id = @InspectionId", parms).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Insert Inspection Reminder
        /// </summary>
        /// <param name="reminder"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task<int> InsertInspectionReminder(InspectionReminderDBO reminder, IDbTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {

                // Only the first entry of reminder.UserId is stored. For example, UserId [5, 8]
                // writes user_id 5, and an empty list writes 0. If UserId is null, FirstOrDefault
                // throws before any database call is made.
                var parms = new
                {
                    OrganisationId = reminder.OrganisationId,
                    InspectionId = reminder.InspectionId,
                    UserId = reminder.UserId.FirstOrDefault(),
                    Days = reminder.Days,
                    Hours = reminder.Hours,
                    Minutes = reminder.Minutes,
                    Notification = reminder.Notification,
                    Email = reminder.Email,
                    Whatsapp = reminder.Whatsapp,
                    ReminderTime = reminder.ReminderTime,
                    InspectionUid = reminder.InspectionUid,
                    CreatedBy = reminder.CreatedBy,
                    CreatedOn = reminder.CreatedOn,
                    Status = reminder.Status
                };

                // The connection is opened after the parameters are built, so a null reminder or a
                // null UserId fails without opening it.
                isOpened = OpenConnection();

                // The INSERT and SELECT LAST_INSERT_ID() are sent as one batch, and
                // ExecuteScalarAsync returns the first column of the first result, which is the
                // new row's id. The transaction defaults to null, in which case the insert runs on
                // its own.
                return await _conn.ExecuteScalarAsync<int>(
                            @"
                                INSERT INTO inspection_reminders
                                (organisation_id, inspection_id, user_id, days, hours, minutes, 
                                 notification, email, whatsapp, reminder_time, inspection_uid, 
                                 created_by, created_on, status)
                                VALUES
                                (@OrganisationId, @InspectionId, @UserId, @Days, @Hours, @Minutes, 
                                 @Notification, @Email, @Whatsapp, @ReminderTime, @InspectionUid, 
                                 @CreatedBy, @CreatedOn, @Status);
                                SELECT LAST_INSERT_ID();",
                            parms, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Delete Inspection Reminders By Inspection Id
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <returns></returns>
        public async Task<int> DeleteInspectionRemindersByInspectionId(int inspectionId)
        {
            bool isOpened = false;
            try
            {
                // The only parameter is the inspection id, so every reminder of that inspection is
                // affected, whatever its current status.
                var parms = new { InspectionId = inspectionId };

                isOpened = OpenConnection();

                // The rows are soft-deleted by setting status to FALSE rather than removed.
                // modified_on uses the database server's NOW() instead of the DateTime.UtcNow
                // value used elsewhere in this file. The return value is the affected row count.
                return await _conn.ExecuteAsync(@"UPDATE inspection_reminders 
                                 SET status = FALSE, modified_on = NOW() 
                                 WHERE inspection_id = @InspectionId", parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Загрузка напоминаний по Inspection Id
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <returns></returns>
        public List<InspectionReminderDTO> GetInspectionRemindersByInspectionId(int inspectionId)
        {
            bool isOpened = false;
            try
            {
                // This method is synchronous and uses Query instead of QueryAsync, so it blocks
                // the calling thread for the duration of the query.
                var parms = new { InspectionId = inspectionId };

                isOpened = OpenConnection();

                // Only active reminders (status = 1) are read, oldest reminder_time first. That
                // order decides which row becomes group.First() in the grouping below.
                var rawData = _conn.Query<InspectionReminderDBO>(@"SELECT 
                                ir.inspection_uid AS InspectionUid,
                                ir.user_id AS UserIdRaw,
                                ir.days AS Days,
                                ir.hours AS Hours,
                                ir.minutes AS Minutes,
                                ir.notification AS Notification,
                                ir.email AS Email,
                                ir.whatsapp AS Whatsapp,
                                ir.reminder_time AS ReminderTime
                                FROM inspection_reminders AS ir
                                WHERE ir.inspection_id = @InspectionId AND ir.status = 1
                                ORDER BY ir.reminder_time ASC", parms).ToList();

                // user_id holds a comma-separated list that is split into integers; for example
                // "3,4" becomes [3, 4] and an empty or null value becomes an empty list. A segment
                // that is not a number, such as the empty one in "3,,4", makes int.Parse throw.
                rawData.ForEach(item =>
                {
                    item.UserId = string.IsNullOrEmpty(item.UserIdRaw) ? new List<int>()
                      : item.UserIdRaw.Split(',').Select(int.Parse).ToList();
                });

                // Rows are merged per InspectionUid: their user ids are unioned without
                // duplicates, and the remaining fields come from the earliest row. For example,
                // rows "3,4" and "4,5" under one uid give UserId [3, 4, 5].
                return  rawData.GroupBy(item => item.InspectionUid)
                                .Select(group => new InspectionReminderDTO
                                {
                                    InspectionUid = group.Key,
                                    UserId = group.SelectMany(g => g.UserId).Distinct().ToList(),
                                    Days = group.First().Days,
                                    Hours = group.First().Hours,
                                    Minutes = group.First().Minutes,
                                    Notification = group.First().Notification,
                                    Email = group.First().Email,
                                    Whatsapp = group.First().Whatsapp,
                                    ReminderTime = group.First().ReminderTime
                                })
                                .ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Insert Inspection Reminder Status
        /// </summary>
        /// <param name="reminderStatus"></param>
        /// <returns></returns>
        public async Task InsertInspectionReminderStatus(InspectionReminderStatusDBO reminderStatus)
        {
            // Every column value is copied from the supplied status object, including CreatedOn
            // and ModifiedOn, so the caller must set the timestamps.
            var parms = new
            {
                OrganisationId = reminderStatus.OrganisationId,
                ReminderId = reminderStatus.ReminderId,
                InspectionId = reminderStatus.InspectionId,
                UserId = reminderStatus.UserId,
                ReminderStatus = reminderStatus.ReminderStatus,
                TriggeredOn = reminderStatus.TriggeredOn,
                ReminderTriggerDate = reminderStatus.ReminderTriggerDate,
                CreatedOn = reminderStatus.CreatedOn,
                ModifiedOn = reminderStatus.ModifiedOn
            };

            // This method calls neither OpenConnection nor CloseConnection, so it uses _conn in
            // whatever state the caller left it. It returns nothing, not even the new row's id.
            await _conn.ExecuteAsync(
                        @"INSERT INTO inspection_reminder_status
                            (organisation_id, reminder_id, inspection_id, user_id, reminder_status, triggered_on, reminder_trigger_date, created_on, modified_on)
                            VALUES
                            (@OrganisationId, @ReminderId, @InspectionId, @UserId, @ReminderStatus, @TriggeredOn, @ReminderTriggerDate, @CreatedOn, @ModifiedOn);", parms);
        }

        /// <summary>
        /// Fetch the reminders whose trigger date falls within the last three minutes
        /// </summary>
        /// <returns></returns>
        public List<InspectionReminderNotificationDBO> GetInspectionRemindersByCurrentTimestamp()
        {
            bool isOpened = false;
            try
            {
                // The current time is read once on the application side, so both ends of the
                // window use the same instant.
                var nowUtc = DateTime.UtcNow;

                isOpened = OpenConnection();

                // BETWEEN is inclusive at both ends; with nowUtc 10:05:00, trigger dates from
                // 10:02:00 to 10:05:00 match. Inner joins drop a firing whose reminder,
                // inspection, user, creator or site is missing, or whose inspection type is not
                // active. The left joins leave DepartmentName, AssetName and InspectionStatusName
                // null when there is no match.
                return _conn.Query<InspectionReminderNotificationDBO>(@"
                                SELECT 
                                   irs.id,
                                irs.organisation_id AS OrganisationId,
                                irs.reminder_id AS ReminderId,
                                irs.inspection_id AS InspectionId,
                                irs.user_id AS UserId,
                                irs.reminder_status AS ReminderStatus,
                                irs.reminder_trigger_date AS ReminderTriggerDate,
                                irs.triggered_on AS TriggeredOn,
                                irs.created_on AS CreatedOn,
                                irs.modified_on AS ModifiedOn,
                                ir.notification AS NotificationFlag,
                                ir.email AS EmailFlag,
                                ir.whatsapp AS WhatsAppFlag,
                                u.display_name AS UserName,
                                i.uid AS InspectionUid,
                                u.email AS Email,
                                u.whatsapp_number AS WhatsAppNumber,
                                i.due_date AS DueDate,
                                i.name AS InspectionName,
                                i.site_id AS SiteId,
                                d.name AS DepartmentName,
                                cu.display_name AS CreatedByName,
                                a.name AS AssetName,
                                ist.name AS InspectionStatusName,
                                i.created_on AS CreatedOn,
                                it.inspection_type AS InspectionType,
                                s.location_name AS SiteName
                            FROM inspection_reminder_status irs
                            JOIN inspection_reminders ir ON irs.reminder_id = ir.id
                            JOIN inspections i ON irs.inspection_id = i.id
                            JOIN users u ON irs.user_id = u.id
                            JOIN users cu ON i.created_by = cu.id
                            LEFT JOIN departments d ON d.id = i.department_id AND d.status = @Status
                            JOIN incident_locations s ON i.site_id = s.id
                            LEFT JOIN assets a ON i.asset_id = a.id AND a.status = @Status
                            LEFT JOIN inspection_statuses ist ON i.inspection_status_id = ist.id
                            JOIN inspection_types it ON i.inspection_type_id = it.id AND it.status = @Status
                            WHERE irs.reminder_trigger_date BETWEEN DATE_SUB(@CurrentDateTime, INTERVAL 3 MINUTE) AND @CurrentDateTime;"
                ,new { CurrentDateTime = nowUtc, Status = RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetch all inspection Uid
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<List<string>> GetExistingInspectionUids(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // There is no status filter, so the uids of soft-deleted inspections are also
                // returned.
                var result = await _conn.QueryAsync<string>("SELECT uid FROM inspections WHERE organisation_id = @orgId", new { orgId });
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft delete the inspection with the given inspectionId
        /// </summary>
        /// <param name="inspectionId"></param>
        /// <returns></returns>
        public async Task SoftDeleteInspection(int orgId, int inspectionId)
        {
            bool isOpened = false;
            try
            {
                //Updating inspection status
                string updateInspectionStatusQuery = $"UPDATE inspections " +
                    $"SET status = @Status " +
                    $"WHERE organisation_id = @OrgId AND id = @InspectionId";

                //Updating inspection history status
                string updateHistoryQuery = $"UPDATE inspection_history " +
                                            $"SET status = @Status\r\n " +
                                            $"WHERE entity_type = @EntityType AND\r\n       " +
                                            $"      entity_id = @InspectionId AND " +
                                            $"      entity_id IN (SELECT id FROM inspections WHERE organisation_id = @OrgId)";

                //Updating inspection signature status
                string updateSignaturesQuery = $"UPDATE inspection_signature_departments " +
                    $"SET status = @Status " +
                    $"WHERE inspection_id = @InspectionId " +
                    $"AND inspection_id IN (SELECT id FROM inspections WHERE organisation_id = @OrgId)";

                //Updating inspection checks status
                string updateChecksQuery = $"UPDATE inspection_checks " +
                    $"SET status = @Status " +
                    $"WHERE inspection_id = @InspectionId " +
                    $"AND inspection_id IN (SELECT id FROM inspections WHERE organisation_id = @OrgId)";

                //Updating inspection tasks status
                string updateTasksQuery = $"UPDATE inspection_tasks " +
                    $"SET status = @Status " +
                    $"WHERE inspection_id = @InspectionId " +
                    $"AND inspection_id IN (SELECT id FROM inspections WHERE organisation_id = @OrgId)";

                //Updating inspection Assignee status
                string updateInspectionAssignee = $"UPDATE inspection_assignees " +
                    $"SET status = @Status " +
                    $"WHERE inspection_id = @InspectionId " +
                    $"AND inspection_id IN (SELECT id FROM inspections WHERE organisation_id = @OrgId)";

                // A single object supplies every statement. Status is Inactive, so the updates
                // soft-delete, and EntityType limits the history update to entries recorded
                // against inspections.
                var parms = new
                {
                    OrgId = orgId,
                    InspectionId = inspectionId,
                    EntityType = InspectionCommentEntityType.Inspection,
                    Status = RecordStatus.Inactive
                };

                // The connection is opened once and shared by all six updates that follow.
                isOpened = OpenConnection();

                // The inspection row is updated first. The child updates that follow only touch
                // rows whose inspection belongs to orgId. None of the
                // six statements share a transaction, so a failure partway through leaves some
                // tables inactive and others not.
                await _conn.ExecuteAsync(updateInspectionStatusQuery, parms);
                // The history statement's embedded line breaks and spaces are only whitespace
                // inside the SQL and do not change its meaning.
                await _conn.ExecuteAsync(updateHistoryQuery, parms);
                await _conn.ExecuteAsync(updateSignaturesQuery, parms);
                await _conn.ExecuteAsync(updateChecksQuery, parms);
                await _conn.ExecuteAsync(updateTasksQuery, parms);
                await _conn.ExecuteAsync(updateInspectionAssignee, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// SoftDeleteInspectionsBulk
        /// </summary>
        /// <param name="inspectionIds"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task SoftDeleteInspectionsBulk(List<int> inspectionIds, int orgId)
        {
            // A null or empty id list returns before any connection is opened or any SQL is built.
            if (inspectionIds == null || inspectionIds.Count == 0) return;
            bool isOpened = false;

            try
            {
                // Dapper expands IN @InspectionIds into one parameter per list element; for
                // example [4, 9] becomes IN (@InspectionIds1, @InspectionIds2).
                string updateInspectionStatusQuery = $"UPDATE inspections " +
                                                        $"SET status = @Status " +
                                                        $"WHERE organisation_id = @OrgId " +
                                                        $"AND id IN @InspectionIds";

                // The literal "AND" joins directly to the following string, and the leading spaces
                // of that string keep the two words apart in the SQL.
                string updateHistoryQuery = $"UPDATE inspection_history " +
                                            $"SET status = @Status " +
                                            $"WHERE entity_type = @EntityType AND" +
                                            $"      entity_id IN @InspectionIds";

                string updateSignaturesQuery = $"UPDATE inspection_signature_departments " +
                                                $"SET status = @Status " +
                                                $"WHERE inspection_id IN @InspectionIds";

                string updateChecksQuery = $"UPDATE inspection_checks " +
                                            $"SET status = @Status " +
                                            $"WHERE inspection_id IN @InspectionIds";

                string updateTasksQuery = $"UPDATE inspection_tasks " +
                                            $"SET status = @Status " +
                                            $"WHERE inspection_id IN @InspectionIds";

                string updateInspectionAssignee = $"UPDATE inspection_assignees " +
                                            $"SET status = @Status " +
                                            $"WHERE inspection_id IN @InspectionIds";

                // This parameter set is shared by all six statements, and OrgId is referenced only
                // by the first one.
                var parms = new
                {
                    OrgId = orgId,
                    InspectionIds = inspectionIds,
                    EntityType = InspectionCommentEntityType.Inspection,
                    Status = RecordStatus.Inactive
                };

                isOpened = OpenConnection();

                // The parent inspections are updated first, followed by their history, signatures,
                // checks, tasks and assignees, each as its own statement with no shared
                // transaction.
                await _conn.ExecuteAsync(updateInspectionStatusQuery, parms);
                await _conn.ExecuteAsync(updateHistoryQuery, parms);
                await _conn.ExecuteAsync(updateSignaturesQuery, parms);
                await _conn.ExecuteAsync(updateChecksQuery, parms);
                await _conn.ExecuteAsync(updateTasksQuery, parms);
                await _conn.ExecuteAsync(updateInspectionAssignee, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// GetAllInspectionByInspectionType
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="inspectionTypeId"></param>
        /// <returns></returns>
        public async Task<List<int>> GetAllInspectionByInspectionType(int orgId, int inspectionTypeId)
        {
            bool isOpened = false;

            try
            {
                // Status is Active here, so only live inspections of the given type are returned.
                var parms = new
                {
                    OrgId = orgId,
                    InspectionTypeId = inspectionTypeId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // The query returns just the ids, and an empty list when nothing matches.
                var inspectionIds = await _conn.QueryAsync<int>(@"SELECT id 
                         FROM inspections 
                         WHERE organisation_id = @OrgId 
                         AND inspection_type_id = @InspectionTypeId 
                         AND status = @Status", parms);

                return inspectionIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft delete the inspection type with the given inspection type id,
        /// also deletes the comments in the inspection history
        /// </summary>
        /// <param name="inspectionTypeId"></param>
        /// <returns></returns>
        public async Task SoftDeleteInspectionType(int orgId, int inspectionTypeId)
        {
            bool isOpened = false;
            try
            {
                // The string concatenation leaves a space before WHERE, because " WHERE" begins
                // with one, so the SQL stays valid.
                string updateInspectionTypeQuery = $"UPDATE inspection_types " +
                    $"SET status = @Status" +
                    $" WHERE organisation_id = @OrgId AND " +
                    $"       id = @InspectionTypeId";

                // The role mappings are filtered by the type id alone, with no organisation
                // condition.
                string deleteRoleMappingsQuery = $"UPDATE inspection_type_inspector_roles " +
                    $"SET status = @Status " +
                    $"WHERE inspection_type_id = @InspectionTypeId";

                // The history entries to deactivate are those recorded against the inspection
                // type, which EntityType selects in place of inspection entries.
                string deletecomment = $"UPDATE inspection_history " +
                                            $"SET status = @Status " +
                                            $"WHERE entity_type = @EntityType AND" +
                                            $"      entity_id = @InspectionTypeId";

                // ModuleName picks the module row used by the site association update, and
                // UpdatedOn is captured once for that update.
                var parms = new
                {
                    OrgId = orgId,
                    InspectionTypeId = inspectionTypeId,
                    ModuleName = "Inspections",
                    EntityType = InspectionCommentEntityType.InspectionType,
                    UpdatedOn = DateTime.UtcNow,
                    Status = RecordStatus.Inactive
                };

                isOpened = OpenConnection();

                // The type itself is deactivated first, then its history, its site associations
                // and its role mappings, each in a separate statement.
                await _conn.ExecuteAsync(updateInspectionTypeQuery, parms);
                await _conn.ExecuteAsync(deletecomment, parms);
                // If no module is named "Inspections", the subquery yields NULL, module_id = NULL
                // is never true, and no association rows change. LIMIT 1 keeps the subquery to a
                // single value if the name is duplicated.
                await _conn.ExecuteAsync(@"UPDATE site_module_association 
                                                  SET status = @Status,
                                                      updated_on = @UpdatedOn
                                                  WHERE module_type_id = @InspectionTypeId
                                                    AND module_id = (SELECT id FROM mimeto_modules 
                                                        WHERE name = @ModuleName LIMIT 1)", parms);
                // The role mappings are deactivated last, so a failure in an earlier statement
                // leaves them active.
                await _conn.ExecuteAsync(deleteRoleMappingsQuery, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
