/*
 * Reads management-of-change data for scheduled jobs: each method hands one SQL string to a
 * ModuleRepoBase helper (DueReminders or QueryList), which fills DBO or DTO lists by the column
 * aliases. The methods that return a Task wrap the helper's result in Task.FromResult, so the
 * query has already run on the caller's thread when the task comes back; GetAllMocs returns its
 * list directly. Every read keeps to active rows through status = 1 or @Status, and filters on the
 * organisation where an id is given.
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
    /// Management-of-change requests (moc_requests), their approvers (moc_approvers) and reminders
    /// (moc_reminders, moc_reminder_status): the reads the scheduled jobs make.
    /// </summary>
    public partial class MocRepo : ModuleRepoBase
    {
        public MocRepo(MySqlConnection conn) : base(conn)
        {
        }

        public MocRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// One row per reminder recipient whose trigger time fell in the last three minutes.
        /// </summary>
        public Task<List<MocReminderNotificationDBO>> GetMocRemindersByCurrentTimestamp()
        {
            // The query names @Status and @CurrentDateTime, but no values are passed here, since
            // DueReminders gets only the SQL. BETWEEN is inclusive at both ends, so for
            // @CurrentDateTime 10:00:00 a trigger at 09:57:00 or at 10:00:00 matches. The reminder
            // and the MOC must both be active and the recipient must exist in users (inner joins).
            // Site, category, department and creator are left joins and come back null when
            // missing. One row comes back per moc_reminder_status row, so a reminder with three
            // recipients yields three rows.
            return Task.FromResult(DueReminders<MocReminderNotificationDBO>(@"
                SELECT mrs.id AS Id, mrs.organisation_id AS OrganisationId, mrs.user_id AS UserId,
                       mrs.reminder_trigger_date AS ReminderTriggerDate,
                       mr.notification AS NotificationFlag, mr.email AS EmailFlag, mr.whatsapp AS WhatsAppFlag, mr.reminder_time AS ReminderTime,
                       u.display_name AS UserName, u.email AS Email, u.whatsapp_number AS WhatsAppNumber, u.country_code AS CountryCode,
                       m.id AS MocId, m.uid AS MocUid, m.name AS MocName, m.due_date AS DueDate, m.created_on AS CreatedOn,
                       m.site_id AS SiteId, s.location_name AS SiteName, c.category_name AS MocCategory,
                       cu.display_name AS CreatedByName, d.name AS DepartmentName
                FROM moc_reminder_status mrs
                JOIN moc_reminders mr ON mr.id = mrs.reminder_id AND mr.status = @Status
                JOIN moc_requests m ON m.id = mrs.moc_id AND m.status = @Status
                JOIN users u ON u.id = mrs.user_id
                LEFT JOIN users cu ON cu.id = m.created_by
                LEFT JOIN incident_locations s ON s.id = m.site_id
                LEFT JOIN moc_categories c ON c.id = m.category_id
                LEFT JOIN departments d ON d.id = m.department_id
                WHERE mrs.reminder_trigger_date BETWEEN DATE_SUB(@CurrentDateTime, INTERVAL 3 MINUTE) AND @CurrentDateTime;"));
        }

        /// <summary>
        /// The organisation's MOCs closed in the period.
        /// </summary>
        public Task<List<MocDBO>> GetClosedMocRequestsForPeriod(int orgId, DateTime startDate, DateTime endDate)
        {
            // Only MOCs whose closed_on lies inside the inclusive range match; a null closed_on
            // never satisfies BETWEEN, so open MOCs are left out. No names are joined, so the DBOs
            // carry ids only.
            return Task.FromResult(QueryList<MocDBO>(@"
                SELECT id AS Id, organisation_id AS OrganisationId, name AS Name, uid AS Uid, site_id AS SiteId,
                       department_id AS DepartmentId, category_id AS CategoryId, initiated_by AS InitiatedBy,
                       moc_status_id AS MocStatusId, created_on AS CreatedOn, created_by AS CreatedBy, status AS Status
                FROM moc_requests
                WHERE organisation_id = @OrgId AND status = 1 AND closed_on BETWEEN @StartDate AND @EndDate;",
                new { OrgId = orgId, StartDate = startDate, EndDate = endDate }));
        }

        /// <summary>
        /// The organisation's active MOCs still open (not closed) on the given date.
        /// </summary>
        public List<CreateMocResponseDTO> GetAllMocs(int orgId, DateTime currentDate)
        {
            // A MOC counts as open when closed_on is null or later than currentDate, so one closed
            // exactly at currentDate is excluded. Rows come oldest first, and missing site,
            // department, category or initiator rows leave those name fields null.
            return QueryList<CreateMocResponseDTO>(@"
                SELECT m.id AS Id, m.uid AS Uid, m.organisation_id AS OrganisationId, m.site_id AS SiteId, s.location_name AS SiteName,
                       m.department_id AS DepartmentId, d.name AS DepartmentName, m.category_id AS CategoryId, c.category_name AS CategoryName,
                       m.initiated_by AS InitiatedBy, iu.display_name AS InitiatedByName, m.moc_status_id AS MocStatusId,
                       m.due_date AS DueDate, m.created_on AS CreatedOn, m.created_by AS CreatedBy
                FROM moc_requests m
                LEFT JOIN incident_locations s ON s.id = m.site_id
                LEFT JOIN departments d ON d.id = m.department_id
                LEFT JOIN moc_categories c ON c.id = m.category_id
                LEFT JOIN users iu ON iu.id = m.initiated_by
                WHERE m.organisation_id = @OrgId AND m.status = 1 AND (m.closed_on IS NULL OR m.closed_on > @CurrentDate)
                ORDER BY m.created_on;", new { OrgId = orgId, CurrentDate = currentDate });
        }

        /// <summary>
        /// The approver rows of the given MOCs, with the approval level as the enum name stored.
        /// </summary>
        public Task<List<MocApproverDBO>> GetApproversByMocIds(List<int> mocIds, int orgId)
        {
            // No query runs for a null or empty id list; an empty list comes back instead.
            if (mocIds == null || mocIds.Count == 0)
                return Task.FromResult(new List<MocApproverDBO>());
            // The join to moc_requests keeps only approvers whose MOC belongs to orgId, so ids of
            // another organisation's MOCs give no rows. level_of_approver is selected twice so
            // that the one column fills both ApproverLevel and ApproverLevelString. Rows are
            // grouped by MOC and ordered by sequence within each; approvers of any status are
            // included.
            return Task.FromResult(QueryList<MocApproverDBO>(@"
                SELECT ma.id AS Id, ma.moc_id AS MocId, ma.mimeto_role_id AS MimetoRoleId, ma.user_id AS UserId,
                       ma.is_approved AS IsApproved, ma.sequence AS Sequence, ma.level_of_approver AS ApproverLevel,
                       ma.level_of_approver AS ApproverLevelString, ma.status AS Status, u.display_name AS UserName
                FROM moc_approvers ma
                JOIN moc_requests m ON m.id = ma.moc_id AND m.organisation_id = @OrgId
                LEFT JOIN users u ON u.id = ma.user_id
                WHERE ma.moc_id IN @MocIds
                ORDER BY ma.moc_id, ma.sequence;", new { MocIds = mocIds, OrgId = orgId }));
        }
    }
}
