/*
 * Data access for the notification features: broadcast notifications and their per-user
 * deliveries, message templates, the activity feed, per-module alerts, pending-approval counters
 * for several modules, and a per-user push history. Nearly every method follows the same path:
 * build parameters and, where filters apply, assemble the SQL text with a StringBuilder, then open
 * the inherited _conn, run one Dapper command, and close it in a finally block. The only state
 * shared between calls is that inherited connection; GetNotificationEntitiesAsync is the one
 * method that instead hands a delegate to the base class's ExecuteQueryAsync. The paged lists send
 * the row query and SELECT FOUND_ROWS() as one batch and read both result sets from one
 * QueryMultiple reader. Per-user rows point at a header row by its id, so CreateNotification or
 * InsertModuleNotification has to run first and its returned id has to be copied onto the delivery
 * rows.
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
    /// <summary>
    /// Repository over the notification, template, activity, module-alert and push-history tables,
    /// plus the pending-approval counters. Every method pairs OpenConnection with
    /// CloseConnection(isOpened) in a finally block, passing the flag returned by OpenConnection to
    /// CloseConnection.
    /// </summary>
    public class NotificationsRepo : BaseRepo
    {
        /// <summary>
        /// Passes an existing MySqlConnection to BaseRepo, which owns the _conn field that every
        /// method here reads.
        /// </summary>
        public NotificationsRepo(MySqlConnection conn) : base(conn) { }
        /// <summary>
        /// Takes a connection string instead of a connection object; the connection itself is built
        /// in BaseRepo, not here.
        /// </summary>
        public NotificationsRepo(string connectionString) : base(connectionString) { }
        /// <summary>
        /// Overwrites the caller's CreatedOn, ModifiedOn and NotificationStatus, so every new
        /// notification starts as Pending with identical created and modified UTC stamps. The
        /// INSERT and LAST_INSERT_ID run as one batch on the same connection, which is why the new
        /// id comes back from a single call.
        /// </summary>
        public long CreateNotification(NotificationDBO notification)
        {
            // The flag starts as false so that, if anything throws before OpenConnection returns,
            // the finally block still calls CloseConnection with a defined value.
            var isOpened = false;
            try
            {
                // The caller's object is changed in place, so after the call it still holds the
                // stamps and the Pending status that were written, even if the INSERT then throws.
                notification.CreatedOn = DateTime.UtcNow;
                notification.ModifiedOn = notification.CreatedOn;
                notification.NotificationStatus = NotificationStatus.Pending;
                // The connection is opened only after the values are prepared, so no work on the
                // object happens while it is held open.
                isOpened = OpenConnection();
                // Dapper binds each @name to the property of the same name on the object, so
                // PortalNotificationType is what fills the notification_type column. The int from
                // LAST_INSERT_ID is widened to the long return type.
                return _conn.ExecuteScalar<int>(@"INSERT INTO notifications(id,owner_id,organisation_id,
                                        description,notification_type,notification_status,created,
                                        modified,link_url,file_url,file_type,video_url,
                                        notification_deliver_type,schedule_time)
                                        VALUES(@Id,@OwnerId,@OrganisationId,@Description,
                                        @PortalNotificationType,@NotificationStatus,@CreatedOn,
                                        @ModifiedOn,@LinkUrl,@FileUrl,@FileType,@VideoUrl,
                                        @NotificationDeliverType,@ScheduleTime);
                                        SELECT LAST_INSERT_ID();", notification);
            }
            finally
            {
                // Runs on success and on exception alike, so a failed INSERT does not skip
                // CloseConnection.
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns null when no notification has this id. Soft-deleted rows (status 0) are still
        /// returned because status is not filtered here.
        /// </summary>
        public NotificationDBO GetNotificationDetails(long notificationId)
        {
            // The anonymous property name is what Dapper binds to @notificationId in the WHERE
            // clause.
            var parameters = new { notificationId };
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Every column is aliased to the DBO property that receives it, because Dapper
                // maps by name; the notification_type column lands in PortalNotificationType.
                // FirstOrDefault turns an empty result into null.
                return _conn.Query<NotificationDBO>(@"SELECT no.id as Id, 
                                no.owner_id as OwnerId, 
                                no.organisation_id as OrganisationId,
                                no.description as Description,
                                no.notification_type as PortalNotificationType,
                                no.notification_status as NotificationStatus,
                                no.created as CreatedOn,
                                no.modified as ModifiedOn,
                                no.link_url as LinkUrl,
                                no.file_url as FileUrl,
                                no.file_type as FileType,
                                no.video_url as VideoUrl,
                                no.notification_deliver_type as NotificationDeliverType,
                                no.schedule_time as ScheduledTime
                                from notifications as no where no.id=@notificationId", parameters, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Single-row variant of InsertUserNotifications. The id is read back with LAST_INSERT_ID
        /// in the same batch.
        /// </summary>
        public long InsertUserNotification(UserNotificationsDBO userNotifications)
        {
            // Same flag pattern as CreateNotification: false until the connection is really
            // opened.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The Status property fills the notification_status column. Unlike
                // CreateNotification, nothing on the object is defaulted here, so the caller must
                // set Status and NotificationId before calling.
                return _conn.ExecuteScalar<int>(@"INSERT INTO user_notifications(id,receiver_id,
                                        notification_id,notification_status)
                                        VALUES(@Id,@ReceiverId,@NotificationId,@Status);
                                        SELECT LAST_INSERT_ID();", userNotifications);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists notifications for the given organisations, excluding soft-deleted ones. When
        /// PageNumber or PageLimit is positive, the query is paged and recordCount gets the unpaged
        /// total. Otherwise every row is returned and recordCount is 0.
        /// </summary>
        public List<NotificationDBO> GetNotifications(NotificationsFilter notificationFilter, out int? recordCount)
        {
            var isOpened = false;
            try
            {
                // The statement is built in pieces because the SELECT prefix, the search clause,
                // the ORDER BY and the LIMIT with its count query each depend on the filter.
                var query = new StringBuilder();
                // SQL_CALC_FOUND_ROWS is paired with the later SELECT FOUND_ROWS(). Both must be
                // emitted under the same condition and run in one batch on one connection, or the
                // count read will fail or report the wrong total.
                if (notificationFilter.PageNumber > 0 || notificationFilter.PageLimit > 0)
                {
                    query.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append("SELECT ");
                }
                // NotifiedUsersCount counts distinct receivers whose active delivery has the
                // status bound to @notificationStatus, and NoOfViews counts distinct receivers
                // with an active read delivery. DISTINCT keeps duplicate rows from being counted
                // twice: if receiver 7 has two read rows and receiver 9 has one, NoOfViews is 2.
                // Dapper expands @OrgId into a value list for IN.
                query.Append(@" no.id as Id, 
                                no.owner_id as OwnerId, 
                                no.organisation_id as OrganisationId,
                                no.description as Description,
                                no.notification_type as PortalNotificationType,
                                no.notification_status as NotificationStatus,
                                no.created as CreatedOn,
                                no.modified as ModifiedOn,
                                (SELECT count(distinct(n.receiver_id)) from user_notifications n WHERE n.notification_id = no.id  AND n.notification_status = @notificationStatus and n.status = 1) as NotifiedUsersCount,
                                (SELECT count(distinct(n.receiver_id)) from user_notifications n WHERE n.notification_id = no.id  AND n.is_read = 1 and n.status = 1) as NoOfViews,
                                no.link_url as LinkUrl,
                                no.file_url as FileUrl,
                                no.file_type as FileType,
                                no.video_url as VideoUrl,
                                no.notification_deliver_type as NotificationDeliverType,
                                no.schedule_time as ScheduledTime
                                from notifications as no WHERE no.organisation_id IN @OrgId and no.status = 1 ");

                // All search clauses share one parameter that is wrapped in % on both sides, so
                // this is a contains match on any of the listed columns. The OR chain is bracketed
                // so it does not escape the organisation and status conditions before it.
                if (!string.IsNullOrWhiteSpace(notificationFilter.SearchTerm))
                {
                    var createdOnSearch = string.Empty;
                    var statusSearch = string.Empty;
                    var descriptionSearch = string.Empty;
                    var typeSearch = string.Empty;
                    var fileUrlSearch = string.Empty;
                    var linkUrlSearch = string.Empty;
                    var searchClause = string.Empty;
                    var scheduleTimeSearch = string.Empty;
                    // AND is written before the bracketed group so that the search narrows the
                    // organisation and status filter and does not widen it.
                    query.Append(" AND ");
                    descriptionSearch = "no.description LIKE @SearchTerm";
                    typeSearch = "OR no.notification_type LIKE @SearchTerm";
                    // Dates are matched as text in the form day-abbreviated month-year plus
                    // 12-hour time, so a user can search a date the way the grid shows it rather
                    // than the stored value.
                    createdOnSearch = " OR date_format(no.created,'%d-%b-%Y %r') LIKE @SearchTerm";
                    // notification_status and notification_type are matched with LIKE as well, so
                    // their stored values are compared as text and a search for a single digit
                    // matches any value that contains it.
                    statusSearch = "OR no.notification_status LIKE @SearchTerm";
                    fileUrlSearch = "OR no.file_url LIKE @SearchTerm";
                    linkUrlSearch = "OR no.link_url LIKE @SearchTerm";
                    scheduleTimeSearch = " OR date_format(no.schedule_time,'%d-%b-%Y %r') LIKE @SearchTerm";
                    // The parts are joined with single spaces; the two date parts begin with their
                    // own space, so no separator is needed before scheduleTimeSearch. The result
                    // reads "(no.description LIKE @SearchTerm OR no.notification_type LIKE
                    // @SearchTerm ... OR date_format(no.schedule_time,'%d-%b-%Y %r') LIKE
                    // @SearchTerm)".
                    searchClause = "(" + descriptionSearch + " " + typeSearch + " " + createdOnSearch + " " + statusSearch + " " + fileUrlSearch + " " + linkUrlSearch + scheduleTimeSearch + ")";
                    query.Append(searchClause);
                }
                // SortingColumn and SortingOrder are read by the same index, so SortingColumn must
                // have at least as many entries as SortingOrder. When no sorting is given, the
                // newest notifications come first.
                if (notificationFilter.SortingColumn != null && notificationFilter.SortingOrder != null && notificationFilter.SortingOrder.Count > 0)
                {
                    var sortQuery = string.Empty;
                    string SortColumn = string.Empty;
                    string SortOrder = string.Empty;
                    string SortColumnName = string.Empty;
                    // The loop runs over SortingOrder, so an extra entry in SortingColumn is
                    // ignored, and a null entry in either list throws on the ToString calls below.
                    for (var i = 0; i < notificationFilter.SortingOrder.Count; i++)
                    {
                        SortColumn = notificationFilter.SortingColumn[i].ToString();
                        SortOrder = notificationFilter.SortingOrder[i].ToString();
                        // Only the literal words asc or desc reach the SQL; any other input
                        // becomes asc. The column part likewise comes only from the fixed map in
                        // ReturnDBColumnName, so the ORDER BY text never holds client strings.
                        SortOrder = string.Equals(SortOrder, "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
                       
                            // Example: SortingColumn ["CreatedOn","Description"] with SortingOrder
                            // ["DESC","x"] gives " order by no.created desc , no.description asc",
                            // because "DESC" matches ignoring case and "x" falls back to asc.
                            SortColumnName = ReturnDBColumnName(SortColumn) + " " + SortOrder;
                        
                        // The first pair opens the ORDER BY and each later pair adds a
                        // comma-separated key, so the list order sets sort priority.
                        if (i == 0)
                        {
                            query.Append(" order by " + SortColumnName);
                        }
                        else
                        {
                            query.Append(" , " + SortColumnName);
                        }
                    }
                }
                else
                {
                    // Without client sorting, the order is newest first, so the paging below
                    // always runs over a defined order.
                    query.Append(" order by no.created desc");
                }
                // MySQL reads LIMIT a,b as offset a and count b, so PageNumber is passed as a row
                // offset, not a page index.
                if (notificationFilter.PageNumber > 0 || notificationFilter.PageLimit > 0)
                {
                    // Example: PageNumber 20 and PageLimit 10 return rows 21 to 30. PageLimit 10
                    // with PageNumber 0 returns the first 10. PageNumber 20 with PageLimit 0
                    // returns no rows, but FOUND_ROWS still reports the full match count.
                    query.Append(" LIMIT @PageNumber,@PageLimit; ");
                    query.Append(" SELECT FOUND_ROWS(); ");
                }
                // notificationStatus is bound to Sent for the NotifiedUsersCount subquery, in the
                // SELECT and in its sort form. SearchTerm is wrapped in % even when empty; it only
                // affects the result when the search clause was added.
                var param = new
                {
                    OrgId = notificationFilter.OrgId,
                    PageNumber = notificationFilter.PageNumber,
                    PageLimit = notificationFilter.PageLimit,
                    notificationStatus = NotificationStatus.Sent,
                    SearchTerm = "%" + notificationFilter.SearchTerm + "%",
                };
                // Opening the connection is left until the SQL and parameters are ready, so the
                // connection stays open only while the query runs.
                isOpened = OpenConnection();
                // QueryMultiple returns one reader over every result set in the batch; the sets
                // must be read in the order the statements appear.
                var multiQuery = _conn.QueryMultiple(query.ToString(), param);
                // The rows are read and buffered first, because the FOUND_ROWS set can only be
                // reached after the first set has been consumed.
                var notificationList = multiQuery.Read<NotificationDBO>(buffered: true).ToList();
                // execute count of rows
                if (notificationFilter.PageNumber > 0 || notificationFilter.PageLimit > 0)
                {
                    // FOUND_ROWS yields exactly one row, so Single holds; it reports the count
                    // before LIMIT, which is the total the pager needs.
                    recordCount = multiQuery.Read<int>(buffered: true).Single();
                }
                else
                {
                    // In the unpaged form recordCount is 0, not null, so callers cannot tell "no
                    // paging" from "no rows" by its value alone.
                    recordCount = 0;
                }
                return notificationList;
            }
            finally
            {
                CloseConnection(isOpened);


            }
        }
        /// <summary>
        /// Maps a grid column name to the SQL expression used in ORDER BY. A name not listed yields
        /// an empty string.
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            string sortName = string.Empty;
            // The comparisons are exact and case-sensitive, so "createdon" gets no match and
            // returns the empty string.
            if (sortColumn == "NotificationType")
            {
                sortName = "no.notification_type";
                // Sorting by type uses a fixed rank instead of the raw value: type 2 ranks 1, type
                // 1 ranks 2, type 4 ranks 3, type 3 ranks 4, and any other type ranks 0 and so
                // sorts before them in ascending order.
                sortName = "CASE WHEN no.notification_type = " + "2" + " THEN " + "1" + " WHEN no.notification_type = " + "1" + " THEN " + "2" + " WHEN no.notification_type = " + "4" + " THEN " + "3" + " WHEN no.notification_type = " + "3" + " THEN " + "4" + " ELSE 0 END";
            }
            else if (sortColumn == "NotificationStatus")
            {
                // Status is sorted by its raw stored value, unlike the type column above, which
                // uses a fixed rank.
                sortName = "no.notification_status";
            }
            else if (sortColumn == "CreatedOn")
            {
                // The default order in GetNotifications uses this same column, so "CreatedOn asc"
                // is just that order reversed.
                sortName = "no.created";
            }
            else if (sortColumn == "NoOfViews")
            {
                // The two count columns are repeated as full subqueries here, and they must stay
                // identical to the SELECT list. The NotifiedUsersCount version depends on
                // @notificationStatus, which GetNotifications always binds.
                sortName = "(SELECT count(distinct(n.receiver_id)) from user_notifications n WHERE n.notification_id = no.id  AND n.is_read = 1 and n.status = 1)";
            }
            else if (sortColumn == "Description")
            {
                // The column is sorted by its text, under the collation of the description column.
                sortName = "no.description";
            }
            else if (sortColumn == "NotifiedUsersCount")
            {
                // This fragment needs @notificationStatus, so it only works inside a statement
                // that binds that name, as GetNotifications does.
                sortName = "(SELECT count(distinct(n.receiver_id)) from user_notifications n WHERE n.notification_id = no.id  AND n.notification_status = @notificationStatus and n.status = 1)";
            }
            else if (sortColumn == "FileUrl")
            {
                sortName = "no.file_url";
            }
            else if (sortColumn == "Link")
            {
                // The grid name is Link, not the LinkUrl alias the SELECT uses, so a caller
                // sorting by link has to send "Link".
                sortName = "no.link_url";
            }
            else if (sortColumn == "ScheduledTime")
            {
                // Sorted by the stored schedule value, not by the day-month-year text that the
                // search matches against.
                sortName = "no.schedule_time";
            }
            // The result is placed directly into the ORDER BY text, which is why it only ever
            // comes from the fixed strings above.
            return sortName;
        }
        /// <summary>
        /// Updates only the header row. Deliveries in user_notifications keep their own
        /// notification_status. Returns the number of rows changed, 0 for an unknown id.
        /// </summary>
        public int UpdateNotificationStatus(long? notificationId, NotificationStatus? status)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Both values are nullable. A null status is sent as a database NULL, and a null
                // id makes "no.id = NULL" match no row, so the call returns 0.
                var parameters = new
                {
                    notificationId,
                    status
                };
                // Only the status column changes; modified is not updated by this call.
                return _conn.Execute(@"UPDATE notifications no SET
                                          no.notification_status = @status
                                        WHERE no.id = @notificationId ", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Only Active entities of the module are returned.
        /// </summary>
        public async Task<List<NotificationEntitiesDbo>> GetNotificationEntitiesAsync(int moduleId)
        {
            // Passing RecordStatus.Active fixes the status filter here, so callers cannot ask for
            // inactive entities.
            var parameters = new
            {
                moduleId,
                status = RecordStatus.Active
            };

            // The rows are listed inside the delegate, so they are fully read while the connection
            // given to it is in use. Both awaits use ConfigureAwait(false), so the continuations
            // do not return to a captured context.
            return await ExecuteQueryAsync(
                async connection => (await connection.QueryAsync<NotificationEntitiesDbo>(
                    @"SELECT
                            ne.id AS Id,
                            ne.module_id AS ModuleId,
                            ne.entity_type AS EntityType,
                            ne.variables AS Variables,
                            ne.created_on AS CreatedOn,
                            ne.modified_on AS ModifiedOn,
                            ne.status AS Status
                        FROM notification_entities ne
                        WHERE module_id = @ModuleId AND status = @Status;", parameters).ConfigureAwait(false)).ToList()).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the organisation's own templates together with shared templates, which have a
        /// null organisation_id. Each blank or null filter field is skipped, so a null filter lists
        /// every active template visible to the organisation.
        /// </summary>
        public List<NotificationTemplateDBO> GetNotificationTemplates(int orgId, NotificationTemplateFilter filter)
        {
            var isOpened = false;
            try
            {
                // The WHERE clause grows with each filter field that is set, so the text is built
                // in steps.
                var query = new StringBuilder();
                query.Append(@"SELECT
                                nt.id AS Id,
                                nt.organisation_id AS OrganisationId,
                                nt.entity_type AS EntityType,
                                nt.event_type AS EventType,
                                nt.description AS Description,
                                nt.channel AS Channel,
                                nt.provider AS Provider,
                                nt.local_file_path AS LocalFilePath,
                                nt.provider_template_sid AS ProviderTemplateSid,
                                nt.subject AS Subject,
                                nt.body AS Body,
                                nt.variables AS Variables,
                                nt.html_preview AS HtmlPreview,
                                nt.jsreport_template_id AS JsReportTemplateId,
                                nt.version AS Version,
                                nt.created_on AS CreatedOn,
                                nt.modified_on AS ModifiedOn,
                                nt.status AS Status
                            FROM notification_templates nt
                            WHERE 1 = 1");
                // WHERE 1 = 1 lets each optional condition start with AND, whatever combination is
                // present.
                if (!string.IsNullOrWhiteSpace(filter?.EntityType))
                {
                    // Exact equality is used, not LIKE, so the filter value must be the full
                    // stored entity type.
                    query.Append(" AND nt.entity_type = @EntityType");
                }
                if (!string.IsNullOrWhiteSpace(filter?.EventType))
                {
                    query.Append(" AND nt.event_type = @EventType");
                }
                if (!string.IsNullOrWhiteSpace(filter?.Channel))
                {
                    query.Append(" AND nt.channel = @Channel");
                }
                // Status and organisation scope are added whatever the filter holds, so inactive
                // templates and other organisations' templates are never listed here.
                query.Append(" AND nt.status = @Status");
                query.Append(" AND (nt.organisation_id is null OR nt.organisation_id = @OrganisationId)");
                // Sorting by entity type, then event type, then id gives a stable order, so the
                // same data always lists in the same sequence.
                query.Append(" ORDER BY nt.entity_type, nt.event_type, nt.id");

                // With filter null, every filter value is null and only the status and
                // organisation conditions apply. Example: EntityType set and Channel " " adds only
                // the entity_type condition, because a whitespace-only value is skipped.
                var param = new
                {
                    OrganisationId = orgId,
                    EntityType = filter?.EntityType,
                    EventType = filter?.EventType,
                    Channel = filter?.Channel,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();
                return _conn.Query<NotificationTemplateDBO>(query.ToString(), param, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Both id and channel must match, so a template id asked for under another channel gives
        /// null.
        /// </summary>
        public NotificationTemplateDBO GetNotificationTemplateById(int id, string channel)
        {
            // Same flag pattern as the other methods; the query and its parameters are built after
            // the open here, which changes nothing about the result.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Status and organisation are not checked, so an inactive template or one owned by
                // another organisation is still returned when id and channel match.
                var query = @"SELECT
                                        nt.id AS Id,
                                        nt.organisation_id AS OrganisationId,
                                        nt.entity_type AS EntityType,
                                        nt.event_type AS EventType,
                                        nt.description AS Description,
                                        nt.channel AS Channel,
                                        nt.provider AS Provider,
                                        nt.local_file_path AS LocalFilePath,
                                        nt.provider_template_sid AS ProviderTemplateSid,
                                        nt.subject AS Subject,
                                        nt.body AS Body,
                                        nt.variables AS Variables,
                                        nt.html_preview AS HtmlPreview,
                                        nt.jsreport_template_id AS JsReportTemplateId,
                                        nt.version AS Version,
                                        nt.created_on AS CreatedOn,
                                        nt.modified_on AS ModifiedOn,
                                        nt.status AS Status
                                    FROM notification_templates nt
                                    WHERE nt.id = @id
                                      AND nt.channel = @channel
                                    LIMIT 1";
                var param = new { id, channel };
                // LIMIT 1 plus FirstOrDefault give the single row or null, with no exception for a
                // missing id.
                return _conn.Query<NotificationTemplateDBO>(query, param, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Ignores channel, status and organisation, so inactive templates and templates of other
        /// organisations are also returned.
        /// </summary>
        public NotificationTemplateDBO GetNotificationTemplateById(int id)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Same columns as the channel-specific overload, so both fill the DBO the same
                // way.
                var query = @"SELECT
                                        nt.id AS Id,
                                        nt.organisation_id AS OrganisationId,
                                        nt.entity_type AS EntityType,
                                        nt.event_type AS EventType,
                                        nt.description AS Description,
                                        nt.channel AS Channel,
                                        nt.provider AS Provider,
                                        nt.local_file_path AS LocalFilePath,
                                        nt.provider_template_sid AS ProviderTemplateSid,
                                        nt.subject AS Subject,
                                        nt.body AS Body,
                                        nt.variables AS Variables,
                                        nt.html_preview AS HtmlPreview,
                                        nt.jsreport_template_id AS JsReportTemplateId,
                                        nt.version AS Version,
                                        nt.created_on AS CreatedOn,
                                        nt.modified_on AS ModifiedOn,
                                        nt.status AS Status
                                    FROM notification_templates nt
                                    WHERE nt.id = @id
                                    LIMIT 1";
                var param = new { id };
                // Returns null for an unknown id, as the other overload does.
                return _conn.Query<NotificationTemplateDBO>(query, param, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks only at Email templates. An organisation-specific template wins over a shared one
        /// because organisation_id IS NULL sorts false (0) before true (1). Ties are broken by the
        /// lowest id. Returns null when nothing matches.
        /// </summary>
        public int? GetNotificationTemplateIdByJsReportId(int organisationId, string jsReportTemplateId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The 'Email' channel is written into the SQL text, so no caller can look up other
                // channels through this method.
                const string query = @"
                    SELECT id
                    FROM notification_templates
                    WHERE channel = 'Email'
                      AND jsreport_template_id = @JsReportTemplateId
                      AND (organisation_id = @OrganisationId OR organisation_id IS NULL)
                    ORDER BY organisation_id IS NULL, id
                    LIMIT 1";
                // Example: for organisation 5, rows (id 3, shared) and (id 9, organisation 5) sort
                // with keys 1 and 0, so 9 is returned even though 3 is lower.
                var param = new { OrganisationId = organisationId, JsReportTemplateId = jsReportTemplateId };
                // Asking Dapper for int? makes an empty result come back as null rather than 0,
                // which keeps "not found" apart from any real id.
                return _conn.Query<int?>(query, param, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True if any of the given templates declares the variable in its variables list or uses
        /// it as {{name}} in the body or subject. Duplicate ids are removed. Null or empty ids, or
        /// a blank name, return false without touching the database.
        /// </summary>
        public async Task<bool> AnyTemplateUsesVariableAsync(IEnumerable<int> templateIds, string variableName)
        {
            // A null sequence becomes an empty list, and duplicates are removed before the query:
            // [4, 4, 7] is sent as [4, 7].
            var ids = templateIds?.Distinct().ToList() ?? new List<int>();
            // Returning early means no connection is opened for inputs that could not match
            // anything.
            if (!ids.Any() || string.IsNullOrWhiteSpace(variableName)) return false;

            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Spaces are stripped from the variables list so that "name, date" becomes
                // "name,date" and FIND_IN_SET finds "date" there. IFNULL stops a NULL list from
                // turning the whole test into NULL. The LIKE tests look for the literal {{name}}
                // text in the body or the subject.
                const string query = @"
                    SELECT EXISTS (
                        SELECT 1
                        FROM notification_templates
                        WHERE id IN @Ids
                          AND (FIND_IN_SET(
                                   @VariableName,
                                   REPLACE(IFNULL(variables, ''), ' ', '')) > 0
                               OR body LIKE @Placeholder
                               OR subject LIKE @Placeholder))";
                var param = new
                {
                    Ids = ids,
                    VariableName = variableName,
                    Placeholder = "%{{" + variableName + "}}%",
                };
                // The await sits inside the try block, so the finally block closes the connection
                // only after the query has finished and not when the task is created.
                return await _conn.ExecuteScalarAsync<bool>(query, param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Timestamps and status are taken from the template as given; nothing is defaulted here.
        /// Returns the new id.
        /// </summary>
        public int CreateNotificationTemplate(NotificationTemplateDBO template)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // No id column is listed, so the database assigns the id, and LAST_INSERT_ID in
                // the same batch reads it back.
                const string query = @"INSERT INTO notification_templates
                                        (organisation_id, entity_type, event_type, description,
                                         channel, provider, local_file_path,
                                         provider_template_sid, subject, body,
                                         variables, html_preview, jsreport_template_id,
                                         version,
                                         created_on, modified_on, status)
                                       VALUES
                                        (@OrganisationId, @EntityType, @EventType, @Description,
                                         @Channel, @Provider, @LocalFilePath,
                                         @ProviderTemplateSid, @Subject, @Body,
                                         @Variables, @HtmlPreview, @JsReportTemplateId,
                                         @Version,
                                         @CreatedOn, @ModifiedOn, @Status);
                                       SELECT LAST_INSERT_ID();";
                // Every bound value comes from the template object, including CreatedOn,
                // ModifiedOn and Status.
                return _conn.ExecuteScalar<int>(query, template);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int UpdateNotificationTemplate(NotificationTemplateDBO template)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"UPDATE notification_templates
                                       SET entity_type = @EntityType,
                                           organisation_id = @OrganisationId,
                                           event_type = @EventType,
                                           description = @Description,
                                           channel = @Channel,
                                           provider = @Provider,
                                           subject = @Subject,
                                           body = @Body,
                                           variables = @Variables,
                                           html_preview = @HtmlPreview,
                                           jsreport_template_id = @JsReportTemplateId,
                                           modified_on = @ModifiedOn,
                                           status = @Status
                                       WHERE id = @Id
                                         AND channel = @Channel";
                // The whole template object is the parameter source, so every field named in SET
                // must be filled; a null field is written as NULL.
                return _conn.Execute(query, template);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deliveries for one user, newest first, excluding soft-deleted deliveries and
        /// notifications. Paging and recordCount follow the same rules as GetNotifications.
        /// </summary>
        public List<UserMobileNotificationsDBO> GetUserNotifications(int userId, UserNotificationsFilter notificationFilter, out int? recordCount)
        {
            var isOpened = false;
            try
            {
                // Built in steps because the SELECT prefix and the LIMIT tail depend on paging, as
                // in GetNotifications.
                var query = new StringBuilder();
                if (notificationFilter.PageNumber > 0 || notificationFilter.PageLimit > 0)
                {
                    query.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append("SELECT ");
                }
                // The organisation is joined with an inner join, so a delivery whose notification
                // has no matching organisation row does not appear. Both the delivery and the
                // notification must be active.
                query.Append(@" u.notification_id as NotificationId,
                                        u.id as UserNotificationId,
                                        u.is_read as IsRead,
                                        n.description  as Description,
                                        n.organisation_id as OrganisationId,
                                        o.organisation_name as OrganisationName,
                                        n.created as CreatedOn,
                                        n.notification_type as PortalNotificationType,
                                        n.link_url as LinkUrl,
                                        n.file_url as FileUrl,
                                        n.file_type as FileType,
                                        n.video_url as VideoUrl
                                         FROM user_notifications as u
                                         JOIN notifications as n on u.notification_id = n.id
                                         JOIN organisations as o on n.organisation_id = o.id 
                                    WHERE u.receiver_id = @userId and u.status = 1 and n.status = 1 ");

                // Only IsRead == false narrows the list. IsRead == true returns read and unread
                // alike, the same as null.
                if (notificationFilter.IsRead != null)
                {
                    if (notificationFilter.IsRead == false)
                    {
                        // A false IsRead keeps only unread deliveries; this is the only read
                        // filter the method applies.
                        query.Append(" AND u.is_read = false");
                    }
                }
                // Grouping by notification id returns one row per notification even if the user
                // has several delivery rows for it.
                query.Append(" GROUP BY u.notification_id ORDER BY n.created desc ");
                if (notificationFilter.PageNumber > 0 || notificationFilter.PageLimit > 0)
                {
                    // LIMIT takes an offset and a count here too: PageNumber 0 and PageLimit 15
                    // return the first 15 notifications.
                    query.Append(" LIMIT @PageNumber,@PageLimit; ");
                    query.Append(" SELECT FOUND_ROWS(); ");
                }
                // The parameter object is the same for both forms; in the unpaged form the paging
                // values are simply not referenced.
                var param = new
                {
                    userId,
                    notificationStatus = NotificationStatus.Sent,
                    PageNumber = notificationFilter.PageNumber,
                    PageLimit = notificationFilter.PageLimit
                };
                isOpened = OpenConnection();
                // The FOUND_ROWS second result set exists only in the paged form, which is why the
                // two branches read the result differently.
                if (notificationFilter.PageNumber > 0 || notificationFilter.PageLimit > 0)
                {
                    // The list set is read before the count set, the order the batch produces
                    // them.
                    var multiQuery = _conn.QueryMultiple(query.ToString(), param);
                    var notificationList = multiQuery.Read<UserMobileNotificationsDBO>(buffered: true).ToList();
                    recordCount = multiQuery.Read<int>(buffered: true).Single();
                    return notificationList;
                }
                else
                {
                    recordCount = 0;
                    // With no FOUND_ROWS statement in the text there is only one result set, so a
                    // plain Query is enough.
                    var notificationList = _conn.Query<UserMobileNotificationsDBO>(query.ToString(), param, buffered: true).ToList();
                    return notificationList;
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// The receiver_id condition means a user can only mark their own delivery. Returns 0 when
        /// the id belongs to someone else or is soft-deleted.
        /// </summary>
        public int UpdateNotificationAsRead(long userNotificationId, int userId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // isRead is always true, so this call can only mark a delivery as read, never as
                // unread.
                var parameters = new
                {
                    isRead = true,
                    userNotificationId,
                    userId
                };
                // The status = 1 condition keeps a soft-deleted delivery from being changed.
                return _conn.Execute(@"UPDATE user_notifications un SET
                                          un.is_read = @isRead
                                        WHERE un.id = @userNotificationId AND un.receiver_id = @userId and un.status = 1", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Missing CreatedOn values are filled with the current UTC time before the insert; values
        /// already set are kept. Dapper runs the INSERT once per list element, and the return is
        /// the summed row count.
        /// </summary>
        public int InsertActivitiesBatch(List<ActivityDBO> activityDetailsList)
        {
            var isOpened = false;
            try
            {
                // CreatedOn is filled before the connection opens; the objects in the caller's
                // list are changed in place. A null list throws here, before any connection is
                // opened.
                foreach (var activityDetail in activityDetailsList)
                {
                    if (!activityDetail.CreatedOn.HasValue)
                    {
                        activityDetail.CreatedOn = DateTime.UtcNow;
                    }
                }
                // One parameterised statement is reused for each activity; Dapper binds it once
                // per list element.
                const string sql = @"
                                INSERT INTO activities (activity_type, created_by, created_on, organisation_id, incident_id, data)
                                VALUES (@ActivityType, @CreatedBy, @CreatedOn, @OrganisationId, @IncidentId, @Data);";

                isOpened = OpenConnection();
                // An empty list runs the statement zero times and returns 0.
                return _conn.Execute(sql, activityDetailsList);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Single-row form of InsertActivitiesBatch with the same CreatedOn defaulting.
        /// </summary>
        public void InsertActivity(ActivityDBO activityDetails)
        {
            var isOpened = false;
            try
            {
                // Keeps a CreatedOn the caller set; only a missing one is replaced with the
                // current UTC time.
                activityDetails.CreatedOn = !activityDetails.CreatedOn.HasValue ? DateTime.UtcNow : activityDetails.CreatedOn;
                isOpened = OpenConnection();
                // Nothing is returned, so the caller does not learn the new activity id.
                _conn.Execute(@"INSERT INTO activities
                                    (activity_type,created_by,created_on,organisation_id,incident_id,data)
                                VALUES
                                    (@ActivityType,@CreatedBy,@CreatedOn,@OrganisationId,@IncidentId,@Data);", activityDetails);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Activity feed for the given organisations. Only organisations with feed_status = 1 are
        /// included, and activity_type 6 is always left out. Paging and recordCount behave as in
        /// GetNotifications.
        /// </summary>
        public List<ActivityDBO> GetActivities(NotificationsFilter filter, out int? recordCount)
        {
            var isOpened = false;
            try
            {
                // Built in steps for the optional filters and the paged tail.
                var query = new StringBuilder();
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    query.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append("SELECT ");
                }
                // Anonymously reported incidents get empty strings for owner name and photo, so
                // the feed does not expose who reported them; the creator columns still come from
                // the activity's own user. The feed_status test sits in WHERE, so an activity
                // whose organisation row is missing is dropped despite the LEFT JOIN.
                query.Append(@" a.id as Id,
                                a.organisation_id as OrganisationId,
                                d.division_name as DivisionName,
                                a.incident_id as IncidentId,
                                a.data as Data,
                                i.incident_description as IncidentDescription,
                                i.created as IncidentCreatedOn,
                                a.created_on as CreatedOn,
                                u.display_name as CreatedByUser,
                                u.photo as CreatedByPicture,
                                a.activity_type as ActivityType,
                                IF(i.anonymously_reported,'', u1.display_name)  as IncidentOwnerName,
                                IF(i.anonymously_reported,'', u1.photo) as IncidentOwnerPicture
                                FROM activities as a 
                                LEFT JOIN organisations o on a.organisation_id = o.id
                                LEFT JOIN users u on a.created_by=u.id
                                LEFT JOIN incidents i on a.incident_id = i.id 
                                LEFT JOIN users u1 on u1.id = i.owner_id
                                LEFT JOIN organisation_divisions d on d.id = i.division_id
                                LEFT JOIN division_field_staff dfs on dfs.id = i.division_id
                                WHERE a.organisation_id IN @OrgId and o.feed_status = 1 and a.activity_type != 6 ");
                // The division, location and date filters test columns of the joined incident.
                // When any of them is set, activities without an incident drop out, because the
                // LEFT JOIN leaves those columns NULL.
                if (filter.DivisionId != null)
                {
                    // DivisionId is bound as a list for IN. Only null skips the filter; an empty
                    // but non-null list matches no rows.
                    query.Append(" AND i.division_id IN @DivisionId ");
                }
                if (filter.LocationId != null)
                {
                    // The filter property is LocationId, but it is bound under the name
                    // LocationIds, which the SQL uses.
                    query.Append(" AND i.location_id IN @LocationIds ");
                }
                if (filter.ActivityTypeId != null)
                {
                    // This filter tests the activity itself, not the incident, so activities
                    // without an incident can still pass it.
                    query.Append(" AND a.activity_type IN @ActivityTypeIds ");
                }
                // The date range applies only when both ends are set and neither is
                // DateTime.MinValue. It compares calendar dates, so both end days are included in
                // full.
                if (filter.StartDate != null && filter.StartDate != DateTime.MinValue && filter.EndDate != null && filter.EndDate != DateTime.MinValue)
                {
                    // date() drops the time of day on both sides: a StartDate late in the evening
                    // still includes incidents from earlier that day, and an EndDate at midnight
                    // includes all of that day.
                    query.Append(" AND date(i.created) >= (date(@StartDate)) AND date(i.created) <= (date(@EndDate)) ");
                }
                // Ordered by when the activity was recorded, not by when the incident was created.
                query.Append(" ORDER BY a.created_on desc ");
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // LIMIT takes an offset and a count: PageNumber 40 and PageLimit 20 give the
                    // feed rows 41 to 60.
                    query.Append(" LIMIT @PageNumber,@PageLimit; ");
                    query.Append(" SELECT FOUND_ROWS(); ");
                }
                // Every filter value is always bound; the ones whose clause was not added are
                // simply not referenced by the SQL.
                var param = new
                {
                    OrgId = filter.OrgId,
                    PageNumber = filter.PageNumber,
                    PageLimit = filter.PageLimit,
                    DivisionId = filter.DivisionId,
                    LocationIds = filter.LocationId,
                    ActivityTypeIds = filter.ActivityTypeId,
                    StartDate = filter.StartDate,
                    EndDate = filter.EndDate
                };
                isOpened = OpenConnection();
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // The activities set has to be read before the FOUND_ROWS set that follows it
                    // in the batch.
                    var multiQuery = _conn.QueryMultiple(query.ToString(), param);
                    var activityList = multiQuery.Read<ActivityDBO>(buffered: true).ToList();
                    // execute count of rows
                    recordCount = multiQuery.Read<int>(buffered: true).Single();
                    return activityList;
                }
                else
                {
                    recordCount = 0;
                    // No FOUND_ROWS statement is sent in this branch, so a single Query reads the
                    // only result set.
                    var activityList = _conn.Query<ActivityDBO>(query.ToString(), param, buffered: true).ToList();
                    return activityList;
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// An empty id list is expanded by Dapper into an IN over no values, which matches nothing.
        /// </summary>
        public List<IncidentHistoryAttachmentDBO> GetNotificationAttachments(List<long> notificationIds)
        {
            var isOpened = false;
            try
            {
                // entityType restricts the lookup to attachments filed under notifications, so an
                // incident attachment with the same numeric entity id is not returned.
                var parameters = new
                {
                    notificationIds,
                    entityType = EntityType.Notifications
                };
                isOpened = OpenConnection();
                // The results come back in the order the database returns them; no ORDER BY is
                // applied.
                return _conn.Query<IncidentHistoryAttachmentDBO>(@"SELECT a.id as Id, 
                                a.entity_type as EntityType, 
                                a.entity_id as EntityId,
                                a.attachment_type as AttachmentTypeName,
                                a.path as Path,
                                a.created as Created,
                                a.created_by as CreatedBy,
                                a.file_name AS FileName
                                from attachments as a 
                                WHERE a.entity_id IN @notificationIds AND a.entity_type = @entityType", parameters, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);

            }
        }
        /// <summary>
        /// Returns the divisions in which the user holds the given role, defaulting to role 3. The
        /// result is empty when there are none.
        /// </summary>
        public List<int> GetDivisionStaffByUserId(int userId,int roleId=3)
        {
            var isOpened = false;
            try
            {
                // A division appears once for each matching staff row, so duplicates in the table
                // show up as duplicates in the list.
                var query = @"SELECT division_id
                                from division_field_staff 
                                WHERE user_id=@userId and role_id=@roleId";
                var param = new { userId, roleId };
                isOpened = OpenConnection();
               // The query is unbuffered by default in Dapper, and ToList reads every row before
               // the finally block closes the connection.
               return _conn.Query<int>(query, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft delete: the row stays and status becomes 0, which hides it from GetNotifications
        /// and GetUserNotifications. Deliveries are not touched.
        /// </summary>
        public int DeleteNotificationByNotificationId(int notiId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only the header row is flagged; attachments and deliveries keep their status.
                var query = @"UPDATE notifications SET status = 0 where id=@NotiId";
                var param = new
                {
                    NotiId = notiId
                };
                // Returns the row count the driver reports, 0 when the id is unknown.
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes every delivery of the notification to this user, which hides it from that
        /// user's list only.
        /// </summary>
        public int DeleteUserNotificationByNotificationId(int userId, int notiId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Every delivery row for the pair is flagged, so a user with several deliveries of
                // one notification loses all of them at once.
                var query = @"UPDATE user_notifications SET status = 0 
                                    WHERE notification_id = @NotiId and receiver_id = @userId";
                var param = new
                {
                    NotiId = notiId,
                    UserId = userId
                };
                // Returns the number of delivery rows affected, 0 when the user has none for this
                // notification.
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// A null or empty list returns before a connection is opened. Otherwise the INSERT runs
        /// once per element and no ids are returned.
        /// </summary>
        public void InsertUserNotifications(List<UserNotificationsDBO> userNotificationsList)
        {
            // Returning before the try means no connection is opened and nothing is sent for an
            // empty batch.
            if (userNotificationsList == null || userNotificationsList.Count == 0)
            {
                return;
            }
            var isOpened = false;
            try
            {
                // The same column set as InsertUserNotification, so single and batch inserts fill
                // the rows alike.
                const string sql = @"INSERT INTO user_notifications(id, receiver_id, 
                          notification_id, notification_status) 
                          VALUES(@Id, @ReceiverId, @NotificationId, @Status);";
                isOpened = OpenConnection();
                // Dapper runs the statement once per element on the one open connection.
                _conn.Execute(sql, userNotificationsList);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the user's module alerts, newest first, by joining each per-user row to its shared
        /// alert header. A null OrganisationId or MimetoModuleId means no filter on that field, and
        /// paging applies only under the condition below.
        /// </summary>
        public async Task<List<UserModuleNotificationsDTO>> GetUserModuleNotifications(UserModuleNotificationsFilter userModuleNotificationsFilter)
        {
            var isOpened = false;
            try
            {
                // The "@X IS NULL OR column = @X" form lets one fixed statement serve both cases:
                // with MimetoModuleId null the test is true for every row, and with 4 only module
                // 4 rows pass.
                var query = new StringBuilder(@"
                                SELECT 
                                    mn.id AS ModuleNotificationId,
                                    umn.id AS UserModuleNotificationId,
                                    mn.organisation_id AS OrganisationId,
                                    mn.entity_id AS EntityId,
                                    mn.mimeto_module_id AS MimetoModuleId,
                                    mn.notification_type AS NotificationType,
                                    mn.view_link AS ViewLink,
                                    umn.notification_body AS NotificationBody,
                                    umn.user_id AS UserId,
                                    umn.is_read AS IsRead,
                                    umn.created_on AS UserModuleNotificationCreatedOn
                                FROM module_notifications AS mn
                                INNER JOIN user_module_notifications AS umn 
                                    ON umn.module_notification_id = mn.id
                                WHERE umn.user_id = @CurrentUserId
                                  AND (@OrganisationId IS NULL OR mn.organisation_id = @OrganisationId)
                                  AND (@MimetoModuleId IS NULL OR mn.mimeto_module_id = @MimetoModuleId)
                                ORDER BY umn.created_on DESC ");
                // Paging is applied only when PageLimit is positive and PageNumber is
                // non-negative. PageNumber is used as the row offset, so 0 means the first row.
                // Otherwise all rows are returned.
                if (userModuleNotificationsFilter.PageLimit != null && userModuleNotificationsFilter.PageNumber != null && userModuleNotificationsFilter.PageLimit > 0 && userModuleNotificationsFilter.PageNumber >= 0)
                {
                    // Example: PageNumber 0 and PageLimit 10 give the newest 10 alerts; PageNumber
                    // null or negative leaves out LIMIT and every row is returned. There is no
                    // total count here, and GetUserModuleNotificationsCount counts only unread
                    // alerts, so it is not a paging total.
                    query.Append(" LIMIT @PageNumber, @PageLimit;");
                }

                var parameters = new
                {
                    userModuleNotificationsFilter.OrganisationId,
                    userModuleNotificationsFilter.MimetoModuleId,
                    userModuleNotificationsFilter.CurrentUserId,
                    userModuleNotificationsFilter.PageNumber,
                    userModuleNotificationsFilter.PageLimit
                };
                isOpened = OpenConnection();
                // Awaited inside the try block, so the connection is closed only after the rows
                // have arrived.
                return (await _conn.QueryAsync<UserModuleNotificationsDTO>(query.ToString(), parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Counts only unread alerts for the user, with the same null-means-any filters as
        /// GetUserModuleNotifications. Returns 0 when there are none.
        /// </summary>
        public async Task<int> GetUserModuleNotificationsCount(UserModuleNotificationsFilter userModuleNotificationsFilter)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    userModuleNotificationsFilter.OrganisationId,
                    userModuleNotificationsFilter.MimetoModuleId,
                    userModuleNotificationsFilter.CurrentUserId,
                    IsRead = ReadNotification.NotRead
                };
                isOpened = OpenConnection();
                // COUNT always returns one row, so FirstOrDefault yields that single value.
                return (await _conn.QueryAsync<int>(@"
                                SELECT 
                                    COUNT(*)
                                FROM module_notifications AS mn
                                INNER JOIN user_module_notifications AS umn 
                                    ON umn.module_notification_id = mn.id
                                WHERE umn.user_id = @CurrentUserId
                                  AND (@OrganisationId IS NULL OR mn.organisation_id = @OrganisationId)
                                  AND (@MimetoModuleId IS NULL OR mn.mimeto_module_id = @MimetoModuleId)
                                  AND umn.is_read = @IsRead
                                ORDER BY mn.created_on DESC;", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Marks the given rows as read and stamps modified_by and modified_on. The rows are
        /// matched by id only, not by user.
        /// </summary>
        public int UpdateUserModuleNotification(List<int> userModuleNotificationId, int userId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    UserModuleNotificationId = userModuleNotificationId,
                    ReadNotification = ReadNotification.Read,
                    ModifiedBy = userId,
                    ModifiedOn = DateTime.UtcNow
                };
                isOpened = OpenConnection();
                // Dapper expands the id list for IN; an empty list matches nothing and the call
                // returns 0.
                return _conn.Execute(@"
                                UPDATE user_module_notifications
                                SET
                                is_read = @ReadNotification,
                                modified_by = @ModifiedBy,
                                modified_on = @ModifiedOn
                                WHERE id IN @UserModuleNotificationId ;", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the id of the active alert for this organisation, entity, module and type, or 0
        /// when none exists, since FirstOrDefault on int yields 0.
        /// </summary>
        public int GetModuleNotificationByOrgIdEntityIdMimetoModuleIdAndNotificationType(int orgId, int entityId, int mimetoModuleId, UserModuleNotificationType notificationType)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    EntityId = entityId,
                    MimetoModuleId = mimetoModuleId,
                    NotificationType = notificationType,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();
                // There is no ORDER BY, so if several active alerts share these keys, which id
                // comes back is up to the database.
                return _conn.Query<int>(@"
                                SELECT id
                                FROM module_notifications
                                WHERE organisation_id = @OrgId AND
                                entity_id = @EntityId AND
                                mimeto_module_id = @MimetoModuleId AND
                                notification_type = @NotificationType AND
                                status = @Status;", parameters, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Stores the shared alert header. Per-user copies go to user_module_notifications via
        /// BulkInsertUserModuleNotification. Returns the new id.
        /// </summary>
        public int InsertModuleNotification(ModuleNotificationDBO notification)
        {
            var isOpened = false;
            try
            {
                // The returned id is the value that per-user rows must carry in
                // ModuleNotificationId, so this insert has to run before
                // BulkInsertUserModuleNotification.
                var query = @"
                INSERT INTO module_notifications
                (organisation_id, entity_id, mimeto_module_id, notification_type, view_link,
                 created_by, modified_by, created_on, modified_on, status)
                VALUES
                (@OrganisationId, @EntityId, @MimetoModuleId, @NotificationType, @ViewLink,
                 @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);
                SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                // All values, including timestamps and status, come from the object; nothing is
                // defaulted here.
                return _conn.ExecuteScalar<int>(query, notification);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs the INSERT once per element. No ids are returned.
        /// </summary>
        public void BulkInsertUserModuleNotification(IEnumerable<UserModuleNotificationDBO> userNotifications)
        {
            var isOpened = false;
            try
            {
                // Each element brings its own ModuleNotificationId, OrganisationId and timestamps,
                // so one call can hold rows for several alerts.
                string insertQuery = @"
                INSERT INTO user_module_notifications
                (module_notification_id, organisation_id, user_id, notification_body, is_read,
                 created_by, modified_by, created_on, modified_on, status)
                VALUES
                (@ModuleNotificationId, @OrganisationId, @UserId, @NotificationBody, @IsRead,
                 @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);";

                _conn.Execute(insertQuery, userNotifications);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts distinct active inspections assigned to the user whose active status has position
        /// 5. DISTINCT keeps duplicate assignee rows from inflating the count.
        /// </summary>
        public async Task<int> GetInspectionsPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId,
                    Status = (int)RecordStatus.Active,
                    StatusPosition = 5
                };
                isOpened = OpenConnection();
                // The inner joins drop any inspection without an active status row or without an
                // active assignee row for the user. The inspection and its status use
                // RecordStatus.Active, while the assignee row is tested against a literal 1.
                return (await _conn.QueryAsync<int>(@"
                        SELECT 
                            COUNT(DISTINCT i.id)
                        FROM inspections i
                        INNER JOIN inspection_statuses AS iss ON iss.id = i.inspection_status_id AND iss.status = @Status
                        INNER JOIN inspection_assignees ia 
                            ON i.id = ia.inspection_id 
                            AND ia.assigned_to = @CurrentUserId 
                            AND ia.status = 1
                        WHERE i.organisation_id = @OrganisationId
	                        AND iss.position = @StatusPosition
	                        AND i.status = @Status;", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts distinct active incidents with an active assignment to the user, regardless of
        /// incident stage.
        /// </summary>
        public async Task<int> GetSafetyAlertsPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId
                };
                isOpened = OpenConnection();
                // An incident with several active assignee rows for the same user is counted once,
                // because of COUNT(DISTINCT).
                return (await _conn.QueryAsync<int>(@"
                        SELECT 
                            COUNT(DISTINCT i.id)
                        FROM incidents i
                        INNER JOIN incident_assignees ia 
                            ON i.id = ia.incident_id 
                            AND ia.assigned_to = @CurrentUserId 
                            AND ia.status = 1
                        WHERE i.organisation_id = @OrganisationId
                          AND i.status = 1;", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts distinct active tasks with an active assignment to the user.
        /// </summary>
        public async Task<int> GetActionTrackerPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId
                };
                isOpened = OpenConnection();
                // Task assignment is matched on user_id, whereas the incident and inspection
                // counts use an assigned_to column.
                return (await _conn.QueryAsync<int>(@"
                        SELECT 
                            COUNT(DISTINCT t.id)
                        FROM tasks t
                        INNER JOIN task_assignees ta 
                            ON t.id = ta.task_id 
                            AND ta.user_id = @CurrentUserId 
                            AND ta.status = 1
                        WHERE t.organisation_id = @OrganisationId
                          AND t.status = 1;", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A permit counts for the user when they hold an unapproved LevelOne row, or when they
        /// hold the next LevelTwo step. Example: pending LevelTwo rows at sequence 1 and 2, user at
        /// 2 — not counted until sequence 1 is approved, and nothing at LevelTwo counts while any
        /// LevelOne row is still unapproved.
        /// </summary>
        public async Task<int> GetWorkPermitPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId
                };
                isOpened = OpenConnection();
                // The join already limits approver rows to active, unapproved ones, so approved
                // steps never count. COUNT(DISTINCT) means a user who holds both a pending
                // LevelOne row and the next LevelTwo row on a permit adds 1. Example: LevelTwo
                // sequence 1 approved, sequence 2 pending with the user, no LevelOne pending: MIN
                // over pending rows is 2, so the permit counts.
                return (await _conn.QueryAsync<int>(@"
                SELECT 
                    COUNT(DISTINCT wp.id)
                FROM work_permits wp
                INNER JOIN work_permit_approvers wpa 
                    ON wp.id = wpa.work_permit_id 
                    AND wpa.status = 1
                    AND wpa.is_approved = 0
                WHERE wp.organisation_id = @OrganisationId
                  AND wp.status = 1
                  AND (
                      -- Level 1 pending with current user
                      (wpa.level_of_approver = 'LevelOne' AND wpa.user_id = @CurrentUserId)
                      OR
                      -- Level 2 pending with current user (only if no Level 1 pending)
                      (wpa.level_of_approver = 'LevelTwo' 
                       AND wpa.user_id = @CurrentUserId
                       AND NOT EXISTS (
                           SELECT 1 
                           FROM work_permit_approvers wpa2
                           WHERE wpa2.work_permit_id = wp.id
                             AND wpa2.level_of_approver = 'LevelOne'
                             AND wpa2.status = 1
                             AND wpa2.is_approved = 0
                       )
                       AND wpa.sequence = (
                           SELECT MIN(wpa3.sequence)
                           FROM work_permit_approvers wpa3
                           WHERE wpa3.work_permit_id = wp.id
                             AND wpa3.level_of_approver = 'LevelTwo'
                             AND wpa3.status = 1
                             AND wpa3.is_approved = 0
                       ))
                  );", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same two-level rule as the work permit count, applied to risk assessments and their
        /// approvers.
        /// </summary>
        public async Task<int> GetRiskAssessmentPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId
                };
                isOpened = OpenConnection();
                // Levels are compared as the literal texts 'LevelOne' and 'LevelTwo', so any other
                // level value never counts.
                return (await _conn.QueryAsync<int>(@"
                SELECT 
                    COUNT(DISTINCT ra.id)
                FROM risk_assessments ra
                INNER JOIN risk_assessment_approvers raa 
                    ON ra.id = raa.risk_assessment_id 
                    AND raa.status = 1
                    AND raa.is_approved = 0
                WHERE ra.organisation_id = @OrganisationId
                  AND ra.status = 1
                  AND (
                      -- Level 1 pending with current user
                      (raa.level_of_approver = 'LevelOne' AND raa.user_id = @CurrentUserId)
                      OR
                      -- Level 2 pending with current user (only if no Level 1 pending)
                      (raa.level_of_approver = 'LevelTwo' 
                       AND raa.user_id = @CurrentUserId
                       AND NOT EXISTS (
                           SELECT 1 
                           FROM risk_assessment_approvers raa2
                           WHERE raa2.risk_assessment_id = ra.id
                             AND raa2.level_of_approver = 'LevelOne'
                             AND raa2.status = 1
                             AND raa2.is_approved = 0
                       )
                       AND raa.sequence = (
                           SELECT MIN(raa3.sequence)
                           FROM risk_assessment_approvers raa3
                           WHERE raa3.risk_assessment_id = ra.id
                             AND raa3.level_of_approver = 'LevelTwo'
                             AND raa3.status = 1
                             AND raa3.is_approved = 0
                       ))
                  );", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same two-level rule as the work permit count, applied to change requests.
        /// </summary>
        public async Task<int> GetMocPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId
                };
                isOpened = OpenConnection();
                // A LevelTwo approver whose row shares the lowest pending sequence with another
                // approver is counted as well, since only equality with MIN is tested.
                return (await _conn.QueryAsync<int>(@"
                SELECT 
                    COUNT(DISTINCT m.id)
                FROM moc_requests m
                INNER JOIN moc_approvers ma 
                    ON m.id = ma.moc_id 
                    AND ma.status = 1
                    AND ma.is_approved = 0
                WHERE m.organisation_id = @OrganisationId
                  AND m.status = 1
                  AND (
                      -- Level 1 pending with current user
                      (ma.level_of_approver = 'LevelOne' AND ma.user_id = @CurrentUserId)
                      OR
                      -- Level 2 pending with current user (only if no Level 1 pending)
                      (ma.level_of_approver = 'LevelTwo' 
                       AND ma.user_id = @CurrentUserId
                       AND NOT EXISTS (
                           SELECT 1 
                           FROM moc_approvers ma2
                           WHERE ma2.moc_id = m.id
                             AND ma2.level_of_approver = 'LevelOne'
                             AND ma2.status = 1
                             AND ma2.is_approved = 0
                       )
                       AND ma.sequence = (
                           SELECT MIN(ma3.sequence)
                           FROM moc_approvers ma3
                           WHERE ma3.moc_id = m.id
                             AND ma3.level_of_approver = 'LevelTwo'
                             AND ma3.status = 1
                             AND ma3.is_approved = 0
                       ))
                  );", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Unlike the other approval counts, there is no level or sequence ordering here: every
        /// unapproved active approver row for the user counts.
        /// </summary>
        public async Task<int> GetPssrPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId
                };
                isOpened = OpenConnection();
                // The user test is in the join condition, so only the user's own pending rows can
                // bring a request into the count.
                return (await _conn.QueryAsync<int>(@"
                SELECT 
                    COUNT(DISTINCT pr.id)
                FROM pssr_requests pr
                INNER JOIN pssr_approvers pa 
                    ON pr.id = pa.pssr_id 
                    AND pa.status = 1
                    AND pa.is_approved = 0
                    AND pa.user_id = @CurrentUserId
                WHERE pr.organisation_id = @OrganisationId
                  AND pr.status = 1;", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same two-level rule as the work permit count, applied to managed incidents.
        /// </summary>
        public async Task<int> GetIncidentsPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId
                };
                isOpened = OpenConnection();
                // Same shape as the permit query. A managed incident with no LevelOne rows at all
                // passes the NOT EXISTS test, so its lowest pending LevelTwo approver counts at
                // once.
                return (await _conn.QueryAsync<int>(@"
                SELECT 
                    COUNT(DISTINCT i.id)
                FROM incident_management_incidents i
                INNER JOIN incident_management_incident_approvers ia 
                    ON i.id = ia.incident_management_incident_id 
                    AND ia.status = 1
                    AND ia.is_approved = 0
                WHERE i.organisation_id = @OrganisationId
                  AND i.status = 1
                  AND (
                      -- Level 1 pending with current user
                      (ia.level_of_approver = 'LevelOne' AND ia.user_id = @CurrentUserId)
                      OR
                      -- Level 2 pending with current user (only if no Level 1 pending)
                      (ia.level_of_approver = 'LevelTwo' 
                       AND ia.user_id = @CurrentUserId
                       AND NOT EXISTS (
                           SELECT 1 
                           FROM incident_management_incident_approvers ia2
                           WHERE ia2.incident_management_incident_id = i.id
                             AND ia2.level_of_approver = 'LevelOne'
                             AND ia2.status = 1
                             AND ia2.is_approved = 0
                       )
                       AND ia.sequence = (
                           SELECT MIN(ia3.sequence)
                           FROM incident_management_incident_approvers ia3
                           WHERE ia3.incident_management_incident_id = i.id
                             AND ia3.level_of_approver = 'LevelTwo'
                             AND ia3.status = 1
                             AND ia3.is_approved = 0
                       ))
                  );", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same two-level rule as the work permit count, applied to investigations.
        /// </summary>
        public async Task<int> GetInvestigationsPendingWithCount(int orgId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    CurrentUserId = currentUserId
                };
                isOpened = OpenConnection();
                // With three pending LevelTwo rows at sequences 2, 3 and 5, only the user at
                // sequence 2 sees the investigation counted.
                return (await _conn.QueryAsync<int>(@"
                SELECT 
                    COUNT(DISTINCT inv.id)
                FROM incident_management_investigation inv
                INNER JOIN incident_management_investigation_approvers inva 
                    ON inv.id = inva.investigation_id 
                    AND inva.status = 1
                    AND inva.is_approved = 0
                WHERE inv.organisation_id = @OrganisationId
                  AND inv.status = 1
                  AND (
                      -- Level 1 pending with current user
                      (inva.level_of_approver = 'LevelOne' AND inva.user_id = @CurrentUserId)
                      OR
                      -- Level 2 pending with current user (only if no Level 1 pending)
                      (inva.level_of_approver = 'LevelTwo' 
                       AND inva.user_id = @CurrentUserId
                       AND NOT EXISTS (
                           SELECT 1 
                           FROM incident_management_investigation_approvers inva2
                           WHERE inva2.investigation_id = inv.id
                             AND inva2.level_of_approver = 'LevelOne'
                             AND inva2.status = 1
                             AND inva2.is_approved = 0
                       )
                       AND inva.sequence = (
                           SELECT MIN(inva3.sequence)
                           FROM incident_management_investigation_approvers inva3
                           WHERE inva3.investigation_id = inv.id
                             AND inva3.level_of_approver = 'LevelTwo'
                             AND inva3.status = 1
                             AND inva3.is_approved = 0
                       ))
                  );", parameters)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// All fields, including timestamps and status, come from the caller. Returns the new id.
        /// </summary>
        public int InsertUserPushNotificationHistory(UserPushNotificationHistoryDBO userPushNotificationHistory)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The id column is left out so the database assigns it; LAST_INSERT_ID in the same
                // batch returns it.
                const string query = @"
                    INSERT INTO user_push_notification_history
                        (user_id, title, message, module_id, reference_id, notification_type, is_read, created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@UserId, @Title, @Message, @ModuleId, @ReferenceId, @NotificationType, @IsRead, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                return _conn.ExecuteScalar<int>(query, userPushNotificationHistory);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// pageNumber is 1-based here, unlike the offset-style paging above: page 3 with limit 20
        /// gives offset 40, which returns rows 41 to 60.
        /// </summary>
        public List<UserPushNotificationHistoryDBO> GetUserPushNotificationHistory(int userId, int pageNumber, int pageLimit, bool? isRead, int? moduleId)
        {
            var isOpened = false;
            try
            {
                // Example: page 1 with limit 20 gives offset 0, so the first 20 rows.
                var offset = (pageNumber - 1) * pageLimit;
                // Only active rows are listed, so the list matches
                // GetUserPushNotificationHistoryCount, which uses the same test.
                var query = new StringBuilder(@"
                            SELECT
                                id AS Id,
                                user_id AS UserId,
                                title AS Title,
                                message AS Message,
                                module_id AS ModuleId,
                                reference_id AS ReferenceId,
                                notification_type AS NotificationType,
                                is_read AS IsRead,
                                created_on AS CreatedOn,
                                modified_on AS ModifiedOn,
                                created_by AS CreatedBy,
                                modified_by AS ModifiedBy,
                                status AS Status
                            FROM user_push_notification_history
                            WHERE user_id = @UserId
                                AND status = 1");

                // A null isRead returns both read and unread rows; a value filters to that state.
                // A moduleId of zero or less is treated as no module filter.
                if (isRead.HasValue)
                {
                    query.Append(" AND is_read = @IsRead");
                }

                // moduleId is bound even when no module clause is added; it just goes unused then.
                if (moduleId.HasValue && moduleId.Value > 0)
                {
                    query.Append(" AND module_id = @ModuleId");
                }

                // Newest rows first, so page 1 always holds the latest history entries.
                query.Append(@" ORDER BY created_on DESC LIMIT @Offset, @PageLimit;");

                var param = new
                {
                    UserId = userId,
                    IsRead = isRead,
                    ModuleId = moduleId,
                    Offset = offset,
                    PageLimit = pageLimit
                };

                isOpened = OpenConnection();
                // Returns an empty list when the page lies beyond the last row.
                return _conn.Query<UserPushNotificationHistoryDBO>(query.ToString(), param, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The filters must stay identical to GetUserPushNotificationHistory so the total matches
        /// the paged list.
        /// </summary>
        public int GetUserPushNotificationHistoryCount(int userId, bool? isRead, int? moduleId)
        {
            var isOpened = false;
            try
            {
                // No ORDER BY or LIMIT, because only the number of matching rows is wanted.
                var query = new StringBuilder(@"
                            SELECT COUNT(*)
                            FROM user_push_notification_history
                            WHERE user_id = @UserId
                                AND status = 1");

                if (isRead.HasValue)
                {
                    query.Append(" AND is_read = @IsRead");
                }

                if (moduleId.HasValue && moduleId.Value > 0)
                {
                    query.Append(" AND module_id = @ModuleId");
                }

                var param = new
                {
                    UserId = userId,
                    IsRead = isRead,
                    ModuleId = moduleId
                };

                isOpened = OpenConnection();
                // ExecuteScalar reads the single COUNT value as an int.
                return _conn.ExecuteScalar<int>(query.ToString(), param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns null for an unknown id. Soft-deleted rows are still returned.
        /// </summary>
        public UserPushNotificationHistoryDBO GetUserPushNotificationHistoryById(int notificationId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // QueryFirstOrDefault gives null when no row has this id; status is not checked
                // here.
                return _conn.QueryFirstOrDefault<UserPushNotificationHistoryDBO>(@"
                            SELECT
                                id AS Id,
                                user_id AS UserId,
                                title AS Title,
                                message AS Message,
                                module_id AS ModuleId,
                                reference_id AS ReferenceId,
                                notification_type AS NotificationType,
                                is_read AS IsRead,
                                created_on AS CreatedOn,
                                modified_on AS ModifiedOn,
                                created_by AS CreatedBy,
                                modified_by AS ModifiedBy,
                                status AS Status
                            FROM user_push_notification_history
                            WHERE id = @NotificationId
                            LIMIT 1;",
                    new { NotificationId = notificationId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only changes an active, still unread row. Returns false when the id is unknown,
        /// soft-deleted or already read, so a repeat call leaves modified_on untouched.
        /// </summary>
        public bool MarkUserPushNotificationAsRead(int notificationId, int modifiedBy)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The is_read = 0 test means a row that is already read matches nothing, so the
                // stamps are written only on the first call.
                var affectedRows = _conn.Execute(@"
                        UPDATE user_push_notification_history
                        SET
                            is_read = @IsRead,
                            modified_on = @ModifiedOn,
                            modified_by = @ModifiedBy
                        WHERE
                            id = @NotificationId
                            AND status = 1
                            AND is_read = 0;", new
                {
                    NotificationId = notificationId,
                    IsRead = IsRead.Read,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                });

                // A count above 0 means this call changed the row; 0 covers unknown, deleted and
                // already read rows alike.
                return affectedRows > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the number of rows that moved from unread to read, which is 0 when nothing was
        /// unread.
        /// </summary>
        public int MarkAllUserPushNotificationsAsRead(int userId, int modifiedBy)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // One UPDATE covers all of the user's active unread rows, and they all get the
                // same modified_on. Unread is tested as is_read = 0 here and in
                // MarkUserPushNotificationAsRead, so the two calls agree on which rows they
                // change.
                return _conn.Execute(@"
                    UPDATE user_push_notification_history
                    SET
                        is_read = 1,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE
                        user_id = @UserId
                        AND status = 1
                        AND is_read = 0;", new
                {
                    UserId = userId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
