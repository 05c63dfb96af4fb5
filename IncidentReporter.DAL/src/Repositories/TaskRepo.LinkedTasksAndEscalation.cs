/*
 * Reads and writes task rows in MySQL through Dapper: status changes with their per-status
 * timestamps, task creation and asset links, lookups of tasks linked to other entities through
 * entity_tasks, assignees and their reporting managers, escalation candidates, and per-site action
 * counts over a report period. Most methods open the _conn connection, run one parameterised
 * statement and pass the flag from OpenConnection to CloseConnection in a finally block; the
 * methods given a MySqlTransaction run their statement inside it. The two status-update methods
 * share the same CASE rules, which tie the assigned, validated, closed and resolved stamps to
 * task_statuses.past_tense_name holding exactly those words. Escalation works in two steps:
 * GetTasksForEscalationAsync picks the task ids that are due, and
 * UpdateTaskEscalationNotificationSent records the date that the recurring check counts from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public partial class TaskRepo : BaseRepo
    {
        /// <summary>
        /// Copies a ticket's due date, description, pending-with and new status onto an active task
        /// of the organisation, and stamps the modification fields and the per-status timestamp
        /// columns in one UPDATE. Returns the row count from Execute, which is 0 when no active
        /// task matches both the id and the organisation.
        /// </summary>
        public int UpdateTaskDetailsFromTicket(TasksDBO task)
        {
            // Declared outside the try so the finally block sees the value returned by
            // OpenConnection; it stays false if the failure happens before the connection is
            // opened.
            var isOpened = false;
            try
            {
                // closable_status_on keeps its first value, or takes ModifiedOn, while the new
                // status has closable_status 1. It is cleared for any other status, including an
                // id with no task_statuses row, because the subquery then yields NULL. Each of
                // resolved_on, assigned_on, validated_on and closed_on takes ModifiedOn only when
                // the new status's past_tense_name matches its name and the task is changing
                // status or the column is still null; otherwise it keeps its value. task_status is
                // set last because MySQL applies single-table SET assignments left to right, so
                // the task_status tests above still read the old status.
                const string query = @"
                        UPDATE tasks
                        SET 
                            due_date = @DueDate,
                            task_description = @TaskDescription,
                            closable_status_on = CASE
                                WHEN (
                                    SELECT COALESCE(ts.closable_status, 0)
                                    FROM task_statuses ts
                                    WHERE ts.id = @TaskStatus
                                    LIMIT 1
                                ) = 1
                                THEN COALESCE(closable_status_on, @ModifiedOn)
                                ELSE NULL
                            END,
                            resolved_on = CASE
                                WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatus LIMIT 1) = @ResolvedStatusName
                                THEN CASE WHEN task_status != @TaskStatus OR resolved_on IS NULL THEN @ModifiedOn ELSE resolved_on END
                                ELSE resolved_on
                            END,
                            assigned_on = CASE
                                WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatus LIMIT 1) = @AssignedStatusName
                                THEN CASE WHEN task_status != @TaskStatus OR assigned_on IS NULL THEN @ModifiedOn ELSE assigned_on END
                                ELSE assigned_on
                            END,
                            validated_on = CASE
                                WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatus LIMIT 1) = @ValidatedStatusName
                                THEN CASE WHEN task_status != @TaskStatus OR validated_on IS NULL THEN @ModifiedOn ELSE validated_on END
                                ELSE validated_on
                            END,
                            closed_on = CASE
                                WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatus LIMIT 1) = @ClosedStatusName
                                THEN CASE WHEN task_status != @TaskStatus OR closed_on IS NULL THEN @ModifiedOn ELSE closed_on END
                                ELSE closed_on
                            END,
                            pending_with = @PendingWith,
                            modified_by = @ModifiedBy,
                            modified_on = @ModifiedOn,
                            task_status = @TaskStatus
                        WHERE id = @Id 
                          AND organisation_id = @OrganisationId 
                          AND status = @Status";

                isOpened = OpenConnection();
                // Example: a task in status 4 with assigned_on set is moved to status 9, whose
                // past_tense_name is 'Closed'. closed_on becomes ModifiedOn, assigned_on stays,
                // and closable_status_on is filled only if status 9 has closable_status 1. Sending
                // status 4 again would leave assigned_on unchanged, because task_status already
                // equals 4 and assigned_on is not null. The four name strings must match
                // past_tense_name exactly for a stamp to be written.
                var parameters = new {
                    PendingWith = task.PendingWith,
                    Id = task.Id,
                    TaskStatus = task.TaskStatus,
                    DueDate = task.DueDate,
                    TaskDescription = task.TaskDescription,
                    OrganisationId = task.OrganisationId,
                    ModifiedBy = task.ModifiedBy,
                    ModifiedOn = task.ModifiedOn,
                    Status = (int)RecordStatus.Active,
                    AssignedStatusName = "Assigned",
                    ValidatedStatusName = "Validated",
                    ClosedStatusName = "Closed",
                    ResolvedStatusName = "Resolved"
                };
                
                return _conn.Execute(query, parameters);
            }
            finally
            {
                // Runs on success and on failure alike, handing back the flag from OpenConnection.
                CloseConnection(isOpened);
            }
        }

        //for base PSSR
        public async Task<List<AssociatedPssrTasksDTO>> GetAllTasksByPssrIdAndOrgId(int pssrId, int orgId, int mimetoModuleId)
        {
            var isOpened = false;
            try
            {

                // Lists active tasks linked to entity pssrId under the given module through active
                // entity_tasks rows, newest first. The LEFT JOINs on categories and assignees keep
                // tasks that have neither, giving a null CategoryName or AssigneeNames. The INNER
                // JOIN on incident_locations drops tasks whose site_id has no location row. GROUP
                // BY collapses the one-row-per-assignee join back to one row per task, with the
                // display names joined by ', ' in no fixed order.
                const string query = @"SELECT 
                                    t.id AS Id,
                                    t.task_uid AS TaskUid,
                                    i.location_name AS SiteName,
                                    t.created_on AS CreatedOn,
                                    td.name AS CategoryName,
                                    t.task_description AS TaskDescription, 
                                    t.due_date AS DueDate, 
                                    t.priority AS Priority,
                                    ts.name AS TaskStatusName,
                                    GROUP_CONCAT(u.display_name SEPARATOR ', ') AS AssigneeNames
                                FROM tasks AS t
                                INNER JOIN entity_tasks AS et 
                                    ON et.task_id = t.id 
                                    AND et.mimeto_module_id = @MimetoModuleId
                                INNER JOIN task_statuses AS ts 
                                    ON t.task_status = ts.id
                                INNER JOIN incident_locations AS i 
                                    ON i.id = t.site_id
                                LEFT JOIN task_categories AS td 
                                    ON td.id = t.category_id 
                                    AND td.status = @Status
                                LEFT JOIN task_assignees AS ta 
                                    ON ta.task_id = t.id 
                                    AND ta.status = @Status
                                LEFT JOIN users AS u 
                                    ON u.id = ta.user_id
                                WHERE 
                                    et.entity_id = @PssrId 
                                    AND t.organisation_id = @OrgId 
                                    AND et.status = @Status 
                                    AND t.status = @Status
                                GROUP BY 
                                    t.id, t.task_uid, i.location_name, t.created_on, td.name,
                                    t.task_description, t.due_date, t.priority, ts.name
                                ORDER BY 
                                    t.created_on DESC;";

                // Status is passed as the enum here, while other methods cast it to int; Dapper
                // sends an enum as its numeric value, so both compare the same number.
                var parameters = new
                {
                    PssrId = pssrId,
                    OrgId = orgId,
                    Status = RecordStatus.Active,
                    MimetoModuleId = mimetoModuleId
                };

                isOpened = OpenConnection();
                var tasks = await _conn.QueryAsync<AssociatedPssrTasksDTO>(query, parameters);
                return tasks.ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the entity id of the task's active link under moduleId. The scalar is read as
        /// int?, so a missing row comes back as null, and ?? turns that into 0. With several active
        /// links, LIMIT 1 without ORDER BY takes any one of them.
        /// </summary>
        public int GetPssrIdByTask(int taskId, int moduleId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int?>(@"SELECT et.entity_id
                           FROM entity_tasks et
                           WHERE et.task_id = @TaskId
                             AND et.mimeto_module_id = @ModuleId
                             AND et.status = @Status
                           LIMIT 1",
                    new { TaskId = taskId, ModuleId = moduleId, Status = RecordStatus.Active }) ?? 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts active tasks linked to entity pssrId under moduleId whose status has
        /// closable_status 0. DISTINCT keeps a task that is linked by two active entity_tasks rows
        /// from being counted twice. A status whose closable_status is NULL is not counted, since
        /// NULL = 0 is not true. Example: three linked tasks in statuses with closable_status 0, 0
        /// and 1 give 2.
        /// </summary>
        public int GetPendingTaskCountByPssr(int pssrId, int moduleId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(@"SELECT COUNT(DISTINCT t.id)
                           FROM entity_tasks et
                           JOIN tasks t ON t.id = et.task_id
                           JOIN task_statuses ts ON ts.id = t.task_status
                           WHERE et.entity_id = @PssrId
                             AND et.mimeto_module_id = @ModuleId
                             AND ts.closable_status = 0
                             AND t.status = @Status
                             AND et.status = @Status",
                    new { PssrId = pssrId, ModuleId = moduleId, Status = RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the entity id, module and uid of the task's active link, or null when it has
        /// none. Unlike GetPssrIdByTask it does not filter on module, and with several active links
        /// the row returned is whichever MySQL yields first.
        /// </summary>
        public LinkedEntityDbo GetLinkedEntityDetailsByTaskId(int taskId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<LinkedEntityDbo>(@"
                SELECT 
                    et.entity_id AS EntityId,
                    et.mimeto_module_id AS MimetoModuleId,
                    et.entity_uid AS EntityUid                           
                FROM entity_tasks et
                WHERE et.task_id = @TaskId
                    AND et.status = @Status",
                    new { TaskId = taskId, Status = RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one row per active link between an active task of the organisation and entityId
        /// under moduleId, pairing the link's entity_section_id with the task id. A task linked to
        /// two sections appears twice; no active links give an empty list.
        /// </summary>
        public async Task<List<EntityTaskRawDbo>> GetTasksByEntityAndModule(int orgId, int entityId, int moduleId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var p = new
                {
                    OrgId = orgId,
                    EntityId = entityId,
                    ModuleId = moduleId,
                    Status = RecordStatus.Active
                };

                var data = await _conn.QueryAsync<EntityTaskRawDbo>(@"
                SELECT 
                    et.entity_section_id AS SectionId,
                    et.task_id AS TaskId
                FROM entity_tasks et
                INNER JOIN tasks t ON t.id = et.task_id
                WHERE et.entity_id = @EntityId
                  AND t.organisation_id = @OrgId
                  AND et.mimeto_module_id = @ModuleId
                  AND et.status = @Status
                  AND t.status = @Status", p).ConfigureAwait(false);

                return data.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads attachments of the given entity type whose entity_id is one of taskIds and groups
        /// them by that id. A task with no attachments has no key in the dictionary, so reading it
        /// with the indexer would throw KeyNotFoundException.
        /// </summary>
        public Dictionary<int, List<IncidentHistoryAttachmentDBO>> GetAttachmentsByTaskIds(List<int> taskIds, EntityType entityType)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var attachments = _conn.Query<IncidentHistoryAttachmentDBO>(@"
                    SELECT 
                        a.id AS Id,
                        a.entity_id AS EntityId,
                        a.entity_type AS EntityType,
                        a.attachment_type AS AttachmentTypeName,
                        a.path AS Path,
                        a.created AS Created,
                        a.created_by AS CreatedBy,
                        a.file_name AS FileName
                    FROM attachments a
                    WHERE a.entity_type = @EntityType
                      AND a.entity_id IN @TaskIds",
                    new { TaskIds = taskIds, EntityType = entityType });

                // Each returned row matched the IN list on entity_id, so EntityId holds one of the
                // requested task ids when the grouping reads .Value.
                return attachments
                    .GroupBy(x => x.EntityId.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #region Site Based Task Auto-Assign Methods

        /// <summary>
        /// Returns the first active user ID (ordered by u.id ASC) assigned to any of the
        /// specified organisation-scoped roles at the given site.
        /// Validates that the user is active in users, organisations, and incident_locations.
        /// Returns null if no qualifying user is found at the site.
        /// </summary>
        public async Task<int?> GetFirstUserIdByRolesInSiteAsync(int orgId, int siteId, List<int> roleIds)
        {
            var isOpened = false;
            try
            {
                // Checked before any SQL runs, so an empty or null role list returns null without
                // opening the connection.
                if (roleIds == null || roleIds.Count == 0)
                {
                    return null;
                }

                // incident_sites ties users to the location. user_mimeto_role is matched on the
                // location's organisation, which the WHERE pins to @OrgId, so roles held in other
                // organisations do not qualify. Status 1 is compared with both the status and the
                // is_active columns of locations and user_organisation, so each must be 1.
                // DISTINCT merges a user who holds several matching roles before ORDER BY and
                // LIMIT 1 pick the lowest id.
                const string query = @"
                    SELECT DISTINCT
                        u.id
                    FROM incident_locations AS il
                    INNER JOIN incident_sites AS isite 
                    ON isite.incident_location_id = il.id
                    INNER JOIN users AS u ON u.id = isite.user_id
                    JOIN user_organisation AS uo ON 
                        uo.user_id = u.id AND 
                        uo.organisation_id = @OrgId
                    INNER JOIN user_mimeto_role AS uar ON uar.user_id = u.id 
                    AND uar.org_id = il.organisation_id
                    WHERE il.organisation_id = @OrgId
                      AND il.id = @SiteId
                      AND uar.mimeto_role_id IN @RoleIds
                      AND u.status = @Status
                      AND il.status = @Status
                      AND il.is_active = @Status
                      AND uo.status = @Status
                      AND uo.is_active = @Status
                    ORDER BY u.id ASC
                    LIMIT 1;";

                var parameters = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    RoleIds = roleIds,
                    Status = 1
                };

                isOpened = OpenConnection();
                // QueryFirstOrDefaultAsync<int?> yields null when no row matches, and the caller
                // gets that null unchanged.
                return await _conn.QueryFirstOrDefaultAsync<int?>(query, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Moves each task in taskIds that belongs to orgId to taskStatusId, stamping the same
        /// timestamp columns as UpdateTaskDetailsFromTicket, and returns the count Dapper reports.
        /// Unlike that method, the WHERE has no record-status filter, so inactive tasks in the list
        /// are updated too. A null or empty list returns 0 before the connection is opened.
        /// </summary>
        public async Task<int> UpdateTaskStatusByTaskIdsAsync(int orgId, List<int> taskIds, int taskStatusId, int modifiedBy, MySqlTransaction transaction)
        {
            var isOpened = false;
            try
            {
                if (taskIds == null || taskIds.Count == 0)
                {
                    return 0;
                }

                // The CASE blocks match UpdateTaskDetailsFromTicket, so a rule change there
                // applies here too; task_status stays the last assignment so each row's change
                // test reads its old status. Example: two tasks are moved to a status whose
                // past_tense_name is 'Resolved'. The one already in that status with resolved_on
                // set keeps it, and the other gets ModifiedOn.
                const string updateTaskStatusSql = @"
            UPDATE tasks
            SET closable_status_on = CASE
                    WHEN (
                        SELECT COALESCE(ts.closable_status, 0)
                        FROM task_statuses ts
                        WHERE ts.id = @TaskStatusId
                        LIMIT 1
                    ) = 1
                    THEN COALESCE(closable_status_on, @ModifiedOn)
                    ELSE NULL
                END,
                resolved_on = CASE
                    WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatusId LIMIT 1) = @ResolvedStatusName
                    THEN CASE WHEN task_status != @TaskStatusId OR resolved_on IS NULL THEN @ModifiedOn ELSE resolved_on END
                    ELSE resolved_on
                END,
                assigned_on = CASE
                    WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatusId LIMIT 1) = @AssignedStatusName
                    THEN CASE WHEN task_status != @TaskStatusId OR assigned_on IS NULL THEN @ModifiedOn ELSE assigned_on END
                    ELSE assigned_on
                END,
                validated_on = CASE
                    WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatusId LIMIT 1) = @ValidatedStatusName
                    THEN CASE WHEN task_status != @TaskStatusId OR validated_on IS NULL THEN @ModifiedOn ELSE validated_on END
                    ELSE validated_on
                END,
                closed_on = CASE
                    WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatusId LIMIT 1) = @ClosedStatusName
                    THEN CASE WHEN task_status != @TaskStatusId OR closed_on IS NULL THEN @ModifiedOn ELSE closed_on END
                    ELSE closed_on
                END,
                modified_by = @ModifiedBy,
                modified_on = @ModifiedOn,
                task_status = @TaskStatusId
            WHERE organisation_id = @OrgId
              AND id IN @TaskIds;";

                // ModifiedOn is read once from DateTime.UtcNow, so every row in the batch gets the
                // same modified time and the same stamp time.
                var updateParams = new
                {
                    OrgId = orgId,
                    TaskIds = taskIds,
                    TaskStatusId = taskStatusId,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow,
                    AssignedStatusName = "Assigned",
                    ValidatedStatusName = "Validated",
                    ClosedStatusName = "Closed",
                    ResolvedStatusName = "Resolved"
                };

                isOpened = OpenConnection();
                // The caller's transaction is passed through, so this update commits or rolls back
                // with the rest of the caller's work.
                return await _conn.ExecuteAsync(updateTaskStatusSql, updateParams, transaction).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion

        #region Action Tracker Metrics

        /// <summary>
        /// Builds the parameter object, runs the GetSiteMetricsQuery text on _conn, converts the
        /// dynamic rows with BuildWeeklyMetricsDictionary, then passes the result with siteIds to
        /// EnsureAllWeeklySitesRepresented before returning it. The SQL groups by site, so a site
        /// with no tasks in the period produces no row from the query itself.
        /// </summary>
        public ActionTrackerMetrics GetActionTrackerMetricsForOrg(MySqlConnection connection, int orgId, List<int> siteIds, WeeklyReportPeriods periods)
        {
            var isOpened = false;
            try
            {
                var parameters = CreateWeeklyQueryParameters(orgId, siteIds, periods);
                isOpened = OpenConnection();
                var metrics = BuildWeeklyMetricsDictionary(_conn.Query<dynamic>(GetSiteMetricsQuery(), parameters).ToList());
                EnsureAllWeeklySitesRepresented(metrics, siteIds);
                return metrics;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// CurrentDate and OverdueDate are UTC calendar dates at midnight. If the run happens on
        /// UTC day D, an open task counts as overdue when it is due before D, and as overdue by 30
        /// or more days when it is due before D minus 30 days. YearStart and YearEnd bound
        /// created_on, and BETWEEN includes both ends.
        /// </summary>
        private object CreateWeeklyQueryParameters(int orgId, List<int> siteIds, WeeklyReportPeriods periods)
        {
            return new
            {
                OrgId = orgId,
                Status = 1,
                SiteIds = siteIds,
                CurrentDate = DateTime.UtcNow.Date,
                OverdueDate = DateTime.UtcNow.Date.AddDays(-30),
                YearStart = periods.YearStart,
                YearEnd = periods.YearEnd
            };
        }
        #endregion

        /// <summary>
        /// Per-site action tracker counts for the year of the report: tasks created between
        /// YearStart and YearEnd, split into closed (status named 'Closed') and open, with the
        /// open ones past their due date counted as overdue and those due before OverdueDate
        /// counted again as overdue by more than 30 days.
        /// </summary>
        private static string GetSiteMetricsQuery()
        {
            // Example: a site has 10 tasks created in the period, 4 in a status named 'Closed' and
            // 6 in others; of the 6, 3 are due before today and 1 before the 30-day cutoff. That
            // gives 10, 4, 6, 3 and 1. Overdue30PlusActions is always a subset of OverdueActions,
            // because OverdueDate is earlier than CurrentDate. A null due_date never counts as
            // overdue. MySQL's SUM returns DECIMAL, hence the casts to SIGNED.
            return @"
                SELECT
                    t.site_id AS SiteId,
                    CAST(COUNT(*) AS SIGNED) AS TotalActions,
                    CAST(COALESCE(SUM(CASE WHEN ts.name = 'Closed' THEN 1 ELSE 0 END), 0) AS SIGNED) AS ClosedActions,
                    CAST(COALESCE(SUM(CASE WHEN ts.name <> 'Closed' THEN 1 ELSE 0 END), 0) AS SIGNED) AS OpenActions,
                    CAST(COALESCE(SUM(CASE WHEN ts.name <> 'Closed' AND t.due_date < @CurrentDate THEN 1 ELSE 0 END), 0) AS SIGNED) AS OverdueActions,
                    CAST(COALESCE(SUM(CASE WHEN ts.name <> 'Closed' AND t.due_date < @OverdueDate THEN 1 ELSE 0 END), 0) AS SIGNED) AS Overdue30PlusActions
                FROM tasks t
                INNER JOIN task_statuses ts ON ts.id = t.task_status
                WHERE t.organisation_id = @OrgId
                  AND t.status = @Status
                  AND t.site_id IN @SiteIds
                  AND t.created_on BETWEEN @YearStart AND @YearEnd
                GROUP BY t.site_id";
        }

        /// <summary>
        /// Returns one active task of the organisation with its status, category, pending-with and
        /// assignee names, or null when there is none.
        /// </summary>
        public TasksDBO GetTaskById(int taskId, int orgId)
        {
            bool isOpened = false;
            try
            {
                // Assignee names and ids come from correlated subqueries rather than joins, so the
                // task stays one row without a GROUP BY. Names are sorted and joined by ', ', ids
                // are joined by ',' with no space, and both are null when the task has no active
                // assignees. The LEFT JOINs keep a task whose status or category row is missing,
                // leaving those names null.
                string sqlStatement = @"
                        SELECT
                            t.id AS Id,
                            t.task_uid AS TaskUid,
                            t.organisation_id AS OrganisationId,
                            t.site_id AS SiteId,
                            t.task_title AS TaskTitle,
                            t.task_description AS TaskDescription,
                            t.priority AS Priority,
                            t.task_status AS TaskStatus,
                            ts.name AS TaskStatusName,
                            t.category_id AS TaskCategoryId,
                            tc.name AS CategoryName,
                            t.due_date AS DueDate,
                            t.resolved_on AS ResolvedOn,
                            t.assigned_on AS AssignedOn,
                            t.validated_on AS ValidatedOn,
                            t.closed_on AS ClosedOn,
                            t.pending_with AS PendingWith,
                            t.parent_task_id AS ParentTaskId,
                            t.extensions_requested AS ExtensionsRequested,
                            t.created_by AS CreatedBy,
                            t.created_on AS CreatedOn,
                            t.modified_by AS ModifiedBy,
                            t.modified_on AS ModifiedOn,
                            t.status AS Status,
                            (SELECT GROUP_CONCAT(u.display_name ORDER BY u.display_name SEPARATOR ', ')
                                FROM task_assignees ta
                                JOIN users u ON u.id = ta.user_id
                                WHERE ta.task_id = t.id AND ta.status = @Status) AS TaskAssigneeNames,
                            (SELECT GROUP_CONCAT(ta.user_id SEPARATOR ',')
                                FROM task_assignees ta
                                WHERE ta.task_id = t.id AND ta.status = @Status) AS AssigneeIdsCsv
                        FROM tasks t
                        LEFT JOIN task_statuses ts ON ts.id = t.task_status
                        LEFT JOIN task_categories tc ON tc.id = t.category_id
                        WHERE t.id = @TaskId
                          AND t.organisation_id = @OrgId
                          AND t.status = @Status";

                isOpened = OpenConnection();
                // QueryFirstOrDefault returns null for this class type when no active task of that
                // organisation has the id.
                return _conn.QueryFirstOrDefault<TasksDBO>(sqlStatement, new { TaskId = taskId, OrgId = orgId, Status = (int)RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// User ids of the task's active assignees.
        /// </summary>
        public List<int> GetTaskAssigneeIdsByTaskId(int taskId, int orgId)
        {
            bool isOpened = false;
            try
            {
                // DISTINCT collapses repeated active rows for the same user, and a task with no
                // active assignees gives an empty list. The organisation filter is on
                // task_assignees itself, not on tasks.
                string sqlStatement = @"
                        SELECT DISTINCT ta.user_id
                        FROM task_assignees ta
                        WHERE ta.task_id = @TaskId
                          AND ta.organisation_id = @OrgId
                          AND ta.status = @Status";

                isOpened = OpenConnection();
                return _conn.Query<int>(sqlStatement, new { TaskId = taskId, OrgId = orgId, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Distinct, non-empty email addresses of the active reporting managers of the task's
        /// active assignees.
        /// </summary>
        public List<string> GetReportingManagersEmailByTaskId(int taskId, int orgId)
        {
            bool isOpened = false;
            try
            {
                // DISTINCT makes a manager appear once even when they manage several assignees.
                // Only the reporting link's status and organisation are filtered; the manager's
                // own user row is matched on id and email alone.
                string sqlStatement = @"
                        SELECT DISTINCT u.email
                        FROM task_assignees ta
                        INNER JOIN users_reporting_managers urm
                            ON urm.user_id = ta.user_id
                           AND urm.org_id = @OrgId
                           AND urm.status = @Status
                        INNER JOIN users u ON u.id = urm.reporting_manager_user_id
                        WHERE ta.task_id = @TaskId
                          AND ta.organisation_id = @OrgId
                          AND ta.status = @Status
                          AND u.email IS NOT NULL
                          AND u.email <> ''";

                isOpened = OpenConnection();
                return _conn.Query<string>(sqlStatement, new { TaskId = taskId, OrgId = orgId, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Ids of the organisation's active tasks in one of the given statuses that are due for an
        /// escalation notice on localDate. The first notice goes out when the task is exactly
        /// days past its due date; with isRecurring the notice repeats for tasks already notified,
        /// once days have passed since the last notice.
        /// </summary>
        public async Task<List<int>> GetTasksForEscalationAsync(int orgId, int days, List<int> escalateOnStatuses, DateTime localDate, bool isRecurring = false)
        {
            // Returns an empty list without touching the database when there are no statuses to
            // match. It does the same when a recurring run has days of zero or less, because
            // DATEDIFF >= 0 would then match every notified task on every run.
            if (escalateOnStatuses == null || !escalateOnStatuses.Any() || (isRecurring && days <= 0))
                return new List<int>();

            bool isOpened = false;
            try
            {
                // Example, first notice with days 3: a task due on day D is picked on D+3, and not
                // on D+2 or D+4, since the test is an equality. Recurring with days 7: a task last
                // notified on day N is picked on N+7 and on each later run until
                // UpdateTaskEscalationNotificationSent moves that date. The first-notice branch
                // does not read escalation_notification_sent_on.
                string sqlStatement = @"
                        SELECT t.id
                        FROM tasks t
                        WHERE t.organisation_id = @OrgId
                          AND t.status = @Status
                          AND t.task_status IN @Statuses
                          AND t.due_date IS NOT NULL" +
                    (isRecurring
                        ? @"
                          AND t.escalation_notification_sent_on IS NOT NULL
                          AND DATEDIFF(@LocalDate, t.escalation_notification_sent_on) >= @Days"
                        : @"
                          AND DATEDIFF(@LocalDate, t.due_date) = @Days");

                isOpened = OpenConnection();
                // localDate.Date drops the time part. DATEDIFF compares dates only, so Days counts
                // calendar days from the date the caller passes.
                var ids = await _conn.QueryAsync<int>(sqlStatement, new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    Statuses = escalateOnStatuses,
                    LocalDate = localDate.Date,
                    Days = days
                }).ConfigureAwait(false);
                return ids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Records the (organisation-local) date on which the task's escalation notice was sent;
        /// the recurring escalation counts from it.
        /// </summary>
        public async Task<int> UpdateTaskEscalationNotificationSent(int taskId, int orgId, DateTime sentOn)
        {
            bool isOpened = false;
            try
            {
                // Only the escalation date changes, with no record-status filter, and 0 is
                // returned when no task of the organisation has the id. The recurring branch of
                // GetTasksForEscalationAsync measures from this value, so it has to be written
                // after each notice goes out, or the same task is picked again on the next run.
                string sqlStatement = @"
                        UPDATE tasks
                        SET escalation_notification_sent_on = @SentOn
                        WHERE id = @TaskId
                          AND organisation_id = @OrgId";

                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(sqlStatement, new { SentOn = sentOn, TaskId = taskId, OrgId = orgId }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's first task status (the lowest id among its active, visible
        /// statuses), the one a new task starts in; 0 when it has none.
        /// </summary>
        public int GetFirstTaskStatus(int orgId)
        {
            bool isOpened = false;
            try
            {
                // ORDER BY ts.id with LIMIT 1 makes the lowest matching id the first status, and
                // QueryFirstOrDefault<int> turns no row into 0.
                const string sql = @"SELECT ts.id
                                     FROM task_statuses ts
                                     WHERE ts.organisation_id = @OrgId
                                       AND ts.status = @Status
                                       AND ts.v_status = 0
                                     ORDER BY ts.id
                                     LIMIT 1";

                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<int>(sql, new { OrgId = orgId, Status = (int)RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a task (inside the caller's transaction when given) and returns its id. As
        /// for tasks created from tickets, assigned_on is stamped when the first status is
        /// 'Assigned'.
        /// </summary>
        public int CreateTask(TasksDBO task, MySqlTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection.
                // The INSERT yields no result set, so ExecuteScalar returns the new auto-increment
                // id, which MySQL tracks per connection. assigned_on takes CreatedOn only when the
                // chosen status's past_tense_name is 'Assigned'; otherwise it is null, including
                // for an id with no status row.
                const string sql = @"INSERT INTO tasks (task_uid, organisation_id, site_id, company_id, due_date, priority, task_title, task_description,
                                                        task_status, created_by, modified_by, created_on, modified_on, status, category_id, parent_task_id, assigned_on)
                                     VALUES (@TaskUid, @OrganisationId, @SiteId, @CompanyId, @DueDate, @Priority, @TaskTitle, @TaskDescription,
                                             @TaskStatus, @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn, @Status, @TaskCategoryId, @ParentTaskId,
                                             CASE WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatus LIMIT 1) = 'Assigned' THEN @CreatedOn ELSE NULL END);
                                     SELECT LAST_INSERT_ID();";

                // ModifiedBy and ModifiedOn fall back to the creation values, and Status falls
                // back to Active when the task has none. Priority becomes a nullable int, so a
                // missing priority is stored as NULL.
                var parms = new
                {
                    task.TaskUid,
                    task.OrganisationId,
                    task.SiteId,
                    task.CompanyId,
                    task.DueDate,
                    Priority = task.Priority.HasValue ? (int?)task.Priority.Value : null,
                    task.TaskTitle,
                    task.TaskDescription,
                    task.TaskStatus,
                    task.CreatedBy,
                    ModifiedBy = task.ModifiedBy ?? task.CreatedBy,
                    task.CreatedOn,
                    ModifiedOn = task.ModifiedOn ?? task.CreatedOn,
                    Status = (int)(task.Status ?? RecordStatus.Active),
                    task.TaskCategoryId,
                    task.ParentTaskId
                };

                // With a transaction the connection is not opened here and isOpened stays false
                // for the finally block, so the statement relies on the connection the caller's
                // transaction already uses.
                if (transaction == null) isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, parms, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Links an asset to a task (inside the caller's transaction when given).
        /// </summary>
        public int InsertIntoTaskAssets(int taskId, int assetId, int userId, MySqlTransaction transaction = null)
        {
            bool isOpened = false;
            try
            {
                // The creator is also written as the modifier, and one UtcNow value fills both
                // times; the method returns the inserted row count.
                const string sql = @"INSERT INTO task_assets (task_id, asset_id, created_by, created_on, modified_by, modified_on, status)
                                     VALUES (@TaskId, @AssetId, @UserId, @Now, @UserId, @Now, @Status)";

                // Same transaction handling as CreateTask.
                if (transaction == null) isOpened = OpenConnection();
                return _conn.Execute(sql, new { TaskId = taskId, AssetId = assetId, UserId = userId, Now = DateTime.UtcNow, Status = (int)RecordStatus.Active }, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True when a task with this uid already exists.
        /// </summary>
        public bool VerifyWhetherTaskUIDExists(string taskUid)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The uid check spans every organisation and includes inactive rows, so any
                // existing row with this uid makes the result true.
                return _conn.ExecuteScalar<int>(@"SELECT COUNT(1) FROM tasks WHERE task_uid = @TaskUid", new { TaskUid = taskUid }) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's active tasks in the given statuses created up to now, for the
        /// weekly pending-task report. With userIds, one row per task and assignee among those
        /// users (ApproverUserId is the assignee); with siteIds (non-empty), only tasks of those
        /// sites; with neither, every site.
        /// </summary>
        public List<WeeklyReminderReportTaskDTO> GetPendingTasks(int orgId, List<int> statusIds, DateTime now, List<int> userIds, List<int> siteIds)
        {
            // With no statuses nothing can match, so an empty list is returned before any SQL is
            // built.
            if (statusIds == null || !statusIds.Any())
                return new List<WeeklyReminderReportTaskDTO>();

            // These flags decide which join and filter are appended; a null or empty list means no
            // filter on that dimension.
            bool byUser = userIds != null && userIds.Any();
            bool bySite = siteIds != null && siteIds.Any();
            bool isOpened = false;
            try
            {
                // Without users, ApproverUserId is the constant 0, so the result keeps the same
                // columns for mapping. The LEFT JOINs keep tasks whose site, status, category or
                // creator row is missing, with null names.
                var sql = new System.Text.StringBuilder(@"
                        SELECT t.id AS TaskId,
                               t.task_uid AS TaskUId,
                               t.organisation_id AS OrganisationId,
                               t.site_id AS SiteId,
                               il.location_name AS SiteName,
                               t.task_status AS StatusId,
                               ts.name AS StatusName,
                               t.category_id AS CategoryId,
                               tc.name AS CategoryName,
                               u.display_name AS CreatedByName,
                               t.created_on AS CreatedOn" +
                        (byUser ? ", ta.user_id AS ApproverUserId" : ", 0 AS ApproverUserId") + @"
                        FROM tasks t
                        LEFT JOIN incident_locations il ON il.id = t.site_id
                        LEFT JOIN task_statuses ts ON ts.id = t.task_status
                        LEFT JOIN task_categories tc ON tc.id = t.category_id
                        LEFT JOIN users u ON u.id = t.created_by");
                // The INNER JOIN drops tasks that have none of the given users as an active
                // assignee, and it repeats a task once per matching assignee. For example, a task
                // assigned to users 5 and 8, with userIds [5, 8], gives two rows with
                // ApproverUserId 5 and 8.
                if (byUser)
                {
                    sql.Append(@"
                        INNER JOIN task_assignees ta ON ta.task_id = t.id AND ta.status = @Status AND ta.user_id IN @UserIds");
                }
                sql.Append(@"
                        WHERE t.organisation_id = @OrgId
                          AND t.status = @Status
                          AND t.task_status IN @StatusIds
                          AND t.created_on <= @Now");
                if (bySite)
                {
                    // The leading space keeps this clause apart from the preceding @Now.
                    sql.Append(" AND t.site_id IN @SiteIds");
                }

                isOpened = OpenConnection();
                // Null lists are replaced with empty ones in the parameter object; the SQL refers
                // to @UserIds and @SiteIds only when the matching flag is set.
                return _conn.Query<WeeklyReminderReportTaskDTO>(sql.ToString(), new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    StatusIds = statusIds,
                    Now = now,
                    UserIds = userIds ?? new List<int>(),
                    SiteIds = siteIds ?? new List<int>()
                }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
