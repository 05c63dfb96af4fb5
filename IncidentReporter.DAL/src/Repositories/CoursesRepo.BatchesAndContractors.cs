/*
 * Reads the active rows of a course's batches and of a batch's contractor participants through
 * Dapper, mapping SQL aliases onto the DBO properties. Both methods share the same pattern:
 * OpenConnection's flag is kept and passed to CloseConnection in a finally block, whether or not
 * the query throws.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo
    {
        /// <summary>
        /// The course's active batches (id, course, start date, batch status and last change), oldest first.
        /// </summary>
        public List<CourseBatchesDBO> GetCourseBatchesByCourseId(int courseId)
        {
            // Starts false so that, if OpenConnection throws, the finally block still receives a
            // defined flag.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Also returns batch name and location. Rows sharing a start date fall back to id
                // order, so two batches starting the same day always come out lower id first.
                // ToList builds the list before the finally block runs, and no match gives an
                // empty list.
                return _conn.Query<CourseBatchesDBO>(@"SELECT cb.id AS Id, cb.course_id AS CourseId, cb.batch_name AS BatchName,
                                                              cb.start_date AS StartDate, cb.batch_status AS BatchStatus, cb.location AS Location,
                                                              cb.modified_on AS ModifiedOn
                                                       FROM course_batches cb
                                                       WHERE cb.course_id = @CourseId AND cb.status = 1
                                                       ORDER BY cb.start_date, cb.id;", new { CourseId = courseId }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The batch's active contractor participants.
        /// </summary>
        public List<BatchContractorParticipantsDBO> GetContractorParticipantsByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only status = 1 filters rows; batch_status and attendance are returned
                // unfiltered, in id order.
                return _conn.Query<BatchContractorParticipantsDBO>(@"SELECT bcp.id AS Id, bcp.batch_id AS BatchId, bcp.worker_name AS WorkerName,
                                                                            bcp.company_name AS CompanyName, bcp.emp_code AS EmpCode, bcp.role AS Role,
                                                                            bcp.batch_status AS BatchStatus, bcp.attendance AS Attendance, bcp.status AS Status
                                                                     FROM batch_contractor_participants bcp
                                                                     WHERE bcp.batch_id = @BatchId AND bcp.status = 1
                                                                     ORDER BY bcp.id;", new { BatchId = batchId }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
