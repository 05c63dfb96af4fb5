/*
 * Reads training data for one organisation from a MySQL database with Dapper and shapes it into
 * lists, a lookup, a total and an export object. Every method opens the shared `_conn` through
 * `OpenConnection`, runs its SQL, and hands the returned flag to `CloseConnection` in a `finally`
 * block, so the connection is released on both success and exception. The participant pipeline
 * query merges three sources into one derived table named `main`. Filters, ordering and paging are
 * then appended as text against that table's aliases. The batch export sends four statements in
 * one round trip and reads their result sets in the same order they appear in the SQL.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// Returns one row per pipeline entry: a batched employee, a nominated employee not yet
        /// batched, or a batched contractor. The SQL is assembled in stages: select list, three-way
        /// UNION, optional filters, ordering, and optional paging. `recordCount` is the total
        /// before paging when paging is requested.
        /// </summary>
        public List<ParticipantTrainingDBO> GetParticipantsTrainingPipelineList(ParticipantTrainingFilter filter, out int recordCount)
        {
            // Gives the out parameter a value up front; `ExecuteQuery` writes the real count
            // through its own out parameter.
            recordCount = 0;
            // Starts false so that if building the query throws before `OpenConnection` runs, the
            // finally block passes false to `CloseConnection`.
            bool isOpened = false;
            try
            {
                StringBuilder query = new StringBuilder();
                // `SQL_CALC_FOUND_ROWS` is added only when both page number and page limit are
                // positive. It pairs with the `SELECT FOUND_ROWS()` appended in the paging step,
                // which reports the row count the query would return without `LIMIT`. With page 0
                // or limit 0, neither part is emitted.
                query.Append(filter.PageNumber > 0 && filter.PageLimit > 0 ? @"SELECT SQL_CALC_FOUND_ROWS " : @"SELECT ");

                // `SiteName` tries three sources in turn: the user's own active sites, then the
                // batch's sites, then the nomination's sites. `NULLIF(..., '')` turns an empty
                // list into NULL so `COALESCE` moves on. `UserName` and `EmpCode` fall back from
                // the users row to `TempName`/`TempEmpCode`, which is how contractor rows
                // (`user_id` NULL) get a name. Nominee rows carry NULL temp values. The inner join
                // to `courses` on `@OrganisationId` is what limits all three sets to the
                // organisation. Set 2 excludes a nominee already placed in an active batch for the
                // same course and TNI, so one person is not listed twice.
                query.Append(@"
                        COALESCE(
                            -- 1. Try to get the User's assigned site(s)
                            NULLIF((
                                SELECT GROUP_CONCAT(il.location_name ORDER BY il.location_name ASC SEPARATOR ', ')
                                FROM incident_sites isites
                                JOIN incident_locations il ON isites.incident_location_id = il.id
                                WHERE isites.user_id = main.user_id 
                                  AND il.status = 1 
                                  AND il.is_active = 1
                            ), ''),
                    
                            -- 2. Fallback: Get the Batch's site(s) (Perfect for Contractors)
                            NULLIF((
                                SELECT GROUP_CONCAT(il.location_name ORDER BY il.location_name ASC SEPARATOR ', ')
                                FROM batch_sites bs
                                JOIN incident_locations il ON bs.site_id = il.id
                                WHERE bs.batch_id = main.BatchId 
                                  AND bs.status = 1 
                                  AND il.status = 1 
                                  AND il.is_active = 1
                            ), ''),

                            -- 3. Fallback: Get the Nomination's site(s) (For unbatched nominees with no profile site)
                            (
                                SELECT GROUP_CONCAT(il.location_name ORDER BY il.location_name ASC SEPARATOR ', ')
                                FROM training_nomination_sites tns
                                JOIN incident_locations il ON tns.site_id = il.id
                                WHERE tns.nomination_id = main.NominationId 
                                  AND tns.status = 1 
                                  AND il.status = 1 
                                  AND il.is_active = 1
                            )
                        ) AS SiteName,
                        main.BatchId,
                        main.BatchName,
                        COALESCE(
                            NULLIF(TRIM(u.display_name), ''), 
                            NULLIF(TRIM(CONCAT_WS(' ', u.first_name, u.last_name)), ''), 
                            main.TempName
                        ) AS UserName,
                        COALESCE(NULLIF(TRIM(u.employee_number), ''), main.TempEmpCode) AS EmpCode,
                        u.father_name AS FatherName,
                        od.name AS Designation,
                        u.date_of_joining AS DateOfJoining,
                        c.course_name AS CourseName,
                        c.id AS CourseId,
                        CASE WHEN c.is_online_training = 1 THEN 'Online' ELSE 'Offline' END AS Mode,
                        main.TrainingStatus,
                        main.BatchStatus,
                        main.StartDate,
                        tni.name AS TNIName,
                        main.user_id AS UserId,
                        
                        -- Selecting the marks from the main subquery
                        main.PreMarks,
                        main.PostMarks,
                        (
                            SELECT GROUP_CONCAT(d.name ORDER BY d.name ASC SEPARATOR ', ')
                            FROM user_departments ud
                            JOIN departments d ON ud.department_id = d.id
                            WHERE ud.user_id = main.user_id AND d.status = 1
                        ) AS DeptNamesAgg
                    FROM (
                        -- ==========================================================
                        -- SET 1: Already Batched Users
                        -- ==========================================================
                        SELECT cb.id AS BatchId, cb.batch_name AS BatchName, cb.course_id, bp.user_id,
                               bp.participant_course_status AS TrainingStatus, cb.batch_status AS BatchStatus,
                               cb.start_date AS StartDate, cb.training_need_identification_id,
                               NULL AS NominationId,
                               bp.participant_name AS TempName, bp.emp_code AS TempEmpCode,
                               bp.pre_marks AS PreMarks, bp.post_marks AS PostMarks
                        FROM batch_participants bp
                        JOIN course_batches cb ON bp.batch_id = cb.id AND cb.status = @Status                        
                        WHERE bp.status = @Status

                        UNION ALL

                        -- ==========================================================
                        -- SET 2: Nominated Users (Not yet Batched)
                        -- ==========================================================
                        SELECT NULL AS BatchId, NULL AS BatchName, tnu.course_id, tnu.user_id,
                               tns.past_tense_name AS TrainingStatus, tns.past_tense_name AS BatchStatus,
                               tn.created_on AS StartDate, tn.training_need_identification_id,
                               tn.id AS NominationId,
                               NULL AS TempName, NULL AS TempEmpCode,
                               NULL AS PreMarks, NULL AS PostMarks
                        FROM training_nomination_users tnu
                        JOIN training_nominations tn ON tn.id = tnu.nomination_id AND tn.status = @Status
                        JOIN training_nominations_statuses tns ON tn.nomination_status_id = tns.id
                        WHERE tnu.status = @Status
                          AND NOT EXISTS (
                              -- Prevent duplicates if they have already been allocated to a batch
                              SELECT 1 FROM batch_participants bp2
                              JOIN course_batches cb2 ON bp2.batch_id = cb2.id
                              WHERE bp2.user_id = tnu.user_id AND cb2.course_id = tnu.course_id
                                AND cb2.training_need_identification_id = tn.training_need_identification_id
                                AND bp2.status = @Status AND cb2.status = @Status
                          )

                        UNION ALL

                        -- ==========================================================
                        -- SET 3: Contractor Participants (Already Batched)
                        -- ==========================================================
                        SELECT cb.id AS BatchId, cb.batch_name AS BatchName, cb.course_id, NULL AS user_id,
                               COALESCE(bcp.batch_status, 'Planned') AS TrainingStatus, cb.batch_status AS BatchStatus,
                               cb.start_date AS StartDate, cb.training_need_identification_id,
                               NULL AS NominationId,
                               bcp.worker_name AS TempName, bcp.emp_code AS TempEmpCode,
                               bcp.pre_marks AS PreMarks, bcp.post_marks AS PostMarks
                        FROM batch_contractor_participants bcp
                        JOIN course_batches cb ON bcp.batch_id = cb.id AND cb.status = @Status
                        WHERE bcp.status = @Status

                    ) main
                    LEFT JOIN users u ON u.id = main.user_id AND u.status = @Status
                    LEFT JOIN organisation_designations od ON od.id = u.designation_id 
                        AND od.status = @Status
                    JOIN courses c ON c.id = main.course_id AND c.status = @Status AND c.organisation_id = @OrganisationId
                    LEFT JOIN training_need_identification tni ON tni.id = main.training_need_identification_id AND tni.status = @Status AND tni.organisation_id = @OrganisationId
                    WHERE 1=1 ");

                // --- FILTERS ---
                if (filter.UserIds?.Any() == true) { query.Append(" AND main.user_id IN @UserIds "); }
                // Contractor rows have a NULL `main.user_id`, so a user filter removes them
                // entirely; the course filter applies to all three sets.
                if (filter.CourseIds?.Any() == true) { query.Append(" AND main.course_id IN @CourseIds "); }
                // The clause binds `@StatusNames`, so the parameter object must supply a value
                // under that name. It compares against `TrainingStatus`, which for nominees is the
                // nomination status's past-tense name and for contractors defaults to 'Planned'.
                if (filter.ParticipantsCourseStatus?.Any() == true) { query.Append(" AND main.TrainingStatus IN @StatusNames "); }
                // Applies only when both dates are given; a single date adds no date condition.
                // `BETWEEN` is inclusive at both ends. For nominees, `StartDate` is the
                // nomination's creation time.
                if (filter.FromDate.HasValue && filter.ToDate.HasValue) { query.Append(" AND main.StartDate BETWEEN @FromDate AND @ToDate "); }
                // Matches on the TNI id carried by the batch or the nomination, whether or not the
                // LEFT-joined `tni` row was found.
                if (filter.TniIds?.Any() == true) { query.Append(" AND main.training_need_identification_id IN @TniIds "); }

                // Check if the assigned Sites exist in the batch's sites OR in the nomination's sites
                if (filter.SiteIds?.Any() == true) { 
                    // Batched rows (sets 1 and 3) are checked against the batch's sites, and
                    // unbatched nominations against the nomination's sites. This is a different
                    // source from the user-profile sites shown first in `SiteName`.
                    query.Append(@" AND (
                        (main.BatchId IS NOT NULL AND EXISTS (SELECT 1 FROM batch_sites bs2 WHERE bs2.batch_id = main.BatchId AND bs2.site_id IN @SiteIds))
                        OR
                        (main.BatchId IS NULL AND EXISTS (SELECT 1 FROM training_nomination_sites tns WHERE tns.nomination_id = main.NominationId AND tns.site_id IN @SiteIds))
                    )"); 
                }
                // The `EXISTS` check uses `main.user_id`, which is NULL for contractor rows, so a
                // department filter always drops contractors.
                if (filter.DepartmentIds?.Any() == true) {
                    query.Append(@" AND EXISTS (
                        SELECT 1 FROM user_departments ud WHERE ud.user_id = main.user_id AND ud.department_id IN @DepartmentIds
                    ) ");
                }
                // Two conditions must both hold: the user holds one of the listed roles in this
                // organisation, and the user has at least one `incident_sites` row. Contractor
                // rows fail both.
                if (filter.RollRoleIds?.Any() == true)
                {
                    // The role check is scoped by `org_id`, while the site check is not scoped to
                    // the organisation.
                    query.Append(@"
                        AND EXISTS (
                          SELECT 1 FROM user_mimeto_role ua WHERE ua.user_id = main.user_id AND ua.org_id = @OrganisationId AND ua.mimeto_role_id IN @RollRoleIds
                        )
                        AND EXISTS (
                          SELECT 1 FROM incident_sites i WHERE i.user_id = main.user_id
                        )");
                }
                // --- WHERE CLAUSE USING ALIASES ---
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    // Each field is lower-cased on both sides, so matching ignores case. Whether
                    // it is a contains-match depends on the wildcards in the bound `@SearchTerm`
                    // value. The joining date is matched in the same form `DATE_FORMAT` produces:
                    // two-digit day, abbreviated month name and four-digit year joined by hyphens.
                    // Department names are searched through their own `EXISTS` subquery, so
                    // multiple departments need no grouping.
                    query.Append(@" AND (
                        LOWER(u.display_name) LIKE LOWER(@SearchTerm)
                        OR LOWER(main.TempName) LIKE LOWER(@SearchTerm)
                        OR LOWER(u.employee_number) LIKE LOWER(@SearchTerm)
                        OR LOWER(main.TempEmpCode) LIKE LOWER(@SearchTerm)
                        OR LOWER(c.course_name) LIKE LOWER(@SearchTerm)
                        OR LOWER(tni.name) LIKE LOWER(@SearchTerm)
                        OR LOWER(main.BatchName) LIKE LOWER(@SearchTerm)
                        OR LOWER(u.father_name) LIKE LOWER(@SearchTerm)
                        OR LOWER(od.name) LIKE LOWER(@SearchTerm)
                        OR LOWER(DATE_FORMAT(u.date_of_joining, '%d-%b-%Y')) LIKE LOWER(@SearchTerm)
                        OR LOWER(CASE WHEN c.is_online_training = 1 THEN 'Online' ELSE 'Offline' END) LIKE LOWER(@SearchTerm)
                        OR EXISTS (
                            SELECT 1 
                            FROM user_departments ud_srch 
                            JOIN departments d_srch ON ud_srch.department_id = d_srch.id 
                            WHERE ud_srch.user_id = main.user_id 
                              AND LOWER(d_srch.name) LIKE LOWER(@SearchTerm)
                        )
                    ) ");
                }

                // --- SORTING WITH ALIASES ---
                if (filter.SortingColumn != null && filter.SortingOrder != null && filter.SortingColumn.Count == filter.SortingOrder.Count)
                {
                    // Custom ordering is used only when both lists exist and have equal length;
                    // otherwise the default order applies.
                    var orderClauses = new List<string>();
                    // Columns are added in list order, so the first entry is the primary sort key.
                    for (int i = 0; i < filter.SortingColumn.Count; i++)
                    {
                        // The returned name becomes the `ORDER BY` expression. The outer query can
                        // only see aliases from `main`, because `cb` and `bp` exist only inside
                        // the UNION branches, so those four names are rewritten. The
                        // `DepartmentNames` and `EmpCode` mappings apply only when none of the
                        // four earlier branches matched.
                        var dbColumn = ReturnParticipantsDBColumnName(filter.SortingColumn[i]);
                        
                        // Map batch/participant table columns to the aliases of the main subquery
                        if (dbColumn == "cb.batch_status") dbColumn = "main.BatchStatus";
                        else if (dbColumn == "cb.start_date") dbColumn = "main.StartDate";
                        else if (dbColumn == "cb.batch_name") dbColumn = "main.BatchName";
                        else if (dbColumn == "bp.participant_course_status") dbColumn = "main.TrainingStatus";
                        else if (filter.SortingColumn[i] == "DepartmentNames") dbColumn = "DeptNamesAgg";
                        else if (filter.SortingColumn[i] == "EmpCode") dbColumn = "EmpCode";

                        // Any value that starts with DESC after trimming, in any case, becomes
                        // DESC. For example, "desc " and "Descending" both give DESC. Everything
                        // else, including null, gives ASC, so only one of two fixed keywords ever
                        // reaches the SQL.
                        var sortOrder = Convert.ToString(filter.SortingOrder[i])?.Trim();
                        sortOrder = sortOrder != null && sortOrder.StartsWith("DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                        // A column that maps to an empty name is skipped rather than leaving a
                        // dangling comma.
                        if (!string.IsNullOrWhiteSpace(dbColumn)) { orderClauses.Add($"{dbColumn} {sortOrder}"); }
                    }
                    // If every requested column was skipped, the default order is used. `BatchId
                    // IS NOT NULL` evaluates to 0 for unbatched nominations and 1 for batched
                    // rows, so nominations come first, newest start first within each group.
                    query.Append(orderClauses.Any() ? " ORDER BY " + string.Join(", ", orderClauses) : " ORDER BY main.BatchId IS NOT NULL, main.StartDate DESC");
                }
                else
                {
                    // Same default order as above, used when sort columns and directions are
                    // missing or mismatched in count.
                    query.Append(" ORDER BY main.BatchId IS NOT NULL, main.StartDate DESC");
                }
                // --- PAGINATION ---
                if (filter.PageNumber > 0 && filter.PageLimit > 0) { query.Append(" LIMIT @Offset, @Limit; SELECT FOUND_ROWS();"); }

                // Build Dapper parameters and execute
                var parameters = BuildParameters(filter);
                // The connection is opened only after the SQL is fully built, so a failure during
                // building never opens it.
                isOpened = OpenConnection();
                // The filter is passed along with the SQL and parameters. Returning from inside
                // `try` still runs the `finally` once `ExecuteQuery` has returned.
                return ExecuteQuery(query.ToString(), parameters, filter, out recordCount);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Maps each user id to the names of its active departments within the given organisation.
        /// A user with no matching department is absent from the dictionary rather than mapped to
        /// an empty list. The SQL has no `ORDER BY`, so name order within a list is whatever the
        /// database returns.
        /// </summary>
        public async Task<Dictionary<int, List<string>>> GetDepartmentNamesByUserIdsAsync(List<int> userIds, int orgId)
        {
            // Immediately return an empty dictionary if there are no users
            if (userIds == null || !userIds.Any())
            {
                // Returns without touching the connection, and also avoids an `IN` list with no
                // values.
                return new Dictionary<int, List<string>>();
            }

            // False until the open succeeds, so an early failure hands false to `CloseConnection`.
            bool isOpened = false;
            try
            {
                // The SQL Query
                string query = @"
                    SELECT ud.user_id AS UserId, d.name AS DepartmentName
                    FROM user_departments ud
                    JOIN departments d ON ud.department_id = d.id
                    WHERE ud.user_id IN @UserIds AND d.organisation_id = @OrgId 
                    AND d.status = @Status AND ud.status = @Status";

                // The rows are read as dynamic objects and cast by column alias when grouped
                // below; a user with three departments yields three rows that collapse into one
                // three-name list.
                isOpened = OpenConnection();

                // Execute the query using Dapper
                var result = await _conn.QueryAsync(query, new
                {
                    UserIds = userIds,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Group the flat database results into the Dictionary for your C# loop
                return result
                    .GroupBy(r => (int)r.UserId)
                    .ToDictionary(
                        g => g.Key, 
                        g => g.Select(r => (string)r.DepartmentName).ToList()
                    );
            }
            finally
            {
                // Runs after the awaited query completes, including when it throws.
                CloseConnection(isOpened);
            }
        }
        // ==========================================
        // MATRIX: EXTERNAL
        // External: Man-Hours Trained
        // (completed batches only, site filter included)
        // ==========================================
        public async Task<int> GetManHoursTrainedCount(
            int orgId,
            int siteId,
            List<int> courseIds,
            DateTime startDate,
            DateTime endDate)
        {
            // Total man-hours for one site and date window: for each completed batch, the course
            // hours multiplied by the batch's participant count. For example, an 8-hour course
            // with 12 distinct employees and 5 contractor entries adds 8 × 17 = 136.
            bool isOpened = false;

            try
            {
                // Participant counts are pre-aggregated per batch in the two derived tables, so
                // joining them does not multiply `course_batches` rows. Employees are counted by
                // distinct `user_id`, while contractors are counted per row. Batches that are not
                // completed contribute 0, and the outer `COALESCE` returns 0 when no batch
                // matches. The organisation and site are filtered through `batch_sites`, and
                // `start_date` is bounded inclusively.
                StringBuilder query = new StringBuilder(@"
                                SELECT COALESCE(SUM(
                                    CASE
                                        WHEN cb.batch_status = @BatchStatusCompleted
                                        THEN c.course_hrs *
                                        (
                                            COALESCE(pc.ParticipantCount, 0) +
                                            COALESCE(cp.ContractorParticipantsCount, 0)
                                        )
                                        ELSE 0
                                    END
                                ), 0)
                                FROM course_batches cb

                                INNER JOIN courses c
                                    ON c.id = cb.course_id

                                INNER JOIN batch_sites bs
                                    ON bs.batch_id = cb.id
                                   AND bs.status = @Status

                                LEFT JOIN
                                (
                                    SELECT
                                        batch_id,
                                        COUNT(DISTINCT user_id) AS ParticipantCount
                                    FROM batch_participants
                                    WHERE status = @Status
                                    GROUP BY batch_id
                                ) pc
                                    ON pc.batch_id = cb.id

                                LEFT JOIN
                                (
                                    SELECT
                                        batch_id,
                                        COUNT(*) AS ContractorParticipantsCount
                                    FROM batch_contractor_participants
                                    WHERE status = @Status
                                    GROUP BY batch_id
                                ) cp
                                    ON cp.batch_id = cb.id

                                WHERE cb.status = @Status
                                  AND c.status = @Status
                                  AND bs.organisation_id = @OrgId
                                  AND bs.site_id = @SiteId
                                  AND cb.start_date BETWEEN @StartDate AND @EndDate");

                // A null or empty list adds no course condition, so all courses count.
                if (courseIds != null && courseIds.Any())
                {
                    query.Append(" AND cb.course_id IN @CourseIds");
                }

                // `batch_status` is compared as text, so the enum name is upper-cased to match.
                // For example, `Completed` becomes "COMPLETED". `Status` is cast to its integer
                // value for comparison with the status columns.
                var parameters = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    CourseIds = courseIds,
                    StartDate = startDate,
                    EndDate = endDate,
                    Status = (int)RecordStatus.Active,
                    BatchStatusCompleted = BatchStatus.Completed.ToString().ToUpper()
                };

                // Opened only after the SQL and parameters are ready.
                isOpened = OpenConnection();

                // The scalar sum is converted to `int` by Dapper on return.
                return await _conn.ExecuteScalarAsync<int>(query.ToString(), parameters);
            }
            finally
            {
                // Releases the connection whether or not the query succeeded.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gathers everything needed to export one batch: header details, employee participants,
        /// contractor participants and internal faculty. All four are fetched in a single
        /// multi-statement call. Nothing is returned beyond an empty DTO when the batch does not
        /// belong to the given course and organisation.
        /// </summary>
        public BatchExportDataDTO GetBatchExportData(int orgId, int courseId, int batchId)
        {
            bool isOpened = false;
            try
            {
                // Query 1 can return one row per active batch site, and only the first is kept by
                // the reader, so `Sites` holds a single location name. Query 2 uses `GROUP BY
                // bp.id` to keep one row per participant even when the many LEFT JOINs fan out
                // across several departments, sections or companies. It sorts by department, then
                // name. Query 4 folds each faculty member's departments into one comma-separated
                // string with `GROUP_CONCAT DISTINCT`.
                string query = @"
                    -- Query 1
                    SELECT 
                        c.course_name AS CourseName,
                        c.course_hrs AS CourseDurationHrs,
                        cb.batch_name AS TrainingRegisterName,
                        cb.start_date AS StartDate,
                        cb.batch_status AS BatchStatus,
                        il.location_name AS Sites,
                        cb.location AS Location,
                        cb.external_trainer_name AS ExternalTrainerName,
                        cb.external_trainer_company AS ExternalTrainerCompany
                    FROM course_batches cb
                    INNER JOIN courses c ON c.id = cb.course_id
                    LEFT JOIN batch_sites bs ON cb.id = bs.batch_id AND bs.status = @ActiveStatus
                    LEFT JOIN incident_locations il ON il.id = bs.site_id AND il.status = @ActiveStatus
                    WHERE cb.id = @BatchId AND c.id = @CourseId AND c.organisation_id = @OrgId AND cb.status = @ActiveStatus;

                    -- Query 2
                    SELECT 
                        COALESCE(
		                    u.display_name,
		                    CONCAT_WS(' ', u.first_name, u.last_name),
		                    bp.participant_name
	                    ) AS ParticipantName,
                        COALESCE(u.employee_number, bp.emp_code) AS EmpCode,
                        od.name AS Designation,
                        d.name AS DepartmentName,
                        os.name AS SectionName,
                        bp.attendance AS Attendance,
                        bp.is_additional_participant AS IsAdditionalParticipant,
                        bp.attendance_marked_on AS AttendanceMarkedOn,
                        bp.attendance_marked_by AS AttendanceMarkedBy,
                        bp.pre_marks AS PreMarks,
                        bp.post_marks AS PostMarks,
                        bp.remarks AS Remarks,
                        pc.company_name AS CompanyName,
                        COALESCE(
                            NULLIF(TRIM(iu.display_name), ''),
                            NULLIF(TRIM(CONCAT_WS(' ', iu.first_name, iu.last_name)), '')
                        ) AS InchargeName,
                        bp.incharge_signed_date AS InchargeSignedDate
                    FROM batch_participants bp
                    LEFT JOIN users u ON bp.user_id = u.id AND u.status = @ActiveStatus
                    LEFT JOIN users iu ON iu.id = bp.incharge_id AND iu.status = @ActiveStatus
                    LEFT JOIN user_departments ud ON ud.user_id = u.id AND ud.status = @ActiveStatus
                    LEFT JOIN departments d ON d.id = ud.department_id AND d.status = @ActiveStatus
                    LEFT JOIN organisation_designations od ON od.id = u.designation_id AND od.status = @ActiveStatus
                    LEFT JOIN user_mimeto_role uar ON uar.user_id = bp.user_id 
                    LEFT JOIN mimeto_roles ar ON uar.mimeto_role_id = ar.id
                    LEFT JOIN user_sections us ON us.user_id = bp.user_id AND us.status = @ActiveStatus
                    LEFT JOIN organisation_sections os ON us.section_id = os.id AND os.status = @ActiveStatus
                    LEFT JOIN user_companies uc ON uc.user_id = u.id AND uc.organisation_id = @OrgId
                    LEFT JOIN ptw_companies pc ON pc.id = uc.ptw_company_id
                    WHERE bp.batch_id = @BatchId AND bp.status = @ActiveStatus
                    GROUP BY bp.id
                    ORDER BY d.name ASC, ParticipantName ASC;

                    -- Query 3: Contractor Participants
                    SELECT 
                        company_name AS CompanyName,
                        worker_name AS WorkerName,
                        role AS Role,
                        emp_code AS EmpCode,
                        attendance AS Attendance,
                        pre_marks AS PreMarks,
                        post_marks AS PostMarks,
                        remarks AS Remarks
                    FROM batch_contractor_participants
                    WHERE batch_id = @BatchId AND status = @ActiveStatus;

                    -- Query 4: Faculty Details (Internal)
                    SELECT 
                        u.employee_number AS EmpCode,
                        COALESCE(NULLIF(u.display_name, ''), 
                        CONCAT_WS(' ', u.first_name, u.last_name)) AS FacultyUserName,
                        od.name AS Designation,
                        GROUP_CONCAT(DISTINCT d.name 
                        ORDER BY d.name ASC SEPARATOR ', ') AS DepartmentName
                    FROM batch_faculties bf
                    JOIN users u ON bf.user_id = u.id AND u.status = @ActiveStatus
                    LEFT JOIN user_departments ud ON ud.user_id = u.id AND ud.status = @ActiveStatus
                    LEFT JOIN departments d ON d.id = ud.department_id AND d.status = @ActiveStatus
                    LEFT JOIN organisation_designations od ON od.id = u.designation_id 
                    AND od.status = @ActiveStatus
                    WHERE bf.batch_id = @BatchId AND bf.status = @ActiveStatus
                    GROUP BY bf.id, u.employee_number, u.display_name, u.first_name, 
                    u.last_name, od.name
                    ORDER BY FacultyUserName ASC;
                ";

                // Every statement reads `@BatchId` and `@ActiveStatus`; `@CourseId` is used only
                // by Query 1 and `@OrgId` by Queries 1 and 2.
                var prms = new { OrgId = orgId, CourseId = courseId, BatchId = batchId, ActiveStatus = (int)RecordStatus.Active };

                isOpened = OpenConnection();
                var resultRecord = new BatchExportDataDTO();

                // Result sets must be read in the order the statements appear. Reading Query 1
                // first is what makes the null check below possible.
                using (var multi = _conn.QueryMultiple(query, prms))
                {
                    // Only the first header row is kept, which also discards extra rows produced
                    // by multiple sites.
                    resultRecord.Details = multi.Read<BatchExportDetailsDTO>().FirstOrDefault();

                    // When no header row matched the batch, course and organisation, the other
                    // three sets are never read. The participant, contractor and faculty lists are
                    // then left unassigned by this method.
                    if (resultRecord.Details != null)
                    {
                        // The three lists are read in SQL order: participants, contractors,
                        // faculty. Swapping these lines would map result sets to the wrong DTO
                        // types.
                        resultRecord.Participants = multi.Read<BatchExportParticipantDTO>().ToList();
                        resultRecord.Contractors = multi.Read<BatchExportContractorDTO>().ToList();
                        resultRecord.Faculties = multi.Read<BatchExportFacultyDTO>().ToList();
                    }
                }

                // The DTO is built fully before the reader is disposed, so the caller never
                // touches the open result sets.
                return resultRecord;
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
