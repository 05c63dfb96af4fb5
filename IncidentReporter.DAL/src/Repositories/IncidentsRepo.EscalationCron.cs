using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// The scheduled escalations that have fallen due: escalate_cron rows of type Escalation,
        /// still Pending, whose notification time has passed, of incidents that are active and
        /// still in their organisation's first (open) status. Each row carries the incident, the
        /// cron id (CronId), the channel of its escalate_master row (NotificationType, the
        /// EscalateNotificationType number) and its recipients (UserIds, comma-separated).
        /// </summary>
        public List<IncidentDBO> GetDueEscalationCrons(DateTime nowUtc)
        {
            var openConn = false;
            try
            {
                var sqlQuery = @"SELECT i.id AS Id,
                                        i.incident_uid AS IncidentUid,
                                        i.organisation_id AS OrganisationId,
                                        i.division_id AS DivisionId,
                                        i.image_count AS ImageCount,
                                        ec.id AS CronId,
                                        ec.escalate_type AS EscalateCronType,
                                        CAST(em.notification_type AS CHAR) AS NotificationType,
                                        CAST(em.user_id AS CHAR) AS UserIds
                                 FROM escalate_cron ec
                                 JOIN escalate_master em ON em.id = ec.escalated_master_id
                                 JOIN incidents i ON i.id = ec.incident_id
                                 JOIN incident_statuses ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id
                                 WHERE ec.escalate_type = @EscalateType AND ec.status = @Pending AND ec.notification_time <= @Now
                                   AND i.status = @Active AND ts.position = @OpenPosition
                                 ORDER BY ec.notification_time, ec.id;";

                var param = new
                {
                    EscalateType = (int)EscalateType.Escalation,
                    Pending = (int)Status.Pending,
                    Now = nowUtc,
                    Active = 1,
                    OpenPosition = 1
                };
                openConn = this.OpenConnection();
                return _conn.Query<IncidentDBO>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }
    }
}
