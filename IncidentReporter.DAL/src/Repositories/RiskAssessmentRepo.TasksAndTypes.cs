/*
 * Reads and writes risk assessment data in MySQL through Dapper on the _conn connection. It covers
 * the tasks linked to an assessment and the soft deletion of activities, sub-activities, their
 * maps and checks. It also handles risk assessment types with their activity types, statuses,
 * short codes and site mappings. Most methods wrap their work in OpenConnection and
 * CloseConnection, passing the flag from the first to the second inside a finally block so the
 * close step runs even when a query throws. The four delete methods and
 * GetActiveSiteIdsByRiskAssessmentTypeId skip that pair and use _conn as they find it; the delete
 * methods also enlist in the caller's transaction, so the caller decides their order and the
 * commit. Removal sets RecordStatus.Inactive on rows rather than deleting them, except for task
 * links, which UpdateRiskAssessmentAssociatedTasks removes with a hard DELETE.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;


namespace IncidentReporter.DAL.Repositories
{
    public partial class RiskAssessmentRepo : BaseRepo
    {
        /// <summary>
        /// Get all tasks associated with a risk assessment
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentId"></param>
        /// <returns></returns>
        public async Task<List<TaskDTO>> GetRiskAssessmentAssociatedTasksAsync(int orgId, int riskAssessmentId)
        {
            // Holds what OpenConnection reported, so the finally block hands the same value to
            // CloseConnection; if OpenConnection throws, it stays false.
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Returns one row per task linked to the assessment through risk_assessment_tasks.
                // The inner join on incident_locations drops any task whose site is not active on
                // both status and is_active. The left joins keep tasks that lack a category,
                // creator or task status, leaving CategoryName, CreatedByName, TaskStatusName and
                // TaskPastTenseName null. GROUP BY t.id folds repeats, so a task linked twice to
                // the same assessment still yields one row.
                var sql = @"SELECT t.id AS Id,
                        t.task_uid AS TaskUid,
                        t.site_id AS SiteId,
                        il.location_name AS SiteName,
                        t.company_id AS CompanyId,
                        t.organisation_id AS OrganisationId,
                        tc.id AS TaskCategoryId,  
                        tc.name AS CategoryName,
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
                        u1.display_name AS CreatedByName
                    FROM 
                        tasks t
                    JOIN 
                        risk_assessment_tasks rat ON rat.task_id = t.id
                    JOIN 
                        incident_locations il ON il.id = t.site_id AND
                            il.status = @Status AND il.is_active = @Status
                    LEFT JOIN 
                        task_categories tc ON t.category_id = tc.id 
                    LEFT JOIN 
                        users u1 ON t.created_by = u1.id
                    LEFT JOIN 
                        task_statuses ts ON t.task_status = ts.id
                    WHERE 
                        t.organisation_id = @OrgId
                        AND t.status = @Status 
                        AND rat.risk_assessment_id = @RiskAssessmentId
                    GROUP BY t.id";

                // @Status is bound once, as the integer of RecordStatus.Active, and reused for the
                // task status and for both location columns, so all three rely on the same active
                // code.
                var param = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    RiskAssessmentId = riskAssessmentId
                };

                // The column aliases match TaskDTO property names, which is how Dapper fills each
                // object; ToList copies the rows into the List the signature promises before the
                // finally block runs.
                var tasks = await _conn.QueryAsync<TaskDTO>(sql.ToString(), param);
                return tasks.ToList();
            }
            finally
            {
                // Runs on success and on failure alike.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Delete risk assessment activities
        /// </summary>
        /// <param name="activityIds"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="modifiedOn"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task<int> DeleteRiskAssessmentActivitiesAsync(IEnumerable<int> activityIds, int modifiedBy, DateTime modifiedOn, IDbTransaction transaction)
        {
            // An empty id list returns 0 without sending a statement, while a null list throws
            // from Any. Like the other three delete methods, this one neither opens nor closes
            // _conn and runs inside the caller's transaction, so the connection must already be
            // usable and the caller commits or rolls back the change.
            if (!activityIds.Any())
            {
                return 0;
            }

            // Soft delete: the rows remain but take the Inactive status along with the given
            // modifier and time. Dapper expands ActivityIds in the IN clause into one parameter
            // per id, so {4, 9} becomes a two-item list.
            var param = new
            {
                ActivityIds = activityIds,
                ModifiedBy = modifiedBy,
                ModifiedOn = modifiedOn,
                Status = RecordStatus.Inactive
            };

            // Returns the count of rows MySQL reports as affected by the update.
            return await _conn.ExecuteAsync(@"UPDATE risk_assessment_activities 
                             SET status = @Status, modified_by = @ModifiedBy, modified_on = @ModifiedOn 
                             WHERE id IN @ActivityIds", param, transaction);
        }

        /// <summary>
        /// Delete risk assessment subactivities
        /// </summary>
        /// <param name="subActivityIds"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="modifiedOn"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task<int> DeleteRiskAssessmentSubActivitiesAsync(IEnumerable<int> subActivityIds, int modifiedBy, DateTime modifiedOn, IDbTransaction transaction)
        {
            // Same early return as the activity delete: an empty list yields 0 and sends nothing.
            if (!subActivityIds.Any())
            {
                return 0;
            }

            // Same soft delete as for activities, applied to sub-activity rows by their own ids.
            var param = new
            {
                SubActivityIds = subActivityIds,
                ModifiedBy = modifiedBy,
                ModifiedOn = modifiedOn,
                Status = RecordStatus.Inactive
            };

            return await _conn.ExecuteAsync(@"UPDATE risk_assessment_subactivities 
                             SET status = @Status, modified_by = @ModifiedBy, modified_on = @ModifiedOn 
                             WHERE id IN @SubActivityIds", param, transaction);
        }

        /// <summary>
        /// Delete risk assessment activity subactivity maps
        /// </summary>
        /// <param name="activityIds"></param>
        /// <param name="subActivityIds"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="modifiedOn"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task<int> DeleteActivitySubActivityMapsAsync(
            IEnumerable<int> activityIds, IEnumerable<int> subActivityIds, int modifiedBy, DateTime modifiedOn, IDbTransaction transaction)
        {
            // A map row is deactivated only when its activity id and its sub-activity id are both
            // in the lists, so the lists act as a cross product. Activities {1, 2} with
            // sub-activities {5} reach the rows (1, 5) and (2, 5) where they exist.
            var param = new
            {
                ActivityIds = activityIds,
                SubActivityIds = subActivityIds,
                ModifiedBy = modifiedBy,
                ModifiedOn = modifiedOn,
                Status = RecordStatus.Inactive
            };
            return await _conn.ExecuteAsync(@"UPDATE risk_assessment_activity_subactivity
                             SET status = @Status, modified_by = @ModifiedBy, modified_on = @ModifiedOn 
                             WHERE activity_id IN @ActivityIds AND sub_activity_id IN @SubActivityIds", param, transaction);
        }

        /// <summary>
        /// Delete risk assessment checks
        /// </summary>
        /// <param name="riskAssessmentId"></param>
        /// <param name="activityIds"></param>
        /// <param name="subActivityIds"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="modifiedOn"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task<int> DeleteRiskAssessmentChecksAsync(
            int riskAssessmentId, IEnumerable<int> activityIds, IEnumerable<int> subActivityIds, int modifiedBy, DateTime modifiedOn, IDbTransaction transaction)
        {
            // Scoped to one assessment. Within it, a check row is deactivated when its activity
            // and sub-activity ids both appear in the lists, the same cross product as the map
            // delete. Assessment 7 with activities {1} and sub-activities {5, 6} reaches checks
            // (7, 1, 5) and (7, 1, 6).
            var param = new
            {
                RiskAssessmentId = riskAssessmentId,
                ActivityIds = activityIds,
                SubActivityIds = subActivityIds,
                ModifiedBy = modifiedBy,
                ModifiedOn = modifiedOn,
                Status = RecordStatus.Inactive
            };
            return await _conn.ExecuteAsync(@"UPDATE risk_assessment_checks 
                             SET status = @Status, modified_by = @ModifiedBy, modified_on = @ModifiedOn 
                             WHERE risk_assessment_id = @RiskAssessmentId
                             AND activity_id IN @ActivityIds
                             AND sub_activity_id IN @SubActivityIds", param, transaction);
        }

        /// <summary>
        /// Insert associated tasks for a risk assessment
        /// </summary>
        /// <param name="riskAssessmentId"></param>
        /// <param name="TaskIds"></param>
        public async Task InsertRiskAssessmentAssociatedTasks(int riskAssessmentId, List<int> TaskIds)
        {
            bool isOpened = false;

            try
            {
                // An empty list returns before any connection is opened, so isOpened is still
                // false when the finally block runs.
                if (!TaskIds.Any())
                {
                    return;
                }

                // Construct values of RA Id and Task ids associations.
                var values = string.Join(",", TaskIds.Select(taskId => $"({riskAssessmentId}, {taskId})"));

                // The int ids are written straight into the statement text, giving one row per
                // entry: assessment 3 with tasks [8, 9] becomes VALUES (3, 8),(3, 9). An id
                // repeated in TaskIds is sent as a repeated row.
                var sql = $@"
                    INSERT INTO risk_assessment_tasks (risk_assessment_id, task_id) 
                    VALUES {values};
                ";

                // The connection is opened only once there is SQL to run.
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(sql);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Update associated tasks for a risk assessment
        /// </summary>
        /// <param name="riskAssessmentId"></param>
        /// <param name="TaskIds"></param>
        /// <returns></returns>
        public async Task UpdateRiskAssessmentAssociatedTasks(int riskAssessmentId, List<int> TaskIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Reads every current link for the assessment, so the new list can be applied as a
                // difference rather than as a wipe and reinsert.
                var getExistingAssociatedTasksQuery = @"
                    SELECT task_id FROM risk_assessment_tasks 
                    WHERE risk_assessment_id = @riskAssessmentId;
                ";

                var existingTaskAssociations = (await _conn.QueryAsync<int>(getExistingAssociatedTasksQuery, new { riskAssessmentId })).ToList();

                // Except returns distinct set differences. With existing links [1, 2, 3] and
                // TaskIds [2, 3, 4, 4], tasksToDelete is [1] and tasksToInsert is [4], so links 2
                // and 3 stay untouched and the repeated 4 is inserted once. An empty TaskIds
                // removes every link.
                var tasksToDelete = existingTaskAssociations.Except(TaskIds).ToList();
                var tasksToInsert = TaskIds.Except(existingTaskAssociations).ToList();


                // Links are removed with a hard DELETE, unlike the status-based deletes above, and
                // Dapper expands the id list into the IN clause. The delete and the insert below
                // are separate statements with no transaction, so the delete stays in place if the
                // insert fails.
                if (tasksToDelete.Any())
                {
                    var deleteSql = @"
                        DELETE FROM risk_assessment_tasks 
                        WHERE risk_assessment_id = @riskAssessmentId AND task_id IN @tasksToDelete;
                    ";

                    await _conn.ExecuteAsync(deleteSql, new { riskAssessmentId, tasksToDelete });
                }


                if (tasksToInsert.Any())
                {
                    // Builds the same literal VALUES list as InsertRiskAssessmentAssociatedTasks,
                    // but only for ids not already linked.
                    var values = string.Join(",", tasksToInsert.Select(taskId => $"({riskAssessmentId}, {taskId})"));

                    var insertSql = $@"
                            INSERT INTO risk_assessment_tasks (risk_assessment_id, task_id) 
                            VALUES {values};
                        ";

                    await _conn.ExecuteAsync(insertSql);
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Risk Assessment Activity Types by Organisation ID
        /// </summary>
        /// <param name="organisationId">Identity of the organisation</param>
        /// <returns>List of Risk Assessment Activity Types</returns>
        public async Task<List<RiskAssessmentActivityTypeDBO>> GetRiskAssessmentActivityTypesByOrganisationId(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Returns only the organisation's active types, sorted by name, with columns
                // aliased to the RiskAssessmentActivityTypeDBO properties.
                var sql = @"SELECT 
                             id AS Id,
                             name AS Name,
                             organisation_id AS OrganisationId,
                             status AS Status
                         FROM risk_assessment_activity_types
                         WHERE organisation_id = @OrganisationId
                         AND status = @Status
                         ORDER BY name ASC";

                // Status is passed as the enum itself here, and Dapper sends it as its underlying
                // integer value.
                var param = new
                {
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                var activityTypes = await _conn.QueryAsync<RiskAssessmentActivityTypeDBO>(sql, param);
                return activityTypes.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Bulk insert Risk Assessment Activity Types
        /// </summary>
        /// <param name="dbos">List of Activity Type DBOs</param>
        /// <param name="transaction">Optional transaction</param>
        /// <returns>Number of inserted rows</returns>
        public async Task<int> BulkInsertActivityTypesAsync(IEnumerable<RiskAssessmentActivityTypeDBO> dbos, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // A null or empty sequence returns 0 before the connection is opened. Otherwise
                // the sequence is enumerated twice, once by Any and once by the foreach.
                if (dbos == null || !dbos.Any())
                {
                    return 0;
                }

                isOpened = OpenConnection();

                // Builds one multi-row INSERT with a numbered parameter set per row. For two
                // items, the VALUES list becomes (@Name0, ..., @Status0), (@Name1, ..., @Status1),
                // and the parameters Name0 through Status1 are bound. The placeholder order in
                // each tuple must match the column list of the INSERT.
                var parameters = new DynamicParameters();
                var valuesList = new List<string>();
                // The row suffix that keeps each row's parameter names distinct.
                int i = 0;

                foreach (var dbo in dbos)
                {
                    var rowParams = $"(@Name{i}, @OrganisationId{i}, @CreatedBy{i}, @CreatedOn{i}, @ModifiedBy{i}, @ModifiedOn{i}, @Status{i})";
                    valuesList.Add(rowParams);

                    parameters.Add($"Name{i}", dbo.Name);
                    parameters.Add($"OrganisationId{i}", dbo.OrganisationId);
                    parameters.Add($"CreatedBy{i}", dbo.CreatedBy);
                    parameters.Add($"CreatedOn{i}", dbo.CreatedOn);
                    parameters.Add($"ModifiedBy{i}", dbo.ModifiedBy);
                    parameters.Add($"ModifiedOn{i}", dbo.ModifiedOn);
                    parameters.Add($"Status{i}", dbo.Status);

                    i++;
                }

                string insertQuery = @"INSERT INTO risk_assessment_activity_types (name, organisation_id, created_by, created_on, modified_by, modified_on, status)
                                  VALUES " + string.Join(", ", valuesList) + ";";

                // Enlists in the given transaction, which the doc comment calls optional, and
                // returns the affected row count, one per inserted row.
                return await _conn.ExecuteAsync(insertQuery, parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Bulk insert Risk Assessment Statuses
        /// </summary>
        /// <param name="dbos">List of Risk Assessment Status DBOs</param>
        /// <param name="transaction">Optional transaction</param>
        /// <returns>Number of inserted rows</returns>
        public async Task<int> BulkInsertRiskAssessmentStatusesAsync(IEnumerable<RiskAssessmentStatusDBO> dbos, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // Same null-or-empty early return as the activity type insert, before any
                // connection is opened.
                if (dbos == null || !dbos.Any())
                {
                    return 0;
                }

                isOpened = OpenConnection();

                var parameters = new DynamicParameters();
                var valuesList = new List<string>();
                int i = 0;

                foreach (var dbo in dbos)
                {
                    // The tuple order here differs from the activity type insert and must stay
                    // aligned with this table's column list: organisation, name, description,
                    // created on, modified on, created by, modified by, status.
                    var rowParams = $"(@OrganisationId{i}, @Name{i}, @StatusDescription{i}, " +
                               $"@CreatedOn{i}, @ModifiedOn{i}, @CreatedBy{i}, " +
                               $"@ModifiedBy{i}, @Status{i})";
                    valuesList.Add(rowParams);

                    parameters.Add($"OrganisationId{i}", dbo.OrganisationId);
                    parameters.Add($"Name{i}", dbo.Name);
                    // A null StatusDescription falls back to the status name, so the description
                    // column gets the name rather than null.
                    parameters.Add($"StatusDescription{i}", dbo.StatusDescription ?? dbo.Name); 
                    parameters.Add($"CreatedOn{i}", dbo.CreatedOn);
                    parameters.Add($"ModifiedOn{i}", dbo.ModifiedOn);
                    parameters.Add($"CreatedBy{i}", dbo.CreatedBy);
                    parameters.Add($"ModifiedBy{i}", dbo.ModifiedBy);
                    parameters.Add($"Status{i}", dbo.Status);

                    i++;
                }


                string insertQuery = @"INSERT INTO risk_assessment_statuses (organisation_id, name, status_description, created_on, modified_on, created_by, modified_by, status)
                                  VALUES " + string.Join(", ", valuesList) + ";";

                // Like the activity type insert, this returns one affected row per inserted
                // status.
                return await _conn.ExecuteAsync(insertQuery, parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update Risk Assessment Type
        /// </summary>
        /// <param name="riskAssessmentDbo">Risk Assessment Data Transfer Object</param>
        /// <returns>Boolean value indicating success</returns>
        public async Task<bool> UpdateRiskAssessmentTypeAsync(RiskAssessmentUpdateDBO riskAssessmentDbo)
        {
            bool isOpened = false;

            try
            {
                // ModifiedOn is stamped here in UTC, so any modification time held on the DBO is
                // not used; Status is cast to its integer value.
                var param = new
                {
                    riskAssessmentDbo.Id,
                    riskAssessmentDbo.Name,
                    riskAssessmentDbo.Configuration,
                    riskAssessmentDbo.OrganisationId,
                    riskAssessmentDbo.RiskScoreMaxLimit,
                    riskAssessmentDbo.ModifiedBy,
                    ModifiedOn = DateTime.UtcNow,
                    Status = (int)riskAssessmentDbo.Status
                };

                isOpened = OpenConnection();

                // Matching on both id and organisation_id means an id that belongs to another
                // organisation updates nothing, and the method then returns false.
                var query = @"
            UPDATE risk_assessment_types
            SET 
                name = @Name, 
                configuration = @Configuration,
                risk_score_max_limit = @RiskScoreMaxLimit,
                modified_by = @ModifiedBy, 
                modified_on = @ModifiedOn,
                status = @Status
            WHERE 
                id = @Id 
                AND organisation_id = @OrganisationId;";

                // True when MySQL reports at least one affected row.
                return await _conn.ExecuteAsync(query, param) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get a risk assessment type by name
        /// </summary>
        /// <param name="orgId">Identity of the organisation</param>
        /// <param name="riskAssessmentTypeName">Name of the risk assessment type</param>
        /// <returns>Nullable integer of the risk assessment type id.</returns>
        public Nullable<int> GetRiskAssessmentTypeByName(int orgId, string riskAssessmentTypeName)
        {
            bool isOpened = false;

            try
            {
                // Only active types count, and the query's LIMIT 1 picks a single id if several
                // active types share the name.
                var param = new
                {
                    OrgId = orgId,
                    Name = riskAssessmentTypeName,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // A synchronous buffered query; FirstOrDefault turns an empty result into null,
                // which is the method's "not found" value.
                return _conn.Query<int?>("SELECT id \r\n                         FROM risk_assessment_types \r\n                         WHERE organisation_id = @OrgId \r\n                         AND name = @Name \r\n                         AND status = @Status\r\n                         LIMIT 1;", param, null, true, null, null).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Get a List of existing Risk Assessment Uids By Organisation
        /// </summary>
        /// <param name="orgId">Identity of the organisation</param>
        /// <returns>List of Uids</returns>
        public async Task<List<string>> GetExistingHiraUids(int orgId)
        {
            bool isOpened = false;
            try
            {
                // There is no status filter, so uids of risk assessments with any status are
                // returned.
                var param = new
                {
                    OrgId = orgId
                };

                isOpened = OpenConnection();
                return (await _conn.QueryAsync<string>(@"
            SELECT uid 
            FROM risk_assessments 
            WHERE organisation_id = @OrgId", param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get risk assessment type short code by identity of the risk assessment type
        /// </summary>
        /// <param name="organisationId">Identity of the organisation</param>
        /// <param name="riskAssessmentTypeId">Identity of the risk assessment type</param>
        /// <returns>Short code</returns>
        public string GetRiskAssessmentTypeShortCode(int organisationId, int riskAssessmentTypeId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                // Filters on organisation, type id and active status together.
                var param = new
                {
                    OrganisationId = organisationId,
                    RiskAssessmentTypeId = riskAssessmentTypeId,
                    Status = (int)RecordStatus.Active
                };

                // QueryFirstOrDefault returns null when the type does not exist, is inactive or
                // belongs to another organisation.
                return _conn.QueryFirstOrDefault<string>(@"SELECT short_code 
                         FROM risk_assessment_types 
                         WHERE organisation_id = @OrganisationId 
                         AND id = @RiskAssessmentTypeId 
                         AND status = @Status", param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update a new short code for a given Risk Assessment Type
        /// </summary>
        /// <param name="typeId">Identity of the risk assessment type</param>
        /// <param name="shortCode">Value of the short code</param>
        /// <param name="modifiedBy">Identity of the user making the change</param>
        /// <returns>Boolean Indicating success.</returns>
        public bool UpdateRiskAssessmentTypeShortCode(int typeId, string shortCode, int modifiedBy)
        {
            var isOpened = false;

            try
            {
                // ModifiedOn is taken from the UTC clock when the call is made.
                var param = new
                {
                    TypeId = typeId,
                    ShortCode = shortCode,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow
                };

                isOpened = OpenConnection();
                // Matches on the type id alone, with no organisation or status condition, and
                // returns false when no row has that id.
                return _conn.Execute(@"UPDATE risk_assessment_types 
                         SET short_code = @ShortCode, 
                             modified_by = @ModifiedBy, 
                             modified_on = @ModifiedOn 
                         WHERE id = @TypeId", param) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Get Risk Assessment Type details, not the configuration, but the ID, Name, and ShortCode
        /// by organisation id.
        /// </summary>
        /// <param name="orgId">Identity of the organisation</param>
        /// <returns>List of RiskAssessmentTypeDBO</returns>
        public List<RiskAssessmentTypeDBO> GetRiskAssessmentTypesByOrgId(int orgId)
        {
            bool isOpened = false;

            try
            {
                // Returns only active types of the organisation.
                var param = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();
                // Selects only Id, Name and ShortCode, so every other property of each
                // RiskAssessmentTypeDBO keeps its default value.
                return _conn.Query<RiskAssessmentTypeDBO>(@"SELECT 
                            id AS Id,
                            name AS Name,
                            short_code AS ShortCode
                         FROM risk_assessment_types
                         WHERE organisation_id = @OrgId AND status = @Status",
                    param, null, true, null, null).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Risk Assessment Document Numbers by Organisation
        /// </summary>
        /// <param name="organisationId">Identity of the organisation</param>
        /// <returns>List of document numbers</returns>
        public async Task<List<string>> GetExistingHiraDocNumbersByOrg(int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                // Unlike GetExistingHiraUids, this returns document numbers of active assessments
                // only.
                var param = new
                {
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                var docNumbers = await _conn.QueryAsync<string>(@"SELECT document_number 
                                 FROM risk_assessments 
                                 WHERE organisation_id = @OrganisationId 
                                 AND status = @Status", param);
                return docNumbers.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get all active site IDs associated with a given Risk Assessment Type.
        /// </summary>
        /// <param name="typeId">Risk assessment type Identity ID</param>
        /// <returns>List of Site IDs</returns>
        public async Task<List<int>> GetActiveSiteIdsByRiskAssessmentTypeId(int typeId)
        {
            // Does not call OpenConnection or CloseConnection and uses _conn as it stands. The
            // module is found by the name HIRA in mimeto_modules; when no such module exists, the
            // subquery yields NULL, the equality matches nothing and the list comes back empty.
            var param = new
            {
                RiskAssessmentTypeId = typeId,
                Status = RecordStatus.Active,
                ModuleName = "HIRA"
            };

            // Only associations that are themselves active are returned.
            var siteIds = await _conn.QueryAsync<int>(@"SELECT site_id FROM site_module_association
                           WHERE module_type_id = @RiskAssessmentTypeId
                           AND module_id = (SELECT id FROM mimeto_modules 
                              WHERE name = @ModuleName LIMIT 1)
                           AND status = @Status;", param);
            return siteIds.ToList();
        }

        /// <summary>
        /// Bulk create Risk Assessment Type Site mappings.
        /// </summary>
        /// <param name="mappings">List of mappings to create</param>
        public async Task BulkInsertRiskAssessmentTypeSiteMappings(List<RiskAssessmentTypeSiteDBO> mappings)
        {
            bool isOpened = false;

            try
            {
                // Opens the connection once for the whole batch, which Dapper then runs element by
                // element.
                isOpened = OpenConnection();

                // Given a sequence of parameter objects, Dapper runs the statement once per
                // element, so each mapping becomes its own INSERT ... SELECT. The organisation id
                // is copied from the type row, so a mapping whose type id has no row in
                // risk_assessment_types inserts nothing. The module id comes from the same HIRA
                // lookup as above, and each mapping's own Status is written as given.
                await _conn.ExecuteAsync(@" 
                INSERT INTO site_module_association
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                SELECT
                    t.organisation_id,
                    @SiteId,
                    (SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1),
                    @RiskAssessmentTypeId,
                    @Status,
                    @CreatedOn
                FROM risk_assessment_types t
                WHERE t.id = @RiskAssessmentTypeId;",
                   mappings.Select(x => new
                   {
                       x.RiskAssessmentTypeId,
                       x.SiteId,
                       x.Status,
                       CreatedOn = DateTime.UtcNow,
                       ModuleName = "HIRA"
                   })).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Remove Risk Assessment Type Site mappings
        /// </summary>
        /// <param name="riskAssessmentTypeId">Identity of the risk assessment type to remove</param>
        /// <param name="siteIdsToRemove">A list of Site IDs to remove from mapping for the risk assessment type</param>
        /// <returns>boolean indicating success</returns>
        public async Task<bool> RemoveSpecificRiskAssessmentTypeSiteMappings(int riskAssessmentTypeId, List<int> siteIdsToRemove)
        {
            // Returns before isOpened exists or any connection is opened.
            if (siteIdsToRemove == null || !siteIdsToRemove.Any())
            {
                return true; // Nothing to do
            }

            bool isOpened = false;

            try
            {
                // Soft removal: matching associations get the Inactive status and an updated_on
                // time in UTC.
                var param = new
                {
                    RiskAssessmentTypeId = riskAssessmentTypeId,
                    SiteIds = siteIdsToRemove,
                    Status = RecordStatus.Inactive,
                    UpdatedOn = DateTime.UtcNow,
                    ModuleName = "HIRA"
                };

                isOpened = OpenConnection();

                // Limited to HIRA associations of this one type and the listed sites; Dapper
                // expands SiteIds into the IN clause.
                var updateQuery = @"UPDATE site_module_association 
                                SET status = @Status,
                                        updated_on = @UpdatedOn
                                WHERE module_type_id = @RiskAssessmentTypeId 
                                    AND module_id = (SELECT id FROM mimeto_modules 
                                        WHERE name = @ModuleName LIMIT 1)
                                    AND site_id IN @SiteIds;";

                var affectedRows = await _conn.ExecuteAsync(updateQuery, param);

                // False when no association matched, for example when none of the listed sites was
                // mapped to the type.
                return affectedRows > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

    }
}
