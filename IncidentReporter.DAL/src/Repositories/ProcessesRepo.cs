/*
 * Lists, fetches, inserts, renames and soft-deletes rows of the MySQL process_lists table for one
 * organisation at a time, using Dapper over the connection kept by BaseRepo. Each method builds
 * its SQL and sets isOpened from OpenConnection just before running the query, then calls
 * CloseConnection in a finally block with that flag. Deleting only flips status to the inactive
 * value, and most reads and updates filter on status, so deleted processes drop out of them.
 * Default processes are inserted behind a NOT EXISTS guard, so repeated calls do not add a second
 * active Default for the same organisation.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// _conn, OpenConnection and CloseConnection used throughout come from BaseRepo.
    /// </summary>
    public class ProcessesRepo : BaseRepo
    {
        public ProcessesRepo(MySqlConnection conn) : base(conn)
        {
        }

        public ProcessesRepo(string connectionString) : base(connectionString)
        {
        }


        /// <summary>
        /// Builds one SELECT over the active processes of orgId, adds an optional date range,
        /// search and sort, and pages it when PageNumber or PageLimit is positive. Paged calls
        /// return one page plus the total match count. Unpaged calls return every match and report
        /// the list length as the total.
        /// </summary>
        public async Task<GetAllProcessesDTO> GetAllProcessesAsync(int orgId, ProcessFilter filter)
        {
            // Starts false so that an exception thrown before OpenConnection runs passes false to
            // CloseConnection.
            bool isOpened = false;
            try
            {
                var result = new GetAllProcessesDTO()
                {
                    Processes = new List<ProcessListDBO>(),
                    TotalRecordCount = 0
                };

                StringBuilder sb = new StringBuilder();

                // SQL headers
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // SQL_CALC_FOUND_ROWS makes MySQL keep the number of rows that would match
                    // without LIMIT, which the trailing SELECT FOUND_ROWS() reads back. It is only
                    // added when a LIMIT will be appended.
                    sb.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    sb.Append("SELECT ");
                }



                // Common SQL body
                sb.Append(@"
                                id AS Id,
                                process_name AS ProcessName,
                                organisation_id AS OrganisationId,
                                created_on AS CreatedOn,
                                created_by AS CreatedBy,
                                modified_on AS ModifiedOn,
                                modified_by AS ModifiedBy,
                                status AS Status
                            FROM process_lists
                            WHERE organisation_id = @OrgId
                            AND status = @Status");

                // Optional filters
                if (filter.FromDate != null && filter.FromDate.HasValue)
                {
                    // The range is applied only when both bounds have values; a lone FromDate or
                    // ToDate is ignored. BETWEEN includes both ends.
                    if (filter.ToDate != null && filter.ToDate.HasValue)
                    {
                        sb.Append(" AND created_on BETWEEN @FromDate AND @ToDate ");
                    }
                }

                // A null, empty or whitespace-only term adds no condition.
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    // The parentheses keep the three OR branches together; without them a name
                    // match would bypass the organisation and status conditions.
                    sb.Append(" AND (");
                    sb.Append(" process_name LIKE CONCAT('%', @SearchTerm, '%')");
                    // Dates are rendered as two-digit day, short month name and four-digit year
                    // before the substring match, so a user can search by part of a displayed date
                    // as well as by name.
                    sb.Append(" OR DATE_FORMAT(created_on, '%d-%b-%Y') LIKE CONCAT('%', @SearchTerm, '%')");
                    sb.Append(" OR DATE_FORMAT(modified_on, '%d-%b-%Y') LIKE CONCAT('%', @SearchTerm, '%')");
                    sb.Append(")");
                }

                // Sorting
                var sortClauses = new List<string>();
                // Columns and directions are paired by index. Example: SortingColumn
                // ["ProcessName", "Foo"] with SortingOrder ["desc", "x"] yields only "process_name
                // DESC", because "Foo" maps to an empty name and is dropped.
                if (filter.SortingColumn != null && filter.SortingOrder != null && filter.SortingOrder.Count > 0)
                {
                    for (int i = 0; i < filter.SortingOrder.Count; i++)
                    {
                        // Only names mapped by ReturnProcessDBColumnName ever reach the SQL text,
                        // since ORDER BY columns cannot be bound as parameters.
                        string dbColumn = ReturnProcessDBColumnName(filter.SortingColumn[i]);
                        string order = filter.SortingOrder[i].ToUpper();
                        // Any direction other than ASC or DESC, in any letter case, becomes ASC,
                        // which keeps raw input out of the SQL.
                        if (order != "ASC" && order != "DESC") order = "ASC";

                        if (!string.IsNullOrWhiteSpace(dbColumn))
                            sortClauses.Add($"{dbColumn} {order}");
                    }
                }

                if (sortClauses.Count > 0)
                {
                    sb.Append(" ORDER BY " + string.Join(", ", sortClauses));
                }
                else
                {
                    // With no usable sort column, the newest processes come first.
                    sb.Append(" ORDER BY created_on DESC");
                }

                // Pagination
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // Both LIMIT values are bound parameters; MySQL reads the first as the number
                    // of rows to skip and the second as the maximum number of rows returned. The
                    // semicolon splits the batch into two result sets.
                    sb.Append(" LIMIT @PageNumber, @PageLimit;");
                    sb.Append(" SELECT FOUND_ROWS();");
                }

                // Dapper binds these properties by name to the @ placeholders; Status always pins
                // the query to active rows.
                var parameters = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active,
                    PageNumber = filter.PageNumber,
                    PageLimit = filter.PageLimit,
                    FromDate = filter.FromDate,
                    ToDate = filter.ToDate,
                    SearchTerm = filter.SearchTerm
                };

                isOpened = OpenConnection();

                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // Results must be read in statement order: the page of records first, then the
                    // single FOUND_ROWS value. Single throws if that second set does not hold
                    // exactly one row.
                    var multi = await _conn.QueryMultipleAsync(sb.ToString(), parameters);
                    var records = multi.Read<ProcessListDBO>().ToList();
                    result.Processes = records;
                    result.TotalRecordCount = multi.Read<int>().Single();
                }
                else
                {
                    // No count statement is sent here, so the total is simply the number of rows
                    // returned.
                    var records = _conn.Query<ProcessListDBO>(sb.ToString(), parameters).ToList();
                    result.Processes = records;
                    result.TotalRecordCount = result.Processes.Count;
                }


                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Returns null when no row with that id belongs to orgId with status 1. Any failure is
        /// rethrown wrapped, with the original kept as InnerException.
        /// </summary>
        public async Task<ProcessListDBO> GetProcessAsync(int orgId, int processId)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                SELECT 
                    id AS Id,
                    process_name AS ProcessName,
                    organisation_id AS OrganisationId,
                    created_on AS CreatedOn,
                    created_by AS CreatedBy,
                    modified_on AS ModifiedOn,
                    modified_by AS ModifiedBy,
                    status AS Status
                FROM process_lists
                WHERE id = @ProcessId
                  AND organisation_id = @OrgId
                  AND status = 1";

                var parameters = new { OrgId = orgId, ProcessId = processId };
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<ProcessListDBO>(sql, parameters);
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching process by ID.", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// All values, including OrganisationId and the audit fields, are bound by name from
        /// request's properties. LAST_INSERT_ID reports the id generated on this same connection by
        /// the INSERT.
        /// </summary>
        public async Task<int> CreateProcessAsync(int orgId, ProcessListDBO request)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                INSERT INTO process_lists
                    (process_name, organisation_id, created_on, created_by, modified_on, modified_by, status)
                VALUES
                    (@ProcessName, @OrganisationId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();
                // ExecuteScalarAsync returns the first column of the first row; the INSERT
                // produces no rows, so that value comes from the SELECT.
                return await _conn.ExecuteScalarAsync<int>(sql, request);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Changes only the name and modification fields. An id that is inactive or belongs to
        /// another organisation matches no row and nothing is changed, since the affected-row count
        /// is not checked.
        /// </summary>
        public async Task UpdateProcessAsync(int orgId, ProcessListDBO request)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                UPDATE process_lists
                SET 
                    process_name = @ProcessName,
                    modified_on = @ModifiedOn,
                    modified_by = @ModifiedBy
                WHERE id = @ProcessId
                  AND organisation_id = @OrgId
                  AND status = @Status";

                isOpened = OpenConnection();

                var parameters = new
                {
                    ProcessId = request.Id,
                    OrgId = orgId,
                    ProcessName = request.ProcessName,
                    ModifiedOn = request.ModifiedOn,
                    ModifiedBy = request.ModifiedBy,
                    Status = RecordStatus.Active
                };

                await _conn.ExecuteAsync(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft delete: sets status to the inactive value and stamps the UTC time and userId. A row
        /// that is already inactive does not match and is left untouched.
        /// </summary>
        public async Task DeleteProcessAsync(int orgId, int processId, int userId)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                UPDATE process_lists
                SET 
                    status = @InactiveStatus,
                    modified_on = @ModifiedOn,
                    modified_by = @ModifiedBy
                WHERE id = @ProcessId
                  AND organisation_id = @OrgId
                  AND status = @Status";

                isOpened = OpenConnection();

                var parameters = new
                {
                    ProcessId = processId,
                    OrgId = orgId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = userId,
                    Status = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                };

                await _conn.ExecuteAsync(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true when another active process in the organisation has the same name, compared
        /// case-insensitively through LOWER on both sides. Pass excludeId when renaming, so the row
        /// being edited does not count against itself: renaming process 7 to "Audit" with excludeId
        /// 7 counts only other active "audit" rows.
        /// </summary>
        public async Task<bool> CheckDuplicateProcessAsync(
      int orgId,
      string processName,
      int? excludeId = null)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                SELECT COUNT(*) 
                FROM process_lists
                WHERE organisation_id = @OrgId
                    AND LOWER(process_name) = LOWER(@ProcessName)
                    AND status = @Status";

                // The id filter is appended only when a value is given; otherwise ExcludeId is
                // still sent as null but is not referenced in the SQL.
                if (excludeId.HasValue)
                    sql += " AND id != @ExcludeId";

                isOpened = OpenConnection();

                var parameters = new
                {
                    OrgId = orgId,
                    ProcessName = processName,
                    ExcludeId = excludeId,
                    Status = RecordStatus.Active
                };

                var count = await _conn.ExecuteScalarAsync<int>(sql, parameters);
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// The SELECT ... WHERE NOT EXISTS yields one row or none, so this returns 1 when a Default
        /// was inserted and 0 when an active Default (any letter case) already exists. Modification
        /// fields start as NULL.
        /// </summary>
        public int CreateDefaultProcess(int orgId, int createdBy)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                    INSERT INTO process_lists
                        (process_name, organisation_id, created_on, created_by, 
                         modified_on, modified_by, status)
                    SELECT
                        @ProcessName,
                        @OrgId,
                        @CreatedOn,
                        @CreatedBy,
                        NULL,
                        NULL,
                        @Status
                    WHERE NOT EXISTS (
                        SELECT 1
                        FROM process_lists
                        WHERE organisation_id = @OrgId
                          AND LOWER(process_name) = LOWER(@ProcessName)
                          AND status = @Status
                    );";

                var parameters = new
                {
                    ProcessName = "Default",
                    OrgId = orgId,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = createdBy,
                    Status = 1
                };

                isOpened = OpenConnection();
                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Null or empty input returns 0 without touching the database.
        /// </summary>
        public int CreateDefaultProcesses(List<int> orgIds, int createdBy)
        {
            if(orgIds == null || orgIds.Any() == false)
            {
                return 0;
            }


            bool isOpened = false;
            try
            {

                // Select is deferred, so each CreatedOn is taken when Dapper enumerates the list
                // during Execute.
                var orgList = orgIds.Select(orgId => new
                {
                    ProcessName = "Default",
                    OrgId = orgId,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = createdBy,
                    Status = 1
                });
                var sql = @"
                    INSERT INTO process_lists
                        (process_name, organisation_id, created_on, created_by, 
                         modified_on, modified_by, status)
                    SELECT
                        @ProcessName,
                        @OrgId,
                        @CreatedOn,
                        @CreatedBy,
                        NULL,
                        NULL,
                        @Status
                    WHERE NOT EXISTS (
                        SELECT 1
                        FROM process_lists
                        WHERE organisation_id = @OrgId
                          AND LOWER(process_name) = LOWER(@ProcessName)
                          AND status = @Status
                    );";

                isOpened = OpenConnection();
                // Given a sequence, Dapper runs the statement once per element and returns the sum
                // of affected rows. Example: orgIds [3, 5, 5] where org 3 already has a Default
                // gives 0 + 1 + 0 = 1, because the second run for org 5 sees the row the first run
                // inserted.
                return _conn.Execute(sql, orgList);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns the subset of processIds that are active processes of orgId, dropping ids from
        /// other organisations or deleted ones. Example: [4, 9, 4] where 9 belongs to another
        /// organisation returns [4], since IN matches each row once. Null or empty input returns an
        /// empty list without querying.
        /// </summary>
        public List<int> GetProcessIdsByOrgAndProcessIds(int orgId, List<int> processIds)
        {
            if(processIds == null || processIds.Count() == 0)
            {
                return new List<int>();
            }

            bool isOpened = false;
            try
            {
                var sql = @"
                    SELECT id
                    FROM process_lists
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND id IN @ProcessIds;";

                var parameters = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,           // Active status
                    ProcessIds = processIds // Dapper will convert list to IN (...)
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Maps sortable property names to column names by exact, case-sensitive match. Any other
        /// input returns an empty string, which GetAllProcessesAsync treats as "skip this sort
        /// entry".
        /// </summary>
        private string ReturnProcessDBColumnName(string sortColumn)
        {
            switch (sortColumn)
            {
                case "ProcessName":
                    return "process_name";
                case "CreatedOn":
                    return "created_on";
                case "ModifiedOn":
                    return "modified_on";
                default:
                    return string.Empty;
            }
        }


    }
}
