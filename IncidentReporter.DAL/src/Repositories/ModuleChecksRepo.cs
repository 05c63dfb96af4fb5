/*
 * Fetches the stored checks text for many records of one module in a single query, across twelve
 * module check tables. ModuleChecksTable pairs a table name with its record-id column and builds
 * the SELECT once. Its constructor is private, so only its static instances exist.
 * GetChecksByRecordIdsAsync deduplicates the ids, runs that prebuilt query with the organisation,
 * the ids and the active status, and folds the rows into a dictionary keyed by record id.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed class ModuleChecksTable
    {
        /// <summary>
        /// Table and column names are put into the SQL text, not bound as parameters. Aliasing the
        /// id column as RecordId and checks as Checks lets the repo read rows from every table the
        /// same way.
        /// </summary>
        private ModuleChecksTable(string table, string recordIdColumn)
        {
            Table = table;
            RecordIdColumn = recordIdColumn;
            Query = $"SELECT {recordIdColumn} AS RecordId, checks AS Checks " +
                    $"FROM {table} WHERE organisation_id = @OrgId AND {recordIdColumn} IN @RecordIds AND status = @Status ORDER BY id;";
        }

        public string Table { get; }
        public string RecordIdColumn { get; }
        public string Query { get; }

        public static readonly ModuleChecksTable AuditV2 =
            new ModuleChecksTable("audit_checks_v2", "audit_id");

        public static readonly ModuleChecksTable EnvironmentManagementV2 =
            new ModuleChecksTable("environment_management_checks_v2", "environment_management_id");

        public static readonly ModuleChecksTable HealthV2 =
            new ModuleChecksTable("health_checks_v2", "health_v2_id");

        public static readonly ModuleChecksTable HiraV2 =
            new ModuleChecksTable("hira_checks_v2", "hira_id");

        public static readonly ModuleChecksTable InspectionV2 =
            new ModuleChecksTable("inspection_checks_v2", "inspection_id");

        public static readonly ModuleChecksTable MocV2 =
            new ModuleChecksTable("moc_v2_checks", "moc_id");

        public static readonly ModuleChecksTable PmcV2 =
            new ModuleChecksTable("pmc_checks_v2", "pmc_id");

        public static readonly ModuleChecksTable QualityManagementV2 =
            new ModuleChecksTable("quality_management_checks_v2", "quality_management_id");

        public static readonly ModuleChecksTable ReportsV2 =
            new ModuleChecksTable("report_checks_v2", "reports_v2_id");

        public static readonly ModuleChecksTable SafetyKaizenV2 =
            new ModuleChecksTable("safety_kaizen_v2_checks", "safety_kaizen_v2_id");

        public static readonly ModuleChecksTable WorkPermitV2 =
            new ModuleChecksTable("work_permit_checks_v2", "work_permit_id");

        public static readonly ModuleChecksTable ActionTrackers =
            new ModuleChecksTable("action_tracker_checks", "action_tracker_id");
    }

    public class ModuleChecksRepo : BaseRepo
    {
        private const int CommandTimeoutSeconds = 180;

        public ModuleChecksRepo(string connectionString) : base(connectionString)
        {
        }

        public async Task<Dictionary<int, string>> GetChecksByRecordIdsAsync(
            int orgId,
            ModuleChecksTable table,
            IEnumerable<int> recordIds)
        {
            var result = new Dictionary<int, string>();
            // Null ids count as empty. Distinct drops repeats, so [7, 7, 3] is sent as [7, 3].
            var uniqueRecordIds = (recordIds ?? Enumerable.Empty<int>()).Distinct().ToList();

            // A null table or an empty id list returns an empty dictionary without opening a
            // connection.
            if (table == null || uniqueRecordIds.Count == 0)
                return result;

            bool isOpened = false;

            try
            {
                // isOpened stays false if OpenConnection throws. Whatever it returns is handed to
                // CloseConnection in finally, which runs after success and after a failed query.
                isOpened = OpenConnection();

                var rows = await _conn.QueryAsync(
                    table.Query,
                    new
                    {
                        OrgId = orgId,
                        RecordIds = uniqueRecordIds,
                        Status = RecordStatus.Active
                    },
                    commandTimeout: CommandTimeoutSeconds).ConfigureAwait(false);

                // Rows arrive ordered by id, so when a record has several active rows, each later
                // row overwrites the earlier one and the highest id wins. Records with no active
                // row are absent from the dictionary.
                foreach (var row in rows)
                    result[(int)row.RecordId] = (string)row.Checks;

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
