using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Action trackers (module "Action Trackers"): one row per tracker in action_trackers, its answered checks
    /// in action_tracker_checks and its assignees in action_tracker_assignees. A tracker raised from another
    /// module's record keeps that record in module_id/entity_id (and the section/check it was raised from).
    /// This part: the reads of the API's record PDFs, workflow dimensions and category look-ups
    /// (the class and its constructors stand in ModuleCountRepos.cs).
    /// </summary>
    public partial class ActionTrackersRepo
    {
        /// <summary>
        /// The active trackers raised from one record of another module, oldest first, with the site,
        /// category, reporter and assignee names and the latest list-page checks (for the record's PDF).
        /// </summary>
        public async Task<List<ActionTrackerLinkedDbo>> GetAssociatedActionTrackersForRecordAsync(int orgId, int sourceRecordId, int sourceModuleId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        at.id AS Id,
                        at.uid AS Uid,
                        at.description AS Description,
                        at.due_date AS DueDate,
                        at.priority AS Priority,
                        at.action_tracker_state AS ActionTrackerState,
                        at.created_on AS CreatedOn,
                        il.location_name AS LocationName,
                        cc.name AS CategoryName,
                        ru.display_name AS ReportedByName,
                        (SELECT GROUP_CONCAT(au.display_name ORDER BY au.display_name SEPARATOR ', ')
                           FROM action_tracker_assignees ata
                           INNER JOIN users au ON au.id = ata.user_id
                          WHERE ata.action_tracker_id = at.id
                            AND ata.status = @Status) AS AssignedToUsers,
                        at.check_id AS AssocCheckId,
                        at.section_id AS AssocSectionId,
                        (SELECT atc.list_page_checks
                           FROM action_tracker_checks atc
                          WHERE atc.action_tracker_id = at.id
                            AND atc.status = @Status
                          ORDER BY atc.id DESC
                          LIMIT 1) AS ListPageChecksString
                    FROM action_trackers at
                    LEFT JOIN incident_locations il ON il.id = at.site_id
                    LEFT JOIN category_configurations cc ON cc.id = at.category_id
                    LEFT JOIN users ru ON ru.id = at.reported_by
                    WHERE at.organisation_id = @OrgId
                      AND at.module_id = @SourceModuleId
                      AND at.entity_id = @SourceRecordId
                      AND at.status = @Status
                    ORDER BY at.created_on, at.id;";

                var rows = await _conn.QueryAsync<ActionTrackerLinkedDbo>(query, new
                {
                    OrgId = orgId,
                    SourceModuleId = sourceModuleId,
                    SourceRecordId = sourceRecordId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>The workflow dimensions of one active tracker (its category); null when there is none.</summary>
        public Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromActionTrackerByIdAsync(int orgId, int actionTrackerId)
        {
            return DimensionsById("action_trackers", orgId, actionTrackerId);
        }

        /// <summary>The ids of the organisation's active trackers in the given categories.</summary>
        public Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            return RecordIdsByCategory("action_trackers", orgId, categoryIds);
        }
    }
}
