/*
 * Reads and writes tasks, task statuses and task categories in MySQL through Dapper, along with
 * the rows that hang off a task: assignees, reminders, assets, attachments, checklist responses,
 * temporary sub tasks, pending-with users and extension requests. Almost every member builds one
 * SQL statement with named parameters and hands it to Run. Run opens the shared _conn only when no
 * transaction is passed, so calls made inside a caller's transaction reuse that transaction's
 * connection. Row status is stored as the int value of RecordStatus, and most reads and soft
 * deletes match on the Active or Inactive value. The bulk methods either pass a list to a single
 * Dapper execute or insert row by row, writing LAST_INSERT_ID back to the caller in input order.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Task members that the task BLL calls: task and status CRUD, the bulk copies made for sub
    /// tasks, pending-with users and extension requests. Same tables as the other TaskRepo parts.
    /// </summary>
    public partial class TaskRepo : BaseRepo
    {
        // Opens the shared connection unless a transaction (which holds it open) is given.
        private T Run<T>(Func<T> work, MySqlTransaction transaction = null)
        {
            // Stays false when a transaction is given, so CloseConnection receives false for every
            // call that runs inside a transaction.
            bool isOpened = false;
            try
            {
                // OpenConnection is only called here when no transaction is given; its return
                // value is what CloseConnection later receives.
                if (transaction == null) isOpened = OpenConnection();
                return work();
            }
            finally
            {
                // Runs whether work returns or throws, so a connection opened for this call is
                // handed back to CloseConnection on both paths.
                CloseConnection(isOpened);
            }
        }

        private const string TaskSelect = @"
                SELECT t.id AS Id, t.task_uid AS TaskUid, t.site_id AS SiteId, il.location_name AS SiteName,
                       t.company_id AS CompanyId, t.organisation_id AS OrganisationId, t.due_date AS DueDate,
                       t.resolved_on AS ResolvedOn, t.assigned_on AS AssignedOn, t.validated_on AS ValidatedOn,
                       t.closed_on AS ClosedOn, ts.name AS TaskStatusName, ts.past_tense_name AS TaskPastTenseName,
                       t.status AS Status, IFNULL(t.priority, 0) AS Priority, t.task_title AS TaskTitle,
                       t.task_description AS TaskDescription, t.created_on AS CreatedOn, t.created_by AS CreatedBy,
                       IFNULL(t.modified_on, t.created_on) AS ModifiedOn, IFNULL(t.modified_by, t.created_by) AS ModifiedBy,
                       u.display_name AS CreatedByName, t.category_id AS TaskCategoryId, tc.name AS CategoryName,
                       t.created_source AS CreatedSource, t.parent_task_id AS ParentTaskId, t.pending_with AS PendingWith,
                       CASE WHEN t.due_date < UTC_TIMESTAMP() AND IFNULL(ts.closable_status, '0') = '0' THEN 1 ELSE 0 END AS Overdue,
                       GREATEST(DATEDIFF(UTC_TIMESTAMP(), t.due_date), 0) AS OverdueDays,
                       (SELECT GROUP_CONCAT(CONCAT(au.id, ':', IFNULL(au.display_name, '')) SEPARATOR '|')
                          FROM task_assignees ta JOIN users au ON au.id = ta.user_id
                         WHERE ta.task_id = t.id AND ta.status = @Active) AS TaskAssigneesString
                  FROM tasks t
                  LEFT JOIN incident_locations il ON il.id = t.site_id
                  LEFT JOIN task_statuses ts ON ts.id = t.task_status
                  LEFT JOIN task_categories tc ON tc.id = t.category_id
                  LEFT JOIN users u ON u.id = t.created_by";

        /// <summary>
        /// Turns the "id:name|id:name" string built by TaskSelect into DTOs. Each entry is split on
        /// its first ':' only, so a name that contains ':' stays whole. Entries with no ':' or a
        /// non-numeric id are dropped. For example, "5:Ann|7:Bob:Jr|x:Eve" gives (5, "Ann") and (7,
        /// "Bob:Jr"). A null or empty string gives an empty list, never null.
        /// </summary>
        private static List<TaskAssigneeDTO> ParseAssignees(string csv)
        {
            // A task with no active assignees comes back from GROUP_CONCAT as NULL, and this guard
            // turns it into an empty list.
            if (string.IsNullOrEmpty(csv)) return new List<TaskAssigneeDTO>();
            // The split limit of 2 is what keeps everything after the first colon in the name.
            return csv.Split('|').Select(p => p.Split(new[] { ':' }, 2))
                .Where(p => p.Length == 2 && int.TryParse(p[0], out _))
                .Select(p => new TaskAssigneeDTO { AssigneeId = int.Parse(p[0]), AssigneeName = p[1] }).ToList();
        }

        /// <summary>
        /// One page of an organisation's active tasks with the filter's sites, categories,
        /// priorities, statuses, assignees, dates and search term; RecordCount counts all matches.
        /// </summary>
        public async Task<TaskResult> GetAllTask(TaskFilterParam filter)
        {
            // The same WHERE text is used by both the page query and the count query, so
            // RecordCount always counts under the same filters as the page.
            var where = new StringBuilder(" WHERE t.organisation_id = @OrgId AND t.status = @Active");
            // Each list filter is appended only when its list has items. Dapper expands "IN @List"
            // into one parameter per element, and a condition is never built from an empty list.
            if (filter.SiteId != null && filter.SiteId.Any()) where.Append(" AND t.site_id IN @SiteId");
            if (filter.TaskCategoryId != null && filter.TaskCategoryId.Any()) where.Append(" AND t.category_id IN @TaskCategoryId");
            if (filter.Priority != null && filter.Priority.Any()) where.Append(" AND t.priority IN @Priority");
            if (filter.StatusId != null && filter.StatusId.Any()) where.Append(" AND t.task_status IN @StatusId");
            // Uses EXISTS instead of a join on task_assignees. A task matching several of the
            // chosen assignees therefore still appears once, and the count is not inflated.
            if (filter.TaskAssignee != null && filter.TaskAssignee.Any())
                where.Append(" AND EXISTS (SELECT 1 FROM task_assignees fa WHERE fa.task_id = t.id AND fa.status = @Active AND fa.user_id IN @TaskAssignee)");
            if (filter.FromDate.HasValue) where.Append(" AND t.created_on >= @FromDate");
            if (filter.ToDate.HasValue) where.Append(" AND t.created_on <= @ToDate");
            if (filter.ParentTaskId.HasValue) where.Append(" AND t.parent_task_id = @ParentTaskId");
            // Repeats the Overdue condition from TaskSelect. It refers to the ts alias, which is
            // why the count query below also joins task_statuses.
            if (filter.IsOverDue) where.Append(" AND t.due_date < UTC_TIMESTAMP() AND IFNULL(ts.closable_status, '0') = '0'");
            // The search only applies to non-blank terms. When it does apply, the same %term%
            // pattern is checked against the UID, description and title.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                where.Append(" AND (t.task_uid LIKE @Search OR t.task_description LIKE @Search OR t.task_title LIKE @Search)");

            // Falls back to 10 rows when PageLimit is null, zero or negative. PageNumber falls
            // back to 1 the same way.
            int pageLimit = filter.PageLimit.HasValue && filter.PageLimit > 0 ? filter.PageLimit.Value : 10;
            int pageNumber = filter.PageNumber.HasValue && filter.PageNumber > 0 ? filter.PageNumber.Value : 1;
            // The anonymous object always carries every filter property, whether or not its clause
            // was appended. Only the parameters named in the SQL are used. Search becomes "%%"
            // when no term is set, but it is referenced only when a term exists.
            var parms = new
            {
                OrgId = filter.OrgId,
                Active = (int)RecordStatus.Active,
                filter.SiteId,
                filter.TaskCategoryId,
                filter.Priority,
                filter.StatusId,
                filter.TaskAssignee,
                filter.FromDate,
                filter.ToDate,
                filter.ParentTaskId,
                Search = "%" + filter.SearchTerm + "%",
                Limit = pageLimit,
                Offset = (pageNumber - 1) * pageLimit
            };
            // Two statements in one round trip: the page, ordered by highest id first, then the
            // total. With page 3 and a limit of 10, OFFSET is (3 - 1) * 10 = 20, so rows 21 to 30
            // of the ordered set are returned.
            string sql = TaskSelect + where + " ORDER BY t.id DESC LIMIT @Limit OFFSET @Offset;"
                       + " SELECT COUNT(*) FROM tasks t LEFT JOIN task_statuses ts ON ts.id = t.task_status" + where + ";";

            // Opens the connection by hand instead of through Run, because both result sets must
            // be read while it is still open.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                using (var multi = await _conn.QueryMultipleAsync(sql, parms))
                {
                    // The results must be read in the order the statements appear: the task rows
                    // first, then the single COUNT value.
                    var list = (await multi.ReadAsync<TaskDTO>()).ToList();
                    int count = await multi.ReadFirstAsync<int>();
                    foreach (var task in list)
                    {
                        // Fills the three assignee views from the concatenated column: the DTO
                        // list, the plain list of names, and a comma-separated display string. For
                        // example, "5:Ann|7:Bob" gives "Ann, Bob".
                        task.TaskAssignees = ParseAssignees(task.TaskAssigneesString);
                        task.AssigneeNames = task.TaskAssignees.Select(a => a.AssigneeName).ToList();
                        task.AssigneeNamesString = string.Join(", ", task.AssigneeNames);
                    }
                    return new TaskResult { TaskList = list, RecordCount = count };
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The task of the organisation (active or not yet deleted) as a one-item list; empty when
        /// there is none. IsParent tells whether the task has sub tasks or temporary sub tasks.
        /// </summary>
        public List<TaskByIdDTO> GetTaskByTaskId(int orgId, int taskId)
        {
            // Adds two columns by text replacement right after the TaskAssigneesString alias. This
            // depends on that exact text appearing in TaskSelect; if the alias is renamed, Replace
            // changes nothing and TaskAssetsString and IsParent are not selected. IsParent is 1
            // when the task has an active child in tasks or in tasks_temporary.
            string sql = TaskSelect.Replace("AS TaskAssigneesString", @"AS TaskAssigneesString,
                       (SELECT GROUP_CONCAT(tas.asset_id) FROM task_assets tas WHERE tas.task_id = t.id AND tas.status = @Active) AS TaskAssetsString,
                       (EXISTS (SELECT 1 FROM tasks c WHERE c.parent_task_id = t.id AND c.status = @Active)
                        OR EXISTS (SELECT 1 FROM tasks_temporary tt WHERE tt.parent_task_id = t.id AND tt.status = @Active)) AS IsParent")
                + " WHERE t.id = @TaskId AND t.organisation_id = @OrgId AND t.status = @Active";
            // Returns a list even though the id is unique. The caller gets an empty list when the
            // task is missing, belongs to another organisation, or is not active.
            var list = Run(() => _conn.Query<TaskByIdDTO>(sql, new { TaskId = taskId, OrgId = orgId, Active = (int)RecordStatus.Active }).ToList());
            foreach (var task in list)
            {
                task.TaskAssignees = ParseAssignees(task.TaskAssigneesString);
                task.AssigneeNamesString = string.Join(", ", task.TaskAssignees.Select(a => a.AssigneeName));
                // GROUP_CONCAT joins the ids with its default comma separator, so "12,15" becomes
                // [12, 15]. A task with no active assets gives NULL, which becomes an empty list.
                task.AssetIds = string.IsNullOrEmpty(task.TaskAssetsString) ? new List<int>()
                    : task.TaskAssetsString.Split(',').Select(int.Parse).ToList();
            }
            return list;
        }

        /// <summary>
        /// Writes the editable fields of a task; the status change also stamps the matching
        /// resolved/validated/closed/assigned date by the status's past-tense name.
        /// </summary>
        public int UpdateTask(TasksDBO task, MySqlTransaction transaction)
        {
            // The update joins the new status's task_statuses row, not the task's current one.
            // Each date column is stamped with @ModifiedOn only when the stored task_status
            // differs from @TaskStatus and the new status's past_tense_name is exactly that word.
            // Otherwise the column keeps its value. Saving a task again with the same status
            // leaves all four dates unchanged. Only active tasks of the given organisation are
            // updated, and the return value is the affected row count.
            const string sql = @"UPDATE tasks t
                                 LEFT JOIN task_statuses ts ON ts.id = @TaskStatus
                                 SET t.site_id = @SiteId, t.company_id = @CompanyId, t.due_date = @DueDate, t.priority = @Priority,
                                     t.task_title = @TaskTitle, t.task_description = @TaskDescription, t.category_id = @TaskCategoryId,
                                     t.resolved_on = CASE WHEN t.task_status <> @TaskStatus AND ts.past_tense_name = 'Resolved' THEN @ModifiedOn ELSE t.resolved_on END,
                                     t.validated_on = CASE WHEN t.task_status <> @TaskStatus AND ts.past_tense_name = 'Validated' THEN @ModifiedOn ELSE t.validated_on END,
                                     t.closed_on = CASE WHEN t.task_status <> @TaskStatus AND ts.past_tense_name = 'Closed' THEN @ModifiedOn ELSE t.closed_on END,
                                     t.assigned_on = CASE WHEN t.task_status <> @TaskStatus AND ts.past_tense_name = 'Assigned' THEN @ModifiedOn ELSE t.assigned_on END,
                                     t.task_status = @TaskStatus, t.modified_by = @ModifiedBy, t.modified_on = @ModifiedOn
                                 WHERE t.id = @Id AND t.organisation_id = @OrganisationId AND t.status = @Active";
            // A nullable Priority passes through as null. ModifiedOn falls back to the current UTC
            // time when unset, and the same value is used for the date stamps.
            return Run(() => _conn.Execute(sql, new
            {
                task.Id, task.OrganisationId, task.SiteId, task.CompanyId, task.DueDate,
                Priority = task.Priority.HasValue ? (int?)task.Priority.Value : null,
                task.TaskTitle, task.TaskDescription, task.TaskCategoryId, task.TaskStatus,
                task.ModifiedBy, ModifiedOn = task.ModifiedOn ?? DateTime.UtcNow, Active = (int)RecordStatus.Active
            }, transaction), transaction);
        }

        /// <summary>Marks the task's assignee rows inactive.</summary>
        public int DeleteTaskAssignees(int taskId, int orgId, MySqlTransaction transaction = null)
        {
            // A soft delete that keeps the rows. GetAllTask, GetTaskByTaskId and the audit log
            // read only Active assignees, so these rows drop out of all three.
            const string sql = @"UPDATE task_assignees SET status = @Inactive, modified_on = UTC_TIMESTAMP()
                                 WHERE task_id = @TaskId AND organisation_id = @OrgId AND status = @Active";
            return Run(() => _conn.Execute(sql, new { TaskId = taskId, OrgId = orgId, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }, transaction), transaction);
        }

        /// <summary>Marks the task's asset links inactive.</summary>
        public int DeleteTaskAssets(int taskId, int modifiedBy, MySqlTransaction transaction = null)
        {
            // A soft delete like DeleteTaskAssignees, but matched on task id alone, and it also
            // records who made the change.
            const string sql = @"UPDATE task_assets SET status = @Inactive, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                                 WHERE task_id = @TaskId AND status = @Active";
            return Run(() => _conn.Execute(sql, new { TaskId = taskId, ModifiedBy = modifiedBy, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }, transaction), transaction);
        }

        /// <summary>Creates the tasks one insert each (CreateTask) and returns their ids with their UIDs.</summary>
        public Task<List<TasksDBO>> BulkCreateTask(List<TasksDBO> tasks, MySqlTransaction transaction)
        {
            // Inserts one task at a time through CreateTask inside the given transaction. Each new
            // id is written back onto the input task. The result holds new objects that carry only
            // Id and TaskUid, in input order.
            var results = new List<TasksDBO>();
            foreach (var task in tasks)
            {
                task.Id = CreateTask(task, transaction);
                results.Add(new TasksDBO { Id = task.Id, TaskUid = task.TaskUid });
            }
            // The work is already finished when the method returns, and the Task only wraps the
            // result.
            return Task.FromResult(results);
        }

        /// <summary>
        /// Passing the row list to ExecuteAsync makes Dapper run the insert once per row. UserId
        /// falls back to AssignedTo, ModifiedBy and ModifiedOn fall back to the created values, and
        /// a zero Status becomes Active.
        /// </summary>
        public async Task BulkInsertTaskAssigneesAsync(List<TaskAssigneeDBO> assignees, MySqlTransaction transaction)
        {
            // A null or empty list returns before any SQL or connection work.
            if (assignees == null || !assignees.Any()) return;
            const string sql = @"INSERT INTO task_assignees (organisation_id, task_id, user_id, created_by, created_on, modified_by, modified_on, status)
                                 VALUES (@OrganisationId, @TaskId, @UserId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status)";
            // Ticket callers name the user in AssignedTo and leave status and modification unset.
            var rows = assignees.Select(a => new
            {
                a.OrganisationId, a.TaskId, UserId = a.UserId != 0 ? a.UserId : a.AssignedTo, a.CreatedBy, a.CreatedOn,
                ModifiedBy = a.ModifiedBy != 0 ? a.ModifiedBy : a.CreatedBy,
                ModifiedOn = a.ModifiedOn != default(DateTime) ? a.ModifiedOn : a.CreatedOn,
                Status = a.Status != 0 ? a.Status : (int)RecordStatus.Active
            }).ToList();
            await Run(() => _conn.ExecuteAsync(sql, rows, transaction), transaction);
        }

        /// <summary>One task_reminders row per reminder and user; returns the new rows' ids in that order.</summary>
        public async Task<List<int>> BulkInsertRemindersAsync(List<TaskReminderDBO> reminders, MySqlTransaction transaction)
        {
            // Expands each reminder into one row per user id. A reminder with users [3, 4]
            // followed by one with [5] gives three rows in the order 3, 4, 5. A reminder whose
            // UserId is null adds no rows. Status is stored as 1 or 0 from the bool.
            var rows = reminders.SelectMany(r => (r.UserId ?? new List<int>()).Select(u => new
            {
                r.OrganisationId, r.TaskId, UserId = u, r.Days, r.Hours, r.Minutes, r.Notification, r.Email, r.Whatsapp,
                r.ReminderTime, r.ParentUid, r.CreatedBy, r.CreatedOn, r.ModifiedBy, r.ModifiedOn, Status = r.Status ? 1 : 0
            })).ToList();
            var ids = new List<int>();
            // With no rows there is nothing to insert, and an empty id list is returned.
            if (!rows.Any()) return ids;
            const string sql = @"INSERT INTO task_reminders (organisation_id, task_id, user_id, days, hours, minutes, notification, email, whatsapp,
                                     reminder_time, parent_uid, created_by, created_on, modified_by, modified_on, status)
                                 VALUES (@OrganisationId, @TaskId, @UserId, @Days, @Hours, @Minutes, @Notification, @Email, @Whatsapp,
                                     @ReminderTime, @ParentUid, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status); SELECT LAST_INSERT_ID();";
            // Inserts row by row so LAST_INSERT_ID can be read after each insert. That makes
            // ids[i] the id of rows[i].
            foreach (var row in rows) ids.Add(await Run(() => _conn.ExecuteScalarAsync<int>(sql, row, transaction), transaction));
            return ids;
        }

        /// <summary>
        /// Dapper runs the insert once per element of statuses, inside the caller's transaction.
        /// </summary>
        public async Task BulkInsertReminderStatusAsync(List<TaskReminderStatusDBO> statuses, MySqlTransaction transaction)
        {
            const string sql = @"INSERT INTO task_reminder_status (organisation_id, task_reminder_id, task_id, user_id, reminder_status,
                                     task_reminder_date, triggered_on, created_on, modified_on)
                                 VALUES (@OrganisationId, @TaskReminderId, @TaskId, @UserId, @ReminderStatus,
                                     @TaskReminderDate, @TriggeredOn, @CreatedOn, @ModifiedOn)";
            await Run(() => _conn.ExecuteAsync(sql, statuses, transaction), transaction);
        }

        /// <summary>The task's active reminders, one per user (UserIdInt).</summary>
        public async Task<List<TaskReminderDBO>> GetRemindersByTaskIdAsync(int taskId, MySqlTransaction transaction)
        {
            // Maps the single user_id into UserIdInt, so each returned reminder stands for one
            // user. Null timing and channel columns read as 0. Because the WHERE keeps only rows
            // with status 1, the Status expression is always true here.
            const string sql = @"SELECT id AS Id, organisation_id AS OrganisationId, task_id AS TaskId, user_id AS UserIdInt,
                                        IFNULL(days, 0) AS Days, IFNULL(hours, 0) AS Hours, IFNULL(minutes, 0) AS Minutes,
                                        IFNULL(notification, 0) AS Notification, IFNULL(email, 0) AS Email, IFNULL(whatsapp, 0) AS Whatsapp,
                                        IFNULL(reminder_time, 0) AS ReminderTime, parent_uid AS ParentUid, status = 1 AS Status
                                 FROM task_reminders WHERE task_id = @TaskId AND status = 1";
            return (await Run(() => _conn.QueryAsync<TaskReminderDBO>(sql, new { TaskId = taskId }, transaction), transaction)).ToList();
        }

        public async Task<List<TaskAssetDBO>> GetAssetsByTaskIdAsync(int taskId, MySqlTransaction transaction)
        {
            // Reads the task's active asset links with their audit columns, in the shape
            // BulkInsertTaskAssetsAsync takes back.
            const string sql = @"SELECT task_id AS TaskId, asset_id AS AssetId, created_by AS CreatedBy, created_on AS CreatedOn,
                                        modified_on AS ModifiedOn, modified_by AS ModifiedBy, status AS Status
                                 FROM task_assets WHERE task_id = @TaskId AND status = @Active";
            return (await Run(() => _conn.QueryAsync<TaskAssetDBO>(sql, new { TaskId = taskId, Active = (int)RecordStatus.Active }, transaction), transaction)).ToList();
        }

        public async Task BulkInsertTaskAssetsAsync(List<TaskAssetDBO> assets, MySqlTransaction transaction)
        {
            const string sql = @"INSERT INTO task_assets (task_id, asset_id, created_by, created_on, modified_by, modified_on, status)
                                 VALUES (@TaskId, @AssetId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status)";
            // A null Status is written as Active.
            var rows = assets.Select(a => new { a.TaskId, a.AssetId, a.CreatedBy, a.CreatedOn, a.ModifiedBy, a.ModifiedOn, Status = (int)(a.Status ?? RecordStatus.Active) }).ToList();
            await Run(() => _conn.ExecuteAsync(sql, rows, transaction), transaction);
        }

        /// <summary>The task's files (attachments of entity type Tasks).</summary>
        public async Task<List<TaskAttachmentDBO>> GetTaskAttachmentsByTaskId(int taskId)
        {
            // The entity_type filter keeps out attachments of other entity types that share the
            // same numeric entity_id.
            const string sql = @"SELECT id AS Id, attachment_type AS AttachmentTypeName, path AS Path, entity_type AS EntityType,
                                        entity_id AS EntityId, created AS Created, created_by AS CreatedBy, file_name AS FileName
                                 FROM attachments WHERE entity_id = @TaskId AND entity_type = @EntityType";
            return (await Run(() => _conn.QueryAsync<TaskAttachmentDBO>(sql, new { TaskId = taskId, EntityType = (int)EntityType.Tasks }))).ToList();
        }

        public async Task BulkInsertTaskAttachmentsAsync(List<TaskAttachmentDBO> attachments, MySqlTransaction transaction)
        {
            const string sql = @"INSERT INTO attachments (entity_type, entity_id, attachment_type, path, created, created_by, file_name)
                                 VALUES (@EntityType, @EntityId, @AttachmentTypeName, @Path, @Created, @CreatedBy, @FileName)";
            // EntityType is stored as its int value.
            var rows = attachments.Select(a => new { EntityType = (int)a.EntityType, a.EntityId, a.AttachmentTypeName, a.Path, a.Created, a.CreatedBy, a.FileName }).ToList();
            await Run(() => _conn.ExecuteAsync(sql, rows, transaction), transaction);
        }

        /// <summary>The task's checklist responses with their answers, one row per answer.</summary>
        public List<CheckListResponseRawDTO> GetCheckListResponsesRawByTaskId(int taskId)
        {
            // The LEFT JOINs keep a response that has no answers as a single row with null answer
            // fields. A response with several answers gives one row per answer, so callers must
            // group by Id.
            const string sql = @"SELECT r.id AS Id, r.task_id AS TaskId, r.checklist_id AS CheckListId, a.text_value AS FreeTextAnswer,
                                        a.option_id AS OptionId, o.display_order AS DisplayOrder, o.label AS OptionAnswer,
                                        a.created_on AS CreatedOn, a.created_by AS CreatedBy, a.modified_on AS ModifiedOn, a.modified_by AS ModifiedBy
                                 FROM task_checklist_responses r
                                 LEFT JOIN task_checklist_response_answers a ON a.response_id = r.id
                                 LEFT JOIN task_checklist_options o ON o.id = a.option_id
                                 WHERE r.task_id = @TaskId";
            return Run(() => _conn.Query<CheckListResponseRawDTO>(sql, new { TaskId = taskId }).ToList());
        }

        public async Task BulkInsertChecklistResponsesAsync(List<TaskChecklistResponseDBO> responses, MySqlTransaction transaction)
        {
            // Copies only the task and checklist link. Answer rows are not written by this method.
            const string sql = @"INSERT INTO task_checklist_responses (task_id, checklist_id) VALUES (@TaskId, @ChecklistId)";
            await Run(() => _conn.ExecuteAsync(sql, responses, transaction), transaction);
        }

        /// <summary>Names and details of the task as written to its audit log.</summary>
        public async Task<AuditLogTaskDTO> GetAuditLogTaskDetails(int taskId, int orgId)
        {
            // Not filtered by row status, so inactive tasks can still be described. The due date
            // comes back as a "yyyy-mm-dd hh:mm:ss" string, and the assignees as one
            // comma-separated string of names.
            const string sql = @"SELECT il.location_name AS SiteName, tc.name AS TaskCategory,
                                        t.task_description AS TaskDescription, t.priority AS Priority, ts.name AS TaskStatus,
                                        DATE_FORMAT(t.due_date, '%Y-%m-%d %H:%i:%s') AS DueDate,
                                        (SELECT GROUP_CONCAT(u.display_name SEPARATOR ', ') FROM task_assignees ta JOIN users u ON u.id = ta.user_id
                                          WHERE ta.task_id = t.id AND ta.status = @Active) AS TaskAssignees
                                 FROM tasks t
                                 LEFT JOIN incident_locations il ON il.id = t.site_id
                                 LEFT JOIN task_categories tc ON tc.id = t.category_id
                                 LEFT JOIN task_statuses ts ON ts.id = t.task_status
                                 WHERE t.id = @TaskId AND t.organisation_id = @OrgId";
            // When no task matches, an empty DTO is returned instead of null.
            return await Run(() => _conn.QueryFirstOrDefaultAsync<AuditLogTaskDTO>(sql, new { TaskId = taskId, OrgId = orgId, Active = (int)RecordStatus.Active }))
                   ?? new AuditLogTaskDTO();
        }

        /// <summary>
        /// Inserts one temporary task at a time so each LAST_INSERT_ID can be written into that
        /// task's Id. The same list that was passed in is returned, now holding the ids.
        /// </summary>
        public async Task<List<TasksTemporaryDBO>> BulkInsertTemporaryTasksAsync(List<TasksTemporaryDBO> tasks, MySqlTransaction transaction)
        {
            const string sql = @"INSERT INTO tasks_temporary (parent_task_id, organisation_id, task_description, priority, due_date, assignees,
                                     created_by, modified_by, created_on, modified_on, status)
                                 VALUES (@ParentTaskId, @OrganisationId, @TaskDescription, @Priority, @DueDate, @Assignees,
                                     @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);
                                 SELECT LAST_INSERT_ID();";
            foreach (var t in tasks)
            {
                var row = new
                {
                    t.ParentTaskId, t.OrganisationId, t.TaskDescription, Priority = (int?)t.Priority, t.DueDate, t.Assignees,
                    t.CreatedBy, t.ModifiedBy, t.CreatedOn, t.ModifiedOn, Status = (int)t.Status
                };
                t.Id = await Run(() => _conn.ExecuteScalarAsync<int>(sql, row, transaction), transaction);
            }
            return tasks;
        }

        /// <summary>The section each task was raised from (entity_tasks.entity_section_id).</summary>
        public async Task<List<TaskSectionDTO>> BulkGetTaskSectionsByTaskIdAndOrgIdAsync(List<int> taskIds, int orgId)
        {
            // An empty or null id list returns at once, so no query runs with an empty IN list.
            if (taskIds == null || !taskIds.Any()) return new List<TaskSectionDTO>();
            // The join to tasks restricts results to the organisation's tasks, and only active
            // entity_tasks links are returned. TaskSectionId is null when the link has no section.
            const string sql = @"SELECT et.task_id AS TaskId, et.entity_section_id AS TaskSectionId
                                 FROM entity_tasks et JOIN tasks t ON t.id = et.task_id
                                 WHERE et.task_id IN @TaskIds AND t.organisation_id = @OrgId AND et.status = @Active";
            return (await Run(() => _conn.QueryAsync<TaskSectionDTO>(sql, new { TaskIds = taskIds, OrgId = orgId, Active = (int)RecordStatus.Active }))).ToList();
        }

        /// <summary>The organisation's task category named after the module, created by the given source.</summary>
        public async Task<int> GetTaskCategoryIdByMimetoModuleId(int orgId, int mimetoModuleId, string source)
        {
            // Finds the category whose name equals the module's name. Categories made by
            // CreateTaskCategory carry the source "User", so they match only when source is
            // "User". When nothing matches, Dapper returns default(int), so the caller gets 0.
            const string sql = @"SELECT tc.id FROM task_categories tc JOIN mimeto_modules mm ON mm.name = tc.name
                                 WHERE tc.organisation_id = @OrgId AND mm.id = @ModuleId AND tc.created_source = @Source AND tc.status = @Active
                                 LIMIT 1";
            return await Run(() => _conn.QueryFirstOrDefaultAsync<int>(sql, new { OrgId = orgId, ModuleId = mimetoModuleId, Source = source, Active = (int)RecordStatus.Active }));
        }

        public List<TasksDBO> GetChildTasksByParentId(int parentTaskId, int orgId)
        {
            // Reads only the direct active children of the parent, not the children's own
            // children.
            const string sql = @"SELECT id AS Id, task_uid AS TaskUid, organisation_id AS OrganisationId, site_id AS SiteId,
                                        task_status AS TaskStatus, parent_task_id AS ParentTaskId
                                 FROM tasks WHERE parent_task_id = @ParentId AND organisation_id = @OrgId AND status = @Active";
            return Run(() => _conn.Query<TasksDBO>(sql, new { ParentId = parentTaskId, OrgId = orgId, Active = (int)RecordStatus.Active }).ToList());
        }

        public int HardDeleteTaskById(int taskId, int orgId)
        {
            // Removes the row itself instead of changing its status. It is scoped to the
            // organisation and does not touch related rows.
            const string sql = "DELETE FROM tasks WHERE id = @TaskId AND organisation_id = @OrgId";
            return Run(() => _conn.Execute(sql, new { TaskId = taskId, OrgId = orgId }));
        }

        /// <summary>The users a task waits on: its active task_status_users rows for its current status.</summary>
        public List<TaskPendingWithUserDTO> GetPendingWithUsersForTasks(List<int> taskIds, int taskModuleId, int organisationId)
        {
            // An empty or null id list returns an empty list without querying.
            if (taskIds == null || !taskIds.Any()) return new List<TaskPendingWithUserDTO>();
            // The join requires tsu.task_status_id to equal the task's current task_status. Users
            // recorded for earlier or later statuses are left out, and a task can appear once per
            // pending user.
            const string sql = @"SELECT tsu.task_id AS TaskId, tsu.user_id AS UserId, u.display_name AS UserName
                                 FROM task_status_users tsu
                                 JOIN tasks t ON t.id = tsu.task_id AND t.task_status = tsu.task_status_id
                                 JOIN users u ON u.id = tsu.user_id
                                 WHERE tsu.task_id IN @TaskIds AND tsu.organisation_id = @OrgId AND tsu.status = @Active";
            return Run(() => _conn.Query<TaskPendingWithUserDTO>(sql, new { TaskIds = taskIds, OrgId = organisationId, Active = (int)RecordStatus.Active }).ToList());
        }

        public int UpdateTaskPendingWith(TasksDBO task)
        {
            // Sets only pending_with. It does not check row status or touch the modified columns.
            const string sql = "UPDATE tasks SET pending_with = @PendingWith WHERE id = @Id AND organisation_id = @OrganisationId";
            return Run(() => _conn.Execute(sql, new { task.PendingWith, task.Id, task.OrganisationId }));
        }

        public int IncrementExtensionRequested(int taskId, int orgId, MySqlTransaction transaction)
        {
            // IFNULL makes a null counter start from 0, so the first request stores 1.
            const string sql = @"UPDATE tasks SET extensions_requested = IFNULL(extensions_requested, 0) + 1
                                 WHERE id = @TaskId AND organisation_id = @OrgId";
            return Run(() => _conn.Execute(sql, new { TaskId = taskId, OrgId = orgId }, transaction), transaction);
        }

        public int GetTaskStatusIdByName(int orgId, string name, MySqlTransaction transaction = null)
        {
            // Returns 0 when the organisation has no active status with that name, because Dapper
            // gives default(int) for no row.
            const string sql = @"SELECT id FROM task_statuses WHERE organisation_id = @OrgId AND name = @Name AND status = @Active LIMIT 1";
            return Run(() => _conn.QueryFirstOrDefault<int>(sql, new { OrgId = orgId, Name = name, Active = (int)RecordStatus.Active }, transaction), transaction);
        }

        public int UpdateTasksStatus(int taskId, int orgId, int taskStatusId, MySqlTransaction transaction)
        {
            // Unlike UpdateTask, this changes only the status and modified_on. It does not stamp
            // the resolved, validated, closed or assigned dates, or modified_by.
            const string sql = @"UPDATE tasks SET task_status = @StatusId, modified_on = UTC_TIMESTAMP()
                                 WHERE id = @TaskId AND organisation_id = @OrgId";
            return Run(() => _conn.Execute(sql, new { TaskId = taskId, OrgId = orgId, StatusId = taskStatusId }, transaction), transaction);
        }

        public int InsertEntityExtensionRequest(EntityExtensionRequestDBO request)
        {
            // Inserts the request and returns its new id from LAST_INSERT_ID. Status is stored as
            // its int value.
            const string sql = @"INSERT INTO entity_extension_requests (entity_id, entity_type, org_id, current_due_date, requested_ext_date,
                                     created_by, created_on, modified_by, modified_on, status)
                                 VALUES (@EntityId, @EntityType, @OrgId, @CurrentDueDate, @RequestedExtDate,
                                     @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                                 SELECT LAST_INSERT_ID();";
            return Run(() => _conn.ExecuteScalar<int>(sql, new
            {
                request.EntityId, request.EntityType, request.OrgId, request.CurrentDueDate, request.RequestedExtDate,
                request.CreatedBy, request.CreatedOn, request.ModifiedBy, request.ModifiedOn, Status = (int)request.Status
            }));
        }

        /// <summary>Users of the site holding the role that the module's preferences inform.</summary>
        public List<int> GetSiteEHSUserIdFromPreferences(int orgId, int siteId, int moduleId)
        {
            // Follows the module's preference to the role it informs, then to users holding that
            // role in the organisation. It keeps only users linked to the given site who are
            // active members of the organisation. The literal 1 serves as the active value for all
            // three status checks. GROUP BY returns each user once, even when several preference
            // or site rows match.
            const string sql = @"SELECT uar.user_id
                                 FROM module_assigned_to_preferences pref
                                 JOIN user_mimeto_role uar ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id AND uar.org_id = pref.organisation_id
                                 JOIN incident_sites i ON i.user_id = uar.user_id
                                 JOIN user_organisation uo ON uo.user_id = uar.user_id AND uo.organisation_id = @OrgId
                                 WHERE pref.organisation_id = @OrgId AND pref.mimeto_module_id = @ModuleId AND i.incident_location_id = @SiteId
                                   AND pref.status = @Status AND pref.inform_to_mimeto_role_id IS NOT NULL AND uo.status = @Status AND uo.is_active = @Status
                                 GROUP BY uar.user_id";
            return Run(() => _conn.Query<int>(sql, new { OrgId = orgId, SiteId = siteId, ModuleId = moduleId, Status = 1 }).ToList());
        }

        /// <summary>Display names of the task's active assignees.</summary>
        public List<string> GetTaskAssigneesByTaskId(int taskId, int orgId)
        {
            // Names only, without ids. Use GetTaskByTaskId when ids are needed as well.
            const string sql = @"SELECT u.display_name FROM task_assignees ta JOIN users u ON u.id = ta.user_id
                                 WHERE ta.task_id = @TaskId AND ta.organisation_id = @OrgId AND ta.status = @Active";
            return Run(() => _conn.Query<string>(sql, new { TaskId = taskId, OrgId = orgId, Active = (int)RecordStatus.Active }).ToList());
        }

        // ---- task statuses ----

        private const string StatusSelect = @"SELECT id AS Id, organisation_id AS OrganisationId, name AS Name, status_description AS StatusDescription,
                                        created_on AS CreatedOn, IFNULL(created_by, 0) AS CreatedBy, modified_on AS ModifiedOn, modified_by AS ModifiedBy,
                                        status AS Status, past_tense_name AS PastTenseName FROM task_statuses";

        public TaskStatusDBO GetTaskStatusById(int orgId, int statusId)
        {
            // Returns null when the status is missing, inactive or belongs to another
            // organisation.
            string sql = StatusSelect + " WHERE id = @Id AND organisation_id = @OrgId AND status = @Active";
            return Run(() => _conn.QueryFirstOrDefault<TaskStatusDBO>(sql, new { Id = statusId, OrgId = orgId, Active = (int)RecordStatus.Active }));
        }

        /// <summary>One page of the organisation's active statuses by name; recordCount counts all matches.</summary>
        public List<TaskStatusDBO> GetAllTaskStatuses(int orgId, TaskStatusFilter filter, out int recordCount)
        {
            // A null filter counts as one with no search and no paging.
            filter = filter ?? new TaskStatusFilter();
            // When no search term is given, @Search is null, so the LIKE branch is skipped and
            // every active status of the organisation matches.
            string where = " WHERE organisation_id = @OrgId AND status = @Active AND (@Search IS NULL OR name LIKE @Search)";
            // A PageLimit of 0 or less means no limit. In that case the offset stays 0 whatever
            // PageNumber is. For example, page 2 with limit 25 gives offset 25, and page 2 with
            // limit 0 gives all rows from offset 0.
            int limit = filter.PageLimit > 0 ? filter.PageLimit : int.MaxValue;
            int offset = filter.PageNumber > 1 && filter.PageLimit > 0 ? (filter.PageNumber - 1) * filter.PageLimit : 0;
            var parms = new
            {
                OrgId = orgId, Active = (int)RecordStatus.Active,
                Search = string.IsNullOrWhiteSpace(filter.SearchTerm) ? null : "%" + filter.SearchTerm + "%",
                Limit = limit, Offset = offset
            };
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The count runs first on the same connection and with the same WHERE, so
                // recordCount matches the filter and not just the page.
                recordCount = _conn.ExecuteScalar<int>("SELECT COUNT(*) FROM task_statuses" + where, parms);
                return _conn.Query<TaskStatusDBO>(StatusSelect + where + " ORDER BY id LIMIT @Limit OFFSET @Offset", parms).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int CreateTaskStatus(TaskStatusDBO status)
        {
            // New statuses are always stored with closable_status '0'. TaskSelect therefore treats
            // tasks in them as open, so they can be flagged overdue.
            const string sql = @"INSERT INTO task_statuses (organisation_id, name, past_tense_name, status_description, created_on, created_by,
                                     modified_on, modified_by, status, closable_status, v_status)
                                 VALUES (@OrganisationId, @Name, @PastTenseName, @StatusDescription, @CreatedOn, @CreatedBy,
                                     @ModifiedOn, @ModifiedBy, @Status, '0', 0);
                                 SELECT LAST_INSERT_ID();";
            return Run(() => _conn.ExecuteScalar<int>(sql, new
            {
                status.OrganisationId, status.Name, PastTenseName = status.PastTenseName ?? status.Name, status.StatusDescription,
                status.CreatedOn, status.CreatedBy, status.ModifiedOn, status.ModifiedBy, Status = (int)(status.Status ?? RecordStatus.Active)
            }));
        }

        public int UpdateTaskStatus(TaskStatusDBO status)
        {
            // Changes the name and description but not past_tense_name. Renaming a status does not
            // change which date UpdateTask stamps for it.
            const string sql = @"UPDATE task_statuses SET name = @Name, status_description = @StatusDescription, modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy
                                 WHERE id = @Id AND organisation_id = @OrganisationId AND status = @Active";
            return Run(() => _conn.Execute(sql, new { status.Id, status.OrganisationId, status.Name, status.StatusDescription, status.ModifiedOn, status.ModifiedBy, Active = (int)RecordStatus.Active }));
        }

        public int DeleteTaskStatus(int orgId, int statusId, int modifiedBy)
        {
            // A soft delete that sets the row Inactive. GetTaskStatusById and GetAllTaskStatuses
            // then no longer return it.
            const string sql = @"UPDATE task_statuses SET status = @Inactive, modified_on = UTC_TIMESTAMP(), modified_by = @ModifiedBy
                                 WHERE id = @Id AND organisation_id = @OrgId AND status = @Active";
            return Run(() => _conn.Execute(sql, new { Id = statusId, OrgId = orgId, ModifiedBy = modifiedBy, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }));
        }

        /// <summary>Active tasks of the organisation that are in the status.</summary>
        public int CountTasksInStatus(int orgId, int statusId)
        {
            // Counts only active tasks, so soft-deleted tasks in the status are not included.
            const string sql = "SELECT COUNT(*) FROM tasks WHERE organisation_id = @OrgId AND task_status = @StatusId AND status = @Active";
            return Run(() => _conn.ExecuteScalar<int>(sql, new { OrgId = orgId, StatusId = statusId, Active = (int)RecordStatus.Active }));
        }

        // ---- task categories ----

        public int CreateTaskCategory(TaskCategoryDBO category, MySqlTransaction transaction)
        {
            // Stores the asset flag as 1 or 0 and returns the new category id. created_source is
            // always "User" for categories made here.
            const string sql = @"INSERT INTO task_categories (organisation_id, name, category_description, short_code, assets_enabled,
                                     created_source, created_on, created_by, modified_on, modified_by, status)
                                 VALUES (@OrganisationId, @Name, @CategoryDescription, @ShortCode, @EnableAssetAssociation,
                                     @CreatedSource, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                                 SELECT LAST_INSERT_ID();";
            return Run(() => _conn.ExecuteScalar<int>(sql, new
            {
                category.OrganisationId, category.Name, category.CategoryDescription, category.ShortCode,
                EnableAssetAssociation = category.EnableAssetAssociation ? 1 : 0, CreatedSource = "User",
                category.CreatedOn, category.CreatedBy, category.ModifiedOn, category.ModifiedBy, Status = (int)RecordStatus.Active
            }, transaction), transaction);
        }

        /// <summary>Adds the category's checklist questions and returns their ids in order.</summary>
        public List<int> CreateTaskChecklists(List<TaskChecklistDBO> checklists, MySqlTransaction transaction)
        {
            // Both timestamps come from the database clock, and modified_by is set to the creator.
            const string sql = @"INSERT INTO task_checklists (category_id, question, display_order, is_mandatory, question_type, multi_select,
                                     created_on, created_by, modified_on, modified_by, status)
                                 VALUES (@CategoryId, @Question, @DisplayOrder, @IsMandatory, @QuestionType, @MultiSelect,
                                     UTC_TIMESTAMP(), @CreatedBy, UTC_TIMESTAMP(), @CreatedBy, @Status);
                                 SELECT LAST_INSERT_ID();";
            // ToList makes every insert run right away and in list order, so the returned ids line
            // up with the input list. A null IsMandatory is stored as 0.
            return checklists.Select(c => Run(() => _conn.ExecuteScalar<int>(sql, new
            {
                c.CategoryId, c.Question, c.DisplayOrder, IsMandatory = c.IsMandatory == true ? 1 : 0,
                QuestionType = c.QuestionType.HasValue ? (int?)c.QuestionType.Value : null, c.MultiSelect, c.CreatedBy, Status = (int)RecordStatus.Active
            }, transaction), transaction)).ToList();
        }

        /// <summary>Ties the category to the asset types.</summary>
        public void InsertAssetTypesForCategory(int categoryId, List<int> assetTypeIds, int modifiedBy, MySqlTransaction transaction)
        {
            // A null or empty list adds nothing and skips the database.
            if (assetTypeIds == null || !assetTypeIds.Any()) return;
            const string sql = @"INSERT INTO task_category_asset_type (task_category_id, asset_type_id, modified_by, modified_on, status)
                                 VALUES (@CategoryId, @AssetTypeId, @ModifiedBy, UTC_TIMESTAMP(), @Status)";
            // Dapper runs the insert once for each asset type id, inside the given transaction.
            Run(() => _conn.Execute(sql, assetTypeIds.Select(a => new { CategoryId = categoryId, AssetTypeId = a, ModifiedBy = modifiedBy, Status = (int)RecordStatus.Active }), transaction), transaction);
        }
    }

    /// <summary>A task with the section of the record it was raised from.</summary>
    public class TaskSectionDTO
    {
        public int TaskId { get; set; }
        /// <summary>
        /// Null when the entity_tasks link has no section.
        /// </summary>
        public int? TaskSectionId { get; set; }
    }

    /// <summary>A user that a task waits on.</summary>
    public class TaskPendingWithUserDTO
    {
        /// <summary>
        /// TaskId can repeat, with one entry per pending user of that task.
        /// </summary>
        public int TaskId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
    }
}
