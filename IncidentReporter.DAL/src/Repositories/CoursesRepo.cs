/*
 * Reads and writes the courses and course_sites tables of a MySQL database through Dapper, and
 * holds SQL text that rolls batch training up into per-site on-role and off-role counts and hours.
 * Every public method follows one pattern: call OpenConnection, run one statement or script on
 * _conn, and hand the returned flag to CloseConnection in a finally block so that step runs even
 * when the query throws. Create, update and lookup methods work on a single course scoped to an
 * organisation, the course_sites methods keep the course-to-site links, and the list method builds
 * its SQL from a filter object. Course writes and course_sites writes are separate calls, so a
 * caller that needs them to succeed together has to coordinate them.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        private const string WeeklyTrainingMainQuery = @"
        SELECT
            il.id AS SiteId,
            SUM(CASE
                WHEN bp.user_id IS NOT NULL
                     AND pc.id = org.default_company_id
                     AND bp.participant_course_status = 'Completed'
                THEN 1 ELSE 0
            END) AS OnRoleTrainedCount,
            SUM(CASE
                WHEN bp.user_id IS NOT NULL
                     AND (pc.id != org.default_company_id OR pc.id IS NULL)
                     AND bp.participant_course_status = 'Completed'
                THEN 1 ELSE 0
            END) AS OffRoleTrainedCount,
            SUM(CASE
                WHEN bp.user_id IS NOT NULL
                     AND pc.id = org.default_company_id
                     AND bp.participant_course_status = 'Completed'
                THEN c.course_hrs ELSE 0
            END) AS OnRoleHours,
            SUM(CASE
                WHEN bp.user_id IS NOT NULL
                     AND (pc.id != org.default_company_id OR pc.id IS NULL)
                     AND bp.participant_course_status = 'Completed'
                THEN c.course_hrs ELSE 0
            END) AS OffRoleHours,
            COUNT(DISTINCT CASE
                WHEN bp.user_id IS NOT NULL
                     AND pc.id = org.default_company_id
                     AND bp.participant_course_status = 'Completed'
                THEN bp.user_id END
            ) AS OnRoleTotalPeople
        FROM batch_participants bp
        INNER JOIN course_batches cb
            ON bp.batch_id = cb.id
        INNER JOIN courses c
            ON cb.course_id = c.id
        INNER JOIN batch_sites bs
            ON bs.batch_id = cb.id
            AND bs.status = @ActiveStatus
            AND bs.organisation_id = @OrgId
        LEFT JOIN incident_locations il
            ON bs.site_id = il.id
        LEFT JOIN user_companies uc
            ON uc.user_id = bp.user_id
            AND uc.organisation_id = @OrgId
        LEFT JOIN ptw_companies pc
            ON pc.id = uc.ptw_company_id
            AND pc.organisation_id = @OrgId
            AND pc.status = @ActiveStatus
        INNER JOIN organisations org
            ON org.id = @OrgId
        WHERE
            bp.status = @ActiveStatus
            AND c.organisation_id = @OrgId
            AND cb.status = @ActiveStatus
            AND cb.modified_on BETWEEN @WeekStart AND @WeekEnd
            AND il.id IN @SiteIds
        GROUP BY il.id;";

        /// <summary>
        /// Two-level yearly aggregate of on-role hours. The inner query sums course_hrs per site
        /// and user over completed, active enrollments whose batch modified_on lies in the year;
        /// putting pc.id = org.default_company_id in WHERE keeps only users whose company row
        /// matched, so users with no company are excluded rather than treated as off-role. The
        /// outer query counts those users per site, how many reached 8 hours, and their total
        /// hours. Example: users with 10, 5 and 8 hours at one site give OnRoleTotalPeople 3,
        /// PeopleCompleted8Hrs 2, TotalOnRoleHours 23.
        /// </summary>
        private const string YearlyTraining8HrsQuery = @"
            SELECT
                SiteId,
                COUNT(*) AS OnRoleTotalPeople,
                SUM(CASE WHEN TotalHours >= 8 THEN 1 ELSE 0 END) AS PeopleCompleted8Hrs,
                SUM(TotalHours) AS TotalOnRoleHours
            FROM (
                SELECT
                    il.id          AS SiteId,
                    bp.user_id,
                    SUM(c.course_hrs) AS TotalHours
                FROM batch_participants bp
                INNER JOIN course_batches cb
                    ON bp.batch_id = cb.id
                INNER JOIN courses c
                    ON cb.course_id = c.id
                INNER JOIN batch_sites bs
                    ON bs.batch_id = cb.id
                    AND bs.status = @ActiveStatus
                    AND bs.organisation_id = @OrgId
                LEFT JOIN incident_locations il
                    ON bs.site_id = il.id
                LEFT JOIN user_companies uc
                    ON uc.user_id = bp.user_id
                    AND uc.organisation_id = @OrgId
                LEFT JOIN ptw_companies pc
                    ON pc.id = uc.ptw_company_id
                    AND pc.organisation_id = @OrgId
                    AND pc.status = @ActiveStatus
                INNER JOIN organisations org
                    ON org.id = @OrgId
                WHERE
                    c.organisation_id = @OrgId
                    AND cb.status = @ActiveStatus
                    AND bp.user_id IS NOT NULL
                    AND bp.status = @ActiveStatus
                    AND bp.participant_course_status = 'Completed'
                    AND pc.id = org.default_company_id     -- On Role only for 8hr compliance
                    AND cb.modified_on BETWEEN @YearStart AND @YearEnd
                    AND il.id IN @SiteIds
                GROUP BY il.id, bp.user_id
            ) AS UserYearlyHours
            GROUP BY SiteId;";

        /// <summary>
        /// Yearly per-site totals that add contractor participants to registered ones. The derived
        /// table p stacks batch_participants and batch_contractor_participants with UNION ALL;
        /// contractor rows carry a literal 'Completed' status and NULL user and company, so each
        /// active contractor row counts as off-role. Only batches with batch_status 'COMPLETED'
        /// whose start_date and modified_on both fall in the year are counted. OffRoleTotalPeople
        /// adds two separate distinct counts, registered user ids and contractor participant ids:
        /// off-role users 7 and 9 plus contractor rows 12 and 15 give 2 + 2 = 4.
        /// </summary>
        private const string TrainingMainQuery = @"
            SELECT
                il.id AS SiteId,

                -- On Role: registered users from default company
                SUM(CASE
                    WHEN p.source = 'registered'
                         AND p.user_id IS NOT NULL
                         AND pc.id = org.default_company_id
                         AND p.participant_course_status = 'Completed'
                    THEN 1 ELSE 0
                END) AS OnRoleTrainedCount,

                -- Off Role: non-default company users + contractors
                SUM(CASE
                    WHEN p.source = 'contractor'
                         AND p.participant_course_status = 'Completed'
                    THEN 1
                    WHEN p.source = 'registered'
                         AND p.user_id IS NOT NULL
                         AND (pc.id != org.default_company_id OR pc.id IS NULL)
                         AND p.participant_course_status = 'Completed'
                    THEN 1
                    ELSE 0
                END) AS OffRoleTrainedCount,

                -- On Role manhours
                SUM(CASE
                    WHEN p.source = 'registered'
                         AND p.user_id IS NOT NULL
                         AND pc.id = org.default_company_id
                         AND p.participant_course_status = 'Completed'
                    THEN c.course_hrs ELSE 0
                END) AS OnRoleHours,

                -- Off Role manhours
                SUM(CASE
                    WHEN p.source = 'contractor'
                         AND p.participant_course_status = 'Completed'
                    THEN c.course_hrs
                    WHEN p.source = 'registered'
                         AND p.user_id IS NOT NULL
                         AND (pc.id != org.default_company_id OR pc.id IS NULL)
                         AND p.participant_course_status = 'Completed'
                    THEN c.course_hrs
                    ELSE 0
                END) AS OffRoleHours,

                -- On Role distinct people
                COUNT(DISTINCT CASE
                    WHEN p.source = 'registered'
                         AND p.user_id IS NOT NULL
                         AND pc.id = org.default_company_id
                         AND p.participant_course_status = 'Completed'
                    THEN p.user_id END
                ) AS OnRoleTotalPeople,

                -- Off Role distinct people
                COUNT(DISTINCT CASE
                    WHEN p.source = 'registered'
                         AND p.user_id IS NOT NULL
                         AND (pc.id != org.default_company_id OR pc.id IS NULL)
                         AND p.participant_course_status = 'Completed'
                    THEN CONCAT('u_', p.user_id) END
                ) +
                COUNT(DISTINCT CASE
                    WHEN p.source = 'contractor'
                         AND p.participant_course_status = 'Completed'
                    THEN p.participant_id END
                ) AS OffRoleTotalPeople

            FROM (
                -- ── Registered batch participants ────────────────────────────────────
                SELECT
                    bp.user_id,
                    bp.id                        AS participant_id,
                    bp.batch_id,
                    bp.participant_course_status,
                    uc.ptw_company_id            AS company_id,
                    'registered'                 AS source
                FROM batch_participants bp
                LEFT JOIN user_companies uc
                    ON uc.user_id = bp.user_id
                    AND uc.organisation_id = @OrgId
                WHERE bp.status = @ActiveStatus            

                UNION ALL

                -- ── Contractor participants (separate table, no user_id) ─────────────
                SELECT
                    NULL                         AS user_id,
                    bcp.id                       AS participant_id,
                    bcp.batch_id,
                    'Completed'                  AS participant_course_status,
                    NULL                         AS company_id,
                    'contractor'                 AS source
                FROM batch_contractor_participants bcp
                WHERE bcp.status = @ActiveStatus

            ) AS p
            LEFT JOIN ptw_companies pc
                ON pc.id = p.company_id
                AND pc.organisation_id = @OrgId
                AND pc.status = 1

            INNER JOIN course_batches cb
                ON cb.id = p.batch_id
            INNER JOIN courses c
                ON c.id = cb.course_id
            INNER JOIN batch_sites bs
                ON bs.batch_id = cb.id
                AND bs.status = @ActiveStatus
                AND bs.organisation_id = @OrgId
            LEFT JOIN incident_locations il
                ON il.id = bs.site_id
            INNER JOIN organisations org
                ON org.id = @OrgId

            WHERE
                c.organisation_id = @OrgId
                AND cb.status = @ActiveStatus
                AND cb.batch_status = 'COMPLETED'
                AND cb.start_date BETWEEN @YearStart AND @YearEnd
                AND cb.modified_on BETWEEN @YearStart AND @YearEnd
                AND il.id IN @SiteIds

            GROUP BY il.id;";

        /// <summary>
        /// Counts, per site, registered users whose completed course hours in the year reach at
        /// least 8, split by role. The inner query groups by site and user and keeps a group only
        /// when HAVING SUM(course_hrs) &gt;= 8; IsOnRole is the MAX over the user's rows, so one
        /// row matching the default company makes the user on-role. Example: a user with 3 and 6
        /// hours at a site totals 9 and is counted once, in OnRolePeopleCompleted8Hrs if their
        /// company is the default one, otherwise in the off-role column. Contractor participants
        /// take no part in this count.
        /// </summary>
        private const string Training8HrsQuery = @"
    SELECT
        SiteId,
        SUM(CASE WHEN IsOnRole = 1 THEN 1 ELSE 0 END) AS OnRolePeopleCompleted8Hrs,
        SUM(CASE WHEN IsOnRole = 0 THEN 1 ELSE 0 END) AS OffRolePeopleCompleted8Hrs
    FROM (
        SELECT
            il.id AS SiteId,
            bp.user_id,
            SUM(c.course_hrs) AS TotalHours,
            MAX(CASE
                WHEN bp.user_id IS NOT NULL
                     AND pc.id = org.default_company_id
                THEN 1 ELSE 0
            END) AS IsOnRole
        FROM batch_participants bp
        INNER JOIN course_batches cb
            ON bp.batch_id = cb.id
        INNER JOIN courses c
            ON cb.course_id = c.id
        INNER JOIN batch_sites bs
            ON bs.batch_id = cb.id
            AND bs.status = @ActiveStatus
            AND bs.organisation_id = @OrgId
        LEFT JOIN incident_locations il
            ON bs.site_id = il.id
        LEFT JOIN user_companies uc
            ON uc.user_id = bp.user_id
            AND uc.organisation_id = @OrgId
        LEFT JOIN ptw_companies pc
            ON pc.id = uc.ptw_company_id
            AND pc.organisation_id = @OrgId
            AND pc.status = 1
        INNER JOIN organisations org
            ON org.id = @OrgId
        WHERE
            c.organisation_id = @OrgId
            AND cb.status = @ActiveStatus
            AND bp.user_id IS NOT NULL
            AND bp.status = @ActiveStatus
            AND bp.participant_course_status = 'Completed'
            AND cb.start_date BETWEEN @YearStart AND @YearEnd
            AND cb.modified_on BETWEEN @YearStart AND @YearEnd
            AND il.id IN @SiteIds
        GROUP BY il.id, bp.user_id
        HAVING SUM(c.course_hrs) >= 8
    ) AS UsersWithMin8Hrs
    GROUP BY SiteId;";

        private const string BatchDetailsQuery = @"
                                                SELECT
                                                    cb.batch_name AS BatchName,
                                                    c.organisation_id AS OrganisationId,
                                                    o.organisation_name AS OrganisationName,
                                                    GROUP_CONCAT(
                                                        DISTINCT i.location_name
                                                        SEPARATOR ', '
                                                    ) AS SiteNames,
                                                    cb.batch_status AS BatchStatus
                                                FROM course_batches AS cb
                                                INNER JOIN courses AS c
                                                    ON c.id = cb.course_id
                                                    AND c.status = @Status
                                                INNER JOIN organisations AS o
                                                    ON o.id = c.organisation_id
                                                    AND o.status = @Status
                                                INNER JOIN batch_sites AS bs
                                                    ON bs.batch_id = cb.id
                                                    AND bs.status = @Status
                                                INNER JOIN incident_locations AS i
                                                    ON i.id = bs.site_id
                                                    AND i.status = @Status
                                                    AND i.is_active = @Status
                                                WHERE cb.id = @BatchId
                                                GROUP BY
                                                    cb.batch_name,
                                                    c.organisation_id,
                                                    o.organisation_name,
                                                    cb.batch_status;";

        #region Read

        /// <summary>
        /// Builds the repository on a connection supplied by the caller; what is done with it is
        /// left to BaseRepo.
        /// </summary>
        public CoursesRepo(MySqlConnection conn) : base(conn)
        {

        }
        /// <summary>
        /// Builds the repository from a connection string, passed unchanged to BaseRepo.
        /// </summary>
        public CoursesRepo(string connectionString) : base(connectionString)
        {

        }
        #endregion Read
        #region Create
        /// <summary>
        /// Inserts a new course into the database
        /// Does not handle transactions or sites.
        /// </summary>
        /// <param name="course"></param>
        /// <returns>Newly generated course's id</returns>
        public int CreateCourse(CoursesDBO course)
        {
            // Stays false until OpenConnection returns, so if opening throws the finally block
            // passes false.
            bool isInternal = false;
            try
            {
                // The audit fields are written onto the caller's object before the insert, so
                // after the call it holds the stored CreatedOn, ModifiedOn, ModifiedBy and Status;
                // ModifiedOn reuses the one CreatedOn value so both columns hold the same instant.
                course.CreatedOn = DateTime.UtcNow;
                course.ModifiedOn = course.CreatedOn;
                course.ModifiedBy = course.CreatedBy;
                // New courses start active (status 1); the lookup and uniqueness queries below see
                // only status 1 rows.
                course.Status = 1;
                isInternal = OpenConnection();
                return _conn.ExecuteScalar<int>(@"INSERT INTO courses 
                    (organisation_id, course_name, description, 
                     course_certification, course_prerequisites, 
                     course_weeks, course_days, course_hrs, 
                     created_on, created_by, modified_on, modified_by, 
                     status, course_short_code, is_online_training,
                     start_date, end_date, batch_size)
                    VALUES 
                    (@OrganisationId, @CourseName, @Description, 
                     @CourseCertification, @CoursePrerequisites, 
                     @CourseWeeks, @CourseDays, @CourseHrs, 
                     @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, 
                     @Status, @CourseShortCode, @IsOnlineTraining,
                     @StartDate, @EndDate, @BatchSize);
                    SELECT LAST_INSERT_ID();", course);
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }
        #endregion Create

        #region Update
        /// <summary>
        /// Updates a course in the database.
        /// Does not handle transactions or sites.
        /// </summary>
        /// <param name="course"></param>
        /// <returns>Number of rows affected</returns>
        public int UpdateCourse(CoursesDBO course)
        {
            bool isInternal = false;

            try
            {
                // Only ModifiedOn is stamped here; ModifiedBy must already be set by the caller,
                // and organisation_id, the created fields and status are not in the SET list, so
                // they cannot change through this method.
                course.ModifiedOn = DateTime.UtcNow;
                isInternal = OpenConnection();
                // The WHERE clause ties the update to the course's organisation and to active
                // rows, so an id from another organisation or an inactive course matches nothing
                // and the return value is 0; callers can test for 0 to detect that.
                return _conn.Execute(@"UPDATE courses
                                SET
                                  course_name = @CourseName,
                                  description = @Description,
                                  course_certification = @CourseCertification,
                                  course_prerequisites = @CoursePrerequisites,
                                  course_weeks = @CourseWeeks,
                                  course_days = @CourseDays,
                                  course_hrs = @CourseHrs,
                                  modified_on = @ModifiedOn,
                                  modified_by = @ModifiedBy,
                                  course_short_code = @CourseShortCode,
                                  is_online_training = @IsOnlineTraining,
                                  start_date = @StartDate,
                                  end_date = @EndDate,
                                  batch_size = @BatchSize
                                WHERE id = @Id AND organisation_id = @OrganisationId 
                                AND status = 1;", course);
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }
        #endregion Update

        #region Special Methods

        /// <summary>
        /// Returns a Course By its ID
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="courseId"></param>
        /// <returns>CoursesDBO object if course is found, else null if the course is not found</returns>
        public CoursesDBO GetCourseByIdAndOrgId(int orgId, int courseId)
        {
            bool isInternal = false;
            try
            {
                var param = new { orgId, courseId };
                isInternal = OpenConnection();
                // FirstOrDefault yields null when no active course has this id in this
                // organisation.
                return _conn.Query<CoursesDBO>(@"SELECT c.id AS Id,
                                    c.course_short_code AS CourseShortCode,
                                    c.organisation_id AS OrganisationId,
                                    c.course_name AS CourseName,
                                    c.description AS Description,
                                    c.course_certification AS CourseCertification,
                                    c.course_prerequisites AS CoursePrerequisites,
                                    c.course_weeks AS CourseWeeks,
                                    c.course_days AS CourseDays,
                                    c.course_hrs AS CourseHrs,
                                    c.created_on AS CreatedOn,
                                    c.created_by AS CreatedBy,
                                    c.modified_on AS ModifiedOn,
                                    c.modified_by AS ModifiedBy,
                                    c.status AS Status,
                                    c.is_online_training AS IsOnlineTraining,
                                    c.start_date AS StartDate,
                                    c.end_date AS EndDate,
                                    c.batch_size AS BatchSize
                                FROM courses c
                                WHERE c.organisation_id = @orgId AND c.id = @courseId 
                                AND c.status = 1;", param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }
        #endregion Special Methods

        #region CRUD for course_sites

        /// <summary>
        /// Retrieves a list of site IDs associated with a specific course and organization from the database
        /// </summary>
        /// <param name="courseId"></param>
        /// <param name="organisationId"></param>
        /// <returns>List of site IDs if course sites are found, else an empty list if no course sites are found</returns>
        public List<int> GetSiteIdsForCourse(int courseId, int organisationId)
        {
            bool isInternal = false;
            try
            {
                var param = new { courseId, organisationId };
                isInternal = OpenConnection();
                // Returns an empty list, not null, when the course has no site links.
                return _conn.Query<int>(@"SELECT site_id FROM course_sites 
                         WHERE course_id = @CourseId 
                         AND organisation_id = @OrganisationId;", param).ToList();
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }

        /// <summary>
        /// Inserts multiple course-site records into the database for a specific course and organization
        /// Input is received as transactions are being handled in the service layer, and the method itself is database agnostic.
        /// </summary>
        /// <param name="courseId"></param>
        /// <param name="organisationId"></param>
        /// <param name="siteIds"></param>
        /// <returns>Returns the id of the newly inserted course-site record, or (0) if siteIds is null or empty, indicating no records were inserted</returns>
        public int InsertCourseSites(int courseId, int organisationId, List<int> siteIds)
        {
            // Null or empty input skips the database and returns 0, so 0 means nothing was
            // inserted.
            if (siteIds == null || !siteIds.Any())
                return 0;

            bool isInternal = false;
            int newCourseSiteId = 0;

            try
            {
                var values = new List<string>();
                var parameters = new DynamicParameters();

                // i numbers each parameter group so every row gets distinct names; for siteIds [4,
                // 9] the VALUES clause becomes (@CourseId0, @SiteId0, @OrganisationId0),
                // (@CourseId1, @SiteId1, @OrganisationId1) with six parameters. Duplicate site ids
                // each become their own row.
                int i = 0;
                foreach (var siteId in siteIds)
                {
                    // Create individual placeholders for each iteration
                    values.Add($"(@CourseId{i}, @SiteId{i}, @OrganisationId{i})");

                    parameters.Add($"CourseId{i}", courseId);
                    parameters.Add($"SiteId{i}", siteId);
                    parameters.Add($"OrganisationId{i}", organisationId);
                    i++;
                }
                // Join separate (@CourseIdX, @SiteIdX, @OrganisationIdX) groups with commas 

                string sql = $@"INSERT INTO course_sites
                      (course_id, site_id, organisation_id)
                      VALUES {string.Join(", ", values)}; SELECT LAST_INSERT_ID();";

                // The connection is opened only after the SQL and parameters are built, so
                // building never holds it open.
                isInternal = OpenConnection();
                // For a multi-row INSERT, MySQL's LAST_INSERT_ID() gives the id generated for the
                // first inserted row, so with [4, 9] the result is the id of the row for site 4.
                newCourseSiteId = _conn.ExecuteScalar<int>(sql, parameters);
            }
            finally
            {
                CloseConnection(isInternal);
            }
            return newCourseSiteId;
        }

        /// <summary>
        /// Deletes all course-site records for a specific course and organization from the database.
        /// Does not handle transactions or sites.
        /// </summary>
        /// <param name="courseId"></param>
        /// <param name="organisationId"></param>
        public void DeleteCourseSites(int courseId, int organisationId)
        {
            bool isInternal = false;

            try
            {
                

                // Every course_sites row for this course and organisation is removed regardless of
                // site; calling this before InsertCourseSites replaces a course's whole site set.
                var parameters = new { CourseId = courseId, OrganisationId = organisationId };

                isInternal = OpenConnection();

                _conn.Execute(@"DELETE FROM course_sites 
                                 WHERE course_id = @CourseId 
                                 AND organisation_id = @OrganisationId;", parameters);
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }
        #endregion CRUD for course_sites

        #region Global Function

        /// <summary>
        /// Inserts default course-site records into the database for all active organizations
        /// Returns (0) if orgIds is null or empty, indicating no records were inserted
        /// </summary>
        /// <param name="orgIds"></param>
        /// <returns>Value of LAST_INSERT_ID() after the insert</returns>
        public int InsertCourseSitesForActiveOrganisations(List<int> orgIds)
        {
            // Same guard as InsertCourseSites: no organisation ids means no query and a result of
            // 0.
            if (orgIds == null || !orgIds.Any())
                return 0;

            bool isInternal = false;
            int sitesCreated = 0;
            try
            {
                // Status is compared with both status and is_active of incident_locations, so a
                // site must have both equal to RecordStatus.Active to be linked.
                var param = new
                {
                    OrgIds = orgIds,
                    Status = RecordStatus.Active
                };
                isInternal = OpenConnection();
                // The INSERT...SELECT pairs every course of each listed organisation with every
                // active site of that organisation, e.g. 3 courses and 4 active sites give 12
                // rows. Course status is not filtered and existing course_sites rows are not
                // consulted. Dapper expands @OrgIds into one parameter per list item.
                sitesCreated = _conn.ExecuteScalar<int>(@"INSERT INTO course_sites 
                         (course_id, site_id, organisation_id)
                         SELECT c.id AS course_id, s.id AS site_id, c.organisation_id
                         FROM courses c
                         JOIN incident_locations s ON c.organisation_id = s.organisation_id AND
                            s.status = @Status AND s.is_active = @Status
                         WHERE c.organisation_id IN @OrgIds;
                         SELECT LAST_INSERT_ID();", param);
            }
            finally
            {
                CloseConnection(isInternal);
            }
            return sitesCreated;
        }

        #endregion Global Function

        /// <summary>
        /// At AddCourse module, a validation has to be done about the uniqueness of the course.
        /// Course Name should be unique for each org.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="courseName"></param>
        /// <returns>Course id and name (if the course exists based on the provided organization and course name), or null if no record is found.</returns>
        public CourseNameDTO GetCourseByOrgIdAndCourseName(int orgId, string courseName)
        {
            bool isInternal = false;
            try
            {
                var param = new { orgId, courseName };
                isInternal = OpenConnection();
                // LOWER on both sides makes the name match case-insensitive, so "Fire Safety" and
                // "fire safety" collide; only active courses of the given organisation are
                // compared, and FirstOrDefault returns null when none matches.
                return _conn.Query<CourseNameDTO>(@"SELECT c.id AS Id,                            
                        c.course_name AS CourseName                           
                    FROM courses c
                    WHERE c.organisation_id = @orgId 
                    AND LOWER(c.course_name) = LOWER(@courseName) 
                    AND c.status = 1;", param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }

        /// <summary>
        /// In AddCourse module, a validation has to be done about the uniqueness of the course short code
        /// </summary>
        /// <param name="courseShortCode"></param>
        /// <returns>true if the course short code exists, otherwise false.</returns>
        public bool CheckCourseShortCodeExistence(string courseShortCode)
        {
            bool isInternal = false;
            try
            {
                var param = new { courseShortCode };
                isInternal = OpenConnection();
                // No organisation filter, so a short code used by any active course in any
                // organisation counts as taken; the comparison is case-insensitive.
                int courseShortCodeCountResult = _conn.Query<int>(@"SELECT COUNT(c.id)                      
                    FROM courses c
                    WHERE LOWER(c.course_short_code) = LOWER(@courseShortCode) 
                    AND c.status = 1;", param).FirstOrDefault();
                // COUNT without GROUP BY always returns one row, so FirstOrDefault reads the real
                // count and any value above 0 means the code is taken.
                return (courseShortCodeCountResult > 0);
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }

        /// <summary>
        /// When editing a course, a validation has to be done about the uniqueness of the course short code
        /// </summary>
        /// <param name="courseShortCode"></param>
        /// <param name="courseId"></param>
        /// <returns>true if the course short code exists but is not associated with the specified course ID, otherwise false.</returns>
        public bool CheckCourseShortCode(string courseShortCode, int courseId)
        {
            bool isInternal = false;
            try
            {
                var param = new { courseShortCode, courseId };
                isInternal = OpenConnection();
                // Excludes the course being edited, so keeping its own short code gives a count of
                // 0 and false, while a code held by another active course gives true.
                int courseShortCodeCountResult = _conn.Query<int>(@"SELECT COUNT(1)                 
                                    FROM courses c
                                    WHERE LOWER(c.course_short_code) = LOWER(@courseShortCode) 
                                    AND c.id != @courseId
                                    AND c.status = 1;", param).FirstOrDefault();
                return (courseShortCodeCountResult > 0);
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }

        /// <summary>
        /// Retrieves a list of courses for a specific organization, applying various filters and sorting options
        /// </summary>
        /// <param name="courseFilters"></param>
        /// <param name="orgId"></param>
        /// <param name="recordCount"></param>
        /// <returns></returns>
        public List<CoursesDBO> GetCoursesByOrgId(CourseFilters courseFilters, int orgId, out int recordCount)
        {
            bool isInternal = false;

            try
            {
                // The SQL is assembled piece by piece; every filter value goes in as a Dapper
                // parameter, and only column names from ReturnCoursesDBColumnName and the ASC/DESC
                // keywords are written as text.
                var sbCourseQuery = new StringBuilder();

                // Paging is on when either PageNumber or PageLimit is above zero;
                // SQL_CALC_FOUND_ROWS then makes MySQL keep the row count the query would have had
                // without LIMIT, which FOUND_ROWS() reads back. The same condition is tested three
                // times below and must stay identical in all three places.
                if (courseFilters.PageNumber > 0 || courseFilters.PageLimit > 0)
                {
                    sbCourseQuery.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    sbCourseQuery.Append("SELECT ");
                }

                // The INNER JOIN to course_sites means a course with no site link never appears;
                // it also yields one row per linked site, which the GROUP BY further down folds
                // back to one row per course.
                sbCourseQuery.Append(@"c.id AS Id,
                            c.course_short_code AS CourseShortCode,
                            c.organisation_id AS OrganisationId,
                            c.course_name AS CourseName,
                            c.description AS Description,
                            c.course_certification AS CourseCertification,
                            c.course_prerequisites AS CoursePrerequisites,
                            c.course_weeks AS CourseWeeks,
                            c.course_days AS CourseDays,
                            c.course_hrs AS CourseHrs,
                            c.created_on AS CreatedOn,
                            c.created_by AS CreatedBy,
                            c.modified_on AS ModifiedOn,
                            c.modified_by AS ModifiedBy,
                            c.status AS Status,
                            c.is_online_training AS IsOnlineTraining
                        FROM courses c
                        INNER JOIN course_sites cs ON c.id = cs.course_id
                        WHERE c.organisation_id = @orgId AND c.status = 1 ");

                // The site filter is added only for a non-empty list; a course then appears if any
                // one of its sites is in the list.
                if (courseFilters.SiteIds != null && courseFilters.SiteIds.Any())
                {
                    sbCourseQuery.Append(" AND cs.site_id IN @SiteIds ");
                }

                // A null IsOnlineTraining adds no condition, so courses with either value are
                // listed.
                if (courseFilters.IsOnlineTraining.HasValue)
                {
                    sbCourseQuery.Append(@" AND c.is_online_training = @IsOnlineTraining ");
                }

                // The search alternatives are wrapped in parentheses so the ORs stay inside the
                // preceding AND conditions; without them an OR match could return courses from
                // other organisations or inactive ones.
                if (!String.IsNullOrWhiteSpace(courseFilters.SearchTerm))
                {
                    sbCourseQuery.Append(@" AND ");
                    string courseNameSearch = @" c.course_name LIKE CONCAT('%', @SearchTerm, '%') ";
                    string descriptionSearch = @"OR c.description LIKE CONCAT('%', @SearchTerm, '%') ";
                    string courseCertificationSearch = @"OR c.course_certification LIKE CONCAT('%', @SearchTerm, '%') ";
                    string coursePrerequisitesSearch = @"OR c.course_prerequisites LIKE CONCAT('%', @SearchTerm, '%') ";
                    string courseWeeksSearch = @"OR c.course_weeks LIKE CONCAT('%', @SearchTerm, '%') ";
                    string courseDaysSearch = @"OR c.course_days LIKE CONCAT('%', @SearchTerm, '%') ";
                    string courseHrsSearch = @"OR c.course_hrs LIKE CONCAT('%', @SearchTerm, '%') ";
                    // created_on is matched as formatted text (day, abbreviated month name,
                    // four-digit year, then 12-hour time with AM/PM), so the term can match pieces
                    // such as a month abbreviation.
                    string createdOnSearch = @" OR date_format(c.created_on,'%d-%b-%Y %r') LIKE CONCAT('%', @SearchTerm, '%')";
                    string isOnlineTrainingSearch = @" OR c.is_online_training LIKE CONCAT('%', @SearchTerm, '%')";
                    string combinedQuery = "(" + courseNameSearch + " " + descriptionSearch + " " + courseCertificationSearch + " " + coursePrerequisitesSearch + " " + courseWeeksSearch + " " + courseDaysSearch + " " + courseHrsSearch + " " + createdOnSearch + " " + isOnlineTrainingSearch + ")";
                    sbCourseQuery.Append(combinedQuery);
                }

                // Grouping by c.id collapses the rows produced by the course_sites join, so each
                // course is listed and counted once; FOUND_ROWS() therefore counts courses, not
                // course-site pairs.
                sbCourseQuery.Append(@" GROUP BY c.id, c.course_short_code, c.organisation_id, c.course_name, c.description, c.course_certification, c.course_prerequisites, c.course_weeks, c.course_days, c.course_hrs, c.created_on, c.created_by, c.modified_on, c.modified_by, c.status ");

                // Custom sorting needs both lists; SortingColumn must have at least as many
                // entries as SortingOrder, since index i reads both. Without them the list falls
                // back to newest first.
                if (courseFilters.SortingColumn != null && courseFilters.SortingOrder != null && courseFilters.SortingOrder.Count > 0)
                {
                    string sortingColumn = string.Empty;
                    string sortingOrder = string.Empty;
                    string sortColumn = string.Empty;
                    string sortByColumn = string.Empty;
                    bool orderByWritten = false;
                    for (int i = 0; i < courseFilters.SortingOrder.Count; i++)
                    {
                        sortingColumn = courseFilters.SortingColumn[i].ToString();
                        sortingOrder = courseFilters.SortingOrder[i].ToString();
                        // Any direction other than DESC, after trimming and ignoring case, becomes
                        // ASC: "desc " gives DESC, "up" or null gives ASC.
                        sortingOrder = string.Equals(sortingOrder?.Trim(), "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                        sortColumn = ReturnCoursesDBColumnName(sortingColumn);
                        // Unknown sort keys are skipped; if none of the keys maps, no ORDER BY is
                        // written at all and the created_on default is not applied either.
                        if (!string.IsNullOrWhiteSpace(sortColumn))
                        {
                            sortByColumn = sortColumn + " " + sortingOrder;
                            // ORDER BY is written before the first mapped sort term; later terms
                            // are joined with commas.
                            if (!orderByWritten)
                            {
                                sbCourseQuery.Append(" ORDER BY " + sortByColumn);
                                orderByWritten = true;
                            }
                            else
                            {
                                sbCourseQuery.Append(" , " + sortByColumn);
                            }
                        }
                    }
                }
                else
                {
                    sbCourseQuery.Append(" ORDER BY c.created_on DESC");
                }

                if (courseFilters.PageNumber > 0 || courseFilters.PageLimit > 0)
                {
                    // MySQL reads LIMIT a, b as offset a and row count b, so PageNumber is bound
                    // as the number of rows skipped: PageNumber 20 and PageLimit 10 return rows 21
                    // to 30. The second statement returns the unlimited total for the out
                    // parameter.
                    sbCourseQuery.Append(" LIMIT @PageNumber, @PageLimit; ");
                    sbCourseQuery.Append(" SELECT FOUND_ROWS();");
                }

                var param = new
                {
                    OrgId = orgId,
                    SiteIds = courseFilters.SiteIds,
                    PageNumber = courseFilters.PageNumber,
                    PageLimit = courseFilters.PageLimit,
                    IsOnlineTraining = courseFilters.IsOnlineTraining,
                    ActiveStatus = RecordStatus.Active,
                    SearchTerm = courseFilters.SearchTerm
                };

                isInternal = OpenConnection();

                if (courseFilters.PageNumber > 0 || courseFilters.PageLimit > 0)
                {
                    // With paging the script returns two result sets that must be read in this
                    // order: the course rows first, then the single FOUND_ROWS() value.
                    var multiResults = _conn.QueryMultiple(sbCourseQuery.ToString(), param);
                    var courses = multiResults.Read<CoursesDBO>().ToList();
                    recordCount = multiResults.Read<int>().Single();
                    return courses;
                }
                else
                {
                    // Without paging every matching course is returned and recordCount is set to
                    // 0, not to the list length.
                    recordCount = 0;
                    return _conn.Query<CoursesDBO>(sbCourseQuery.ToString(), param).ToList();
                }
            }
            finally
            {
                CloseConnection(isInternal);
            }
        }

        /// <summary>
        /// Maps a sort key (a result property of the course list) to its courses column. An
        /// unknown key returns an empty string and the caller skips it.
        /// </summary>
        private string ReturnCoursesDBColumnName(string sortColumn)
        {
            // The key is trimmed, then matched case-sensitively, so " CourseName" maps to
            // c.course_name but "coursename" falls to the default empty string.
            switch (sortColumn?.Trim())
            {
                case "Id": return "c.id";
                case "CourseShortCode": return "c.course_short_code";
                case "CourseName": return "c.course_name";
                case "Description": return "c.description";
                case "CourseCertification": return "c.course_certification";
                case "CoursePrerequisites": return "c.course_prerequisites";
                case "CourseWeeks": return "c.course_weeks";
                case "CourseDays": return "c.course_days";
                case "CourseHrs": return "c.course_hrs";
                case "CreatedOn": return "c.created_on";
                case "ModifiedOn": return "c.modified_on";
                case "Status": return "c.status";
                case "IsOnlineTraining": return "c.is_online_training";
                default: return string.Empty;
            }
        }
    }

}
