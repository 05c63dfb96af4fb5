/*
 * Finds the incidents that still need a reminder: active incidents of an organisation at the given
 * sites and in the given statuses, each paired with its active investigation and the names of both
 * statuses and of the reporter. With an investigator user id, only incidents whose investigation
 * has an unapproved active approval row for that user are kept. Results come oldest first, and the
 * connection is opened for the query and closed in a finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentManagementRepo
    {
        /// <summary>
        /// The organisation's active incidents at the given sites whose status is one of the given
        /// ones, with their investigation; with an investigator, only incidents whose investigation
        /// is still waiting for that user's approval.
        /// </summary>
        public List<IncidentInvestigationReminderResponseDTO> GetIncidentInvestigationReminders(int organisationId, List<int> siteIds, List<int> incidentStatusId, int? investigatorUserId = null)
        {
            // Empty or null site or status lists return an empty list, so the IN clauses below
            // always get values.
            if (siteIds == null || siteIds.Count == 0 || incidentStatusId == null || incidentStatusId.Count == 0)
                return new List<IncidentInvestigationReminderResponseDTO>();

            // The status conditions use the literal 1 rather than a parameter. The investigation
            // LEFT JOIN keeps incidents with no active investigation, with null investigation
            // columns, and DISTINCT removes rows repeated by the joins.
            var sql = @"SELECT DISTINCT i.id AS IncidentId, inv.id AS InvestigationId, i.organisation_id AS OrganisationId,
                               i.uid AS IncidentUid, inv.investigation_uid AS InvestigationUid,
                               ist.name AS IncidentCurrentStatus, vst.name AS InvestigationCurrentStatus,
                               i.created_on AS IncidentCreatedOn, u.display_name AS IncidentCreatedByName
                        FROM incident_management_incidents i
                        LEFT JOIN incident_management_investigation inv ON inv.incident_id = i.id AND inv.status = 1
                        LEFT JOIN incident_management_incident_statuses ist ON ist.id = i.status_id
                        LEFT JOIN incident_management_investigation_statuses vst ON vst.id = inv.status_id
                        LEFT JOIN users u ON u.id = i.reported_by
                        WHERE i.organisation_id = @OrganisationId AND i.status = 1
                          AND i.site_id IN @SiteIds AND i.status_id IN @StatusIds";
            if (investigatorUserId.HasValue)
            {
                // EXISTS needs a matching inv.id, so once an investigator is given, incidents
                // without an investigation drop out as well as those the user has already
                // approved.
                sql += @" AND EXISTS (SELECT 1 FROM incident_management_investigation_approvers a
                                      WHERE a.investigation_id = inv.id AND a.user_id = @InvestigatorUserId
                                        AND a.status = 1 AND a.is_approved = 0)";
            }
            // Oldest incidents come first, so the longest-waiting ones are at the top.
            sql += " ORDER BY i.created_on;";

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<IncidentInvestigationReminderResponseDTO>(sql, new
                {
                    OrganisationId = organisationId,
                    SiteIds = siteIds,
                    StatusIds = incidentStatusId,
                    InvestigatorUserId = investigatorUserId
                }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
