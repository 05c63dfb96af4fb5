/*
 * Reads pre-startup safety review data for scheduled jobs through three queries. One finds
 * reminder recipients whose trigger time has just passed, joining each reminder-status row to its
 * reminder, review, user and lookup names so one row holds everything a sender needs. The other
 * two list an organisation's active reviews in chosen workflow statuses for a weekly digest. They
 * share one column list and one set of joins, so both map to PssrWeeklyReminderDTO the same way,
 * and the second keeps only reviews an approver has still to act on. Both weekly reads also return
 * their row count through an out parameter.
 */
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Pre-startup safety reviews (pssr_requests), their approvers (pssr_approvers) and reminders
    /// (pssr_reminders, pssr_reminder_status): the reads the scheduled jobs make.
    /// </summary>
    public partial class PssrRepo : ModuleRepoBase
    {
        public PssrRepo(MySqlConnection conn) : base(conn)
        {
        }

        public PssrRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Both weekly queries use this list, so its columns, their aliases and the pr, s, m and iu
        /// table aliases must stay in step with WeeklyRowJoins.
        /// </summary>
        private const string WeeklyRowColumns = @"pr.id AS Id, pr.organisation_id AS OrganisationId, pr.uid AS Uid, pr.created_on AS CreatedOn,
                                                  s.location_name AS SiteName, m.uid AS MocUid, iu.display_name AS InitiatedByName";

        /// <summary>
        /// These are LEFT joins, so a review with no site, MOC or creator row is kept and the
        /// matching name column comes back null.
        /// </summary>
        private const string WeeklyRowJoins = @"LEFT JOIN incident_locations s ON s.id = pr.site_id
                                                LEFT JOIN moc_requests m ON m.id = pr.moc_id
                                                LEFT JOIN users iu ON iu.id = pr.created_by";

        /// <summary>
        /// One row per reminder recipient whose trigger time fell in the last three minutes.
        /// </summary>
        public List<PssrReminderNotificationDBO> GetPssrRemindersByCurrentTimestamp()
        {
            // No parameter object is passed here, so @Status and @CurrentDateTime are bound by
            // DueReminders. The window is inclusive at both ends: at a @CurrentDateTime of
            // 10:00:00 it takes triggers from 09:57:00 through 10:00:00. The inner joins drop a
            // recipient whose reminder or review is not in @Status or whose user row is missing.
            // The left joins only leave the site, department, creator or status names null.
            return DueReminders<PssrReminderNotificationDBO>(@"
                SELECT prs.id AS Id, prs.organisation_id AS OrganisationId, prs.user_id AS UserId,
                       prs.reminder_trigger_date AS ReminderTriggerDate,
                       rm.notification AS NotificationFlag, rm.email AS EmailFlag, rm.whatsapp AS WhatsAppFlag, rm.reminder_time AS ReminderTime,
                       u.display_name AS UserName, u.email AS Email, u.whatsapp_number AS WhatsAppNumber, u.country_code AS CountryCode,
                       pr.id AS PssrId, pr.uid AS PssrUid, pr.due_date AS DueDate, pr.created_on AS CreatedOn,
                       pr.site_id AS SiteId, s.location_name AS SiteName, d.name AS DepartmentName,
                       cu.display_name AS CreatedByName, st.name AS PssrStatusName
                FROM pssr_reminder_status prs
                JOIN pssr_reminders rm ON rm.id = prs.reminder_id AND rm.status = @Status
                JOIN pssr_requests pr ON pr.id = prs.pssr_id AND pr.status = @Status
                JOIN users u ON u.id = prs.user_id
                LEFT JOIN users cu ON cu.id = pr.created_by
                LEFT JOIN incident_locations s ON s.id = pr.site_id
                LEFT JOIN departments d ON d.id = pr.department_id
                LEFT JOIN pssr_organisation_statuses st ON st.id = pr.status_id
                WHERE prs.reminder_trigger_date BETWEEN DATE_SUB(@CurrentDateTime, INTERVAL 3 MINUTE) AND @CurrentDateTime;");
        }

        /// <summary>
        /// The organisation's active reviews in the given statuses; totalPssr is their number.
        /// </summary>
        public List<PssrWeeklyReminderDTO> GetPssrRequestsByStatus(int orgId, List<int> statusIds, DateTime now, out int totalPssr)
        {
            // pr.status and pr.status_id are different columns: the first is compared with a fixed
            // record value, the second is the workflow status matched against the list. Reviews
            // created after now are left out, and the oldest come first.
            var rows = QueryList<PssrWeeklyReminderDTO>("SELECT " + WeeklyRowColumns + " FROM pssr_requests pr " + WeeklyRowJoins + @"
                WHERE pr.organisation_id = @OrgId AND pr.status = 1 AND pr.status_id IN @StatusIds AND pr.created_on <= @Now
                ORDER BY pr.created_on;", new { OrgId = orgId, StatusIds = statusIds, Now = now });
            totalPssr = rows.Count;
            return rows;
        }

        /// <summary>
        /// The organisation's active reviews in the given statuses that an approver has still to
        /// act on; totalPssr is their number.
        /// </summary>
        public List<PssrWeeklyReminderDTO> GetPssrRequestsWithApprovers(int orgId, List<int> statusIds, DateTime now, out int totalPssr)
        {
            // The approver join gives one row per pending approver, so DISTINCT folds a review
            // with three such approvers back into one row. totalPssr is counted after that, so it
            // is the number of reviews, not approvers.
            var rows = QueryList<PssrWeeklyReminderDTO>("SELECT DISTINCT " + WeeklyRowColumns + " FROM pssr_requests pr " + WeeklyRowJoins + @"
                JOIN pssr_approvers pa ON pa.pssr_id = pr.id AND pa.status = 1 AND pa.is_approved = 0
                WHERE pr.organisation_id = @OrgId AND pr.status = 1 AND pr.status_id IN @StatusIds AND pr.created_on <= @Now
                ORDER BY pr.created_on;", new { OrgId = orgId, StatusIds = statusIds, Now = now });
            totalPssr = rows.Count;
            return rows;
        }
    }
}
