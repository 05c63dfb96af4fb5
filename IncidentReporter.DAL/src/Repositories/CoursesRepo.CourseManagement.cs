/*
 * Data access for course training. It covers training need identifications (TNIs) with their
 * roles, courses and history comments, plus course contents and schedules. It also covers batches
 * with their faculty, sites, participants, contractor participants, attachments and QR paths, as
 * well as quiz questions, options and submissions, and dashboard counts. Most methods open the
 * connection and pass OpenConnection's flag to CloseConnection in finally. Methods that take a
 * MySqlTransaction run on that transaction's connection and neither open nor close it, so a caller
 * can chain the quiz-submission steps and commit once. Deletes are soft: status becomes the
 * inactive value, and readers filter on the active status.
 */
using Dapper;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The training need identification (TNI) as CoursesBLL creates, changes, lists and comments on
    /// it: the record (training_need_identification), its courses and roles, its history comments.
    /// </summary>
    public partial class CoursesRepo
    {
        /// <summary>Whether another active TNI of the organisation has this name (the one being changed excepted).</summary>
        public async Task<bool> IsTniNameExistsAsync(int orgId, string name, int? exceptTniId = null)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Names are compared after TRIM and LOWER on both sides, so ' Safety Week '
                // matches 'safety week'. When exceptTniId is null, the @ExceptId IS NULL branch
                // keeps every row. When editing, passing the TNI's own id stops it from counting
                // as its own duplicate. Only active TNIs of the organisation are counted.
                return await _conn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM training_need_identification
                    WHERE organisation_id = @OrgId AND LOWER(TRIM(name)) = LOWER(TRIM(@Name)) AND status = @Active
                      AND (@ExceptId IS NULL OR id <> @ExceptId);",
                    new { OrgId = orgId, Name = name, Active = (int)RecordStatus.Active, ExceptId = exceptTniId }).ConfigureAwait(false) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        public bool VerifyWhetherTniUIDExists(string uid)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Counts rows of every status and organisation, so a uid that a since-deleted TNI
                // once used still counts as taken.
                return _conn.ExecuteScalar<int>("SELECT COUNT(*) FROM training_need_identification WHERE uid = @Uid;", new { Uid = uid }) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<int> CreateTniAsync(TrainingNeedIdentificationDBO tni)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Inserts the TNI with the status and audit stamps exactly as given and returns
                // the new id from LAST_INSERT_ID(). The insert itself does no name or uid
                // uniqueness check.
                return await _conn.ExecuteScalarAsync<int>(@"INSERT INTO training_need_identification
                        (organisation_id, name, uid, start_date, end_date, created_on, created_by, modified_on, modified_by, status)
                    VALUES (@OrganisationId, @Name, @Uid, @StartDate, @EndDate, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        tni.OrganisationId, tni.Name, tni.Uid, tni.StartDate, tni.EndDate, tni.CreatedOn, tni.CreatedBy,
                        tni.ModifiedOn, tni.ModifiedBy, Status = (int)tni.Status
                    }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task UpdateTniAsync(TrainingNeedIdentificationDBO tni)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only the name, the dates and the modification stamp change. Because the WHERE
                // checks organisation and active status, an id from another organisation, or a
                // deleted TNI, is left alone and no error is raised.
                await _conn.ExecuteAsync(@"UPDATE training_need_identification
                    SET name = @Name, start_date = @StartDate, end_date = @EndDate, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                    WHERE id = @Id AND organisation_id = @OrganisationId AND status = @Active;",
                    new { tni.Name, tni.StartDate, tni.EndDate, tni.ModifiedOn, tni.ModifiedBy, tni.Id, tni.OrganisationId, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task InsertTniRolesAsync(List<TrainingNeedIdentificationRoleDBO> roles)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Dapper runs the INSERT once per role. Stamp replaces an unset (default)
                // CreatedOn or ModifiedOn with the current UTC time. Every row is written active,
                // whatever the DTO holds.
                await _conn.ExecuteAsync(@"INSERT INTO training_need_identification_roles
                        (training_need_identification_id, mimeto_role_id, created_on, created_by, modified_on, modified_by, status)
                    VALUES (@TrainingNeedIdentificationId, @RoleId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);",
                    roles.Select(r => new
                    {
                        r.TrainingNeedIdentificationId, r.RoleId, CreatedOn = Stamp(r.CreatedOn), r.CreatedBy,
                        ModifiedOn = Stamp(r.ModifiedOn), r.ModifiedBy, Status = (int)RecordStatus.Active
                    })).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task InsertTniCoursesAsync(List<TrainingNeedIdentificationCourseDBO> courses)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // INSERT ... SELECT copies organisation_id from the parent TNI instead of taking
                // it from the caller. If the TNI id does not exist, the SELECT yields no row, so
                // that course is skipped without an error. The DTO's Remark goes into the remarks
                // column.
                await _conn.ExecuteAsync(@"INSERT INTO training_need_identification_courses
                        (training_need_identification_id, course_id, organisation_id, is_enabled, remarks, created_on, created_by, modified_on, modified_by, status)
                    SELECT @TrainingNeedIdentificationId, @CourseId, tni.organisation_id, @IsEnabled, @Remark, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status
                    FROM training_need_identification tni WHERE tni.id = @TrainingNeedIdentificationId;",
                    courses.Select(c => new
                    {
                        c.TrainingNeedIdentificationId, c.CourseId, c.IsEnabled, c.Remark, CreatedOn = Stamp(c.CreatedOn), c.CreatedBy,
                        ModifiedOn = Stamp(c.ModifiedOn), c.ModifiedBy, Status = (int)RecordStatus.Active
                    })).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task SoftDeleteTniRolesByMasterId(int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Marks every active role link of the TNI inactive. Rows that are already inactive
                // are untouched, and no modifier or time is recorded.
                await _conn.ExecuteAsync(@"UPDATE training_need_identification_roles SET status = @Inactive
                    WHERE training_need_identification_id = @TniId AND status = @Active;",
                    new { TniId = tniId, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task SoftDeleteTniCoursesByMasterId(int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Same for the TNI's course links. The rows stay in place with their data, marked
                // inactive.
                await _conn.ExecuteAsync(@"UPDATE training_need_identification_courses SET status = @Inactive
                    WHERE training_need_identification_id = @TniId AND status = @Active;",
                    new { TniId = tniId, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The names of the active courses of each TNI, by TNI id (TNIs without courses are absent).</summary>
        public Dictionary<int, List<string>> GetCourseNamesByTniIds(List<int> tniIds, int orgId)
        {
            // A null or empty id list returns an empty map without running a query.
            if (tniIds == null || !tniIds.Any())
            {
                return new Dictionary<int, List<string>>();
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Rows map to the tuple by column position. The organisation check runs on the
                // parent TNI, so ids of other organisations' TNIs are dropped. Rows are sorted by
                // course name before grouping, so each list is alphabetical. For example, rows (7,
                // 'Fire'), (9, 'First Aid'), (7, 'Height') give {7: ['Fire', 'Height'], 9: ['First
                // Aid']}.
                return _conn.Query<(int TniId, string CourseName)>(@"SELECT tnc.training_need_identification_id AS TniId, c.course_name AS CourseName
                        FROM training_need_identification_courses tnc
                        JOIN courses c ON c.id = tnc.course_id
                        JOIN training_need_identification tni ON tni.id = tnc.training_need_identification_id
                        WHERE tnc.training_need_identification_id IN @TniIds AND tni.organisation_id = @OrgId AND tnc.status = @Active
                        ORDER BY c.course_name;",
                        new { TniIds = tniIds, OrgId = orgId, Active = (int)RecordStatus.Active })
                    .GroupBy(r => r.TniId)
                    .ToDictionary(g => g.Key, g => g.Select(r => r.CourseName).ToList());
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<List<string>> GetRoleNamesByIds(List<int> roleIds)
        {
            // A null or empty id list returns an empty list. Names come back in database order,
            // not in the order of roleIds, and carry no ids to pair them with.
            if (roleIds == null || !roleIds.Any())
            {
                return new List<string>();
            }
            return await QueryListAsync<string>("SELECT name FROM mimeto_roles WHERE id IN @RoleIds;", new { RoleIds = roleIds }).ConfigureAwait(false);
        }

        public async Task<List<TniRolesDTO>> GetRolesByTniIdAsync(int orgId, int tniId)
        {
            // The LEFT JOIN keeps a role link whose role row no longer exists, with a null
            // RoleName. The organisation filter runs on the parent TNI.
            return await QueryListAsync<TniRolesDTO>(@"SELECT tnr.mimeto_role_id AS RoleId, mr.name AS RoleName
                FROM training_need_identification_roles tnr
                JOIN training_need_identification tni ON tni.id = tnr.training_need_identification_id
                LEFT JOIN mimeto_roles mr ON mr.id = tnr.mimeto_role_id
                WHERE tnr.training_need_identification_id = @TniId AND tni.organisation_id = @OrgId AND tnr.status = @Active;",
                new { TniId = tniId, OrgId = orgId, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task<List<TniCourseDetailDTO>> GetCoursesByTniIdAsync(int orgId, int tniId)
        {
            // A null is_enabled is reported as 0. A course row that does not exist leaves
            // CourseName null instead of dropping the link.
            return await QueryListAsync<TniCourseDetailDTO>(@"SELECT tnc.course_id AS CourseId, c.course_name AS CourseName,
                       IFNULL(tnc.is_enabled, 0) AS IsEnabled, tnc.remarks AS Remark
                FROM training_need_identification_courses tnc
                JOIN training_need_identification tni ON tni.id = tnc.training_need_identification_id
                LEFT JOIN courses c ON c.id = tnc.course_id
                WHERE tnc.training_need_identification_id = @TniId AND tni.organisation_id = @OrgId AND tnc.status = @Active;",
                new { TniId = tniId, OrgId = orgId, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>The ids of the courses that already have an active batch of the TNI.</summary>
        public List<int> GetBatchCoursesByTniId(int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // DISTINCT returns each course once, however many active batches it has under the
                // TNI.
                return _conn.Query<int>(@"SELECT DISTINCT course_id FROM course_batches
                    WHERE training_need_identification_id = @TniId AND status = @Active;",
                    new { TniId = tniId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task UpdateTniAllocationStatusAsync(int tniId, AttendeeAllocationStatus status, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Stores the allocation status as its integer value, with the current UTC time.
                // There is no organisation or record-status check, so any TNI id is updated.
                await _conn.ExecuteAsync(@"UPDATE training_need_identification
                    SET attendee_allocation_status = @Status, modified_by = @ModifiedBy, modified_on = @ModifiedOn
                    WHERE id = @TniId;",
                    new { TniId = tniId, Status = (int)status, ModifiedBy = modifiedBy, ModifiedOn = DateTime.UtcNow }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task AddTniComment(TniHistoryDBO history)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The creator and creation time are copied into modified_by and modified_on, and
                // the entity type is stored as its integer.
                await _conn.ExecuteAsync(@"INSERT INTO training_need_identification_history
                        (entity_id, entity_type, comment, created_by, created_on, modified_by, modified_on, status)
                    VALUES (@EntityId, @EntityType, @Comment, @CreatedBy, @CreatedOn, @CreatedBy, @CreatedOn, @Status);",
                    new { history.EntityId, EntityType = (int)history.EntityType, history.Comment, history.CreatedBy, history.CreatedOn, history.Status }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The active history comments of a TNI (or training register entry), newest first.</summary>
        public async Task<List<TniHistoryDBO>> GetTniHistory(int entityId, TniCommentEntityType type)
        {
            // Rows with the same created_on fall back to id, so the newest row comes first.
            return await QueryListAsync<TniHistoryDBO>(@"SELECT id AS Id, entity_id AS EntityId, entity_type AS EntityType, comment AS Comment,
                       created_by AS CreatedBy, created_on AS CreatedOn, status AS Status
                FROM training_need_identification_history
                WHERE entity_id = @EntityId AND entity_type = @EntityType AND status = @Active
                ORDER BY created_on DESC, id DESC;",
                new { EntityId = entityId, EntityType = (int)type, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task<List<TniDropdownDTO>> GetTniDropdownAsync(int orgId)
        {
            // Reads only id, uid and name, ordered by name for the dropdown.
            return await QueryListAsync<TniDropdownDTO>(@"SELECT id AS Id, uid AS Uid, name AS Name
                FROM training_need_identification
                WHERE organisation_id = @OrgId AND status = @Active ORDER BY name;",
                new { OrgId = orgId, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>
        /// A page of the organisation's active TNIs (PageNumber is the row offset CoursesBLL passes),
        /// filtered by a search on the name or UID and the start date range, with the count of all
        /// that match.
        /// </summary>
        public async Task<TniListDTO> GetTniListAsync(TniFilters filter, int orgId)
        {
            // The WHERE text grows only by fixed fragments. The search text, dates and paging go
            // in as parameters in p, which both queries below share.
            var where = "tni.organisation_id = @OrgId AND tni.status = @Active";
            var p = new DynamicParameters(new { OrgId = orgId, Active = (int)RecordStatus.Active });
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                where += " AND (tni.name LIKE @Search OR tni.uid LIKE @Search)";
                // The term is trimmed and wrapped in %, so ' abc ' becomes '%abc%' and matches any
                // name or uid that contains it.
                p.Add("Search", "%" + filter.SearchTerm.Trim() + "%");
            }
            // Each date bound applies on its own when given, and both bounds include the boundary
            // value of start_date.
            if (filter.FromDate.HasValue) { where += " AND tni.start_date >= @FromDate"; p.Add("FromDate", filter.FromDate); }
            if (filter.ToDate.HasValue) { where += " AND tni.start_date <= @ToDate"; p.Add("ToDate", filter.ToDate); }

            // Only these keys, matched ignoring case, map to SQL columns for SortClause.Build.
            // tni.id DESC is the fallback passed in.
            var sortable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Name", "tni.name" }, { "Uid", "tni.uid" }, { "StartDate", "tni.start_date" }, { "EndDate", "tni.end_date" }, { "CreatedOn", "tni.created_on" }
            };
            string orderBy = SortClause.Build(sortable, filter.SortingColumn, filter.SortingOrder, "tni.id DESC");
            string paging = "";
            // With PageLimit 0 or less there is no LIMIT, and every match is returned. The offset
            // is PageNumber itself, clamped at 0. PageLimit 20 with PageNumber 40 returns matches
            // 41 to 60, and PageNumber -5 reads from the start.
            if (filter.PageLimit > 0)
            {
                paging = " LIMIT @Limit OFFSET @Offset";
                p.Add("Limit", filter.PageLimit);
                p.Add("Offset", Math.Max(filter.PageNumber, 0));
            }

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var tnis = (await _conn.QueryAsync<TniListItemDTO>(@"SELECT tni.id AS Id, tni.uid AS Uid, tni.name AS Name,
                           tni.start_date AS StartDate, tni.end_date AS EndDate, tni.created_on AS CreatedOn
                    FROM training_need_identification tni WHERE " + where + " ORDER BY " + orderBy + paging, p).ConfigureAwait(false)).ToList();
                // The count reuses the WHERE and the parameters but not ORDER BY or paging, so
                // TotalCount is the number of all matches, not the page size.
                int total = await _conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM training_need_identification tni WHERE " + where, p).ConfigureAwait(false);
                return new TniListDTO { Tnis = tnis, TotalCount = total };
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- A course's contents (course_contents) and the soft delete of a course with its batches ----

        private const string CourseContentColumns = @"id AS Id, course_id AS CourseId, module_name AS ModuleName, content_type AS ContentType,
                   file_url AS FileUrl, link_url AS LinkUrl, module_duration AS ModuleDuration, created_on AS CreatedOn,
                   created_by AS CreatedBy, modified_on AS ModifiedOn, modified_by AS ModifiedBy, status AS Status";

        public int AddCourseContent(CourseContentDBO content)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // ContentType is cast to int?, so a null content type stays null and a set one is
                // stored as its number. The created and modified stamps share one UTC time, and
                // the new id comes back from LAST_INSERT_ID().
                return _conn.ExecuteScalar<int>(@"INSERT INTO course_contents
                        (course_id, module_name, content_type, file_url, link_url, module_duration, created_on, created_by, modified_on, modified_by, status)
                    VALUES (@CourseId, @ModuleName, @ContentType, @FileUrl, @LinkUrl, @ModuleDuration, @Now, @CreatedBy, @Now, @CreatedBy, @Active);
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        content.CourseId, content.ModuleName, ContentType = (int?)content.ContentType, content.FileUrl, content.LinkUrl,
                        content.ModuleDuration, Now = DateTime.UtcNow, content.CreatedBy, Active = (int)RecordStatus.Active
                    });
            }
            finally { CloseConnection(isOpened); }
        }

        public int UpdateCourseContent(CourseContentDBO content)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns the affected row count, which is 0 when the id is not an active content
                // row of that course.
                return _conn.Execute(@"UPDATE course_contents
                    SET module_name = @ModuleName, content_type = @ContentType, file_url = @FileUrl, link_url = @LinkUrl,
                        module_duration = @ModuleDuration, modified_on = @Now, modified_by = @ModifiedBy
                    WHERE id = @Id AND course_id = @CourseId AND status = @Active;",
                    new
                    {
                        content.ModuleName, ContentType = (int?)content.ContentType, content.FileUrl, content.LinkUrl, content.ModuleDuration,
                        Now = DateTime.UtcNow, content.ModifiedBy, content.Id, content.CourseId, Active = (int)RecordStatus.Active
                    });
            }
            finally { CloseConnection(isOpened); }
        }

        public List<CourseContentDBO> GetCourseContentsByCourseId(int courseId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Contents come back in id order, which is the order they were inserted.
                return _conn.Query<CourseContentDBO>("SELECT " + CourseContentColumns + @" FROM course_contents
                    WHERE course_id = @CourseId AND status = @Active ORDER BY id;", new { CourseId = courseId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public CourseContentDBO GetCourseContentByIdAndCourseId(int id, int courseId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns null when the id does not belong to that course or is no longer active.
                return _conn.QueryFirstOrDefault<CourseContentDBO>("SELECT " + CourseContentColumns + @" FROM course_contents
                    WHERE id = @Id AND course_id = @CourseId AND status = @Active;", new { Id = id, CourseId = courseId, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Soft-deletes one content row of a course (the content's id and course, by its modifier).</summary>
        public int DeleteCourseContentByIdAndBatchId(CourseContentDBO content)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // There is no status filter, so calling this on an already deleted row stamps it
                // again and counts it in the result.
                return _conn.Execute(@"UPDATE course_contents SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                    WHERE id = @Id AND course_id = @CourseId;",
                    new { Inactive = (int)RecordStatus.Inactive, Now = DateTime.UtcNow, content.ModifiedBy, content.Id, content.CourseId });
            }
            finally { CloseConnection(isOpened); }
        }

        public int DeleteCourseContentByCourseId(int courseId, int modifiedBy)
        {
            // Closes every active content row of the course through SoftDeleteRows.
            return SoftDeleteRows(@"UPDATE course_contents SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                WHERE course_id = @CourseId AND status = @Active;", courseId, modifiedBy);
        }

        public int DeleteBatchParticipantByCourseId(int courseId, int modifiedBy)
        {
            // Participants are found through their batch's course_id. The batch's own status is
            // not checked, so this works the same before or after DeleteBatchByCourseId.
            return SoftDeleteRows(@"UPDATE batch_participants bp JOIN course_batches cb ON cb.id = bp.batch_id
                SET bp.status = @Inactive, bp.modified_on = @Now, bp.modified_by = @ModifiedBy
                WHERE cb.course_id = @CourseId AND bp.status = @Active;", courseId, modifiedBy);
        }

        public int DeleteBatchFacultiesByCourseId(int courseId, int modifiedBy)
        {
            // Faculty rows are found the same way, so the call order relative to
            // DeleteBatchByCourseId does not matter here either.
            return SoftDeleteRows(@"UPDATE batch_faculties bf JOIN course_batches cb ON cb.id = bf.batch_id
                SET bf.status = @Inactive, bf.modified_on = @Now, bf.modified_by = @ModifiedBy
                WHERE cb.course_id = @CourseId AND bf.status = @Active;", courseId, modifiedBy);
        }

        public int DeleteBatchByCourseId(int courseId, int modifiedBy)
        {
            // Closes every active batch of the course, returning how many were changed.
            return SoftDeleteRows(@"UPDATE course_batches SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                WHERE course_id = @CourseId AND status = @Active;", courseId, modifiedBy);
        }

        /// <summary>Soft-deletes the course (its id and organisation, by its modifier); the number of rows changed.</summary>
        public int DeleteCourseByCourseId(CoursesDBO course)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Scoped to the course's organisation and active status, so the result is 0 for a
                // course of another organisation or one already deleted.
                return _conn.Execute(@"UPDATE courses SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                    WHERE id = @Id AND organisation_id = @OrganisationId AND status = @Active;",
                    new { Inactive = (int)RecordStatus.Inactive, Now = DateTime.UtcNow, course.ModifiedBy, course.Id, course.OrganisationId, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        private int SoftDeleteRows(string sql, int courseId, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(sql, new
                {
                    CourseId = courseId, ModifiedBy = modifiedBy, Now = DateTime.UtcNow,
                    Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active
                });
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- A course's schedules (course_schedules), their faculty and site links, and the batches made from them ----

        public int AddIntoCourseSchedule(CourseScheduleDBO schedule)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Frequency is stored as its enum name via ToString, and a null stays null. All
                // audit stamps take one UTC time. The returned new schedule id is the kind of key
                // the mapping methods below expect.
                return _conn.ExecuteScalar<int>(@"INSERT INTO course_schedules
                        (course_id, start_date, frequency, number_of_sessions, next_schedule_date, start_time, end_time, timer,
                         faculty_user_notification, created_on, created_by, modified_on, modified_by, status)
                    VALUES (@CourseId, @StartDate, @Frequency, @NumberOfSessions, @NextScheduleDate, @StartTime, @EndTime, @Timer,
                         @FacultyUserNotification, @Now, @CreatedBy, @Now, @CreatedBy, @Active);
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        schedule.CourseId, schedule.StartDate, Frequency = schedule.Frequency?.ToString(), schedule.NumberOfSessions,
                        schedule.NextScheduleDate, schedule.StartTime, schedule.EndTime, schedule.Timer, schedule.FacultyUserNotification,
                        Now = DateTime.UtcNow, schedule.CreatedBy, Active = (int)RecordStatus.Active
                    });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Links each schedule (key) to its faculty users.</summary>
        public void AddCourseScheduleFacultiesMappings(Dictionary<int, List<int>> facultiesBySchedule, int createdBy)
        {
            // Each schedule's user ids are deduplicated and written active with one creator,
            // through ExecuteForEachLink.
            ExecuteForEachLink(@"INSERT INTO course_schedule_faculties (course_schedule_id, user_id, status, created_on, created_by)
                VALUES (@ScheduleId, @LinkedId, @Active, @Now, @CreatedBy);", facultiesBySchedule, createdBy);
        }

        /// <summary>Links each schedule (key) to its sites.</summary>
        public void AddCourseScheduleSitesMappings(Dictionary<int, List<int>> sitesBySchedule, int createdBy)
        {
            // Same shape as the faculty mapping, writing site ids into course_schedule_sites.
            ExecuteForEachLink(@"INSERT INTO course_schedule_sites (course_schedule_id, site_id, status, created_on, created_by)
                VALUES (@ScheduleId, @LinkedId, @Active, @Now, @CreatedBy);", sitesBySchedule, createdBy);
        }

        public void DeleteCourseScheduleSites(List<int> scheduleIds, int modifiedBy)
        {
            ExecuteForIds(@"UPDATE course_schedule_sites SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                WHERE course_schedule_id IN @Ids AND status = @Active;", scheduleIds, modifiedBy);
        }

        public void DeleteCourseScheduleFaculties(List<int> scheduleIds, int modifiedBy)
        {
            ExecuteForIds(@"UPDATE course_schedule_faculties SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                WHERE course_schedule_id IN @Ids AND status = @Active;", scheduleIds, modifiedBy);
        }

        public void DeleteCourseScheduleByIds(List<int> scheduleIds)
        {
            // modifiedBy 0 is passed because this statement sets no modified_by; only status and
            // modified_on change.
            ExecuteForIds(@"UPDATE course_schedules SET status = @Inactive, modified_on = @Now
                WHERE id IN @Ids AND status = @Active;", scheduleIds, 0);
        }

        public void DeleteBatchesByCourseScheduleByIds(List<int> scheduleIds)
        {
            // Batches are found by their schedule. Read their ids with
            // GetBatchIdsByCourseScheduleIds before running this. That query returns only active
            // batches, so it finds none afterwards.
            ExecuteForIds(@"UPDATE course_batches SET status = @Inactive, modified_on = @Now
                WHERE course_schedule_id IN @Ids AND status = @Active;", scheduleIds, 0);
        }

        public void DeleteBatchSitesAssociation(List<int> batchIds, int modifiedBy)
        {
            // Closes the active site links of the given batches, such as the ids read by
            // GetBatchIdsByCourseScheduleIds.
            ExecuteForIds(@"UPDATE batch_sites SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                WHERE batch_id IN @Ids AND status = @Active;", batchIds, modifiedBy);
        }

        public List<int> GetBatchIdsByCourseScheduleIds(List<int> scheduleIds)
        {
            // A null or empty id list returns an empty list without running a query.
            if (scheduleIds == null || !scheduleIds.Any())
            {
                return new List<int>();
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<int>("SELECT id FROM course_batches WHERE course_schedule_id IN @Ids AND status = @Active;",
                    new { Ids = scheduleIds, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        private void ExecuteForEachLink(string sql, Dictionary<int, List<int>> linksByParent, int createdBy)
        {
            // Flattens the map into one row per parent and linked id, skipping a null list and
            // repeated ids. {10: [3, 3, 4], 11: null} gives (10, 3) and (10, 4). DateTime.UtcNow
            // is read per row as the projection runs, so rows of one call can carry slightly
            // different times.
            var rows = linksByParent.SelectMany(p => (p.Value ?? new List<int>()).Distinct().Select(id => new
            {
                ScheduleId = p.Key, LinkedId = id, Active = (int)RecordStatus.Active, Now = DateTime.UtcNow, CreatedBy = createdBy
            })).ToList();
            // When there is nothing to insert, the connection is never opened.
            if (!rows.Any())
            {
                return;
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Dapper runs the SQL once per row with its properties bound. The SQL must
                // therefore use @ScheduleId, @LinkedId, @Active, @Now and @CreatedBy.
                _conn.Execute(sql, rows);
            }
            finally { CloseConnection(isOpened); }
        }

        private void ExecuteForIds(string sql, List<int> ids, int modifiedBy)
        {
            // A null or empty id list skips the query entirely.
            if (ids == null || !ids.Any())
            {
                return;
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Binds @Ids, @ModifiedBy, @Now, @Inactive and @Active. Dapper expands IN @Ids
                // into one parameter per id.
                _conn.Execute(sql, new
                {
                    Ids = ids, ModifiedBy = modifiedBy, Now = DateTime.UtcNow,
                    Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active
                });
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- A batch (course_batches): insert, its faculty, participants, sites and attachments ----

        public int AddCourseBatch(CourseBatchesDBO batch, MySql.Data.MySqlClient.MySqlTransaction transaction = null)
        {
            const string sql = @"INSERT INTO course_batches
                    (course_id, course_schedule_id, batch_name, start_date, batch_status, site_id, location, created_source,
                     training_need_identification_id, created_on, created_by, modified_on, modified_by, status)
                VALUES (@CourseId, @CourseScheduleId, @BatchName, @StartDate, @BatchStatus, @SiteId, @Location, @CreatedSource,
                     @TrainingNeedIdentificationId, @Now, @CreatedBy, @Now, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();";
            // ModifiedBy 0 falls back to CreatedBy, and Status 0 falls back to Active. So
            // ModifiedBy 0 with CreatedBy 7 stores modified_by 7. BatchStatus and CreatedSource
            // are stored as their integer values.
            var parameters = new
            {
                batch.CourseId, batch.CourseScheduleId, batch.BatchName, batch.StartDate, BatchStatus = (int)batch.BatchStatus, batch.SiteId,
                batch.Location, CreatedSource = (int)batch.CreatedSource, batch.TrainingNeedIdentificationId, Now = DateTime.UtcNow,
                batch.CreatedBy, ModifiedBy = batch.ModifiedBy == 0 ? batch.CreatedBy : batch.ModifiedBy,
                Status = batch.Status == 0 ? (int)RecordStatus.Active : batch.Status
            };
            // With a transaction, the insert joins it on its connection and nothing is opened or
            // closed here, which leaves commit or rollback to the caller.
            if (transaction != null)
            {
                return transaction.Connection.ExecuteScalar<int>(sql, parameters, transaction);
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, parameters);
            }
            finally { CloseConnection(isOpened); }
        }

        public int AddBatchFaculty(BatchFacultiesDBO faculty)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns the new batch_faculties id. The created and modified stamps share one
                // UTC time, and the row is written active.
                return _conn.ExecuteScalar<int>(@"INSERT INTO batch_faculties (batch_id, user_id, created_on, created_by, modified_on, modified_by, status)
                    VALUES (@BatchId, @UserId, @Now, @CreatedBy, @Now, @CreatedBy, @Active);
                    SELECT LAST_INSERT_ID();",
                    new { faculty.BatchId, faculty.UserId, Now = DateTime.UtcNow, faculty.CreatedBy, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        public List<BatchFacultiesDBO> GetListOfBatchFacultiesByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The LEFT JOIN keeps a faculty row whose user no longer exists, with DisplayName
                // null.
                return _conn.Query<BatchFacultiesDBO>(@"SELECT bf.id AS Id, bf.batch_id AS BatchId, bf.user_id AS UserId, u.display_name AS DisplayName,
                           bf.created_on AS CreatedOn, bf.created_by AS CreatedBy, bf.modified_on AS ModifiedOn, bf.modified_by AS ModifiedBy, bf.status AS Status
                    FROM batch_faculties bf LEFT JOIN users u ON u.id = bf.user_id
                    WHERE bf.batch_id = @BatchId AND bf.status = @Active;", new { BatchId = batchId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The user ids of the batch's active participants.</summary>
        public List<int> GetParticipantUserIdsByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Rows without a user id are excluded, so participants entered only by name are
                // not in the list.
                return _conn.Query<int>(@"SELECT user_id FROM batch_participants
                    WHERE batch_id = @BatchId AND status = @Active AND user_id IS NOT NULL;", new { BatchId = batchId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// batch_id and user_id are each read under two property names, so both names get filled.
        /// The name shown prefers the name stored on the participant row and falls back to the
        /// user's display name.
        /// </summary>
        private const string BatchParticipantColumns = @"bp.id AS Id, bp.batch_id AS BatchId, bp.batch_id AS CourseBatchesId, bp.user_id AS UserId,
                   bp.user_id AS ParticipantId, IFNULL(bp.participant_name, u.display_name) AS ParticipantName, bp.emp_code AS EmpCode,
                   bp.participant_course_status AS ParticipantCourseStatus, bp.attendance AS Attendance, bp.attendance_marked_by AS AttendanceMarkedBy,
                   bp.attendance_marked_on AS AttendanceMarkedOn, bp.batch_status AS BatchStatus, bp.is_additional_participant AS IsAdditionalParticipant,
                   bp.marks AS Marks, bp.pre_marks AS PreMarks, bp.post_marks AS PostMarks, bp.remarks AS Remarks, bp.result AS Result,
                   bp.incharge_id AS InchargeId, bp.incharge_signed_date AS InchargeSignedDate, bp.created_on AS CreatedOn,
                   bp.created_by AS CreatedBy, bp.modified_on AS ModifiedOn, bp.modified_by AS ModifiedBy, bp.status AS Status";

        public BatchParticipantsDBO GetBatchParticipantByIdAndBatchId(int batchId, int participantId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // participantId is the participant row id (bp.id), not the user id. Returns null
                // when that row is not an active participant of the batch.
                return _conn.QueryFirstOrDefault<BatchParticipantsDBO>("SELECT " + BatchParticipantColumns + @"
                    FROM batch_participants bp LEFT JOIN users u ON u.id = bp.user_id
                    WHERE bp.id = @ParticipantId AND bp.batch_id = @BatchId AND bp.status = @Active;",
                    new { BatchId = batchId, ParticipantId = participantId, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The batch's active participants with their users' names.</summary>
        public List<BatchParticipantsDBO> GetUserDetailsByBatchId(int? batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // A null batchId compares as NULL in SQL and matches nothing, so the result is an
                // empty list.
                return _conn.Query<BatchParticipantsDBO>("SELECT " + BatchParticipantColumns + @"
                    FROM batch_participants bp LEFT JOIN users u ON u.id = bp.user_id
                    WHERE bp.batch_id = @BatchId AND bp.status = @Active ORDER BY bp.id;",
                    new { BatchId = batchId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Writes a participant's attendance, marks, result and status.</summary>
        public int UpdateBatchParticipant(BatchParticipantsDBO participant)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Updates by row id alone, with no batch or status check. Attendance is written as
                // its ToString text, and null stays null.
                return _conn.Execute(@"UPDATE batch_participants
                    SET attendance = @Attendance, attendance_marked_by = @AttendanceMarkedBy, attendance_marked_on = @AttendanceMarkedOn,
                        marks = @Marks, pre_marks = @PreMarks, post_marks = @PostMarks, remarks = @Remarks, result = @Result,
                        participant_course_status = @ParticipantCourseStatus, batch_status = @BatchStatus,
                        modified_on = @Now, modified_by = @ModifiedBy
                    WHERE id = @Id;",
                    new
                    {
                        Attendance = participant.Attendance?.ToString(), participant.AttendanceMarkedBy, participant.AttendanceMarkedOn, participant.Marks,
                        participant.PreMarks, participant.PostMarks, participant.Remarks, participant.Result, participant.ParticipantCourseStatus,
                        participant.BatchStatus, Now = DateTime.UtcNow, participant.ModifiedBy, participant.Id
                    });
            }
            finally { CloseConnection(isOpened); }
        }

        public void DeleteBatchSites(int batchId, int orgId, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Closes only the batch's active site links that belong to that organisation.
                _conn.Execute(@"UPDATE batch_sites SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                    WHERE batch_id = @BatchId AND organisation_id = @OrgId AND status = @Active;",
                    new { BatchId = batchId, OrgId = orgId, ModifiedBy = modifiedBy, Now = DateTime.UtcNow, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The organisation's active batches with their course names, newest first.</summary>
        public List<CourseBatchesDBO> GetBatchesByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Both the batch and its course must be active. Rows come with the newest start
                // date first, then the higher id.
                return _conn.Query<CourseBatchesDBO>(@"SELECT cb.id AS Id, cb.course_id AS CourseId, cb.batch_name AS BatchName, cb.start_date AS StartDate,
                           cb.batch_status AS BatchStatus, c.course_name AS CourseName, c.organisation_id AS OrganisationId
                    FROM course_batches cb JOIN courses c ON c.id = cb.course_id
                    WHERE c.organisation_id = @OrgId AND cb.status = @Active AND c.status = @Active
                    ORDER BY cb.start_date DESC, cb.id DESC;", new { OrgId = orgId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The organisation's active courses (id, name, short code), searched by name or short code and limited to online or classroom ones.</summary>
        public List<CourseNameDTO> GetCourseListByOrganisationId(int orgId, CourseFilters filters)
        {
            // A null filters object behaves like one with no filters set.
            filters = filters ?? new CourseFilters();
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Each optional filter has the form '@X IS NULL OR ...', so a null parameter turns
                // it off. The search term is trimmed and wrapped in %, so 'fire' matches any
                // course name or short code that contains it. A null IsOnlineTraining keeps both
                // online and classroom courses.
                return _conn.Query<CourseNameDTO>(@"SELECT id AS Id, course_name AS CourseName, course_short_code AS CourseShortCode
                    FROM courses
                    WHERE organisation_id = @OrgId AND status = @Active
                      AND (@Search IS NULL OR course_name LIKE @Search OR course_short_code LIKE @Search)
                      AND (@Online IS NULL OR is_online_training = @Online)
                    ORDER BY course_name;",
                    new
                    {
                        OrgId = orgId, Active = (int)RecordStatus.Active, Online = filters.IsOnlineTraining,
                        Search = string.IsNullOrWhiteSpace(filters.SearchTerm) ? null : "%" + filters.SearchTerm.Trim() + "%"
                    }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public List<BatchAttachmentDBO> GetBatchAttachmentsByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns the active attachments of the batch in the order their rows were
                // inserted.
                return _conn.Query<BatchAttachmentDBO>(@"SELECT id AS Id, batch_id AS BatchId, file_path AS FilePath, attachment_type AS AttachmentType,
                           created_on AS CreatedOn, created_by AS CreatedBy
                    FROM batch_attachments WHERE batch_id = @BatchId AND status = @Active ORDER BY id;",
                    new { BatchId = batchId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public int InsertAttachmentToBatch(BatchAttachmentDBO attachment)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Stamp supplies the current UTC time when CreatedOn was left at its default. The
                // new id comes back from LAST_INSERT_ID().
                return _conn.ExecuteScalar<int>(@"INSERT INTO batch_attachments (batch_id, file_path, attachment_type, created_on, created_by, status)
                    VALUES (@BatchId, @FilePath, @AttachmentType, @CreatedOn, @CreatedBy, @Active);
                    SELECT LAST_INSERT_ID();",
                    new { attachment.BatchId, attachment.FilePath, attachment.AttachmentType, CreatedOn = Stamp(attachment.CreatedOn), attachment.CreatedBy, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Treats default(DateTime), the value of a DateTime never set, as not given and
        /// substitutes the current UTC time. Any other value passes through unchanged.
        /// </summary>
        private static DateTime Stamp(DateTime value)
        {
            return value == default(DateTime) ? DateTime.UtcNow : value;
        }
    
        // ---- Course quiz questions and options (course_quiz_questions, course_quiz_options) ----

        private const string QuizQuestionSelect = @"SELECT id AS Id, course_id AS CourseId, quiz_type AS QuizType, question AS Question,
                        question_type AS QuestionType, multi_select AS MultiSelect, no_of_options AS NoOfOptions, is_mandatory AS IsMandatory,
                        display_order AS DisplayOrder, reference_image AS ReferenceImage, status AS Status
                    FROM course_quiz_questions WHERE ";

        public List<CourseQuizQuestionDBO> GetCourseQuizQuestionsByCourseId(int courseId, CourseQuizType quizType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // QuizQuestionSelect ends with WHERE, so each caller appends only conditions.
                // Questions come in display_order, with id breaking ties.
                return _conn.Query<CourseQuizQuestionDBO>(QuizQuestionSelect + @"course_id = @CourseId AND quiz_type = @QuizType AND status = @Active
                    ORDER BY display_order, id;",
                    new { CourseId = courseId, QuizType = (int)quizType, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public List<CourseQuizQuestionDBO> GetCourseQuizQuestionsByIds(List<int> questionIds)
        {
            // A null or empty id list returns an empty list without opening the connection.
            if (questionIds == null || !questionIds.Any()) return new List<CourseQuizQuestionDBO>();
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<CourseQuizQuestionDBO>(QuizQuestionSelect + @"id IN @Ids;", new { Ids = questionIds }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Inserts the questions in list order; the answer maps each one's position in the list to its new id.</summary>
        public Dictionary<int, int> BulkInsertCourseQuestions(List<CourseQuizQuestionDBO> questions)
        {
            var ids = new Dictionary<int, int>();
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Runs one INSERT per question with no transaction, so a failure partway leaves
                // the earlier questions stored. The key is the list index: questions [A, B] stored
                // as 31 and 32 give {0: 31, 1: 32}, which lets options be matched to questions by
                // position. CreatedOn and CreatedBy also fill the modified stamps.
                for (int i = 0; i < questions.Count; i++)
                {
                    var q = questions[i];
                    ids[i] = _conn.ExecuteScalar<int>(@"INSERT INTO course_quiz_questions
                            (course_id, quiz_type, question, question_type, multi_select, no_of_options, is_mandatory, display_order,
                             reference_image, created_on, created_by, modified_on, modified_by, status)
                        VALUES (@CourseId, @QuizType, @Question, @QuestionType, @MultiSelect, @NoOfOptions, @IsMandatory, @DisplayOrder,
                             @ReferenceImage, @CreatedOn, @CreatedBy, @CreatedOn, @CreatedBy, @Active);
                        SELECT LAST_INSERT_ID();",
                        new
                        {
                            q.CourseId, QuizType = (int)q.QuizType, q.Question, q.QuestionType, q.MultiSelect, q.NoOfOptions, q.IsMandatory,
                            q.DisplayOrder, q.ReferenceImage, q.CreatedOn, q.CreatedBy, Active = (int)RecordStatus.Active
                        });
                }
                return ids;
            }
            finally { CloseConnection(isOpened); }
        }

        public void BulkUpdateCourseQuestions(List<CourseQuizQuestionDBO> questions)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Passing the list makes Dapper run the UPDATE once per question, binding its
                // properties by name. The quiz type and course are never changed here.
                _conn.Execute(@"UPDATE course_quiz_questions SET question = @Question, question_type = @QuestionType, multi_select = @MultiSelect,
                        no_of_options = @NoOfOptions, is_mandatory = @IsMandatory, display_order = @DisplayOrder, reference_image = @ReferenceImage,
                        modified_on = @ModifiedOn, modified_by = @ModifiedBy
                    WHERE id = @Id;", questions);
            }
            finally { CloseConnection(isOpened); }
        }

        public void SoftDeleteCourseQuizQuestionsByIds(List<int> questionIds)
        {
            if (questionIds == null || !questionIds.Any()) return;
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Status becomes inactive with a fresh modified_on. The options of these questions
                // are closed separately by SoftDeleteCourseQuizOptionsByQuestionIds.
                _conn.Execute("UPDATE course_quiz_questions SET status = @Deleted, modified_on = @Now WHERE id IN @Ids;",
                    new { Ids = questionIds, Deleted = (int)RecordStatus.Inactive, Now = DateTime.UtcNow });
            }
            finally { CloseConnection(isOpened); }
        }

        public void SoftDeleteCourseQuizOptionsByQuestionIds(List<int> questionIds)
        {
            if (questionIds == null || !questionIds.Any()) return;
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Options get no modified stamp, and rows that are already inactive are rewritten
                // too.
                _conn.Execute("UPDATE course_quiz_options SET status = @Deleted WHERE question_id IN @Ids;",
                    new { Ids = questionIds, Deleted = (int)RecordStatus.Inactive });
            }
            finally { CloseConnection(isOpened); }
        }

        public void BulkInsertCourseQuestionOptions(List<CourseQuizOptionDBO> options)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Options are inserted with status 1, one Dapper execution per option. QuestionId
                // must already hold the stored question id.
                _conn.Execute(@"INSERT INTO course_quiz_options (question_id, label, display_order, expected_answer, created_on, created_by, status)
                    VALUES (@QuestionId, @Label, @DisplayOrder, @ExpectedAnswer, @CreatedOn, @CreatedBy, 1);", options);
            }
            finally { CloseConnection(isOpened); }
        }

        public List<CourseQuizOptionDBO> GetCourseQuizOptionsByQuestionIds(List<int> questionIds)
        {
            if (questionIds == null || !questionIds.Any()) return new List<CourseQuizOptionDBO>();
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Reads only active options. The query sets no order, so callers needing display
                // order must sort by DisplayOrder themselves.
                return _conn.Query<CourseQuizOptionDBO>(@"SELECT id AS Id, question_id AS QuestionId, label AS Label, display_order AS DisplayOrder,
                        expected_answer AS ExpectedAnswer, created_on AS CreatedOn, created_by AS CreatedBy, status AS Status
                    FROM course_quiz_options WHERE question_id IN @Ids AND status = @Active;",
                    new { Ids = questionIds, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- A participant's quiz submission (participant_user_quizzes, user_question_responses, user_question_response_answers) ----

        public async Task<int> InsertParticipantUserQuizAsync(int courseId, int batchId, int participantId, CourseQuizType quizType, DateTime now, int createdBy, string uniqueIdentifier, MySqlTransaction transaction)
        {
            // Starts a submission with zero totals. The returned id is the quiz id that response
            // rows carry as ParticipantQuizId. UpdateParticipantUserQuizAsync later writes the
            // real totals on the same transaction.
            return await transaction.Connection.ExecuteScalarAsync<int>(@"INSERT INTO participant_user_quizzes
                    (course_id, batch_id, participant_id, quiz_type, uid, total_marks, total_marks_in_percentage, created_on, created_by, modified_on, modified_by, status)
                VALUES (@CourseId, @BatchId, @ParticipantId, @QuizType, @Uid, 0, 0, @Now, @By, @Now, @By, 1);
                SELECT LAST_INSERT_ID();",
                new { CourseId = courseId, BatchId = batchId, ParticipantId = participantId, QuizType = (int)quizType, Uid = uniqueIdentifier, Now = now, By = createdBy },
                transaction).ConfigureAwait(false);
        }

        /// <summary>Inserts one response per question in list order and answers their ids in the same order.</summary>
        public async Task<List<int>> InsertUserQuestionResponsesBulkAsync(List<UserQuestionResponseDTO> responses, MySqlTransaction transaction)
        {
            var ids = new List<int>();
            // The inserts run one after another, so the returned ids stay in the order of
            // responses, and ids[i] belongs to responses[i] when answers are built from them.
            foreach (var r in responses)
            {
                ids.Add(await transaction.Connection.ExecuteScalarAsync<int>(@"INSERT INTO user_question_responses (participant_quiz_id, question_id)
                    VALUES (@ParticipantQuizId, @QuestionId); SELECT LAST_INSERT_ID();", r, transaction).ConfigureAwait(false));
            }
            return ids;
        }

        public async Task InsertUserQuestionResponseAnswersBulkAsync(List<UserQuestionResponseAnswerDTO> answers, MySqlTransaction transaction)
        {
            // Null or empty answers skip the insert. Otherwise Dapper inserts one row per answer
            // on the caller's transaction.
            if (answers == null || !answers.Any()) return;
            await transaction.Connection.ExecuteAsync(@"INSERT INTO user_question_response_answers (response_id, option_id, created_on, created_by)
                VALUES (@ResponseId, @OptionId, @CreatedOn, @CreatedBy);", answers, transaction).ConfigureAwait(false);
        }

        /// <summary>The expected (correct) option ids of each question that has any.</summary>
        public async Task<Dictionary<int, List<int>>> GetExpectedAnswersForQuestionsAsync(List<int> questionIds, MySqlTransaction transaction)
        {
            // Reads only active options with expected_answer = 1. Questions without one are absent
            // from the map, so a lookup must handle an absent key. Columns map to the tuple by
            // position: question_id first, then id as OptionId.
            var rows = await transaction.Connection.QueryAsync<(int QuestionId, int OptionId)>(@"SELECT question_id, id FROM course_quiz_options
                WHERE question_id IN @Ids AND expected_answer = 1 AND status = 1;", new { Ids = questionIds }, transaction).ConfigureAwait(false);
            return rows.GroupBy(r => r.QuestionId).ToDictionary(g => g.Key, g => g.Select(r => r.OptionId).ToList());
        }

        public async Task<Dictionary<int, bool>> GetQuestionMultiSelectMapAsync(List<int> questionIds, MySqlTransaction transaction)
        {
            // A null multi_select counts as false through COALESCE.
            var rows = await transaction.Connection.QueryAsync<(int Id, bool MultiSelect)>(@"SELECT id, COALESCE(multi_select, 0) FROM course_quiz_questions
                WHERE id IN @Ids;", new { Ids = questionIds }, transaction).ConfigureAwait(false);
            return rows.ToDictionary(r => r.Id, r => r.MultiSelect);
        }

        public async Task UpdateParticipantUserQuizAsync(int quizId, int totalMarks, decimal percentage, DateTime now, int modifiedBy, MySqlTransaction transaction)
        {
            // The total and percentage are stored exactly as given; this method does no scoring.
            await transaction.Connection.ExecuteAsync(@"UPDATE participant_user_quizzes SET total_marks = @TotalMarks, total_marks_in_percentage = @Percentage,
                    modified_on = @Now, modified_by = @By WHERE id = @Id;",
                new { Id = quizId, TotalMarks = totalMarks, Percentage = percentage, Now = now, By = modifiedBy }, transaction).ConfigureAwait(false);
        }

        public async Task<List<ParticipantUserQuizDBO>> GetQuizAnswersAsync(int courseId, int batchId, int participantId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns active quizzes only, oldest first, so repeated attempts come back in the
                // order they were taken.
                return (await _conn.QueryAsync<ParticipantUserQuizDBO>(@"SELECT id AS Id, batch_id AS BatchId, course_id AS CourseId, participant_id AS ParticipantId,
                        quiz_type AS QuizType, total_marks AS TotalMarks, total_marks_in_percentage AS TotalMarksInPercentage
                    FROM participant_user_quizzes WHERE course_id = @CourseId AND batch_id = @BatchId AND participant_id = @ParticipantId AND status = 1
                    ORDER BY created_on;", new { CourseId = courseId, BatchId = batchId, ParticipantId = participantId }).ConfigureAwait(false)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- A participant's course status and result (participantId is the participant's user id) ----

        public void UpdateParticipantCourseStatus(int participantId, int batchId, ParticipantCourseStatus status, DateTime now, int modifiedBy, MySqlTransaction transaction)
        {
            // participantId is matched against user_id, and the status is stored as its enum name.
            transaction.Connection.Execute(@"UPDATE batch_participants SET participant_course_status = @CourseStatus, modified_on = @Now, modified_by = @By
                WHERE user_id = @UserId AND batch_id = @BatchId AND status = 1;",
                new { CourseStatus = status.ToString(), Now = now, By = modifiedBy, UserId = participantId, BatchId = batchId }, transaction);
        }

        public void UpdateParticipantResult(int participantId, int batchId, bool isSuccess, int marks, DateTime now, int modifiedBy, MySqlTransaction transaction)
        {
            // Result is stored as the text Pass or Fail, and marks are stored as text via
            // ToString.
            transaction.Connection.Execute(@"UPDATE batch_participants SET result = @Result, marks = @Marks, modified_on = @Now, modified_by = @By
                WHERE user_id = @UserId AND batch_id = @BatchId AND status = 1;",
                new { Result = isSuccess ? "Pass" : "Fail", Marks = marks.ToString(), Now = now, By = modifiedBy, UserId = participantId, BatchId = batchId }, transaction);
        }

        /// <summary>Marks one participant's batch status completed (on the caller's transaction where given).</summary>
        public void UpdateCurrentBatchParticipantStatusByBatchId(CourseBatchesDBO batch, int participantId, MySqlTransaction transaction = null)
        {
            const string sql = @"UPDATE batch_participants SET batch_status = @Completed, modified_on = @Now
                    WHERE batch_id = @BatchId AND user_id = @UserId AND status = 1;";
            // The completed status is written as the integer of BatchStatus.Completed in text
            // form. Only the batch's Id is read from batch.
            var parameters = new { Completed = ((int)BatchStatus.Completed).ToString(), Now = DateTime.UtcNow, BatchId = batch.Id, UserId = participantId };
            // With a transaction, the update joins it and skips opening or closing the connection.
            if (transaction != null)
            {
                transaction.Connection.Execute(sql, parameters, transaction);
                return;
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                _conn.Execute(sql, parameters);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Marks every participant of a completed batch completed.</summary>
        public void UpdateBatchParticipantStatusByBatchId(CourseBatchesDBO batch)
        {
            MarkBatchParticipantsCompleted("batch_participants", batch);
        }

        public void UpdateBatchContractorParticipantStatusByBatchId(CourseBatchesDBO batch)
        {
            MarkBatchParticipantsCompleted("batch_contractor_participants", batch);
        }

        private void MarkBatchParticipantsCompleted(string table, CourseBatchesDBO batch)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The table name is placed directly into the SQL text, so it must be a fixed table
                // name like the two passed above, never a string taken from a caller. Every active
                // row of the batch gets the completed value and the batch's ModifiedBy.
                _conn.Execute("UPDATE " + table + @" SET batch_status = @Completed, modified_on = @Now, modified_by = @By
                    WHERE batch_id = @BatchId AND status = 1;",
                    new { Completed = ((int)BatchStatus.Completed).ToString(), Now = DateTime.UtcNow, By = batch.ModifiedBy, BatchId = batch.Id });
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- A batch's own row, attendance sheets and QR code ----

        /// <summary>Writes a batch's changed fields; courseId, where not 0, is the course the batch belonged to.</summary>
        public int UpdateBatch(CourseBatchesDBO batch, int courseId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // batch_name and site_id keep their stored values when null is passed (COALESCE),
                // while location, comments and start_date are overwritten even with null.
                // OldCourseId 0 matches any course. Otherwise the row changes only while it still
                // belongs to that course, so a stale courseId returns 0.
                return _conn.Execute(@"UPDATE course_batches SET course_id = @CourseId, batch_name = COALESCE(@BatchName, batch_name),
                        start_date = @StartDate, batch_status = @BatchStatus, location = @Location, comments = @Comments,
                        site_id = COALESCE(@SiteId, site_id), modified_on = @Now, modified_by = @ModifiedBy
                    WHERE id = @Id AND (@OldCourseId = 0 OR course_id = @OldCourseId);",
                    new
                    {
                        batch.Id, batch.CourseId, batch.BatchName, batch.StartDate, BatchStatus = (int)batch.BatchStatus, batch.Location, batch.Comments,
                        batch.SiteId, Now = DateTime.UtcNow, batch.ModifiedBy, OldCourseId = courseId
                    });
            }
            finally { CloseConnection(isOpened); }
        }

        public void UpdateBatchForQrCode(int batchId, string qrPngFileName, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Stores the QR image file name as given, without a status check.
                _conn.Execute("UPDATE course_batches SET qr_code_png_path = @Path, modified_on = @Now, modified_by = @By WHERE id = @Id;",
                    new { Path = qrPngFileName, Now = DateTime.UtcNow, By = modifiedBy, Id = batchId });
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<string> GetBatchQrCodeImagePath(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns null when the batch does not exist, is inactive or has no QR image.
                return await _conn.ExecuteScalarAsync<string>("SELECT qr_code_png_path FROM course_batches WHERE id = @Id AND status = 1;",
                    new { Id = batchId }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<int> UpdateBatchQrPdfPath(int batchId, int orgId, string pdfPath)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The join to courses limits the update to batches of the organisation, so the
                // result is 0 for another organisation's batch.
                return await _conn.ExecuteAsync(@"UPDATE course_batches b JOIN courses c ON c.id = b.course_id
                    SET b.qr_code_pdf_path = @Path, b.modified_on = @Now WHERE b.id = @Id AND c.organisation_id = @OrgId;",
                    new { Path = pdfPath, Now = DateTime.UtcNow, Id = batchId, OrgId = orgId }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        public void InsertBatchAttendanceAttachments(List<BatchAttendanceAttachmentDBO> attachments)
        {
            if (attachments == null || !attachments.Any()) return;
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Each attachment becomes one row with status 1, and AttachmentTypeName fills
                // attachment_type.
                _conn.Execute(@"INSERT INTO attachments (attachment_type, created, created_by, entity_id, entity_type, file_name, path, status)
                    VALUES (@AttachmentTypeName, @Created, @CreatedBy, @EntityId, @EntityType, @FileName, @Path, 1);", attachments);
            }
            finally { CloseConnection(isOpened); }
        }

        public void DeleteBatchAttendanceAttachments(List<int> attachmentIds, int batchId, EntityType entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Ids that do not belong to this batch and entity type are left alone.
                _conn.Execute("UPDATE attachments SET status = @Deleted WHERE id IN @Ids AND entity_id = @BatchId AND entity_type = @EntityType;",
                    new { Deleted = (int)RecordStatus.Inactive, Ids = attachmentIds, BatchId = batchId, EntityType = (int)entityType });
            }
            finally { CloseConnection(isOpened); }
        }

        public string GetLatestAttendanceSheetPathForBatch(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Picks the newest sheet by created time, with id breaking ties. Returns null when
                // the batch has no active sheet.
                return _conn.ExecuteScalar<string>(@"SELECT path FROM attachments WHERE entity_id = @BatchId AND entity_type = @EntityType AND status = 1
                    ORDER BY created DESC, id DESC LIMIT 1;", new { BatchId = batchId, EntityType = (int)EntityType.BatchAttendance });
            }
            finally { CloseConnection(isOpened); }
        }

        public void UpdateAttendanceSheetPath(int batchId, string path, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Writes the sheet path onto the batch row by id, stamping the modifier and time.
                _conn.Execute("UPDATE course_batches SET attendance_sheet_path = @Path, modified_on = @Now, modified_by = @By WHERE id = @Id;",
                    new { Path = path, Now = DateTime.UtcNow, By = modifiedBy, Id = batchId });
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- Contractor participants (batch_contractor_participants) ----

        public List<BatchContractorParticipantsDBO> GetBatchContractorParticipantsByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Unlike GetContractorParticipantsByBatchId, this reads marks and remarks as well.
                return _conn.Query<BatchContractorParticipantsDBO>(@"SELECT id AS Id, batch_id AS BatchId, worker_name AS WorkerName, company_name AS CompanyName,
                        emp_code AS EmpCode, role AS Role, attendance AS Attendance, pre_marks AS PreMarks, post_marks AS PostMarks, remarks AS Remarks,
                        batch_status AS BatchStatus, status AS Status
                    FROM batch_contractor_participants WHERE batch_id = @BatchId AND status = 1;", new { BatchId = batchId }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public int DeleteContractorParticipantByIdAndBatchId(BatchContractorParticipantsDBO contractor)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Both id and batch must match. The row stays in the table, marked inactive.
                return _conn.Execute(@"UPDATE batch_contractor_participants SET status = @Deleted, modified_on = @Now, modified_by = @By
                    WHERE id = @Id AND batch_id = @BatchId;",
                    new { Deleted = (int)RecordStatus.Inactive, Now = DateTime.UtcNow, By = contractor.ModifiedBy, contractor.Id, contractor.BatchId });
            }
            finally { CloseConnection(isOpened); }
        }

        public int DeleteContractorParticipantsByBatchId(int batchId, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Covers every row of the batch, including ones already inactive, and the result
                // counts them all.
                return _conn.Execute(@"UPDATE batch_contractor_participants SET status = @Deleted, modified_on = @Now, modified_by = @By WHERE batch_id = @BatchId;",
                    new { Deleted = (int)RecordStatus.Inactive, Now = DateTime.UtcNow, By = modifiedBy, BatchId = batchId });
            }
            finally { CloseConnection(isOpened); }
        }

        public int UpdateBatchContractorParticipant(BatchContractorParticipantsDBO c)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Dapper binds c's properties by name. The worker and company names keep their
                // stored values when null. Every other listed field, including emp_code and the
                // marks, is overwritten with whatever c holds.
                return _conn.Execute(@"UPDATE batch_contractor_participants SET worker_name = COALESCE(@WorkerName, worker_name),
                        company_name = COALESCE(@CompanyName, company_name), emp_code = @EmpCode, role = @Role, attendance = @Attendance,
                        pre_marks = @PreMarks, post_marks = @PostMarks, remarks = @Remarks, batch_status = @BatchStatus,
                        modified_on = @ModifiedOn, modified_by = @ModifiedBy
                    WHERE id = @Id AND batch_id = @BatchId;", c);
            }
            finally { CloseConnection(isOpened); }
        }

        // ---- Lists, sites and dashboards ----

        public List<UsersDropDownDBO> GetOrganisationFacultyByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Reads organisation_faculties without a status filter, ordered by name, and
                // returns faculty_name as DisplayName.
                return _conn.Query<UsersDropDownDBO>(@"SELECT id AS Id, faculty_name AS DisplayName, organisation_id AS OrganisationId
                    FROM organisation_faculties WHERE organisation_id = @OrgId ORDER BY faculty_name;", new { OrgId = orgId }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public Dictionary<int, List<string>> GetSitesByCourseIds(List<int?> courseIds, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Null ids are dropped, and DefaultIfEmpty(0) keeps the IN list non-empty, so an
                // input of only nulls still runs a valid query. Courses without site rows are
                // absent from the map.
                var rows = _conn.Query<(int CourseId, string SiteName)>(@"SELECT cs.course_id, il.location_name FROM course_sites cs
                    JOIN incident_locations il ON il.id = cs.site_id
                    WHERE cs.course_id IN @Ids AND cs.organisation_id = @OrgId;",
                    new { Ids = courseIds.Where(i => i.HasValue).Select(i => i.Value).DefaultIfEmpty(0).ToList(), OrgId = orgId });
                return rows.GroupBy(r => r.CourseId).ToDictionary(g => g.Key, g => g.Select(r => r.SiteName).ToList());
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<Dictionary<int, List<string>>> GetSitesByBatchIdsAsync(List<int> batchIds, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only active batch-site links count, and batches without any are absent from the
                // result.
                var rows = await _conn.QueryAsync<(int BatchId, string SiteName)>(@"SELECT bs.batch_id, il.location_name FROM batch_sites bs
                    JOIN incident_locations il ON il.id = bs.site_id
                    WHERE bs.batch_id IN @Ids AND bs.organisation_id = @OrgId AND bs.status = 1;",
                    new { Ids = batchIds, OrgId = orgId }).ConfigureAwait(false);
                return rows.GroupBy(r => r.BatchId).ToDictionary(g => g.Key, g => g.Select(r => r.SiteName).ToList());
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Batch participants of the organisation with their course and batch, filtered by user, course, TNI, site, course
        /// status, role and start date, newest first, paged; recordCount is the match count.</summary>
        public List<ParticipantTrainingDBO> GetParticipantsTrainingList(ParticipantTrainingFilter filter, out int recordCount)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The FROM and WHERE text is shared by the count and the page query, so both see
                // the same matches. Every optional filter has the form '(@NoX OR ...)', so an
                // empty filter list turns that condition off. The site and role filters use
                // EXISTS, so a participant reached through several sites or roles still yields one
                // row.
                const string from = @" FROM batch_participants bp
                    JOIN course_batches b ON b.id = bp.batch_id AND b.status = 1
                    JOIN courses c ON c.id = b.course_id
                    LEFT JOIN users u ON u.id = bp.user_id
                    LEFT JOIN training_need_identification t ON t.id = b.training_need_identification_id
                    WHERE bp.status = 1 AND c.organisation_id = @OrgId
                      AND (@NoUsers OR bp.user_id IN @UserIds) AND (@NoCourses OR c.id IN @CourseIds)
                      AND (@NoTnis OR b.training_need_identification_id IN @TniIds)
                      AND (@FromDate IS NULL OR b.start_date >= @FromDate) AND (@ToDate IS NULL OR b.start_date <= @ToDate)
                      AND (@NoSites OR EXISTS (SELECT 1 FROM batch_sites bs WHERE bs.batch_id = b.id AND bs.status = 1 AND bs.site_id IN @SiteIds))
                      AND (@NoStatuses OR bp.participant_course_status IN @Statuses)
                      AND (@NoRoles OR EXISTS (SELECT 1 FROM user_organisation uo WHERE uo.user_id = bp.user_id AND uo.organisation_id = c.organisation_id AND uo.role_id IN @RoleIds))
                      AND (@Search IS NULL OR bp.participant_name LIKE @Search OR u.display_name LIKE @Search OR c.course_name LIKE @Search)";
                // DefaultIfEmpty keeps each IN list non-empty so the SQL stays valid. When a list
                // was empty, its No flag is true and the OR passes every row. Statuses are turned
                // from ints into enum names, the form UpdateParticipantCourseStatus stores.
                // PageNumber is 1-based: page 3 with limit 20 gives offset 40. Without a limit,
                // int.MaxValue rows are allowed.
                var p = new
                {
                    OrgId = filter.OrganisationId,
                    NoUsers = filter.UserIds == null || !filter.UserIds.Any(), UserIds = (filter.UserIds ?? new List<int>()).DefaultIfEmpty(0),
                    NoCourses = filter.CourseIds == null || !filter.CourseIds.Any(), CourseIds = (filter.CourseIds ?? new List<int>()).DefaultIfEmpty(0),
                    NoTnis = filter.TniIds == null || !filter.TniIds.Any(), TniIds = (filter.TniIds ?? new List<int>()).DefaultIfEmpty(0),
                    filter.FromDate, filter.ToDate,
                    NoSites = filter.SiteIds == null || !filter.SiteIds.Any(), SiteIds = (filter.SiteIds ?? new List<int>()).DefaultIfEmpty(0),
                    NoStatuses = filter.ParticipantsCourseStatus == null || !filter.ParticipantsCourseStatus.Any(),
                    Statuses = (filter.ParticipantsCourseStatus ?? new List<int>()).Select(i => ((ParticipantCourseStatus)i).ToString()).DefaultIfEmpty(""),
                    NoRoles = filter.RollRoleIds == null || !filter.RollRoleIds.Any(), RoleIds = (filter.RollRoleIds ?? new List<int>()).DefaultIfEmpty(0),
                    Search = string.IsNullOrWhiteSpace(filter.SearchTerm) ? null : "%" + filter.SearchTerm.Trim() + "%",
                    Offset = filter.PageNumber > 0 && filter.PageLimit > 0 ? (filter.PageNumber - 1) * filter.PageLimit : 0,
                    Limit = filter.PageLimit > 0 ? filter.PageLimit : int.MaxValue
                };
                // The count runs first, with the same parameters, so recordCount reflects every
                // match before paging.
                recordCount = _conn.ExecuteScalar<int>("SELECT COUNT(*)" + from, p);
                // MySQL's LIMIT @Offset, @Limit takes the offset first. The name and employee code
                // prefer the user's values and fall back to those stored on the participant row.
                return _conn.Query<ParticipantTrainingDBO>(@"SELECT COALESCE(bp.user_id, 0) AS UserId, COALESCE(u.display_name, bp.participant_name) AS UserName,
                        COALESCE(bp.emp_code, u.employee_number) AS EmpCode, u.date_of_joining AS DateOfJoining, t.name AS TNIName, c.id AS CourseId,
                        c.course_name AS CourseName, b.id AS BatchId, b.batch_name AS BatchName, b.batch_status AS BatchStatus, b.start_date AS StartDate,
                        bp.participant_course_status AS TrainingStatus, bp.pre_marks AS PreMarks, bp.post_marks AS PostMarks" + from +
                    " ORDER BY b.start_date DESC, bp.id DESC LIMIT @Offset, @Limit;", p).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public TrainingCertificateDTO GetTrainingCertificateDetails(int batchId, int participantId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Prefers the user's display name and the row's emp_code. The completion date is
                // the participant row's last modification, or the batch start date when the row
                // was never modified. LIMIT 1 gives one certificate even if the user has several
                // active rows in the batch. Returns null when there is none.
                return _conn.QueryFirstOrDefault<TrainingCertificateDTO>(@"SELECT b.id AS BatchId, bp.user_id AS UserId,
                        COALESCE(u.display_name, bp.participant_name) AS ParticipantName, COALESCE(bp.emp_code, u.employee_number) AS EmpCode,
                        c.course_name AS CourseName, COALESCE(c.course_hrs, 0) AS CourseHrs, b.batch_name AS BatchName, o.organisation_name AS OrganisationName,
                        b.location AS Location, b.external_trainer_name AS ExternalTrainerName, bp.result AS Result,
                        COALESCE(bp.modified_on, b.start_date) AS CompletionDate
                    FROM batch_participants bp
                    JOIN course_batches b ON b.id = bp.batch_id
                    JOIN courses c ON c.id = b.course_id
                    LEFT JOIN organisations o ON o.id = c.organisation_id
                    LEFT JOIN users u ON u.id = bp.user_id
                    WHERE bp.batch_id = @BatchId AND bp.user_id = @UserId AND bp.status = 1 LIMIT 1;",
                    new { BatchId = batchId, UserId = participantId });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The organisation's TNI batch of a course starting on the given day.</summary>
        public CourseBatchesDBO GetTniBatchForCourseAndDate(int courseId, DateTime startDate)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // DATE() on both sides compares the day only, so a batch at 09:00 matches any time
                // on that day. Only batches tied to a TNI count, and the lowest id wins when
                // several match.
                return _conn.QueryFirstOrDefault<CourseBatchesDBO>(@"SELECT id AS Id, course_id AS CourseId, batch_name AS BatchName, start_date AS StartDate,
                        training_need_identification_id AS TrainingNeedIdentificationId
                    FROM course_batches WHERE course_id = @CourseId AND DATE(start_date) = DATE(@StartDate)
                      AND training_need_identification_id IS NOT NULL AND status = 1 ORDER BY id LIMIT 1;",
                    new { CourseId = courseId, StartDate = startDate });
            }
            finally { CloseConnection(isOpened); }
        }

        public int DeleteParticipantsFromBatch(int batchId, List<int> userIds, int modifiedBy)
        {
            // A null or empty user list returns 0 without running a query.
            if (userIds == null || !userIds.Any()) return 0;
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(@"UPDATE batch_participants SET status = @Deleted, modified_on = @Now, modified_by = @By
                    WHERE batch_id = @BatchId AND user_id IN @UserIds AND status = 1;",
                    new { Deleted = (int)RecordStatus.Inactive, Now = DateTime.UtcNow, By = modifiedBy, BatchId = batchId, UserIds = userIds });
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<Dictionary<int, BatchValidationDetailsDTO>> GetBatchValidationDetailsAsync(int orgId, List<int> batchIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var rows = await _conn.QueryAsync<BatchValidationDetailsDTO>(@"SELECT b.id AS BatchId, b.course_id AS CourseId,
                        b.training_need_identification_id AS TrainingNeedIdentificationId, b.batch_status AS BatchStatus
                    FROM course_batches b JOIN courses c ON c.id = b.course_id
                    WHERE b.id IN @Ids AND c.organisation_id = @OrgId AND b.status = 1;", new { Ids = batchIds, OrgId = orgId }).ConfigureAwait(false);
                // Keyed by batch id. Ids of other organisations' batches or of inactive batches
                // are simply absent, so a caller can detect them by the absent key.
                return rows.ToDictionary(r => r.BatchId, r => r);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Moves the users' active participant rows from one batch to another; false when none of them is in the source batch.</summary>
        public async Task<bool> MoveBatchParticipantsAsync(int fromBatchId, int toBatchId, List<int> userIds, int modifiedBy)
        {
            // A null or empty user list returns false without running a query.
            if (userIds == null || !userIds.Any()) return false;
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only rows active in the source batch move. Each keeps its row id and other
                // fields, and true means at least one row moved.
                return await _conn.ExecuteAsync(@"UPDATE batch_participants SET batch_id = @ToBatchId, modified_on = @Now, modified_by = @By
                    WHERE batch_id = @FromBatchId AND user_id IN @UserIds AND status = 1;",
                    new { ToBatchId = toBatchId, FromBatchId = fromBatchId, UserIds = userIds, Now = DateTime.UtcNow, By = modifiedBy }).ConfigureAwait(false) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The LEFT JOIN to participants keeps a batch that has none, as a single row whose
        /// participant fields are null.
        /// </summary>
        private const string AllocatedAttendeesSql = @"SELECT b.id AS BatchId, b.batch_name AS BatchName, c.id AS CourseId, c.course_name AS CourseName,
                b.start_date AS StartDate, b.training_need_identification_id AS TrainingNeedIdentificationId,
                bp.id AS Id, bp.user_id AS UserId, bp.participant_name AS ParticipantName, bp.emp_code AS EmpCode, bp.attendance AS Attendance,
                COALESCE(bp.is_additional_participant, 0) AS IsAdditionalParticipant, u.email AS Email, COALESCE(b.site_id, 0) AS SiteId
            FROM course_batches b JOIN courses c ON c.id = b.course_id
            LEFT JOIN batch_participants bp ON bp.batch_id = b.id AND bp.status = 1
            LEFT JOIN users u ON u.id = bp.user_id
            WHERE c.organisation_id = @OrgId AND b.status = 1 ";

        /// <summary>
        /// Groups the rows into one entry per batch, taking the batch fields from the first row. A
        /// batch with no participants still appears, with an empty Participants list, because its
        /// single row has no participant id and fails r.Id &gt; 0. Groups keep the query's row
        /// order.
        /// </summary>
        private static List<AllocatedBatchAttendeesDTO> GroupAllocatedAttendees(IEnumerable<AllocatedParticipantDto> rows)
        {
            return rows.GroupBy(r => r.BatchId).Select(g => new AllocatedBatchAttendeesDTO
            {
                BatchId = g.Key, BatchName = g.First().BatchName, CourseId = g.First().CourseId, CourseName = g.First().CourseName,
                StartDate = g.First().StartDate,
                Participants = g.Where(r => r.Id > 0).ToList()
            }).ToList();
        }

        public async Task<List<AllocatedBatchAttendeesDTO>> GetAllocatedAttendeesSummaryForTniAsync(int orgId, AllocateAttendeesFilterParams filters)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // TniId 0 means any TNI. Empty course or batch lists turn those filters off, as in
                // GetParticipantsTrainingList. Batches come by start date and then id, and
                // participants by row id.
                var rows = await _conn.QueryAsync<AllocatedParticipantDto>(AllocatedAttendeesSql +
                    @"AND (@TniId = 0 OR b.training_need_identification_id = @TniId) AND (@NoCourses OR c.id IN @CourseIds)
                      AND (@NoBatches OR b.id IN @BatchIds) ORDER BY b.start_date, b.id, bp.id;",
                    new
                    {
                        OrgId = orgId, TniId = filters.TrainingNeedIdentificationId,
                        NoCourses = filters.CourseIds == null || !filters.CourseIds.Any(), CourseIds = (filters.CourseIds ?? new List<int>()).DefaultIfEmpty(0),
                        NoBatches = filters.BatchIds == null || !filters.BatchIds.Any(), BatchIds = (filters.BatchIds ?? new List<int>()).DefaultIfEmpty(0)
                    }).ConfigureAwait(false);
                return GroupAllocatedAttendees(rows);
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<AllocatedBatchAttendeesDTO> GetAllocatedAttendeesForBatchAsync(int orgId, int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var rows = await _conn.QueryAsync<AllocatedParticipantDto>(AllocatedAttendeesSql + "AND b.id = @BatchId ORDER BY bp.id;",
                    new { OrgId = orgId, BatchId = batchId }).ConfigureAwait(false);
                // Returns null when the batch is not an active batch of the organisation, because
                // no row is grouped.
                return GroupAllocatedAttendees(rows).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        private const string TrainedSql = @"FROM batch_participants bp
            JOIN course_batches b ON b.id = bp.batch_id AND b.status = 1
            JOIN courses c ON c.id = b.course_id
            WHERE bp.status = 1 AND c.organisation_id = @OrgId AND bp.batch_status = @Completed
              AND (@FromDate IS NULL OR b.start_date >= @FromDate) AND (@ToDate IS NULL OR b.start_date <= @ToDate) ";

        /// <summary>People trained (completed participants), their man-hours, and those trained on courses of at least durationCriteria hours.</summary>
        public async Task<CourseDashboardCountsDTO> GetDashboardCoursesCounts(int orgId, int siteId, DashboardCountFilters filter, int durationCriteria)
        {
            // FromDate falls back to filter.StartDate and ToDate to filter.EndDate. A null filter
            // leaves both null, which turns the date conditions off.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // COALESCE(bp.user_id, -bp.id) gives each row without a user its own negated row
                // id, so it counts once instead of being ignored as NULL. Rows for user 5, user 5,
                // and two rows without a user (ids 12 and 13) give keys 5, 5, -12, -13, so
                // PeopleTrained is 3. ManHoursTrained sums course_hrs per participant row. A
                // siteId of 0 means every site.
                return await _conn.QueryFirstAsync<CourseDashboardCountsDTO>(@"SELECT COUNT(DISTINCT COALESCE(bp.user_id, -bp.id)) AS PeopleTrained,
                        COALESCE(SUM(COALESCE(c.course_hrs, 0)), 0) AS ManHoursTrained,
                        COUNT(DISTINCT CASE WHEN COALESCE(c.course_hrs, 0) >= @Criteria THEN COALESCE(bp.user_id, -bp.id) END) AS CriteriaBasedPeopleTrained " +
                    TrainedSql + "AND (@SiteId = 0 OR EXISTS (SELECT 1 FROM batch_sites bs WHERE bs.batch_id = b.id AND bs.site_id = @SiteId AND bs.status = 1));",
                    new
                    {
                        OrgId = orgId, SiteId = siteId, Completed = ((int)BatchStatus.Completed).ToString(), Criteria = durationCriteria,
                        FromDate = filter?.FromDate ?? filter?.StartDate, ToDate = filter?.ToDate ?? filter?.EndDate
                    }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Users of the organisation at the site (all sites for 0) holding one of the roles (any role when none given).</summary>
        public int GetCourseUserCountBySiteId(int orgId, int siteId, List<int> roleIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The LEFT JOIN to incident_sites can give a user one row per site, so
                // COUNT(DISTINCT) counts each user once. A siteId of 0 counts every user of the
                // organisation whatever their sites, and a null or empty roleIds turns the role
                // filter off.
                return _conn.ExecuteScalar<int>(@"SELECT COUNT(DISTINCT uo.user_id) FROM user_organisation uo
                    LEFT JOIN incident_sites s ON s.user_id = uo.user_id
                    WHERE uo.organisation_id = @OrgId AND (@SiteId = 0 OR s.incident_location_id = @SiteId)
                      AND (@NoRoles OR uo.role_id IN @RoleIds);",
                    new { OrgId = orgId, SiteId = siteId, NoRoles = roleIds == null || !roleIds.Any(), RoleIds = (roleIds ?? new List<int>()).DefaultIfEmpty(0) });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>A user's trainings pending and completed, and those on courses of at least durationCriteria hours.</summary>
        public async Task<IndividualCourseDashboardCountsDTO> GetDashboardCoursesCountsForUser(int orgId, int userId, MultiDashboardCountFilters filter, int durationCriteria)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // MySQL sums comparisons as 1 or 0, so each SUM counts matching rows, and COALESCE
                // turns the NULL from no rows into 0. A null batch_status counts as pending. With
                // durationCriteria 8, rows (completed, 8 h), (pending, 2 h) and (completed, 3 h)
                // give pending 1, completed 2, criteria 1 and criteria completed 1.
                return await _conn.QueryFirstAsync<IndividualCourseDashboardCountsDTO>(@"SELECT
                        COALESCE(SUM(bp.batch_status IS NULL OR bp.batch_status <> @Completed), 0) AS TrainingsPending,
                        COALESCE(SUM(bp.batch_status = @Completed), 0) AS TrainingsCompleted,
                        COALESCE(SUM(COALESCE(c.course_hrs, 0) >= @Criteria), 0) AS CourseCriteriaCount,
                        COALESCE(SUM(COALESCE(c.course_hrs, 0) >= @Criteria AND bp.batch_status = @Completed), 0) AS CourseCriteriaCompletedCount
                    FROM batch_participants bp
                    JOIN course_batches b ON b.id = bp.batch_id AND b.status = 1
                    JOIN courses c ON c.id = b.course_id
                    WHERE bp.status = 1 AND bp.user_id = @UserId AND c.organisation_id = @OrgId;",
                    new { OrgId = orgId, UserId = userId, Completed = ((int)BatchStatus.Completed).ToString(), Criteria = durationCriteria }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Uses _conn without opening it, so callers must open the connection first, as both
        /// dashboard methods below do.
        /// </summary>
        private async Task<List<(int SiteId, string SiteName, int PeopleTrained, int ManHoursTrained, int CriteriaBasedPeopleTrained)>> TrainedBySite(int orgId, MultiDashboardCountFilters filter, int durationCriteria)
        {
            // Inserts the batch_sites and incident_locations joins ahead of TrainedSql's WHERE,
            // which gives one group per active site link. A participant of a batch linked to two
            // sites is counted under both. Columns map to the tuple by position, and MAX picks the
            // single site name of each group.
            var rows = await _conn.QueryAsync<(int SiteId, string SiteName, int PeopleTrained, int ManHoursTrained, int CriteriaBasedPeopleTrained)>(
                @"SELECT bs.site_id, MAX(il.location_name), COUNT(DISTINCT COALESCE(bp.user_id, -bp.id)), COALESCE(SUM(COALESCE(c.course_hrs, 0)), 0),
                        COUNT(DISTINCT CASE WHEN COALESCE(c.course_hrs, 0) >= @Criteria THEN COALESCE(bp.user_id, -bp.id) END) " +
                TrainedSql.Replace("WHERE", @"JOIN batch_sites bs ON bs.batch_id = b.id AND bs.status = 1
                    LEFT JOIN incident_locations il ON il.id = bs.site_id WHERE") +
                "AND (@NoSites OR bs.site_id IN @SiteIds) GROUP BY bs.site_id;",
                new
                {
                    OrgId = orgId, Completed = ((int)BatchStatus.Completed).ToString(), Criteria = durationCriteria, filter?.FromDate, filter?.ToDate,
                    NoSites = filter?.SiteIds == null || !filter.SiteIds.Any(), SiteIds = (filter?.SiteIds ?? new List<int>()).DefaultIfEmpty(0)
                }).ConfigureAwait(false);
            return rows.ToList();
        }

        public async Task<List<MultiSiteCourseDashboardCountsDTO>> GetMultiSiteDashboardCoursesCounts(int orgId, MultiDashboardCountFilters filter, int durationCriteria, List<int> roleIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // TrainedBySite's rows are fully read before the Select runs. Each site then costs
                // one more query through GetCourseUserCountBySiteId. Only sites with trained
                // people appear in the result.
                return (await TrainedBySite(orgId, filter, durationCriteria).ConfigureAwait(false)).Select(r => new MultiSiteCourseDashboardCountsDTO
                {
                    SiteId = r.SiteId, SiteName = r.SiteName,
                    Counts = new CourseDashboardCountsDTO
                    {
                        PeopleTrained = r.PeopleTrained, ManHoursTrained = r.ManHoursTrained, CriteriaBasedPeopleTrained = r.CriteriaBasedPeopleTrained,
                        SiteUserCount = GetCourseUserCountBySiteId(orgId, r.SiteId, roleIds)
                    }
                }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<List<MultiSiteTrainingDashboardCountsDto>> GetMultiSiteDashboardTrainingCounts(int orgId, MultiDashboardCountFilters filter, int durationCriteria, List<int> roleIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Uses the same site rows as above but without the user count, so this method
                // issues a single query, and the criteria-based counts are not passed on.
                return (await TrainedBySite(orgId, filter, durationCriteria).ConfigureAwait(false)).Select(r => new MultiSiteTrainingDashboardCountsDto
                {
                    SiteId = r.SiteId, SiteName = r.SiteName,
                    Counts = new TrainingDashboardCountsDto { PeopleTrained = r.PeopleTrained, ManHoursTrained = r.ManHoursTrained }
                }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
}
}
