/*
 * Loads the course schedules whose next session date falls in a given date range, with course,
 * organisation, site and faculty details, and turns each database row into a CourseScheduleDBO.
 * One SQL query with Dapper does the joining and the aggregation. Rows come back as dynamic
 * objects and are mapped by hand, because the aggregated site and faculty id lists arrive as
 * comma-separated strings. The connection is opened only for the query and is released in a
 * finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// Both dates are passed as strings and compared inclusively by BETWEEN, so a schedule
        /// dated exactly on tomorrowDate is included.
        /// </summary>
        public List<CourseScheduleDBO> GetAllCourseSchedulesByCurrentDate(string currentDate, string tomorrowDate)
        {
            // Declared before the try so the finally block can still pass the flag to
            // CloseConnection if OpenConnection or the query throws.
            bool shouldClose = false;
            try
            {
                // The joins give one row per pair of an active site and an active faculty for each
                // schedule. A schedule with 2 sites and 3 faculty yields 6 rows. The two
                // subqueries repeat the complete distinct id lists on every one of those rows. A
                // schedule with no active site or no active faculty is dropped by the inner joins.
                string commandText = @"
                                SELECT 
                                    cs.id AS Id,
                                    cs.course_id AS CourseId,
                                    c.course_name AS CourseName,
                                    c.course_short_code AS CourseShortCode,
                                    c.organisation_id AS OrganisationId,
                                    o.organisation_name AS OrganisationName,
                                    cs.start_date AS StartDate,
                                    cs.next_schedule_date AS NextScheduleDate,
                                    cs.frequency AS Frequency,
                                    cs.number_of_sessions AS NumberOfSessions,
                                    cs.created_by AS CreatedBy,
                                    cs.modified_by AS ModifiedBy,
                                    cs.created_on AS CreatedOn,
                                    cs.modified_on AS ModifiedOn,
                                    cs.status AS Status,
                                    CAST(css.site_id AS SIGNED) AS SiteId,
                                    il.location_name AS SiteName,
                                    il.short_code AS SiteShortCode,
                                    CAST(csf.user_id AS SIGNED) AS FacultyUserId,
                                    u.display_name AS FacultyUserName,
                                    u.whatsapp_number AS WhatsappNumber,
                                    u.country_code AS CountryCode,
                                    (
                                        SELECT GROUP_CONCAT(DISTINCT CAST(css2.site_id AS SIGNED))
                                        FROM course_schedule_sites css2
                                        WHERE css2.course_schedule_id = cs.id AND css2.status = @Status
                                    ) AS SiteIds,
                                    (
                                        SELECT GROUP_CONCAT(DISTINCT CAST(csf2.user_id AS SIGNED))
                                        FROM course_schedule_faculties csf2
                                        WHERE csf2.course_schedule_id = cs.id AND csf2.status = @Status
                                    ) AS FacultyUserIds
                                FROM course_schedules cs
                                JOIN course_schedule_sites css ON css.course_schedule_id = cs.id AND css.status = @Status
                                JOIN incident_locations il ON il.id = css.site_id AND il.status = @Status AND il.is_active = @Status
                                JOIN course_schedule_faculties csf ON csf.course_schedule_id = cs.id AND csf.status = @Status
                                JOIN users u ON u.id = csf.user_id
                                JOIN courses c ON c.id = cs.course_id
                                JOIN organisations o ON o.id = c.organisation_id
                                WHERE cs.next_schedule_date BETWEEN @currentDate AND @tomorrowDate
                                  AND cs.status = @Status;";

                var parameters = new DynamicParameters();
                parameters.Add("currentDate", currentDate);
                parameters.Add("tomorrowDate", tomorrowDate);
                // A single value of 1 serves every status filter in the query, including
                // incident_locations.is_active.
                parameters.Add("Status", 1);

                // The returned flag is kept and handed to CloseConnection in the finally block.
                shouldClose = OpenConnection();

                // Dynamic rows are used because SiteIds and FacultyUserIds are strings that need
                // parsing rather than direct column mapping.
                var parsedResult = _conn.Query<dynamic>(commandText, parameters).ToList();
                var schedules = new List<CourseScheduleDBO>();

                foreach (var row in parsedResult)
                {
                    List<int> siteIds = new List<int>();
                    // GROUP_CONCAT returns NULL when no rows match, and the list then stays empty.
                    // A value such as "3,7" becomes [3, 7], and pieces that fail int.TryParse are
                    // skipped silently.
                    if (row.SiteIds != null && !string.IsNullOrEmpty(row.SiteIds.ToString()))
                    {
                        string[] idStrs = row.SiteIds.ToString().Split(',');
                        foreach (var idStr in idStrs)
                        {
                            if (int.TryParse(idStr, out int id))
                                siteIds.Add(id);
                        }
                    }

                    List<int> facultyUserIds = new List<int>();
                    // Parsed the same way as the site ids.
                    if (row.FacultyUserIds != null && !string.IsNullOrEmpty(row.FacultyUserIds.ToString()))
                    {
                        string[] idStrs = row.FacultyUserIds.ToString().Split(',');
                        foreach (var idStr in idStrs)
                        {
                            if (int.TryParse(idStr, out int id))
                                facultyUserIds.Add(id);
                        }
                    }

                    // Enum.TryParse accepts either a member name or a numeric string. On failure
                    // the frequency stays null instead of throwing.
                    CourseScheduleFrequency? freq = null;
                    if (System.Enum.TryParse(row.Frequency.ToString(), out CourseScheduleFrequency parsedFreq))
                    {
                        freq = parsedFreq;
                    }

                    // Id and CourseScheduleId both take cs.id. The singular SiteId and
                    // FacultyUserId describe this row's pair, while SiteIds and FacultyUserIds
                    // hold the full lists.
                    schedules.Add(new CourseScheduleDBO
                    {
                        Id = (int?)row.Id,
                        CourseScheduleId = (int?)row.Id,
                        CourseId = (int?)row.CourseId,
                        CourseName = row.CourseName,
                        CourseShortCode = row.CourseShortCode,
                        OrganisationId = (int?)row.OrganisationId,
                        OrganisationName = row.OrganisationName,
                        StartDate = row.StartDate,
                        NextScheduleDate = row.NextScheduleDate,
                        Frequency = freq,
                        NumberOfSessions = (int?)row.NumberOfSessions,
                        CreatedBy = (int?)row.CreatedBy,
                        ModifiedBy = (int?)row.ModifiedBy,
                        CreatedOn = row.CreatedOn,
                        ModifiedOn = row.ModifiedOn,
                        Status = row.Status is bool b ? (b ? RecordStatus.Active : RecordStatus.Inactive) : (RecordStatus?)null,
                        SiteId = (int?)row.SiteId,
                        SiteName = row.SiteName,
                        SiteShortCode = row.SiteShortCode,
                        FacultyUserId = (int?)row.FacultyUserId,
                        FacultyUserName = row.FacultyUserName,
                        WhatsappNumber = row.WhatsappNumber,
                        CountryCode = row.CountryCode,
                        SiteIds = siteIds,
                        FacultyUserIds = facultyUserIds
                    });
                }

                // The list has one entry per query row, so a schedule can appear several times,
                // once per site and faculty pair.
                return schedules;
            }
            finally
            {
                // Runs on both success and exception.
                CloseConnection(shouldClose);
            }
        }
    }
}
