/*
 * Data access behind audit create and update. The three In helpers send each write either through
 * the base-class methods when no transaction is given, or through the transaction's own
 * connection, so one caller can group several writes together. Link tables (leads, auditees,
 * auditors, inspections, entity tasks, reminders) are never deleted: old rows get the inactive
 * status and new active rows are inserted, which makes each save a replace. Status names come from
 * AuditStatusEnum rather than the database, and the validity checks on task and inspection ids are
 * separate reads that the caller runs before the writes.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The audit writes and reads of AuditBLL's create and update: the audit row, its type's
    /// checklist template and short codes, its checks (audit_checks), auditors (audit_auditors),
    /// leads (audit_leads), auditees (audit_auditees), inspections (audit_inspections), tasks
    /// (entity_tasks of the "Audit Management" module) and reminders (audit_reminders,
    /// audit_reminder_status). A write given a transaction runs on the transaction's connection.
    /// </summary>
    public partial class AuditRepo
    {
        /// <summary>
        /// Looked up by name in mimeto_modules to get the module id that entity_tasks rows carry.
        /// </summary>
        private const string AuditModuleName = "Audit Management";

        private async Task<int> ExecuteInAsync(string sql, object param, IDbTransaction transaction)
        {
            if (transaction == null)
                return await ExecuteAsync(sql, param).ConfigureAwait(false);
            // With a transaction the statement must run on transaction.Connection, because the
            // transaction is bound to that connection.
            return await transaction.Connection.ExecuteAsync(sql, param, transaction).ConfigureAwait(false);
        }

        private async Task<int> InsertInAsync(string sql, object param, IDbTransaction transaction)
        {
            if (transaction == null)
                return InsertReturningId(sql, param);
            // LAST_INSERT_ID is per connection, so it is appended to the same command on the
            // transaction's connection to return the new row's id. Without a transaction
            // InsertReturningId is called synchronously.
            return await transaction.Connection.ExecuteScalarAsync<int>(sql + " SELECT LAST_INSERT_ID();", param, transaction).ConfigureAwait(false);
        }

        private async Task<T> QueryFirstInAsync<T>(string sql, object param, IDbTransaction transaction)
        {
            // Both paths return the first row or the type's default, which is 0 for an int and
            // null for a string.
            if (transaction == null)
                return (await QueryListAsync<T>(sql, param).ConfigureAwait(false)).FirstOrDefault();
            return (await transaction.Connection.QueryAsync<T>(sql, param, transaction).ConfigureAwait(false)).FirstOrDefault();
        }

        private static string StatusName(int statusId)
        {
            // An id that is no member of AuditStatusEnum gives null instead of an exception from
            // the cast.
            return Enum.IsDefined(typeof(AuditStatusEnum), statusId) ? ((AuditStatusEnum)statusId).ToString() : null;
        }

        /// <summary>The organisation's active audit type with its checklist template (ConfigurationJson).</summary>
        public Task<AuditTypeDBO> GetAuditTypeById(int orgId, int auditTypeId)
        {
            // Only rows whose status equals RecordStatus.Active match, so an inactive or foreign
            // type gives null.
            return QueryFirstOrDefaultAsync<AuditTypeDBO>(@"SELECT id AS Id, name AS Name, short_code AS ShortCode, description AS Description,
                       organisation_id AS OrganisationId, configuration AS ConfigurationJson, status AS Status
                FROM audit_types WHERE id = @AuditTypeId AND organisation_id = @OrgId AND status = @Status;",
                new { AuditTypeId = auditTypeId, OrgId = orgId, Status = (int)RecordStatus.Active });
        }

        /// <summary>The organisation's, the site's and the audit type's short codes, for the audit UID.</summary>
        public AuditShortCodesDTO GetAuditShortCodesByOrgId(int orgId, int siteId, int auditTypeId)
        {
            // Three scalar subqueries in one row: a missing code becomes null in its own column
            // instead of losing the row. The site and type codes are tied to the organisation,
            // while the organisation code is looked up by id alone.
            return QueryList<AuditShortCodesDTO>(@"SELECT
                    (SELECT short_code FROM organisations WHERE id = @OrgId) AS OrganisationShortCode,
                    (SELECT short_code FROM incident_locations WHERE id = @SiteId AND organisation_id = @OrgId) AS SiteShortCode,
                    (SELECT short_code FROM audit_types WHERE id = @AuditTypeId AND organisation_id = @OrgId) AS AuditTypeShortCode;",
                new { OrgId = orgId, SiteId = siteId, AuditTypeId = auditTypeId }).FirstOrDefault();
        }

        public Task<List<string>> GetExistingAuditUids(int orgId)
        {
            // No status filter, so uids of inactive audits are returned as well.
            return QueryListAsync<string>("SELECT uid FROM audits WHERE organisation_id = @OrgId AND uid IS NOT NULL;", new { OrgId = orgId });
        }

        public Task<int> InsertAuditAsync(AuditDBO audit, IDbTransaction transaction)
        {
            // Parameters come from the AuditDBO properties by name, and the new audit id is
            // returned through InsertInAsync.
            return InsertInAsync(@"INSERT INTO audits
                    (uid, organisation_id, site_id, audit_type_id, status_id, name, description, scope, external_audit_lead_names,
                     start_date, end_date, due_date, audit_rating, created_on, created_by, status)
                VALUES
                    (@Uid, @OrganisationId, @SiteId, @AuditTypeId, @StatusId, @Name, @Description, @Scope, @ExternalAuditLeadNames,
                     @StartDate, @EndDate, @DueDate, @AuditRating, @CreatedOn, @CreatedBy, @Status);", audit, transaction);
        }

        /// <summary>The given task ids that are no active task of the organisation.</summary>
        public List<int> GetInvalidTaskIds(List<int> taskIds, int orgId)
        {
            var valid = QueryList<int>("SELECT id FROM tasks WHERE organisation_id = @OrgId AND status = @Status AND id IN @TaskIds;",
                new { OrgId = orgId, Status = (int)RecordStatus.Active, TaskIds = taskIds });
            // Except also removes duplicates: given [5, 5, 7] with only 7 valid, the result is
            // [5].
            return taskIds.Except(valid).ToList();
        }

        /// <summary>The given inspection ids that are active inspections of the organisation.</summary>
        public Task<List<int>> GetValidInspectionIds(List<int> inspectionIds, int orgId)
        {
            // Returns the valid ids, the reverse of GetInvalidTaskIds, and takes them from the
            // table, so a repeated input id appears once.
            return QueryListAsync<int>("SELECT id FROM inspections WHERE organisation_id = @OrgId AND status = @Status AND id IN @InspectionIds;",
                new { OrgId = orgId, Status = (int)RecordStatus.Active, InspectionIds = inspectionIds });
        }

        public Task<int> InsertAuditLeadsAsync(int auditId, List<int> userIds, int createdBy, IDbTransaction transaction)
        {
            // The parameter is a sequence of one object per user id, which Dapper executes once
            // per element, so each user gets a row and an empty list gives none.
            return ExecuteInAsync("INSERT INTO audit_leads (audit_id, user_id, created_by, status) VALUES (@AuditId, @UserId, @CreatedBy, @Status);",
                userIds.Select(id => new { AuditId = auditId, UserId = id, CreatedBy = createdBy, Status = (int)RecordStatus.Active }), transaction);
        }

        public Task<int> InsertAuditeesAsync(int auditId, List<int> userIds, int createdBy, IDbTransaction transaction)
        {
            return ExecuteInAsync("INSERT INTO audit_auditees (audit_id, user_id, created_by, status) VALUES (@AuditId, @UserId, @CreatedBy, @Status);",
                userIds.Select(id => new { AuditId = auditId, UserId = id, CreatedBy = createdBy, Status = (int)RecordStatus.Active }), transaction);
        }

        public Task<int> DeleteAuditLeadsByAuditIdAsync(int auditId, int modifiedBy, IDbTransaction transaction)
        {
            // Named as a delete, this sets the active rows inactive; followed by
            // InsertAuditLeadsAsync it replaces the lead list.
            return ExecuteInAsync("UPDATE audit_leads SET status = @Inactive, modified_by = @ModifiedBy WHERE audit_id = @AuditId AND status = @Active;",
                new { AuditId = auditId, ModifiedBy = modifiedBy, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }, transaction);
        }

        public Task<int> DeleteAuditeesByAuditIdAsync(int auditId, int modifiedBy, IDbTransaction transaction)
        {
            // Same soft replace as for leads; only rows still active are touched.
            return ExecuteInAsync("UPDATE audit_auditees SET status = @Inactive, modified_by = @ModifiedBy WHERE audit_id = @AuditId AND status = @Active;",
                new { AuditId = auditId, ModifiedBy = modifiedBy, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active }, transaction);
        }

        /// <summary>The name of the audit status (AuditStatusEnum); the statuses are the same for every organisation.</summary>
        public string GetAuditStatusName(int orgId, int statusId)
        {
            // orgId is not used; both overloads read the same enum.
            return StatusName(statusId);
        }

        public string GetAuditStatusNameById(int statusId)
        {
            return StatusName(statusId);
        }

        public string GetAuditTypeName(int orgId, int auditTypeId)
        {
            // Scoped to the organisation; a type from another organisation gives null.
            return QueryList<string>("SELECT name FROM audit_types WHERE id = @AuditTypeId AND organisation_id = @OrgId;",
                new { AuditTypeId = auditTypeId, OrgId = orgId }).FirstOrDefault();
        }

        public string GetAuditTypeNameById(int auditTypeId)
        {
            // Not scoped to any organisation, unlike GetAuditTypeName.
            return QueryList<string>("SELECT name FROM audit_types WHERE id = @AuditTypeId;", new { AuditTypeId = auditTypeId }).FirstOrDefault();
        }

        public string GetSiteNameById(int siteId)
        {
            return QueryList<string>("SELECT location_name FROM incident_locations WHERE id = @SiteId;", new { SiteId = siteId }).FirstOrDefault();
        }

        /// <summary>The names of the audit's external auditors, comma separated.</summary>
        public async Task<string> GetExternalAuditorNamesByAuditIdAsync(int auditId, IDbTransaction transaction = null)
        {
            // Ordered by id so the names keep the order they were saved in, and null names are
            // left out before joining.
            var names = await QueryListAsync<string>(@"SELECT external_auditor_name FROM audit_auditors
                WHERE audit_id = @AuditId AND status = 1 AND external_auditor_name IS NOT NULL ORDER BY id;", new { AuditId = auditId }, true, transaction);
            // Two names "A" and "B" give "A, B".
            return string.Join(", ", names);
        }

        /// <summary>The organisation's active audit.</summary>
        public Task<AuditDBO> GetAuditDetailsById(int orgId, int auditId)
        {
            // Adds due date, status and external lead names to the shared audit columns, for
            // active audits of the organisation only.
            return QueryFirstOrDefaultAsync<AuditDBO>($@"SELECT {AuditColumns}, a.status AS Status, a.due_date AS DueDate,
                       a.external_audit_lead_names AS ExternalAuditLeadNames
                FROM audits a WHERE a.id = @AuditId AND a.organisation_id = @OrgId AND a.status = @Status;",
                new { AuditId = auditId, OrgId = orgId, Status = (int)RecordStatus.Active });
        }

        /// <summary>Rewrites the audit's own columns; the audit's id when a row was changed, else 0.</summary>
        public async Task<int> UpdateAuditAsync(UpdateAuditRequestDto audit, IDbTransaction transaction)
        {
            // Parameters come from the DTO by property name, including
            // ExternalAuditLeadNamesSerialized. due_date is not set here but by
            // UpdateAuditDueDate, and modified_on takes the database's UTC time.
            int rows = await ExecuteInAsync(@"UPDATE audits
                SET site_id = @SiteId, audit_type_id = @AuditTypeId, status_id = @AuditStatusId, name = @Name, description = @Description,
                    scope = @Scope, start_date = @StartDate, end_date = @EndDate, audit_rating = @AuditRating,
                    external_audit_lead_names = @ExternalAuditLeadNamesSerialized, modified_on = UTC_TIMESTAMP()
                WHERE id = @Id AND status = 1;", audit, transaction).ConfigureAwait(false);
            // A missing or inactive audit matches no row, so the caller gets 0 instead of the id.
            return rows > 0 ? audit.Id : 0;
        }

        public Task<int> UpdateAuditDueDate(int auditId, DateTime? dueDate, int modifiedBy, IDbTransaction transaction)
        {
            // Unlike UpdateAuditAsync there is no status test, so an inactive audit's due date is
            // updated too.
            return ExecuteInAsync("UPDATE audits SET due_date = @DueDate, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP() WHERE id = @AuditId;",
                new { AuditId = auditId, DueDate = dueDate, ModifiedBy = modifiedBy }, transaction);
        }

        /// <summary>
        /// Links the audit to exactly the given tasks (entity_tasks of the audit module): links to
        /// other tasks are set inactive, tasks not linked yet get a link carrying the audit's UID.
        /// </summary>
        public async Task UpdateAuditAssociatedTasks(int auditId, List<int> taskIds, int modifiedBy, IDbTransaction transaction = null)
        {
            // Returns 0 when no module has the name, and the link rows are then written with
            // module id 0.
            var moduleId = await QueryFirstInAsync<int>("SELECT id FROM mimeto_modules WHERE name = @Name;", new { Name = AuditModuleName }, transaction)
                .ConfigureAwait(false);
            // The UID is read on its own (a plain read takes no lock on the audit row, which the
            // caller's update transaction may hold).
            var auditUid = await QueryFirstInAsync<string>("SELECT uid FROM audits WHERE id = @AuditId;", new { AuditId = auditId }, transaction)
                .ConfigureAwait(false);
            // One parameter object serves both statements, so the deactivate and insert steps see
            // the same task list.
            var parms = new { AuditId = auditId, AuditUid = auditUid, TaskIds = taskIds, ModuleId = moduleId, AssignedBy = modifiedBy,
                              Active = (int)RecordStatus.Active, Inactive = (int)RecordStatus.Inactive };
            // Runs before the insert: active links to tasks outside the list are set inactive, and
            // links to listed tasks stay as they are.
            await ExecuteInAsync(@"UPDATE entity_tasks SET status = @Inactive
                WHERE entity_id = @AuditId AND mimeto_module_id = @ModuleId AND status = @Active AND task_id NOT IN @TaskIds;", parms, transaction).ConfigureAwait(false);
            // Adds links only for listed ids found in tasks that have no active link yet. Example:
            // active links {1, 2} and taskIds [2, 3] end as 1 inactive, 2 kept, 3 inserted. No
            // organisation test happens here; GetInvalidTaskIds does that.
            await ExecuteInAsync(@"INSERT INTO entity_tasks (task_id, mimeto_module_id, entity_id, entity_uid, assigned_by, status)
                SELECT t.id, @ModuleId, @AuditId, @AuditUid, @AssignedBy, @Active
                FROM tasks t
                WHERE t.id IN @TaskIds AND NOT EXISTS (SELECT 1 FROM entity_tasks et WHERE et.task_id = t.id AND et.entity_id = @AuditId
                      AND et.mimeto_module_id = @ModuleId AND et.status = @Active);", parms, transaction).ConfigureAwait(false);
        }

        /// <summary>Links the audit to exactly the given inspections (audit_inspections).</summary>
        public async Task SaveAuditInspectionsAsync(int auditId, List<int> inspectionIds, int modifiedBy, IDbTransaction transaction)
        {
            // Same keep, deactivate and add pattern as the task links; modifiedBy becomes
            // created_by on the new rows.
            var parms = new { AuditId = auditId, InspectionIds = inspectionIds, ModifiedBy = modifiedBy,
                              Active = (int)RecordStatus.Active, Inactive = (int)RecordStatus.Inactive };
            await ExecuteInAsync(@"UPDATE audit_inspections SET status = @Inactive, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                WHERE audit_id = @AuditId AND status = @Active AND inspection_id NOT IN @InspectionIds;", parms, transaction).ConfigureAwait(false);
            // Only ids found in inspections with no active link are inserted, so saving the same
            // list twice adds nothing.
            await ExecuteInAsync(@"INSERT INTO audit_inspections (audit_id, inspection_id, created_by, created_on, status)
                SELECT @AuditId, i.id, @ModifiedBy, UTC_TIMESTAMP(), @Active FROM inspections i
                WHERE i.id IN @InspectionIds AND NOT EXISTS (SELECT 1 FROM audit_inspections ai
                      WHERE ai.audit_id = @AuditId AND ai.inspection_id = i.id AND ai.status = @Active);", parms, transaction).ConfigureAwait(false);
        }

        /// <summary>Stores the audit's checks (JSON) in its active checks row, adding the row when it has none.</summary>
        public async Task SaveAuditChecksAsync(int auditId, string checks, IDbTransaction transaction)
        {
            var parms = new { AuditId = auditId, Checks = checks, Status = (int)RecordStatus.Active };
            // Update first: the active row, if any, takes the new JSON and no second row is made.
            int rows = await ExecuteInAsync("UPDATE audit_checks SET checks = @Checks WHERE audit_id = @AuditId AND status = @Status;", parms, transaction)
                .ConfigureAwait(false);
            // A zero count is taken to mean no active row, and one is inserted.
            if (rows == 0)
                await ExecuteInAsync("INSERT INTO audit_checks (audit_id, checks, status, created_on) VALUES (@AuditId, @Checks, @Status, UTC_TIMESTAMP());",
                    parms, transaction).ConfigureAwait(false);
        }

        /// <summary>Replaces the audit's auditors: one row per internal auditor (user) and per external auditor name.</summary>
        public async Task SaveAuditAuditorsAsync(int auditId, List<int> userIds, List<string> externalNames, IDbTransaction transaction)
        {
            // Every active auditor row is set inactive first, so each save is a full replace and
            // old rows are never reused.
            await ExecuteInAsync("UPDATE audit_auditors SET status = @Inactive WHERE audit_id = @AuditId AND status = @Active;",
                new { AuditId = auditId, Active = (int)RecordStatus.Active, Inactive = (int)RecordStatus.Inactive }, transaction).ConfigureAwait(false);
            // Internal rows carry a null name and external rows a null user id; both branches cast
            // to int? and string so the two anonymous types match and can be concatenated. Null
            // lists count as empty and blank names are dropped: users [4] and names ["X", " "]
            // give two rows.
            var rows = (userIds ?? new List<int>()).Select(id => new { AuditId = auditId, UserId = (int?)id, Name = (string)null })
                .Concat((externalNames ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => new { AuditId = auditId, UserId = (int?)null, Name = n }))
                .Select(r => new { r.AuditId, r.UserId, r.Name, Status = (int)RecordStatus.Active }).ToList();
            // When both lists are empty nothing is inserted, and the audit keeps no active
            // auditors.
            if (rows.Any())
                await ExecuteInAsync("INSERT INTO audit_auditors (audit_id, user_id, external_auditor_name, status) VALUES (@AuditId, @UserId, @Name, @Status);",
                    rows, transaction).ConfigureAwait(false);
        }

        public Task<int> InsertAuditReminderAsync(AuditReminderDBO reminder, IDbTransaction transaction)
        {
            // UserIdRaw supplies user_id. The new reminder id is returned so that a status row can
            // then reference it through InsertAuditReminderStatusAsync.
            return InsertInAsync(@"INSERT INTO audit_reminders
                    (organisation_id, audit_id, user_id, days, hours, minutes, notification, email, whatsapp, reminder_time, audit_uid, created_by, created_on, status)
                VALUES
                    (@OrganisationId, @AuditId, @UserIdRaw, @Days, @Hours, @Minutes, @Notification, @Email, @Whatsapp, @ReminderTime, @AuditUid, @CreatedBy, @CreatedOn, @Status);",
                reminder, transaction);
        }

        public Task<int> InsertAuditReminderStatusAsync(AuditReminderStatusDBO status, IDbTransaction transaction)
        {
            // Returns the affected count, not the new row's id.
            return ExecuteInAsync(@"INSERT INTO audit_reminder_status
                    (organisation_id, reminder_id, audit_id, user_id, reminder_status, reminder_trigger_date, created_on)
                VALUES (@OrganisationId, @ReminderId, @AuditId, @UserId, @ReminderStatus, @ReminderTriggerDate, @CreatedOn);", status, transaction);
        }

        /// <summary>Sets the audit's reminders inactive, so the reminder job sends none of them.</summary>
        public Task<int> DeleteAuditRemindersByAuditId(int auditId, IDbTransaction transaction = null)
        {
            // Only the reminder rows change; the matching audit_reminder_status rows are left as
            // they are.
            return ExecuteInAsync("UPDATE audit_reminders SET status = @Inactive, modified_on = UTC_TIMESTAMP() WHERE audit_id = @AuditId AND status = @Active;",
                new { AuditId = auditId, Active = (int)RecordStatus.Active, Inactive = (int)RecordStatus.Inactive }, transaction);
        }
    }
}
