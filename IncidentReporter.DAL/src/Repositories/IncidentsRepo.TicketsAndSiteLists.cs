/*
 * Reads and writes the MySQL rows behind tickets, their history and extension requests, sites,
 * areas, escalation rules and organisation settings, all through Dapper. Most methods follow one
 * pattern: open the shared _conn, run one statement and close it in a finally block. The methods
 * that take a MySqlTransaction instead run on the transaction's connection and never open or close
 * it, so the caller must open the connection, order the calls and commit. Many queries keep only
 * rows whose status equals RecordStatus.Active. Site and role removals set rows to Inactive rather
 * than deleting them. The two site list queries share one FROM/WHERE builder.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// The name of an active area mapped to one of the organisation's sites, or an empty string.
        /// </summary>
        public string GetAreaNameById(int areaId, int orgId)
        {
            // The flag starts false so that if OpenConnection throws, CloseConnection still gets
            // false; otherwise it holds OpenConnection's result and the finally block passes it
            // back on every exit.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The area, its site mapping and the site's organisation must all match, so an
                // area mapped only to another organisation's sites gives no row. Both the area and
                // the mapping must be active. A missing row becomes an empty string, so callers
                // never get null.
                return _conn.QueryFirstOrDefault<string>(@"
                    SELECT a.area_name
                    FROM areas a
                    INNER JOIN area_sites ars ON ars.area_id = a.id AND ars.status = @Status
                    INNER JOIN incident_locations il ON il.id = ars.site_id AND il.organisation_id = @OrgId
                    WHERE a.id = @AreaId AND a.status = @Status
                    LIMIT 1", new { AreaId = areaId, OrgId = orgId, Status = (int)RecordStatus.Active }) ?? string.Empty;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Deletes a ticket of the organisation, as the organisation's other ticket deletions do; returns the
        /// rows removed.
        /// </summary>
        public int DeleteIncident(int incidentId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Matching on organisation_id as well as id means a ticket id from another
                // organisation deletes nothing and returns 0.
                return _conn.Execute("DELETE FROM incidents WHERE id = @IncidentId AND organisation_id = @OrgId",
                    new { IncidentId = incidentId, OrgId = orgId });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Removes the activity feed entries of a ticket.
        /// </summary>
        public int DeleteIncidentActivites(int incidentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only activities rows are removed. The ticket row itself is left alone, so this
                // and DeleteIncident are separate steps for the caller to combine.
                return _conn.Execute("DELETE FROM activities WHERE incident_id = @IncidentId", new { IncidentId = incidentId });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Sets a ticket's status (and its status row), comments, and the resolver when it is resolved.
        /// Returns the rows changed.
        /// </summary>
        public int ResolveIncidentStatus(IncidentDBO incident)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only an active ticket of the given organisation is changed. A zero
                // IncidentStatusId keeps the stored status row and null Comments keep the stored
                // comments. A null IncidentStatus, however, writes NULL into incident_status.
                // Example: IncidentStatus Resolved with ResolvedById 7 stamps resolved_on with the
                // UTC time and sets resolved_by to 7. Any other status leaves both columns as they
                // were.
                return _conn.Execute(@"UPDATE incidents
                                       SET incident_status = @IncidentStatus,
                                           incident_status_id = IF(@IncidentStatusId = 0, incident_status_id, @IncidentStatusId),
                                           comments = IFNULL(@Comments, comments),
                                           resolved_on = IF(@IsResolved, UTC_TIMESTAMP(), resolved_on),
                                           resolved_by = IF(@IsResolved, @ResolvedBy, resolved_by),
                                           modified = UTC_TIMESTAMP()
                                       WHERE id = @Id AND organisation_id = @OrganisationId AND status = @Active",
                    new
                    {
                        IncidentStatus = incident.IncidentStatus.HasValue ? (int?)incident.IncidentStatus.Value : null,
                        incident.IncidentStatusId,
                        incident.Comments,
                        IsResolved = incident.IncidentStatus == IncidentStatus.Resolved,
                        ResolvedBy = incident.ResolvedById,
                        incident.Id,
                        incident.OrganisationId,
                        Active = (int)RecordStatus.Active
                    });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Whether the organisation has resolution notifications on (organisations.resolution_notification).
        /// </summary>
        public bool GetIncidentsResolutionStatus(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // A missing organisation, a NULL column and any value other than 1 all give false.
                return _conn.ExecuteScalar<int?>("SELECT resolution_notification FROM organisations WHERE id = @OrgId", new { OrgId = orgId }) == 1;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The tickets assigned to the user, with the list's filters and paging.
        /// </summary>
        public List<IncidentDBO> GetAssignedIncidents(IncidentsFilter filter, int userId, out int recordCount)
        {
            // This overwrites the caller's filter object, replacing any AssignedTo list it already
            // held, before handing it to Get.
            filter.AssignedTo = new List<int> { userId };
            return Get(filter, out recordCount);
        }

        /// <summary>
        /// One page (offset PageNumber, PageLimit rows) of the history of the given tickets, newest first;
        /// recordCount counts them all.
        /// </summary>
        public List<IncidentHistoryDBO> GetIncidentHistory(IncidentHistoryFilter filter, List<int> incidentIds, out int recordCount)
        {
            // The count is set before the early return so the out parameter is always assigned.
            // With no ticket ids the method returns an empty list without touching the connection.
            recordCount = 0;
            if (incidentIds == null || !incidentIds.Any())
                return new List<IncidentHistoryDBO>();
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The count and page queries share this FROM/WHERE text, so the total matches the
                // rows being paged. Because both joins are LEFT, history rows whose user or status
                // row is missing are still counted and returned, with null names.
                const string from = @" FROM incident_history ih
                                LEFT JOIN users u ON u.id = ih.created_by
                                LEFT JOIN incident_statuses ts ON ts.id = ih.incident_status_id
                                WHERE ih.incident_id IN @IncidentIds";
                // Dapper expands the IncidentIds list into the IN clause.
                recordCount = _conn.ExecuteScalar<int>("SELECT COUNT(1)" + from, new { IncidentIds = incidentIds });
                // The id is a tie-breaker for entries with the same created time, which keeps the
                // order stable from one page to the next.
                var sql = @"SELECT ih.id AS Id, ih.incident_id AS IncidentId, ih.comments AS Comments,
                                   ih.incident_update_comments AS IncidentUpdateComments, ih.incident_status AS IncidentStatus,
                                   ih.incident_status_id AS IncidentStatusId, ts.name AS IncidentStatusName,
                                   ih.users_involved AS UsersInvolved, ih.created AS Created, ih.created_by AS CreatedById,
                                   u.display_name AS CreatedBy, u.photo AS CreatedByPicture, ih.modified AS Modified" + from +
                          " ORDER BY ih.created DESC, ih.id DESC";
                // With no filter, or a PageLimit of 0 or less, every entry is returned.
                if (filter != null && filter.PageLimit > 0)
                    sql += " LIMIT @Offset, @Limit";
                // PageNumber is used directly as the row offset, clamped at 0. Example: PageNumber
                // 20 with PageLimit 10 returns entries 21 to 30 in newest-first order.
                return _conn.Query<IncidentHistoryDBO>(sql, new
                {
                    IncidentIds = incidentIds,
                    Offset = Math.Max(0, filter?.PageNumber ?? 0),
                    Limit = filter?.PageLimit ?? 0
                }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The name of a ticket status of the organisation.
        /// </summary>
        public async Task<string> GetIncidentStatusNameAsync(int incidentStatusId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns null when the status id does not belong to the organisation. The finally
                // block runs only after the awaited query completes.
                return await _conn.QueryFirstOrDefaultAsync<string>(
                    "SELECT name FROM incident_statuses WHERE id = @Id AND organisation_id = @OrgId",
                    new { Id = incidentStatusId, OrgId = orgId });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Counts one more extension request on the ticket.
        /// </summary>
        public void IncrementTicketExtensionRequested(int ticketId, int orgId, MySqlTransaction transaction)
        {
            // IFNULL makes a NULL count become 1 on the first request. The row is matched on
            // organisation as well as id, so a foreign ticket is left unchanged.
            transaction.Connection.Execute(@"UPDATE incidents SET extensions_requested = IFNULL(extensions_requested, 0) + 1, modified = UTC_TIMESTAMP()
                                             WHERE id = @TicketId AND organisation_id = @OrgId",
                new { TicketId = ticketId, OrgId = orgId }, transaction);
        }

        /// <summary>
        /// Stores an extension request of a ticket (entity_extension_requests, as for tasks).
        /// </summary>
        public int InsertTicketEntityExtensionRequest(EntityTicketExtensionRequestDBO request)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Both statements go in one command on the same connection. LAST_INSERT_ID()
                // therefore returns the id generated by this INSERT, and ExecuteScalar returns it
                // as the new row's id.
                return _conn.ExecuteScalar<int>(@"INSERT INTO entity_extension_requests (entity_id, entity_type, org_id, current_due_date, requested_ext_date,
                                                      created_by, created_on, modified_by, modified_on, status)
                                                  VALUES (@EntityId, @EntityType, @OrgId, @CurrentDueDate, @RequestedExtDate,
                                                      @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                                                  SELECT LAST_INSERT_ID();",
                    new
                    {
                        request.EntityId, request.EntityType, request.OrgId, request.CurrentDueDate, request.RequestedExtDate,
                        request.CreatedBy, request.CreatedOn, request.ModifiedBy, request.ModifiedOn, Status = (int)request.Status
                    });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The latest active extension request of an entity, or null.
        /// </summary>
        public EntityTicketExtensionRequestDBO GetLatestExtensionRequestByEntityId(int entityId, string entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only active requests are considered. The id breaks ties between requests with
                // the same created_on, so the same row always wins.
                return _conn.QueryFirstOrDefault<EntityTicketExtensionRequestDBO>(@"
                    SELECT id AS Id, entity_id AS EntityId, entity_type AS EntityType, org_id AS OrgId, current_due_date AS CurrentDueDate,
                           requested_ext_date AS RequestedExtDate, created_by AS CreatedBy, created_on AS CreatedOn,
                           modified_by AS ModifiedBy, modified_on AS ModifiedOn, status AS Status
                    FROM entity_extension_requests
                    WHERE entity_id = @EntityId AND entity_type = @EntityType AND status = @Active
                    ORDER BY created_on DESC, id DESC LIMIT 1",
                    new { EntityId = entityId, EntityType = entityType, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Sets who a ticket is pending with and its status row.
        /// </summary>
        public void UpdateTicketPendingWithAndStatus(int ticketId, int orgId, string pendingWith, int statusId, MySqlTransaction transaction)
        {
            // Overwrites pending_with and incident_status_id outright; a null pendingWith stores
            // NULL. It runs inside the caller's transaction, so the change rolls back with it.
            transaction.Connection.Execute(@"UPDATE incidents SET pending_with = @PendingWith, incident_status_id = @StatusId, modified = UTC_TIMESTAMP()
                                             WHERE id = @TicketId AND organisation_id = @OrgId",
                new { TicketId = ticketId, OrgId = orgId, PendingWith = pendingWith, StatusId = statusId }, transaction);
        }

        /// <summary>
        /// Users of the site holding the role that the module's preferences inform (the site's EHS).
        /// </summary>
        public List<int> GetSiteEHSForIncidentUserIdFromPreferences(int orgId, int siteId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Module preferences name a role to inform. Users holding that role in the
                // organisation are then kept only if they belong to the site. GROUP BY returns
                // each user once, even when several preference rows or role rows lead to the same
                // user.
                return _conn.Query<int>(@"SELECT uar.user_id
                                 FROM module_assigned_to_preferences pref
                                 JOIN user_mimeto_role uar ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id AND uar.org_id = pref.organisation_id
                                 JOIN incident_sites i ON i.user_id = uar.user_id
                                 WHERE pref.organisation_id = @OrgId AND pref.mimeto_module_id = @ModuleId AND i.incident_location_id = @SiteId
                                   AND pref.status = @Status AND pref.inform_to_mimeto_role_id IS NOT NULL
                                 GROUP BY uar.user_id", new { OrgId = orgId, SiteId = siteId, ModuleId = moduleId, Status = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The number of active tickets per status (name and position) for the filter's organisations,
        /// sites, categories and creation period.
        /// </summary>
        public List<IncidentStatusCountDTO> GetTicketStatusCount(IncidentsFilter filter)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The inner join drops tickets with no matching status row. Statuses that have no
                // tickets do not appear at all, so callers get only non-zero counts.
                var sql = new StringBuilder(@"SELECT ts.name AS Status, ts.position AS StatusPosition, COUNT(i.id) AS Count
                                              FROM incidents i
                                              INNER JOIN incident_statuses ts ON ts.id = i.incident_status_id
                                              WHERE i.status = @Active");
                // Each clause is added only when its list has items, so a null or empty list means
                // no restriction on that column.
                if (filter.OrgId != null && filter.OrgId.Any()) sql.Append(" AND i.organisation_id IN @OrgIds");
                if (filter.LocationId != null && filter.LocationId.Any()) sql.Append(" AND i.location_id IN @LocationIds");
                if (filter.DivisionId != null && filter.DivisionId.Any()) sql.Append(" AND i.division_id IN @DivisionIds");
                // Both date bounds are inclusive and compare against the ticket's created column.
                if (filter.StartDate.HasValue) sql.Append(" AND i.created >= @StartDate");
                if (filter.EndDate.HasValue) sql.Append(" AND i.created <= @EndDate");
                // Grouping by id as well as name keeps two statuses that share a name as separate
                // rows.
                sql.Append(" GROUP BY ts.id, ts.name, ts.position");
                return _conn.Query<IncidentStatusCountDTO>(sql.ToString(), new
                {
                    Active = (int)RecordStatus.Active,
                    OrgIds = filter.OrgId,
                    LocationIds = filter.LocationId,
                    DivisionIds = filter.DivisionId,
                    filter.StartDate,
                    filter.EndDate
                }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The organisation's active areas, limited to the filter's sites when given.
        /// </summary>
        public async Task<List<AreaDropDownResponseDto>> GetOrgAreas(int orgId, AreaFilter filter)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // A null filter or an empty SiteId list both mean all of the organisation's sites.
                bool bySite = filter?.SiteId != null && filter.SiteId.Any();
                // An area mapped to several matching sites comes out of the joins once per site,
                // and DISTINCT folds those rows into one.
                var rows = await _conn.QueryAsync<AreaDropDownResponseDto>(@"
                    SELECT DISTINCT a.id AS Id, a.area_name AS AreaName
                    FROM areas a
                    INNER JOIN area_sites ars ON ars.area_id = a.id AND ars.status = @Active
                    INNER JOIN incident_locations il ON il.id = ars.site_id AND il.organisation_id = @OrgId
                    WHERE a.status = @Active" + (bySite ? " AND ars.site_id IN @SiteIds" : "") + @"
                    ORDER BY a.area_name",
                    new { OrgId = orgId, Active = (int)RecordStatus.Active, SiteIds = filter?.SiteId });
                return rows.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The names of the assets linked to a ticket.
        /// </summary>
        public List<string> GetAssetInvolvedByIncidentId(long incidentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Gives one name per link row, so an asset linked twice appears twice. A ticket
                // with no links gives an empty list.
                return _conn.Query<string>(@"SELECT a.name FROM incident_assets ia INNER JOIN assets a ON a.id = ia.asset_id
                                             WHERE ia.incident_id = @IncidentId", new { IncidentId = incidentId }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Stores a site's QR code image paths.
        /// </summary>
        public int UpdateSiteForQrCode(LocationDBO location)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Both paths are written as given, so a null path clears the stored one;
                // UpdateSiteForQrPdfPath instead keeps stored values.
                return _conn.Execute(@"UPDATE incident_locations SET qr_code_png_path = @QrCodeImage, qr_code_attendance_png_path = @AttendanceQrCodeImage
                                       WHERE id = @Id", new { location.QrCodeImage, location.AttendanceQrCodeImage, location.Id });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Stores a site's QR code PDF paths (a null path leaves the stored one).
        /// </summary>
        public int UpdateSiteForQrPdfPath(LocationDBO location)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // IFNULL lets a caller update only one of the two PDFs by leaving the other null.
                return _conn.Execute(@"UPDATE incident_locations SET qr_code_pdf_path = IFNULL(@QrCodePdf, qr_code_pdf_path),
                                           qr_code_attendance_pdf_path = IFNULL(@AttendanceQrCodePdf, qr_code_attendance_pdf_path)
                                       WHERE id = @Id", new { location.QrCodePdf, location.AttendanceQrCodePdf, location.Id });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The roles a site is open to.
        /// </summary>
        public List<int> GetSiteRoleIdsByLocationId(int locationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only active assignments are returned. Rows soft-deleted by
                // DeleteSiteRoleAssignments drop out of this list.
                return _conn.Query<int>("SELECT mimeto_role_id FROM site_role_assignments WHERE site_id = @SiteId AND status = @Active",
                    new { SiteId = locationId, Active = (int)RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Dapper runs the INSERT once for each element of the sequence, all inside the caller's
        /// transaction. A null Status is stored as Active. A null or empty list returns before the
        /// transaction is touched.
        /// </summary>
        public void InsertSiteRoleAssignments(List<SiteRoleAssignmentDBO> assignments, MySqlTransaction transaction)
        {
            if (assignments == null || !assignments.Any())
                return;
            transaction.Connection.Execute(@"INSERT INTO site_role_assignments (site_id, mimeto_role_id, created_on, created_by, status)
                                             VALUES (@SiteId, @MimetoRoleId, @CreatedOn, @CreatedBy, @Status)",
                assignments.Select(a => new { a.SiteId, a.MimetoRoleId, a.CreatedOn, a.CreatedBy, Status = (int)(a.Status ?? RecordStatus.Active) }), transaction);
        }

        /// <summary>
        /// Soft delete: the matching rows stay but become Inactive with a new modified_on. Adding a
        /// role back through InsertSiteRoleAssignments creates a new row rather than reviving the
        /// old one.
        /// </summary>
        public void DeleteSiteRoleAssignments(int locationId, List<int> roleIds, MySqlTransaction transaction)
        {
            transaction.Connection.Execute(@"UPDATE site_role_assignments SET status = @Inactive, modified_on = UTC_TIMESTAMP()
                                             WHERE site_id = @SiteId AND mimeto_role_id IN @RoleIds",
                new { SiteId = locationId, RoleIds = roleIds, Inactive = (int)RecordStatus.Inactive }, transaction);
        }

        /// <summary>
        /// Active tickets of the organisation created this (UTC) month.
        /// </summary>
        public int GetCurrentMonthIncidentsCount(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The month start is midnight on day 1 of the current UTC month. Example: any time
                // on the 17th counts tickets created from the 1st at 00:00 onward.
                var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
                return _conn.ExecuteScalar<int>("SELECT COUNT(1) FROM incidents WHERE organisation_id = @OrgId AND status = @Active AND created >= @MonthStart",
                    new { OrgId = orgId, Active = (int)RecordStatus.Active, MonthStart = monthStart });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The organisation's monthly ticket limit (organisations.incidents_per_month_limit); no limit when unset.
        /// </summary>
        public int GetIncidentsPerMonthLimit(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // A NULL limit or a missing organisation becomes int.MaxValue, so any count from
                // GetCurrentMonthIncidentsCount compares below it.
                return _conn.ExecuteScalar<int?>("SELECT incidents_per_month_limit FROM organisations WHERE id = @OrgId", new { OrgId = orgId }) ?? int.MaxValue;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The notification types a category notifies at once (its immediate escalation rows).
        /// </summary>
        public List<DivisionCronDetailDBO> GetCronDetails(int divisionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // A row counts as immediate only when its days, hours and minutes are all zero or
                // NULL. DISTINCT returns each notification type once, even if several such rows
                // share it.
                return _conn.Query<DivisionCronDetailDBO>(@"SELECT DISTINCT em.notification_type AS NotificationTypeId
                                      FROM escalate_master em
                                      WHERE em.division_id = @DivisionId AND IFNULL(em.days_after_escalation, 0) = 0
                                        AND IFNULL(em.hrs_after_escalation, 0) = 0 AND IFNULL(em.mins_after_escalation, 0) = 0",
                    new { DivisionId = divisionId }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// A category's later escalation levels (rows with a delay), each due that long after now.
        /// </summary>
        public List<CronInfo> GetEscalationCronLevels(int divisionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The delay is converted to minutes: days × 1440 + hours × 60 + minutes. Example:
                // 1 day, 2 hours and 30 minutes gives 1440 + 120 + 30 = 1590 minutes after Now.
                // Now is UtcNow passed from .NET, so NotificationTime is in UTC. A NULL user_id
                // gives UserId 0 and a NULL UserIds string.
                return _conn.Query<CronInfo>(@"SELECT em.id AS EscalatedMasterId, IFNULL(em.user_id, 0) AS UserId, CAST(em.user_id AS CHAR) AS UserIds,
                                          em.notification_type AS NotificationType,
                                          DATE_ADD(@Now, INTERVAL (IFNULL(em.days_after_escalation, 0) * 1440 + IFNULL(em.hrs_after_escalation, 0) * 60
                                                   + IFNULL(em.mins_after_escalation, 0)) MINUTE) AS NotificationTime
                                      FROM escalate_master em
                                      WHERE em.division_id = @DivisionId
                                        AND (IFNULL(em.days_after_escalation, 0) + IFNULL(em.hrs_after_escalation, 0) + IFNULL(em.mins_after_escalation, 0)) > 0",
                    new { DivisionId = divisionId, Now = DateTime.UtcNow }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The names of the given categories (comma-separated ids), joined by ", ".
        /// </summary>
        public string GetIncidentNameByDivisionId(string divisionIds)
        {
            // Blank, non-numeric, zero or negative pieces are dropped. Example: "3, x,0,5" gives
            // [3, 5]. If nothing valid remains, an empty string is returned without querying.
            var ids = (divisionIds ?? string.Empty).Split(',').Select(x => int.TryParse(x.Trim(), out int id) ? id : 0).Where(id => id > 0).ToList();
            if (!ids.Any())
                return string.Empty;
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Unknown ids are skipped, and an id listed twice gives one name. Names come back
                // in the database's order, not the input order.
                return string.Join(", ", _conn.Query<string>("SELECT division_name FROM organisation_divisions WHERE id IN @Ids", new { Ids = ids }));
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The raw page-flag JSON of the organisation's preferences.
        /// </summary>
        public string GetOrganisationPreferencesJson(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Gives null when the organisation has no preferences row. The JSON is returned as
                // stored, without parsing.
                return _conn.QueryFirstOrDefault<string>("SELECT page_flags FROM organisation_preferences WHERE org_id = @OrgId", new { OrgId = orgId });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// A site's module mappings: per module, whether any row exists and the module types it is open to.
        /// </summary>
        public Dictionary<int, SiteModuleMappingResult> GetSiteModuleAssociationsV2(int orgId, int siteId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var rows = _conn.Query<SiteModuleAssociationDbo>(@"SELECT module_id AS ModuleId, module_type_id AS ModuleTypeId, status AS Status
                                       FROM site_module_association WHERE organisation_id = @OrgId AND site_id = @SiteId",
                    new { OrgId = orgId, SiteId = siteId });
                // Only modules with at least one row become keys, so HasAnyMapping is always true
                // for present keys. ActiveTypeIds keeps only active rows that have a type id,
                // without duplicates, and may be empty. Example: module 4 with type 1 active, type
                // 2 inactive and a null type gives HasAnyMapping true and ActiveTypeIds [1].
                return rows.GroupBy(r => r.ModuleId).ToDictionary(g => g.Key, g => new SiteModuleMappingResult
                {
                    HasAnyMapping = true,
                    ActiveTypeIds = g.Where(r => r.Status == (short)RecordStatus.Active && r.ModuleTypeId.HasValue).Select(r => r.ModuleTypeId.Value).Distinct().ToList()
                });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The organisation's categories of a module, read from the module's own table (names from the
        /// module metadata), limited to the given ids when any.
        /// </summary>
        public List<SiteModuleTypeCategoryDto> GetCategoriesForModule(int orgId, string table, string idCol, string nameCol, string orgCol, List<int> typeIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Dapper parameters cannot stand for table or column names, so the four names are
                // placed into the text inside backticks. Only the organisation id and the type ids
                // are sent as parameters.
                var sql = $"SELECT `{idCol}` AS Id, `{nameCol}` AS Name FROM `{table}` WHERE `{orgCol}` = @OrgId";
                // A null or empty typeIds list returns all of the organisation's rows in that
                // table.
                if (typeIds != null && typeIds.Any())
                    sql += $" AND `{idCol}` IN @TypeIds";
                return _conn.Query<SiteModuleTypeCategoryDto>(sql, new { OrgId = orgId, TypeIds = typeIds }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// ST_AsText turns the geo_fence and center geometry columns into well-known text, which
        /// maps to the string properties GeoFenceText and CenterText.
        /// </summary>
        private const string SiteListSelect = @"SELECT l.id AS Id, l.location_name AS LocationName, l.short_code AS SiteShortCode,
                               l.organisation_id AS OrganisationId, l.location_address AS LocationAddress, l.latitude AS Latitude,
                               l.longitude AS Longitude, l.qr_code_png_path AS QrCodeImage, l.qr_code_attendance_png_path AS AttendanceQrCodeImage,
                               ST_AsText(l.geo_fence) AS GeoFenceText, ST_AsText(l.center) AS CenterText, l.zoom_level AS ZoomLevel,
                               l.permit_all_users AS AllowSiteAllUsers, l.permit_all_companies AS AllowSiteAllCompanies,
                               l.calendar_config AS CalendarConfigString, l.is_active AS IsActive, l.created_on AS CreatedOn";

        private static string SiteListWhere(SitesFilterParam filter, int? userId)
        {
            var where = new StringBuilder(" FROM incident_locations l WHERE l.organisation_id = @OrgId AND l.status = @Active");
            if (filter?.IsActive != null) where.Append(" AND l.is_active = @IsActive");
            if (!string.IsNullOrWhiteSpace(filter?.SearchTerm)) where.Append(" AND (l.location_name LIKE @Search OR l.short_code LIKE @Search)");
            if (userId != null) where.Append(" AND l.id IN (SELECT incident_location_id FROM incident_sites WHERE user_id = @UserId)");
            return where.ToString();
        }

        /// <summary>
        /// One page of the organisation's active sites (all when no paging), by name; limited to the user's
        /// sites when a user is given. totalRecords counts all matches.
        /// </summary>
        public List<LocationDBO> GetLocation(int orgId, SitesFilterParam filter, int? userId, out int totalRecords)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var where = SiteListWhere(filter, userId);
                // Search is always built, as "%%" when there is no term, but it is used only if
                // SiteListWhere added the LIKE clause. Offset is (PageNumber − 1) × PageLimit when
                // PageNumber is above 1. Example: page 3 with limit 20 skips 40 rows, while page 0
                // or 1 starts at row 0.
                var param = new
                {
                    OrgId = orgId,
                    Active = (int)RecordStatus.Active,
                    filter?.IsActive,
                    Search = "%" + filter?.SearchTerm + "%",
                    UserId = userId,
                    Offset = filter != null && filter.PageNumber > 1 && filter.PageLimit > 0 ? (filter.PageNumber - 1) * filter.PageLimit : 0,
                    Limit = filter?.PageLimit ?? 0
                };
                // The count uses the same WHERE text without ORDER or LIMIT, so totalRecords
                // covers every match, not just the page.
                totalRecords = _conn.ExecuteScalar<int>("SELECT COUNT(1)" + where, param);
                // Without a filter, or with a PageLimit of 0 or less, all matching sites are
                // returned in name order.
                var sql = SiteListSelect + where + " ORDER BY l.location_name" + (filter != null && filter.PageLimit > 0 ? " LIMIT @Offset, @Limit" : "");
                return _conn.Query<LocationDBO>(sql, param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The organisation's active sites as id and name, for dropdowns (the filter's user's sites when set).
        /// </summary>
        public List<LocationDropdownDTO> GetDropdownLocation(int orgId, SitesFilterParam filter)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Uses the same filter builder as GetLocation, but takes the user from
                // filter.UserId and never pages.
                var sql = "SELECT l.id AS Id, l.location_name AS LocationName" + SiteListWhere(filter, filter?.UserId) + " ORDER BY l.location_name";
                return _conn.Query<LocationDropdownDTO>(sql, new
                {
                    OrgId = orgId,
                    Active = (int)RecordStatus.Active,
                    filter?.IsActive,
                    Search = "%" + filter?.SearchTerm + "%",
                    filter?.UserId
                }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
