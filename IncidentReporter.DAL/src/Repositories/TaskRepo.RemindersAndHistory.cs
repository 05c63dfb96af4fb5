using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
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
        /// Marks a specific task category as inactive by updating its status and modification timestamp.
        /// </summary>
        /// <param name="categoryId">
        /// Unique identifier of the task category to be deactivated.
        /// </param>
        /// <param name="orgId">
        /// Organisation identifier to ensure the category belongs to the correct organisation.
        /// </param>
        /// <returns>
        /// The number of rows affected by the update query.
        /// Returns 1 if the category was successfully deactivated, otherwise 0.
        /// </returns>
        public async Task<int> DeleteTaskCategory(int categoryId, int orgId)
        {
            // The row is only marked inactive, not removed. An id that belongs to a different
            // organisation matches nothing and returns 0.
            try
            {
                // SQL query to set the status to inactive and update the modified date
                var query = @"UPDATE task_categories ts SET ts.status = @Status, ts.modified_on = @ModifiedOn  
                   WHERE id = @Id AND organisation_id = @OrgId";

                // Executing the query with required parameters
                var result = await _conn.ExecuteAsync(query, new
                {
                    Id = categoryId,                            // Task category ID
                    ModifiedOn = DateTime.UtcNow,               // Current UTC timestamp
                    OrgId = orgId,                              // Organisation ID
                    Status = RecordStatus.Inactive              // Set status to inactive
                });

                // Returns 1 if the category was successfully updated
                return result;
            }
            #region Exception Handling
            catch (Exception ex)
            {
                // Rethrowing with "throw ex" resets the stack trace to this line.
                throw ex; // Propagate the exception to the caller
            }
            #endregion
        }

        /// <summary>
        /// Retrieves all active checklist IDs associated with a specific task category.
        /// </summary>
        /// <param name="categoryId">
        /// Unique identifier of the task category whose checklist IDs are to be retrieved.
        /// </param>
        /// <returns>
        /// A list of integer checklist IDs associated with the specified task category.
        /// </returns>
        public List<int> GetTaskChecklistIds(int categoryId)
        {
            try
            {
                // SQL query to fetch checklist IDs based on category_id and active status
                var query = @"SELECT id FROM task_checklists WHERE category_id = @CategoryId AND status = 1";

                // Executing the query with dynamic parameter binding
                var checklistIds = _conn.Query<int>(query, new { CategoryId = categoryId }).ToList();

                // Returning the list of active checklist IDs
                return checklistIds;
            }
            #region Exception Handling
            catch (Exception ex)
            {
                throw ex; // Propagate the exception to the caller
            }
            #endregion
        }

        /// <summary>
        /// Retrieves all active checklist records from the <c>task_checklists</c> table
        /// for the specified list of task category IDs.
        /// </summary>
        /// <param name="categoryIds">
        /// A list of task category IDs whose checklists are to be retrieved.
        /// </param>
        /// <returns>
        /// A list of <see cref="TaskCategoryChecklistDTO"/> objects representing
        /// all active checklist items for the given categories.
        /// </returns>
        public List<TaskCategoryChecklistDTO> GetChecklistsByCategoryIds(List<int> categoryIds)
        {
            // CloseConnection receives whether this method opened the connection, so a connection
            // that was already open stays open for the caller.
            bool isOpened = false;
            try
            {
                // If no category IDs are provided, return an empty list
                if (categoryIds == null || categoryIds.Count == 0)
                {
                    return new List<TaskCategoryChecklistDTO>();
                }

                var query = @" SELECT 
                                id AS ChecklistId,
                                category_id AS CategoryId,
                                question AS Question,
                                IFNULL(question_type, 'FREETEXT') AS QuestionType,
                                IFNULL(is_mandatory, 0) AS IsMandatory,
                                IFNULL(multi_select, 0) AS MultiSelect
                            FROM task_checklists
                            WHERE category_id IN @CategoryIds
                              AND status = @Status
                            ORDER BY category_id, display_order";

                var parameters = new
                {
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Execute the query using Dapper and return the results as a list
                return _conn.Query<TaskCategoryChecklistDTO>(query, parameters).ToList();
            }
            finally
            {
                // Ensure the database connection is closed after execution
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Retrieves a paginated list of task categories for a specific organisation,
        /// applying filters based on site mapping and search terms.
        /// </summary>
        /// <param name="orgId">Organisation identifier used to fetch only that organisation’s task categories.</param>
        /// <param name="taskCategoryFilter">Filter object containing UserId, PageNumber, PageLimit, and SiteId for contextual filtering and pagination.</param>
        /// <param name="recordCount">
        /// Output parameter that returns the total number of task categories found for the given filter criteria.
        /// </param>
        /// <returns>
        /// A list of <see cref="GetAllTaskCategoryDTO"/> objects representing the requested page of task category data.
        /// </returns>
        public List<GetAllTaskCategoryDTO> GetAllTaskCategories(int orgId, TaskCategoryFilter taskCategoryFilter, out int recordCount)
        {
            bool isOpened = false;
            try
            {
                recordCount = 0;

                #region SQL Query
                StringBuilder query = new StringBuilder();
                // SQL_CALC_FOUND_ROWS is added only when paging is requested, because only then is
                // a trailing SELECT FOUND_ROWS() appended and read as a second result set. Both
                // conditions use the same test, so they must change together or the count read
                // will fail.
                if (taskCategoryFilter.PageNumber > 0 || taskCategoryFilter.PageLimit > 0)
                {
                    query.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append("SELECT ");
                }

                query.Append(@"ts.id as Id,
                            ts.name as Name,
                            ts.created_on as CreatedOn 
                            FROM task_categories AS ts ");

                // The site join and its WHERE filter depend on the same SiteId test. The later
                // clause refers to the sma alias, which exists only when this join was added.
                if (taskCategoryFilter.SiteId != null && taskCategoryFilter.SiteId.Any())
                {
                    query.Append(@" INNER JOIN site_module_association AS sma 
                                        ON sma.module_type_id = ts.id
                                        AND sma.status = @Status
                                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                                            WHERE name = @TasksModuleName LIMIT 1) ");
                }

                // Categories created from the 'System' source are never listed.
                query.Append(@" WHERE ts.organisation_id = @OrgId 
                                AND ts.status = @Status 
                                AND ts.created_source != 'System' ");

                if (taskCategoryFilter.SiteId != null && taskCategoryFilter.SiteId.Any())
                {
                    // A site_id of -1 matches categories linked to the module for every site, so
                    // they appear whatever sites are requested.
                    query.Append(" AND (sma.site_id IN @SiteId OR sma.site_id = -1) AND sma.status = @Status ");
                }

                // The access clauses are added only for a positive UserId. A null or zero UserId
                // lists every active category in the organisation, with no per-user restriction.
                if (taskCategoryFilter.UserId != null && taskCategoryFilter.UserId > 0)
                {
                    query.Append(UserAccessSqlHelper.BuildSiteAssociationExistsClause("ts.id", "(SELECT id FROM mimeto_modules WHERE name = @TasksModuleName LIMIT 1)", "@Status", "@OrgId"));
                    query.Append(UserAccessSqlHelper.BuildModuleTypeAccessClause("ts.id", "(SELECT id FROM mimeto_modules WHERE name = @TasksModuleName LIMIT 1)", "@Status", "@OrgId"));
                }

                if (!string.IsNullOrWhiteSpace(taskCategoryFilter.SearchTerm))
                {
                    string nameSearch = string.Empty;
                    string createdOnSearch = string.Empty;
                    string wholeQuery = string.Empty;
                    // This begins with "and" because the WHERE clause above is always present. It
                    // relies on that clause never being made conditional.
                    query.Append(" and ");
                    nameSearch = "ts.name LIKE CONCAT('%', @SearchTerm, '%')";
                    // Searching also matches the creation date as formatted for display, for
                    // example "05-Mar-2024 02:15:00 PM". A search term for a month or year can
                    // therefore match categories whose names don't contain it.
                    createdOnSearch = "OR date_format(ts.created_on,'%d-%b-%Y %r') LIKE CONCAT('%', @SearchTerm, '%')";
                    wholeQuery = "(" + nameSearch + " " + createdOnSearch + ")";
                    query.Append(wholeQuery);
                }

                // group them by unique id 
                query.Append(" group by ts.id ");


                // Only SortingOrder is checked for length, and the loop indexes SortingColumn with
                // the same index. If SortingColumn has fewer entries than SortingOrder, this
                // throws an out-of-range exception.
                if (taskCategoryFilter.SortingColumn != null && taskCategoryFilter.SortingOrder != null && taskCategoryFilter.SortingOrder.Count > 0)
                {
                    string firstQuery = string.Empty;
                    string secondQuery = string.Empty;
                    string overAllApppendQuery = string.Empty;


                    for (int i = 0; i < taskCategoryFilter.SortingOrder.Count; i++)
                    {
                        firstQuery = taskCategoryFilter.SortingColumn[i].ToString();//sort key
                        // Any direction other than "desc", ignoring case and surrounding spaces,
                        // becomes "asc". Only these two fixed words ever reach the SQL text.
                        secondQuery = string.Equals(taskCategoryFilter.SortingOrder[i].ToString().Trim(), "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";//asc desc
                        // The client's sort key is mapped to a fixed column name instead of being
                        // appended as given. An unknown key maps to an empty string, which leaves
                        // only the direction word in the ORDER BY.
                        overAllApppendQuery = ReturnTaskCategoryDBColumnName(firstQuery) + " " + secondQuery;
                        if (i == 0)
                        {
                            query.Append(" order by " + overAllApppendQuery);
                        }
                        else
                        {
                            query.Append(" , " + overAllApppendQuery);
                        }

                    }
                }
                else
                {
                    query.Append(" order by ts.name asc");
                }

                // LIMIT takes an offset and a row count, so PageNumber is passed straight through
                // as the row offset, not as a page index. For example, PageNumber 20 with
                // PageLimit 10 returns rows 21 to 30. A caller that sends page 3 gets rows
                // starting at offset 3.
                if (taskCategoryFilter.PageNumber > 0 || taskCategoryFilter.PageLimit > 0)
                {
                    // now finally appending paging
                    query.Append(" LIMIT @PageNumber,@PageLimit;");

                    // Returns total number in the whole table
                    query.Append(" SELECT FOUND_ROWS();");
                }

                #endregion

                isOpened = OpenConnection();
                // The module name "Tasks" is used to find the module id in mimeto_modules, both for
                // the site join and for the access clauses.
                var filterParams = new
                {
                    OrgId = orgId,
                    UserId = taskCategoryFilter.UserId,
                    PageNumber = taskCategoryFilter.PageNumber,
                    PageLimit = taskCategoryFilter.PageLimit,
                    Status = RecordStatus.Active,
                    SiteId = taskCategoryFilter.SiteId,
                    TasksModuleName = "Tasks",
                    SearchTerm = taskCategoryFilter.SearchTerm
                };

                // This branch is taken when either PageNumber or PageLimit is above zero. With
                // PageLimit 0 and PageNumber above zero, LIMIT n,0 returns an empty page while the
                // count still reflects every match.
                if (taskCategoryFilter.PageNumber > 0 || taskCategoryFilter.PageLimit > 0)
                {
                    // Execute database operation to fetch paginated task category records, including total record count.
                    var gridReader = _conn.QueryMultiple(query.ToString(), filterParams);

                    // Read the first part of the result — the list of task categories for the requested page
                    var taskCategory = gridReader.Read<GetAllTaskCategoryDTO>().ToList();

                    // Read the second part of the result — the total count of all matching task categories
                    recordCount = gridReader.Read<int>().Single();

                    // Return the paginated list of task categories
                    return taskCategory;
                }
                else
                {
                    // Without paging no count query is issued, so recordCount stays 0 even when
                    // rows are returned. Callers cannot use it as a total in this mode.
                    recordCount = 0;
                    // return the relevant fields in the table
                    return _conn.Query<GetAllTaskCategoryDTO>(query.ToString(), filterParams).ToList();
                }
            }
            finally
            {
                // Always close the DB connection after fetching
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the corresponding database column name for a given sort field string.
        /// </summary>
        /// <param name="sortColumn">The sort key provided by the client.</param>
        /// <returns>The matching database column name, or an empty string if not found.</returns>
        private string ReturnTaskCategoryDBColumnName(string sortColumn)
        {
            // Only "Name" and "CreatedOn" are recognised, and the match is case-sensitive.
            // Everything else returns the empty string.
            string columnName = string.Empty;

            if (sortColumn == "Name")
            {
                columnName = "ts.name";
            }


            if (sortColumn == "CreatedOn")
            {
                columnName = "ts.created_on";
            }
            return columnName;
        }

        /// <summary>
        /// Inserts task reminder status record into task_reminder_status table.
        /// </summary>
        /// <param name="taskReminderStatus">The task reminder status to insert.</param>
        /// <returns></returns>
        public async Task InsertTaskReminderStatus(TaskReminderStatusDBO taskReminderStatus)
        {

            // This method neither opens nor closes the connection, so the caller must have _conn
            // in a usable state.
            var query = @"INSERT INTO task_reminder_status(organisation_id, task_reminder_id, task_id, user_id, reminder_status, triggered_on, task_reminder_date, created_on, modified_on) 
                   VALUES (@OrganisationId, @TaskReminderId, @TaskId, @UserId, @ReminderStatus, @TriggeredOn, @TaskReminderDate, @CreatedOn, @ModifiedOn)";

            var parameters = new
            {
                OrganisationId = taskReminderStatus.OrganisationId,
                TaskReminderId = taskReminderStatus.TaskReminderId,
                TaskId = taskReminderStatus.TaskId,
                UserId = taskReminderStatus.UserId,
                ReminderStatus  = taskReminderStatus.ReminderStatus,
                TriggeredOn = taskReminderStatus.TriggeredOn,
                TaskReminderDate = taskReminderStatus.TaskReminderDate,
                CreatedOn = taskReminderStatus.CreatedOn,
                ModifiedOn = taskReminderStatus.ModifiedOn,
            };
            await _conn.ExecuteAsync(query, parameters);
        }

        /// <summary>
        /// Inserts a new task reminder into the task_reminders table.
        /// </summary>
        /// <param name="taskReminder">The task reminder details to insert.</param>
        /// <returns>Number of rows affected.</returns>
        public async Task<int> InsertTaskReminder(TaskReminderDBO taskReminder)
        {
            bool isOpened = false;
            int response = 0;

            try
            {
                var query = @"
                INSERT INTO task_reminders
                (task_id, organisation_id, days, hours, minutes, user_id,
                notification, email, whatsapp, reminder_time, created_by, 
                created_on, parent_uid, modified_on)
                VALUES 
                (@TaskId, @OrganisationId, @Days, @Hours, @Minutes, @UserId,
                @Notification, @Email, @Whatsapp, @ReminderTime, @CreatedBy, 
                @CreatedOn, @ParentUid, @ModifiedOn);";

                var parameters = new
                {
                    TaskId = taskReminder.TaskId,
                    OrganisationId = taskReminder.OrganisationId,
                    UserId = taskReminder.UserId.FirstOrDefault(),
                    Days = taskReminder.Days,
                    Hours = taskReminder.Hours,
                    Minutes = taskReminder.Minutes,
                    Notification = taskReminder.Notification,
                    Email = taskReminder.Email,
                    Whatsapp = taskReminder.Whatsapp,
                    ReminderTime = taskReminder.ReminderTime,
                    CreatedBy = taskReminder.CreatedBy,
                    CreatedOn = taskReminder.CreatedOn,
                    ParentUid = taskReminder.ParentUid,
                    ModifiedOn = taskReminder.ModifiedOn
                };

                isOpened = OpenConnection();
                response = await _conn.ExecuteAsync(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return response;
        }

        /// <summary>
        /// Updates existing task reminders by inserting new records into the task_reminders table.
        /// Stores modified_by and uses ParentUid to preserve connection.
        /// </summary>
        /// <param name="taskReminder">The task reminder details to update.</param>
        /// <returns>Number of rows affected.</returns>
        public async Task<int> UpdateTaskReminder(TaskReminderDBO taskReminder)
        {
            bool isOpened = false;
            int response = 0;

            try
            {
                // Updating a reminder adds a new row rather than changing the old one. ParentUid
                // ties the rows together, and GetTaskReminderByTaskId groups by it. The rows being
                // replaced keep their status unless they are cleared separately, for example with
                // DeleteTaskRemindersByTaskId.
                var query = @"
                INSERT INTO task_reminders
                (task_id, organisation_id, days, hours, minutes, user_id,
                notification, email, whatsapp, reminder_time, created_by, 
                created_on, parent_uid, modified_on, modified_by)
                VALUES 
                (@TaskId, @OrganisationId, @Days, @Hours, @Minutes, @UserId,
                @Notification, @Email, @Whatsapp, @ReminderTime, @CreatedBy, 
                @CreatedOn, @ParentUid, @ModifiedOn, @ModifiedBy);";

                var parameters = new
                {
                    TaskId = taskReminder.TaskId,
                    OrganisationId = taskReminder.OrganisationId,
                    UserId = taskReminder.UserId.FirstOrDefault(),
                    Days = taskReminder.Days,
                    Hours = taskReminder.Hours,
                    Minutes = taskReminder.Minutes,
                    Notification = taskReminder.Notification,
                    Email = taskReminder.Email,
                    Whatsapp = taskReminder.Whatsapp,
                    ReminderTime = taskReminder.ReminderTime,
                    CreatedBy = taskReminder.CreatedBy,
                    CreatedOn = taskReminder.CreatedOn,
                    ParentUid = taskReminder.ParentUid,
                    ModifiedOn = taskReminder.ModifiedOn,
                    ModifiedBy = taskReminder.ModifiedBy
                };

                isOpened = OpenConnection();
                response = await _conn.ExecuteAsync(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return response;
        }

        /// <summary>
        /// Fetches the incident IDs associated with a given task from the entity_tasks table.
        /// </summary>
        /// <param name="taskId">The ID of the task.</param>
        /// <returns>A list of incident IDs linked to the task.</returns>
        public List<int> GetIncidentIdsByTaskId(int taskId)
        {
            bool isOpened = false;
            try
            {
                var query = @"
            SELECT entity_id 
            FROM entity_tasks 
            WHERE task_id = @taskId 
              AND status = @Status;";

                isOpened = OpenConnection();
                return _conn.Query<int>(query, new { taskId = taskId, Status = RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves inspection IDs associated with a specific task ID.
        /// </summary>
        /// <param name="taskId">Task ID to filter inspections.</param>
        /// <returns>List of inspection IDs linked with the given task ID.</returns>
        public List<int> GetInspectionIdsByTaskId(int taskId)
        {
            var isOpened = false;
            try
            {
                var query = @"SELECT inspection_id FROM inspection_tasks WHERE task_id = @taskId;";
                isOpened = OpenConnection();
                return _conn.Query<int>(query, new { taskId = taskId }).ToList();
            }
            finally
            {
                // Ensure the database connection is closed after execution
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches all task reminder records by task id.
        /// </summary>
        /// <param name="taskId">The ID of the task whose reminder records are to be fetched.</param>
        /// <returns>List of task reminder records.</returns>
        public List<TaskReminderDTO> GetTaskReminderByTaskId(int taskId)
        {
            bool isOpened = false;

            try
            {
                var query = @"SELECT 
                tr.parent_uid AS ParentUid,
                tr.user_id AS UserIdRaw,
                tr.days AS Days,
                tr.hours AS Hours,
                tr.minutes AS Minutes,
                tr.notification AS Notification,
                tr.email AS Email,
                tr.whatsapp AS Whatsapp,
                tr.reminder_time AS ReminderTime
                FROM task_reminders AS tr
                WHERE tr.task_id = @TaskId AND tr.status = 1
                ORDER BY tr.reminder_time ASC";

                isOpened = OpenConnection();

                var results = _conn.Query<TaskReminderDBO>(query, new
                {
                    TaskId = taskId
                }).ToList();

                // Manually parse the comma-separated UserId string
                foreach (var item in results)
                {
                    // user_id is stored as a comma-separated string. A null value becomes an empty
                    // list. Any empty or non-numeric piece, such as a trailing comma, makes
                    // int.Parse throw and fails the whole call.
                    item.UserId = item.UserIdRaw?
                                      .Split(',')
                                      .Select(id => int.Parse(id.Trim()))
                                      .ToList()
                                  ?? new List<int>();
                }

                // Group by ParentUid
                var groupedResults = results
                    .GroupBy(item => item.ParentUid)
                    .Select(group => new TaskReminderDTO
                    {
                        ParentUid = group.Key,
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

                return groupedResults;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches attachments from the attachments table for a given entity.
        /// </summary>
        /// <param name="taskId">The ID of the entity (used as entity_id in attachments table).</param>
        /// <param name="entityType">The type of entity (task or incident).</param>
        /// <returns>List of attachments for the specified entity.</returns>
        public List<IncidentHistoryAttachmentDBO> GetTaskAttachments(int taskId, EntityType entityType)
        {
            bool isOpened = false;

            try
            {
                var query = @"SELECT a.id as Id, 
                         a.entity_type as EntityType, 
                         a.entity_id as EntityId,
                         a.attachment_type as AttachmentTypeName,
                         a.path as Path,
                         a.created as Created,
                         a.created_by as CreatedBy,
                         a.file_name as FileName
                         FROM attachments as a 
                         WHERE a.entity_id = @taskId AND a.entity_type = @entityType";

                isOpened = OpenConnection();

                return _conn.Query<IncidentHistoryAttachmentDBO>(query, new { taskId = taskId, entityType = entityType }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the task history for a given task ID.
        /// </summary>
        /// <param name="taskId">The ID of the task whose history is to be fetched.</param>
        /// <returns>Returns a list of TaskHistoryDTO objects representing the history of the task.</returns>
        public List<TaskHistoryDTO> GetTaskHistory(int taskId)
        {
            // Only active history rows for the task entity type are returned, oldest first. The
            // LEFT JOIN keeps entries whose commenter has no user row, with ModifiedBy set to
            // null.
            string query = @"
                SELECT
                    th.id AS Id,
                    th.created_on AS CreatedOn,
                    u.display_name AS ModifiedBy,
                    th.comments AS Comments
                FROM 
                    task_history th
                LEFT JOIN 
                    users u ON u.id = th.commented_by
                WHERE 
                    th.entity_id = @EntityId AND
                    th.entity_type = @EntityType AND
                    th.status = @Status
                ORDER BY 
                    th.created_on ASC;";
            var commentParams = new
            {
                EntityId = taskId,
                EntityType = TaskCommentEntityType.Task,
                Status = (int)RecordStatus.Active
            };
            // The connection is opened before the try block. If OpenConnection throws, the finally
            // block does not run.
            var isOpened = OpenConnection();
            try
            {
                return _conn.Query<TaskHistoryDTO>(query, commentParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);

            }
        }

        /// <summary>
        /// Soft-deletes all task reminders for a given task by updating its status to inactive.
        /// </summary>
        /// <param name="taskId">The ID of the task whose reminders should be soft-deleted.</param>
        /// <returns>Number of records affected.</returns>
        public async Task<int> DeleteTaskRemindersByTaskId(int taskId)
        {
            bool isOpened = false;

            try
            {
                // All reminders of the task are deactivated, whatever their current status.
                // modified_on comes from the database server's NOW(), not from DateTime.UtcNow
                // like the other timestamps here.
                var query = @"UPDATE task_reminders 
                         SET status = FALSE, modified_on = NOW() 
                         WHERE task_id = @TaskId";

                var parameters = new
                {
                    TaskId = taskId
                };

                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves all task reminder records that match the current system timestamp.
        /// </summary>
        /// <returns>A list of task reminder notifications scheduled for the current time.</returns>
        public List<TaskReminderNotificationDBO> GetTaskRemindersByCurrentTimestamp()
        {
            bool isOpened = false;

            try
            {
                var query = @"
                    SELECT 
                    trs.id,
                    trs.organisation_id AS OrganisationId,
                    trs.task_reminder_id AS TaskReminderId,
                    trs.task_id AS TaskId,
                    trs.user_id AS UserId,
                    trs.reminder_status AS ReminderStatus,
                    trs.task_reminder_date AS TaskReminderDate,
                    trs.triggered_on AS TriggeredOn,
                    trs.completed_on AS CompletedOn,
                    trs.created_on AS CreatedOn,
                    trs.modified_on AS ModifiedOn,
                    tr.notification AS NotificationFlag,
                    tr.email AS EmailFlag,
                    tr.whatsapp AS WhatsAppFlag,
                    u.first_name AS FirstName,
                    u.email AS Email,
                    u.whatsapp_number AS WhatsAppNumber,
                    t.task_title AS TaskName,
                    t.task_uid AS TaskUid,
                    t.due_date AS DueDate
                    FROM task_reminder_status trs
                    JOIN task_reminders tr ON trs.task_reminder_id = tr.id
                    JOIN users u ON trs.user_id = u.id
                    JOIN tasks t ON trs.task_id = t.id
                    WHERE task_reminder_date BETWEEN DATE_SUB(@CurrentDateTime, INTERVAL 3 MINUTE) AND @CurrentDateTime
                ";
                var parameter = new
                {
                    CurrentDateTime = DateTime.UtcNow
                };
                isOpened = OpenConnection();
                return _conn.Query<TaskReminderNotificationDBO>(query, parameter).ToList();
            }

            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches task history records along with creator name and picture.
        /// </summary>
        public List<TaskHistoryDBO> GetTaskHistoryByTaskId(int entityId, TaskCommentEntityType type)
        {
            bool isOpened = false;

            try
            {
                var query = @"
                                SELECT 
                                    th.id AS Id,
                                    th.entity_id AS EntityId,
                                    th.entity_type AS EntityType,
                                    th.comments AS Comments,
                                    th.created_on AS CreatedOn,
                                    th.modified_on AS ModifiedOn,
                                    th.created_by AS CreatedBy,
                                    th.modified_by AS ModifiedBy,
                                    th.status AS Status,
                                    th.commented_by AS CommentedBy,
                                    u.display_name AS CommentedByDisplayName,
                                    u.photo AS CreatedByPicture
                                FROM task_history th
                                LEFT JOIN users u ON th.commented_by = u.id
                                WHERE th.entity_id = @EntityId AND
                                      th.entity_type = @EntityType
                                    ORDER BY th.created_on DESC";

                // Unlike GetTaskHistory, this returns rows of every status, newest first.
                isOpened = OpenConnection();

                return _conn.Query<TaskHistoryDBO>(query, new { EntityId = entityId, EntityType = type }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a new task history comment and returns the newly inserted ID.
        /// </summary>
        public int InsertTaskComment(TaskHistoryDBO taskHistory)
        {
            bool isOpened = false;

            try
            {
                var query = @"
                        INSERT INTO task_history 
                        (entity_id, entity_type, comments, created_on, modified_on, created_by, modified_by, status, commented_by, is_reopen_comment) 
                        VALUES 
                        (@EntityId, @EntityType, @Comments, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @CommentedBy, @IsReopenComment);

                        SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();

                var prams = new
                {
                    taskHistory.EntityId,
                    taskHistory.EntityType,
                    taskHistory.Comments,
                    taskHistory.CreatedOn,
                    taskHistory.ModifiedOn,
                    taskHistory.CreatedBy,
                    taskHistory.ModifiedBy,
                    Status = (int)taskHistory.Status,
                    taskHistory.CommentedBy,
                    taskHistory.IsReopenComment
                };

                // The whole taskHistory object is passed as the parameter source, not prams.
                // Status is therefore bound from the object's own property instead of the int cast
                // prepared above.
                return _conn.ExecuteScalar<int>(query, taskHistory);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get task reopen comments
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<List<TaskHistoryDBO>> GetTaskReopenCommentsAsync(int entityId, TaskCommentEntityType type)
        {
            bool isOpened = false;

            try
            {
                var query = @"
                                SELECT 
                                    th.id AS Id,
                                    th.entity_id AS EntityId,
                                    th.entity_type AS EntityType,
                                    th.comments AS Comments,
                                    th.created_on AS CreatedOn,
                                    th.modified_on AS ModifiedOn,
                                    th.created_by AS CreatedBy,
                                    th.modified_by AS ModifiedBy,
                                    th.status AS Status,
                                    th.commented_by AS CommentedBy,
                                    u.display_name AS CommentedByDisplayName,
                                    u.photo AS CreatedByPicture,
                                    th.is_reopen_comment AS IsReopenComment
                                FROM task_history th
                                LEFT JOIN users u ON th.commented_by = u.id
                                WHERE th.entity_id = @EntityId AND
                                      th.entity_type = @EntityType AND
                                      th.is_reopen_comment = 1
                                    ORDER BY th.created_on DESC";

                isOpened = OpenConnection();

                return (await _conn.QueryAsync<TaskHistoryDBO>(query, new { EntityId = entityId, EntityType = type }))
                       .ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
