/*
 * Reads audit data for scheduled jobs: the reminders due now, a count of audits by type and
 * period, and the organisation's open audits. Every method is a single parameterised MySQL query
 * run through ModuleRepoBase helpers, and nothing is kept between calls. Rows with status 1 (or
 * @Status) are the live ones.
 */
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Audits (audits, audit_types) and their reminders (audit_reminders, audit_reminder_status):
    /// the reads the scheduled jobs make.
    /// </summary>
    public partial class AuditRepo : ModuleRepoBase
    {
        public AuditRepo(MySqlConnection conn) : base(conn)
        {
        }

        public AuditRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// One row per reminder recipient whose trigger time fell in the last three minutes.
        /// </summary>
        public List<AuditReminderNotificationDBO> GetAuditRemindersByCurrentTimestamp()
        {
            // BETWEEN includes both ends, so a trigger at 10:00:00 matches any run from 10:00:00
            // to 10:03:00. Runs closer than three minutes apart can return the same row twice. The
            // inner joins drop a recipient whose reminder or audit is not at @Status, or whose
            // user row is missing. The left joins keep rows with no site or organisation and leave
            // SiteName and OrganisationShortCode null.
            return DueReminders<AuditReminderNotificationDBO>(@"
                SELECT ars.id AS Id, ars.organisation_id AS OrganisationId, ars.user_id AS UserId,
                       ars.reminder_trigger_date AS ReminderTriggerDate,
                       ar.notification AS NotificationFlag, ar.email AS EmailFlag, ar.whatsapp AS WhatsAppFlag, ar.reminder_time AS ReminderTime,
                       u.display_name AS UserName, u.email AS Email, u.whatsapp_number AS WhatsAppNumber, u.country_code AS CountryCode,
                       a.id AS AuditId, a.uid AS AuditUid, a.name AS AuditName, a.end_date AS DueDate,
                       a.site_id AS SiteId, s.location_name AS SiteName, o.short_code AS OrganisationShortCode
                FROM audit_reminder_status ars
                JOIN audit_reminders ar ON ar.id = ars.reminder_id AND ar.status = @Status
                JOIN audits a ON a.id = ars.audit_id AND a.status = @Status
                JOIN users u ON u.id = ars.user_id
                LEFT JOIN incident_locations s ON s.id = a.site_id
                LEFT JOIN organisations o ON o.id = a.organisation_id
                WHERE ars.reminder_trigger_date BETWEEN DATE_SUB(@CurrentDateTime, INTERVAL 3 MINUTE) AND @CurrentDateTime;");
        }

        /// <summary>
        /// Audits of the given types at the site that start in the period.
        /// </summary>
        public Task<int> GetAuditCountByTypeIds(int orgId, int siteId, List<int> auditTypeIds, DateTime startDate, DateTime endDate)
        {
            // A null or empty type list gives 0 straight away, with no query and no IN over an
            // empty list.
            if (auditTypeIds == null || auditTypeIds.Count == 0)
                return Task.FromResult(0);
            // Only status 1 audits are counted. BETWEEN includes both StartDate and EndDate.
            return ExecuteScalarAsync(@"SELECT COUNT(*) FROM audits
                                        WHERE organisation_id = @OrgId AND site_id = @SiteId AND audit_type_id IN @TypeIds
                                          AND status = 1 AND start_date BETWEEN @StartDate AND @EndDate;",
                new { OrgId = orgId, SiteId = siteId, TypeIds = auditTypeIds, StartDate = startDate, EndDate = endDate });
        }

        /// <summary>
        /// The organisation's active audits in the given statuses that have not ended before now;
        /// totalAudits is their number.
        /// </summary>
        public List<AuditWeeklyReminderDTO> GetPlannedAndInProgressAudits(int orgId, List<int> statusIds, DateTime now, out int totalAudits)
        {
            // An audit with no end date counts as not ended. One whose end_date equals now is
            // still included. Rows come oldest created first.
            var audits = QueryList<AuditWeeklyReminderDTO>(@"
                SELECT a.id AS Id, a.organisation_id AS OrganisationId, a.uid AS Uid, a.created_on AS CreatedOn,
                       s.location_name AS SiteName, t.name AS TypeName, u.display_name AS CreatedByName
                FROM audits a
                LEFT JOIN incident_locations s ON s.id = a.site_id
                LEFT JOIN audit_types t ON t.id = a.audit_type_id
                LEFT JOIN users u ON u.id = a.created_by
                WHERE a.organisation_id = @OrgId AND a.status = 1 AND a.status_id IN @StatusIds
                  AND (a.end_date IS NULL OR a.end_date >= @Now)
                ORDER BY a.created_on;", new { OrgId = orgId, StatusIds = statusIds, Now = now });
            // No paging is applied, so the out count always equals the length of the returned
            // list.
            totalAudits = audits.Count;
            return audits;
        }
    }
}
