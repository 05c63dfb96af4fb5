/*
 * Reads and writes organisation data through Dapper on the shared _conn connection: invoice
 * cleanup, organisation settings, preferences and severity updates, membership checks, and
 * dashboard statistics for divisions, locations, field staff and escalations. Each method keeps
 * the flag returned by OpenConnection and hands it to CloseConnection in a finally block, so the
 * close step runs whether the statement succeeds or throws. Time-based queries pass
 * DateTime.UtcNow as a parameter, and the database compares stored times against it. For invoice
 * cleanup, DeleteFromOrgInvoiceDetails must run before DeleteFromOrgInvoices because it finds the
 * detail rows through the org_invoices rows that the second method removes.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {
        /// <summary>
        /// Delete from organisation invoices
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteFromOrgInvoiceDetails(int orgId)
        {
            // Stays false unless the delete branch opens the connection, so CloseConnection(false)
            // is what runs when the organisation has no invoices.
            bool needsClose = false;
            int org_invoice_result = 0;
            try
            {
                #region Get Organisation Invoice Ids
                // This lookup runs before OpenConnection is called. It collects the org_invoices
                // ids whose detail rows are removed next, and the org_invoices rows must still
                // exist at this point.
                string org_invoice_query = @"SELECT id FROM org_invoices WHERE organisation_id=@orgId;";
                var param = new { orgId = orgId };
                List<int> orgInvoiceIds = _conn.Query<int>(org_invoice_query, param).ToList();
                #endregion

                //delete the orginvoices details
                if (orgInvoiceIds != null && orgInvoiceIds.Count > 0)
                {
                    // Dapper expands the list bound to @invoiceIds into a parenthesised value
                    // list, so ids 4, 9 and 12 become IN (@invoiceIds1, @invoiceIds2,
                    // @invoiceIds3). The count check above keeps an empty list from ever reaching
                    // this statement.
                    org_invoice_query = @"DELETE FROM org_invoice_details
                                 WHERE org_invoice_id IN @invoiceIds";
                    // The connection is opened only on the path that deletes, and the returned
                    // flag is what the finally block later uses.
                    needsClose = OpenConnection();
                    var parm = new { invoiceIds = orgInvoiceIds };
                    org_invoice_result = _conn.Execute(org_invoice_query, parm);
                }
                // This is the number of detail rows deleted, or 0 when the organisation has no
                // org_invoices rows.
                return org_invoice_result;
            }
            finally
            {
                CloseConnection(needsClose);
            }

        }

        /// <summary>
        /// Delete from organisation invoices
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteFromOrgInvoices(int orgId)
        {
            // The flag from OpenConnection is kept so the finally block can pass it back to
            // CloseConnection.
            bool needsClose = false;
            try
            {
                // This removes every org_invoices row of the organisation and returns the affected
                // row count. Run DeleteFromOrgInvoiceDetails first, because once these rows are
                // gone that method can no longer find the invoice ids.
                string org_invoices_query = @"DELETE FROM org_invoices
                                 WHERE organisation_id=@orgId";
                needsClose = OpenConnection();
                var parm = new { orgId = orgId };
                int org_invoice_result = _conn.Execute(org_invoices_query, parm);
                return org_invoice_result;
            }
            finally
            {
                CloseConnection(needsClose);
            }

        }

        /// <summary>
        /// Update organisation details.
        /// </summary>
        /// <param name="organisation"></param>
        /// <returns></returns>
        public int UpdateOrganisationDetails(OrganisationDBO organisation)
        {
            // The flag from OpenConnection is passed back to CloseConnection in the finally block,
            // even when Execute throws.
            bool needsClose = false;
            try
            {
                // The timestamp is written onto the caller's object, so the caller sees the new
                // ModifiedOn after the call. It is bound as @ModifiedOn below.
                organisation.ModifiedOn = DateTime.UtcNow;
                StringBuilder sb = new StringBuilder();
                // The fixed part of the SET list ends with a comma, so the next fragment must name
                // a column. Dapper binds each @Name from the property of the same name on
                // organisation, and @UserId fills both user_id and owner_id.
                sb.Append(@"update organisations o
                                SET o.email = @Email,
                                    o.organisation_name = @OrganisationName,
                                    o.modified_at = @ModifiedOn,
                                    o.enable_payments = @EnablePayments,
                                    o.address = @Address,
                                    o.is_close_organisation = @IsCloseOrganisation,
                                    o.user_id = @UserId,
                                    o.short_code = @OrganisationShortCode,
                                    o.call_out = @CallOut,
                                    o.calendar_config = @CalendarConfigString,
                                    o.geofencing_buffer_distance_meters = @GeofencingBufferDistanceMeters,
                                    o.owner_id = @UserId,");
                // When TimezoneId is null the column is left out, so the stored timezone stays as
                // it is instead of being cleared. The fragment ends with a comma for the allow_sms
                // assignment that follows.
                if (organisation.TimezoneId.HasValue)
                {
                    sb.Append(@" o.timezone_id = @TimezoneId,");
                }
                // This assignment has no trailing comma and closes the required part of the list.
                // The optional fragments after it each begin with their own comma, so keep this
                // line between the timezone fragment and the later ones.
                sb.Append("o.allow_sms = @AllowSms");
                // Only a non-null InvoiceId adds the invoice_id assignment. Without it, the stored
                // invoice_id is kept.
                if (organisation.InvoiceId != default(int))
                {
                    if (organisation.InvoiceId.HasValue)
                        sb.Append(",o.invoice_id = @InvoiceId");
                }
                // CenterText is handed to ST_GeomFromText as geometry text, for example POINT(10
                // 20). A null, empty or whitespace value leaves the stored center unchanged.
                if (!string.IsNullOrWhiteSpace(organisation.CenterText))
                {
                    sb.Append(", o.center = ST_GeomFromText(@CenterText)");
                }

                // The update is limited to the single organisation whose id is in organisation.Id.
                sb.Append(" WHERE o.id = @Id");

                needsClose = OpenConnection();
                // This returns the affected row count, which is 0 when no organisation has that
                // Id.
                return _conn.Execute(sb.ToString(), organisation);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Insert Invoice details
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public int InsertInvoiceDetails(PackageDBO package)
        {
            // The flag from OpenConnection is returned to CloseConnection in the finally block.
            bool needsClose = false;
            try
            {
                package.CreatedOn = DateTime.UtcNow;
                package.ModifiedOn = package.CreatedOn;				
				
                // Both statements go in one command. SELECT LAST_INSERT_ID() returns the id
                // generated by the INSERT on this same connection, and CreatedOn and ModifiedOn
                // are both set to one UtcNow value just before.
                string query = @"INSERT INTO invoices(start_date,end_date,package_id,organisation_id,created,modified,comments) VALUES(@StartDate,@EndDate,@PackageId,@OrganisationId,@CreatedOn,@ModifiedOn,@Comments);SELECT LAST_INSERT_ID();";
                needsClose = OpenConnection();
                // ExecuteScalar reads the first column of the first row, which is the new invoices
                // id, not a row count.
                return _conn.ExecuteScalar<int>(query, package);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// update invoice Details
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public int UpdateInvoiceAndComments(PackageDBO package)
        {
            bool needsClose = false;
            try
            {
                package.ModifiedOn = DateTime.UtcNow;
                // The WHERE clause needs both the organisation id and the invoice id to match, so
                // an InvoiceId that belongs to another organisation updates no rows and the method
                // returns 0. ModifiedOn has just been set on the caller's package object.
                string query = @"update invoices i
                                    SET i.package_id = @PackageId,
                                        i.start_date = @StartDate,
                                        i.end_date = @EndDate,
                                        i.modified = @ModifiedOn,
                                        i.comments = @Comments
                                        WHERE i.organisation_id = @OrganisationId and i.id=@InvoiceId;";
                needsClose = OpenConnection();
                // The result is the affected row count.
                var result = _conn.Execute(query, package);
                return result;
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Update Organisation Preferences
        /// </summary>
        /// <param name="preferences"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int UpdateOrganisationPreferencesByOrgId(string preferences, int orgId, string pageFlagJson)
        {
            bool needsClose = false;
            try
            {
                // This updates the existing row for the organisation and returns the row count. A
                // result of 0 means no organisation_preferences row has that org_id, and
                // InsertIntoOrganisationPreferences is the method that creates one.
                string query = @"UPDATE organisation_preferences
                                SET preferences = @preferences,
                                    page_flags = @pageFlagJson
                                WHERE org_id = @orgId";
                var param = new { preferences = preferences, orgId = orgId, pageFlagJson = pageFlagJson };
                needsClose = OpenConnection();
                // Both preferences and pageFlagJson are overwritten, so passing null for either
                // clears that column.
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Insert data into Organisation Preferences
        /// </summary>
        /// <param name="preferences"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public void InsertIntoOrganisationPreferences(string preferences, int orgId, string pageFlagJson = null)
        {
            bool needsClose = false;
            try
            {
                // This adds a new preferences row and returns nothing. pageFlagJson defaults to
                // null, which is stored when the caller omits it.
                string query = @"Insert into organisation_preferences(preferences, org_Id, page_flags) values (@preferences, @orgId, @pageFlagJson);";

                var param = new { preferences = preferences, orgId = orgId, pageFlagJson = pageFlagJson };
                needsClose = OpenConnection();

                _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Delete Invoice details
        /// </summary>
        /// <param name="InvoiceIds"></param> 
        /// <returns></returns>
        public int DeleteInvoiceDetails(List<int> InvoiceIds)
        {
            bool needsClose = false;
            try
            {
                // One statement string is reused for every id in the loop, and each id is sent as
                // its own Execute call.
                string query = @"DELETE FROM invoices where invoices.id = @Id;";
                needsClose = OpenConnection();

                // Each Execute stands alone, so if one throws, the ids already processed stay
                // deleted and the rest are skipped. An empty list runs nothing.
                foreach(int Id in InvoiceIds)
                {
                    var param = new { Id = Id };
                    _conn.Execute(query, param);
                }



                // The return value is 0 no matter how many invoices were deleted.
                return 0;
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Update organisation owner email
        /// </summary>
        /// <param name="organisation"></param>
        /// <returns></returns>
        public int UpdateOrganisationOwnerEmail(OrganisationDBO organisation)
        {
            bool needsClose = false;
            try
            {
                organisation.ModifiedOn = DateTime.UtcNow;
                // Only the email and the modification time change. ModifiedOn is set on the
                // caller's object just before this.
                string query = @"UPDATE organisations o
                                    SET o.email=@Email,
                                        o.modified_at=@ModifiedOn
                                WHERE o.id=@Id";
                needsClose = OpenConnection();
                return _conn.Execute(query, organisation);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Get Organisation IDs by Search Text.
        /// </summary>
        /// <param name="orgName"></param>
        /// <returns></returns>
        public int GetOrgIdByOrgName(string orgName)
        {
            bool needsClose = false;
            try
            {
                // This is a substring match restricted to rows with status = 1. If several
                // organisations match, the one the database returns first wins, because the result
                // is read with FirstOrDefault.
                string query = @"SELECT id 
                         FROM organisations 
                         WHERE organisation_name LIKE @orgName 
                         AND status = 1;";

                needsClose = OpenConnection();
                // The text is wrapped in wildcards, so "north" becomes "%north%" and matches any
                // name containing it. A % or _ inside orgName also acts as a wildcard, and a null
                // orgName gives "%%", which matches every active organisation.
                var param = new { orgName = "%" + orgName + "%" };
                var data = _conn.Query<int>(query, param);
                // For an int result, FirstOrDefault gives 0 when nothing matches, so callers must
                // treat 0 as "not found".
                return data.FirstOrDefault();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Update the Organisation Enable severity
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="enableSeverity"></param>
        /// <returns></returns>
        public int UpdateOrganisationEnableSeverity(int orgId, bool enableSeverity)
        {
            bool needsClose = false;
            try
            {
                DateTime modifiedOn = DateTime.UtcNow;
                // One UtcNow value is taken before the query and bound as @modifiedOn. The row
                // count returned is 0 when orgId does not exist.
                string query = @"UPDATE organisations 
                                    SET enable_severity = @EnableSeverity,
                                        modified_at = @modifiedOn
                                WHERE id=@orgId";
                needsClose = OpenConnection();
                var param = new { orgId = orgId, EnableSeverity = enableSeverity, modifiedOn = modifiedOn };
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Update Organisation Severity
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="severityConfig"></param>
        /// <returns></returns>
        public int UpdateOrganisationSeverity(int orgId, string severityConfig)
        {
            bool needsClose = false;
            try
            {
                DateTime modifiedOn = DateTime.UtcNow;
                // The severity configuration is stored as the given string without any check, and
                // a null severityConfig clears the column.
                string query = @"UPDATE organisations
                                    SET severity_config = @severityConfig,
                                        modified_at = @modifiedOn
                                WHERE id=@orgId";
                needsClose = OpenConnection();
                var param = new { orgId = orgId, severityConfig = severityConfig, modifiedOn = modifiedOn };
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }
        /// <summary>
        /// Get user organisation severity config
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public string GetOrganisationSeverityConfig(int orgId)
        {
            bool needsClose = false;
            try
            {
                // ExecuteScalar<string> returns the first column of the first row. It gives null
                // both when the organisation does not exist and when severity_config is NULL.
                string query = @"SELECT severity_config
                                 FROM organisations
                                 WHERE id=@orgId";
                var param = new { orgId = orgId };
                needsClose = OpenConnection();
                return _conn.ExecuteScalar<string>(query, param);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Gets Listed Associated Organisations Ids.
        /// </summary>
        /// <param name="currentUserId"></param>
        /// <returns></returns>
        public List<int> GetAssociatedOrganisation(int currentUserId)
        {
            bool needsClose = false;
            try
            {
                // GROUP BY makes each organisation id appear once, even if the user has several
                // active user_organisation rows for it.
                string query = @"select organisation_id from user_organisation where user_id = @Id and is_active=1 group by organisation_id;";
                var parm = new { Id = currentUserId };
                needsClose = OpenConnection();
                return _conn.Query<int>(query, parm).ToList();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Get a user is associated with an organisation
        /// </summary>
        /// <param name="currentUserId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public bool IsUserAssociatedWithOrg(int currentUserId, int orgId)
        {
            bool needsClose = false;
            try
            {
                // SELECT 1 with LIMIT 1 returns at most one row, so the check stops at the first
                // active membership it finds.
                string query = @"SELECT 1 FROM user_organisation 
                         WHERE user_id = @UserId 
                         AND organisation_id = @OrgId  AND is_active=1
                         LIMIT 1;";
                var param = new { UserId = currentUserId, OrgId = orgId };

                needsClose = OpenConnection();
                var result = _conn.Query<int>(query, param);
                // Any() is true when that row exists and false for an inactive or missing
                // membership.
                return result.Any();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Deletes Incident Stats Of Organisation
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteIncidentStats(int orgId)
        {
            bool needsClose = false;
            try
            {
                // This removes every incident_stats row of the organisation and returns how many
                // were deleted.
                string query = @"delete from incident_stats WHERE organisation_id=@orgId";
                needsClose = OpenConnection();
                var param = new { orgId = orgId };
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get location group by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetLocationIdsByOrgId(int orgId)
        {
            bool needsClose = false;
            try
            {
                // @Status is used for both the status and the is_active columns, so a location
                // counts only when both equal the active value. GROUP BY id makes each id appear
                // once.
                StringBuilder sb = new StringBuilder(@"select id
                                from incident_locations
                                where organisation_id = @orgId and status = @Status and is_active = @Status
                                group by id");
                // Dapper binds the RecordStatus.Active enum member as its underlying integer
                // value.
                var param = new { orgId = orgId, Status = RecordStatus.Active };
                needsClose = OpenConnection();
                return _conn.Query<int>(sb.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to statistics Field staff count by location
        /// </summary>
        /// <param name="incidentLocationId"></param>
        /// <returns></returns>
        public OrganisationLocations GetFieldStaffStatsForLocations(int incidentLocationId)
        {
            bool needsClose = false;
            try
            {
                // Each of the three subqueries counts incident_sites rows at this location whose
                // user has an active user_organisation row with one specific role_id, and each
                // count goes into its own column. A user with several such rows is counted once
                // per matching incident_sites row.
                StringBuilder sb = new StringBuilder(@"SELECT il.location_name as LocationName,
                                (select count(user_id) from incident_sites where incident_location_id = @incidentLocationId and user_id in 
                                    (select uo.user_id from user_organisation uo where uo.role_id = 2 and uo.status = 1 and uo.is_active = 1)) as PortalUsersCount,
                                (select count(user_id) from incident_sites where incident_location_id = @incidentLocationId and user_id in
                                    (select uo.user_id from user_organisation uo where uo.role_id = 1 and uo.status = 1 and uo.is_active = 1)) as AppUsersCount,
                                (select count(user_id) from incident_sites where incident_location_id = @incidentLocationId and user_id in
                                    (select uo.user_id from user_organisation uo where uo.role_id = 3 and uo.status = 1 and uo.is_active = 1)) as FieldStaffUsersCount
                                from incident_locations as il
                                where il.id = @incidentLocationId and il.status = @Status and il.is_active = @Status");
                var param = new { incidentLocationId = incidentLocationId, Status = RecordStatus.Active };
                needsClose = OpenConnection();
                // The result is null when the location does not exist or is not active, because
                // the outer WHERE then returns no row.
                return _conn.Query<OrganisationLocations>(sb.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get org divisions
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetDivisionIdsByOrgId(int orgId)
        {
            bool needsClose = false;
            try
            {
                // Only divisions with status = 1 are returned, and each id appears once.
                StringBuilder sb = new StringBuilder(@"select id
                                from organisation_divisions
                                where organisation_id = @orgId and status = 1
                                group by id");
                var param = new { orgId = orgId };
                needsClose = OpenConnection();
                return _conn.Query<int>(sb.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to gets field staff stats
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public FieldStaffStatsDBO GetFieldStaffStats(int orgId, List<int> escalateUserIds)
        {
            bool needsClose = false;
            try
            {
                // This is a single row of four scalar subqueries, and each alias maps to a
                // property of FieldStaffStatsDBO. FieldStaffsAdded counts only users in
                // escalateUserIds. The escalation count keeps cron rows whose notification_time is
                // at or after @Today: a notification at 10:05 checked at 10:00 gives TIMESTAMPDIFF
                // of -300, which passes <= 0. The two assignment counts differ only in the
                // incident_statuses position they match.
                StringBuilder sb = new StringBuilder(@"
                            SELECT 
                                -- Total Field Staffs Added
                                (
                                    SELECT COUNT(uo.id)
                                    FROM user_organisation uo
                                    WHERE uo.role_id = 3
                                      AND uo.organisation_id = @OrgId
                                      AND uo.status = @Status
                                      AND uo.user_id IN @EscalateUserIds
                                      AND uo.is_active = @Status
                                ) AS FieldStaffsAdded,

                                -- Field Staffs Escalated
                                (
                                    SELECT COUNT(ec.escalated_master_id)
                                    FROM escalate_cron ec
                                    LEFT JOIN escalate_master em ON em.id = ec.escalated_master_id
                                    LEFT JOIN user_organisation uo ON uo.user_id = em.user_id
                                    WHERE uo.role_id = 3
                                      AND uo.organisation_id = @OrgId
                                      AND uo.status = @Status
                                      AND uo.is_active = @Status
                                      AND TIMESTAMPDIFF(SECOND, ec.notification_time, @Today) <= 0
                                ) AS FieldStaffsEscalated,

                                -- Assigned to Resolved
                                (
                                    SELECT COUNT(i.assigned_to)
                                    FROM incidents i
                                    INNER JOIN incident_statuses ts 
                                        ON ts.id = i.incident_status_id
                                       AND ts.organisation_id = i.organisation_id
                                       AND ts.status = @Status
                                    LEFT JOIN user_organisation uo ON uo.user_id = i.assigned_to
                                    WHERE ts.position = @ResolvedStatusPosition
                                      AND uo.role_id = 3
                                      AND uo.organisation_id = @OrgId
                                      AND uo.status = @Status
                                      AND uo.is_active = @Status
                                      AND i.status = @Status
                                ) AS FieldStaffsAssignedToResolved,

                                -- Assigned to Open
                                (
                                    SELECT COUNT(i.assigned_to)
                                    FROM incidents i
                                    INNER JOIN incident_statuses ts 
                                        ON ts.id = i.incident_status_id
                                       AND ts.organisation_id = i.organisation_id
                                       AND ts.status = @Status
                                    LEFT JOIN user_organisation uo ON uo.user_id = i.assigned_to
                                    WHERE ts.position = @OpenStatusPosition
                                      AND uo.role_id = 3
                                      AND uo.organisation_id = @OrgId
                                      AND uo.status = @Status
                                      AND uo.is_active = @Status
                                      AND i.status = @Status
                                ) AS FieldStaffsAssignedToOpen
                        ");

                // Status 1 is used for every status and is_active filter. The resolved and open
                // counts compare incident_statuses.position with 2 and 1. Dapper expands
                // EscalateUserIds into the IN list of the first subquery.
                var param = new { OrgId = orgId, EscalateUserIds = escalateUserIds, Today = DateTime.UtcNow
                    , Status = 1
                    , ResolvedStatusPosition = 2
                    , OpenStatusPosition = 1};
                needsClose = OpenConnection();
                var result = _conn.Query<FieldStaffStatsDBO>(sb.ToString(), param);
                // Aggregate subqueries always produce one row, so FirstOrDefault returns the
                // counts, which are 0 when nothing matches.
                return result.FirstOrDefault();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get user ids from escalate master
        /// </summary>
        /// <returns></returns>
        public List<int> GetUserIdEscalateMaster()
        {
            bool needsClose = false;
            try
            {
                // This returns each user id found in escalate_master once. The time test sits in
                // the ON clause of the LEFT JOIN, so it decides only which cron rows are joined,
                // not which escalate_master rows are returned.
                StringBuilder sb = new StringBuilder(
                                @"Select distinct user_id 
                                  from escalate_master em 
                                  left join escalate_cron ec on ec.escalated_master_id = em.id and timestampdiff(second, ec.notification_time, @today) <= 0");
                var param = new { today = DateTime.UtcNow };
                needsClose = OpenConnection();
                return _conn.Query<int>(sb.ToString(), param).ToList();

            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get user ids for field staff by org id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetFieldStaffUserIdsByOrgId(int orgId)
        {
            bool needsClose = false;
            try
            {
                // This returns each active user with role_id 3 in the organisation once. The list
                // matches the shape that GetFieldStaffStats takes as escalateUserIds.
                StringBuilder sb = new StringBuilder(
                                @"SELECT distinct user_id
                                  from user_organisation
                                  where role_id = 3 and status = 1 and organisation_id = @orgId and is_active=1");
                var param = new { orgId = orgId };
                needsClose = OpenConnection();
                return _conn.Query<int>(sb.ToString(), param).ToList();

            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get user ids from escalate master
        /// </summary>
        /// <returns></returns>
        public List<string> GetEscalateMasterUserIds()
        {
            bool needsClose = false;
            try
            {
                // The query is like GetUserIdEscalateMaster but has no time condition, and it
                // reads user_id as strings instead of ints.
                StringBuilder sb = new StringBuilder(
                                @"SELECT distinct user_id
                                  from escalate_master");
                needsClose = OpenConnection();
                return _conn.Query<string>(sb.ToString()).ToList();

            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to statistics Field staff count by Divisions
        /// </summary>
        /// <param name="divisionId"></param>
        /// <returns></returns>
        public OrganisationDivisions GetFieldStaffStatsForDivisions(int divisionId)
        {
            bool needsClose = false;
            try
            {
                // Each subquery counts division_field_staff rows of this division for one role_id,
                // and each count goes into its own column. The result is null when the division is
                // missing or its status is not 1.
                StringBuilder sb = new StringBuilder(@"SELECT od.division_name as DivisionName,
                                 (select count(user_id) from division_field_staff where division_id = @divisionId and role_id = 2) as PortalUsersCount,
                                 (select count(user_id) from division_field_staff where division_id = @divisionId and role_id = 1) as AppUsersCount,
                                 (select count(user_id) from division_field_staff where division_id = @divisionId and role_id = 3) as FieldStaffUsersCount
                                 from organisation_divisions as od
                                 where od.id = @divisionId and od.status = 1");
                var param = new { divisionId = divisionId };
                needsClose = OpenConnection();
                return _conn.Query<OrganisationDivisions>(sb.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get count of escalated and max escalation level
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public DivisionStatsDBO GetDivisionStats(int orgId)
        {
            bool needsClose = false;
            try
            {
                // MaxEscalationLevel counts escalate_master rows per division and takes the
                // largest count. MinEscalationLevel starts from the divisions, so a division with
                // no entries counts 0 and can be the minimum. The two escalation counts keep cron
                // rows whose notification date equals today's date. AvgResolutionHours truncates
                // each gap to whole hours, so 90 minutes counts as 1, and it is NULL when no
                // resolved incident exists.
                StringBuilder sb = new StringBuilder(@"SELECT (select max(EscalationLevel) from (select count(em.id) as EscalationLevel from escalate_master em left join organisation_divisions od on od.id = em.division_id where od.organisation_id = @orgId and od.status = 1 group by em.division_id) as MaxEscalation) as MaxEscalationLevel,
                                 (select min(EscalationLevel) from (select count(em.id) as EscalationLevel from organisation_divisions od left join escalate_master em on od.id = em.division_id where od.organisation_id = @orgId and od.status = 1 group by em.division_id) as MinEscalation) as MinEscalationLevel,
                                 (select count(ec.id) from escalate_cron ec left join incidents i on i.id = ec.incident_id where i.organisation_id = @orgId and i.status = 1 and DATEDIFF(ec.notification_time, @today) = 0) as IncidentsEscalated,
                                 (select count(em.user_id) from escalate_master em left join escalate_cron ec on ec.escalated_master_id = em.id left join incidents i on i.id = ec.incident_id where i.organisation_id = @orgId and DATEDIFF(ec.notification_time, @today) = 0) as UsersNotified,
                                 (select AVG(TIMESTAMPDIFF(hour, created, resolved_on)) from incidents where organisation_id = @orgId and incident_status = 'Resolved' and status = 1) as AvgResolutionHours,
                                 (select count(id) from incidents where organisation_id = @orgId and status = 1) as TotalIncidents");
                // @today is UtcNow, so "today" in the DATEDIFF tests is the UTC date, not the
                // organisation's local date.
                var param = new { orgId = orgId, today = DateTime.UtcNow };
                needsClose = OpenConnection();
                return _conn.Query<DivisionStatsDBO>(sb.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get max escalation divisions
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<string> GetMaxEscalationLevelDivisions(int orgId)
        {
            bool needsClose = false;
            try
            {
                // Escalate_master rows are grouped per division, and the query keeps the divisions
                // whose row count equals the largest count in the organisation. For example, with
                // A=3, B=3 and C=1, both A and B are returned, because ties are not broken.
                StringBuilder sb = new StringBuilder(@"SELECT od.division_name
                                  from organisation_divisions od
                                  left join escalate_master em on em.division_id = od.id
                                  where od.organisation_id = @orgId and od.status = 1
                                  group by em.division_id
                                  having count(em.division_id) = (select max(occurrences) from (select count(em.division_id) as occurrences from escalate_master em left join organisation_divisions od on od.id = em.division_id where od.organisation_id = @orgId and od.status = 1
                                  group by em.division_id) as t)");
                // Only orgId is bound, and the same value fills both @orgId placeholders.
                var param = new { orgId = orgId };
                needsClose = OpenConnection();
                return _conn.Query<string>(sb.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get min escalation divisions
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<string> GetMinEscalationLevelDivisions(int orgId)
        {
            bool needsClose = false;
            try
            {
                // The minimum is computed with count(em.id) over divisions left-joined to
                // escalate_master, so a division with no entries gives 0. For example, with A=2
                // and B=0 the minimum is 0.
                StringBuilder sb = new StringBuilder(@"SELECT od.division_name
                                  from organisation_divisions od
                                  left join escalate_master em on em.division_id = od.id
                                  where od.organisation_id = @orgId and od.status = 1
                                  group by em.division_id
                                  having count(em.division_id) = (select min(occurrences) from (select count(em.id) as occurrences from organisation_divisions od left join escalate_master em on od.id = em.division_id where od.organisation_id = @orgId and od.status = 1
                                  group by em.division_id) as t)");
                var param = new { orgId = orgId };
                needsClose = OpenConnection();
                return _conn.Query<string>(sb.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get max escalation divisions
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<string> GetMaxEscalationDivisions(int orgId)
        {
            bool needsClose = false;
            try
            {
                // The subquery counts escalate_cron rows with notification_time at or after @today
                // for each division of the organisation. The largest of these counts is the value
                // the HAVING clause compares each division's escalate_master row count against.
                StringBuilder sb = new StringBuilder(@"SELECT od.division_name
                                  from organisation_divisions od
                                  left join escalate_master em on em.division_id = od.id
                                  where od.organisation_id = @orgId and od.status = 1
                                  group by em.division_id
                                  having count(em.division_id) = (select max(occurrences) from (select count(ec.id) as occurrences from organisation_divisions od left join escalate_master em on od.id = em.division_id left join escalate_cron ec on ec.escalated_master_id = em.id where od.organisation_id = @orgId and od.status = 1 and timestampdiff(second, ec.notification_time, @today) <= 0
                                  group by em.division_id) as t)");
                var param = new { orgId = orgId, today = DateTime.UtcNow };
                needsClose = OpenConnection();
                return _conn.Query<string>(sb.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to get those divisions where no users are notified
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<string> GetNoEscalationDivisions(int orgId)
        {
            bool needsClose = false;
            try
            {
                // This keeps divisions that have at least one cron row with notification_time
                // before @today, since a positive TIMESTAMPDIFF means the notification is in the
                // past. A division with no cron rows gives NULL there and is left out. DISTINCT
                // removes repeated names.
                StringBuilder sb = new StringBuilder(@"SELECT distinct od.division_name
                                  from organisation_divisions od
                                  left join escalate_master em on em.division_id = od.id
                                  left join escalate_cron ec on ec.escalated_master_id = em.id
                                  where od.organisation_id = @orgId and od.status = 1 and timestampdiff(second, ec.notification_time, @today) > 0");
                var param = new { orgId = orgId, today = DateTime.UtcNow };
                needsClose = OpenConnection();
                return _conn.Query<string>(sb.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }

        /// <summary>
        /// Method to gets division flags stats
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public DivisionFlagStats GetDivisionFlagStats(int orgId)
        {
            bool needsClose = false;
            try
            {
                // Each subquery counts the organisation's active divisions that have one flag
                // column set to 1. Because the column is filtered to 1, count(column) equals the
                // number of such divisions. For example, 5 active divisions with 2 anonymous gives
                // AnonymousReportingCount = 2.
                StringBuilder sb = new StringBuilder(@"SELECT (select count(anonymous_reporting) from organisation_divisions where organisation_id = @orgId and anonymous_reporting = 1 and status = 1) as AnonymousReportingCount,
                                 (select count(duplicate_detection) from organisation_divisions where organisation_id = @orgId and duplicate_detection = 1 and status = 1) as DuplicateDetectionCount,
                                 (select count(assets_enabled) from organisation_divisions where organisation_id = @orgId and assets_enabled = 1 and status = 1) as AssetsEnabledCount,
                                 (select count(users_enabled) from organisation_divisions where organisation_id = @orgId and users_enabled = 1 and status = 1) as UsersEnabledCount,
                                 (select count(media_enabled) from organisation_divisions where organisation_id = @orgId and media_enabled = 1 and status = 1) as MediaEnabledCount,
                                 (select count(incidents_in_geofence_only) from organisation_divisions where organisation_id = @orgId and incidents_in_geofence_only = 1 and status = 1) as IncidentsInGeofenceOnlyCount,
                                 (select count(permit_all_app_users) from organisation_divisions where organisation_id = @orgId and permit_all_app_users = 1 and status = 1) as PermitAllAppUsersCount,
                                 (select count(permit_all_field_staff) from organisation_divisions where organisation_id = @orgId and permit_all_field_staff = 1 and status = 1) as PermitAllFieldStaffCount");
                var param = new { orgId = orgId };
                needsClose = OpenConnection();
                // The SELECT has no FROM, so it always yields exactly one row, and all counts are
                // 0 for an organisation with no active divisions.
                return _conn.Query<DivisionFlagStats>(sb.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(needsClose);
            }
        }
    }
}
