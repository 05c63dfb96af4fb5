using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentManagementRepo
    {
        /// <summary>
        /// Workplace-injury incidents of the organisation (raised from a health record that names a
        /// supervisor) still at the first status position, which waits on the supervisor, and not
        /// alerted (or raised) within the last timeGapHours: one row per incident with the
        /// supervisor to alert.
        /// </summary>
        public List<IncidentManagementSupervisorAlertDBO> GetSupervisorIdForAlert(int orgId, DateTime currentUtcTime, int timeGapHours)
        {
            const string sql = @"SELECT hr.supervisor_id AS UserId, i.organisation_id AS OrgId, i.id AS IncidentId
                                 FROM incident_management_incidents i
                                 JOIN health_requests hr ON hr.id = i.associated_health_id AND hr.organisation_id = i.organisation_id
                                 JOIN incident_management_incident_statuses s ON s.id = i.status_id
                                 WHERE i.organisation_id = @OrgId AND i.status = @ActiveStatus
                                   AND hr.status = @ActiveStatus AND hr.supervisor_id IS NOT NULL
                                   AND s.position = @PendingWithSupervisorPosition
                                   AND COALESCE(i.last_alert_sent_on, i.created_on) <= @AlertDueBefore
                                 ORDER BY i.id";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<IncidentManagementSupervisorAlertDBO>(sql, new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    PendingWithSupervisorPosition = 1,
                    AlertDueBefore = currentUtcTime.AddHours(-timeGapHours)
                }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>Records when the supervisor alert was last sent for the given incidents.</summary>
        public void UpdateLastAlertSentOn(List<int> incidentIds, DateTime sentOn)
        {
            if (incidentIds == null || !incidentIds.Any()) return;

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                _conn.Execute("UPDATE incident_management_incidents SET last_alert_sent_on = @SentOn WHERE id IN @IncidentIds",
                    new { SentOn = sentOn, IncidentIds = incidentIds });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
