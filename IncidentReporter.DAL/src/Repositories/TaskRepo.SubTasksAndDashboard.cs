/*
 * Reads and writes task sub-records (temporary sub-tasks, entity links, checklist answers,
 * attachments, status users) and computes task dashboard counts, using Dapper against MySQL
 * through the _conn connection that TaskRepo gets from BaseRepo. Each method that reaches the
 * database builds its SQL and a parameter object, calls OpenConnection, runs the statement on
 * _conn, and passes the returned flag to CloseConnection in a finally block. Most reads keep only
 * rows whose status is RecordStatus.Active, and the soft deletes set RecordStatus.Inactive instead
 * of removing rows. Methods that take a MySqlTransaction run their statements inside the caller's
 * transaction, while SoftDeleteTaskAsync begins and commits its own.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class TaskRepo : BaseRepo
    {

        /// <summary>
        /// Physically removes every tasks_temporary row for the parent task within the
        /// organisation, whatever its status, unlike GetTemporarySubTasks, which reads only Active
        /// rows.
        /// </summary>
        public async Task DeleteTemporaryTasksAsync(int parentTaskId, int organisationId)
        {
            // Starts false so that if OpenConnection throws before assigning, the finally block
            // still passes a defined value to CloseConnection.
            bool isOpened = false;
            try
            {
                string sqlStatement = @"DELETE FROM tasks_temporary 
                                 WHERE parent_task_id = @ParentTaskId 
                                 AND organisation_id = @OrganisationId";

                var parms = new
                {
                    ParentTaskId = parentTaskId,
                    OrganisationId = organisationId
                };

                isOpened = OpenConnection();
                await SqlMapper.ExecuteAsync(_conn, sqlStatement, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the response rows (Id, TaskId, ChecklistId) for all given tasks in one round
        /// trip; a null or empty list short-circuits to an empty list without touching the
        /// connection.
        /// </summary>
        public async Task<List<TaskChecklistResponseDTO>> GetChecklistResponsesByTaskIds(List<int> taskIds)
        {
            // Guarding here means the IN @TaskIds clause below is only ever built from at least
            // one id.
            if (taskIds == null || !taskIds.Any())
            {
                return new List<TaskChecklistResponseDTO>();
            }

            bool isOpened = false;
            try
            {
                // Dapper expands IN @TaskIds into one parameter per list element, so a list of 3
                // ids becomes IN (@TaskIds1, @TaskIds2, @TaskIds3). No status filter is applied to
                // responses.
                string sqlStatement = @"SELECT 
                            id AS Id,
                            task_id AS TaskId,
                            checklist_id AS ChecklistId
                         FROM task_checklist_responses
                         WHERE task_id IN @TaskIds";

                var parms = new
                {
                    TaskIds = taskIds
                };

                isOpened = OpenConnection();
                return (await SqlMapper.QueryAsync<TaskChecklistResponseDTO>(_conn, sqlStatement, parms)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the Active temporary sub-tasks of one parent task, scoped to the organisation so a
        /// parent id from another organisation returns nothing.
        /// </summary>
        public async Task<List<TasksTemporaryDBO>> GetTemporarySubTasks(int parentTaskId, int organisationId)
        {
            bool isOpened = false;
            try
            {
                // Assignees is read as a single column into TasksTemporaryDBO.Assignees.
                string sqlStatement = @"SELECT 
                                    id AS Id,
                                    organisation_id AS OrganisationId,
                                    parent_task_id AS ParentTaskId,
                                    task_description AS TaskDescription,
                                    priority AS Priority,
                                    due_date AS DueDate,
                                    assignees AS Assignees,
                                    created_on AS CreatedOn,
                                    created_by AS CreatedBy,
                                    modified_on AS ModifiedOn,
                                    modified_by AS ModifiedBy,
                                    status AS Status
                                FROM tasks_temporary
                                WHERE parent_task_id = @ParentTaskId
                                  AND organisation_id = @OrganisationId
                                  AND status = @Status";

                var parms = new
                {
                    ParentTaskId = parentTaskId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return (await SqlMapper.QueryAsync<TasksTemporaryDBO>(_conn, sqlStatement, parms)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up the id of an Active task category by organisation, name and created_source
        /// together; all three must match exactly.
        /// </summary>
        public async Task<int> GetTaskCategoryIdBySource(int orgId, string categoryName, string source)
        {
            bool isOpened = false;
            try
            {
                string sqlStatement = @"SELECT id 
                                 FROM task_categories 
                                 WHERE organisation_id = @OrgId 
                                   AND name = @CategoryName 
                                   AND created_source = @Source 
                                   AND status = @Status";

                var parms = new
                {
                    OrgId = orgId,
                    CategoryName = categoryName,
                    Source = source,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // QueryFirstOrDefaultAsync<int> yields 0 when no row matches, so callers get 0 for
                // a missing category rather than an exception; if several rows match, the first
                // returned is used.
                return await SqlMapper.QueryFirstOrDefaultAsync<int>(_conn, sqlStatement, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads the Active entity links of one task, one EntityTaskDBO per entity_tasks row, with
        /// module, entity, category and section ids.
        /// </summary>
        public async Task<List<EntityTaskDBO>> GetEntityTasksByTaskId(int taskId)
        {
            bool isOpened = false;
            try
            {
                string sqlStatement = @"SELECT 
                                task_id AS TaskId,
                                mimeto_module_id AS MimetoModuleId,
                                entity_id AS EntityId,
                                entity_uid AS EntityUid,
                                status AS Status,
                                assigned_by AS AssignedBy,
                                entity_category_id AS EntityCategoryId,
                                entity_section_id AS EntitySectionId
                            FROM entity_tasks
                            WHERE task_id = @TaskId AND
                                  status = @Status";
                var parms = new
                {
                    TaskId = taskId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                return (await SqlMapper.QueryAsync<EntityTaskDBO>(_conn, sqlStatement, parms)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts all entityTasks rows in the caller's transaction; because the parameter is a
        /// list, Dapper runs the INSERT once per element, binding each DBO's properties by name.
        /// </summary>
        public async Task BulkInsertEntityTasksAsync(List<EntityTaskDBO> entityTasks, MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // Status is taken from each DBO, so callers set it themselves (for example
                // RecordStatus.Active) before inserting.
                string sqlStatement = @"INSERT INTO entity_tasks
                                (task_id, mimeto_module_id, entity_id, entity_uid, assigned_by, entity_category_id, entity_section_id, status)
                             VALUES
                                (@TaskId, @MimetoModuleId, @EntityId, @EntityUid, @AssignedBy, @EntityCategoryId, @EntitySectionId, @Status);";

                isOpened = OpenConnection();
                await SqlMapper.ExecuteAsync(_conn, sqlStatement, entityTasks, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes a task's entity links by flipping Active rows to Inactive inside the
        /// caller's transaction and returns how many rows changed; rows already Inactive are left
        /// alone and not counted.
        /// </summary>
        public async Task<int> SoftDeleteEntityTasksByTaskId(int taskId, MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                string sqlStatement = @"UPDATE entity_tasks 
                                 SET status = @Inactive
                                 WHERE task_id = @TaskId AND
                                       status = @Status";

                var parms = new
                {
                    TaskId = taskId,
                    Inactive = RecordStatus.Inactive,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return await SqlMapper.ExecuteAsync(_conn, sqlStatement, parms, transaction);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Creates site_module_association rows linking each task category to a location, running
        /// once per mapping inside the caller's transaction, and returns the total rows inserted
        /// across all mappings.
        /// </summary>
        public int InsertTaskCategoryLocationMappings(List<TaskCategoryLocationDBO> mapping, MySqlTransaction transaction)

        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // INSERT ... SELECT takes organisation_id from the category itself, so a mapping
                // whose TaskCategoryId has no task_categories row inserts nothing and adds 0 to
                // the count. The module id comes from mimeto_modules by the name bound to
                // @ModuleName, and the category id is stored as module_type_id.
                int rowsAffected = _conn.Execute(
                        @"INSERT INTO site_module_association
                     (organisation_id, site_id, module_id, module_type_id, status, created_on)
                     SELECT
                         tc.organisation_id,
                         @LocationId,
                         (SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1),
                         @TaskCategoryId,
                         @Status,
                         @CreatedOn
                     FROM task_categories tc
                     WHERE tc.id = @TaskCategoryId;",
                        mapping.Select(x => new
                        {
                            TaskCategoryId = x.TaskCategoryId,
                            LocationId = x.LocationId,
                            CreatedOn = x.CreatedOn,
                            Status = x.Status,
                            ModuleName = "Tasks"
                        }),
                        transaction
                    );

                return rowsAffected;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Re-points existing attachment rows to a new owner by setting entity_type and entity_id
        /// per attachment Id, inside the caller's transaction; a null or empty list returns before
        /// opening the connection.
        /// </summary>
        public async Task BulkUpdateTaskAttachmentsAsync(List<IncidentHistoryAttachmentDBO> attachments, MySqlTransaction transaction)
        {
            if (attachments == null || !attachments.Any())
            {
                return;
            }

            bool isOpened = false;
            try
            {
                // Run once per attachment; an Id with no matching row updates nothing and raises
                // no error.
                string sqlStatement = @"UPDATE attachments
                                 SET
                                     entity_type = @EntityType,
                                     entity_id = @EntityId
                                 WHERE id = @Id;";

                isOpened = OpenConnection();
                await SqlMapper.ExecuteAsync(_conn, sqlStatement, attachments, transaction);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Finds the user configured in module_assigned_to_preferences for an organisation, module
        /// and task status name, considering only Active preference rows.
        /// </summary>
        public int? GetAssigneeUserIdFromPreferences(int orgId, int moduleId, string taskStatusName)
        {
            bool isOpened = false;
            try
            {
                string sqlStatement = @"SELECT pref.user_id
                                FROM module_assigned_to_preferences pref
                                WHERE pref.organisation_id = @OrgId
                                  AND pref.mimeto_module_id = @ModuleId
                                  AND pref.status_name = @TaskStatusName
                                  AND pref.status = @Status";
                isOpened = OpenConnection();

                var parms = new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    TaskStatusName = taskStatusName,
                    Status = (int)RecordStatus.Active
                };
                // Query<int> followed by FirstOrDefault gives the first user_id found, or 0 when
                // no preference row matches.
                return SqlMapper.Query<int>(_conn, sql: sqlStatement, param: parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets a task's task_status to statusId and stamps modified_on with the current UTC time;
        /// the update is scoped by id and organisation, and does not look at the task's record
        /// status.
        /// </summary>
        public void UpdateParentTaskAssigned(int taskId, int statusId, int orgId)
        {
            bool isOpened = false;
            try
            {
                string sqlStatement = @"UPDATE tasks
                                 SET task_status = @TaskStatus,
                                     modified_on = @ModifiedOn
                                 WHERE id = @TaskId AND organisation_id = @OrgId";
                isOpened = OpenConnection();
                // Only OrgId, TaskStatus, ModifiedOn and TaskId appear in the SQL; ModifiedBy is
                // not referenced by the statement.
                var parms = new
                {
                    OrgId = orgId,
                    TaskStatus = statusId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = (int)RecordStatus.Active,
                    TaskId = taskId
                };
                SqlMapper.Execute(_conn, sqlStatement, parms);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts checklist answers in the caller's transaction, one INSERT per element of
        /// answers; null or empty input returns before the connection is opened.
        /// </summary>
        public async Task BulkInsertChecklistResponseAnswersAsync(List<TaskChecklistResponseAnswerDBO> answers, MySqlTransaction transaction)
        {
            if (answers == null || !answers.Any())
            {
                return;
            }

            // Each answer carries its own ResponseId, so callers must have the parent
            // task_checklist_responses ids before calling.
            string sqlStatement = @"INSERT INTO task_checklist_response_answers
                                 (response_id, text_value, option_id, created_on, created_by, modified_on, modified_by)
                             VALUES
                                 (@ResponseId, @TextValue, @OptionId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(sqlStatement, answers, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches summary details for several Active tasks of one organisation, including a
        /// comma-separated string of their Active assignee user ids and the category name.
        /// </summary>
        public async Task<List<TasksDBO>> GetTaskDetailsByTaskIds(List<int> taskIds, int orgId)
        {
            bool isOpened = false;
            try
            {
                string sqlStatement = @"SELECT 
                                    t.id AS Id,
                                    t.task_uid AS TaskUid,
                                    t.task_description AS TaskDescription,
                                    t.due_date AS DueDate,
                                    t.priority AS Priority,
                                    (SELECT GROUP_CONCAT(ta.user_id SEPARATOR ',')
                                        FROM task_assignees ta
                                        WHERE ta.status = @Status
                                          AND ta.organisation_id = t.organisation_id
                                          AND ta.task_id = t.id
                                    ) AS AssigneeIdsCsv,
                                    tc.name AS CategoryName
                                FROM tasks AS t
                                LEFT JOIN task_categories AS tc ON t.category_id = tc.id AND tc.status = @Status
                                WHERE t.id IN @TaskIds
                                  AND t.organisation_id = @OrgId
                                  AND t.status = @Status";

                var parms = new
                {
                    TaskIds = taskIds,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return (await SqlMapper.QueryAsync<TasksDBO>(_conn, sqlStatement, parms)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the distinct users who should be informed for a module and task status at a
        /// given site: users holding the role named in the matching Active preference, who belong
        /// to the organisation and are linked to the site.
        /// </summary>
        public List<int> GetValidationUsersFromPreferences(int orgId, int moduleId, string taskStatusName, int siteId)
        {
            bool isOpened = false;

            try
            {
                // A user must pass every join: hold the preference's inform_to role in this org,
                // have an incident_sites row for @SiteId, and have a user_organisation row where
                // both status and is_active equal the Active value.
                string sqlStatement = @"
                        SELECT uar.user_id
                        FROM module_assigned_to_preferences pref
                        JOIN user_mimeto_role uar 
                            ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id 
                            AND uar.org_id = pref.organisation_id
                        JOIN mimeto_roles ar 
                            ON ar.id = uar.mimeto_role_id
                        JOIN incident_sites i 
                            ON i.user_id = uar.user_id
                        JOIN user_organisation uo
                            ON uo.user_id = uar.user_id
                            AND uo.organisation_id = @OrgId
                        WHERE pref.organisation_id = @OrgId
                          AND pref.mimeto_module_id = @ModuleId
                          AND i.incident_location_id = @SiteId
                          AND pref.status_name = @TaskStatusName
                          AND pref.status = @Status
                          AND uo.status = @Status
                          AND uo.is_active = @Status
                          AND pref.inform_to_mimeto_role_id IS NOT NULL;";

                isOpened = OpenConnection();

                var parms = new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    TaskStatusName = taskStatusName,
                    SiteId = siteId,
                    Status = (int)RecordStatus.Active
                };

                var result = SqlMapper.Query<int>(
                    _conn,
                    sql: sqlStatement,
                    param: parms
                ).ToList();
                // The joins can yield the same user more than once, for example one row per
                // matching incident_sites entry, so Distinct collapses repeats before returning.
                return result.Distinct().ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Records one Active task_status_users row saying the current user is linked to the task
        /// at the given task status; currentUserId fills user_id, created_by and modified_by alike.
        /// </summary>
        public async Task InsertIntoTaskStatusUsersAsync(int taskId, int organisationId, int currentUserId, int taskStatusId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string sqlStatement = @"INSERT INTO task_status_users 
                                    (organisation_id, task_id, task_status_id, user_id, status, created_by, created_on, modified_by, modified_on)
                                 VALUES 
                                    (@OrganisationId, @TaskId, @TaskStatusId, @UserId, @Status, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn);";

                var parms = new
                {
                    OrganisationId = organisationId,
                    TaskId = taskId,
                    TaskStatusId = taskStatusId,
                    UserId = currentUserId,
                    Status = RecordStatus.Active,
                    CreatedBy = currentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = currentUserId,
                    ModifiedOn = DateTime.UtcNow
                };

                await SqlMapper.ExecuteAsync(_conn, sqlStatement, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists an organisation's Active tasks whose status name is 'Closed' and whose modified_on
        /// falls within fromDate to toDate, both ends inclusive, with site, category and creator
        /// names.
        /// </summary>
        public async Task<List<TaskByIdDTO>> GetClosedActionTrackersForPeriod(int orgId, DateTime fromDate, DateTime toDate)
        {
            bool isOpened = false;
            try
            {
                string sqlStatement = @"
                        SELECT 
                            t.id AS Id,
                            t.task_uid AS TaskUid,
                            t.site_id AS SiteId,
                            il.location_name AS SiteName,
                            t.organisation_id AS OrganisationId,
                            t.due_date AS DueDate,
                            ts.name AS TaskStatusName,
                            ts.past_tense_name AS TaskPastTenseName,
                            t.status AS Status,
                            t.priority AS Priority,
                            t.task_title AS TaskTitle,
                            t.task_description AS TaskDescription,
                            t.created_on AS CreatedOn,
                            t.created_by AS CreatedBy,
                            t.modified_on AS ModifiedOn,
                            t.modified_by AS ModifiedBy,
                            tc.name AS CategoryName,
                            t.created_by AS CreatedBy,
                            u.display_name AS CreatedByName
                        FROM 
                            tasks t
                        INNER JOIN 
                            incident_locations il ON il.id = t.site_id 
                            AND il.status = @ActiveStatus 
                            AND il.is_active = @ActiveStatus
                        LEFT JOIN task_categories tc ON tc.id = t.category_id 
                            AND tc.status = @ActiveStatus   
                        LEFT JOIN 
                            task_statuses ts ON ts.id = t.task_status
                        LEFT JOIN users u 
                            ON u.id = t.created_by
                        WHERE 
                            t.organisation_id = @OrgId
                            AND t.modified_on >= @FromDate
                            AND t.modified_on <= @ToDate
                            AND t.status = @ActiveStatus
                            AND ts.name = 'Closed';";

                var parms = new
                {
                    OrgId = orgId,
                    FromDate = fromDate,
                    ToDate = toDate,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return (await SqlMapper.QueryAsync<TaskByIdDTO>(_conn, sqlStatement, parms)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists an organisation's Active tasks due between fromDate and toDate inclusive, with any
        /// task status, including closed ones, together with site, status, category and creator
        /// names.
        /// </summary>
        public async Task<List<TaskByIdDTO>> GetActionTrackersDueForPeriod(int orgId, DateTime fromDate, DateTime toDate)
        {
            bool isOpened = false;
            try
            {
                string sqlStatement = @"
                        SELECT 
                            t.id AS Id,
                            t.task_uid AS TaskUid,
                            t.task_title AS TaskTitle,
                            t.task_description AS TaskDescription,
                            t.site_id AS SiteId,
                            il.location_name AS SiteName,
                            t.organisation_id AS OrganisationId,
                            t.due_date AS DueDate,
                            ts.name AS TaskStatusName,
                            ts.past_tense_name AS TaskPastTenseName,
                            t.priority AS Priority,
                            t.status AS Status,
                            t.created_on AS CreatedOn,
                            t.modified_on AS ModifiedOn,
                            tc.name AS CategoryName,
                            t.created_by AS CreatedBy,
                            u.display_name AS CreatedByName
                        FROM tasks t
                        INNER JOIN incident_locations il 
                            ON il.id = t.site_id 
                            AND il.status = @ActiveStatus 
                            AND il.is_active = @ActiveStatus
                        LEFT JOIN task_categories tc ON tc.id = t.category_id 
                            AND tc.status = @ActiveStatus  
                        LEFT JOIN task_statuses ts 
                            ON ts.id = t.task_status
                        LEFT JOIN users u 
                            ON u.id = t.created_by
                        WHERE 
                            t.organisation_id = @OrgId
                            AND t.due_date >= @FromDate
                            AND t.due_date <= @ToDate
                            AND t.status = @ActiveStatus;";

                var parms = new
                {
                    OrgId = orgId,
                    FromDate = fromDate,
                    ToDate = toDate,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return (await SqlMapper.QueryAsync<TaskByIdDTO>(_conn, sqlStatement, parms)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns one row of task counts for a dashboard: Active tasks at siteId, Active tasks in
        /// the whole organisation, and due-today, overdue and upcoming counts; only tasks whose
        /// status id is in filter.ChartStatusIds are counted.
        /// </summary>
        public async Task<SiteTasksDashboardCountsDTO> GetDashboardTasksCounts(
            int orgId, 
            int siteId, 
            DashboardTaskCountFilters filter)
        {
            bool isOpened = false;
            try
            {
                // With no GROUP BY the query always returns exactly one row; each SUM(CASE ...)
                // adds 1 per task meeting its condition, and over zero matching tasks SQL returns
                // NULL for each SUM.
                string sqlStatement = @"
                        SELECT 
                            SUM(CASE 
                                    WHEN t.site_id = @SiteId 
                                     AND t.status = @Active 
                                     AND ts.id IN @ChartStatuses
                                    THEN 1 
                                    ELSE 0 
                                END) AS SiteTasksCount,

                            SUM(CASE 
                                    WHEN t.status = @Active 
                                     AND ts.id IN @ChartStatuses
                                    THEN 1 
                                    ELSE 0 
                                END) AS EntireCompanyTasksCount,

                            SUM(CASE 
                                    WHEN t.due_date = @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND (@Type = 'site' OR (@Type = 'company' AND t.site_id IN @SiteIds))
                                    THEN 1 
                                    ELSE 0 
                                END) AS TotalTasksDueToday,

                            SUM(CASE 
                                    WHEN t.due_date < @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND (@Type = 'site' OR (@Type = 'company' AND t.site_id IN @SiteIds))
                                    THEN 1 
                                    ELSE 0 
                                END) AS OverDueTasks,

                            SUM(CASE 
                                    WHEN t.due_date > @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND (@Type = 'site' OR (@Type = 'company' AND t.site_id IN @SiteIds))
                                    THEN 1 
                                    ELSE 0 
                                END) AS UpcomingTasks
                        FROM tasks t
                        INNER JOIN task_statuses ts ON ts.id = t.task_status 
                                                   AND ts.v_status = 0 
                                                   AND ts.status = @Active
                        WHERE 
                            t.organisation_id = @OrgId
                            AND t.status = @Active;";

                var parms = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    SiteIds = filter.SiteIds,
                    Today = DateTime.UtcNow.Date,
                    Active = (int)RecordStatus.Active,
                    Type = filter.Type,
                    ChartStatuses = filter.ChartStatusIds
                };

                isOpened = OpenConnection();
                return await SqlMapper.QueryFirstOrDefaultAsync<SiteTasksDashboardCountsDTO>(_conn, sqlStatement, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns due-today, overdue and upcoming counts per site for the sites in filter.SiteIds,
        /// one DTO per site, counting only Active tasks in the chart statuses.
        /// </summary>
        public async Task<List<MultiSiteTasksDashboardCountsDTO>> GetMultiSiteDashboardTasksCounts(
            int orgId,
            MultiDashboardTaskCountFilters filter)
        {
            bool isOpened = false;
            try
            {
                // GROUP BY t.site_id gives one row per site that has at least one Active task with
                // a qualifying status; a requested site with none gets no row rather than a row of
                // zeros. For SiteIds 3 and 7 where only site 7 has a task due yesterday, the
                // result is a single row: SiteId 7, OverDueTasks 1.
                string sqlStatement = @"
                        SELECT 
                            t.site_id AS SiteId,
                            
                            SUM(CASE 
                                    WHEN t.due_date = @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND t.site_id IN @SiteIds
                                    THEN 1 
                                    ELSE 0 
                                END) AS TotalTasksDueToday,

                            SUM(CASE 
                                    WHEN t.due_date < @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND t.site_id IN @SiteIds
                                    THEN 1 
                                    ELSE 0 
                                END) AS OverDueTasks,

                            SUM(CASE 
                                    WHEN t.due_date > @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND t.site_id IN @SiteIds
                                    THEN 1 
                                    ELSE 0 
                                END) AS UpcomingTasks
                        FROM tasks t
                        INNER JOIN task_statuses ts ON ts.id = t.task_status 
                                                   AND ts.v_status = 0 
                                                   AND ts.status = @Active
                        WHERE 
                            t.organisation_id = @OrgId
                            AND t.status = @Active
                            AND t.site_id IN @SiteIds
                        GROUP BY t.site_id;";

                var parms = new
                {
                    OrgId = orgId,
                    SiteIds = filter.SiteIds,
                    Today = DateTime.UtcNow.Date,
                    Active = (int)RecordStatus.Active,
                    ChartStatuses = filter.ChartStatusIds
                };

                isOpened = OpenConnection();
                var data = await SqlMapper.QueryAsync<MultiSiteTasksDashboardCountsDTO>(_conn, sqlStatement, parms);
                return data.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes a task and its dependent rows in one transaction, returning the rows
        /// changed in tasks: 1 when an Active task with that id exists in the organisation, 0
        /// otherwise.
        /// </summary>
        public async Task<int> SoftDeleteTaskAsync(int orgId, int taskId, int modifiedBy)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The transaction is local to this method; if any statement throws, the using
                // block disposes it without Commit and none of the updates are kept.
                using (var tran = _conn.BeginTransaction())
                {
                    var currentDateTime = DateTime.UtcNow;

                    string sqlStatement = $@"
                                                UPDATE tasks 
                                                SET status = @Inactive,
                                                    modified_by = @ModifiedBy,
                                                    modified_on = @ModifiedOn
                                                WHERE id = @TaskId 
                                                  AND organisation_id = @OrgId 
                                                  AND status = @Active";

                    // One parameter object serves all five statements, so @TaskId, @OrgId,
                    // @Inactive and @Active mean the same values in each.
                    var parms = new
                    {
                        TaskId = taskId,
                        OrgId = orgId,
                        Inactive = RecordStatus.Inactive,
                        Active = RecordStatus.Active,
                        ModifiedBy = modifiedBy,
                        ModifiedOn = currentDateTime
                    };

                    var rowsAffected = await SqlMapper.ExecuteAsync(_conn, sqlStatement, parms, transaction: tran);

                    // Child rows are only touched when the task itself changed; for a missing,
                    // foreign or already Inactive task nothing else is updated, and the empty
                    // transaction is still committed.
                    if (rowsAffected > 0)
                    {
                        string sqlEntityTasks = $@"
                                                            UPDATE entity_tasks
                                                            SET status = @Inactive
                                                            WHERE task_id = @TaskId 
                                                              AND status = @Active";
                        await SqlMapper.ExecuteAsync(_conn, sqlEntityTasks, parms, transaction: tran);

                        // History rows are matched by entity_id and entity_type 'Task', not by a
                        // task_id column.
                        string sqlTaskHistory = $@"
                                                            UPDATE task_history
                                                            SET status = @Inactive
                                                            WHERE entity_id = @TaskId 
                                                              AND entity_type = 'Task'
                                                              AND status = @Active";
                        await SqlMapper.ExecuteAsync(_conn, sqlTaskHistory, parms, transaction: tran);

                        // Unlike the other child updates, reminders are set Inactive regardless of
                        // their current status.
                        string sqltaskreminders = @"
                                                                UPDATE task_reminders
                                                                SET status = @Inactive
                                                                WHERE task_id = @TaskId";
                        await SqlMapper.ExecuteAsync(_conn, sqltaskreminders, parms, transaction: tran);

                        // Assignees are scoped by organisation as well as task id, matching how
                        // GetTaskDetailsByTaskIds reads them.
                        string sqltaskassignees = @"
                                                                UPDATE task_assignees
                                                                SET status = @Inactive
                                                                WHERE task_id = @TaskId 
                                                                    AND organisation_id = @OrgId
                                                                    AND status = @Active";
                        await SqlMapper.ExecuteAsync(_conn, sqltaskassignees, parms, transaction: tran);
                    }

                    tran.Commit();
                    return rowsAffected;
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one row of dashboard counts for a user: tasks at the filter's sites, or tasks
        /// linked to userId through an Active entity_tasks row, split into a total and due-today,
        /// overdue and upcoming buckets; SiteTasksCount is not selected.
        /// </summary>
        public async Task<SiteTasksDashboardCountsDTO> GetDashboardTasksCountsForUser(
            int orgId, 
            int userId, 
            MultiDashboardTaskCountFilters filter)
        {
            bool isOpened = false;
            try
            {
                // The INNER JOIN on entity_tasks yields one joined row per Active link, so a task
                // without any Active link is never counted, and a task with two Active links at a
                // site in @SiteIds adds 2 to each count it meets.
                string sqlStatement = @"
                        SELECT 
                            SUM(CASE 
                                    WHEN t.status = @Active 
                                     AND ts.id IN @ChartStatuses
                                    THEN 1 
                                    ELSE 0 
                                END) AS EntireCompanyTasksCount,
                            SUM(CASE 
                                    WHEN t.due_date = @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND t.site_id IN @SiteIds
                                    THEN 1 
                                    ELSE 0 
                                END) AS TotalTasksDueToday,
                            SUM(CASE 
                                    WHEN t.due_date < @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND t.site_id IN @SiteIds
                                    THEN 1 
                                    ELSE 0 
                                END) AS OverDueTasks,
                            SUM(CASE 
                                    WHEN t.due_date > @Today 
                                     AND ts.id IN @ChartStatuses
                                     AND t.site_id IN @SiteIds
                                    THEN 1 
                                    ELSE 0 
                                END) AS UpcomingTasks
                        FROM tasks t
                        INNER JOIN task_statuses ts ON ts.id = t.task_status 
                                                   AND ts.v_status = 0 
                                                   AND ts.status = @Active
                        INNER JOIN entity_tasks et ON et.task_id = t.id
                                                  AND et.status = @Active
                        WHERE 
                            t.organisation_id = @OrgId
                            AND t.status = @Active
                            AND (t.site_id IN @SiteIds OR et.entity_id = @UserId);";

                var parms = new
                {
                    OrgId = orgId,
                    SiteIds = filter.SiteIds,
                    UserId = userId,
                    Today = DateTime.UtcNow.Date,
                    Active = (int)RecordStatus.Active,
                    ChartStatuses = filter.ChartStatusIds
                };

                isOpened = OpenConnection();
                return await SqlMapper.QueryFirstOrDefaultAsync<SiteTasksDashboardCountsDTO>(_conn, sqlStatement, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
