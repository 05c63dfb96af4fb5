/*
 * Data access for PSSR requests and their child rows, written as Dapper SQL run through the shared
 * QueryList, Execute and InsertReturningId helpers. A request row is read through one shared
 * column list and join set, so the detail lookup and the filtered list return the same shape.
 * Approvers, checks, attachments, history and reminders are never updated in place. Replacing them
 * retires the active rows by setting status to 0 and then inserts new rows. Deleting by MOC works
 * as a chain: GetActivePssrIdsByMocId supplies the ids, and the ByPssrIds methods retire each kind
 * of child row.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// PSSR requests of the PssrController (pssr_requests with their approvers, checks, attachments,
    /// history and reminders; the organisation's statuses and PSSR categories).
    /// </summary>
    public partial class PssrRepo
    {
        /// <summary>
        /// Each alias matches a property name, so Dapper fills both PssrRequestDBO and
        /// PssrResponseDTO by name. past_tense_name is selected twice because two properties need
        /// it.
        /// </summary>
        private const string PssrRowColumns = @"pr.id AS Id, pr.uid AS Uid, pr.organisation_id AS OrganisationId, pr.site_id AS SiteId,
                pr.initiated_by AS InitiatedBy, pr.location AS Location, pr.department_id AS DepartmentId, pr.moc_id AS MocId,
                pr.status_id AS StatusId, pr.due_date AS DueDate, pr.created_on AS CreatedOn, pr.modified_on AS ModifiedOn,
                pr.created_by AS CreatedBy, pr.modified_by AS ModifiedBy, pr.status AS Status,
                st.name AS StatusName, st.past_tense_name AS PastTenseName, st.past_tense_name AS PssrPastTenseStatusName,
                iu.display_name AS InitiatedByName, d.name AS DepartmentName, s.location_name AS SiteName, m.uid AS MocUID";

        /// <summary>
        /// Every join is LEFT, so a PSSR still appears when its status, initiator, department, site
        /// or MOC row is missing; only the joined names come back null.
        /// </summary>
        private const string PssrRowJoins = @"LEFT JOIN pssr_organisation_statuses st ON st.id = pr.status_id
                LEFT JOIN users iu ON iu.id = pr.initiated_by
                LEFT JOIN departments d ON d.id = pr.department_id
                LEFT JOIN incident_locations s ON s.id = pr.site_id
                LEFT JOIN moc_requests m ON m.id = pr.moc_id";

        /// <summary>
        /// Only active statuses are returned, ordered by position with id breaking ties. The query
        /// runs synchronously and its result is wrapped in a completed task.
        /// </summary>
        public Task<List<PssrStatusDBO>> GetPssrStatusesByOrgId(int orgId)
        {
            return Task.FromResult(QueryList<PssrStatusDBO>(@"SELECT id AS Id, organisation_id AS OrganisationId, name AS Name,
                    past_tense_name AS PastTenseName, position AS Position, status AS Status
                FROM pssr_organisation_statuses WHERE organisation_id = @OrgId AND status = 1 ORDER BY position, id;", new { OrgId = orgId }));
        }

        /// <summary>
        /// Returns null when the status is inactive or belongs to another organisation.
        /// </summary>
        public PssrStatusDBO GetPssrStatusById(int orgId, int statusId)
        {
            return QueryList<PssrStatusDBO>(@"SELECT id AS Id, organisation_id AS OrganisationId, name AS Name,
                    past_tense_name AS PastTenseName, position AS Position, status AS Status
                FROM pssr_organisation_statuses WHERE id = @Id AND organisation_id = @OrgId AND status = 1;", new { Id = statusId, OrgId = orgId }).FirstOrDefault();
        }

        /// <summary>
        /// Status is not filtered, so the uids of soft-deleted requests are returned too.
        /// </summary>
        public List<string> GetExistingPssrUids(int orgId)
        {
            return QueryList<string>("SELECT uid FROM pssr_requests WHERE organisation_id = @OrgId AND uid IS NOT NULL;", new { OrgId = orgId });
        }

        /// <summary>
        /// True only for an active MOC request in the same organisation.
        /// </summary>
        public bool MocRequestExists(int orgId, int mocId)
        {
            return QueryList<int>("SELECT id FROM moc_requests WHERE id = @Id AND organisation_id = @OrgId AND status = 1;", new { Id = mocId, OrgId = orgId }).Any();
        }

        /// <summary>
        /// The Status enum is sent as its int value; the generated row id is returned.
        /// </summary>
        public int InsertPssrRequest(PssrRequestDBO pssr)
        {
            return InsertReturningId(@"INSERT INTO pssr_requests (uid, organisation_id, site_id, initiated_by, location, department_id, moc_id, status_id,
                    due_date, created_on, created_by, modified_on, modified_by, status)
                VALUES (@Uid, @OrganisationId, @SiteId, @InitiatedBy, @Location, @DepartmentId, @MocId, @StatusId,
                    @DueDate, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);", new
            {
                pssr.Uid, pssr.OrganisationId, pssr.SiteId, pssr.InitiatedBy, pssr.Location, pssr.DepartmentId, pssr.MocId, pssr.StatusId,
                pssr.DueDate, pssr.CreatedOn, pssr.CreatedBy, pssr.ModifiedOn, pssr.ModifiedBy, Status = (int)pssr.Status
            });
        }

        /// <summary>
        /// Uid, initiator and the created fields are never changed here. The WHERE clause leaves a
        /// soft-deleted row, or a row of another organisation, untouched.
        /// </summary>
        public int UpdatePssrRequest(PssrRequestDBO pssr)
        {
            return Execute(@"UPDATE pssr_requests SET site_id = @SiteId, location = @Location, department_id = @DepartmentId, moc_id = @MocId,
                    status_id = @StatusId, due_date = @DueDate, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE id = @Id AND organisation_id = @OrganisationId AND status = 1;", new
            {
                pssr.Id, pssr.OrganisationId, pssr.SiteId, pssr.Location, pssr.DepartmentId, pssr.MocId, pssr.StatusId, pssr.DueDate,
                pssr.ModifiedOn, pssr.ModifiedBy
            });
        }

        /// <summary>
        /// Returns null unless the request is active and belongs to orgId.
        /// </summary>
        public PssrRequestDBO GetPssrDetailsById(int orgId, int pssrId)
        {
            return QueryList<PssrRequestDBO>("SELECT " + PssrRowColumns + " FROM pssr_requests pr " + PssrRowJoins +
                " WHERE pr.id = @Id AND pr.organisation_id = @OrgId AND pr.status = 1;", new { Id = pssrId, OrgId = orgId }).FirstOrDefault();
        }

        /// <summary>
        /// The organisation's PSSRs by the filter, newest first; PageLimit 0 returns all.
        /// ShowPendingWithMe keeps those where UserId is an approver who has not approved yet.
        /// </summary>
        public Task<GetAllPssrListResponseDTO> GetAllPssrRequestsAsync(int orgId, PssrRequestFilterDTO filter)
        {
            // A null filter becomes an empty filter, so only the organisation and active-row
            // conditions apply.
            filter = filter ?? new PssrRequestFilterDTO();
            // The same WHERE text is reused by the row query and the count query, which keeps the
            // total consistent with the rows returned.
            var where = new StringBuilder(" WHERE pr.organisation_id = @OrgId AND pr.status = 1");
            // A list filter is added only when it has items, so a null or empty list means "no
            // restriction" on that column. Dapper expands IN @SiteId into one parameter per list
            // item.
            if (filter.SiteId != null && filter.SiteId.Any()) where.Append(" AND pr.site_id IN @SiteId");
            if (filter.DepartmentId != null && filter.DepartmentId.Any()) where.Append(" AND pr.department_id IN @DepartmentId");
            if (filter.MocId != null && filter.MocId.Any()) where.Append(" AND pr.moc_id IN @MocId");
            if (filter.PssrStatusId != null && filter.PssrStatusId.Any()) where.Append(" AND pr.status_id IN @PssrStatusId");
            if (filter.InitiatedById != null && filter.InitiatedById.Any()) where.Append(" AND pr.initiated_by IN @InitiatedById");
            // Both date bounds are inclusive; for example, a ToDate of 10:00 keeps a row created
            // at exactly 10:00.
            if (filter.FromDate.HasValue) where.Append(" AND pr.created_on >= @FromDate");
            if (filter.ToDate.HasValue) where.Append(" AND pr.created_on <= @ToDate");
            // The search term is wrapped as "%term%" further down, so "pump" matches any uid,
            // location or site name that contains "pump". The site name comes from the s join,
            // which is why the count query also carries the joins.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm)) where.Append(" AND (pr.uid LIKE @Search OR pr.location LIKE @Search OR s.location_name LIKE @Search)");
            // Keeps a PSSR only if the UserId has an active approver row whose is_approved is 0 or
            // NULL. IFNULL treats a missing approval the same as not approved.
            if (filter.ShowPendingWithMe)
                where.Append(" AND EXISTS (SELECT 1 FROM pssr_approvers pa WHERE pa.pssr_id = pr.id AND pa.status = 1 AND pa.user_id = @UserId AND IFNULL(pa.is_approved, 0) = 0)");

            // Offset is PageNumber clamped at 0 and goes straight into LIMIT as the row offset.
            // For example, PageNumber 20 with PageLimit 10 returns rows 21 to 30 of the ordered
            // result.
            var param = new
            {
                OrgId = orgId, filter.SiteId, filter.DepartmentId, filter.MocId, filter.PssrStatusId, filter.InitiatedById, filter.FromDate, filter.ToDate,
                Search = "%" + filter.SearchTerm + "%", filter.UserId, Offset = Math.Max(filter.PageNumber, 0), Limit = filter.PageLimit
            };
            // With a PageLimit of 0 or less, no LIMIT is added and every matching row is returned.
            string paging = filter.PageLimit > 0 ? " LIMIT @Offset, @Limit" : string.Empty;
            // Ties in created_on are broken by id, so paging stays stable between calls.
            var rows = QueryList<PssrResponseDTO>("SELECT " + PssrRowColumns + " FROM pssr_requests pr " + PssrRowJoins + where +
                " ORDER BY pr.created_on DESC, pr.id DESC" + paging + ";", param);
            // The count ignores paging, which gives the total across all pages. It returns 0 when
            // nothing matches.
            int total = QueryList<int>("SELECT COUNT(*) FROM pssr_requests pr " + PssrRowJoins + where + ";", param).FirstOrDefault();
            return Task.FromResult(new GetAllPssrListResponseDTO { PssrRequests = rows, TotalRecordCount = total });
        }

        /// <summary>
        /// Every active approver row is retired first, and the given approvers are then inserted
        /// with is_approved 0. Any earlier approval is therefore reset, even for a user who is
        /// listed again.
        /// </summary>
        public void ReplacePssrApprovers(int pssrId, IEnumerable<PssrApproverDBO> approvers, int userId)
        {
            Execute("UPDATE pssr_approvers SET status = 0, modified_by = @UserId, modified_on = UTC_TIMESTAMP() WHERE pssr_id = @PssrId AND status = 1;",
                new { PssrId = pssrId, UserId = userId });
            // A null approver list only retires the existing rows, leaving the PSSR with no
            // approvers.
            foreach (var approver in approvers ?? Enumerable.Empty<PssrApproverDBO>())
            {
                Execute(@"INSERT INTO pssr_approvers (pssr_id, mimeto_role_id, user_id, is_approved, status, created_by, created_on)
                    VALUES (@PssrId, @MimetoRoleId, @UserId, 0, 1, @CreatedBy, UTC_TIMESTAMP());",
                    new { PssrId = pssrId, approver.MimetoRoleId, approver.UserId, CreatedBy = userId });
            }
        }

        public List<PssrApproverDBO> GetPssrApprovers(int pssrId)
        {
            return QueryList<PssrApproverDBO>(@"SELECT id AS Id, pssr_id AS PssrId, mimeto_role_id AS MimetoRoleId, user_id AS UserId, status AS Status
                FROM pssr_approvers WHERE pssr_id = @PssrId AND status = 1;", new { PssrId = pssrId });
        }

        /// <summary>
        /// Keeps one active checks row per PSSR: the earlier one is retired.
        /// </summary>
        public void SavePssrChecks(int pssrId, string checks, int userId)
        {
            Execute("UPDATE pssr_checks SET status = 0, modified_by = @UserId, modified_on = UTC_TIMESTAMP() WHERE pssr_id = @PssrId AND status = 1;",
                new { PssrId = pssrId, UserId = userId });
            Execute(@"INSERT INTO pssr_checks (pssr_id, checks, created_by, created_on, modified_by, modified_on, status)
                VALUES (@PssrId, @Checks, @UserId, UTC_TIMESTAMP(), @UserId, UTC_TIMESTAMP(), 1);", new { PssrId = pssrId, Checks = checks, UserId = userId });
        }

        /// <summary>
        /// Dapper maps the two columns to the tuple by position. After SavePssrChecks at most one
        /// row is expected, but the result is still a list.
        /// </summary>
        public List<(int Id, string Checks)> GetPssrChecks(int pssrId)
        {
            return QueryList<(int, string)>("SELECT id, checks FROM pssr_checks WHERE pssr_id = @PssrId AND status = 1;", new { PssrId = pssrId });
        }

        /// <summary>
        /// A null sequence inserts nothing. Each attachment gets its own INSERT and is stored as
        /// active.
        /// </summary>
        public void InsertPssrAttachments(IEnumerable<PssrAttachmentsDBO> attachments)
        {
            foreach (var a in attachments ?? Enumerable.Empty<PssrAttachmentsDBO>())
            {
                Execute(@"INSERT INTO pssr_attachments (entity_type, entity_id, attachment_type, file_path, created_by, created_on, status)
                    VALUES (@EntityType, @EntityId, @AttachmentTypeName, @FilePath, @CreatedBy, @CreatedOn, 1);",
                    new { EntityType = (int)a.EntityType, a.EntityId, a.AttachmentTypeName, a.FilePath, a.CreatedBy, a.CreatedOn });
            }
        }

        public List<PssrAttachmentsDBO> GetPssrAttachments(PssrEntityType entityType, int entityId)
        {
            return QueryList<PssrAttachmentsDBO>(@"SELECT id AS Id, entity_type AS EntityType, entity_id AS EntityId, attachment_type AS AttachmentTypeName,
                    file_path AS FilePath, created_by AS CreatedBy, created_on AS CreatedOn, status AS Status
                FROM pssr_attachments WHERE entity_type = @EntityType AND entity_id = @EntityId AND status = 1;", new { EntityType = (int)entityType, EntityId = entityId });
        }

        /// <summary>
        /// The entity type and pssrId in the WHERE clause limit the soft-delete to this PSSR's own
        /// attachments. Ids that belong to another PSSR or to a history comment are left alone.
        /// </summary>
        public int DeletePssrAttachmentsByIds(int pssrId, List<int> attachmentIds)
        {
            return Execute("UPDATE pssr_attachments SET status = 0, modified_on = UTC_TIMESTAMP() WHERE entity_type = @EntityType AND entity_id = @PssrId AND id IN @Ids;",
                new { EntityType = (int)PssrEntityType.PssrAttachment, PssrId = pssrId, Ids = attachmentIds });
        }

        /// <summary>
        /// entity_id fills both PssrId and EntityId, and the user's display_name fills both name
        /// fields. The LEFT JOIN keeps entries whose creator has no users row. Entries come newest
        /// first.
        /// </summary>
        public List<PssrHistoryDBO> GetPssrHistory(int pssrId, PssrEntityType entityType)
        {
            return QueryList<PssrHistoryDBO>(@"SELECT h.id AS Id, h.entity_id AS PssrId, h.entity_id AS EntityId, h.entity_type AS EntityType, h.comment AS Comment,
                    h.created_on AS CreatedOn, h.created_by AS CreatedBy, h.modified_on AS ModifiedOn, h.modified_by AS ModifiedBy, h.status AS Status,
                    u.display_name AS CommentedByName, u.display_name AS CreatedByName, u.photo AS CreatedByPicture
                FROM pssr_history h LEFT JOIN users u ON u.id = h.created_by
                WHERE h.entity_id = @PssrId AND h.entity_type = @EntityType AND h.status = 1
                ORDER BY h.created_on DESC, h.id DESC;", new { PssrId = pssrId, EntityType = (int)entityType });
        }

        /// <summary>
        /// The check matches the id and the PSSR only; entity_type is not tested.
        /// </summary>
        public bool PssrCommentExists(int pssrId, int commentId)
        {
            return QueryList<int>("SELECT id FROM pssr_history WHERE id = @Id AND entity_id = @PssrId AND status = 1;", new { Id = commentId, PssrId = pssrId }).Any();
        }

        /// <summary>
        /// Returns null when no active category of that name exists in the organisation.
        /// configuration is returned raw as ConfigurationJson.
        /// </summary>
        public PssrCategoryDBO GetPssrCategoryByName(int orgId, string categoryName)
        {
            return QueryList<PssrCategoryDBO>(@"SELECT id AS Id, category_name AS CategoryName, organisation_id AS OrganisationId, configuration AS ConfigurationJson,
                    created_on AS CreatedOn, created_by AS CreatedBy, modified_on AS ModifiedOn, modified_by AS ModifiedBy, status AS Status, short_code AS ShortCode
                FROM pssr_categories WHERE organisation_id = @OrgId AND category_name = @Name AND status = 1 LIMIT 1;", new { OrgId = orgId, Name = categoryName }).FirstOrDefault();
        }

        /// <summary>
        /// The reminder object is used as the parameter set, so its property names must match the @
        /// names. UserIdRaw holds the user list in the text form that GetPssrReminders reads back
        /// as JSON.
        /// </summary>
        public void InsertPssrReminder(PssrReminderDBO reminder, List<int> userIds, DateTime? dueDate)
        {
            int reminderId = InsertReturningId(@"INSERT INTO pssr_reminders (organisation_id, pssr_id, user_id, days, hours, minutes, notification, email, whatsapp,
                    reminder_time, pssr_uid, created_by, created_on, status)
                VALUES (@OrganisationId, @PssrId, @UserIdRaw, @Days, @Hours, @Minutes, @Notification, @Email, @Whatsapp,
                    @ReminderTime, @PssrUid, @CreatedBy, @CreatedOn, 1);", reminder);
            // Without a due date, the reminder row is still stored, but no per-user trigger rows
            // are created.
            if (dueDate == null) return;
            // The trigger time is the due date minus the reminder's offset. For example, a due
            // time of 10:00 with Days 1, Hours 2 and Minutes 30 gives a trigger at 07:30 on the
            // day before.
            var trigger = dueDate.Value.AddDays(-reminder.Days).AddHours(-reminder.Hours).AddMinutes(-reminder.Minutes);
            // One pending row (reminder_status 0) is written per user, all sharing the same
            // trigger time. A null user list writes none.
            foreach (var userId in userIds ?? new List<int>())
            {
                Execute(@"INSERT INTO pssr_reminder_status (organisation_id, reminder_id, pssr_id, user_id, reminder_status, reminder_trigger_date, created_on)
                    VALUES (@OrgId, @ReminderId, @PssrId, @UserId, 0, @Trigger, UTC_TIMESTAMP());",
                    new { OrgId = reminder.OrganisationId, ReminderId = reminderId, reminder.PssrId, UserId = userId, Trigger = trigger });
            }
        }

        /// <summary>
        /// Reminders are soft-deleted but their status rows are removed outright, so no pending
        /// trigger remains for this PSSR.
        /// </summary>
        public void DeletePssrReminders(int pssrId)
        {
            Execute("UPDATE pssr_reminders SET status = 0, modified_on = UTC_TIMESTAMP() WHERE pssr_id = @PssrId;", new { PssrId = pssrId });
            Execute("DELETE FROM pssr_reminder_status WHERE pssr_id = @PssrId;", new { PssrId = pssrId });
        }

        public List<PssrReminderDTO> GetPssrReminders(int pssrId)
        {
            // A blank UserIdRaw becomes an empty list; any other value is parsed as a JSON array
            // of ints.
            return QueryList<PssrReminderDBO>(@"SELECT id AS Id, user_id AS UserIdRaw, days AS Days, hours AS Hours, minutes AS Minutes, notification AS Notification,
                    email AS Email, whatsapp AS Whatsapp, reminder_time AS ReminderTime, pssr_uid AS PssrUid
                FROM pssr_reminders WHERE pssr_id = @PssrId AND status = 1;", new { PssrId = pssrId })
                .Select(r => new PssrReminderDTO
                {
                    UserId = string.IsNullOrWhiteSpace(r.UserIdRaw) ? new List<int>() : Newtonsoft.Json.JsonConvert.DeserializeObject<List<int>>(r.UserIdRaw),
                    Days = r.Days, Hours = r.Hours, Minutes = r.Minutes, Notification = r.Notification, Email = r.Email, Whatsapp = r.Whatsapp,
                    ReminderTime = r.ReminderTime, PssrUid = r.PssrUid
                }).ToList();
        }

        /// <summary>
        /// Supplies the ids that the ByPssrIds deletions below work on.
        /// </summary>
        public List<int> GetActivePssrIdsByMocId(int orgId, int mocId)
        {
            return QueryList<int>("SELECT id FROM pssr_requests WHERE organisation_id = @OrgId AND moc_id = @MocId AND status = 1;", new { OrgId = orgId, MocId = mocId });
        }

        public int DeletePssrCommentsByPssrIds(List<int> pssrIds)
        {
            return Execute("UPDATE pssr_history SET status = 0, modified_on = UTC_TIMESTAMP() WHERE entity_id IN @Ids AND entity_type = @EntityType;",
                new { Ids = pssrIds, EntityType = (int)PssrEntityType.PssrHistory });
        }

        /// <summary>
        /// History attachments point at a history row, not at the PSSR, so the join reaches the
        /// PSSR through h.entity_id. The join does not test h.status, so this works whether the
        /// comments were retired before it or after it.
        /// </summary>
        public int DeletePssrHistoryAttachmentsByPssrIds(List<int> pssrIds)
        {
            return Execute(@"UPDATE pssr_attachments a JOIN pssr_history h ON h.id = a.entity_id
                SET a.status = 0, a.modified_on = UTC_TIMESTAMP()
                WHERE a.entity_type = @EntityType AND h.entity_id IN @Ids;", new { Ids = pssrIds, EntityType = (int)PssrEntityType.PssrHistory });
        }

        public int DeletePssrAttachmentsByPssrIds(List<int> pssrIds)
        {
            return Execute("UPDATE pssr_attachments SET status = 0, modified_on = UTC_TIMESTAMP() WHERE entity_type = @EntityType AND entity_id IN @Ids;",
                new { Ids = pssrIds, EntityType = (int)PssrEntityType.PssrAttachment });
        }

        public int DeletePssrApproversByPssrIds(List<int> pssrIds)
        {
            return Execute("UPDATE pssr_approvers SET status = 0, modified_on = UTC_TIMESTAMP() WHERE pssr_id IN @Ids;", new { Ids = pssrIds });
        }

        /// <summary>
        /// Only active requests of orgId are retired; ids from another organisation are skipped.
        /// </summary>
        public int DeletePssrByIds(int orgId, List<int> pssrIds)
        {
            return Execute("UPDATE pssr_requests SET status = 0, modified_on = UTC_TIMESTAMP() WHERE organisation_id = @OrgId AND id IN @Ids AND status = 1;",
                new { OrgId = orgId, Ids = pssrIds });
        }
    }
}
