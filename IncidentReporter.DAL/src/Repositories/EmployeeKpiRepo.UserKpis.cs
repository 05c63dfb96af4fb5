/*
 * Reads the active KPI lines set under one KPI master of an organisation, and writes expected
 * numbers and periods onto users' active KPI rows in one batch. Each method opens the shared
 * connection through OpenConnectionAsync and hands the returned flag to CloseConnectionAsync in a
 * finally block, so the close step runs even when the query throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>Users' KPI targets (user_kpi_master_config, user_kpis) as the user flows set them.</summary>
    public partial class EmployeeKpiRepo
    {
        /// <summary>The active KPI lines of the organisation's KPI master.</summary>
        public async Task<List<UserKpiMasterConfigDBO>> GetUserKpiMasterConfigs(int orgId, int kpiMasterId)
        {
            // Starts false so that, if opening throws, the finally block still passes a defined
            // flag to CloseConnectionAsync.
            bool openConn = false;
            try
            {
                // COALESCE turns a missing expected_number into 0, so callers never get null
                // there; status = 1 keeps only active lines.
                const string sql = @"SELECT id AS Id, organisation_id AS OrganisationId, user_kpi_master_id AS UserKpiMasterId, COALESCE(expected_number, 0) AS ExpectedNumber,
                                            user_kpi_master_lookup_id AS UserKpiMasterLookupId, unit AS Unit
                                     FROM user_kpi_master_config
                                     WHERE organisation_id = @OrgId AND user_kpi_master_id = @KpiMasterId AND status = 1";
                openConn = await OpenConnectionAsync().ConfigureAwait(false);
                return (await _conn.QueryAsync<UserKpiMasterConfigDBO>(sql, new { OrgId = orgId, KpiMasterId = kpiMasterId }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                await CloseConnectionAsync(openConn).ConfigureAwait(false);
            }
        }

        /// <summary>Sets the expected numbers and period of the users' active KPI rows of each KPI line.</summary>
        public async Task<int> UpdateUserKpisAsync(List<UserKpiDBO> kpis)
        {
            // Null or empty input returns 0 without touching the connection.
            if (kpis == null || kpis.Count == 0)
                return 0;

            bool openConn = false;
            try
            {
                // Rows are matched on user, organisation and KPI line, and only active ones
                // change; an item that matches nothing is skipped and adds nothing to the count.
                const string sql = @"UPDATE user_kpis
                                     SET expected_numbers = @ExpectedNumbers, start_date = @StartDate, end_date = @EndDate,
                                         modified_on = @ModifiedOn, modified_by = @ModifiedBy
                                     WHERE user_id = @UserId AND organisation_id = @OrganisationId
                                       AND user_kpi_master_config_id = @UserKpiMasterConfigId AND status = 1";
                openConn = await OpenConnectionAsync().ConfigureAwait(false);
                // Given a list, Dapper runs the statement once per item and returns the sum of the
                // rows each run reports, e.g. three items each matching two rows give 6.
                return await _conn.ExecuteAsync(sql, kpis).ConfigureAwait(false);
            }
            finally
            {
                await CloseConnectionAsync(openConn).ConfigureAwait(false);
            }
        }
    }
}
