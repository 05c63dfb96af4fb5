using Dapper;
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
                await _conn.ExecuteAsync(@"INSERT INTO training_need_identification_courses
                        (training_need_identification_id, course_id, organisation_id, is_enabled, created_on, created_by, modified_on, modified_by, status)
                    SELECT @TrainingNeedIdentificationId, @CourseId, tni.organisation_id, @IsEnabled, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status
                    FROM training_need_identification tni WHERE tni.id = @TrainingNeedIdentificationId;",
                    courses.Select(c => new
                    {
                        c.TrainingNeedIdentificationId, c.CourseId, c.IsEnabled, CreatedOn = Stamp(c.CreatedOn), c.CreatedBy,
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
                await _conn.ExecuteAsync(@"UPDATE training_need_identification_courses SET status = @Inactive
                    WHERE training_need_identification_id = @TniId AND status = @Active;",
                    new { TniId = tniId, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The names of the active courses of each TNI, by TNI id (TNIs without courses are absent).</summary>
        public Dictionary<int, List<string>> GetCourseNamesByTniIds(List<int> tniIds, int orgId)
        {
            if (tniIds == null || !tniIds.Any())
            {
                return new Dictionary<int, List<string>>();
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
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
            if (roleIds == null || !roleIds.Any())
            {
                return new List<string>();
            }
            return await QueryListAsync<string>("SELECT name FROM mimeto_roles WHERE id IN @RoleIds;", new { RoleIds = roleIds }).ConfigureAwait(false);
        }

        public async Task<List<TniRolesDTO>> GetRolesByTniIdAsync(int orgId, int tniId)
        {
            return await QueryListAsync<TniRolesDTO>(@"SELECT tnr.mimeto_role_id AS RoleId, mr.name AS RoleName
                FROM training_need_identification_roles tnr
                JOIN training_need_identification tni ON tni.id = tnr.training_need_identification_id
                LEFT JOIN mimeto_roles mr ON mr.id = tnr.mimeto_role_id
                WHERE tnr.training_need_identification_id = @TniId AND tni.organisation_id = @OrgId AND tnr.status = @Active;",
                new { TniId = tniId, OrgId = orgId, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task<List<TniCourseDetailDTO>> GetCoursesByTniIdAsync(int orgId, int tniId)
        {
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
            return await QueryListAsync<TniHistoryDBO>(@"SELECT id AS Id, entity_id AS EntityId, entity_type AS EntityType, comment AS Comment,
                       created_by AS CreatedBy, created_on AS CreatedOn, status AS Status
                FROM training_need_identification_history
                WHERE entity_id = @EntityId AND entity_type = @EntityType AND status = @Active
                ORDER BY created_on DESC, id DESC;",
                new { EntityId = entityId, EntityType = (int)type, Active = (int)RecordStatus.Active }).ConfigureAwait(false);
        }

        public async Task<List<TniDropdownDTO>> GetTniDropdownAsync(int orgId)
        {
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
            var where = "tni.organisation_id = @OrgId AND tni.status = @Active";
            var p = new DynamicParameters(new { OrgId = orgId, Active = (int)RecordStatus.Active });
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                where += " AND (tni.name LIKE @Search OR tni.uid LIKE @Search)";
                p.Add("Search", "%" + filter.SearchTerm.Trim() + "%");
            }
            if (filter.FromDate.HasValue) { where += " AND tni.start_date >= @FromDate"; p.Add("FromDate", filter.FromDate); }
            if (filter.ToDate.HasValue) { where += " AND tni.start_date <= @ToDate"; p.Add("ToDate", filter.ToDate); }

            var sortable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Name", "tni.name" }, { "Uid", "tni.uid" }, { "StartDate", "tni.start_date" }, { "EndDate", "tni.end_date" }, { "CreatedOn", "tni.created_on" }
            };
            string orderBy = SortClause.Build(sortable, filter.SortingColumn, filter.SortingOrder, "tni.id DESC");
            string paging = "";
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
                return _conn.Execute(@"UPDATE course_contents SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                    WHERE id = @Id AND course_id = @CourseId;",
                    new { Inactive = (int)RecordStatus.Inactive, Now = DateTime.UtcNow, content.ModifiedBy, content.Id, content.CourseId });
            }
            finally { CloseConnection(isOpened); }
        }

        public int DeleteCourseContentByCourseId(int courseId, int modifiedBy)
        {
            return SoftDeleteRows(@"UPDATE course_contents SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                WHERE course_id = @CourseId AND status = @Active;", courseId, modifiedBy);
        }

        public int DeleteBatchParticipantByCourseId(int courseId, int modifiedBy)
        {
            return SoftDeleteRows(@"UPDATE batch_participants bp JOIN course_batches cb ON cb.id = bp.batch_id
                SET bp.status = @Inactive, bp.modified_on = @Now, bp.modified_by = @ModifiedBy
                WHERE cb.course_id = @CourseId AND bp.status = @Active;", courseId, modifiedBy);
        }

        public int DeleteBatchFacultiesByCourseId(int courseId, int modifiedBy)
        {
            return SoftDeleteRows(@"UPDATE batch_faculties bf JOIN course_batches cb ON cb.id = bf.batch_id
                SET bf.status = @Inactive, bf.modified_on = @Now, bf.modified_by = @ModifiedBy
                WHERE cb.course_id = @CourseId AND bf.status = @Active;", courseId, modifiedBy);
        }

        public int DeleteBatchByCourseId(int courseId, int modifiedBy)
        {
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
            ExecuteForEachLink(@"INSERT INTO course_schedule_faculties (course_schedule_id, user_id, status, created_on, created_by)
                VALUES (@ScheduleId, @LinkedId, @Active, @Now, @CreatedBy);", facultiesBySchedule, createdBy);
        }

        /// <summary>Links each schedule (key) to its sites.</summary>
        public void AddCourseScheduleSitesMappings(Dictionary<int, List<int>> sitesBySchedule, int createdBy)
        {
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
            ExecuteForIds(@"UPDATE course_schedules SET status = @Inactive, modified_on = @Now
                WHERE id IN @Ids AND status = @Active;", scheduleIds, 0);
        }

        public void DeleteBatchesByCourseScheduleByIds(List<int> scheduleIds)
        {
            ExecuteForIds(@"UPDATE course_batches SET status = @Inactive, modified_on = @Now
                WHERE course_schedule_id IN @Ids AND status = @Active;", scheduleIds, 0);
        }

        public void DeleteBatchSitesAssociation(List<int> batchIds, int modifiedBy)
        {
            ExecuteForIds(@"UPDATE batch_sites SET status = @Inactive, modified_on = @Now, modified_by = @ModifiedBy
                WHERE batch_id IN @Ids AND status = @Active;", batchIds, modifiedBy);
        }

        public List<int> GetBatchIdsByCourseScheduleIds(List<int> scheduleIds)
        {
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
            var rows = linksByParent.SelectMany(p => (p.Value ?? new List<int>()).Distinct().Select(id => new
            {
                ScheduleId = p.Key, LinkedId = id, Active = (int)RecordStatus.Active, Now = DateTime.UtcNow, CreatedBy = createdBy
            })).ToList();
            if (!rows.Any())
            {
                return;
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                _conn.Execute(sql, rows);
            }
            finally { CloseConnection(isOpened); }
        }

        private void ExecuteForIds(string sql, List<int> ids, int modifiedBy)
        {
            if (ids == null || !ids.Any())
            {
                return;
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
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
            var parameters = new
            {
                batch.CourseId, batch.CourseScheduleId, batch.BatchName, batch.StartDate, BatchStatus = (int)batch.BatchStatus, batch.SiteId,
                batch.Location, CreatedSource = (int)batch.CreatedSource, batch.TrainingNeedIdentificationId, Now = DateTime.UtcNow,
                batch.CreatedBy, ModifiedBy = batch.ModifiedBy == 0 ? batch.CreatedBy : batch.ModifiedBy,
                Status = batch.Status == 0 ? (int)RecordStatus.Active : batch.Status
            };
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
                return _conn.Query<int>(@"SELECT user_id FROM batch_participants
                    WHERE batch_id = @BatchId AND status = @Active AND user_id IS NOT NULL;", new { BatchId = batchId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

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
            filters = filters ?? new CourseFilters();
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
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
                return _conn.ExecuteScalar<int>(@"INSERT INTO batch_attachments (batch_id, file_path, attachment_type, created_on, created_by, status)
                    VALUES (@BatchId, @FilePath, @AttachmentType, @CreatedOn, @CreatedBy, @Active);
                    SELECT LAST_INSERT_ID();",
                    new { attachment.BatchId, attachment.FilePath, attachment.AttachmentType, CreatedOn = Stamp(attachment.CreatedOn), attachment.CreatedBy, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        private static DateTime Stamp(DateTime value)
        {
            return value == default(DateTime) ? DateTime.UtcNow : value;
        }
    }
}
