/*
 * Stores and reads bulk export request rows through Dapper, running every statement inside the
 * base class's ExecuteQueryAsync wrapper on the connection it supplies. A request is inserted with
 * no batch id or file path. Separate updates later attach a batch id and then mark the row
 * Processed with a file path, or Failed. Lookups go by row id or by batch id. The paged list
 * builds a count query and a data query that share one WHERE clause and one parameter set. The
 * sort column and direction are the only values spliced into SQL text, and both are picked from
 * fixed lists.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class BulkExportRepo : BaseRepo
    {
        public BulkExportRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Returns the new row id, read by the trailing SELECT LAST_INSERT_ID() on the same
        /// connection as the INSERT. task_engine_batch_id and file_path are always written as NULL,
        /// and both timestamps are set to the current UTC time whatever the request carries. Status
        /// is stored as its integer value.
        /// </summary>
        public async Task<int> InsertBulkExportRequestAsync(BulkExportRequestDbo request)
        {
            return await ExecuteQueryAsync(async connection =>
            {
                return await connection.ExecuteScalarAsync<int>(
                    @"
                INSERT INTO bulk_export_requests
                    (org_id, module_id, filters_json, requested_by, status,
                     task_engine_batch_id, file_path, created_by, created_on, modified_by, modified_on)
                VALUES
                    (@OrgId, @ModuleId, @FiltersJson, @RequestedBy, @Status,
                     NULL, NULL, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn);
                SELECT LAST_INSERT_ID();
            ", new
                    {
                        OrgId = request.OrgId,
                        ModuleId = request.ModuleId,
                        FiltersJson = request.FiltersJson,
                        RequestedBy = request.RequestedBy,
                        Status = (int)request.Status,
                        CreatedBy = request.CreatedBy,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = request.ModifiedBy,
                        ModifiedOn = DateTime.UtcNow
                    })
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the request with its module name filled in, or null when no row matches.
        /// </summary>
        public async Task<BulkExportRequestDbo> GetBulkExportByIdAsync(int id)
        {
            return await ExecuteQueryAsync<BulkExportRequestDbo>(async (connection) =>
            {
                // Inner join to mimeto_modules: a request whose module row is missing returns null,
                // the same as an unknown id.
                return await connection
                .QueryFirstOrDefaultAsync<BulkExportRequestDbo>(
                    @"
                SELECT
                    ber.id              AS Id,
                    ber.org_id          AS OrgId,
                    ber.module_id       AS ModuleId,
                    am.name             AS ModuleName,
                    ber.filters_json    AS FiltersJson,
                    ber.requested_by    AS RequestedBy,
                    ber.status          AS Status,
                    ber.task_engine_batch_id AS TaskEngineBatchId,
                    ber.file_path       AS FilePath,
                    ber.created_on      AS CreatedOn,
                    ber.modified_on     AS ModifiedOn
                FROM bulk_export_requests ber
                JOIN mimeto_modules am ON am.id = ber.module_id
                WHERE ber.id = @Id;
            ",
                 new { Id = id })
                 .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Finds the request tied to a task engine batch. There is no module join here, so
        /// ModuleName stays unset. If several rows share the batch id, only the first is returned,
        /// and with no ORDER BY that choice is arbitrary. A null batchId never matches, because
        /// SQL's = NULL is never true.
        /// </summary>
        public async Task<BulkExportRequestDbo> GetBulkExportByBatchIdAsync(string batchId)
        {
            return await ExecuteQueryAsync(async (connection) =>
            {
                return await connection
                .QueryFirstOrDefaultAsync<BulkExportRequestDbo>(
                    @"
                SELECT
                    id              AS Id,
                    org_id          AS OrgId,
                    module_id       AS ModuleId,
                    filters_json    AS FiltersJson,
                    requested_by    AS RequestedBy,
                    status          AS Status,
                    task_engine_batch_id AS TaskEngineBatchId,
                    file_path       AS FilePath,
                    created_on      AS CreatedOn,
                    modified_on     AS ModifiedOn
                FROM bulk_export_requests
                WHERE task_engine_batch_id = @BatchId;
            ",
                 new { BatchId = batchId })
                 .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Attaches the batch id and bumps modified_on while leaving status untouched. The
        /// affected-row count is not checked, so an unknown id completes without error.
        /// </summary>
        public async Task UpdateBulkExportBatchIdAsync(int id, string batchId)
        {
            await ExecuteQueryAsync(async (connection) =>
            {
                await connection.ExecuteAsync(
                    @"
                UPDATE bulk_export_requests
                SET task_engine_batch_id = @BatchId,
                    modified_on = @ModifiedOn
                WHERE id = @Id;
            ",
                    new { Id = id, BatchId = batchId, ModifiedOn = DateTime.UtcNow }
                ).ConfigureAwait(false);

                // The true is discarded; the update itself is the only effect.
                return true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets status to Processed and records where the export file was written. An unknown id
        /// updates nothing and raises no error.
        /// </summary>
        public async Task UpdateBulkExportCompletedAsync(
            int id,
            string filePath)
        {
            await ExecuteQueryAsync(async (connection) =>
            {
                await connection.ExecuteAsync(
                    @"
                UPDATE bulk_export_requests
                SET status = @Status,
                    file_path = @FilePath,
                    modified_on = @ModifiedOn
                WHERE id = @Id;
            ",
                    new
                    {
                        Id = id,
                        Status = (int)BulkExportStatus.Processed,
                        FilePath = filePath,
                        ModifiedOn = DateTime.UtcNow
                    }
                ).ConfigureAwait(false);

                return true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets status to Failed while leaving file_path as it was.
        /// </summary>
        public async Task UpdateBulkExportFailedAsync(int id)
        {
            await ExecuteQueryAsync(async (connection) =>
            {
                await connection.ExecuteAsync(
                    @"
                UPDATE bulk_export_requests
                SET status = @Status,
                    modified_on = @ModifiedOn
                WHERE id = @Id;
            ",
                    new
                    {
                        Id = id,
                        Status = (int)BulkExportStatus.Failed,
                        ModifiedOn = DateTime.UtcNow
                    }
                ).ConfigureAwait(false);

                return true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns one page of requests for the org plus the total number of matching rows. The
        /// count query shares the WHERE clause with the data query but has no LIMIT, so TotalCount
        /// spans all pages. The two queries run as separate statements on one connection.
        /// </summary>
        public async Task<BulkExportListResult> GetBulkExportListAsync(int orgId, BulkExportListRequestDto request, int pageLimit, int offset)
        {
            // Both sort values come from whitelists, so user input never reaches the SQL text
            // directly; every other filter value travels as a parameter.
            string sortColumn = GetSortColumn(request);
            string sortOrder = GetSortOrder(request);

            string countQuery = BuildBulkExportCountQuery(request);
            string dataQuery = BuildBulkExportDataQuery(request, sortColumn, sortOrder);

            var parameters = BuildBulkExportQueryParameters(orgId, request, pageLimit, offset);

            return await ExecuteQueryAsync(async (connection) =>
            {
                int totalCount = await connection.ExecuteScalarAsync<int>(countQuery, parameters)
                    .ConfigureAwait(false);

                var items = await connection.QueryAsync<BulkExportRequestDbo>(dataQuery, parameters)
                    .ConfigureAwait(false);

                return new BulkExportListResult
                {
                    Items = items.ToList(),
                    TotalCount = totalCount
                };
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps only the first SortingColumn entry, trimmed and lower-cased, to a real column. For
        /// example, " ModuleName " becomes "modulename", which maps to am.name. A null list, an
        /// empty entry or an unknown name falls back to ber.created_on.
        /// </summary>
        private static string GetSortColumn(BulkExportListRequestDto request)
        {
            var column = (request.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant();

            switch (column)
            {
                case "modulename":
                case "module":
                    return "am.name";

                case "requestedby":
                case "requestedbyfirstname":
                    return "u.first_name";

                case "status":
                    return "ber.status";

                case "createdon":
                    return "ber.created_on";

                case "modifiedon":
                    return "ber.modified_on";

                default:
                    // Default: most recently submitted first
                    return "ber.created_on";
            }
        }

        /// <summary>
        /// Only a first entry equal to "asc", ignoring case, gives ascending order. A null or empty
        /// list, "ascending", or any other value gives DESC, so the default listing is newest
        /// first.
        /// </summary>
        private static string GetSortOrder(BulkExportListRequestDto request)
        {
            var sortOrder = request.SortingOrder;

            if (sortOrder == null || !sortOrder.Any() || !string.Equals(sortOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase))
            {
                return "DESC";
            }

            return "ASC";
        }

        /// <summary>
        /// Uses the same joins as the data query so the WHERE clause's references to am and u
        /// resolve. The inner join to mimeto_modules drops requests with no module row from both
        /// the count and the page, which keeps the two consistent.
        /// </summary>
        private static string BuildBulkExportCountQuery(BulkExportListRequestDto request)
        {
            var sb = new StringBuilder();

            sb.Append(@"
                SELECT COUNT(*)
                FROM bulk_export_requests ber
                JOIN mimeto_modules am ON am.id = ber.module_id
                LEFT JOIN users u   ON u.id  = ber.requested_by
            ");

            AppendBulkExportWhereClause(sb, request);

            sb.Append(";");

            return sb.ToString();
        }

        private static string BuildBulkExportDataQuery(BulkExportListRequestDto request, string sortColumn, string sortOrder)
        {
            var sb = new StringBuilder();

            sb.Append(@"
                SELECT
                    ber.id                   AS Id,
                    ber.org_id               AS OrgId,
                    ber.module_id            AS ModuleId,
                    am.name                  AS ModuleName,
                    ber.filters_json         AS FiltersJson,
                    ber.requested_by         AS RequestedBy,
                    u.first_name             AS RequestedByFirstName,
                    u.last_name              AS RequestedByLastName,
                    u.email                  AS RequestedByEmail,
                    ber.status               AS Status,
                    ber.task_engine_batch_id AS TaskEngineBatchId,
                    ber.file_path            AS FilePath,
                    ber.created_on           AS CreatedOn,
                    ber.modified_on          AS ModifiedOn
                FROM bulk_export_requests ber
                JOIN mimeto_modules am ON am.id = ber.module_id
                LEFT JOIN users u   ON u.id  = ber.requested_by
            ");

            AppendBulkExportWhereClause(sb, request);

            // sortColumn and sortOrder are always whitelist outputs, which is what makes this
            // interpolation acceptable.
            sb.Append($" ORDER BY {sortColumn} {sortOrder}");
            // Paging is done by parameters. For example, a pageLimit of 20 with an offset of 40
            // returns rows 41 to 60 of the sorted set.
            sb.Append(" LIMIT @PageLimit OFFSET @Offset;");

            return sb.ToString();
        }

        /// <summary>
        /// Each optional filter is appended only when its value is present. This must stay in step
        /// with BuildBulkExportQueryParameters, which adds the matching parameter under the same
        /// condition.
        /// </summary>
        private static void AppendBulkExportWhereClause(StringBuilder query, BulkExportListRequestDto request)
        {
            // org scoping always
            query.Append(" WHERE ber.org_id = @OrgId");

            if (request.ModuleId.HasValue)
            {
                query.Append(" AND ber.module_id = @ModuleId");
            }

            if (request.Status.HasValue)
            {
                query.Append(" AND ber.status = @Status");
            }

            // DATE() drops the time part, so a request created late on the ToDate day still passes
            // the upper bound.
            if (!string.IsNullOrWhiteSpace(request.FromDate))
            {
                query.Append(" AND DATE(ber.created_on) >= @FromDate");
            }

            if (!string.IsNullOrWhiteSpace(request.ToDate))
            {
                query.Append(" AND DATE(ber.created_on) <= @ToDate");
            }

            // Matches the term against the module name, the requester's "first last" name, their
            // email, or the creation date formatted as day-abbreviated month-year. With the LEFT
            // JOIN, a missing user gives NULL for the name and email checks, so such rows can
            // match only on module name or date.
            if (!string.IsNullOrWhiteSpace(request.SearchTerm))
            {
                query.Append(@"
                    AND (
                        am.name LIKE @SearchTerm
                        OR CONCAT(u.first_name, ' ', u.last_name) LIKE @SearchTerm
                        OR u.email LIKE @SearchTerm
                        OR DATE_FORMAT(ber.created_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }
        }

        /// <summary>
        /// Supplies every parameter the two queries may reference. OrgId, PageLimit and Offset are
        /// always added; the count query does not use the paging values.
        /// </summary>
        private static DynamicParameters BuildBulkExportQueryParameters(int orgId, BulkExportListRequestDto request, int pageLimit, int offset)
        {
            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("Offset", offset);

            if (request.ModuleId.HasValue)
            {
                parameters.Add("ModuleId", request.ModuleId.Value);
            }

            if (request.Status.HasValue)
            {
                // Cast to int to match how the insert stores status.
                parameters.Add("Status", (int)request.Status.Value);
            }

            // Both dates are added even when blank, as null. The WHERE clause references them only
            // when they are non-blank, so the null is never compared.
            parameters.Add("FromDate", string.IsNullOrWhiteSpace(request.FromDate) ? (object)null : request.FromDate);
            parameters.Add("ToDate", string.IsNullOrWhiteSpace(request.ToDate) ? (object)null : request.ToDate);

            if (!string.IsNullOrWhiteSpace(request.SearchTerm))
            {
                // Trims the term and wraps it in % for a contains match, so " smith " becomes
                // "%smith%". A % or _ typed by the user keeps its LIKE wildcard meaning.
                parameters.Add("SearchTerm", "%" + request.SearchTerm.Trim() + "%");
            }

            return parameters;
        }
    }
}
