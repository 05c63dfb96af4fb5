/*
 * Stores and reads training nominations in MySQL through Dapper: the nomination row, its site,
 * department and course links, its nominated users (one row per user and course), and the
 * organisation's list of nomination statuses. Read methods and status methods open the connection
 * inherited from BaseRepo themselves, and pass the flag from OpenConnection to CloseConnection in
 * a finally block. The insert methods do this only when no transaction is passed. The update, sync
 * and soft-delete methods never open it and run on the caller's connection and transaction. Child
 * rows are never removed; they switch between status 1 and 0, and the sync methods work out that
 * switch by diffing the stored rows against a request. The paged list builds a WHERE clause and an
 * ORDER BY clause, fetches one page of nominations, then fills each row's children with one more
 * batched query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Nominations;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Callers that chain inserts, updates and syncs in one transaction must open _conn and begin
    /// the transaction themselves. The methods that take a transaction reuse the connection as they
    /// find it.
    /// </summary>
    public class NominationsRepo : BaseRepo
    {
        public NominationsRepo(string connectionString) : base(connectionString) { }

        public NominationsRepo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Returns one more than the number of nominations the organisation has ever stored.
        /// Soft-deleted rows count too, because the query has no status filter; with four rows in
        /// total the result is 5.
        /// </summary>
        public async Task<int> GetNominationsSerialAsync(int orgId)
        {
            // isOpened starts false so that CloseConnection receives false if OpenConnection
            // throws before it can assign a value.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1) + 1
                    FROM training_nominations
                    WHERE organisation_id = @OrgId;", new { OrgId = orgId }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Loads one active nomination with its children in a single round trip of six SELECTs, and
        /// returns null when the main row is absent. The main query inner-joins the TNI, the status
        /// and an active creator (u.status = 1). So a nomination whose creator has been
        /// deactivated, or whose TNI or status belongs to another organisation, also yields null.
        /// </summary>
        public async Task<NominationsResponseDto> GetNominationDetailsByIdAsync(int orgId, int nominationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The six result sets must be read in the order the statements appear, because the
                // grid reader hands them out one after another. Reordering a SELECT without
                // reordering the reads below would map rows onto the wrong DTO.
                using (var multi = await _conn.QueryMultipleAsync(@"
                    -- 1. Get Main Record
                    SELECT 
                        tn.id AS Id, 
                        tn.uid AS Uid, 
                        tni.start_date AS StartDate, 
                        tni.end_date AS EndDate, 
                        tn.nomination_status_id AS NominationStatusId, 
                        tns.name AS NominationStatus,
                        tns.past_tense_name AS NominationStatusPastTense,
                        tn.training_need_identification_id AS TrainingNeedIdentificationId,
                        tni.uid AS TrainingNeedIdentificationUid,
                        tni.name AS TrainingNeedIdentificationName,
                        tn.created_on AS CreatedOn,
                        tn.created_by AS CreatedBy,
                        COALESCE(
                            u.display_name,
                            CONCAT_WS(' ', u.first_name, u.last_name)
                        ) AS CreatedByName
                    FROM training_nominations tn
                    JOIN training_need_identification tni 
                    ON tn.training_need_identification_id = tni.id AND tni.organisation_id = @OrgId
                    JOIN training_nominations_statuses tns 
                    ON tn.nomination_status_id = tns.id AND tns.organisation_id = @OrgId
                    JOIN users u 
                    ON tn.created_by = u.id AND u.status = 1
                    WHERE tn.id = @NominationId AND tn.organisation_id = @OrgId AND tn.status = 1;

                    -- 2. Get Sites
                    SELECT site_id AS SiteId, location_name AS SiteName
                    FROM training_nomination_sites tns
                    JOIN incident_locations il
                    ON tns.site_id = il.id AND il.organisation_id = @OrgId
                    WHERE nomination_id = @NominationId AND tns.status = 1;

                    -- 3. Get Departments
                    SELECT department_id AS DepartmentId, name AS DepartmentName
                    FROM training_nomination_departments tnd
                    JOIN departments d
                    ON tnd.department_id = d.id AND d.organisation_id = @OrgId 
                    WHERE nomination_id = @NominationId AND tnd.status = 1;

                    -- 4. Get Courses (Root Level)
                    SELECT course_id AS CourseId, course_name AS CourseName
                    FROM training_nomination_courses tnc
                    JOIN courses c 
                    ON tnc.course_id = c.id AND c.organisation_id = @OrgId
                    WHERE nomination_id = @NominationId AND tnc.status = 1;

                    -- 5. Get Distinct Roles of Nominated Users
                    SELECT DISTINCT uar.mimeto_role_id AS RoleId, ar.name AS RoleName
                    FROM training_nomination_users tnu
                    JOIN user_mimeto_role uar ON tnu.user_id = uar.user_id AND uar.org_id = @OrgId
                    JOIN mimeto_roles ar ON uar.mimeto_role_id = ar.id AND ar.status = 1
                    WHERE tnu.nomination_id = @NominationId AND tnu.status = 1;

                    -- 6. Get Users & their mapped courses
                    SELECT user_id AS UserId, course_id AS CourseId, remarks AS Remarks
                    FROM training_nomination_users 
                    WHERE nomination_id = @NominationId AND status = 1;
                ", new { NominationId = nominationId, OrgId = orgId }).ConfigureAwait(false))
                {
                    // ReadSingleOrDefault gives null for an empty first set. Returning here leaves
                    // the other five sets unread, and the using block disposes the reader with
                    // them.
                    var responseDto = await multi.ReadSingleOrDefaultAsync<NominationsResponseDto>().ConfigureAwait(false);
                    if (responseDto == null) return null;

                    // Site, department and course links count only while their row has status 1.
                    // Each list is empty, not null, when the nomination has none.
                    responseDto.SiteIds = (await multi.ReadAsync<NominationSites>().ConfigureAwait(false)).ToList();
                    responseDto.DepartmentIds = (await multi.ReadAsync<NominationDepartments>().ConfigureAwait(false)).ToList();
                    responseDto.CourseIds = (await multi.ReadAsync<NominationCourses>().ConfigureAwait(false)).ToList();
                    // Roles are not stored on the nomination. They are the distinct roles the
                    // nominated users hold in this organisation, so a user nominated for three
                    // courses still contributes each role once.
                    responseDto.RoleIds = (await multi.ReadAsync<NominationRoles>().ConfigureAwait(false)).ToList();

                    // The user rows are read as dynamic because a user appears once per course and
                    // has to be folded into a single NominationUsers below.
                    var rawUsers = await multi.ReadAsync().ConfigureAwait(false);
                    // Rows are grouped by user id in order of first appearance, and the remark
                    // comes from each group's first row. Example: rows (7, 10, 'a'), (7, 12, 'a'),
                    // (9, 10, null) become user 7 with courses [10, 12] and remark 'a', and user 9
                    // with course [10] and no remark.
                    responseDto.NominatedUsers = rawUsers.GroupBy(u => (int)u.UserId).Select(group => new NominationUsers
                    {
                        UserId = group.Key,
                        Remarks = group.First().Remarks,
                        CourseIds = group.Select(x => (int)x.CourseId).ToList()
                    }).ToList();

                    return responseDto;
                }
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts the nomination and returns its new id from LAST_INSERT_ID(), which runs in the
        /// same command on the same connection. Property values of the nomination object fill the @
        /// parameters by name.
        /// </summary>
        public async Task<int> InsertNominationsAsync(NominationsDbo nomination, System.Data.IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction the caller owns the connection, so it is neither opened here
                // nor closed in the finally block. Without one, the method manages the connection
                // alone.
                if (tx == null) isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO training_nominations
                        (uid, organisation_id, nomination_status_id, training_need_identification_id,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @NominationStatusId, @TrainingNeedIdentificationId,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();", nomination, transaction: tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Adds one active link row per site id. Null or empty input returns before any connection
        /// work. Dapper runs the INSERT once per element of records, and duplicate ids in the list
        /// are inserted as separate rows.
        /// </summary>
        public async Task InsertNominationSitesAsync(int nominationId, int organisationId, List<int> siteIds, int currentUserId, System.Data.IDbTransaction tx = null)
        {
            if (siteIds == null || !siteIds.Any()) return;
            bool isOpened = false;
            try
            {
                // The projection is lazy, so DateTime.UtcNow is read per record while Dapper
                // enumerates it. CreatedOn and ModifiedOn of one row can therefore differ
                // slightly, unlike the sync methods, which share one timestamp.
                var records = siteIds.Select(siteId => new
                {
                    nominationId,
                    siteId,
                    organisationId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                });
                if (tx == null) isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    INSERT INTO training_nomination_sites
                        (nomination_id, site_id, organisation_id, created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@NominationId, @SiteId, @OrganisationId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                records, transaction: tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        public async Task InsertNominationDepartmentsAsync(int nominationId, int organisationId, List<int> departmentIds, int currentUserId, System.Data.IDbTransaction tx = null)
        {
            if (departmentIds == null || !departmentIds.Any()) return;
            bool isOpened = false;
            try
            {
                var records = departmentIds.Select(deptId => new
                {
                    nominationId,
                    departmentId = deptId,
                    organisationId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                });
                if (tx == null) isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    INSERT INTO training_nomination_departments
                        (nomination_id, department_id, organisation_id, created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@NominationId, @DepartmentId, @OrganisationId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                records, transaction: tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Same pattern for course links, one active row per course id, with the same early return
        /// on null or empty input.
        /// </summary>
        public async Task InsertNominationCoursesAsync(int nominationId, int organisationId, List<int> courseIds, int currentUserId, System.Data.IDbTransaction tx = null)
        {
            if (courseIds == null || !courseIds.Any()) return;
            bool isOpened = false;
            try
            {
                var records = courseIds.Select(courseId => new
                {
                    nominationId,
                    courseId,
                    organisationId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                });
                if (tx == null) isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    INSERT INTO training_nomination_courses
                        (nomination_id, course_id, organisation_id, created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@NominationId, @CourseId, @OrganisationId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                records, transaction: tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Stores one row per user and course pair, repeating the user's remark on each. Example:
        /// user 7 with courses [10, 12] and remark 'x' becomes (7, 10, 'x') and (7, 12, 'x'). A
        /// user whose CourseIds is empty contributes no row. GetNominationDetailsByIdAsync folds
        /// these rows back into one entry per user.
        /// </summary>
        public async Task InsertNominationUsersAsync(int nominationId, List<NominationUsers> users, int currentUserId, System.Data.IDbTransaction tx = null)
        {
            if (users == null || !users.Any()) return;
            bool isOpened = false;
            try
            {
                var records = users.SelectMany(user => user.CourseIds.Select(courseId => new
                {
                    nominationId,
                    courseId,
                    userId = user.UserId,
                    user.Remarks,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                }));

                if (tx == null) isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"
                    INSERT INTO training_nomination_users
                        (nomination_id, course_id, user_id, remarks, created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@NominationId, @CourseId, @UserId, @Remarks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                records, transaction: tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Updates a nomination's status and TNI on the caller's connection and transaction; it
        /// never opens _conn. The WHERE has no status check, so a soft-deleted nomination is still
        /// matched. An id from another organisation matches no row and yields false.
        /// </summary>
        public async Task<bool> UpdateNominationAsync(int nominationId, int orgId, NominationsRequestDto request, int currentUserId, System.Data.IDbTransaction tx)
        {
            int rowsAffected = await _conn.ExecuteAsync(@"
                UPDATE training_nominations
                SET nomination_status_id = @NominationStatusId,
                    training_need_identification_id = @TrainingNeedIdentificationId,
                    modified_on = @ModifiedOn,
                    modified_by = @ModifiedBy
                WHERE id = @NominationId AND organisation_id = @OrgId;",
            new
            {
                request.NominationStatusId,
                request.TrainingNeedIdentificationId,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = currentUserId,
                NominationId = nominationId,
                OrgId = orgId
            }, transaction: tx).ConfigureAwait(false);
            return rowsAffected > 0;
        }

        /// <summary>
        /// Makes the active site links of a nomination equal the requested set without deleting
        /// rows. Existing rows are read whatever their status. Ids with no row are inserted, active
        /// rows no longer requested go to 0, and inactive rows requested again go back to 1.
        /// Example: stored 3 (active), 5 (inactive), 8 (active) with request [3, 5, 9] inserts 9,
        /// deactivates 8, reactivates 5 and leaves 3 alone.
        /// </summary>
        public async Task SyncNominationSitesAsync(int nominationId, int orgId, List<int> requestSiteIds, int currentUserId, System.Data.IDbTransaction tx)
        {
            // A null request is treated as empty, which deactivates every active link.
            requestSiteIds = requestSiteIds ?? new List<int>();
            var existingSites = await _conn.QueryAsync<NominationSiteDbo>(@"SELECT id AS Id, site_id AS SiteId, status AS Status FROM training_nomination_sites WHERE nomination_id = @NominationId",
                new { NominationId = nominationId }, transaction: tx).ConfigureAwait(false);
            var existingSiteIds = existingSites.Select(x => x.SiteId).ToList();

            // One timestamp is shared by every row written in this sync.
            var now = DateTime.UtcNow;
            // Except compares against all stored site ids, active or not, so a previously removed
            // site is reactivated below instead of inserted again. Except also drops duplicates
            // from the request.
            var toAdd = requestSiteIds.Except(existingSiteIds).Select(siteId => new
            {
                nominationId,
                siteId,
                OrgId = orgId,
                CreatedOn = now,
                ModifiedOn = now,
                CreatedBy = currentUserId,
                ModifiedBy = currentUserId,
                Status = RecordStatus.Active
            }).ToList();

            // Only rows whose status actually changes are listed, so rows already in the wanted
            // state are not rewritten and keep their modified_on.
            var toDeactivate = existingSites.Where(x => !requestSiteIds.Contains(x.SiteId) && x.Status == RecordStatus.Active).Select(x => x.Id).ToList();
            var toReactivate = existingSites.Where(x => requestSiteIds.Contains(x.SiteId) && x.Status == RecordStatus.Inactive).Select(x => x.Id).ToList();

            // Each write runs only when its list is non-empty, so an unchanged set issues nothing
            // beyond the initial SELECT.
            if (toAdd.Any())
                await _conn.ExecuteAsync(@"
                    INSERT INTO training_nomination_sites (nomination_id, site_id, organisation_id, created_on, modified_on, created_by, modified_by, status)
                    VALUES (@NominationId, @SiteId, @OrgId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);", toAdd, transaction: tx).ConfigureAwait(false);
            // Dapper expands the Ids list into the IN clause, one parameter per id.
            if (toDeactivate.Any())
                await _conn.ExecuteAsync("UPDATE training_nomination_sites SET status = 0, modified_on = @Now, modified_by = @UserId WHERE id IN @Ids",
                    new { Now = now, UserId = currentUserId, Ids = toDeactivate }, transaction: tx).ConfigureAwait(false);
            if (toReactivate.Any())
                await _conn.ExecuteAsync("UPDATE training_nomination_sites SET status = 1, modified_on = @Now, modified_by = @UserId WHERE id IN @Ids",
                    new { Now = now, UserId = currentUserId, Ids = toReactivate }, transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Same diff as SyncNominationSitesAsync, keyed on department id. A null list deactivates
        /// every active department link.
        /// </summary>
        public async Task SyncNominationDepartmentsAsync(int nominationId, int orgId, List<int> requestDepartmentIds, int currentUserId, System.Data.IDbTransaction tx)
        {
            requestDepartmentIds = requestDepartmentIds ?? new List<int>();
            var existingDepartments = await _conn.QueryAsync<NominationDepartmentDbo>(@"SELECT id AS Id, department_id AS DepartmentId, status AS Status FROM training_nomination_departments WHERE nomination_id = @NominationId",
                new { NominationId = nominationId }, transaction: tx).ConfigureAwait(false);
            var existingDeptIds = existingDepartments.Select(x => x.DepartmentId).ToList();

            var now = DateTime.UtcNow;
            var toAdd = requestDepartmentIds.Except(existingDeptIds).Select(deptId => new
            {
                nominationId,
                departmentId = deptId,
                OrgId = orgId,
                CreatedOn = now,
                ModifiedOn = now,
                CreatedBy = currentUserId,
                ModifiedBy = currentUserId,
                Status = RecordStatus.Active
            }).ToList();

            var toDeactivate = existingDepartments.Where(x => !requestDepartmentIds.Contains(x.DepartmentId) && x.Status == RecordStatus.Active).Select(x => x.Id).ToList();
            var toReactivate = existingDepartments.Where(x => requestDepartmentIds.Contains(x.DepartmentId) && x.Status == RecordStatus.Inactive).Select(x => x.Id).ToList();

            if (toAdd.Any())
                await _conn.ExecuteAsync(@"
                    INSERT INTO training_nomination_departments (nomination_id, department_id, organisation_id, created_on, modified_on, created_by, modified_by, status)
                    VALUES (@NominationId, @DepartmentId, @OrgId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);", toAdd, transaction: tx).ConfigureAwait(false);
            if (toDeactivate.Any())
                await _conn.ExecuteAsync("UPDATE training_nomination_departments SET status = 0, modified_on = @Now, modified_by = @UserId WHERE id IN @Ids",
                    new { Now = now, UserId = currentUserId, Ids = toDeactivate }, transaction: tx).ConfigureAwait(false);
            if (toReactivate.Any())
                await _conn.ExecuteAsync("UPDATE training_nomination_departments SET status = 1, modified_on = @Now, modified_by = @UserId WHERE id IN @Ids",
                    new { Now = now, UserId = currentUserId, Ids = toReactivate }, transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Same diff for course links. It does not touch training_nomination_users, so user rows
        /// for a course deactivated here stay active unless SyncNominationUsersAsync deactivates
        /// them too.
        /// </summary>
        public async Task SyncNominationCoursesAsync(int nominationId, int orgId, List<int> requestCourseIds, int currentUserId, System.Data.IDbTransaction tx)
        {
            requestCourseIds = requestCourseIds ?? new List<int>();
            var existingCourses = await _conn.QueryAsync<NominationCourseDbo>(@"SELECT id AS Id, course_id AS CourseId, status AS Status FROM training_nomination_courses WHERE nomination_id = @NominationId",
                new { NominationId = nominationId }, transaction: tx).ConfigureAwait(false);
            var existingCourseIds = existingCourses.Select(x => x.CourseId).ToList();

            var now = DateTime.UtcNow;
            var toAdd = requestCourseIds.Except(existingCourseIds).Select(courseId => new
            {
                nominationId,
                courseId,
                OrgId = orgId,
                CreatedOn = now,
                ModifiedOn = now,
                CreatedBy = currentUserId,
                ModifiedBy = currentUserId,
                Status = RecordStatus.Active
            }).ToList();

            var toDeactivate = existingCourses.Where(x => !requestCourseIds.Contains(x.CourseId) && x.Status == RecordStatus.Active).Select(x => x.Id).ToList();
            var toReactivate = existingCourses.Where(x => requestCourseIds.Contains(x.CourseId) && x.Status == RecordStatus.Inactive).Select(x => x.Id).ToList();

            if (toAdd.Any())
                await _conn.ExecuteAsync(@"
                    INSERT INTO training_nomination_courses (nomination_id, course_id, organisation_id, created_on, modified_on, created_by, modified_by, status)
                    VALUES (@NominationId, @CourseId, @OrgId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);", toAdd, transaction: tx).ConfigureAwait(false);
            if (toDeactivate.Any())
                await _conn.ExecuteAsync("UPDATE training_nomination_courses SET status = 0, modified_on = @Now, modified_by = @UserId WHERE id IN @Ids",
                    new { Now = now, UserId = currentUserId, Ids = toDeactivate }, transaction: tx).ConfigureAwait(false);
            if (toReactivate.Any())
                await _conn.ExecuteAsync("UPDATE training_nomination_courses SET status = 1, modified_on = @Now, modified_by = @UserId WHERE id IN @Ids",
                    new { Now = now, UserId = currentUserId, Ids = toReactivate }, transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Syncs nominated users keyed on the (user, course) pair. Unlike the other sync methods,
        /// every stored pair that is still requested is rewritten with status 1 and the requested
        /// remark, which reactivates removed pairs and refreshes remarks on active ones. Example:
        /// request user 7 with courses [10, 12] and remark 'x', against stored (7, 10, active), (7,
        /// 11, active), (9, 10, inactive). This inserts (7, 12), deactivates (7, 11), updates (7,
        /// 10) with 'x' and leaves (9, 10) untouched.
        /// </summary>
        public async Task SyncNominationUsersAsync(int nominationId, List<NominationUsers> requestUsers, int currentUserId, System.Data.IDbTransaction tx)
        {
            requestUsers = requestUsers ?? new List<NominationUsers>();
            // The request is flattened to one entry per user and course, the same shape as the
            // stored rows, so both sides can be compared pair by pair.
            var flatRequestUsers = requestUsers.SelectMany(u => u.CourseIds.Select(c => new
            {
                u.UserId,
                CourseId = c,
                u.Remarks
            })).ToList();

            var existingUsers = await _conn.QueryAsync<NominationUserDbo>(@"SELECT id AS Id, user_id AS UserId, course_id AS CourseId, status AS Status FROM training_nomination_users WHERE nomination_id = @NominationId",
                new { NominationId = nominationId }, transaction: tx).ConfigureAwait(false);

            var now = DateTime.UtcNow;
            // A pair counts as new only when no stored row has it in any status. A matching
            // removed pair goes into toUpdate instead.
            var toAdd = flatRequestUsers.Where(req => !existingUsers.Any(ext => ext.UserId == req.UserId && ext.CourseId == req.CourseId))
                .Select(req => new
                {
                    nominationId,
                    req.CourseId,
                    req.UserId,
                    req.Remarks,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                }).ToList();

            // Inactive stored pairs that are absent from the request match neither list, so they
            // are not rewritten.
            var toDeactivate = existingUsers.Where(ext => ext.Status == RecordStatus.Active && !flatRequestUsers.Any(req => req.UserId == ext.UserId && req.CourseId == ext.CourseId)).Select(x => x.Id).ToList();
            var toUpdate = existingUsers.Where(ext => flatRequestUsers.Any(req => req.UserId == ext.UserId && req.CourseId == ext.CourseId)).Select(ext =>
            {
                // If the request names the same pair twice, the first occurrence's remark is
                // written.
                var req = flatRequestUsers.First(r => r.UserId == ext.UserId && r.CourseId == ext.CourseId);
                return new { Id = ext.Id, Remarks = req.Remarks, ModifiedOn = now, ModifiedBy = currentUserId, Status = RecordStatus.Active };
            }).ToList();

            // Inserts, deactivations and updates target separate rows. Updates hold only requested
            // stored pairs, deactivations only unrequested ones, and inserts only pairs with no
            // stored row, so the order of the three writes does not change the result.
            if (toAdd.Any())
                await _conn.ExecuteAsync(@"
                    INSERT INTO training_nomination_users (nomination_id, course_id, user_id, remarks, created_on, modified_on, created_by, modified_by, status)
                    VALUES (@NominationId, @CourseId, @UserId, @Remarks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);", toAdd, transaction: tx).ConfigureAwait(false);
            if (toDeactivate.Any())
                await _conn.ExecuteAsync("UPDATE training_nomination_users SET status = 0, modified_on = @Now, modified_by = @UserId WHERE id IN @Ids",
                    new { Now = now, UserId = currentUserId, Ids = toDeactivate }, transaction: tx).ConfigureAwait(false);
            if (toUpdate.Any())
                await _conn.ExecuteAsync(@"
                    UPDATE training_nomination_users 
                    SET status = @Status, remarks = @Remarks, modified_on = @ModifiedOn, modified_by = @ModifiedBy 
                    WHERE id = @Id", toUpdate, transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Like the other methods that take a transaction, this runs on _conn as the caller left it
        /// and never opens it.
        /// </summary>
        public async Task<bool> SoftDeleteNominationAsync(int nominationId, int orgId, int currentUserId, System.Data.IDbTransaction tx)
        {
            // All five statements run as one command, and the returned count is the total across
            // all of them. The result is therefore true when any statement touched a row. The
            // child tables are only touched when the nomination belongs to the organisation.
            int rowsAffected = await _conn.ExecuteAsync(@"
                UPDATE training_nominations 
                SET status = 0, modified_on = @Now, modified_by = @UserId 
                WHERE id = @NominationId AND organisation_id = @OrgId;

                UPDATE training_nomination_sites SET status = 0, modified_on = @Now, modified_by = @UserId WHERE nomination_id = @NominationId AND EXISTS (SELECT 1 FROM training_nominations WHERE id = @NominationId AND organisation_id = @OrgId);
                UPDATE training_nomination_departments SET status = 0, modified_on = @Now, modified_by = @UserId WHERE nomination_id = @NominationId AND EXISTS (SELECT 1 FROM training_nominations WHERE id = @NominationId AND organisation_id = @OrgId);
                UPDATE training_nomination_courses SET status = 0, modified_on = @Now, modified_by = @UserId WHERE nomination_id = @NominationId AND EXISTS (SELECT 1 FROM training_nominations WHERE id = @NominationId AND organisation_id = @OrgId);
                UPDATE training_nomination_users SET status = 0, modified_on = @Now, modified_by = @UserId WHERE nomination_id = @NominationId AND EXISTS (SELECT 1 FROM training_nominations WHERE id = @NominationId AND organisation_id = @OrgId);
            ", new { Now = DateTime.UtcNow, UserId = currentUserId, NominationId = nominationId, OrgId = orgId }, transaction: tx).ConfigureAwait(false);
            return rowsAffected > 0;
        }

        /// <summary>
        /// Lists the organisation's active statuses ordered by position. Dapper's QueryAsync
        /// buffers rows by default, so the returned sequence stays readable after CloseConnection
        /// runs.
        /// </summary>
        public async Task<IEnumerable<NominationStatusDbo>> GetNominationsStatusesAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryAsync<NominationStatusDbo>(@"
                    SELECT id AS Id, organisation_id AS OrganisationId, name AS Name, past_tense_name AS PastTenseName, 
                           position AS Position, created_on AS CreatedOn, modified_on AS ModifiedOn, status AS Status
                    FROM training_nominations_statuses
                    WHERE organisation_id = @OrgId AND status = 1
                    ORDER BY position ASC;", new { OrgId = orgId }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the past-tense name, looked up by id alone with no organisation filter.
        /// ExecuteScalarAsync gives null when no active status has that id.
        /// </summary>
        public async Task<string> GetNominationStatusNameById(int nominationStatusId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<string>(@"
                    SELECT past_tense_name 
                    FROM training_nominations_statuses
                    WHERE id = @NominationStatusId AND status = 1;",
                    new { NominationStatusId = nominationStatusId,
                        Status = RecordStatus.Active }
                ).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<int> InsertNominationStatusAsync(int orgId, NominationsStatusRequestDto request, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO training_nominations_statuses 
                        (organisation_id, name, past_tense_name, position, created_on, modified_on, created_by, modified_by, status)
                    VALUES 
                        (@OrgId, @Name, @PastTenseName, @Position, @Now, @Now, @UserId, @UserId, 1);
                    SELECT LAST_INSERT_ID();",
                    new { OrgId = orgId, request.Name, request.PastTenseName, request.Position, Now = DateTime.UtcNow, UserId = currentUserId }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Edits only an active status of this organisation. A soft-deleted status, or an id from
        /// another organisation, matches no row and returns false.
        /// </summary>
        public async Task<bool> UpdateNominationStatusAsync(int orgId, int statusId, NominationsStatusRequestDto request, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                int rowsAffected = await _conn.ExecuteAsync(@"
                    UPDATE training_nominations_statuses 
                    SET name = @Name, past_tense_name = @PastTenseName, position = @Position, 
                        modified_on = @Now, modified_by = @UserId
                    WHERE id = @StatusId AND organisation_id = @OrgId AND status = 1;",
                    new { request.Name, request.PastTenseName, request.Position, Now = DateTime.UtcNow, UserId = currentUserId, StatusId = statusId, OrgId = orgId }).ConfigureAwait(false);
                return rowsAffected > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Marks the status inactive without touching nominations that use it.
        /// GetNominationDetailsByIdAsync and the list query join statuses without a status check,
        /// so those nominations still show the status name.
        /// </summary>
        public async Task<bool> SoftDeleteNominationStatusAsync(int orgId, int statusId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                int rowsAffected = await _conn.ExecuteAsync(@"
                    UPDATE training_nominations_statuses 
                    SET status = 0, modified_on = @Now, modified_by = @UserId
                    WHERE id = @StatusId AND organisation_id = @OrgId;",
                    new { Now = DateTime.UtcNow, UserId = currentUserId, StatusId = statusId, OrgId = orgId }).ConfigureAwait(false);
                return rowsAffected > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Checks that every requested site is a location of the organisation with both status and
        /// is_active equal to RecordStatus.Active. A null or empty list counts as invalid.
        /// </summary>
        public async Task<bool> AreValidNominationSiteIdsAsync(int orgId, List<int> siteIds)
        {
            if (siteIds == null || !siteIds.Any()) return false;
            // Duplicates are removed first because COUNT sees each matching location once. For [4,
            // 4, 6] with both locations valid, the query returns 2, which equals the distinct
            // count of 2 but not the raw length of 3.
            var distinctSiteIds = siteIds.Distinct().ToList();

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                int validCount = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM incident_locations
                    WHERE organisation_id = @OrgId
                      AND id IN @SiteIds
                      AND status = @Status
                      AND is_active = @Status;",
                    new
                    {
                        OrgId = orgId,
                        SiteIds = distinctSiteIds,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                return validCount == distinctSiteIds.Count;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page of active nominations plus the total across all pages. PageNumber and
        /// PageLimit must both have values, since .Value throws on an empty Nullable. The SQL text
        /// is fully built before the connection is opened.
        /// </summary>
        public async Task<PagedNominationsResult> GetAllNominationsAsync(int orgId, NominationsFilterParamDto filters)
        {
            bool isOpened = false;
            try
            {
                var queryBuilder = BuildFilterQuery(orgId, filters);
                var orderByClause = BuildSortQuery(filters);

                // Pages are 1-based: page 3 with a limit of 20 gives offset (3 - 1) * 20 = 40, so
                // rows 41 to 60 in sort order are returned.
                int offset = (filters.PageNumber.Value - 1) * filters.PageLimit.Value;
                queryBuilder.Parameters.Add("@Offset", offset);
                queryBuilder.Parameters.Add("@Limit", filters.PageLimit.Value);

                isOpened = OpenConnection();
                var result = await FetchMainRecordsAsync(queryBuilder.WhereSql, orderByClause, queryBuilder.Parameters).ConfigureAwait(false);

                // An empty page returns here with its total count, which also keeps
                // PopulateChildRecordsAsync from running with no ids.
                if (result.Data == null || !result.Data.Any())
                    return result;

                // Children are loaded only for the nominations on this page, in one extra round
                // trip on the connection opened above.
                await PopulateChildRecordsAsync(result.Data).ConfigureAwait(false);

                return result;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Builds the WHERE clause for FetchMainRecordsAsync. It always limits to the
        /// organisation's active nominations and adds one AND-ed condition per filter that has
        /// values. The conditions use the aliases n, tni, stat and u, so both statements in
        /// FetchMainRecordsAsync must keep joining those tables under those names. Caller values
        /// reach the SQL only as DynamicParameters.
        /// </summary>
        private FilterQueryBuilderResult BuildFilterQuery(int orgId, NominationsFilterParamDto filters)
        {
            var p = new DynamicParameters();
            p.Add("@OrgId", orgId);
            var conditions = new List<string>
            {
                "n.organisation_id = @OrgId",
                "n.status = 1"
            };

            // Empty lists are skipped like null ones, so an empty filter list places no
            // restriction.
            if (filters.TrainingNeedIdentificationIds != null && filters.TrainingNeedIdentificationIds.Any())
            {
                conditions.Add("n.training_need_identification_id IN @TrainingNeedIdentificationIds");
                p.Add("@TrainingNeedIdentificationIds", filters.TrainingNeedIdentificationIds);
            }

            if (filters.SiteIds != null && filters.SiteIds.Any())
            {
                // Site, department and course filters keep a nomination when any of its active
                // links matches one of the ids. A nomination linked to sites 2 and 5 passes a
                // filter of [5, 9].
                conditions.Add("n.id IN (SELECT nomination_id FROM training_nomination_sites WHERE site_id IN @SiteIds AND status = 1)");
                p.Add("@SiteIds", filters.SiteIds);
            }

            if (filters.DepartmentIds != null && filters.DepartmentIds.Any())
            {
                conditions.Add("n.id IN (SELECT nomination_id FROM training_nomination_departments WHERE department_id IN @DepartmentIds AND status = 1)");
                p.Add("@DepartmentIds", filters.DepartmentIds);
            }

            if (filters.CourseIds != null && filters.CourseIds.Any())
            {
                conditions.Add("n.id IN (SELECT nomination_id FROM training_nomination_courses WHERE course_id IN @CourseIds AND status = 1)");
                p.Add("@CourseIds", filters.CourseIds);
            }

            if (filters.NominationStatusIds != null && filters.NominationStatusIds.Any())
            {
                conditions.Add("n.nomination_status_id IN @NominationStatusIds");
                p.Add("@NominationStatusIds", filters.NominationStatusIds);
            }

            if (filters.CreatedBy != null && filters.CreatedBy.Any())
            {
                conditions.Add("n.created_by IN @CreatedBy");
                p.Add("@CreatedBy", filters.CreatedBy);
            }

            // StartDate and EndDate bound the nomination's created_on, both inclusive, not the
            // TNI's start and end dates.
            if (filters.StartDate.HasValue)
            {
                conditions.Add("n.created_on >= @StartDate");
                p.Add("@StartDate", filters.StartDate.Value);
            }

            if (filters.EndDate.HasValue)
            {
                conditions.Add("n.created_on <= @EndDate");
                p.Add("@EndDate", filters.EndDate.Value);
            }

            if (!string.IsNullOrWhiteSpace(filters.SearchTerm))
            {
                // The term is wrapped as %term% for a contains match and goes into the SQL only as
                // the @SearchTerm parameter.
                string searchPattern = "%" + filters.SearchTerm + "%";
                p.Add("@SearchTerm", searchPattern);

                // A purely numeric term also matches nominations whose count of distinct active
                // nominees equals it. Searching 5 finds uids containing 5 and nominations with
                // exactly five nominees. Otherwise the extra OR is an empty string.
                bool isNumeric = int.TryParse(filters.SearchTerm, out int searchNum);
                string nominatedCountCondition = isNumeric ? "OR (SELECT COUNT(DISTINCT user_id) FROM training_nomination_users WHERE nomination_id = n.id AND status = 1) = @SearchNum" : string.Empty;
                if (isNumeric) p.Add("@SearchNum", searchNum);

                // Dates are matched as formatted text (two-digit day, abbreviated month name,
                // four-digit year, 12-hour time), so a short month name or a year finds
                // nominations by TNI start, TNI end or creation date. Site, department and course
                // names match only through active links.
                string searchCondition = $@"
                (
                    n.uid LIKE @SearchTerm
                    OR stat.name LIKE @SearchTerm
                    OR date_format(tni.start_date,'%d-%b-%Y %r') LIKE @SearchTerm
                    OR date_format(tni.end_date,'%d-%b-%Y %r') LIKE @SearchTerm
                    OR date_format(n.created_on,'%d-%b-%Y %r') LIKE @SearchTerm
                    OR COALESCE(u.display_name, CONCAT_WS(' ', u.first_name, u.last_name)) LIKE @SearchTerm
                    OR EXISTS (SELECT 1 FROM training_nomination_sites ts JOIN incident_locations il ON ts.site_id = il.id WHERE ts.nomination_id = n.id AND ts.status = 1 AND il.location_name LIKE @SearchTerm)
                    OR EXISTS (SELECT 1 FROM training_nomination_departments td JOIN departments d ON td.department_id = d.id WHERE td.nomination_id = n.id AND td.status = 1 AND d.name LIKE @SearchTerm)
                    OR EXISTS (SELECT 1 FROM training_nomination_courses tc JOIN courses c ON tc.course_id = c.id WHERE tc.nomination_id = n.id AND tc.status = 1 AND c.course_name LIKE @SearchTerm)
                    {nominatedCountCondition}
                )";
                conditions.Add(searchCondition);
            }

            // Conditions are joined with AND, so every active filter must hold at once. The clause
            // is never empty, because the organisation and status conditions are always present.
            return new FilterQueryBuilderResult
            {
                WhereSql = "WHERE " + string.Join(" AND ", conditions),
                Parameters = p
            };
        }

        /// <summary>
        /// Returns an ORDER BY clause, newest first unless a known column is requested. Only the
        /// first column and first direction are used. Any direction other than ASC, in any letter
        /// case, becomes DESC, and an unknown column keeps the default. Only SQL text from
        /// columnMap is interpolated, never the caller's column string.
        /// </summary>
        private string BuildSortQuery(NominationsFilterParamDto filters)
        {
            string orderByClause = "ORDER BY n.created_on DESC";
            if (filters.SortingColumn != null && filters.SortingColumn.Any() &&
                filters.SortingOrder != null && filters.SortingOrder.Any())
            {
                // Keys match case-insensitively. The computed entries sort by the count of
                // distinct active nominees, or by the comma-joined names of active sites,
                // departments or courses, using the aliases that FetchMainRecordsAsync joins.
                var columnMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Uid", "n.uid" },
                    { "StartDate", "tni.start_date" },
                    { "EndDate", "tni.end_date" },
                    { "CreatedOn", "n.created_on" },
                    { "NominationStatus", "stat.name" },
                    { "NominatedCount", "(SELECT COUNT(DISTINCT user_id) FROM training_nomination_users WHERE nomination_id = n.id AND status = 1)" },
                    { "SiteNames", "(SELECT GROUP_CONCAT(il.location_name) FROM training_nomination_sites ts JOIN incident_locations il ON ts.site_id = il.id WHERE ts.nomination_id = n.id AND ts.status = 1)" },
                    { "DepartmentNames", "(SELECT GROUP_CONCAT(d.name) FROM training_nomination_departments td JOIN departments d ON td.department_id = d.id WHERE td.nomination_id = n.id AND td.status = 1)" },
                    { "CourseNames", "(SELECT GROUP_CONCAT(c.course_name) FROM training_nomination_courses tc JOIN courses c ON tc.course_id = c.id WHERE tc.nomination_id = n.id AND tc.status = 1)" }
                };

                string sortColumn = filters.SortingColumn.First();
                string sortDirection = filters.SortingOrder.First().ToUpper() == "ASC" ? "ASC" : "DESC";

                if (columnMap.ContainsKey(sortColumn))
                {
                    orderByClause = $"ORDER BY {columnMap[sortColumn]} {sortDirection}";
                }
            }
            return orderByClause;
        }

        private async Task<PagedNominationsResult> FetchMainRecordsAsync(string whereSql, string orderBySql, DynamicParameters p)
        {
            // MySQL's LIMIT takes the offset first and the row count second.
            string sql = $@"
                SELECT COUNT(1) 
                FROM training_nominations n
                LEFT JOIN training_need_identification tni ON n.training_need_identification_id = tni.id
                LEFT JOIN training_nominations_statuses stat ON n.nomination_status_id = stat.id
                LEFT JOIN users u ON n.created_by = u.id AND u.status = 1
                {whereSql};

                SELECT n.id AS Id, n.uid AS Uid, tni.start_date AS StartDate, tni.end_date AS EndDate, 
                n.nomination_status_id AS NominationStatusId, 
                stat.name AS NominationStatus, stat.past_tense_name AS NominationStatusPastTense,
                n.training_need_identification_id AS TrainingNeedIdentificationId, 
                tni.uid AS TrainingNeedIdentificationUid, tni.name AS TrainingNeedIdentificationName,
                n.created_on AS CreatedOn, n.created_by AS CreatedBy, 
                COALESCE(
                    u.display_name,
                    CONCAT_WS(' ', u.first_name, u.last_name)
                ) AS CreatedByName
                FROM training_nominations n
                LEFT JOIN training_need_identification tni ON n.training_need_identification_id = tni.id
                LEFT JOIN users u ON n.created_by = u.id AND u.status = 1
                LEFT JOIN training_nominations_statuses stat ON n.nomination_status_id = stat.id
                {whereSql}
                {orderBySql}
                LIMIT @Offset, @Limit;
            ";

            var result = new PagedNominationsResult();

            using (var multi = await _conn.QueryMultipleAsync(sql, p).ConfigureAwait(false))
            {
                // MySQL returns COUNT as a 64-bit integer, so it is read as long and then narrowed
                // to int.
                long totalCount = await multi.ReadSingleAsync<long>().ConfigureAwait(false);
                result.TotalCount = (int)totalCount;
                result.Data = (await multi.ReadAsync<NominationsListResponseDto>().ConfigureAwait(false)).ToList();
            }

            return result;
        }

        /// <summary>
        /// Fills each nomination's child lists and nominee count with one batch of four queries
        /// over the page's ids, then matches rows to nominations in memory. It expects a non-empty
        /// list and an open _conn, which GetAllNominationsAsync provides. Names come through LEFT
        /// JOINs, so a link to a missing site, department or course keeps its id with a null name.
        /// </summary>
        private async Task PopulateChildRecordsAsync(List<NominationsListResponseDto> nominations)
        {
            var nomIds = nominations.Select(n => n.Id).ToList();
            var childSql = @"
                SELECT tns.nomination_id AS NominationId, tns.site_id AS SiteId, il.location_name AS SiteName
                FROM training_nomination_sites tns
                LEFT JOIN incident_locations il ON tns.site_id = il.id
                WHERE tns.nomination_id IN @NomIds AND tns.status = 1;

                SELECT tnd.nomination_id AS NominationId, tnd.department_id AS DepartmentId, d.name AS DepartmentName
                FROM training_nomination_departments tnd
                LEFT JOIN departments d ON tnd.department_id = d.id
                WHERE tnd.nomination_id IN @NomIds AND tnd.status = 1;

                SELECT tnc.nomination_id AS NominationId, tnc.course_id AS CourseId, c.course_name AS CourseName
                FROM training_nomination_courses tnc
                LEFT JOIN courses c ON tnc.course_id = c.id
                WHERE tnc.nomination_id IN @NomIds AND tnc.status = 1;

                SELECT nomination_id AS NominationId, COUNT(DISTINCT user_id) AS TotalNominated
                FROM training_nomination_users
                WHERE nomination_id IN @NomIds AND status = 1
                GROUP BY nomination_id;
            ";

            using (var childMulti = await _conn.QueryMultipleAsync(childSql, new { NomIds = nomIds }).ConfigureAwait(false))
            {
                var sites = (await childMulti.ReadAsync<ChildSiteDto>().ConfigureAwait(false)).ToList();
                var depts = (await childMulti.ReadAsync<ChildDepartmentDto>().ConfigureAwait(false)).ToList();
                var courses = (await childMulti.ReadAsync<ChildCourseDto>().ConfigureAwait(false)).ToList();
                var userCounts = (await childMulti.ReadAsync<ChildCountDto>().ConfigureAwait(false)).ToList();

                // Each nomination scans the full result lists, which cover only this page's ids. A
                // nomination with no matching rows gets empty lists.
                foreach (var nom in nominations)
                {
                    nom.SiteIds = sites.Where(s => s.NominationId == nom.Id)
                        .Select(s => new NominationSites { SiteId = s.SiteId, SiteName = s.SiteName }).ToList();

                    nom.DepartmentIds = depts.Where(d => d.NominationId == nom.Id)
                        .Select(d => new NominationDepartments { DepartmentId = d.DepartmentId, DepartmentName = d.DepartmentName }).ToList();

                    nom.CourseIds = courses.Where(c => c.NominationId == nom.Id)
                        .Select(c => new NominationCourses { CourseId = c.CourseId, CourseName = c.CourseName }).ToList();

                    // GROUP BY produces no row for a nomination without active users, so a missing
                    // count becomes zero.
                    var uCount = userCounts.FirstOrDefault(u => u.NominationId == nom.Id);
                    nom.TotalNominated = uCount != null ? uCount.TotalNominated : 0;
                }
            }
        }

        /// <summary>
        /// Pages through users who can be nominated. Because every join is an inner join, these are
        /// active users of the organisation with at least one site location, an active department
        /// and a role there. The joins yield one row per site, department and role combination, so
        /// the count uses DISTINCT and the page query groups by user. Each user's departments and
        /// roles are then loaded in a second batch.
        /// </summary>
        public async Task<PagedNominationUsersResult> GetAllUsersForNominationPageAsync(int orgId, NominationsUsersFilterParamDto filters)
        {
            bool isOpened = false;
            try
            {
                var p = new DynamicParameters();
                p.Add("@OrgId", orgId);

                string fromSql = @"
                        FROM users u
                        JOIN user_organisation uo ON u.id = uo.user_id AND uo.is_active = 1 AND uo.organisation_id = @OrgId
                        JOIN incident_sites iss ON u.id = iss.user_id
                        JOIN incident_locations il ON iss.incident_location_id = il.id AND il.organisation_id = @OrgId
                        JOIN user_departments ud ON u.id = ud.user_id AND ud.organisation_id = @OrgId AND ud.status = 1
                        JOIN departments d ON ud.department_id = d.id AND d.organisation_id = @OrgId AND d.status = 1
                        JOIN user_mimeto_role uar ON u.id = uar.user_id AND uar.org_id = @OrgId
                        JOIN mimeto_roles ar ON uar.mimeto_role_id = ar.id AND ar.status = 1
                    ";

                // This condition is always present, so conditions is never empty and whereSql
                // always starts with WHERE.
                var conditions = new List<string> { "u.status = 1" };

                // Filters test the joined rows, so a user passes when any one of their sites,
                // departments or roles is in the list. The departments and roles attached later
                // are all of the user's, not only the matched ones.
                if (filters.SiteIds != null && filters.SiteIds.Any()) { conditions.Add("il.id IN @SiteIds"); p.Add("@SiteIds", filters.SiteIds); }
                if (filters.DepartmentIds != null && filters.DepartmentIds.Any()) { conditions.Add("d.id IN @DepartmentIds"); p.Add("@DepartmentIds", filters.DepartmentIds); }
                if (filters.RoleIds != null && filters.RoleIds.Any()) { conditions.Add("ar.id IN @RoleIds"); p.Add("@RoleIds", filters.RoleIds); }

                if (!string.IsNullOrWhiteSpace(filters.SearchTerm))
                {
                    // The search matches the display name (or first and last name when there is
                    // none) and any department or role name among the user's joined rows.
                    string searchPattern = string.Format("%{0}%", filters.SearchTerm);
                    p.Add("@SearchTerm", searchPattern);
                    string searchCondition = @"
                        (
                            COALESCE(u.display_name, CONCAT_WS(' ', u.first_name, u.last_name)) LIKE @SearchTerm
                            OR d.name LIKE @SearchTerm
                            OR ar.name LIKE @SearchTerm
                        )";
                    conditions.Add(searchCondition);
                }

                string whereSql = conditions.Any() ? "WHERE " + string.Join(" AND ", conditions) : string.Empty;

                string orderBySql = "ORDER BY UserName ASC";
                if (filters.SortingColumn != null && filters.SortingColumn.Any() &&
                    filters.SortingOrder != null && filters.SortingOrder.Any())
                {
                    // Because the page query groups by user, department and role sorting uses MIN,
                    // the alphabetically first name each user has.
                    var columnMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "UserName", "COALESCE(u.display_name, CONCAT_WS(' ', u.first_name, u.last_name))" },
                        { "DepartmentName", "MIN(d.name)" },
                        { "MimetoRole", "MIN(ar.name)" }
                    };

                    string sortColumn = filters.SortingColumn.First();
                    // The defaults here are the reverse of BuildSortQuery's: the order is by user
                    // name, and anything but DESC sorts ascending.
                    string sortDirection = filters.SortingOrder.First().ToUpper() == "DESC" ? "DESC" : "ASC";

                    if (columnMap.ContainsKey(sortColumn))
                        orderBySql = $"ORDER BY {columnMap[sortColumn]} {sortDirection}";
                }

                // Same 1-based paging as GetAllNominationsAsync; both values must be set.
                int offset = (filters.PageNumber.Value - 1) * filters.PageLimit.Value;
                p.Add("@Offset", offset);
                p.Add("@Limit", filters.PageLimit.Value);

                // GROUP BY uses the select aliases UserName and EmpCode, which MySQL accepts.
                // COUNT(DISTINCT u.id) equals the number of grouped rows the pages are cut from.
                string sql = $@"
                        SELECT COUNT(DISTINCT u.id) 
                        {fromSql}
                        {whereSql};

                        SELECT u.id AS UserId, 
                        COALESCE(
                            u.display_name, 
                            CONCAT_WS(' ', u.first_name, u.last_name)
                        ) AS UserName,
                        u.employee_number AS EmpCode
                    {fromSql}
                    {whereSql}
                        GROUP BY u.id, UserName, EmpCode
                    {orderBySql}
                    LIMIT @Offset, @Limit;
                ";

                isOpened = OpenConnection();
                var result = new PagedNominationUsersResult();
                using (var multi = await _conn.QueryMultipleAsync(sql, p).ConfigureAwait(false))
                {
                    long totalCount = await multi.ReadSingleAsync<long>().ConfigureAwait(false);
                    result.TotalCount = (int)totalCount;
                    result.Data = (await multi.ReadAsync<NominationUserResponseDto>().ConfigureAwait(false)).ToList();
                }

                // No users on this page means there are no ids for the details batch, so the
                // result is returned as is.
                if (!result.Data.Any()) return result;

                var userIds = result.Data.Select(u => u.UserId).ToList();
                // Departments and roles are limited to the organisation through the department's
                // organisation column and the role link's org_id.
                var detailsSql = @"
                        SELECT ud.user_id AS UserId, d.id AS DepartmentId, d.name AS DepartmentName
                        FROM user_departments ud
                        JOIN departments d ON ud.department_id = d.id
                        WHERE ud.user_id IN @UserIds AND ud.status = 1 AND d.organisation_id = @OrgId;

                        SELECT uar.user_id AS UserId, ar.id AS RoleId, ar.name AS RoleName
                        FROM user_mimeto_role uar
                        JOIN mimeto_roles ar ON uar.mimeto_role_id = ar.id
                        WHERE uar.user_id IN @UserIds AND uar.org_id = @OrgId AND ar.status = 1;
                    ";

                using (var multi = await _conn.QueryMultipleAsync(detailsSql, new { UserIds = userIds, OrgId = orgId }).ConfigureAwait(false))
                {
                    var userDepts = (await multi.ReadAsync<ChildUserDeptDto>().ConfigureAwait(false)).ToList();
                    var userRoles = (await multi.ReadAsync<ChildUserRoleDto>().ConfigureAwait(false)).ToList();

                    foreach (var user in result.Data)
                    {
                        user.Departments = userDepts.Where(d => d.UserId == user.UserId)
                            .Select(d => new NominationDepartments
                            {
                                DepartmentId = d.DepartmentId,
                                DepartmentName = d.DepartmentName
                            }).ToList();

                        user.Roles = userRoles.Where(r => r.UserId == user.UserId)
                            .Select(r => new NominationRoles
                            {
                                RoleId = r.RoleId,
                                RoleName = r.RoleName
                            }).ToList();
                    }
                }

                return result;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Counts distinct active nominees per course across all active nominations of one TNI in
        /// the organisation. A user counts only through an active course link and an active user
        /// row for that same course. Example: nomination A has users 7 and 9 on course 10 and
        /// nomination B has 9 and 11, so course 10 reports 3. Courses without an active nominee
        /// produce no row.
        /// </summary>
        public async Task<List<TniCourseNomineeCountDto>> GetTniCourseNomineeCountsAsync(int orgId, int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<TniCourseNomineeCountDto>(@"
                        SELECT 
                            tnc.course_id AS CourseId,
                            c.course_name AS CourseName,
                            COUNT(DISTINCT tnu.user_id) AS TotalNominees
                        FROM training_nominations tn
                        JOIN training_nomination_courses tnc ON tn.id = tnc.nomination_id AND tnc.status = 1
                        JOIN courses c ON tnc.course_id = c.id
                        JOIN training_nomination_users tnu ON tn.id = tnu.nomination_id AND tnc.course_id = tnu.course_id AND tnu.status = 1
                        WHERE tn.training_need_identification_id = @TniId 
                          AND tn.organisation_id = @OrgId 
                          AND tn.status = 1
                        GROUP BY tnc.course_id, c.course_name;
                    ", new { TniId = tniId, OrgId = orgId }).ConfigureAwait(false)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Lists a TNI's nominated users for scheduling, one row per user, course and department,
        /// so a user in two of the organisation's departments appears twice for one course.
        /// Departments and companies come through LEFT JOINs and are null when missing. Only active
        /// users are included. The organisation id restricts only the department and company joins,
        /// not the nominations.
        /// </summary>
        public async Task<List<SchedulingUserDto>> GetTniSchedulingUsersAsync(int orgId, int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<SchedulingUserDto>(@"
                        SELECT 
                            tnu.user_id AS UserId,
                            COALESCE(
                                u.display_name, 
                                CONCAT_WS(' ', u.first_name, u.last_name)) AS UserName,
                            ud.department_id AS DepartmentId,
                            tnc.course_id AS CourseId,
                            uc.ptw_company_id AS CompanyId
                        FROM training_nominations tn
                        JOIN training_nomination_courses tnc 
                        ON tn.id = tnc.nomination_id AND tnc.status = 1
                        JOIN training_nomination_users tnu 
                        ON tn.id = tnu.nomination_id 
                        AND tnc.course_id = tnu.course_id AND tnu.status = 1
                        JOIN users u ON tnu.user_id = u.id AND u.status = 1
                        LEFT JOIN user_departments ud 
                        ON u.id = ud.user_id AND ud.organisation_id = @OrgId
                        LEFT JOIN user_companies uc
                        ON u.id = uc.user_id AND uc.organisation_id = @OrgId
                        WHERE tn.training_need_identification_id = @TniId AND tn.status = 1
                        GROUP BY tnu.user_id, tnc.course_id, ud.department_id;
                    ", new { TniId = tniId, OrgId = orgId }).ConfigureAwait(false)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Same idea for one nomination, one row per user and course, with no company column.
        /// Unlike the TNI variant, it joins users without a status check and does not require an
        /// active course link, only an active user row.
        /// </summary>
        public async Task<List<SchedulingUserDto>> GetNominationSchedulingUsersAsync(int orgId, int nominationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<SchedulingUserDto>(@"
                        SELECT 
                            tnu.user_id AS UserId,
                            COALESCE(u.display_name, CONCAT_WS(' ', u.first_name, u.last_name)) AS UserName,
                            ud.department_id AS DepartmentId,
                            tnu.course_id AS CourseId
                        FROM training_nomination_users tnu
                        JOIN users u ON tnu.user_id = u.id
                        LEFT JOIN user_departments ud ON u.id = ud.user_id AND ud.organisation_id = @OrgId
                        WHERE tnu.nomination_id = @NominationId AND tnu.status = 1
                        GROUP BY tnu.user_id, tnu.course_id; 
                    ", new { NominationId = nominationId, OrgId = orgId }).ConfigureAwait(false)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the (user, course) pairs already held by active user rows in the TNI's active
        /// nominations, optionally leaving one nomination out. The pairs have the same shape that
        /// the insert and sync methods write for users.
        /// </summary>
        public async Task<List<UserCoursePairDto>> GetExistingNominatedUsersAsync(int tniId, int? excludeNominationId = null)
        {
            bool isOpened = false;
            try
            {
                string sql = @"
                    SELECT tnu.user_id AS UserId, tnu.course_id AS CourseId
                    FROM training_nomination_users tnu
                    JOIN training_nominations tn ON tnu.nomination_id = tn.id
                    WHERE tn.training_need_identification_id = @TniId 
                      AND tn.status = 1 
                      AND tnu.status = 1";

                // A null, zero or negative id excludes nothing. ExcludeNomId is still passed
                // below, but the SQL references it only when this clause was appended.
                if (excludeNominationId.HasValue && excludeNominationId.Value > 0)
                {
                    sql += " AND tn.id != @ExcludeNomId";
                }

                isOpened = OpenConnection();
                return (await _conn.QueryAsync<UserCoursePairDto>(sql, new { TniId = tniId, ExcludeNomId = excludeNominationId }).ConfigureAwait(false)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
