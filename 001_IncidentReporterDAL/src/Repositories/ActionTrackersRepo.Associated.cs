using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Action trackers raised from a record of another module (action_trackers.module_id and
    /// entity_id name the record, section_id and check_id the check they were raised on).
    /// </summary>
    public partial class ActionTrackersRepo
    {
        /// <summary>
        /// The active action trackers linked to the record, oldest first, with site and reporter
        /// names resolved.
        /// </summary>
        public async Task<List<ActionTrackerLinkedDbo>> GetAssociatedActionTrackersForRecordAsync(int orgId, int sourceRecordId, int sourceModuleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var sql = @"SELECT at.id AS Id, at.uid AS Uid, at.description AS Description, at.due_date AS DueDate,
                                   at.priority AS Priority, at.action_tracker_state AS ActionTrackerState, at.created_on AS CreatedOn,
                                   l.location_name AS LocationName, u.display_name AS ReportedByName,
                                   at.check_id AS AssocCheckId, at.section_id AS AssocSectionId,
                                   at.list_page_checks AS ListPageChecksString
                              FROM action_trackers at
                              LEFT JOIN incident_locations l ON l.id = at.site_id
                              LEFT JOIN users u ON u.id = at.reported_by
                             WHERE at.organisation_id = @orgId AND at.module_id = @sourceModuleId
                               AND at.entity_id = @sourceRecordId AND at.status = 1
                             ORDER BY at.created_on, at.id";
                var rows = await _conn.QueryAsync<ActionTrackerLinkedDbo>(sql, new { orgId, sourceRecordId, sourceModuleId }).ConfigureAwait(false);
                return rows.ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
