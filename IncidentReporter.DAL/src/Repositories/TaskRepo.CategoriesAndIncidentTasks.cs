/*
 * Provides task-module data access on the repository's shared _conn through Dapper. It covers
 * category, status and asset-type look-ups by organisation, soft deletes of tasks and categories
 * and of the rows that point at them, creation of incident tasks with their assignees and entity
 * links, and the category list for dropdowns with site, user-access, search, sort and paging. Most
 * methods call OpenConnection inside try and hand its returned flag to CloseConnection in finally.
 * Task creation needs a fixed order under one MySqlTransaction: CreateIncidentTask returns the new
 * id, task.Id must then hold it, and the assignee and entity-link inserts write rows pointing to
 * it. No row is removed here; deletes set status to RecordStatus.Inactive.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class TaskRepo : BaseRepo
    {
        /// <summary>
        /// Only active asset types of the organisation are named, so ids that are inactive, unknown
        /// or from another organisation are left out of the string without error. Names come in
        /// whatever order the query returns them, since there is no ORDER BY.
        /// </summary>
        public string GetAssetTypeNames(List<int> assetTypeIds, int organisationId)
        {
            // Returns early on a null or empty list, so the query never runs with an empty IN
            // list.
            if (assetTypeIds == null || !assetTypeIds.Any())
            {
                return string.Empty;
            }

            bool connection = false;

            try
            {
                string query = @"SELECT asset_type 
                         FROM asset_types 
                         WHERE id IN @AssetTypeIds
                         AND org_id = @OrganisationId
                         AND status = @Status";

                // Organisation id is bound as a string; MySQL converts it when comparing with
                // org_id.
                var parms = new { AssetTypeIds = assetTypeIds, OrganisationId = organisationId.ToString(), Status = RecordStatus.Active };

                connection = OpenConnection();

                IEnumerable<string> assetTypeNames = _conn.Query<string>(query, parms);

                // Names are returned as one comma-separated string, e.g. "Pump, Valve", and as ""
                // when nothing matches.
                return string.Join(", ", assetTypeNames);
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// Only the id column is selected, so every other property of the returned TaskCategoryDBO
        /// keeps its default value.
        /// </summary>
        public TaskCategoryDBO TaskCategoryByName(int orgId, string name)
        {
            bool connection = false;

            try
            {
                var builder = new StringBuilder(@"SELECT 
                                                            tc.id as Id
                                                          FROM task_categories as tc 
                                                          WHERE tc.organisation_id = @OrgId AND
                                                                tc.name = @Name AND 
                                                                tc.status = @Status");
                var parms = new { OrgId = orgId, Name = name, Status = RecordStatus.Active };

                connection = OpenConnection();

                // Returns null when no active category has this exact name; if several match, the
                // first one returned is used.
                return _conn.Query<TaskCategoryDBO>(builder.ToString(), parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// As with TaskCategoryByName, only Id is filled in. The result is null when the
        /// organisation has no active status of that name, and the first row returned when several
        /// statuses share it.
        /// </summary>
        public TaskStatusDBO GetTaskStatusByName(int orgId, string name)
        {
            bool connection = false;

            try
            {
                var builder = new StringBuilder(@"SELECT 
                                                            ts.id as Id
                                                          FROM task_statuses as ts 
                                                          WHERE ts.organisation_id = @OrgId AND
                                                                ts.name = @Name AND 
                                                                ts.status = @Status");
                var parms = new { OrgId = orgId, Name = name, Status = RecordStatus.Active };

                connection = OpenConnection();

                return _conn.Query<TaskStatusDBO>(builder.ToString(), parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// Only the tasks rows change here; their assets, assignees, history and reminders are
        /// marked inactive by SoftDeleteReferencesByTaskId. The organisation filter means ids from
        /// another organisation are not touched and do not count towards the result.
        /// </summary>
        public async Task<bool> SoftDeleteTasksById(int orgId, List<int> taskIds)
        {
            bool isOpened = false;
            try
            {
                string query = @"UPDATE tasks SET status = @InactiveStatus WHERE organisation_id = @OrgId AND id IN @TaskIds";
                var parms = new { InactiveStatus = RecordStatus.Inactive, OrgId = orgId, TaskIds = taskIds };
                var rowsAffected = await _conn.ExecuteAsync(query, parms);
                // Returns true when at least one row changed.
                return rowsAffected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only the category row is marked inactive. Its tasks can be listed with
        /// GetAllTasksByCategoryId, and its asset-type and site mappings are marked inactive by
        /// SoftDeleteCategoryReferences.
        /// </summary>
        public async Task<bool> SoftDeleteTaskCategoriesById(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                string query = @"UPDATE task_categories 
                         SET status = @InactiveStatus
                         WHERE id = @CategoryId AND organisation_id = @OrgId";
                var parms = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    CategoryId = categoryId,
                    OrgId = orgId
                };
                isOpened = OpenConnection();

                var rowsAffected = await _conn.ExecuteAsync(query, parms);
                // Returns false when the id matched nothing in this organisation.
                return rowsAffected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only active tasks are returned, so tasks already soft-deleted are left out of any
        /// follow-up reference cleanup.
        /// </summary>
        public async Task<List<int>> GetAllTasksByCategoryId(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id 
                         FROM tasks 
                         WHERE organisation_id = @OrgId 
                         AND category_id = @CategoryId 
                         AND status = @Status";
                var parms = new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();

                var results = await _conn.QueryAsync<int>(query, parms);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks inactive the assets, assignees, history entries and reminders of the given tasks.
        /// The tasks rows themselves are left to SoftDeleteTasksById.
        /// </summary>
        public async Task SoftDeleteReferencesByTaskId(int orgId, List<int> taskIds)
        {
            // Returns early on a null or empty list, so no UPDATE runs with an empty IN @TaskIds.
            if (taskIds?.Count == 0 || taskIds == null)
            {
                return;
            }

            bool isOpened = false;
            try
            { 
                // One parameter object serves all four statements, and each statement picks its
                // rows by task id alone.
                var parms = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    OrgId = orgId,
                    TaskIds = taskIds
                };

                string queryTaskAssets = @"UPDATE task_assets SET status = @InactiveStatus WHERE task_id IN @TaskIds";

                string queryTaskAssignees = @"UPDATE task_assignees SET status = @InactiveStatus WHERE task_id IN @TaskIds";

                // task_history links to tasks through entity_id, not task_id.
                string queryTaskHistory = @"UPDATE task_history SET status = @InactiveStatus WHERE entity_id IN @TaskIds";

                string queryTaskReminders = @"UPDATE task_reminders SET status = @InactiveStatus WHERE task_id IN @TaskIds";

                // These four updates run one at a time with no transaction, so a failure partway
                // leaves the earlier tables already marked inactive.
                await _conn.ExecuteAsync(queryTaskAssets, parms);
                await _conn.ExecuteAsync(queryTaskAssignees, parms);
                await _conn.ExecuteAsync(queryTaskHistory, parms);
                await _conn.ExecuteAsync(queryTaskReminders, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks inactive the category's asset-type links and its Tasks site mappings; the category
        /// row itself is left to SoftDeleteTaskCategoriesById.
        /// </summary>
        public async Task SoftDeleteCategoryReferences(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                // This update is not limited by organisation; the category id alone picks the
                // rows.
                string deleteTaskCategoryAssetType = @"UPDATE task_category_asset_type SET status = @InactiveStatus WHERE task_category_id = @CategoryId";

                // UpdatedOn is computed once, so every site mapping changed by this call gets the
                // same timestamp. ModuleName selects the Tasks module id by name, so site mappings
                // of other modules that happen to share the category id value are not changed.
                var parms = new
                {
                    InactiveStatus = RecordStatus.Inactive,
                    OrgId = orgId,
                    CategoryId = categoryId,
                    UpdatedOn = DateTime.UtcNow,
                    ModuleName = "Tasks"
                };

                await _conn.ExecuteAsync(deleteTaskCategoryAssetType, parms);

                // Marks the category's site mappings inactive for the Tasks module, including any
                // all-sites (-1) mapping.
                await _conn.ExecuteAsync(@"UPDATE site_module_association
                                  SET status = @InactiveStatus,
                                      updated_on = @UpdatedOn
                                  WHERE module_type_id = @CategoryId
                                    AND module_id = (SELECT id FROM mimeto_modules 
                                        WHERE name = @ModuleName LIMIT 1)", parms);

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Null comes back when the category is missing, inactive or belongs to another
        /// organisation, and also when its short_code column is null; the result does not tell
        /// these cases apart.
        /// </summary>
        public async Task<string> GetTaskCategoryShortCodeById(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT short_code 
                         FROM task_categories 
                         WHERE id = @CategoryId 
                         AND organisation_id = @OrganisationId 
                         AND status = @Status";
                isOpened = OpenConnection();
                var parms = new { CategoryId = categoryId, OrganisationId = orgId, Status = RecordStatus.Active };

                return await _conn.QueryFirstOrDefaultAsync<string>(query, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        public async Task<List<string>> GetExistingTaskUids(int orgId)
        {
            bool isOpened = false;
            try
            {
                // All uids are returned whatever their status, so soft-deleted tasks still count
                // as taken.
                string query = @"SELECT task_uid FROM tasks WHERE organisation_id = @OrgId";
                isOpened = OpenConnection();
                var parms = new { OrgId = orgId };

                var results = await _conn.QueryAsync<string>(query, parms);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only active categories are returned, with just id, name and short_code selected and no
        /// ORDER BY, so their order is whatever the database returns.
        /// </summary>
        public async Task<List<TaskCategoryDBO>> GetTaskCategoriesByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id, name, short_code 
                         FROM task_categories 
                         WHERE organisation_id = @OrgId 
                         AND status = @Status";
                isOpened = OpenConnection();
                var parms = new { OrgId = orgId, Status = RecordStatus.Active };

                var results = await _conn.QueryAsync<TaskCategoryDBO>(query, parms);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task UpdateTaskCategoryShortCode(int categoryId, string shortCode, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                // Only the category id filters this update, so the caller must make sure it
                // belongs to the right organisation.
                string query = @"UPDATE task_categories 
                         SET short_code = @ShortCode, 
                             modified_on = @ModifiedOn, 
                             modified_by = @ModifiedBy 
                         WHERE id = @Id";
                isOpened = OpenConnection();
                // ModifiedOn is stamped here with DateTime.UtcNow rather than taken from the
                // caller.
                var parms = new
                {
                    Id = categoryId,
                    ShortCode = shortCode,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                };

                await _conn.ExecuteAsync(query, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// assigned_on is filled only when the status being inserted has the past tense name
        /// 'Assigned': then it equals CreatedOn, and otherwise it is NULL. CreatedSource is stored
        /// as text through ToString. The returned id comes from LAST_INSERT_ID in the same command.
        /// </summary>
        public int CreateIncidentTask(IncidentTasksDBO task, MySqlTransaction transaction)
        {
            bool connection = false;
            try
            {
                string query = @"INSERT INTO tasks (task_uid,organisation_id, site_id, due_date, priority, task_title, task_description, task_status, created_by, modified_by, created_on, modified_on, status, category_id, created_source, mimeto_module_id, assigned_on)
                               VALUES (@TaskUid,@OrganisationId, @SiteId, @DueDate, @Priority, @TaskTitle, @TaskDescription, @TaskStatus, @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn, @Status, @TaskCategoryId, @CreatedSource, @MimetoModuleId,
                               CASE WHEN (SELECT ts.past_tense_name FROM task_statuses ts WHERE ts.id = @TaskStatus LIMIT 1) = 'Assigned' THEN @CreatedOn ELSE NULL END);
                               SELECT LAST_INSERT_ID();";

                var parms = new
                {
                    TaskUid = task.TaskUid,
                    OrganisationId = task.OrganisationId,
                    SiteId = task.SiteId,
                    DueDate = task.DueDate,
                    Priority = task.Priority,
                    TaskTitle = task.TaskTitle,
                    TaskDescription = task.TaskDescription,
                    TaskStatus = task.TaskStatus,
                    CreatedBy = task.CreatedBy,
                    ModifiedBy = task.ModifiedBy,
                    CreatedOn = task.CreatedOn,
                    ModifiedOn = task.ModifiedOn,
                    Status = task.Status,
                    TaskCategoryId = task.TaskCategoryId,
                    CreatedSource = task.CreatedSource.ToString(),
                    MimetoModuleId = task.MimetoModuleId
                };

                connection = OpenConnection();

                // Passing the transaction lets the assignee and ticket-link inserts commit or roll
                // back together with the task row.
                return _conn.ExecuteScalar<int>(query, parms, transaction);
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// task.Id must already hold the id that CreateIncidentTask returned, because it becomes
        /// task_id. Organisation, audit fields and status are copied from the task, so the assignee
        /// row matches it. Each call adds one assignee row, for userId.
        /// </summary>
        public void InsertIntoTaskIncidentAssignees(IncidentTasksDBO task, int userId, MySqlTransaction transaction)
        {
            bool connection = false;
            try
            {
                const string insertAssigneeSql =
                    @"INSERT INTO task_assignees(organisation_id, task_id, user_id, created_by, created_on, modified_by, modified_on, status)
                                VALUES(@OrganisationId, @TaskId, @UserId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                                SELECT LAST_INSERT_ID();";
                var assigneeParameters = new
                {
                    task.OrganisationId,
                    TaskId = task.Id,
                    task.CreatedBy,
                    task.CreatedOn,
                    task.ModifiedBy,
                    task.ModifiedOn,
                    task.Status,
                    UserId = userId
                };
                connection = OpenConnection();

                _conn.ExecuteScalar<int>(insertAssigneeSql, assigneeParameters, transaction);
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// Each short code is a separate scalar subquery in a single row, so any one of them is
        /// null on its own when its row is missing while the others still come back. The site code
        /// is matched within the task's organisation, while the organisation and category codes are
        /// looked up by id alone.
        /// </summary>
        public TaskShortCodesDTO GetTaskShortCodes(TasksDBO task)
        {
            bool connection = false;
            try
            {
                string query = @"SELECT
                                (SELECT short_code FROM organisations WHERE id = @OrganisationId ) AS OrganisationShortCode,
                                (SELECT short_code FROM task_categories WHERE id = @TaskCategory ) AS TaskCategoryShortCode,
                                (SELECT short_code FROM incident_locations WHERE organisation_id = @OrganisationId AND id = @siteId) AS SiteShortCode;";

                var parms = new
                {
                    OrganisationId = task.OrganisationId,
                    SiteId = task.SiteId,
                    TaskCategory = task.TaskCategoryId
                };

                connection = OpenConnection();

                return _conn.Query<TaskShortCodesDTO>(query, parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// Builds one SQL string in stages and runs it once. The stages are active categories of
        /// the organisation, then either the site filter or the user-access clauses, then source,
        /// search, GROUP BY, ORDER BY and optional paging.
        /// </summary>
        public List<GetAllTaskCategoryDTO> GetAllTaskCategoriesForDropdown(int orgId, TaskCategoryFilter taskCategoryFilter, out int recordCount)
        {
            bool connection = false;
            try
            {
                // Set before anything else, so every return path meets C#'s rule that an out
                // parameter is assigned before the method returns.
                recordCount = 0;

                StringBuilder taskQuery = new StringBuilder();
                // SQL_CALC_FOUND_ROWS is added only when paging, so the FOUND_ROWS() select
                // appended later reports the total without LIMIT. These three paging checks must
                // stay identical, or QueryMultiple reads a result set that is not there.
                if (taskCategoryFilter.PageNumber > 0 || taskCategoryFilter.PageLimit > 0)
                {
                    taskQuery.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    taskQuery.Append("SELECT ");
                }

                taskQuery.Append(@"ts.id as Id,
                    ts.name as Name,
                    ts.created_on as CreatedOn
                    FROM task_categories AS ts ");

                taskQuery.Append(@" WHERE ts.organisation_id = @OrgId 
                        AND ts.status = @Status ");

                  // Only used when no user id is given; a user id switches to the per-user access
                  // clauses below instead. A category matches if it has an active mapping to site
                  // -1 or mappings covering every distinct requested site. With sites {3, 5, 5}
                  // the count is 2, so both 3 and 5 must be mapped.
                  if (taskCategoryFilter.SiteId != null && taskCategoryFilter.SiteId.Any()
                    && (taskCategoryFilter.UserId == null || taskCategoryFilter.UserId <= 0))
                {
                    // Duplicates are dropped here so the HAVING count matches the number of
                    // distinct sites that Dapper expands into the IN list.
                    int distinctSiteCount = taskCategoryFilter.SiteId
                        .Distinct()
                        .Count();

                    // The site count is written into the text with string.Format because HAVING
                    // compares it as a literal; as an int it can only add digits. The site ids
                    // themselves stay bound through @SiteId, which Dapper expands into one
                    // parameter per list element.
                    taskQuery.Append(string.Format(@"
                                AND EXISTS (
                                    SELECT 1
                                    FROM site_module_association sma
                                    WHERE sma.module_type_id = ts.id
                                        AND sma.module_id = (
                                            SELECT id
                                            FROM mimeto_modules
                                            WHERE name = @TasksModuleName
                                            LIMIT 1
                                        )
                                        AND sma.status = @Status
                                    GROUP BY sma.module_type_id
                                    HAVING
                                        MAX(CASE WHEN sma.site_id = -1 THEN 1 ELSE 0 END) = 1
                                        OR COUNT(
                                            DISTINCT CASE
                                                WHEN sma.site_id IN @SiteId
                                                THEN sma.site_id
                                            END
                                        ) = {0}
                                )", distinctSiteCount));
                }

                if (taskCategoryFilter.UserId != null && taskCategoryFilter.UserId > 0)
                {
                    // The helper receives SQL fragments rather than values: the category id
                    // column, a subquery that finds the Tasks module id, and the names @Status and
                    // @OrgId. All of these parameters are bound in parms below.
                    taskQuery.Append(
                        UserAccessSqlHelper.BuildSiteAssociationExistsClause(
                            "ts.id",
                            "(SELECT id FROM mimeto_modules WHERE name = @TasksModuleName LIMIT 1)",
                            "@Status",
                            "@OrgId"
                        )
                    );

                    // The module-type access clause gets the same four fragments, so the Tasks
                    // module id, @Status and @OrgId mean the same thing in both helper clauses.
                    taskQuery.Append(
                        UserAccessSqlHelper.BuildModuleTypeAccessClause(
                            "ts.id",
                            "(SELECT id FROM mimeto_modules WHERE name = @TasksModuleName LIMIT 1)",
                            "@Status",
                            "@OrgId"
                        )
                    );
                }

                // Source is bound even when null, but the clause is added only when it has a
                // value, so a null Source lists categories from any source.
                if (taskCategoryFilter.Source.HasValue)
                {
                    if (taskCategoryFilter.Source.HasValue)
                        taskQuery.Append(" AND ts.created_source = @Source ");
                }

                if (!string.IsNullOrWhiteSpace(taskCategoryFilter.SearchTerm))
                {
                    string nameSearch = "ts.name LIKE @SearchTerm";
                    // Search also matches the creation date as formatted text, e.g. "05-Mar-2024
                    // 02:15:00 PM", so typing part of a displayed date finds the row.
                    string createdOnSearch = "OR date_format(ts.created_on,'%d-%b-%Y %r') LIKE @SearchTerm";
                    // Both search conditions sit inside one pair of parentheses, so the OR cannot
                    // escape the organisation, status and other AND filters before it.
                    taskQuery.Append(" AND (" + nameSearch + " " + createdOnSearch + ")");
                }

                // Rows are grouped by category id, so joins added by the access helper clauses
                // cannot return the same category twice.
                taskQuery.Append(@" GROUP BY ts.id ");

                if (taskCategoryFilter.SortingColumn != null && taskCategoryFilter.SortingOrder != null && taskCategoryFilter.SortingOrder.Count > 0)
                {
                    for (int index = 0; index < taskCategoryFilter.SortingOrder.Count; index++)
                    {
                        string sortColumn = taskCategoryFilter.SortingColumn[index].ToString();
                        string sortOrder = taskCategoryFilter.SortingOrder[index].ToString();
                        // Any value other than DESC, in any letter case, becomes ASC, so only
                        // these two keywords reach the SQL text.
                        sortOrder = string.Equals(sortOrder, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                        // The column name is concatenated into ORDER BY and not bound as a
                        // parameter, so it must come from the mapping method rather than raw
                        // input. Columns are paired with orders by index, so SortingColumn needs
                        // at least as many entries as SortingOrder.
                        string columnName = ReturnTaskCategoryDBColumnName(sortColumn);
                        if (index == 0)
                        {
                            // The first pair opens ORDER BY and later pairs follow with commas.
                            // Two pairs with orders DESC and asc give " ORDER BY <first column>
                            // DESC , <second column> ASC".
                            taskQuery.Append(" ORDER BY " + columnName + " " + sortOrder);
                        }
                        else
                        {
                            taskQuery.Append(" , " + columnName + " " + sortOrder);
                        }
                    }
                }
                else
                {
                    // With no sort given, categories are listed by name, A to Z.
                    taskQuery.Append(" ORDER BY ts.name ASC");
                }

                // Paging starts when either value is above 0. With PageNumber 5 and PageLimit 0,
                // LIMIT 5,0 returns no rows, though the count still reports all matches.
                if (taskCategoryFilter.PageNumber > 0 || taskCategoryFilter.PageLimit > 0)
                {
                    // MySQL reads LIMIT a,b as offset a and row count b, so PageNumber is passed
                    // straight through as the row offset. PageNumber 20 with PageLimit 10 returns
                    // rows 21 to 30.
                    taskQuery.Append(" LIMIT @PageNumber,@PageLimit;");
                    // This must run in the same batch on the same connection as the SELECT above,
                    // because FOUND_ROWS() reports the count from the previous statement.
                    taskQuery.Append(" SELECT FOUND_ROWS();");
                }

                connection = OpenConnection();

                // SearchTerm becomes "%term%", or "%%" when no search is given; @SearchTerm is
                // referenced only when the search clause was added.
                var parms = new
                {
                    OrgId = orgId,
                    PageNumber = taskCategoryFilter.PageNumber,
                    PageLimit = taskCategoryFilter.PageLimit,
                    Status = RecordStatus.Active,
                    SiteId = taskCategoryFilter.SiteId,
                    UserId = taskCategoryFilter.UserId,
                    TasksModuleName = "Tasks",
                    Source = taskCategoryFilter.Source,
                    SearchTerm = "%" + taskCategoryFilter.SearchTerm + "%"
                };

                if (taskCategoryFilter.PageNumber > 0 || taskCategoryFilter.PageLimit > 0)
                {
                    // The first result set holds the page rows and the second the total count.
                    // recordCount stays 0 when the query is not paged.
                    using (var multi = _conn.QueryMultiple(taskQuery.ToString(), parms))
                    {
                        // Reads must follow the statement order: page rows first, then the
                        // FOUND_ROWS value, which Single requires to be exactly one row.
                        List<GetAllTaskCategoryDTO> tasks = multi.Read<GetAllTaskCategoryDTO>().ToList();
                        recordCount = multi.Read<int>().Single();
                        return tasks;
                    }
                }

                // When unpaged, the text has one SELECT and no FOUND_ROWS, so a plain Query
                // returns every matching category.
                return _conn.Query<GetAllTaskCategoryDTO>(taskQuery.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// Writes the link that GetAssociatedTaskIdsByEntityId later finds by entity id and module
        /// id, as long as the task itself is active. The link is always created active, and using
        /// the caller's transaction ties it to the task insert.
        /// </summary>
        public void InsertIntoTicketTasks(int ticketId,string ticketUid, int taskId, int assignedBy, int mimetoModuleId, MySqlTransaction transaction)
        {
            bool connection = false;
            try
            {
                string query = @"INSERT INTO entity_tasks 
                         (task_id, mimeto_module_id, entity_id, entity_uid, status, assigned_by)
                         VALUES 
                         (@TaskId, @MimetoModuleId, @EntityId, @EntityUid, @Status, @AssignedBy);";
                var parms = new { TaskId = taskId, MimetoModuleId = mimetoModuleId, EntityId = ticketId,EntityUid=ticketUid, Status = RecordStatus.Active, AssignedBy = assignedBy };
                connection = OpenConnection();
                _conn.Execute(query, parms, transaction);
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// Returns null when no active category of the organisation has this name, and the first id
        /// the query returns when several do. Parameters are passed as a dictionary whose keys
        /// carry the @ prefix.
        /// </summary>
        public int? GetTaskCategoryIdByName(int organisationId, string categoryName)
        {
            string query = @"SELECT id FROM task_categories
                     WHERE organisation_id = @OrganisationId AND name = @CategoryName 
                     AND status = @Status";

            var parms = new Dictionary<string, object>
            {
                {"@OrganisationId",organisationId},
                {"@CategoryName",categoryName},
                {"@Status",RecordStatus.Active}
            };

            return _conn.QueryFirstOrDefault<int?>(
                query,
                parms
            );
        }

        /// <summary>
        /// Unlike GetTaskCategoryIdByName, the name comparison lowers both sides, so "pumps" finds
        /// "Pumps". The category must also have an active Tasks site mapping to the given site or
        /// to -1, which stands for every site.
        /// </summary>
        public TaskCategoryDBO GetTaskCategoryByNameForSite(
        int organisationId,
        string categoryName,
        int siteId)
        {
            bool connection = false;

            try
            {
                const string query = @"
                    SELECT
                        tc.id AS Id,
                        tc.organisation_id AS OrganisationId,
                        tc.name AS Name,
                        tc.short_code AS ShortCode
                    FROM task_categories tc
                    WHERE tc.organisation_id = @OrganisationId
                      AND LOWER(tc.name) = LOWER(@CategoryName)
                      AND tc.status = @Status
                      AND EXISTS (
                          SELECT 1
                          FROM site_module_association sma
                          WHERE sma.module_type_id = tc.id
                            AND sma.module_id = (
                                SELECT id
                                FROM mimeto_modules
                                WHERE name = @ModuleName
                                LIMIT 1
                            )
                            AND sma.status = @Status
                            AND (sma.site_id = -1 OR sma.site_id = @SiteId)
                      )
                    LIMIT 2;";

                var parms = new
                {
                    OrganisationId = organisationId,
                    CategoryName = categoryName,
                    SiteId = siteId,
                    ModuleName = "Tasks",
                    Status = RecordStatus.Active
                };

                connection = OpenConnection();

                var results = _conn.Query<TaskCategoryDBO>(query, parms).ToList();

                // LIMIT 2 is enough to tell one match from several. Returning null when there are
                // two or more makes an ambiguous name count as no match instead of picking one at
                // random.
                return results.Count == 1
                    ? results.First()
                    : null;
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        public int InsertTaskCategoryLocationMapping(
        TaskCategoryLocationDBO mapping, MySqlTransaction transaction)
        {
            // Status is cast to int before binding, so the mapping row stores the numeric value. A
            // LocationId of -1 makes the category count for every site in the site checks of
            // GetTaskCategoryByNameForSite and of the dropdown list.
            var parms = new
            {
                TaskCategoryId = mapping.TaskCategoryId,
                LocationId = mapping.LocationId,
                CreatedOn = mapping.CreatedOn,
                Status = (int)mapping.Status,
                ModuleName = "Tasks"
            };
            bool connection = false;
            try
            {
                connection = OpenConnection();
                // Organisation id comes from the category row, so nothing is inserted and 0 is
                // returned when the category id does not exist.
                return _conn.Execute(@"INSERT INTO site_module_association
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
                                parms, transaction);
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// The one Status value is compared with both status and is_active, so a site is returned
        /// only when both columns hold RecordStatus.Active's value. There is no ORDER BY, so the
        /// ids come in whatever order the database returns.
        /// </summary>
        public List<int> GetActiveSitesByOrganisationId(int organisationId)
        {
            string query = @"SELECT id FROM incident_locations 
                      WHERE organisation_id = @OrganisationId AND status = @Status AND is_active = @Status";

            var parms = new Dictionary<string, object>
            {
                { "@OrganisationId", organisationId },
                { "@Status", RecordStatus.Active }
            };

            return _conn.Query<int>(
                query,
                parms
            ).ToList();
        }
    }

}
