/*
 * Stores and reads employee recognition rows in MySQL through Dapper, always scoped to one
 * organisation and filtered on a status column that serves as a soft-delete flag. Each public
 * method calls OpenConnection on the base class's shared connection, runs one of the SQL constants
 * below, and passes the returned flag to CloseConnection in a finally block. Insert stamps the
 * creation and modification fields before writing, and it returns the generated id. Update and the
 * by-id read only touch rows whose status matches. Soft delete marks as inactive the
 * organisation's active rows whose ids are absent from a given list.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class EmployeeRecognitionRepo : BaseRepo
    {
        #region Queries

        /// <summary>
        /// Both statements run as one batch on the same connection, so the trailing SELECT returns
        /// the id generated by this INSERT; each parameter binds to the like-named property of the
        /// object passed in.
        /// </summary>
        private const string InsertQuery = @"
        INSERT INTO employee_recognition 
            (description, path, created_on, created_by, 
             modified_on, modified_by, organisation_id, status)
        VALUES 
            (@Description, @Path, @CreatedOn, @CreatedBy, 
             @ModifiedOn, @ModifiedBy, @OrganisationId, @Status);
        SELECT LAST_INSERT_ID();";

        /// <summary>
        /// LEFT JOINs keep recognitions whose creator or modifier has no users row; MySQL's CONCAT
        /// yields NULL if any argument is NULL, so the name columns come back null in that case.
        /// </summary>
        private const string SelectQuery = @"
        SELECT 
            er.id AS Id,
            er.description AS Description,
            er.path AS Path,
            er.created_on AS CreatedOn,
            er.created_by AS CreatedBy,
            CONCAT(cu.first_name, ' ', cu.last_name) 
                AS CreatedByName,
            er.modified_on AS ModifiedOn,
            er.modified_by AS ModifiedBy,
            CONCAT(mu.first_name, ' ', mu.last_name) 
                AS ModifiedByName,
            er.organisation_id AS OrganisationId
        FROM employee_recognition er
        LEFT JOIN users cu ON er.created_by = cu.id
        LEFT JOIN users mu ON er.modified_by = mu.id
        WHERE er.organisation_id = @OrgId
            AND er.status = @Status
        ORDER BY er.created_on DESC";

        /// <summary>
        /// The row must match id, organisation and the Status carried on the passed object, so a
        /// record from another organisation or with a different stored status is left unchanged;
        /// created_on and created_by are never rewritten.
        /// </summary>
        private const string UpdateQuery = @"
        UPDATE employee_recognition 
        SET 
            description = @Description,
            path = @Path,
            modified_on = @ModifiedOn,
            modified_by = @ModifiedBy
        WHERE id = @Id 
            AND organisation_id = @OrganisationId
            AND status = @Status";

        private const string SoftDeleteQuery = @"
        UPDATE employee_recognition 
        SET 
            status = @DeletedStatus,
            modified_on = @ModifiedOn,
            modified_by = @ModifiedBy
        WHERE organisation_id = @OrgId
            AND status = @ActiveStatus
            AND id NOT IN @RequestedIds";

        /// <summary>
        /// Unlike SelectQuery this reads only the table itself, without creator or modifier names,
        /// and it returns the status column.
        /// </summary>
        private const string SelectByIdQuery = @"
        SELECT 
            id AS Id,
            description AS Description,
            path AS Path,
            created_on AS CreatedOn,
            created_by AS CreatedBy,
            modified_on AS ModifiedOn,
            modified_by AS ModifiedBy,
            organisation_id AS OrganisationId,
            status AS Status
        FROM employee_recognition
        WHERE id = @Id 
            AND organisation_id = @OrgId
            AND status = @Status";

        #endregion

        #region Constructors

        public EmployeeRecognitionRepo(MySqlConnection conn) : base(conn)
        {
        }

        public EmployeeRecognitionRepo(string connectionString) : base(connectionString)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Mutates the passed object's timestamps and modifier before the write, then returns the
        /// new row id.
        /// </summary>
        public async Task<int> InsertEmployeeRecognition(EmployeeRecognitionDbo recognition)
        {
            bool isOpened = false;
            try
            {
                // Set timestamps
                SetTimestamps(recognition);

                isOpened = OpenConnection();
                // ExecuteScalarAsync takes the first column of the first row, which here is the
                // LAST_INSERT_ID result.
                return await _conn.ExecuteScalarAsync<int>(InsertQuery, recognition)
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<EmployeeRecognitionResponseDto>> GetEmployeeRecognitions(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<EmployeeRecognitionResponseDto>(SelectQuery,
                    new { OrgId = orgId, Status = RecordStatus.Active }).ConfigureAwait(false))
                    .ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<bool> UpdateEmployeeRecognition(EmployeeRecognitionDbo recognition)
        {
            bool isOpened = false;
            try
            {
                // Only the modification time is refreshed; ModifiedBy must already be set by the
                // caller because the query writes it as given.
                recognition.ModifiedOn = DateTime.UtcNow;

                isOpened = OpenConnection();
                var affectedRows = await _conn.ExecuteAsync(UpdateQuery, recognition)
                    .ConfigureAwait(false);
                
                // False means no row matched the id, organisation and status conditions.
                return affectedRows > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<EmployeeRecognitionDbo> GetEmployeeRecognitionById(
            int id, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Yields null when no active row has this id within the organisation.
                return await _conn.QueryFirstOrDefaultAsync<EmployeeRecognitionDbo>(
                    SelectByIdQuery, 
                    new 
                    { 
                        Id = id, 
                        OrgId = orgId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// CreatedBy must be set beforehand, since it is copied into ModifiedBy; creation and
        /// modification times start identical.
        /// </summary>
        private static void SetTimestamps(EmployeeRecognitionDbo recognition)
        {
            recognition.CreatedOn = DateTime.UtcNow;
            recognition.ModifiedOn = recognition.CreatedOn;
            recognition.ModifiedBy = recognition.CreatedBy;
        }

        /// <summary>
        /// Soft delete employee recognition records that are not in the provided list of IDs
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="requestedIds">List of IDs to preserve (not delete)</param>
        /// <param name="modifiedBy">User ID performing the operation</param>
        /// <returns>Number of records affected</returns>
        public async Task<int> SoftDeleteMissingRecords(int orgId, 
            List<int> requestedIds, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                // The connection opens before the list check, so the finally block still receives
                // the flag if anything after it throws.
                isOpened = OpenConnection();

                // If no IDs provided, pass a dummy value to avoid 
                // empty IN clause error
                if (requestedIds == null || !requestedIds.Any())
                {
                    // A null or empty list is replaced by {-1}, so every active row of the
                    // organisation whose id is not -1 is soft deleted rather than none.
                    requestedIds = new List<int> { -1 };
                }

                // Statuses are cast to int so the parameters bind as numbers; one UTC timestamp
                // and the caller's id are applied to every affected row, and the count of affected
                // rows is returned.
                return await _conn.ExecuteAsync(SoftDeleteQuery, new
                {
                    OrgId = orgId,
                    RequestedIds = requestedIds,
                    DeletedStatus = (int)RecordStatus.Inactive,
                    ActiveStatus = (int)RecordStatus.Active,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion
    }
}
