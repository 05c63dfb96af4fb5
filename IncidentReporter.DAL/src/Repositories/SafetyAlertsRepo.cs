using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Safety alerts (v2, table safety_alerts): the read of the hourly EHS summary.
    /// </summary>
    public partial class SafetyAlertsRepo : ModuleRepoBase
    {
        public SafetyAlertsRepo(MySqlConnection conn) : base(conn)
        {
        }

        public SafetyAlertsRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// The organisation's active alerts whose state type is one of the given ones, with their
        /// state type and check answers (JSON text).
        /// </summary>
        public List<SafetyAlertEhsSummaryRowDbo> GetHourlyEhsSummaryRows(int orgId, List<int> stateTypeIds)
        {
            if (stateTypeIds == null || stateTypeIds.Count == 0)
                return new List<SafetyAlertEhsSummaryRowDbo>();
            return QueryList<SafetyAlertEhsSummaryRowDbo>(@"SELECT sa.id AS AlertId, sa.alert_state_type_id AS StateTypeId, sa.checks AS Checks
                                                            FROM safety_alerts sa
                                                            WHERE sa.organisation_id = @OrgId AND sa.status = 1 AND sa.alert_state_type_id IN @StateTypeIds
                                                            ORDER BY sa.id;", new { OrgId = orgId, StateTypeIds = stateTypeIds });
        }
    }
}
