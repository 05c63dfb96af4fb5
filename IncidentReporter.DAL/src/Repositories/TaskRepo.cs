/*
 * Reads and writes the MySQL tables behind task categories: attachments, site links, checklists,
 * checklist options and linked asset types. Every method builds SQL text and runs it through
 * Dapper, or through a raw MySqlCommand for attachment inserts, on the connection held by
 * BaseRepo. Most methods bracket the query with OpenConnection and CloseConnection, passing the
 * flag from the first call to the second in a finally block. Write methods that take a
 * MySqlTransaction let a caller group several of these calls into one unit of work. Removal is
 * usually done by setting a status column rather than deleting rows, and most reads filter on an
 * active status.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace IncidentReporter.DAL.Repositories
{
    public partial class TaskRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors hand their argument straight to BaseRepo, which supplies the _conn
        /// field and the open and close helpers used below.
        /// </summary>
        public TaskRepo(string connectionString) : base(connectionString) { }
        public TaskRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Deactivates module associations for site_id and module_id for given Task Category ID.
        /// </summary>
        /// <param name="taskCategoryId"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public int DeleteTaskCategoryLocations(int taskCategoryId, int modifiedBy, MySqlTransaction transaction)
        {
            // The flag stays false until OpenConnection returns, so if opening throws, the finally
            // block passes false to CloseConnection.
            var isOpened = false;
            try
            {
                // The module id is resolved by name with LIMIT 1, so if no mimeto_modules row is
                // named "Tasks" the subquery yields NULL and no rows are updated; the call then
                // returns 0 rather than failing.
                var query = @"
                    UPDATE site_module_association
                    SET status = @Status,
                        updated_on = @ModifiedOn
                    WHERE module_type_id = @TaskCategoryId
                      AND module_id = (SELECT id FROM mimeto_modules 
                        WHERE name = @ModuleName LIMIT 1);";

                // The connection is opened after the SQL text is built, so the try/finally covers
                // only the database work.
                isOpened = OpenConnection();
                // Dapper binds the RecordStatus enum as its numeric value and returns the count of
                // rows updated, so a category with three site links returns 3. The modifiedBy
                // argument is not part of the parameters, so updated_by is left unchanged.
                return _conn.Execute(query, new
                {
                    TaskCategoryId = taskCategoryId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Inactive,
                    ModuleName = "Tasks"
                }, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds Task Category to TaskCategoryAttachment table
        /// </summary>
        /// <param name="taskAttachment"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public int AddTaskCategoryAttachment(TaskCategoryAttachmentDBO taskAttachment, MySqlTransaction transaction)
        {
            // Uses a raw MySqlCommand rather than Dapper, and the command takes both its
            // connection and its transaction from the argument. A null transaction therefore fails
            // at the Connection access before anything runs.
            var cmd = new MySqlCommand();
            try
            {
                cmd.CommandText = @"
        INSERT INTO attachments(entity_type, entity_id, attachment_type, path, created, created_by, file_name)
        VALUES(@EntityType, @EntityId, @AttachmentType, @Path, @Created, @CreatedBy, @FileName);";

                cmd.Connection = transaction.Connection;
                cmd.Transaction = transaction;
                // EntityType is cast to int so the column gets the enum's number rather than its
                // name.
                cmd.Parameters.AddWithValue("EntityType", (int)taskAttachment.EntityType);
                cmd.Parameters.AddWithValue("EntityId", taskAttachment.EntityId);
                cmd.Parameters.AddWithValue("AttachmentType", taskAttachment.AttachmentTypeName);
                cmd.Parameters.AddWithValue("Path", taskAttachment.Path);
                cmd.Parameters.AddWithValue("Created", taskAttachment.Created);
                cmd.Parameters.AddWithValue("CreatedBy", taskAttachment.CreatedBy);
                // A null FileName is sent as DBNull.Value so the column is stored as SQL NULL.
                cmd.Parameters.AddWithValue("FileName", taskAttachment.FileName ?? (object)DBNull.Value);

                // Returns the affected row count, 1 for a successful single-row insert. The new
                // row id is not read back here.
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get Attachment By id  
        /// </summary>
        /// <param name="attachmentId"></param>
        /// <returns></returns>
        public async Task<TaskCategoryAttachmentDBO> GetTaskCategoryAttachmentById(int attachmentId)
        {
            bool isOpened = false;
            try
            {
                var query = @"
        SELECT 
            id AS Id,
            attachment_type AS AttachmentTypeName,
            path AS Path,
            entity_type AS EntityType,
            entity_id AS EntityId,
            created AS Created,
            created_by AS CreatedBy,
            file_name AS FileName
        FROM attachments
        WHERE id = @AttachmentId";

                isOpened = OpenConnection();
                // Matches on the attachment id alone, whatever its entity_type, and returns null
                // when no row has that id.
                return await _conn.QueryFirstOrDefaultAsync<TaskCategoryAttachmentDBO>(query, new { AttachmentId = attachmentId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Remove Attachment By Id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entityId"></param>
        /// <param name="entityType"></param>
        /// <returns></returns>
        public int DeleteTaskCategoryAttachments(int id, int entityId, EntityType entityType)
        {
            bool isOpened = false;
            try
            {
                var query = @"
        DELETE FROM attachments
        WHERE id = @Id AND entity_type = @EntityType AND entity_id = @EntityId;";

                isOpened = OpenConnection();
                // All three conditions must hold, so an id that belongs to another entity or
                // entity type deletes nothing and returns 0. This is a hard DELETE, unlike the
                // status updates used elsewhere in this class.
                return _conn.Execute(query, new { Id = id, EntityId = entityId, EntityType = entityType });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches Location IDs for site_module_association
        /// </summary>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public List<int> GetTaskCategoryLocationIds(int categoryId)
        {
            bool isOpened = false;
            try
            {
                // Reads the same site_module_association rows that DeleteTaskCategoryLocations
                // deactivates, but only the active ones. A category whose links were all
                // deactivated, or a database with no module named "Tasks", yields an empty list.
                var query = @"
                    SELECT site_id
                    FROM site_module_association
                    WHERE module_type_id = @CategoryId
                      AND module_id = (SELECT id FROM mimeto_modules 
                        WHERE name = @ModuleName LIMIT 1)
                      AND status = @Status;";
                isOpened = OpenConnection();
                return _conn.Query<int>(query, new
                {
                    CategoryId = categoryId,
                    ModuleName = "Tasks",
                    Status = (int)RecordStatus.Active
                }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get all Attachments for particular Category
        /// </summary>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public async Task<List<TaskCategoryAttachmentDBO>> GetTaskCategoryAttachments(int categoryId)
        {
            bool isOpened = false;
            try
            {
                // The entity type is fixed to TaskCategoryAssociatedDocuments, so only documents
                // attached to the category are listed. ORDER BY created DESC puts the newest
                // first.
                var query = @"
            SELECT 
                id AS Id,
                attachment_type AS AttachmentTypeName,
                path AS Path,
                entity_type AS EntityType,
                entity_id AS EntityId,
                created AS Created,
                created_by AS CreatedBy,
                file_name AS FileName
            FROM attachments
            WHERE entity_type = @EntityType
              AND entity_id = @CategoryId
            ORDER BY created DESC;";

                isOpened = OpenConnection();
                var attachments = await _conn.QueryAsync<TaskCategoryAttachmentDBO>(query, new
                {
                    EntityType = EntityType.TaskCategoryAssociatedDocuments,
                    CategoryId = categoryId
                });

                return attachments.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Creates a new set of checklist option records within a task checklist.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="transaction"></param>
        public void CreateTaskChecklistOptions(List<TaskChecklistOptionDBO> options, MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                string query = @" INSERT INTO task_checklist_options 
            (checklist_id, label, display_order, created_on, created_by, modified_on, modified_by) 
            VALUES 
            (@ChecklistId, @Label, @DisplayOrder, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy);";

                isOpened = OpenConnection();

                // Passing a list to Dapper's Execute runs the INSERT once per element, binding
                // each option's properties by name. An empty list runs nothing.
                _conn.Execute(query, options, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetch CheckList by Category Id
        /// </summary>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public List<TaskChecklistDBO> GetTaskChecklistsByCategoryId(int categoryId)
        {
            try
            {
                // Returns active checklists only. The column names are not aliased, so mapping
                // onto TaskChecklistDBO depends on Dapper matching snake_case names to its
                // properties.
                string query = @"SELECT id, task_id, question, display_order, status, is_mandatory, question_type, 
                                no_of_options, options, multi_select, created_on, created_by, 
                                modified_on, modified_by
                                FROM task_checklists
                                WHERE task_id = @CategoryId AND status = @Status";

                return _conn.Query<TaskChecklistDBO>(query, new { CategoryId = categoryId, Status = RecordStatus.Active }).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fetch Check List Question From Different Combination of Checklist Ids
        /// </summary>
        /// <param name="checklistIds"></param>
        /// <returns></returns>
        public Dictionary<int, string> GetChecklistQuestionsByIds(List<int> checklistIds)
        {
            bool isOpened = false;
            try
            {
                // Returns early on a null or empty list, so no query with an empty IN list is
                // built and callers always get a usable dictionary.
                if (checklistIds == null || checklistIds.Count == 0)
                {
                    return new Dictionary<int, string>();
                }

                // Dapper expands the list bound to "IN @ChecklistIds" into one parameter per id.
                // Inactive or unknown ids simply have no entry in the result.
                var query = @"
            SELECT id AS ChecklistId, question AS Question 
            FROM task_checklists 
            WHERE id IN @ChecklistIds AND status = @Status";

                var parameters = new
                {
                    ChecklistIds = checklistIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                var result = _conn.Query(query, parameters);

                // The rows are dynamic, so the casts turn the aliased columns into the
                // dictionary's key and value types.
                return result.ToDictionary(row => (int)row.ChecklistId, row => (string)row.Question);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Task Category with its active checklists by Id
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public TaskCategoryDBO GetTaskCategoryById(int orgId, int categoryId)
        {
            var isOpened = false;
            try
            {
                // Each row pairs one category with one of its checklists, or with NULL checklist
                // columns. The IFNULL calls give defaults for missing values: display order 1, not
                // mandatory, question type 'FREETEXT', single select. The assets_enabled test
                // yields 1 or 0 so it maps to a bool.
                var queryBuilder = new System.Text.StringBuilder(" SELECT " +
                                     "tc.id AS Id, " +
                                     "tc.organisation_id AS OrganisationId, " +
                                     "tc.name AS Name, " +
                                     "tc.category_description AS CategoryDescription, " +
                                     "IFNULL(tc.assets_enabled, 0) = 1 AS EnableAssetAssociation," +
                                     "tc.created_on AS CreatedOn, " +
                                     "tc.created_by AS CreatedBy, " +
                                     "tc.modified_on AS ModifiedOn, " +
                                     "tc.modified_by AS ModifiedBy, " +
                                     "tc.status AS Status," +
                                     "tc.short_code AS ShortCode," +
                                     "tcl.id AS ChecklistId, " +
                                     "tcl.category_id AS CategoryId, " +
                                     "tcl.question AS Question," +
                                     "IFNULL(tcl.display_order, 1) AS DisplayOrder,  " +
                                     "tcl.status AS ChecklistStatus, " +
                                     "IFNULL(tcl.is_mandatory, 0) AS IsMandatory, " +
                                     "IFNULL(tcl.question_type, 'FREETEXT') AS QuestionType, " +
                                     "tcl.no_of_options AS NumberOfOptions, " +
                                     "IFNULL(tcl.multi_select, 0) AS MultiSelect, " +
                                     "tcl.created_on AS ChecklistCreatedOn, " +
                                     "tcl.created_by AS ChecklistCreatedBy, " +
                                     "tcl.modified_on AS ChecklistModifiedOn, " +
                                     "tcl.modified_by AS ChecklistModifiedBy" +
                                 " FROM task_categories tc" +
                                 " LEFT JOIN task_checklists tcl " +
                                     "ON tc.id = tcl.category_id  " +
                                     "AND tcl.status = @ChecklistStatus  " +
                                 "WHERE tc.organisation_id = @OrgId " +
                                 "AND tc.id = @CategoryId " +
                                 "AND tc.status = @Status");

                var parameters = new { OrgId = orgId, CategoryId = categoryId, Status = RecordStatus.Active, ChecklistStatus = RecordStatus.Active };

                isOpened = OpenConnection();

                Dictionary<int, TaskCategoryDBO> categoryDictionary = new Dictionary<int, TaskCategoryDBO>();

                // Dapper multi-mapping: columns before the one named by splitOn ("ChecklistId")
                // fill TaskCategoryDBO, and that column and the ones after it fill
                // TaskChecklistDBO.
                var result = _conn.Query<TaskCategoryDBO, TaskChecklistDBO, TaskCategoryDBO>(
                    queryBuilder.ToString(),
                    (category, checklist) =>
                    {
                        // Each row carries its own copy of the category columns. The dictionary
                        // makes sure only the first copy is kept and every checklist is added to
                        // that one instance.
                        if (!categoryDictionary.TryGetValue(category.Id, out var categoryEntry))
                        {
                            categoryEntry = category;
                            categoryEntry.Checklists = new List<TaskChecklistDBO>();
                            categoryDictionary.Add(categoryEntry.Id, categoryEntry);
                        }

                        // A LEFT JOIN row with no checklist gives a null or zero-id checklist.
                        // Skipping it leaves an empty Checklists list rather than a blank entry.
                        if (checklist != null && checklist.Id != 0)
                        {
                            categoryEntry.Checklists.Add(checklist);
                        }

                        return categoryEntry;
                    },
                    parameters,
                    splitOn: "ChecklistId");

                // With three checklists the map function runs three times and returns the same
                // category instance each time, so the first element holds all three. If no active
                // category matches the org and id, the result is null.
                return result.FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Asset Type Ids of a Task Category
        /// </summary>
        /// <param name="taskCategoryId"></param>
        /// <returns></returns>
        public List<int> GetAssetTypeIdsByTaskCategoryId(int taskCategoryId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var query = @"SELECT asset_type_id 
                         FROM task_category_asset_type 
                         WHERE task_category_id = @CategoryId AND status = @Status";
                // RecordStatus.Active is cast to int here. Dapper would bind the enum as its
                // number without the cast as well.
                return _conn.Query<int>(query, new { CategoryId = taskCategoryId, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deactivate Asset Types of a Task Category
        /// </summary>
        /// <param name="taskCategoryId"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="modifiedOn"></param>
        public void DeleteAssetTypesForCategory(int taskCategoryId, int modifiedBy, DateTime modifiedOn)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var deleteQuery = @"UPDATE task_category_asset_type 
                         SET status = @Status, modified_by = @ModifiedBy, modified_on = @ModifiedOn 
                         WHERE task_category_id = @CategoryId AND status = @CurrentStatus";
                // Only rows still at status 1 are changed, so rows already deactivated keep their
                // earlier modified_by and modified_on values. Nothing is run under a transaction
                // here.
                _conn.Execute(deleteQuery, new { CategoryId = taskCategoryId, ModifiedBy = modifiedBy, ModifiedOn = modifiedOn, Status = (int)RecordStatus.Inactive, CurrentStatus = 1 });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Checklist Options By Checklist Ids
        /// </summary>
        /// <param name="checklistIds"></param>
        /// <returns></returns>
        public Dictionary<int, List<ChecklistOptionDTO>> GetChecklistOptionsByChecklistIds(List<int> checklistIds)
        {
            var isOpened = false;
            try
            {
                // An empty or null id list returns an empty dictionary without touching the
                // database.
                if (checklistIds == null || checklistIds.Count == 0)
                {
                    return new Dictionary<int, List<ChecklistOptionDTO>>();
                }

                // Only options with status 1 are read, the value InsertChecklistOptions writes and
                // SoftDeleteChecklistOptions replaces with 0. The ORDER BY sets the order of each
                // group's list.
                var query = @"SELECT id AS OptionId, checklist_id AS ChecklistId, label AS OptionLabel, display_order AS DisplayOrder
                         FROM task_checklist_options
                         WHERE checklist_id IN @ChecklistIds AND status = 1
                         ORDER BY checklist_id, display_order";

                var parameters = new { ChecklistIds = checklistIds };

                isOpened = OpenConnection();
                var result = _conn.Query<ChecklistOptionDTO>(query, parameters);
                // GroupBy keeps the order of the query rows, so rows (5,a,1), (5,b,2), (7,c,1)
                // become {5: [a, b], 7: [c]}. A checklist with no active options has no key at
                // all, not an empty list.
                return result.GroupBy(opt => opt.ChecklistId)
                             .ToDictionary(g => g.Key, g => g.ToList());
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Checklist Option With Ids
        /// </summary>
        /// <param name="checklistId"></param>
        /// <returns></returns>
        public Dictionary<int, string> GetChecklistOptionsWithIds(int checklistId)
        {
            // Maps each active option id to its label for one checklist. This method does not call
            // OpenConnection, so it works on _conn in whatever state the caller left it.
            var query = @"SELECT id, label FROM task_checklist_options 
                     WHERE checklist_id = @ChecklistId AND status = 1";
            return _conn.Query(query, new { ChecklistId = checklistId })
                        .ToDictionary(row => (int)row.id, row => (string)row.label);
        }

        /// <summary>
        /// Soft Delete Checklist Options
        /// </summary>
        /// <param name="optionIds"></param>
        /// <param name="modifiedOn"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="transaction"></param>
        public void SoftDeleteChecklistOptions(List<int> optionIds, DateTime modifiedOn, int modifiedBy, MySqlTransaction transaction)
        {
            // Sets status to 0 and stamps who changed the rows and when, leaving the rows in place
            // so the option reads above stop returning them.
            var query = @" UPDATE task_checklist_options 
                            SET status = 0, modified_on = @ModifiedOn, modified_by = @ModifiedBy 
                            WHERE id IN @OptionIds";
            _conn.Execute(query, new { OptionIds = optionIds, ModifiedOn = modifiedOn, ModifiedBy = modifiedBy }, transaction);
        }

        /// <summary>
        /// UPdate The Checklist options
        /// </summary>
        /// <param name="optionsToUpdate"></param>
        /// <param name="transaction"></param>
        public void UpdateChecklistOptionLabels(List<ChecklistOptionUpdateDTO> optionsToUpdate, MySqlTransaction transaction)
        {
            var isOpened = false;
            try
            {
                // Status is taken from each DTO rather than fixed, so this update can also
                // reactivate an option or set it inactive.
                string query = @" UPDATE task_checklist_options 
                                    SET label = @Label, 
                                        display_order = @DisplayOrder, 
                                        status = @Status, 
                                        modified_on = @ModifiedOn, 
                                        modified_by = @ModifiedBy 
                                    WHERE id = @OptionId";
                isOpened = OpenConnection();
                // Runs once per DTO in the list. An id that matches no row is skipped without an
                // error.
                _conn.Execute(query, optionsToUpdate, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// To Create A New Checkbox Option
        /// </summary>
        /// <param name="checklistId"></param>
        /// <param name="options"></param>
        /// <param name="createdOn"></param>
        /// <param name="createdBy"></param>
        /// <param name="transaction"></param>
        public void InsertChecklistOptions(int checklistId, List<string> options, DateTime createdOn, int createdBy, MySqlTransaction transaction)
        {
            // A null or empty options list does nothing, so callers need no guard of their own.
            if (options != null && options.Count > 0)
            {
                var query = @"
        INSERT INTO task_checklist_options (checklist_id, label, display_order, status, created_on, created_by) 
        VALUES (@ChecklistId, @Label, @DisplayOrder, 1, @CreatedOn, @CreatedBy)";
                // Display order is 1-based and follows the list order, so ["Yes", "No", "Maybe"]
                // is stored with orders 1, 2 and 3. Existing options for the checklist are not
                // renumbered.
                var optionParams = options.Select((option, index) => new
                {
                    ChecklistId = checklistId,
                    Label = option,
                    DisplayOrder = index + 1,
                    CreatedOn = createdOn,
                    CreatedBy = createdBy
                }).ToList();
                // Every option gets status 1 in the SQL text, so new options show up in
                // GetChecklistOptionsByChecklistIds and GetChecklistOptionsWithIds right away.
                _conn.Execute(query, optionParams, transaction);
            }
        }

        /// <summary>
        /// Get Check List Details By Ids
        /// </summary>
        /// <param name="checklistIds"></param>
        /// <returns></returns>
        public Dictionary<int, ChecklistDetailDTO> GetChecklistDetailsByIds(List<int> checklistIds)
        {
            var isOpened = false;
            try
            {
                if (checklistIds == null || checklistIds.Count == 0)
                {
                    return new Dictionary<int, ChecklistDetailDTO>();
                }

                // Column "question" has no alias. Dapper matches column names to property names
                // ignoring case, so it still maps to a property named Question.
                var query = @" SELECT 
                                id AS ChecklistId,
                                question,
                                display_order AS DisplayOrder,
                                is_mandatory AS IsMandatory,
                                question_type AS QuestionType,
                                multi_select AS MultiSelect
                            FROM task_checklists
                            WHERE id IN @ChecklistIds
                              AND status = @Status";

                var parameters = new
                {
                    ChecklistIds = checklistIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                var results = _conn.Query<ChecklistDetailDTO>(query, parameters).ToList();

                // Keys come from task_checklists.id, so each requested active checklist appears
                // once. Ids that are missing or inactive are absent from the dictionary.
                return results.ToDictionary(x => x.ChecklistId, x => x);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update Task Category name and description
        /// </summary>
        /// <param name="taskCategoryDBO"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task<int> UpdateTaskCategory(TaskCategoryDBO taskCategoryDBO, MySqlTransaction transaction)
        {
            try
            {
                // Only the name, description and modification columns are changed. Status, short
                // code and asset settings are left as they are.
                var query = @"UPDATE task_categories 
                         SET name = @Name, 
                             category_description = @CategoryDescription, 
                             modified_on = @ModifiedOn, 
                             modified_by = @ModifiedBy 
                         WHERE id = @Id AND organisation_id = @OrganisationId";
                // Dapper reads the parameters by name from the DBO's properties. The org condition
                // means a category id from another organisation updates nothing and returns 0.
                return await _conn.ExecuteAsync(query, taskCategoryDBO, transaction);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
