/*
 * Supports reading attendance sheets for a batch. One method reads the sheet attachments stored
 * against the batch. Another finds which existing contractor participants match worker and company
 * names read from a sheet. The third inserts new contractor participant rows. Matching happens in
 * memory after the batch's active rows are loaded, and the insert hands the whole list to Dapper,
 * which runs the statement once per element. None of the three methods uses a transaction, and
 * each opens and closes the connection around its own work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo
    {
        /// <summary>The active attendance-sheet attachments of a batch (attachments of entity type BatchAttendance).</summary>
        public List<BatchAttendanceAttachmentDBO> GetBatchAttendanceAttachmentsByBatchId(int batchId)
        {
            bool openConn = false;
            try
            {
                const string sql = @"SELECT a.attachment_type AS AttachmentTypeName, a.created AS Created, a.created_by AS CreatedBy,
                                            a.entity_id AS EntityId, a.entity_type AS EntityType, a.file_name AS FileName, a.path AS Path
                                     FROM attachments a
                                     WHERE a.entity_id = @BatchId AND a.entity_type = @EntityType AND a.status = @ActiveStatus
                                     ORDER BY a.id";
                openConn = OpenConnection();
                // Entity type and status are passed as the enums' integer values, which is how
                // they are stored in attachments. ORDER BY a.id returns the sheets in the order
                // their rows were inserted.
                return _conn.Query<BatchAttendanceAttachmentDBO>(sql, new
                {
                    BatchId = batchId,
                    EntityType = (int)EntityType.BatchAttendance,
                    ActiveStatus = (int)RecordStatus.Active
                }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The batch's active contractor participants whose worker and company name (and, when
        /// matchEmpCode, employee code) equal one of the given pairs, ignoring case and spaces
        /// around.
        /// </summary>
        public List<BatchContractorParticipantsDBO> GetContractorParticipantsByWorkerAndCompanyNames(int batchId, List<WorkerCompanyDTO> workerCompanies, bool matchEmpCode)
        {
            // A null or empty pair list returns an empty list without touching the database.
            if (workerCompanies == null || !workerCompanies.Any())
                return new List<BatchContractorParticipantsDBO>();

            bool openConn = false;
            try
            {
                // The SQL leaves out rows with a null worker or company name. This is what lets
                // the filter below call Trim() on r.WorkerName and r.CompanyName without a null
                // check.
                const string sql = @"SELECT id AS Id, batch_id AS BatchId, worker_name AS WorkerName, company_name AS CompanyName,
                                            emp_code AS EmpCode, role AS Role, attendance AS Attendance, pre_marks AS PreMarks,
                                            post_marks AS PostMarks, remarks AS Remarks, batch_status AS BatchStatus, status AS Status
                                     FROM batch_contractor_participants
                                     WHERE batch_id = @BatchId AND status = @ActiveStatus
                                       AND worker_name IS NOT NULL AND company_name IS NOT NULL";
                openConn = OpenConnection();
                var rows = _conn.Query<BatchContractorParticipantsDBO>(sql, new { BatchId = batchId, ActiveStatus = (int)RecordStatus.Active }).ToList();
                // A row is kept when any input pair matches it. Both sides are trimmed and
                // compared ignoring case, so a row ' ab ' / 'XY' matches the input 'AB' / 'xy '.
                // An input with a null name never matches, because a trimmed row name is never
                // null. With matchEmpCode, null and empty codes both count as empty and so equal
                // each other; without it the code is ignored. The work grows as rows times pairs.
                return rows.Where(r => workerCompanies.Any(w =>
                        string.Equals(r.WorkerName.Trim(), w.WorkerName?.Trim(), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.CompanyName.Trim(), w.CompanyName?.Trim(), StringComparison.OrdinalIgnoreCase)
                        && (!matchEmpCode || string.Equals(r.EmpCode?.Trim() ?? string.Empty, w.EmpCode?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase))))
                    .ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>Inserts contractor participants of batches, one row each.</summary>
        public void AddBatchContractorParticipantsBulk(List<BatchContractorParticipantsDBO> participants)
        {
            // Nothing is inserted for a null or empty list, and the connection is not opened.
            if (participants == null || !participants.Any()) return;

            bool openConn = false;
            try
            {
                // modified_on and modified_by are filled from @CreatedOn and @CreatedBy, so a new
                // row starts with its modification stamp equal to its creation stamp.
                const string sql = @"INSERT INTO batch_contractor_participants
                                        (batch_id, worker_name, company_name, emp_code, role, attendance, pre_marks, post_marks,
                                         remarks, batch_status, status, created_on, created_by, modified_on, modified_by)
                                     VALUES
                                        (@BatchId, @WorkerName, @CompanyName, @EmpCode, @Role, @Attendance, @PreMarks, @PostMarks,
                                         @Remarks, @BatchStatus, @Status, @CreatedOn, @CreatedBy, @CreatedOn, @CreatedBy)";
                openConn = OpenConnection();
                // Dapper runs the INSERT once per projected element. There is no transaction, so
                // rows inserted before a failing one stay in the table. Status is cast to int
                // because the column stores the enum's number.
                _conn.Execute(sql, participants.Select(p => new
                {
                    p.BatchId,
                    p.WorkerName,
                    p.CompanyName,
                    p.EmpCode,
                    p.Role,
                    p.Attendance,
                    p.PreMarks,
                    p.PostMarks,
                    p.Remarks,
                    p.BatchStatus,
                    Status = (int)p.Status,
                    p.CreatedOn,
                    p.CreatedBy
                }));
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}
