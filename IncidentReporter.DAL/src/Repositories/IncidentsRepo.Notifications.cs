using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Reads that the API and the notification sender call on an incident: its attachments, its
    /// field staff and the immediate notification details of its division.
    /// </summary>
    public partial class IncidentsRepo : BaseRepo
    {
        /// <summary>The attachments of one incident (see the list form).</summary>
        public List<IncidentAttachmentDBO> GetIncidentAttachments(int incidentId)
        {
            return GetIncidentAttachments(new List<int> { incidentId });
        }

        /// <summary>
        /// The field staff of the division (incident type) the incident was reported under: the
        /// division_field_staff rows with the field-staff role, with the user's mobile number.
        /// </summary>
        public List<FieldStaffDBO> GetFieldStaffData(int incidentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<FieldStaffDBO>(@"SELECT dfs.id AS FieldStaffId,
                                        dfs.division_id AS DivisionId,
                                        dfs.user_id AS UserId,
                                        u.mobile_number AS MobileNumber,
                                        u.display_name AS FieldStaffName,
                                        u.country_id AS CountryId
                                    FROM incidents i
                                    JOIN division_field_staff dfs ON dfs.division_id = i.division_id
                                    JOIN users u ON u.id = dfs.user_id
                                    WHERE i.id = @IncidentId AND dfs.role_id = @RoleId",
                    new { IncidentId = incidentId, RoleId = (int)Role.FieldStaff }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The escalation rules of a division that fire at once (no days, hours or minutes after
        /// the incident) for one notification type (the EscalateNotificationType value): one row per
        /// rule user, and for e-mail one row per rule with its users' ids comma-separated in
        /// UserIds. NotificationTime is now, the time such a rule is due.
        /// </summary>
        public List<CronInfo> GetImmediateNotifDetails(int divisionId, int notificationType)
        {
            bool isOpened = false;
            try
            {
                var parameters = new { DivisionId = divisionId, NotificationType = notificationType, Now = DateTime.UtcNow };
                const string immediate = @"em.division_id = @DivisionId AND em.notification_type = @NotificationType
                                    AND IFNULL(em.days_after_escalation, 0) = 0 AND IFNULL(em.hrs_after_escalation, 0) = 0
                                    AND IFNULL(em.mins_after_escalation, 0) = 0 AND em.user_id IS NOT NULL";
                isOpened = OpenConnection();
                if (notificationType == (int)EscalateNotificationType.email)
                {
                    return _conn.Query<CronInfo>(@"SELECT MIN(em.id) AS EscalatedMasterId,
                                        MIN(em.user_id) AS UserId,
                                        GROUP_CONCAT(DISTINCT em.user_id ORDER BY em.user_id SEPARATOR ',') AS UserIds,
                                        MIN(em.notification_type) AS NotificationType,
                                        @Now AS NotificationTime
                                    FROM escalate_master em
                                    WHERE " + immediate + @"
                                    GROUP BY em.parent_uuid", parameters).ToList();
                }
                return _conn.Query<CronInfo>(@"SELECT em.id AS EscalatedMasterId,
                                        em.user_id AS UserId,
                                        CAST(em.user_id AS CHAR) AS UserIds,
                                        em.notification_type AS NotificationType,
                                        @Now AS NotificationTime
                                    FROM escalate_master em
                                    WHERE " + immediate, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
