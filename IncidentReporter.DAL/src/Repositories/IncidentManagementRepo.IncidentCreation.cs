/*
 * Writes and reads the incident rows behind incident management: the incident itself, its checks,
 * approvers, processes, assets, status-change users, history comments, the ticket-to-FIR link, and
 * the lookups needed while raising one. The insert methods that take an IDbTransaction run on that
 * transaction's connection, so a caller can write an incident and its checks, approvers and ticket
 * mapping as one unit and commit or roll back once. The other members go through the class's
 * shared helpers or open and close `_conn` themselves. The incident id returned by
 * InsertIncidentAsync is what the child rows carry as their incident foreign key.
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
    /// Incident management incidents (FIRs), their checks, approvers, statuses, processes and assets,
    /// and the FIR raised from a ticket: the members that IncidentManagementBLL and IncidentsBLL call.
    /// </summary>
    public partial class IncidentManagementRepo
    {
        /// <summary>
        /// Inserts an incident and returns its new id, on the transaction's connection.
        /// </summary>
        public async Task<int> InsertIncidentAsync(IncidentManagementIncidentDBO incident, IDbTransaction transaction)
        {
            // The trailing SELECT LAST_INSERT_ID() returns the id generated on this connection, so
            // the insert and the select must share one connection, which passing the transaction
            // guarantees.
            const string sql = @"
                INSERT INTO incident_management_incidents
                    (uid, incident_date_time, site_id, category_id, department_id, treatment_of_injury, incident_description,
                     organisation_id, reported_by, status_id, created_by, created_on, modified_by, modified_on, status,
                     is_skip_investigation, area_id)
                VALUES
                    (@Uid, @IncidentDateTime, @SiteId, @CategoryId, @DepartmentId, @TreatmentOfInjury, @IncidentDescription,
                     @OrganisationId, @ReportedBy, @StatusId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status,
                     @IsSkipInvestigation, @AreaId);
                SELECT LAST_INSERT_ID();";
            // ExecuteScalarAsync returns the first column of the first row the batch yields; the
            // INSERT yields no rows, so the value is the new id. Property names of the incident
            // object bind to the @-names.
            return await transaction.Connection.ExecuteScalarAsync<int>(sql, incident, transaction);
        }

        /// <summary>
        /// Inserts the checks row of an incident and returns its id.
        /// </summary>
        public async Task<int> InsertIncidentChecksAsync(IncidentCheckDBO check, IDbTransaction transaction)
        {
            // The checks column is filled from ChecksString, so the caller must have serialised
            // the checks into that property before calling.
            const string sql = @"
                INSERT INTO incident_management_incident_checks
                    (incident_management_incident_id, checks, created_by, created_on, modified_by, modified_on, status)
                VALUES
                    (@IncidentManagementIncidentId, @ChecksString, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                SELECT LAST_INSERT_ID();";
            // An anonymous object is passed so that Status is sent as its integer value rather
            // than as the enum object.
            return await transaction.Connection.ExecuteScalarAsync<int>(sql, new
            {
                check.IncidentManagementIncidentId,
                check.ChecksString,
                check.CreatedBy,
                check.CreatedOn,
                check.ModifiedBy,
                check.ModifiedOn,
                Status = (int)check.Status
            }, transaction);
        }

        /// <summary>
        /// Inserts the approvers of an incident; returns the number of rows written.
        /// </summary>
        public async Task<int> BulkInsertIncidentApproversAsync(List<IncidentApproverDBO> approvers, IDbTransaction transaction)
        {
            // Null or empty input returns 0 without touching the database, which lets callers pass
            // an incident with no approvers.
            if (approvers == null || !approvers.Any())
                return 0;

            const string sql = @"
                INSERT INTO incident_management_incident_approvers
                    (incident_management_incident_id, mimeto_role_id, user_id, approver_name, email_address, approval_status_id,
                     is_approved, sequence, level_of_approver, created_by, created_on, modified_by, modified_on, status)
                VALUES
                    (@IncidentManagementIncidentId, @MimetoRoleId, @UserId, @ApproverName, @EmailAddress, @ApprovalStatusId,
                     @IsApproved, @Sequence, @LevelOfApprover, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);";
            // Dapper runs the statement once per element of an enumerable parameter and sums the
            // affected rows, so three approvers give one insert each and a result of 3.
            var rows = approvers.Select(a => new
            {
                a.IncidentManagementIncidentId,
                a.MimetoRoleId,
                a.UserId,
                a.ApproverName,
                a.EmailAddress,
                a.ApprovalStatusId,
                a.IsApproved,
                a.Sequence,
                LevelOfApprover = a.LevelOfApprover.ToString(),
                a.CreatedBy,
                CreatedOn = a.CreatedOn == default(DateTime) ? DateTime.UtcNow : a.CreatedOn,
                a.ModifiedBy,
                a.ModifiedOn,
                Status = (int)RecordStatus.Active
            });
            return await transaction.Connection.ExecuteAsync(sql, rows, transaction);
        }

        /// <summary>
        /// The active FIR mapped to a ticket, or null.
        /// </summary>
        public async Task<TicketFirMappingDbo> FetchExistingTicketFirMapping(int ticketId)
        {
            // Only an active mapping counts, and LIMIT 1 returns one row even if several active
            // mappings exist for the ticket; callers can use a non-null result to avoid raising a
            // second FIR for the same ticket.
            return await QueryFirstOrDefaultAsync<TicketFirMappingDbo>(@"
                SELECT id AS Id, ticket_id AS TicketId, fir_id AS FirId, created_by AS CreatedBy, created_on AS CreatedOn,
                       modified_by AS ModifiedBy, modified_on AS ModifiedOn, status AS Status
                FROM ticket_fir_mapping
                WHERE ticket_id = @TicketId AND status = @Status
                LIMIT 1", new { TicketId = ticketId, Status = (int)RecordStatus.Active });
        }

        /// <summary>
        /// Maps a FIR to the ticket it was raised from.
        /// </summary>
        public async Task MapFirToTicket(TicketFirMappingDbo mapping, IDbTransaction transaction)
        {
            // Runs on the transaction's connection, so the mapping is rolled back together with
            // the FIR if the caller's transaction fails.
            await transaction.Connection.ExecuteAsync(@"
                INSERT INTO ticket_fir_mapping (ticket_id, fir_id, created_by, created_on, modified_by, modified_on, status)
                VALUES (@TicketId, @FirId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status)",
                new
                {
                    mapping.TicketId,
                    mapping.FirId,
                    mapping.CreatedBy,
                    mapping.CreatedOn,
                    mapping.ModifiedBy,
                    mapping.ModifiedOn,
                    Status = (int)mapping.Status
                }, transaction);
        }

        /// <summary>
        /// For each of the given roles, one active user of the organisation holding that role with access to
        /// the site: role id -> user id. Roles with no such user are absent.
        /// </summary>
        public async Task<Dictionary<int, int>> FetchApproverIdsBasedOnMimetoRoleId(int orgId, int siteId, List<int> mimetoRoleIds)
        {
            // An empty or null role list returns an empty dictionary without querying.
            var result = new Dictionary<int, int>();
            if (mimetoRoleIds == null || !mimetoRoleIds.Any())
                return result;

            // The joins keep only active users of the organisation who hold the role and have an
            // incident_sites row for the site; MIN(u.id) picks the lowest user id when several
            // qualify. Example: roles [5, 5, 7], where users 12 and 30 hold role 5 at the site and
            // nobody holds role 7, give {5: 12}. Distinct() removes repeated role ids before
            // Dapper expands them into the IN list.
            var rows = await QueryListAsync<(int RoleId, int UserId)>(@"
                SELECT umr.mimeto_role_id AS RoleId, MIN(u.id) AS UserId
                FROM user_mimeto_role umr
                INNER JOIN users u ON u.id = umr.user_id AND u.status = @Active
                INNER JOIN incident_sites ins ON ins.user_id = u.id AND ins.incident_location_id = @SiteId
                WHERE umr.org_id = @OrgId AND umr.mimeto_role_id IN @RoleIds
                GROUP BY umr.mimeto_role_id",
                new { OrgId = orgId, SiteId = siteId, RoleIds = mimetoRoleIds.Distinct().ToList(), Active = (int)RecordStatus.Active });
            // Each role appears at most once because of the GROUP BY, so the indexer never
            // overwrites an entry.
            foreach (var row in rows)
                result[row.RoleId] = row.UserId;
            return result;
        }

        /// <summary>
        /// The organisation's active FIR category mapped to a ticket category (division), or null.
        /// </summary>
        public async Task<IncidentCategoryDBO> FetchFirCategoryByTicketCategory(int orgId, int ticketCategoryId)
        {
            // ORDER BY id makes the choice deterministic: when several active categories map to
            // the same ticket category, the one with the lowest id is returned.
            return await QueryFirstOrDefaultAsync<IncidentCategoryDBO>(IncidentCategorySelect + @"
                WHERE organisation_id = @OrgId AND ticket_category_id = @TicketCategoryId AND status = @Status
                ORDER BY id LIMIT 1",
                new { OrgId = orgId, TicketCategoryId = ticketCategoryId, Status = (int)RecordStatus.Active });
        }

        /// <summary>
        /// One active incident category of the organisation, or null.
        /// </summary>
        public async Task<IncidentCategoryDBO> GetIncidentCategoryById(int orgId, int categoryId)
        {
            // The organisation filter means an id belonging to another organisation returns null,
            // the same as a missing one.
            return await QueryFirstOrDefaultAsync<IncidentCategoryDBO>(IncidentCategorySelect + @"
                WHERE organisation_id = @OrgId AND id = @CategoryId AND status = @Status",
                new { OrgId = orgId, CategoryId = categoryId, Status = (int)RecordStatus.Active });
        }

        /// <summary>
        /// Shared column list for both category lookups; configuration is aliased to
        /// ConfigurationJson, so the raw JSON text lands in that property. Callers append their own
        /// WHERE clause to it.
        /// </summary>
        private const string IncidentCategorySelect = @"
                    SELECT id AS Id, category_name AS CategoryName, short_code AS ShortCode, configuration AS ConfigurationJson,
                           organisation_id AS OrganisationId, created_by AS CreatedBy, created_on AS CreatedOn,
                           modified_by AS ModifiedBy, modified_on AS ModifiedOn, status AS Status
                    FROM incident_management_incident_categories ";

        /// <summary>
        /// One active incident status of the organisation, or null.
        /// </summary>
        public async Task<IncidentStatusDBO> GetIncidentStatusById(int statusId, int organisationId)
        {
            // The parameter order is status id first, then organisation id, the reverse of the
            // category lookups.
            return await QueryFirstOrDefaultAsync<IncidentStatusDBO>(@"
                SELECT id AS Id, name AS Name, past_tense_name AS PastTenseName, position AS Position,
                       organisation_id AS OrganisationId
                FROM incident_management_incident_statuses
                WHERE id = @Id AND organisation_id = @OrganisationId AND status = @Status",
                new { Id = statusId, OrganisationId = organisationId, Status = (int)RecordStatus.Active });
        }

        /// <summary>
        /// Writes one process row per list item through ExecuteAsync, outside any transaction; a
        /// null list throws from Select before any SQL is sent.
        /// </summary>
        public async Task InsertIncidentManagementIncidentProcessesAsync(List<IncidentManagementIncidentProcessDBO> processes)
        {
            // Unlike the approver insert, each row keeps the status of its own item, cast to int.
            await ExecuteAsync(@"
                INSERT INTO incident_management_incident_processes
                    (incident_id, process_list_id, created_on, created_by, modified_on, modified_by, status)
                VALUES (@IncidentId, @ProcessListId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status)",
                processes.Select(p => new { p.IncidentId, p.ProcessListId, p.CreatedOn, p.CreatedBy, p.ModifiedOn, p.ModifiedBy, Status = (int)p.Status }));
        }

        /// <summary>
        /// Same shape as the process insert, for assets: per-item status, no transaction, and a
        /// null list throws from Select.
        /// </summary>
        public async Task InsertIncidentManagementIncidentAssetsAsync(List<IncidentManagementIncidentAssetDBO> assets)
        {
            await ExecuteAsync(@"
                INSERT INTO incident_management_incident_assets
                    (incident_id, asset_id, created_on, created_by, modified_on, modified_by, status)
                VALUES (@IncidentId, @AssetId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status)",
                assets.Select(a => new { a.IncidentId, a.AssetId, a.CreatedOn, a.CreatedBy, a.ModifiedOn, a.ModifiedBy, Status = (int)a.Status }));
        }

        /// <summary>
        /// The active processes of an incident, with their names.
        /// </summary>
        public async Task<List<IncidentManagementIncidentProcessDBO>> GetIncidentManagementProcessesAsync(int incidentId)
        {
            // LEFT JOIN keeps a process row even when its process_lists row is gone; ProcessName
            // is then null.
            return await QueryListAsync<IncidentManagementIncidentProcessDBO>(@"
                SELECT ip.id AS Id, ip.incident_id AS IncidentId, ip.process_list_id AS ProcessListId, pl.process_name AS ProcessName
                FROM incident_management_incident_processes ip
                LEFT JOIN process_lists pl ON pl.id = ip.process_list_id
                WHERE ip.incident_id = @IncidentId AND ip.status = @Status",
                new { IncidentId = incidentId, Status = (int)RecordStatus.Active });
        }

        /// <summary>
        /// The active assets of an incident, with their names.
        /// </summary>
        public async Task<List<IncidentManagementIncidentAssetDBO>> GetIncidentManagementAssetsAsync(int incidentId)
        {
            // LEFT JOIN keeps an asset row whose assets row is missing, with AssetName null.
            return await QueryListAsync<IncidentManagementIncidentAssetDBO>(@"
                SELECT ia.id AS Id, ia.incident_id AS IncidentId, ia.asset_id AS AssetId, a.name AS AssetName
                FROM incident_management_incident_assets ia
                LEFT JOIN assets a ON a.id = ia.asset_id
                WHERE ia.incident_id = @IncidentId AND ia.status = @Status",
                new { IncidentId = incidentId, Status = (int)RecordStatus.Active });
        }

        /// <summary>
        /// Records which user set an incident to a status.
        /// </summary>
        public async Task InsertIntoIncidentManagementStatusUsersAsync(int incidentId, int organisationId, int userId, int statusId)
        {
            // The time is always taken as UTC now, not passed by the caller, and the row is always
            // written as Active.
            await ExecuteAsync(@"
                INSERT INTO incident_management_status_users (incident_id, organisation_id, user_id, status_id, created_on, status)
                VALUES (@IncidentId, @OrganisationId, @UserId, @StatusId, @CreatedOn, @Status)",
                new { IncidentId = incidentId, OrganisationId = organisationId, UserId = userId, StatusId = statusId, CreatedOn = DateTime.UtcNow, Status = (int)RecordStatus.Active });
        }

        /// <summary>
        /// The approvers of the given incidents (active or not), with the user's or role's name.
        /// </summary>
        public async Task<List<IncidentApproverDBO>> GetApproversByIncidentIds(List<int> incidentIds)
        {
            // An empty id list returns an empty list without a query.
            if (incidentIds == null || !incidentIds.Any())
                return new List<IncidentApproverDBO>();

            // No status filter: inactive approvers are returned too. ApproverName prefers the
            // user's current display name and falls back to the name stored on the approver row
            // when there is no user or no display name.
            return await QueryListAsync<IncidentApproverDBO>(@"
                SELECT ia.id AS Id, ia.incident_management_incident_id AS IncidentManagementIncidentId,
                       ia.mimeto_role_id AS MimetoRoleId, ia.user_id AS UserId, ia.is_approved AS IsApproved,
                       ia.sequence AS Sequence, ia.level_of_approver AS LevelOfApprover, ia.status AS Status,
                       COALESCE(u.display_name, ia.approver_name) AS ApproverName, mr.name AS MimetoRoleName
                FROM incident_management_incident_approvers ia
                LEFT JOIN users u ON u.id = ia.user_id
                LEFT JOIN mimeto_roles mr ON mr.id = ia.mimeto_role_id
                WHERE ia.incident_management_incident_id IN @IncidentIds",
                new { IncidentIds = incidentIds });
        }

        /// <summary>
        /// True when the user is mapped to at least one of the sites.
        /// </summary>
        public bool UserHasAccessToSites(int userId, List<int> siteIds)
        {
            // A null or empty site list means no access, and the count query is skipped.
            if (siteIds == null || !siteIds.Any())
                return false;

            // The flag from OpenConnection is handed to CloseConnection in the finally block, so
            // closing is handled the same way even when the query throws.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // COUNT(1) > 0 gives true as soon as one mapping to any listed site exists; a user
                // mapped to several of the sites still yields true.
                return _conn.ExecuteScalar<int>(@"
                    SELECT COUNT(1) FROM incident_sites WHERE user_id = @UserId AND incident_location_id IN @SiteIds",
                    new { UserId = userId, SiteIds = siteIds }) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Writes an investigation history (comment) row.
        /// </summary>
        public int InsertInvestigationHistory(InvestigationHistoryDBO history)
        {
            // Synchronous, with the same open-then-close-in-finally pattern as
            // UserHasAccessToSites.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Comment is written to the comments column and EntityType is sent as its integer
                // value; the trailing SELECT LAST_INSERT_ID() returns the new row id, on the same
                // connection as the insert.
                return _conn.ExecuteScalar<int>(@"
                    INSERT INTO incident_management_investigation_history
                        (entity_id, entity_type, comments, commented_by, created_by, created_on, modified_by, modified_on, status)
                    VALUES (@EntityId, @EntityType, @Comment, @CommentedBy, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        history.EntityId,
                        EntityType = (int)history.EntityType,
                        history.Comment,
                        history.CommentedBy,
                        history.CreatedBy,
                        history.CreatedOn,
                        history.ModifiedBy,
                        history.ModifiedOn,
                        Status = (int)history.Status
                    });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// All investigation report UIDs of the organisation (for the next serial).
        /// </summary>
        public async Task<List<string>> GetExistingInvestigationReportUids(int orgId)
        {
            // Rows with a null investigation_uid are excluded. No ORDER BY and no status filter,
            // so inactive investigations count and the caller must find the highest serial itself.
            return await QueryListAsync<string>(@"
                SELECT investigation_uid FROM incident_management_investigation
                WHERE organisation_id = @OrgId AND investigation_uid IS NOT NULL",
                new { OrgId = orgId });
        }

        /// <summary>
        /// All incident UIDs of the organisation (for the next serial).
        /// </summary>
        public async Task<List<string>> GetExistingIncidentUids(int orgId)
        {
            // As with investigations, every non-null incident UID of the organisation is returned
            // unordered, including inactive incidents, so computing the next serial from them is
            // left to the caller.
            return await QueryListAsync<string>(@"
                SELECT uid FROM incident_management_incidents
                WHERE organisation_id = @OrgId AND uid IS NOT NULL",
                new { OrgId = orgId });
        }
    }
}
