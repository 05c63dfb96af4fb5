/*
 * Reads and writes risk assessment data: task titles and task links, per-organisation status rows
 * and their positions, activities and their sub-activity links, approvers with their levels and
 * approval flags, the assessment's status, and two lists for period reports and pending-approval
 * reminders. Methods that take an IDbTransaction hand it to Dapper, so their writes commit or roll
 * back with the caller's transaction, which must have been begun on the same _conn. Most reads are
 * scoped by organisation through a join to risk_assessments or an organisation column. Active
 * records are matched against RecordStatus.Active, and soft deletes set RecordStatus.Inactive
 * rather than removing rows.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class RiskAssessmentRepo : BaseRepo
    {
        /// <summary>
        /// Resolves the ids to titles in one query and joins them into a single comma-separated
        /// line. When no id matches an active task, joining the empty sequence gives an empty
        /// string.
        /// </summary>
        public string GetTaskNames(int organisationId, List<int> taskIds)
        {
            bool isOpened = false;
            // An empty or null list returns an empty string without opening a connection, because
            // an IN clause with no values would not be valid SQL.
            if (taskIds == null || !taskIds.Any())
            {
                return string.Empty;
            }

            try
            {
                // Status passes the RecordStatus enum directly. Dapper sends an enum as its
                // underlying integer, so this matches the (int) casts used elsewhere in this
                // class.
                var parameters = new
                {
                    TaskIds = taskIds,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // Only active tasks of this organisation are included, so ids that are inactive or
                // belong to another organisation are silently left out. The titles are sorted
                // alphabetically, not in the order of taskIds.
                var taskTitles = _conn.Query<string>(@"SELECT task_title 
                                FROM tasks 
                                WHERE id IN @TaskIds
                                    AND organisation_id = @OrganisationId
                                    AND status = @Status
                                ORDER BY task_title", parameters);
                // For example, the titles "Lifting" and "Welding" give "Lifting, Welding".
                return string.Join(", ", taskTitles);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns an empty list when the assessment has no active task links.
        /// </summary>
        public async Task<List<int>> GetHiraAssociatedTaskIds(int riskAssessmentId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    RiskAssessmentId = riskAssessmentId,
                    Status = RecordStatus.Active
                };

                // Every method opens the connection only if needed and closes it only when it
                // opened it here. This lets it take part in a caller's open connection or
                // transaction.
                isOpened = OpenConnection();
                // There is no ORDER BY, so the ids come in the order the database returns them,
                // and a task linked twice by active rows appears twice.
                var taskIds = await _conn.QueryAsync<int>(@"SELECT task_id 
                                FROM risk_assessment_tasks 
                                WHERE risk_assessment_id = @RiskAssessmentId AND 
                                      status = @Status", parameters);
                return taskIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Every call adds a new status row, even when one for the same enum member already exists.
        /// Name, past-tense name and description all get the member's name, and position gets its
        /// numeric value. A member with value 3 is therefore stored with position 3, until
        /// UpdatePositions sets positions by name.
        /// </summary>
        public async Task InsertRiskAssessmentStatusAsync(int orgId, RiskAssessmentStatusEnum status)
        {
            // Prepare insert parameters via an anonymous object
            var param = new
            {
                OrgId = orgId,
                Name = status.ToString(),
                PastTenseName = status.ToString(),
                Position = (int)status,               // numeric position from enum
                StatusDescription = status.ToString(),
                Status = 1,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow
            };

            // created_by is looked up by display name inside the insert. With no such user the
            // subquery yields NULL, and with several users LIMIT 1 takes one of them.
            const string sql = @"
                INSERT INTO risk_assessment_statuses 
                (organisation_id, name, past_tense_name, position, status_description, status, created_by, created_on, modified_on)
                VALUES 
                (@OrgId, @Name,  @PastTenseName, @Position, @StatusDescription, @Status,  (SELECT id FROM users WHERE display_name = 'System User' LIMIT 1), @CreatedOn, @ModifiedOn);";

            // Unlike the other methods, this does not open the connection itself, so the caller
            // must already have _conn open.
            await _conn.ExecuteAsync(sql, param);
        }

        /// <summary>
        /// The rows are selected by assessment id alone; no organisation or status filter applies.
        /// </summary>
        public async Task<int> DeleteRiskAssessmentReminderStatusById(int riskAssessmentId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    RiskAssessmentId = riskAssessmentId,
                };

                isOpened = OpenConnection();

                // This is a hard delete of every reminder-status row for the assessment, and it
                // returns the number of rows removed, which is 0 when there were none.
                return await _conn.ExecuteAsync(@"DELETE from risk_assessment_reminder_status 
                         WHERE risk_assessment_id = @RiskAssessmentId", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Nothing here checks for an existing link, so calling this twice for the same activity
        /// and sub-activity adds two link rows.
        /// </summary>
        public async Task<int> InsertActivitySubactivityLinkAsync(int orgId, int activityId, int subactivityId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                // At creation the creator is also recorded as the modifier, and both times are
                // taken from the current UTC time.
                var parameters = new
                {
                    ActivityId = activityId,
                    SubActivityId = subactivityId,
                    CreatedBy = currentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = currentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = (int)RecordStatus.Active,
                    OrganisationId = orgId
                };

                isOpened = OpenConnection();
                // The insert and LAST_INSERT_ID run on the same connection, so the returned id is
                // the one for the link row just created.
                return await _conn.ExecuteScalarAsync<int>(@"
                        INSERT INTO risk_assessment_activity_subactivity 
                        (activity_id, sub_activity_id, created_by, created_on, modified_by, modified_on, status, organisation_id)
                        VALUES 
                        (@ActivityId, @SubActivityId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status, @OrganisationId);
                        SELECT LAST_INSERT_ID();", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the organisation's active activities sorted by name. When a departmentId is
        /// given, activities whose department_id is NULL are left out, because equality with NULL
        /// never matches in SQL.
        /// </summary>
        public async Task<List<RiskAssessmentActivityDBO>> GetRiskAssessmentActivitiesAsync(int organisationId, int? departmentId = null)
        {
            bool isOpened = false;
            var sqlQuery = new StringBuilder();

            try
            {
                sqlQuery.Append($@"
                        SELECT 
                            id AS Id,
                            name AS Name,
                            organisation_id AS OrganisationId,
                            type_id AS TypeId,
                            department_id AS DepartmentId,
                            created_by AS CreatedBy,
                            modified_by AS ModifiedBy,
                            created_on AS CreatedOn,
                            modified_on AS ModifiedOn,
                            status AS Status
                        FROM risk_assessment_activities
                        WHERE organisation_id = @OrganisationId
                          AND status = @Status");

                // When no department is given, activities from all departments of the organisation
                // are returned.
                if (departmentId.HasValue)
                {
                    sqlQuery.Append(" AND department_id = @DepartmentId");
                }

                sqlQuery.Append(" ORDER BY name ASC;");

                var queryParams = new
                {
                    OrganisationId = organisationId,
                    DepartmentId = departmentId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // DepartmentId is passed even when the clause is absent; Dapper ignores unused
                // parameters.
                return (await _conn.QueryAsync<RiskAssessmentActivityDBO>(sqlQuery.ToString(), queryParams)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<RiskAssessmentSubActivityDBO>> GetSubactivitiesByActivityIdAsync(int orgId, int activityId)
        {
            bool isOpened = false;
            var sqlQuery = new StringBuilder();

            try
            {
                // The condition on ras.activity_id in the WHERE clause discards unlinked
                // sub-activities, so the LEFT JOIN effectively acts as an inner join. Only
                // sub-activities with an active link to activityId come back.
                sqlQuery.Append($@"
                                SELECT 
                                rs.id AS Id,
                                rs.name AS Name,
                                rs.organisation_id AS OrganisationId,
                                rs.type_id AS TypeId,
                                rs.created_by AS CreatedBy,
                                rs.modified_by AS ModifiedBy,
                                rs.created_on AS CreatedOn,
                                rs.modified_on AS ModifiedOn,
                                ras.activity_id AS ActivityId,
                                rs.status AS Status
                                FROM risk_assessment_subactivities rs
                                LEFT JOIN risk_assessment_activity_subactivity ras 
                                ON ras.sub_activity_id = rs.id
                                AND ras.organisation_id = @OrganisationId
                                AND ras.status = @Status
                                WHERE rs.organisation_id = @OrganisationId
                                AND ras.activity_id = @ActivityId
                                AND rs.status = @Status
                                ORDER BY rs.name ASC;");

                // The same @OrganisationId and @Status apply to both the link row and the
                // sub-activity, so a link from another organisation or an inactive link is
                // ignored.
                var queryParams = new
                {
                    OrganisationId = orgId,
                    ActivityId = activityId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // A sub-activity linked to the activity by two active link rows comes back twice,
                // because nothing groups the joined rows.
                return (await _conn.QueryAsync<RiskAssessmentSubActivityDBO>(sqlQuery.ToString(), queryParams)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<int> BulkInsertRiskAssessmentApproversAsync(List<RiskAssessmentApproverDBO> approvers, System.Data.IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // An empty list runs no insert and returns 0. With a null transaction each
                // approver row is written on its own, so a failure part way through leaves the
                // earlier rows in place. With the caller's transaction, the whole list commits or
                // rolls back together.
                string sql = @"INSERT INTO risk_assessment_approvers 
                                (risk_assessment_id, mimeto_role_id, user_id, sequence, 
                                level_of_approver, is_approved, status, created_on, 
                                created_by, modified_on, modified_by) 
                                 VALUES (@RiskAssessmentId, @MimetoRoleId, @UserId, @Sequence,
                                @LevelOfApproverString, @IsApproved, @Status, @CreatedOn, 
                                @CreatedBy, @ModifiedOn, @ModifiedBy);";
                // Passing the list makes Dapper run the insert once per approver, and the return
                // value is the total number of rows inserted. LevelOfApproverString must be set on
                // each item, because it is the value stored in level_of_approver.
                return await _conn.ExecuteAsync(sql, approvers, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<int> DeleteRiskAssessmentApproversByLevelAsync(int riskAssessmentId, int modifiedBy, RiskAssessmentApproverLevel levelOfApprover, System.Data.IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // levelOfApprover is compared by its enum member name, so level_of_approver must
                // hold that name as text for rows to match. The update is not scoped by
                // organisation; the assessment id and level alone select the rows.
                var parameters = new
                {
                    DeletedStatus = RecordStatus.Inactive,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    RiskAssessmentId = riskAssessmentId,
                    LevelOfApprover = levelOfApprover.ToString()
                };
                // This is a soft delete: rows become inactive rather than being removed. Rows that
                // are already inactive are excluded, so the count reflects only approvers actually
                // deactivated.
                string query = @"UPDATE risk_assessment_approvers
                                 SET status = @DeletedStatus,
                                     modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy
                                 WHERE risk_assessment_id = @RiskAssessmentId AND level_of_approver = @LevelOfApprover AND status != @DeletedStatus";

                return await _conn.ExecuteAsync(query, parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the active approvers of an assessment within the organisation, in approval order
        /// by sequence. Unlike GetApproversByRiskAssessmentId, this method does not check the
        /// assessment's own status.
        /// </summary>
        public async Task<List<RiskAssessmentApproverResponseDTO>> GetRiskAssessmentApproversByRiskAssessmentId(int organisationId, int riskAssessmentId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    RiskAssessmentId = riskAssessmentId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // The users join also requires an active user. An approver whose user is inactive
                // or missing still comes back, with ApproverName null.
                var results = await _conn.QueryAsync<RiskAssessmentApproverResponseDTO>(@"
                                SELECT 
                                    appr.id AS ApproverId,
                                    appr.risk_assessment_id AS RiskAssessmentId,
                                    appr.mimeto_role_id AS MimetoRoleId,
                                    appr.user_id AS ApproverUserId,
                                    appr.is_approved AS IsApproved,
                                    appr.sequence AS Sequence,
                                    appr.level_of_approver AS LevelOfApprover,
                                    appr.modified_on AS ModifiedOn,
                                    appru.display_name AS ApproverName
                                FROM risk_assessment_approvers appr
                                INNER JOIN risk_assessments r ON r.id = appr.risk_assessment_id
                                LEFT JOIN users appru ON appru.id = appr.user_id AND appru.status = @Status
                                WHERE appr.risk_assessment_id = @RiskAssessmentId
                                  AND r.organisation_id = @OrganisationId
                                  AND appr.status = @Status
                                ORDER BY appr.sequence ASC", parameters);

                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Both the approver row and its assessment must be active, and the assessment must belong
        /// to orgId.
        /// </summary>
        public RiskAssessmentApproverDBO GetRiskAssessmentApproverById(int approverUserId, int riskAssessmentId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new
                {
                    ApproverId = approverUserId,
                    RiskAssessmentId = riskAssessmentId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                // Matches on user_id, not on the approver row id. If the same user appears at
                // several levels, only one arbitrary row is returned, or null when there is none.
                return _conn.QueryFirstOrDefault<RiskAssessmentApproverDBO>(@"
                            SELECT 
                                ra.id AS Id,
                                ra.risk_assessment_id AS RiskAssessmentId,
                                ra.mimeto_role_id AS MimetoRoleId,
                                ra.user_id AS UserId,
                                ra.level_of_approver AS LevelOfApprover,
                                ra.sequence AS Sequence,
                                ra.is_approved AS IsApproved,
                                ra.created_on AS CreatedOn,
                                ra.modified_on AS ModifiedOn,
                                ra.created_by AS CreatedBy,
                                ra.modified_by AS ModifiedBy,
                                ra.status AS Status
                            FROM risk_assessment_approvers ra
                            INNER JOIN risk_assessments r ON r.id = ra.risk_assessment_id
                            WHERE ra.user_id = @ApproverId
                              AND ra.risk_assessment_id = @RiskAssessmentId
                              AND r.organisation_id = @OrgId
                              AND ra.status = @Status
                              AND r.status = @Status
                            LIMIT 1;", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<bool> MarkApproverAsApproved(int approverId, int riskAssessmentId, int orgId, int modifiedBy, System.Data.IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // modified_on is set from the database clock by UTC_TIMESTAMP, while the other
                // writes in this class take DateTime.UtcNow from the application.
                isOpened = OpenConnection();
                var parameters = new
                {
                    ApproverId = approverId,
                    RiskAssessmentId = riskAssessmentId,
                    OrgId = orgId,
                    ModifiedBy = modifiedBy,
                    Status = RecordStatus.Active
                };

                // This matches on the approver row id, unlike GetRiskAssessmentApproverById, which
                // matches on the user. It returns false when no active row matches, including when
                // the assessment belongs to another organisation.
                return await _conn.ExecuteAsync(@"
                            UPDATE risk_assessment_approvers ra
                            INNER JOIN risk_assessments r ON r.id = ra.risk_assessment_id
                            SET 
                            ra.is_approved = 1,
                            ra.modified_by = @ModifiedBy,
                            ra.modified_on = UTC_TIMESTAMP
                            WHERE 
                            ra.id = @ApproverId
                            AND ra.risk_assessment_id = @RiskAssessmentId
                            AND r.organisation_id = @OrgId
                            AND ra.status = @Status
                            AND r.status = @Status;", parameters, transaction) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the active approvers of an active assessment in the organisation, or an empty
        /// list when the assessment is inactive or belongs to another organisation. There is no
        /// ORDER BY, so a caller that needs approval order must sort by Sequence.
        /// </summary>
        public List<RiskAssessmentApproverDBO> GetApproversByRiskAssessmentId(int riskAssessmentId, int organisationId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    RiskAssessmentId = riskAssessmentId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<RiskAssessmentApproverDBO>(@"
                        SELECT 
                            ra.id AS Id,
                            ra.risk_assessment_id AS RiskAssessmentId,
                            ra.mimeto_role_id AS MimetoRoleId,
                            ra.user_id AS UserId,
                            ra.is_approved AS IsApproved,
                            ra.sequence AS Sequence,
                            ra.level_of_approver AS LevelOfApprover,
                            ra.created_on AS CreatedOn,
                            ra.modified_on AS ModifiedOn,
                            ra.created_by AS CreatedBy,
                            ra.modified_by AS ModifiedBy,
                            ra.status AS Status
                        FROM risk_assessment_approvers ra
                        INNER JOIN risk_assessments r ON r.id = ra.risk_assessment_id
                        WHERE ra.risk_assessment_id = @RiskAssessmentId
                          AND r.organisation_id = @OrganisationId
                          AND ra.status = @Status
                          AND r.status = @Status", parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// If several active rows share the name, QueryFirstOrDefault takes the first one the
        /// database returns, as the query has no ORDER BY. The Id found is the kind of value stored
        /// in risk_assessments.risk_assessment_status_id, which GetClosedRiskAssessmentsForPeriod
        /// joins back to this table.
        /// </summary>
        public RiskAssessmentStatusDBO GetRiskAssessmentStatusByName(int organisationId, string name)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new 
                {
                    OrganisationId = organisationId,
                    Name = name,
                    Status = RecordStatus.Active
                };

                // Returns null when no active status with this exact name exists for the
                // organisation.
                return _conn.QueryFirstOrDefault<RiskAssessmentStatusDBO>(@"SELECT id AS Id, 
                                name AS Name, 
                                organisation_id AS OrganisationId, 
                                status AS Status, 
                                created_by AS CreatedBy, 
                                created_on AS CreatedOn, 
                                modified_by AS ModifiedBy, 
                                modified_on AS ModifiedOn
                         FROM risk_assessment_statuses 
                         WHERE organisation_id = @OrganisationId 
                           AND name = @Name 
                           AND status = @Status", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// statusId is written as given; nothing here checks that it names a row of
        /// risk_assessment_statuses in the same organisation.
        /// </summary>
        public async Task<bool> UpdateRiskAssessmentStatusAsync(int orgId, int riskAssessmentId, int statusId, int modifiedBy, System.Data.IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new
                {
                    StatusId = statusId,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow,
                    Id = riskAssessmentId,
                    OrganisationId = orgId
                };

                // The status is not checked here, so inactive assessments can also be updated. It
                // returns false when the id does not match within the organisation.
                return await _conn.ExecuteAsync(@"UPDATE risk_assessments
                         SET risk_assessment_status_id = @StatusId,
                             modified_by = @ModifiedBy,
                             modified_on = @ModifiedOn
                         WHERE id = @Id AND organisation_id = @OrganisationId", parameters, transaction) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds an activity id by exact name. A null departmentId turns the department condition
        /// off, so the name is searched across all departments, while a given id must match
        /// exactly. ExecuteScalarAsync returns null when no row matches, and with several matches
        /// LIMIT 1 takes one in no set order.
        /// </summary>
        public async Task<int?> GetRiskAssessmentActivityIdByNameAsync(
            string name,
            int orgId,
            int? departmentId,
            System.Data.IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    Name = name,
                    OrgId = orgId,
                    DepartmentId = departmentId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int?>(@"
                                  SELECT id
                                  FROM risk_assessment_activities
                                  WHERE name = @Name 
                                  AND organisation_id = @OrgId
                                  AND (@DepartmentId IS NULL OR department_id = @DepartmentId)
                                  AND status = @Status
                                  LIMIT 1", parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The status join is LEFT, but the WHERE test on ras.name drops assessments with no status
        /// row. Only assessments with a matching status name come back. The site join also requires
        /// a location whose status and is_active both equal the active value, and SiteName is null
        /// otherwise.
        /// </summary>
        public async Task<List<RiskAssessmentResponseDTO>> GetClosedRiskAssessmentsForPeriod(
            int orgId, DateTime fromDate, DateTime toDate)
        {
            bool isOpened = false;
            try
            {
                // toDate is compared together with its time, so a toDate at midnight of the last
                // day leaves out edits made later that day.
                var parameters = new
                {
                    OrgId = orgId,
                    FromDate = fromDate,
                    ToDate = toDate,
                    ActiveStatus = (int)RecordStatus.Active,
                    RiskAssessmentStatus = RiskAssessmentStatusEnum.Reviewed.ToString()
                };

                isOpened = OpenConnection();
                // A "closed" assessment here is one whose status name equals the Reviewed enum
                // name. The period filters on modified_on, inclusive at both ends, so any later
                // edit moves a record out of or into the window.
                return (await _conn.QueryAsync<RiskAssessmentResponseDTO>(@"
                        SELECT
                            ra.id AS Id,
                            ra.uid AS Uid,
                            ra.organisation_id AS OrganisationId,
                            ra.title AS Title,
                            ra.document_number AS DocumentNumber,
                            ra.department_id AS DepartmentId,
                            ra.company_id AS CompanyId,
                            ra.site_id AS SiteId,
                            il.location_name AS SiteName,
                            ra.due_date AS DueDate,
                            ra.risk_assessment_status_id AS RiskAssessmentStatusId,
                            ras.name AS RiskAssessmentStatusName,
                            ra.created_on AS CreatedOn,
                            ra.modified_on AS ModifiedOn,
                            ra.risk_assessment_type_id AS RiskAssessmentTypeId,                
                            rat.name AS RiskAssessmentTypeName,
                            u.display_name AS CreatedByName
                        FROM risk_assessments ra
                        LEFT JOIN incident_locations il 
                            ON il.id = ra.site_id 
                            AND il.status = @ActiveStatus 
                            AND il.is_active = @ActiveStatus
                        LEFT JOIN risk_assessment_statuses ras 
                            ON ras.id = ra.risk_assessment_status_id
                        LEFT JOIN risk_assessment_types rat 
                            ON rat.id = ra.risk_assessment_type_id 
                        LEFT JOIN users u 
                            ON u.id = ra.created_by 
                        WHERE 
                            ra.organisation_id = @OrgId
                            AND ra.modified_on >= @FromDate
                            AND ra.modified_on <= @ToDate
                            AND ra.status = @ActiveStatus
                            AND ras.name = @RiskAssessmentStatus;", parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs the five updates as one command under the caller's transaction, so they commit or
        /// roll back with it. The names must match the status rows' text exactly. The positions set
        /// here overwrite the ones InsertRiskAssessmentStatusAsync took from the enum values.
        /// </summary>
        public void UpdatePositions(int orgId, System.Data.IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new
                {
                    OrgId = orgId
                };

                // Positions are fixed by status name for this organisation only. A status whose
                // name is not in this list keeps its existing position, and a name that has no row
                // is simply skipped.
                _conn.Execute(@"
                                UPDATE risk_assessment_statuses SET position = 1 WHERE name = 'Draft' AND organisation_id = @OrgId;
                                UPDATE risk_assessment_statuses SET position = 2 WHERE name = 'Submitted' AND organisation_id = @OrgId;
                                UPDATE risk_assessment_statuses SET position = 3 WHERE name = 'Partially Approved' AND organisation_id = @OrgId;
                                UPDATE risk_assessment_statuses SET position = 4 WHERE name = 'Approved' AND organisation_id = @OrgId;
                                UPDATE risk_assessment_statuses SET position = 5 WHERE name = 'Issued' AND organisation_id = @OrgId;",
                            parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// UserName and MimetoRoleName are null when the user or role row is missing, and the
        /// assessment's own status is not checked. The rows come in no set order.
        /// </summary>
        public async Task<List<RiskAssessmentApproverDBO>> GetApproversByRiskAssessmentIds(List<int> riskAssessmentIds)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    RiskAssessmentIds = riskAssessmentIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // There is no organisation filter, so the ids given must already be restricted by
                // the caller. An empty list produces an IN clause with no values.
                return (await _conn.QueryAsync<RiskAssessmentApproverDBO>(@"
                        SELECT 
                            ra.id AS Id,
                            ra.risk_assessment_id AS RiskAssessmentId,
                            ra.mimeto_role_id AS MimetoRoleId,
                            ra.user_id AS UserId,
                            ra.is_approved AS IsApproved,
                            ra.sequence AS Sequence,
                            ra.level_of_approver AS LevelOfApprover,
                            ra.status AS Status,
                            u.display_name AS UserName,
                            ar.name AS MimetoRoleName
                        FROM risk_assessment_approvers AS ra
                        LEFT JOIN users AS u ON u.id = ra.user_id
                        LEFT JOIN mimeto_roles AS ar ON ar.id = ra.mimeto_role_id
                        WHERE ra.risk_assessment_id IN @RiskAssessmentIds
                          AND ra.status = @Status;", parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// userIds and statusIds are copied with ToList, so a null list throws
        /// ArgumentNullException before the connection is opened.
        /// </summary>
        public List<RiskAssessmentReminderResponseDTO> GetPendingRiskAssessments(
            List<int> userIds,
            List<int> statusIds,
            DateTime currentDate)
        {
            bool isOpened = false;
            try
            {
                // Financial year starts on 1 April: a currentDate of 15 Feb 2024 gives 1 Apr 2023,
                // while 10 Jun 2024 gives 1 Apr 2024. Only assessments created from that date up
                // to currentDate are listed.
                var financialYearStartDate = currentDate.Month >= 04
                    ? new DateTime(currentDate.Year, 04, 01)
                    : new DateTime(currentDate.Year - 1, 04, 01);
                // EndDate is currentDate including its time, and BETWEEN is inclusive. An
                // assessment created later on the same day than currentDate's time is therefore
                // left out.
                var parameters = new
                {
                    UserIds = userIds.ToList(),
                    StatusIds = statusIds.ToList(),
                    StartDate = financialYearStartDate,
                    EndDate = currentDate,
                    ActiveStatus = RecordStatus.Active
                };

                // There is no organisation filter; the user ids alone limit which assessments
                // appear. The type and site joins also require active rows, so TypeName or
                // SiteName is null otherwise.
                isOpened = OpenConnection();
                // One approval row per matching approver exists, so an assessment with two pending
                // approvers from userIds would appear twice. The GROUP BY collapses these to a
                // single row per assessment.
                return _conn.Query<RiskAssessmentReminderResponseDTO>(@"
                                SELECT 
                                    ra.id AS Id,
                                    ra.uid AS Uid,
                                    ra.organisation_id AS OrganisationId,
                                    ra.created_on AS CreatedOn,
                                    rat.name AS TypeName,
                                    il.location_name AS SiteName,
                                    u.display_name AS CreatedByName
                                FROM risk_assessments ra
                                INNER JOIN risk_assessment_approvers raa ON ra.id = raa.risk_assessment_id
                                LEFT JOIN risk_assessment_types rat ON ra.risk_assessment_type_id = rat.id AND rat.status = @ActiveStatus
                                LEFT JOIN incident_locations il ON ra.site_id = il.id AND il.status = @ActiveStatus
                                LEFT JOIN users u ON ra.created_by = u.id
                                WHERE raa.user_id IN @UserIds
                                  AND raa.is_approved = 0
                                  AND ra.risk_assessment_status_id IN @StatusIds
                                  AND ra.created_on BETWEEN @StartDate AND @EndDate
                                  AND ra.status = @ActiveStatus
                                  AND raa.status = @ActiveStatus
                                GROUP BY ra.id, ra.uid, ra.organisation_id, ra.created_on, rat.name, il.location_name, u.display_name
                                ORDER BY ra.created_on DESC", parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
