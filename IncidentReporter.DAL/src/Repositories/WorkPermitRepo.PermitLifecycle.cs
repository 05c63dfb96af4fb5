/*
 * Reads and writes work permits and their related rows (checks, approvers, clarifications,
 * extensions and extension approvers, history, attachments, categories and category-site mappings)
 * as MySQL-style SQL through Dapper. Methods that take an IDbTransaction run on that transaction's
 * connection, so their inserts and updates commit or roll back together with the caller's other
 * steps. All other methods wrap their work in OnConnection or OnConnectionAsync, which pair
 * OpenConnection with CloseConnection around the shared _conn. Deletes are mostly soft: the status
 * column is set to RecordStatus.Inactive, and most reads keep only rows whose status is
 * RecordStatus.Active. Ids of new rows come back through SELECT LAST_INSERT_ID() in the same
 * command, which reads the id generated on that same connection.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The work permit (V1) reads and writes that WorkPermitBLL calls: permits, their checks,
    /// approvers, clarifications, extensions with their approvers, history attachments and the
    /// categories with their site mappings. Methods taking a transaction run on its connection.
    /// </summary>
    public partial class WorkPermitRepo
    {
        /// <summary>
        /// Select list for work_permit_approvers, written for a table aliased "a". Any query that
        /// uses it must alias the table that way. level_of_approver is selected twice, so one
        /// column fills both ApproverLevel and ApproverLevelString on the model.
        /// </summary>
        private const string ApproverColumns = @"a.id AS Id, a.work_permit_id AS WorkPermitId, a.mimeto_role_id AS MimetoRoleId,
                a.user_id AS UserId, a.work_permit_status_id AS WorkPermitStatusId, a.action_date AS ActionDate,
                a.is_approved AS IsApproved, a.sequence AS Sequence, a.level_of_approver AS ApproverLevel,
                a.level_of_approver AS ApproverLevelString, a.created_on AS CreatedOn, a.modified_on AS ModifiedOn,
                a.created_by AS CreatedBy, a.modified_by AS ModifiedBy, a.status AS Status";

        /// <summary>
        /// Same mapping as ApproverColumns, but for work_permit_extension_approvers. It adds
        /// extension_id and has no work_permit_status_id. It also expects the alias "a".
        /// </summary>
        private const string ExtensionApproverColumns = @"a.id AS Id, a.work_permit_id AS WorkPermitId, a.extension_id AS ExtensionId,
                a.mimeto_role_id AS MimetoRoleId, a.user_id AS UserId, a.action_date AS ActionDate,
                a.is_approved AS IsApproved, a.sequence AS Sequence, a.level_of_approver AS ApproverLevel,
                a.level_of_approver AS ApproverLevelString, a.created_on AS CreatedOn, a.modified_on AS ModifiedOn,
                a.created_by AS CreatedBy, a.modified_by AS ModifiedBy, a.status AS Status";

        /// <summary>
        /// Select list for work_permit_clarifications under the alias "c". It is shared by the
        /// single-row, by-ids and pending reads so that all three fill WorkPermitClarificationDBO
        /// the same way.
        /// </summary>
        private const string ClarificationColumns = @"c.id AS Id, c.work_permit_id AS WorkPermitId, c.approver_id AS ApproverId,
                c.user_id AS UserId, c.clarification AS Clarification, c.answer AS Answer,
                c.clarification_status AS ClarificationStatus, c.clarified_by AS ClarifiedBy, c.created_by AS CreatedBy,
                c.created_on AS CreatedOn, c.modified_by AS ModifiedBy, c.modified_on AS ModifiedOn, c.status AS Status";

        /// <summary>
        /// Runs a synchronous action between OpenConnection and CloseConnection and returns its
        /// result. The flag OpenConnection returned is handed back to CloseConnection. Because the
        /// close sits in finally, it runs even when the query throws.
        /// </summary>
        private T OnConnection<T>(Func<T> action)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return action();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Async counterpart of OnConnection. The action is awaited inside the try, so the finally
        /// block, and with it CloseConnection, runs only after the query task has finished.
        /// Returning the task without awaiting it would close the connection while the query was
        /// still running.
        /// </summary>
        private async Task<T> OnConnectionAsync<T>(Func<Task<T>> action)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await action();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // ---- permits ----

        public Task<int> InsertWorkPermit(WorkPermitDBO wp, IDbTransaction tx)
        {
            // The insert and SELECT LAST_INSERT_ID() go in one command on the transaction's
            // connection, so the scalar returned is the new permit's id. created_on and
            // modified_on are both set to the database's UTC clock, not to values from the model.
            const string sql = @"INSERT INTO work_permits
                (uid, organisation_id, site_id, location, is_online, start_date, end_date, start_time, end_time, shift_id,
                 department_id, department_incharge_id, initiated_by, work_permit_status_id, due_date, description,
                 contractor, company_id, project_id, is_approved, status, created_by, created_on, modified_by, modified_on)
                VALUES
                (@Uid, @OrganisationId, @SiteId, @Location, @IsOnline, @StartDate, @EndDate, @StartTime, @EndTime, @ShiftId,
                 @DepartmentId, @DepartmentInchargeId, @InitiatedBy, @WorkPermitStatusId, @DueDate, @Description,
                 @Contractor, @CompanyId, @ProjectId, @IsApproved, @Status, @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, UTC_TIMESTAMP());
                SELECT LAST_INSERT_ID();";
            // Status is cast to int because the column stores the numeric value of the status
            // enum. The uid, organisation and creator fields are written only here;
            // UpdateWorkPermit never changes them.
            return tx.Connection.ExecuteScalarAsync<int>(sql, new
            {
                wp.Uid, wp.OrganisationId, wp.SiteId, wp.Location, wp.IsOnline, wp.StartDate, wp.EndDate, wp.StartTime, wp.EndTime,
                wp.ShiftId, wp.DepartmentId, wp.DepartmentInchargeId, wp.InitiatedBy, wp.WorkPermitStatusId, wp.DueDate,
                wp.Description, wp.Contractor, wp.CompanyId, wp.ProjectId, wp.IsApproved, Status = (int)wp.Status, wp.CreatedBy, wp.ModifiedBy
            }, tx);
        }

        /// <summary>
        /// Returns true when at least one row matched. A permit id from another organisation
        /// matches nothing because of the organisation_id condition, so the method returns false.
        /// </summary>
        public bool UpdateWorkPermit(WorkPermitDBO wp, IDbTransaction tx)
        {
            // Leaves uid, organisation_id, initiated_by, is_approved, status and the created_*
            // columns untouched. Those change only through the dedicated update and soft-delete
            // methods.
            const string sql = @"UPDATE work_permits SET
                    site_id = @SiteId, location = @Location, is_online = @IsOnline, start_date = @StartDate, end_date = @EndDate,
                    start_time = @StartTime, end_time = @EndTime, shift_id = @ShiftId, department_id = @DepartmentId,
                    department_incharge_id = @DepartmentInchargeId, work_permit_status_id = @WorkPermitStatusId, due_date = @DueDate,
                    description = @Description, contractor = @Contractor, company_id = @CompanyId, project_id = @ProjectId,
                    modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                WHERE id = @Id AND organisation_id = @OrganisationId";
            return tx.Connection.Execute(sql, new
            {
                wp.Id, wp.OrganisationId, wp.SiteId, wp.Location, wp.IsOnline, wp.StartDate, wp.EndDate, wp.StartTime, wp.EndTime,
                wp.ShiftId, wp.DepartmentId, wp.DepartmentInchargeId, wp.WorkPermitStatusId, wp.DueDate, wp.Description,
                wp.Contractor, wp.CompanyId, wp.ProjectId, wp.ModifiedBy
            }, tx) > 0;
        }

        /// <summary>
        /// Builds one filtered, paged permit list together with its total count. Each filter is
        /// added only when its value is present. The data query and the count query share the same
        /// WHERE text, so TotalRecords counts every matching permit, not just the returned page.
        /// </summary>
        public Task<WorkPermitListResponseDTO> GetAllWorkPermitsAsync(int orgId, WorkPermitFilterDTO filters)
        {
            return OnConnectionAsync(async () =>
            {
                // Organisation scope and active status are always applied. Every optional
                // condition below is ANDed onto them.
                var where = new List<string> { "wp.organisation_id = @OrgId", "wp.status = @Active" };
                // Each list filter is added only when the list is non-null and non-empty. Dapper
                // expands "IN @SiteIds" into one parameter per element, so an empty list never
                // reaches the SQL.
                if (filters.SiteIds != null && filters.SiteIds.Any()) where.Add("wp.site_id IN @SiteIds");
                if (filters.DepartmentId != null && filters.DepartmentId.Any()) where.Add("wp.department_id IN @DepartmentId");
                if (filters.WorkPermitStatusId != null && filters.WorkPermitStatusId.Any()) where.Add("wp.work_permit_status_id IN @WorkPermitStatusId");
                if (filters.InitiatedBy != null && filters.InitiatedBy.Any()) where.Add("wp.initiated_by IN @InitiatedBy");
                if (filters.ProjectIds != null && filters.ProjectIds.Any()) where.Add("wp.project_id IN @ProjectIds");
                // A permit matches the type filter when it has at least one active job-type row
                // whose category_id is in the list. EXISTS keeps a permit with several matching
                // job types from appearing more than once.
                if (filters.WorkPermitTypeId != null && filters.WorkPermitTypeId.Any())
                    where.Add("EXISTS (SELECT 1 FROM work_permit_job_types jt WHERE jt.work_permit_id = wp.id AND jt.status = @Active AND jt.category_id IN @WorkPermitTypeId)");
                if (filters.FromDate.HasValue) where.Add("wp.created_on >= @FromDate");
                // The upper bound is exclusive and set one day after ToDate. A ToDate at midnight
                // therefore still includes permits created any time during that day.
                if (filters.ToDate.HasValue) where.Add("wp.created_on < DATE_ADD(@ToDate, INTERVAL 1 DAY)");
                if (filters.IsApproved.HasValue) where.Add("wp.is_approved = @IsApproved");
                // The same pattern is matched against uid, description and location. The pattern
                // is the term wrapped in "%" (see Search below), so the term may appear anywhere
                // in the text.
                if (!string.IsNullOrWhiteSpace(filters.SearchTerm)) where.Add("(wp.uid LIKE @Search OR wp.description LIKE @Search OR wp.location LIKE @Search)");
                // Unless the caller may see all permits, only those the current user initiated or
                // holds an active approver row on are returned. The approver row may be approved
                // or pending.
                if (filters.SeeAllWorkPermits != WorkPermitAccessLevel.All)
                    where.Add("(wp.initiated_by = @CurrentUserId OR EXISTS (SELECT 1 FROM work_permit_approvers pa WHERE pa.work_permit_id = wp.id AND pa.status = @Active AND pa.user_id = @CurrentUserId))");
                // Narrows the list to permits where the current user still has an active approver
                // row with is_approved = 0. A permit the user has already approved at every level
                // drops out.
                if (filters.ShowPendingWithMe)
                    where.Add("EXISTS (SELECT 1 FROM work_permit_approvers pa WHERE pa.work_permit_id = wp.id AND pa.status = @Active AND pa.is_approved = 0 AND pa.user_id = @CurrentUserId)");

                // Joining with " AND " keeps the query valid in every case, because the list
                // always holds at least the two base conditions.
                string whereSql = string.Join(" AND ", where);
                // A missing or non-positive PageLimit means no paging: the limit becomes
                // int.MaxValue. A missing or non-positive PageNumber becomes page 1.
                int limit = filters.PageLimit.HasValue && filters.PageLimit.Value > 0 ? filters.PageLimit.Value : int.MaxValue;
                int page = filters.PageNumber.HasValue && filters.PageNumber.Value > 0 ? filters.PageNumber.Value : 1;
                string sql = $@"SELECT wp.id AS Id, wp.uid AS Uid, wp.organisation_id AS OrganisationId, wp.site_id AS SiteId,
                        il.location_name AS SiteName, wp.location AS Location, wp.department_id AS DepartmentId, d.name AS DepartmentName,
                        wp.department_incharge_id AS DepartmentInchargeId, wp.initiated_by AS InitiatedBy, u.display_name AS InitiatedByName,
                        wp.work_permit_status_id AS WorkPermitStatusId, s.name AS WorkPermitStatusName,
                        s.past_tense_name AS WorkPermitStatusPastTenseName, IFNULL(s.position, 0) AS WorkPermitStatusPosition,
                        wp.is_online AS IsOnline, wp.shift_id AS ShiftId, wp.start_date AS StartDate, wp.end_date AS EndDate,
                        wp.start_time AS StartTime, wp.end_time AS EndTime, wp.due_date AS DueDate, wp.description AS Description,
                        wp.contractor AS Contractor, wp.project_id AS ProjectId, wp.is_approved AS IsApproved, wp.status AS Status,
                        wp.created_on AS CreatedOn, wp.created_by AS CreatedBy, wp.modified_on AS ModifiedOn, wp.modified_by AS ModifiedBy
                    FROM work_permits wp
                    LEFT JOIN incident_locations il ON il.id = wp.site_id
                    LEFT JOIN departments d ON d.id = wp.department_id
                    LEFT JOIN users u ON u.id = wp.initiated_by
                    LEFT JOIN work_permit_statuses s ON s.id = wp.work_permit_status_id
                    WHERE {whereSql}
                    ORDER BY wp.id DESC
                    LIMIT @Offset, @Limit;
                    SELECT COUNT(*) FROM work_permits wp WHERE {whereSql};";
                // The offset is computed as a long so that a large page times a large limit cannot
                // overflow int. Example: PageNumber 3 and PageLimit 20 give Offset (3-1)*20 = 40
                // and Limit 20, which returns rows 41 to 60 in id-descending order. With no limit,
                // Offset is forced to 0.
                var p = new
                {
                    OrgId = orgId, Active = (int)RecordStatus.Active, filters.SiteIds, filters.DepartmentId, filters.WorkPermitStatusId,
                    filters.InitiatedBy, filters.ProjectIds, filters.WorkPermitTypeId, filters.FromDate, filters.ToDate, filters.IsApproved,
                    Search = "%" + filters.SearchTerm + "%", filters.CurrentUserId,
                    Offset = limit == int.MaxValue ? 0 : (long)(page - 1) * limit, Limit = limit
                };
                // QueryMultipleAsync sends the page query and the count query in a single round
                // trip. Their result sets must be read in the order they appear in the SQL.
                using (var multi = await _conn.QueryMultipleAsync(sql, p))
                {
                    var list = (await multi.ReadAsync<WorkPermitResponseDTO>()).ToList();
                    // ReadSingleAsync expects exactly one row, which COUNT(*) always produces,
                    // even when it is zero.
                    int total = await multi.ReadSingleAsync<int>();
                    return new WorkPermitListResponseDTO { WorkPermitList = list, TotalRecords = total };
                }
            });
        }

        /// <summary>
        /// Only an active permit of the given organisation is switched to Inactive. Calling it
        /// again for the same id matches no row and returns false.
        /// </summary>
        public Task<bool> SoftDeleteWorkPermitById(int orgId, int workPermitId)
        {
            return OnConnectionAsync(async () => await _conn.ExecuteAsync(
                "UPDATE work_permits SET status = @Deleted, modified_on = UTC_TIMESTAMP() WHERE id = @Id AND organisation_id = @OrgId AND status = @Active",
                new { Id = workPermitId, OrgId = orgId, Deleted = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }) > 0);
        }

        /// <summary>
        /// DISTINCT is needed because a permit can hold several active job-type rows with the same
        /// category and would otherwise be listed once per row.
        /// </summary>
        public Task<List<int>> GetAllWorkPermitsByWorkPermitCategoryId(int orgId, int categoryId)
        {
            // Both the permit and its job-type row must be active, so permits already soft-deleted
            // are not returned.
            return OnConnectionAsync(async () => (await _conn.QueryAsync<int>(
                @"SELECT DISTINCT wp.id FROM work_permits wp
                  JOIN work_permit_job_types jt ON jt.work_permit_id = wp.id AND jt.status = @Active
                  WHERE wp.organisation_id = @OrgId AND jt.category_id = @CategoryId AND wp.status = @Active",
                new { OrgId = orgId, CategoryId = categoryId, Active = (int)RecordStatus.Active })).ToList());
        }

        /// <summary>
        /// Soft-deletes the given permit ids within the organisation. There is no active-status
        /// condition, so ids that are already inactive only get a new modified_on.
        /// </summary>
        public Task SoftDeleteWorkPermitByCategoryId(int orgId, List<int> workPermitIds)
        {
            // A null or empty list returns a completed task without any database call.
            if (workPermitIds == null || !workPermitIds.Any()) return Task.FromResult(0);
            return OnConnectionAsync(() => _conn.ExecuteAsync(
                "UPDATE work_permits SET status = @Deleted, modified_on = UTC_TIMESTAMP() WHERE organisation_id = @OrgId AND id IN @Ids",
                new { OrgId = orgId, Ids = workPermitIds, Deleted = (int)RecordStatus.Inactive }));
        }

        /// <summary>
        /// No status condition is applied, so uids of soft-deleted permits are returned as well and
        /// still count as existing.
        /// </summary>
        public Task<List<string>> GetExistingWorkPermitUids(int orgId)
        {
            return OnConnectionAsync(async () => (await _conn.QueryAsync<string>(
                "SELECT uid FROM work_permits WHERE organisation_id = @OrgId AND uid IS NOT NULL", new { OrgId = orgId })).ToList());
        }

        /// <summary>
        /// Organisation-scoped status change on its own connection. A permit id from another
        /// organisation is simply not updated, and no result is returned to show it.
        /// </summary>
        public void UpdateWorkPermitStatus(int workPermitId, int orgId, int statusId)
        {
            OnConnection(() => _conn.Execute(
                "UPDATE work_permits SET work_permit_status_id = @StatusId, modified_on = UTC_TIMESTAMP() WHERE id = @Id AND organisation_id = @OrgId",
                new { Id = workPermitId, OrgId = orgId, StatusId = statusId }));
        }

        /// <summary>
        /// Status change inside the caller's transaction. It matches on the permit id alone.
        /// </summary>
        public Task UpdateWorkPermitStatus(int workPermitId, int statusId, IDbTransaction tx)
        {
            return tx.Connection.ExecuteAsync(
                "UPDATE work_permits SET work_permit_status_id = @StatusId, modified_on = UTC_TIMESTAMP() WHERE id = @Id",
                new { Id = workPermitId, StatusId = statusId }, tx);
        }

        /// <summary>
        /// Overwrites the permit's end date and end time with the values given, for example a later
        /// end carried over from an extension.
        /// </summary>
        public Task UpdateWorkPermitEndDateTime(int workPermitId, DateTime endDate, TimeSpan endTime)
        {
            return OnConnectionAsync(() => _conn.ExecuteAsync(
                "UPDATE work_permits SET end_date = @EndDate, end_time = @EndTime, modified_on = UTC_TIMESTAMP() WHERE id = @Id",
                new { Id = workPermitId, EndDate = endDate, EndTime = endTime }));
        }

        /// <summary>
        /// A null isApproved writes NULL to is_approved.
        /// </summary>
        public Task UpdateWorkPermitIsApproved(int workPermitId, bool? isApproved)
        {
            return OnConnectionAsync(() => _conn.ExecuteAsync(
                "UPDATE work_permits SET is_approved = @IsApproved, modified_on = UTC_TIMESTAMP() WHERE id = @Id",
                new { Id = workPermitId, IsApproved = isApproved }));
        }

        /// <summary>
        /// Names are joined with ", " in the order the database returns them. When no site matches,
        /// the result is an empty string.
        /// </summary>
        public string GetSiteNames(int orgId, List<int> siteIds)
        {
            return OnConnection(() => string.Join(", ", _conn.Query<string>(
                "SELECT location_name FROM incident_locations WHERE organisation_id = @OrgId AND id IN @SiteIds",
                new { OrgId = orgId, SiteIds = siteIds })));
        }

        /// <summary>
        /// Returns null through QueryFirstOrDefault when no department has the id.
        /// </summary>
        public string GetDepartmentName(int orgId, int departmentId)
        {
            return OnConnection(() => _conn.QueryFirstOrDefault<string>(
                "SELECT name FROM departments WHERE id = @Id", new { Id = departmentId, OrgId = orgId }));
        }

        /// <summary>
        /// Only active statuses of the organisation are returned, ordered by position. The permit
        /// list exposes the same column as WorkPermitStatusPosition, with NULL read as 0.
        /// </summary>
        public Task<List<WorkPermitStatusDBO>> GetWorkPermitStatusesByOrgId(int orgId)
        {
            return OnConnectionAsync(async () => (await _conn.QueryAsync<WorkPermitStatusDBO>(
                @"SELECT id AS Id, organisation_id AS OrganisationId, name AS Name, past_tense_name AS PastTenseName,
                         position AS Position, created_on AS CreatedOn, created_by AS CreatedBy, modified_on AS ModifiedOn,
                         modified_by AS ModifiedBy, status AS Status
                  FROM work_permit_statuses WHERE organisation_id = @OrgId AND status = @Active ORDER BY position",
                new { OrgId = orgId, Active = (int)RecordStatus.Active })).ToList());
        }

        // ---- checks ----

        public Task InsertWorkPermitChecks(WorkPermitChecksDBO check, IDbTransaction tx)
        {
            // The closure checks prefer the ready-made StringWorkPermitClosureChecks. Otherwise
            // the JToken is serialized without indentation. When both are null, NULL is stored.
            return tx.Connection.ExecuteAsync(
                @"INSERT INTO work_permit_checks (work_permit_id, checks, closure_checks, status, created_by, created_on, modified_by, modified_on)
                  VALUES (@WorkPermitId, @Checks, @ClosureChecks, @Status, @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, UTC_TIMESTAMP())",
                new
                {
                    check.WorkPermitId, check.Checks, Status = (int)check.Status, check.CreatedBy, check.ModifiedBy,
                    ClosureChecks = check.StringWorkPermitClosureChecks
                        ?? check.WorkPermitClosureChecks?.ToString(Newtonsoft.Json.Formatting.None)
                }, tx);
        }

        /// <summary>
        /// A hard delete of every check row of the permit, active or not, within the caller's
        /// transaction.
        /// </summary>
        public Task DeleteChecksByWorkPermitId(int workPermitId, IDbTransaction tx)
        {
            return tx.Connection.ExecuteAsync("DELETE FROM work_permit_checks WHERE work_permit_id = @Id", new { Id = workPermitId }, tx);
        }

        /// <summary>
        /// Sets every check row of the permit to Inactive, including rows already inactive, so
        /// GetChecksByWorkPermitId stops finding them.
        /// </summary>
        public Task SoftDeleteWorkPermitChecks(int workPermitId)
        {
            return OnConnectionAsync(() => _conn.ExecuteAsync(
                "UPDATE work_permit_checks SET status = @Deleted, modified_on = UTC_TIMESTAMP() WHERE work_permit_id = @Id",
                new { Id = workPermitId, Deleted = (int)RecordStatus.Inactive }));
        }

        /// <summary>The permit's stored checks JSON, parsed; null when the permit has none.</summary>
        public Task<JToken> GetChecksByWorkPermitId(int workPermitId)
        {
            // Malformed JSON in the column makes JToken.Parse throw, and the exception passes to
            // the caller.
            return OnConnectionAsync(async () =>
            {
                // If several active check rows exist, the one with the highest id wins, so the
                // most recently inserted checks are read.
                string json = await _conn.QueryFirstOrDefaultAsync<string>(
                    "SELECT checks FROM work_permit_checks WHERE work_permit_id = @Id AND status = @Active ORDER BY id DESC LIMIT 1",
                    new { Id = workPermitId, Active = (int)RecordStatus.Active });
                // A null, empty or whitespace-only column yields null instead of a parse.
                return string.IsNullOrWhiteSpace(json) ? null : JToken.Parse(json);
            });
        }

        // ---- approvers ----

        public Task BulkInsertWorkPermitApprovers(List<WorkPermitApproverDBO> approvers, IDbTransaction tx)
        {
            // Dapper runs the insert once for each element of the projected sequence, so an empty
            // list inserts nothing. When ApproverLevelString is null, the enum's name is stored
            // instead. The level queries compare against level.ToString(), so both paths store the
            // same text.
            return tx.Connection.ExecuteAsync(
                @"INSERT INTO work_permit_approvers (work_permit_id, work_permit_status_id, mimeto_role_id, user_id, is_approved,
                        action_date, level_of_approver, sequence, status, created_by, created_on, modified_by, modified_on)
                  VALUES (@WorkPermitId, @WorkPermitStatusId, @MimetoRoleId, @UserId, @IsApproved, @ActionDate, @ApproverLevelString,
                        @Sequence, @Status, @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, UTC_TIMESTAMP())",
                approvers.Select(a => new
                {
                    a.WorkPermitId, a.WorkPermitStatusId, a.MimetoRoleId, a.UserId, a.IsApproved, a.ActionDate,
                    ApproverLevelString = a.ApproverLevelString ?? a.ApproverLevel.ToString(), a.Sequence, Status = (int)a.Status,
                    a.CreatedBy, a.ModifiedBy
                }), tx);
        }

        /// <summary>
        /// Sets every approver row of the permit to Inactive regardless of its current status. It
        /// runs on its own connection, not in a transaction.
        /// </summary>
        public Task SoftDeleteWorkPermitApprovers(int workPermitId)
        {
            return OnConnectionAsync(() => _conn.ExecuteAsync(
                "UPDATE work_permit_approvers SET status = @Deleted, modified_on = UTC_TIMESTAMP() WHERE work_permit_id = @Id",
                new { Id = workPermitId, Deleted = (int)RecordStatus.Inactive }));
        }

        /// <summary>Soft-deletes the permit's active approvers inside the caller's transaction.</summary>
        public Task SoftDeleteWorkPermitApprovers(int workPermitId, IDbTransaction tx)
        {
            return tx.Connection.ExecuteAsync(
                "UPDATE work_permit_approvers SET status = @Deleted, modified_on = UTC_TIMESTAMP() WHERE work_permit_id = @Id AND status = @Active",
                new { Id = workPermitId, Deleted = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }, tx);
        }

        /// <summary>
        /// Runs inside the caller's transaction, so it sees approver rows inserted earlier in that
        /// transaction before they are committed. Rows come back in id order, which for newly
        /// inserted rows follows insertion order.
        /// </summary>
        public Task<List<WorkPermitApproverKeyDTO>> GetApproverKeyMapAsync(int workPermitId, IDbTransaction tx)
        {
            return Task.Run(async () => (await tx.Connection.QueryAsync<WorkPermitApproverKeyDTO>(
                @"SELECT id AS Id, user_id AS UserId, level_of_approver AS LevelOfApprover FROM work_permit_approvers
                  WHERE work_permit_id = @Id AND status = @Active ORDER BY id",
                new { Id = workPermitId, Active = (int)RecordStatus.Active }, tx)).ToList());
        }

        /// <summary>
        /// When a user holds several active approver rows on the permit, the sort puts pending rows
        /// (is_approved 0) first, then lower sequence, then lower id. Example: rows at sequence 1
        /// (approved) and sequence 2 (pending) return the sequence 2 row. Returns null when the
        /// user holds no active row.
        /// </summary>
        public WorkPermitApproverDBO GetApproverById(int userId, int workPermitId, int orgId)
        {
            return OnConnection(() => _conn.QueryFirstOrDefault<WorkPermitApproverDBO>(
                $@"SELECT {ApproverColumns} FROM work_permit_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                   WHERE a.user_id = @UserId AND a.work_permit_id = @WorkPermitId AND wp.organisation_id = @OrgId AND a.status = @Active
                   ORDER BY a.is_approved, a.sequence, a.id LIMIT 1",
                new { UserId = userId, WorkPermitId = workPermitId, OrgId = orgId, Active = (int)RecordStatus.Active }));
        }

        /// <summary>
        /// The level is passed as its enum name, matching how BulkInsertWorkPermitApprovers stores
        /// level_of_approver. The join on work_permits restricts the match to permits of the given
        /// organisation.
        /// </summary>
        public WorkPermitApproverDBO GetApproverByLevelSequenceUserId(int userId, ApproverLevel level, int sequence, int workPermitId, int orgId)
        {
            return OnConnection(() => _conn.QueryFirstOrDefault<WorkPermitApproverDBO>(
                $@"SELECT {ApproverColumns} FROM work_permit_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                   WHERE a.user_id = @UserId AND a.level_of_approver = @Level AND a.sequence = @Sequence AND a.work_permit_id = @WorkPermitId
                     AND wp.organisation_id = @OrgId AND a.status = @Active LIMIT 1",
                new { UserId = userId, Level = level.ToString(), Sequence = sequence, WorkPermitId = workPermitId, OrgId = orgId, Active = (int)RecordStatus.Active }));
        }

        /// <summary>
        /// Returns the active approvers of one level in approval order (sequence, then id). It
        /// returns an empty list when the level has none.
        /// </summary>
        public List<WorkPermitApproverDBO> GetApproversByLevelAndWorkPermitId(int workPermitId, int orgId, ApproverLevel level)
        {
            return OnConnection(() => _conn.Query<WorkPermitApproverDBO>(
                $@"SELECT {ApproverColumns} FROM work_permit_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                   WHERE a.work_permit_id = @WorkPermitId AND wp.organisation_id = @OrgId AND a.level_of_approver = @Level AND a.status = @Active
                   ORDER BY a.sequence, a.id",
                new { WorkPermitId = workPermitId, OrgId = orgId, Level = level.ToString(), Active = (int)RecordStatus.Active }).ToList());
        }

        /// <summary>
        /// The join through work_permits means the row is updated only when the permit belongs to
        /// orgId. action_date and modified_on both take the database's UTC time. No result is
        /// returned, so a non-matching id goes unnoticed.
        /// </summary>
        public void MarkApproverAsApproved(int approverId, int workPermitId, int orgId, int userId)
        {
            OnConnection(() => _conn.Execute(
                @"UPDATE work_permit_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                  SET a.is_approved = 1, a.action_date = UTC_TIMESTAMP(), a.modified_by = @UserId, a.modified_on = UTC_TIMESTAMP()
                  WHERE a.id = @Id AND a.work_permit_id = @WorkPermitId AND wp.organisation_id = @OrgId",
                new { Id = approverId, WorkPermitId = workPermitId, OrgId = orgId, UserId = userId }));
        }

        /// <summary>
        /// True when no active approver row is still pending. A permit with no active approvers at
        /// all also yields true, because the count is zero.
        /// </summary>
        public Task<bool> AreAllActiveWorkPermitApproversApproved(int workPermitId)
        {
            return OnConnectionAsync(async () => await _conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM work_permit_approvers WHERE work_permit_id = @Id AND status = @Active AND is_approved = 0",
                new { Id = workPermitId, Active = (int)RecordStatus.Active }) == 0);
        }

        /// <summary>
        /// Each approver row carries two correlated counts over its active clarifications: all of
        /// them, and those still Pending. The LEFT JOIN keeps an approver whose user row is
        /// missing, with a null UserName.
        /// </summary>
        public Task<List<WorkPermitApproverResponseDTO>> GetWorkPermitApproversWithStatusById(int workPermitId)
        {
            return OnConnectionAsync(async () => (await _conn.QueryAsync<WorkPermitApproverResponseDTO>(
                @"SELECT a.id AS Id, a.mimeto_role_id AS MimetoRoleId, a.user_id AS UserId, a.work_permit_status_id AS WorkPermitStatusId,
                         u.display_name AS UserName, a.is_approved AS IsApproved, a.sequence AS Sequence, a.level_of_approver AS ApproverLevel,
                         a.action_date AS ApprovedOn,
                         (SELECT COUNT(*) FROM work_permit_clarifications c WHERE c.approver_id = a.id AND c.status = @Active) AS TotalClarifications,
                         (SELECT COUNT(*) FROM work_permit_clarifications c WHERE c.approver_id = a.id AND c.status = @Active AND c.clarification_status = @Pending) AS PendingClarifications
                  FROM work_permit_approvers a LEFT JOIN users u ON u.id = a.user_id
                  WHERE a.work_permit_id = @Id AND a.status = @Active ORDER BY a.level_of_approver, a.sequence, a.id",
                new { Id = workPermitId, Active = (int)RecordStatus.Active, Pending = (int)WorkPermitClarificationStatusEnum.Pending })).ToList());
        }

        // ---- clarifications ----

        public int InsertWorkPermitClarification(WorkPermitClarificationDBO c)
        {
            // The insert and LAST_INSERT_ID() run in one command on the same connection, so the
            // new clarification's id is returned. Both enums are cast to int for their numeric
            // columns.
            return OnConnection(() => _conn.ExecuteScalar<int>(
                @"INSERT INTO work_permit_clarifications (work_permit_id, approver_id, user_id, clarification, answer, clarification_status,
                        clarified_by, status, created_by, created_on, modified_by, modified_on)
                  VALUES (@WorkPermitId, @ApproverId, @UserId, @Clarification, @Answer, @ClarificationStatus, @ClarifiedBy, @Status,
                        @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, UTC_TIMESTAMP());
                  SELECT LAST_INSERT_ID();",
                new
                {
                    c.WorkPermitId, c.ApproverId, c.UserId, c.Clarification, c.Answer, ClarificationStatus = (int)c.ClarificationStatus,
                    c.ClarifiedBy, Status = (int)c.Status, c.CreatedBy, c.ModifiedBy
                }));
        }

        /// <summary>
        /// Records an answer. clarified_by and modified_by are both set from ModifiedBy, so whoever
        /// saves the answer becomes the clarifier. No status condition is applied.
        /// </summary>
        public void UpdateWorkPermitClarification(int clarificationId, WorkPermitClarificationDBO c)
        {
            OnConnection(() => _conn.Execute(
                @"UPDATE work_permit_clarifications SET answer = @Answer, clarification_status = @ClarificationStatus,
                        clarified_by = @ModifiedBy, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                  WHERE id = @Id",
                new { Id = clarificationId, c.Answer, ClarificationStatus = (int)c.ClarificationStatus, c.ModifiedBy }));
        }

        /// <summary>
        /// Runs one UPDATE per clarification and returns the sum of affected rows. An empty list
        /// returns 0. Each statement commits on its own, so if a later one throws, the earlier
        /// updates stay applied.
        /// </summary>
        public int UpdateWorkPermitClarifications(List<WorkPermitClarificationDBO> clarifications)
        {
            // Unlike UpdateWorkPermitClarification, this takes the clarifier from ClarifiedBy when
            // set and falls back to ModifiedBy only when it is null.
            return OnConnection(() => clarifications.Sum(c => _conn.Execute(
                @"UPDATE work_permit_clarifications SET answer = @Answer, clarification_status = @ClarificationStatus,
                        clarified_by = @ClarifiedBy, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                  WHERE id = @Id",
                new { c.Id, c.Answer, ClarificationStatus = (int)c.ClarificationStatus, ClarifiedBy = c.ClarifiedBy ?? c.ModifiedBy, c.ModifiedBy })));
        }

        /// <summary>
        /// No status condition is applied, so a soft-deleted clarification is still returned.
        /// Returns null when the id does not exist.
        /// </summary>
        public Task<WorkPermitClarificationDBO> GetClarificationById(int id)
        {
            return OnConnectionAsync(() => _conn.QueryFirstOrDefaultAsync<WorkPermitClarificationDBO>(
                $"SELECT {ClarificationColumns} FROM work_permit_clarifications c WHERE c.id = @Id", new { Id = id }));
        }

        /// <summary>
        /// Returns only active rows. Ids that are unknown or inactive are left out silently, so the
        /// result can be shorter than the id list.
        /// </summary>
        public Task<List<WorkPermitClarificationDBO>> GetClarificationsByIdsAsync(List<int> ids)
        {
            return OnConnectionAsync(async () => (await _conn.QueryAsync<WorkPermitClarificationDBO>(
                $"SELECT {ClarificationColumns} FROM work_permit_clarifications c WHERE c.id IN @Ids AND c.status = @Active",
                new { Ids = ids, Active = (int)RecordStatus.Active })).ToList());
        }

        /// <summary>
        /// Pending, active clarifications of the permit, across all of its approvers.
        /// </summary>
        public Task<List<WorkPermitClarificationDBO>> GetPendingClarificationsByWorkPermitId(int workPermitId)
        {
            return OnConnectionAsync(async () => (await _conn.QueryAsync<WorkPermitClarificationDBO>(
                $@"SELECT {ClarificationColumns} FROM work_permit_clarifications c
                   WHERE c.work_permit_id = @Id AND c.status = @Active AND c.clarification_status = @Pending",
                new { Id = workPermitId, Active = (int)RecordStatus.Active, Pending = (int)WorkPermitClarificationStatusEnum.Pending })).ToList());
        }

        /// <summary>
        /// AnsweredBy becomes 0 when nobody has answered. AnsweredOn is filled from modified_on
        /// only when the status is Clarified, because modified_on also changes on other updates.
        /// Both user joins are LEFT, so missing users give null names.
        /// </summary>
        public Task<List<WorkPermitClarificationListDTO>> GetClarificationsByWorkPermitId(int workPermitId)
        {
            return OnConnectionAsync(async () => (await _conn.QueryAsync<WorkPermitClarificationListDTO>(
                @"SELECT c.id AS Id, c.user_id AS RequestedBy, ru.display_name AS RequestedByName, c.created_on AS RequestedOn,
                         c.clarification AS Clarification, c.answer AS Answer, IFNULL(c.clarified_by, 0) AS AnsweredBy,
                         au.display_name AS AnsweredByName,
                         CASE WHEN c.clarification_status = @Clarified THEN c.modified_on END AS AnsweredOn
                  FROM work_permit_clarifications c
                  LEFT JOIN users ru ON ru.id = c.user_id
                  LEFT JOIN users au ON au.id = c.clarified_by
                  WHERE c.work_permit_id = @Id AND c.status = @Active ORDER BY c.id",
                new { Id = workPermitId, Active = (int)RecordStatus.Active, Clarified = (int)WorkPermitClarificationStatusEnum.Clarified })).ToList());
        }

        /// <summary>
        /// One UPDATE runs per mapping, in list order, each limited to clarifications of this
        /// permit. Clarification rows then point at the new approver ids.
        /// </summary>
        public Task UpdateClarificationApproverIds(int workPermitId, List<ApproverIdRemapDTO> mappings, IDbTransaction tx)
        {
            return tx.Connection.ExecuteAsync(
                "UPDATE work_permit_clarifications SET approver_id = @NewApproverId WHERE work_permit_id = @WorkPermitId AND approver_id = @OldApproverId",
                mappings.Select(m => new { WorkPermitId = workPermitId, m.OldApproverId, m.NewApproverId }), tx);
        }

        // ---- extensions ----

        public Task<int> InsertWorkPermitExtension(WorkPermitExtensionDBO e, IDbTransaction tx)
        {
            // The insert and LAST_INSERT_ID() share one command on the transaction's connection
            // and return the new extension's id. The checks are stored from ExtensionChecksString
            // as given.
            return tx.Connection.ExecuteScalarAsync<int>(
                @"INSERT INTO work_permit_extensions (work_permit_id, start_date, end_date, duration_in_hours, handover_user_id,
                        job_performer_name, extension_checks, extension_status, status, created_by, created_on, modified_by, modified_on)
                  VALUES (@WorkPermitId, @StartDate, @EndDate, @DurationInHours, @HandoverUserId, @JobPerformerName, @ExtensionChecks,
                        @ExtensionStatus, @Status, @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, UTC_TIMESTAMP());
                  SELECT LAST_INSERT_ID();",
                new
                {
                    e.WorkPermitId, e.StartDate, e.EndDate, e.DurationInHours, e.HandoverUserId, e.JobPerformerName,
                    ExtensionChecks = e.ExtensionChecksString, e.ExtensionStatus, Status = (int)e.Status, e.CreatedBy, e.ModifiedBy
                }, tx);
        }

        public Task BulkInsertWorkPermitExtensionApprovers(List<WorkPermitExtensionApproverDBO> approvers, IDbTransaction tx)
        {
            // INSERT ... SELECT reads work_permit_id from the extension row, so callers never
            // supply it. If an ExtensionId matches no extension, the SELECT yields no row and that
            // approver is skipped without an error. is_approved always starts at 0, and one insert
            // runs per element.
            return tx.Connection.ExecuteAsync(
                @"INSERT INTO work_permit_extension_approvers (work_permit_id, extension_id, mimeto_role_id, user_id, is_approved,
                        level_of_approver, sequence, status, created_by, created_on, modified_by, modified_on)
                  SELECT e.work_permit_id, @ExtensionId, @MimetoRoleId, @UserId, 0, @ApproverLevelString, @Sequence, @Status,
                        @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, UTC_TIMESTAMP()
                  FROM work_permit_extensions e WHERE e.id = @ExtensionId",
                approvers.Select(a => new
                {
                    a.ExtensionId, a.MimetoRoleId, a.UserId, ApproverLevelString = a.ApproverLevelString ?? a.ApproverLevel.ToString(),
                    a.Sequence, Status = (int)a.Status, a.CreatedBy, a.ModifiedBy
                }), tx);
        }

        /// <summary>
        /// The two updates run as one command in the caller's transaction: first the extension
        /// approvers, then the extensions. They cover every row of the permit, whatever its status.
        /// </summary>
        public Task SoftDeleteWorkPermitExtensionsWithApprovers(int workPermitId, IDbTransaction tx)
        {
            return tx.Connection.ExecuteAsync(
                @"UPDATE work_permit_extension_approvers SET status = @Deleted, modified_on = UTC_TIMESTAMP() WHERE work_permit_id = @Id;
                  UPDATE work_permit_extensions SET status = @Deleted, modified_on = UTC_TIMESTAMP() WHERE work_permit_id = @Id;",
                new { Id = workPermitId, Deleted = (int)RecordStatus.Inactive }, tx);
        }

        /// <summary>
        /// The query reads into int?, so a permit with no active extension returns null, not 0.
        /// </summary>
        public Task<int?> GetLastActiveWorkPermitExtensionId(int workPermitId)
        {
            return OnConnectionAsync(() => _conn.QueryFirstOrDefaultAsync<int?>(
                "SELECT id FROM work_permit_extensions WHERE work_permit_id = @Id AND status = @Active ORDER BY id DESC LIMIT 1",
                new { Id = workPermitId, Active = (int)RecordStatus.Active }));
        }

        /// <summary>
        /// Writes the numeric extension status. It is not scoped to an organisation or to a status.
        /// </summary>
        public Task UpdateWorkPermitExtensionStatus(int extensionId, int statusId)
        {
            return OnConnectionAsync(() => _conn.ExecuteAsync(
                "UPDATE work_permit_extensions SET extension_status = @StatusId, modified_on = UTC_TIMESTAMP() WHERE id = @Id",
                new { Id = extensionId, StatusId = statusId }));
        }

        /// <summary>
        /// Same ordering rule as GetApproverById, limited to one extension. The user's first
        /// pending row by sequence is preferred, and null is returned when there is none.
        /// </summary>
        public WorkPermitExtensionApproverDBO GetExtensionApproverById(int userId, int workPermitId, int orgId, int extensionId)
        {
            return OnConnection(() => _conn.QueryFirstOrDefault<WorkPermitExtensionApproverDBO>(
                $@"SELECT {ExtensionApproverColumns} FROM work_permit_extension_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                   WHERE a.user_id = @UserId AND a.work_permit_id = @WorkPermitId AND a.extension_id = @ExtensionId
                     AND wp.organisation_id = @OrgId AND a.status = @Active
                   ORDER BY a.is_approved, a.sequence, a.id LIMIT 1",
                new { UserId = userId, WorkPermitId = workPermitId, ExtensionId = extensionId, OrgId = orgId, Active = (int)RecordStatus.Active }));
        }

        /// <summary>
        /// Finds the user's active row at an exact sequence on one extension of an organisation's
        /// permit. Returns null when absent.
        /// </summary>
        public WorkPermitExtensionApproverDBO GetExtensionApproverByUserIdSequenceWorkPermitId(int userId, int workPermitId, int orgId, int sequence, int extensionId)
        {
            return OnConnection(() => _conn.QueryFirstOrDefault<WorkPermitExtensionApproverDBO>(
                $@"SELECT {ExtensionApproverColumns} FROM work_permit_extension_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                   WHERE a.user_id = @UserId AND a.work_permit_id = @WorkPermitId AND a.extension_id = @ExtensionId AND a.sequence = @Sequence
                     AND wp.organisation_id = @OrgId AND a.status = @Active LIMIT 1",
                new { UserId = userId, WorkPermitId = workPermitId, ExtensionId = extensionId, Sequence = sequence, OrgId = orgId, Active = (int)RecordStatus.Active }));
        }

        /// <summary>
        /// The level is compared by its enum name, as stored by
        /// BulkInsertWorkPermitExtensionApprovers. Results come in sequence, then id, order.
        /// </summary>
        public List<WorkPermitExtensionApproverDBO> GetExtensionApproversByLevelAndWorkPermitId(int workPermitId, int orgId, ApproverLevel level, int extensionId)
        {
            return OnConnection(() => _conn.Query<WorkPermitExtensionApproverDBO>(
                $@"SELECT {ExtensionApproverColumns} FROM work_permit_extension_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                   WHERE a.work_permit_id = @WorkPermitId AND a.extension_id = @ExtensionId AND wp.organisation_id = @OrgId
                     AND a.level_of_approver = @Level AND a.status = @Active ORDER BY a.sequence, a.id",
                new { WorkPermitId = workPermitId, ExtensionId = extensionId, OrgId = orgId, Level = level.ToString(), Active = (int)RecordStatus.Active }).ToList());
        }

        /// <summary>
        /// No status condition is applied, so soft-deleted extension approvers are included. Rows
        /// are ordered by sequence, then id.
        /// </summary>
        public List<WorkPermitExtensionApproverDBO> GetExtensionApproversByWorkPermitId(int workPermitId, int orgId, int extensionId)
        {
            return OnConnection(() => _conn.Query<WorkPermitExtensionApproverDBO>(
                $@"SELECT {ExtensionApproverColumns} FROM work_permit_extension_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                   WHERE a.work_permit_id = @WorkPermitId AND a.extension_id = @ExtensionId AND wp.organisation_id = @OrgId
                   ORDER BY a.sequence, a.id",
                new { WorkPermitId = workPermitId, ExtensionId = extensionId, OrgId = orgId }).ToList());
        }

        /// <summary>
        /// Approves one extension approver row. The join makes sure the permit belongs to orgId and
        /// the row belongs to the given extension.
        /// </summary>
        public void MarkExtensionApproverAsApproved(int approverId, int workPermitId, int orgId, int userId, int extensionId)
        {
            OnConnection(() => _conn.Execute(
                @"UPDATE work_permit_extension_approvers a JOIN work_permits wp ON wp.id = a.work_permit_id
                  SET a.is_approved = 1, a.action_date = UTC_TIMESTAMP(), a.modified_by = @UserId, a.modified_on = UTC_TIMESTAMP()
                  WHERE a.id = @Id AND a.work_permit_id = @WorkPermitId AND a.extension_id = @ExtensionId AND wp.organisation_id = @OrgId",
                new { Id = approverId, WorkPermitId = workPermitId, ExtensionId = extensionId, OrgId = orgId, UserId = userId }));
        }

        /// <summary>
        /// Loads the permit's active extensions and all of their active approvers with two queries.
        /// It then groups the approvers onto their extensions in memory instead of querying once
        /// per extension.
        /// </summary>
        public Task<List<WorkPermitExtensionResponseDTO>> GetWorkPermitExtensionsWithApprovers(int workPermitId)
        {
            return OnConnectionAsync(async () =>
            {
                // Extensions are ordered by id, so they come back in creation order. The raw
                // checks text is read into ExtensionChecksString and parsed below.
                var extensions = (await _conn.QueryAsync<WorkPermitExtensionResponseDTO>(
                    @"SELECT id AS Id, work_permit_id AS WorkPermitId, start_date AS StartDate, end_date AS EndDate,
                             duration_in_hours AS Duration, handover_user_id AS HandoverUserId, job_performer_name AS JobPerformerName,
                             extension_checks AS ExtensionChecksString, extension_status AS ExtensionStatus
                      FROM work_permit_extensions WHERE work_permit_id = @Id AND status = @Active ORDER BY id",
                    new { Id = workPermitId, Active = (int)RecordStatus.Active })).ToList();
                // Approvers are already sorted by sequence and id. Where keeps that order inside
                // each extension's list.
                var approvers = (await _conn.QueryAsync<WorkPermitExtensionApproverResponseDTO>(
                    @"SELECT a.id AS Id, a.extension_id AS ExtensionId, a.mimeto_role_id AS MimetoRoleId, a.user_id AS UserId,
                             u.display_name AS UserName, a.is_approved AS IsApproved, a.sequence AS Sequence,
                             a.level_of_approver AS ApproverLevel, a.action_date AS ApprovedOn
                      FROM work_permit_extension_approvers a LEFT JOIN users u ON u.id = a.user_id
                      WHERE a.work_permit_id = @Id AND a.status = @Active ORDER BY a.sequence, a.id",
                    new { Id = workPermitId, Active = (int)RecordStatus.Active })).ToList();
                // An approver whose ExtensionId matches no active extension is not attached to
                // anything and drops out of the result.
                foreach (var e in extensions)
                {
                    // Empty or whitespace checks become null. Malformed JSON throws from
                    // JToken.Parse and fails the whole call.
                    e.ExtensionChecks = string.IsNullOrWhiteSpace(e.ExtensionChecksString) ? null : JToken.Parse(e.ExtensionChecksString);
                    // Each extension gets its own list, possibly empty. The Where scans all
                    // approvers once per extension.
                    e.Approvers = approvers.Where(a => a.ExtensionId == e.Id).ToList();
                }
                return extensions;
            });
        }

        // ---- history ----

        public List<WorkPermitHistoryDBO> GetWorkPermitHistoryByEntityIdAndType(WorkPermitHistoryFilterDTO filter, int entityId, WorkPermitCommentEntityType type, out int recordCount)
        {
            // The connection is opened by hand rather than through OnConnection, because the
            // method must also assign the out parameter. The finally block still closes it.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // One anonymous object serves as the parameters for both the count query and the
                // page query, so both see the same entity, type and active filters.
                var p = new
                {
                    EntityId = entityId, EntityType = (int)type, Active = (int)RecordStatus.Active,
                    Offset = Math.Max(filter?.PageNumber ?? 0, 0),
                    Limit = filter != null && filter.PageLimit > 0 ? filter.PageLimit : int.MaxValue
                };
                // recordCount is the total number of active history rows for the entity and type,
                // not the number of rows returned on this page.
                recordCount = _conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM work_permit_history WHERE entity_id = @EntityId AND entity_type = @EntityType AND status = @Active", p);
                // Newest entries come first (id descending). comments is selected twice to fill
                // both Comments and Comment. A NULL work_permit_id becomes 0. LEFT JOINs keep rows
                // whose users or status are missing.
                return _conn.Query<WorkPermitHistoryDBO>(
                    @"SELECT h.id AS Id, IFNULL(h.work_permit_id, 0) AS WorkPermitId, h.entity_id AS EntityId, h.entity_type AS EntityType,
                             h.comments AS Comments, h.comments AS Comment, h.status_id AS StatusId, s.past_tense_name AS PastTenseName,
                             h.created_by AS CreatedBy, cu.display_name AS CreatedByName, h.created_on AS CreatedOn,
                             h.modified_by AS ModifiedBy, mu.display_name AS ModifiedByName, h.modified_on AS ModifiedOn, h.status AS Status
                      FROM work_permit_history h
                      LEFT JOIN users cu ON cu.id = h.created_by
                      LEFT JOIN users mu ON mu.id = h.modified_by
                      LEFT JOIN work_permit_statuses s ON s.id = h.status_id
                      WHERE h.entity_id = @EntityId AND h.entity_type = @EntityType AND h.status = @Active
                      ORDER BY h.id DESC LIMIT @Offset, @Limit", p).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True when the history row exists and is linked to the permit, either through
        /// work_permit_id or through entity_id. No status condition is applied.
        /// </summary>
        public bool WorkPermitHistoryExists(int workPermitHistoryId, int workPermitId)
        {
            return OnConnection(() => _conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM work_permit_history WHERE id = @Id AND (work_permit_id = @WorkPermitId OR entity_id = @WorkPermitId)",
                new { Id = workPermitHistoryId, WorkPermitId = workPermitId }) > 0);
        }

        /// <summary>
        /// Inserts one attachment row per element and returns the total number of affected rows.
        /// </summary>
        public int InsertWorkPermitHistoryAttachments(List<WorkPermitHistoryAttachmentDBO> attachments)
        {
            // A null or empty list returns 0 without opening a connection.
            if (attachments == null || !attachments.Any()) return 0;
            return OnConnection(() => _conn.Execute(
                @"INSERT INTO attachments (entity_type, entity_id, attachment_type, path, created, created_by, file_name)
                  VALUES (@EntityType, @EntityId, @AttachmentType, @Path, @Created, @CreatedBy, @FileName)",
                attachments.Select(a => new
                {
                    EntityType = (int?)a.EntityType, a.EntityId, AttachmentType = a.AttachmentTypeName, a.Path, a.Created, a.CreatedBy, a.FileName
                })));
        }

        /// <summary>
        /// Attachments are matched on entity id and the numeric entity type only. The table has no
        /// status column here, so every matching row is returned.
        /// </summary>
        public Task<List<WorkPermitHistoryAttachmentDBO>> GetWorkPermitHistoryAttachments(int historyId, EntityType entityType)
        {
            return OnConnectionAsync(async () => (await _conn.QueryAsync<WorkPermitHistoryAttachmentDBO>(
                @"SELECT a.id AS Id, a.entity_type AS EntityType, a.entity_id AS EntityId, a.attachment_type AS AttachmentTypeName,
                         a.path AS Path, a.created AS Created, a.created_by AS CreatedBy, a.file_name AS FileName
                  FROM attachments a WHERE a.entity_id = @Id AND a.entity_type = @EntityType",
                new { Id = historyId, EntityType = (int)entityType })).ToList());
        }

        // ---- categories ----

        public int InsertWorkPermitCategory(WorkPermitCategoryDBO c, IDbTransaction tx)
        {
            // The insert and LAST_INSERT_ID() in one command on the transaction's connection
            // return the new category id. The configuration is stored as the JSON text in
            // ConfigurationJson.
            return tx.Connection.ExecuteScalar<int>(
                @"INSERT INTO work_permit_categories (organisation_id, category_name, configuration, short_code, status, created_by, created_on)
                  VALUES (@OrganisationId, @CategoryName, @ConfigurationJson, @ShortCode, @Status, @CreatedBy, UTC_TIMESTAMP());
                  SELECT LAST_INSERT_ID();",
                new { c.OrganisationId, c.CategoryName, c.ConfigurationJson, c.ShortCode, c.Status, c.CreatedBy }, tx);
        }

        /// <summary>
        /// True when a category of the given organisation was updated. An id from another
        /// organisation matches nothing and returns false.
        /// </summary>
        public bool UpdateWorkPermitCategory(WorkPermitCategoryDBO c, IDbTransaction tx)
        {
            return tx.Connection.Execute(
                @"UPDATE work_permit_categories SET category_name = @CategoryName, configuration = @ConfigurationJson, short_code = @ShortCode,
                        modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                  WHERE id = @Id AND organisation_id = @OrganisationId",
                new { c.Id, c.OrganisationId, c.CategoryName, c.ConfigurationJson, c.ShortCode, c.ModifiedBy }, tx) > 0;
        }

        /// <summary>
        /// Returns one page of active categories and their total count. The count runs as a
        /// separate query with the same WHERE text and parameters, so the total ignores paging.
        /// </summary>
        public Task<WorkPermitCategoryListResult> GetAllWorkPermitCategories(int orgId, WorkPermitCategoryFilterDTO filter)
        {
            return OnConnectionAsync(async () =>
            {
                // With site ids given, only categories holding at least one active mapping to one
                // of those sites are kept. Otherwise the fragment is empty and adds nothing to the
                // WHERE.
                string siteFilter = filter.SiteId != null && filter.SiteId.Any()
                    ? "AND EXISTS (SELECT 1 FROM work_permit_site_categories sc WHERE sc.category_id = c.id AND sc.status = @Active AND sc.site_id IN @SiteIds)"
                    : "";
                string search = string.IsNullOrWhiteSpace(filter.SearchTerm) ? "" : "AND c.category_name LIKE @Search";
                // Unlike the permit list, categories are always paged: a non-positive PageSize
                // falls back to 10 and a non-positive PageNumber to 1. Example: PageNumber 2 with
                // PageSize 25 gives Offset 25 and Limit 25.
                int pageSize = filter.PageSize > 0 ? filter.PageSize : 10;
                int page = filter.PageNumber > 0 ? filter.PageNumber : 1;
                // Empty fragments leave extra spaces in the text, which SQL ignores, so the same
                // string stays valid for both queries.
                string where = $"c.organisation_id = @OrgId AND c.status = @Active {siteFilter} {search}";
                var p = new
                {
                    OrgId = orgId, Active = (int)RecordStatus.Active, SiteIds = filter.SiteId, Search = "%" + filter.SearchTerm + "%",
                    Offset = (page - 1) * pageSize, Limit = pageSize
                };
                // Newest categories come first (id descending). The raw configuration text lands
                // in ConfigurationJson and is parsed into Configuration below.
                var rows = (await _conn.QueryAsync<WorkPermitCategoryDBO>(
                    $@"SELECT c.id AS Id, c.category_name AS CategoryName, c.organisation_id AS OrganisationId, c.configuration AS ConfigurationJson,
                              c.short_code AS ShortCode, c.status AS Status, c.created_on AS CreatedOn, c.created_by AS CreatedBy,
                              c.modified_on AS ModifiedOn, c.modified_by AS ModifiedBy
                       FROM work_permit_categories c WHERE {where} ORDER BY c.id DESC LIMIT @Offset, @Limit", p)).ToList();
                // Empty configuration becomes null. Malformed JSON throws and fails the whole
                // call.
                foreach (var r in rows)
                    r.Configuration = string.IsNullOrWhiteSpace(r.ConfigurationJson) ? null : JToken.Parse(r.ConfigurationJson);
                // Reuses the same where and p, so the site and search filters apply to the total
                // exactly as they do to the page.
                int total = await _conn.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM work_permit_categories c WHERE {where}", p);
                return new WorkPermitCategoryListResult { Categories = rows, TotalCount = total };
            });
        }

        /// <summary>
        /// Returns null when the category does not exist, belongs to another organisation or is
        /// inactive.
        /// </summary>
        public Task<string> GetWorkPermitCategoryShortCodeById(int orgId, int categoryId)
        {
            return OnConnectionAsync(() => _conn.QueryFirstOrDefaultAsync<string>(
                "SELECT short_code FROM work_permit_categories WHERE id = @Id AND organisation_id = @OrgId AND status = @Active",
                new { Id = categoryId, OrgId = orgId, Active = (int)RecordStatus.Active }));
        }

        /// <summary>
        /// Only an active category of the organisation is deactivated, so a repeat call returns
        /// false. Its site mappings and the permits using it are not touched here.
        /// </summary>
        public Task<bool> SoftDeleteWorkPermitCategoryById(int orgId, int categoryId)
        {
            return OnConnectionAsync(async () => await _conn.ExecuteAsync(
                "UPDATE work_permit_categories SET status = @Deleted, modified_on = UTC_TIMESTAMP() WHERE id = @Id AND organisation_id = @OrgId AND status = @Active",
                new { Id = categoryId, OrgId = orgId, Deleted = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }) > 0);
        }

        /// <summary>
        /// Inserts one mapping row per element inside the caller's transaction. It returns true
        /// only when the affected-row total equals the list count.
        /// </summary>
        public bool InsertWorkPermitSiteCategories(List<WorkPermitSiteCategoryDBO> mappings, IDbTransaction tx)
        {
            // Nothing to insert counts as success, and no statement is run.
            if (mappings == null || !mappings.Any()) return true;
            // Each execution inserts exactly one row, so any shortfall makes the count comparison
            // return false.
            return tx.Connection.Execute(
                @"INSERT INTO work_permit_site_categories (category_id, site_id, status, created_on)
                  VALUES (@CategoryId, @SiteId, @Status, UTC_TIMESTAMP())",
                mappings.Select(m => new { m.CategoryId, m.SiteId, Status = (int)m.Status }), tx) == mappings.Count;
        }

        /// <summary>
        /// A hard delete of every mapping of the category, active or not, in the caller's
        /// transaction.
        /// </summary>
        public bool DeleteWorkPermitSiteMappings(int categoryId, IDbTransaction tx)
        {
            // The affected-row count is ignored, so the method returns true whether zero or many
            // mappings were removed.
            tx.Connection.Execute("DELETE FROM work_permit_site_categories WHERE category_id = @Id", new { Id = categoryId }, tx);
            return true;
        }

        /// <summary>
        /// Returns only the active site mappings of the category, as plain category/site pairs.
        /// </summary>
        public Task<List<WorkPermitSiteCategoryDBO>> GetSitesByCategoryId(int categoryId)
        {
            return OnConnectionAsync(async () => (await _conn.QueryAsync<WorkPermitSiteCategoryDBO>(
                @"SELECT category_id AS CategoryId, site_id AS SiteId, created_on AS CreatedOn, status AS Status
                  FROM work_permit_site_categories WHERE category_id = @Id AND status = @Active",
                new { Id = categoryId, Active = (int)RecordStatus.Active })).ToList());
        }

        /// <summary>
        /// Deactivates every site mapping of the category, whatever its current status.
        /// </summary>
        public Task SoftDeleteSiteCategoryId(int categoryId)
        {
            return OnConnectionAsync(() => _conn.ExecuteAsync(
                "UPDATE work_permit_site_categories SET status = @Deleted WHERE category_id = @Id",
                new { Id = categoryId, Deleted = (int)RecordStatus.Inactive }));
        }
    }

    /// <summary>An active approver row of a permit as GetApproverKeyMapAsync reads it (id, user, level).</summary>
    public class WorkPermitApproverKeyDTO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Holds level_of_approver exactly as stored, that is, the approver level's name as text.
        /// </summary>
        public string LevelOfApprover { get; set; }
    }
}
