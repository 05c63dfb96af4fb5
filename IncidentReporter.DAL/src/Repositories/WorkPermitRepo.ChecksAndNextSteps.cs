/*
 * Reads work permit data for one organisation with Dapper and shapes the rows into response
 * objects: dashboard counts for one site or many, pending reminders, extension approvers, job
 * category details, checklist answers, categories, definitions, site settings and statuses. Most
 * methods call OpenConnection before they use the shared _conn and then pass its result to
 * CloseConnection, so a connection the caller already opened stays open.
 * GetAvailableWorkPermitsForLocationAsync opens its own MySqlConnection instead.
 * GetWorkPermitChecks runs three queries and, for each check row, asks GetNextStepStatus which
 * status that answer leads to. GetNextStepStatus looks up the fixed transition table in
 * GetAvailableNextSteps and takes the first unconditional transition from the list that matches
 * the answer.
 */
namespace IncidentReporter.DAL.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Dapper;
    using IncidentReporter.DAL.Models;

    public partial class WorkPermitRepo : BaseRepo
    {
        /// <summary>
        /// Counts one site's active permits by the name of their current status, with one column
        /// per status, for the dashboard. Raised, Approved and Closed compare against names built
        /// from WorkPermitStatusEnum at run time, while Issued and Reviewed compare against fixed
        /// strings, so renaming an enum member affects only the first three. The status row must
        /// belong to the same organisation as the permit, otherwise the permit is not counted at
        /// all.
        /// </summary>
        public async Task<PermitToWorkDashboardCountsDTO> GetPermitToWorkDashboardCounts(DashboardCountFilters filter, int siteId, int orgId)
        {
            // OpenConnection reports whether this call opened the shared connection. The finally
            // block closes it only in that case, so a connection opened by a caller stays open.
            bool requiredInnerConn = false;

            try
            {

                // Each optional filter is appended as SQL text that holds only a parameter
                // placeholder. The values themselves travel as Dapper parameters, so caller data
                // never becomes part of the query text.
                var sql = @"
                                                SELECT
                                                    SUM(CASE WHEN s.name = @SubmitStatus THEN 1 ELSE 0 END) AS PermitRaised,
                                                    SUM(CASE WHEN s.name = @ApproveStatus THEN 1 ELSE 0 END) AS PermitApproved,
                                                    SUM(CASE WHEN s.name = 'Issue' THEN 1 ELSE 0 END) AS PermitIssued,
                                                    SUM(CASE WHEN s.name = 'Review' THEN 1 ELSE 0 END) AS PermitReviewed,
                                                    SUM(CASE WHEN s.name = @ClosedStatus THEN 1 ELSE 0 END) AS PermitClosed
                                                FROM work_permits p
                                                INNER JOIN work_permit_statuses s 
                                                    ON p.work_permit_status_id = s.id
                                                   AND s.organisation_id = p.organisation_id
                                                WHERE p.status = @Status
                                                  AND p.organisation_id = @OrgId
                                                  AND p.site_id = @SiteId";

                // Add filters only when they are provided
                if (filter?.FromDate != null)
                    sql += " AND p.created_on >= @FromDate";

                // The bounds are inclusive. A ToDate with a midnight time excludes permits created
                // later that same day.
                if (filter?.ToDate != null)
                    sql += " AND p.created_on <= @ToDate";

                // If OpenConnection throws, requiredInnerConn is still false, and the finally
                // block passes false to CloseConnection.
                requiredInnerConn = OpenConnection();

                // An aggregate without GROUP BY always yields one row, even when no permits match.
                // In that case the SUM values come back as NULL rather than 0.
                var result = await _conn.QueryFirstOrDefaultAsync<PermitToWorkDashboardCountsDTO>(sql, new
                {
                    SiteId = siteId,
                    OrgId = orgId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    Status = RecordStatus.Active,
                    SubmitStatus = WorkPermitStatusEnum.Submit.ToString(),
                    ApproveStatus = WorkPermitStatusEnum.Approve.ToString(),
                    ClosedStatus = WorkPermitStatusEnum.Close.ToString()
                });

                // Because the aggregate always yields a row, result is a DTO rather than null. SUM
                // columns that came back NULL leave their properties at the DTO's default values.
                return result;
            }
            finally { CloseConnection(requiredInnerConn); }
        }

        /// <summary>
        /// Computes the same per-status counts as GetPermitToWorkDashboardCounts, but grouped by
        /// site across the whole organisation, with optional filters on the creator and on a list
        /// of sites. The join to incident_locations supplies SiteName. It also drops permits whose
        /// site is not a location of the same organisation.
        /// </summary>
        public async Task<List<PermitToWorkDashboardCountsDTO>> GetMultipleSitesPermitToWorkDashboardCounts(MultiDashboardCountFilters filter, int orgId)
        {
            bool requiredInnerConn = false;

            try
            {
                // A StringBuilder is used because up to four optional clauses are appended, and
                // GROUP BY has to follow all of them.
                var sql = new StringBuilder(@"
                            SELECT 
                                p.site_id AS SiteId,
                                s.location_name AS SiteName,
                                SUM(CASE WHEN st.name = @SubmitStatus THEN 1 ELSE 0 END) AS PermitRaised,
                                SUM(CASE WHEN st.name = @ApproveStatus THEN 1 ELSE 0 END) AS PermitApproved,
                                SUM(CASE WHEN st.name = 'Issue' THEN 1 ELSE 0 END) AS PermitIssued,
                                SUM(CASE WHEN st.name = 'Review' THEN 1 ELSE 0 END) AS PermitReviewed,
                                SUM(CASE WHEN st.name = @ClosedStatus THEN 1 ELSE 0 END) AS PermitClosed
                            FROM work_permits p
                            INNER JOIN work_permit_statuses st 
                                ON p.work_permit_status_id = st.id
                               AND st.organisation_id = p.organisation_id
                            INNER JOIN incident_locations s
                                 ON p.site_id = s.id
                                AND s.organisation_id = p.organisation_id
                            WHERE p.status = @Status
                              AND p.organisation_id = @OrgId");

                // Date range
                if (filter?.FromDate != null)
                    sql.Append(" AND p.created_on >= @FromDate");

                // When both dates are given, the range is closed at both ends, so a permit created
                // exactly at FromDate or at ToDate is counted.
                if (filter?.ToDate != null)
                    sql.Append(" AND p.created_on <= @ToDate");

                // Inspector filter
                if (filter.CurrentUserId.HasValue)
                    sql.Append(" AND p.created_by = @AssignedTo");

                // Site Ids 
                if (filter.SiteIds != null && filter.SiteIds.Count > 0)
                    sql.Append(" AND p.site_id IN @SiteIds");

                // Sites with no matching permits produce no row, so they are missing from the
                // result rather than reported as zeros.
                sql.Append(" GROUP BY p.site_id, s.location_name");

                // The connection is opened only once the SQL text is complete. The finally block
                // releases it even when the query throws.
                requiredInnerConn = OpenConnection();

                // Dapper expands SiteIds into a parenthesised list for IN, so [3, 8] becomes two
                // separate parameters. When CurrentUserId has a value, only permits whose
                // created_by equals that user are counted, even though the parameter is named
                // AssignedTo.
                var results = await _conn.QueryAsync<PermitToWorkDashboardCountsDTO>(sql.ToString(), new
                {
                    OrgId = orgId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    Status = RecordStatus.Active,
                    SubmitStatus = WorkPermitStatusEnum.Submit.ToString(),
                    ApproveStatus = WorkPermitStatusEnum.Approve.ToString(),
                    ClosedStatus = WorkPermitStatusEnum.Close.ToString(),
                    AssignedTo = filter.CurrentUserId,
                    SiteIds = filter.SiteIds  
                });

                // One entry is returned per site that has at least one active permit in range.
                return results.ToList();
            }
            finally { CloseConnection(requiredInnerConn); }
        }

        /// <summary>
        /// Lists the organisation's reminders for permits in the Submit status whose sent_status is
        /// still the literal 'Pending', newest first, with permit number, description, site name
        /// and creator name joined in. It uses _conn without calling OpenConnection, and Dapper
        /// opens a closed connection for the call and closes it afterwards.
        /// </summary>
        public async Task<List<WorkPermitReminderDTO>> GetPermitRemindersAsync(int orgId)
        {
            // All four joins are LEFT joins, so a reminder is still listed when its permit,
            // definition, site or creator row is missing, and the matching strings then arrive as
            // null. The permit number comes from permit_definitions, reached through the permit's
            // permit_definition_id.
            var sql = @"
                        SELECT 
                            r.id AS Id,
                            r.permit_id AS PermitId,
                            r.site_id AS SiteId,
                            r.work_permit_status,
                            r.scheduled_time AS ScheduledTime,
                            r.sent_time AS SentTime, 
                            r.users AS UserIdRaw, 
                            r.sent_status AS SentStatus,
                            r.sent_status_updated_on AS LastAttemptedOn,
                            r.sent_status_updated_by AS LastAttemptedBy,
                            r.created_by AS CreatedBy,
                            r.created_on AS CreatedOn,
                            p.permit_number,
                            wp.description,
                            l.location_name AS site_name,
                            u.display_name AS created_by_name
                        FROM work_permit_reminders r 
                        LEFT JOIN work_permits wp ON r.permit_id = wp.id 
                        LEFT JOIN permit_definitions p ON wp.permit_definition_id = p.id
                        LEFT JOIN incident_locations l ON r.site_id = l.id AND l.organisation_id = @OrgId
                        LEFT JOIN users u ON r.created_by = u.id
                        WHERE r.work_permit_status = @SubmittedStatus
                          AND r.sent_status = 'Pending'
                          AND r.organisation_id = @OrgId
                        ORDER BY r.created_on DESC;";

            // Multi-mapping splits each row at the four splitOn columns. Everything before
            // permit_number fills WorkPermitReminderDBO, and each later column becomes one string
            // argument of the lambda, in the order permit_number, description, site_name,
            // created_by_name.
            return (await _conn.QueryAsync<WorkPermitReminderDBO, string, string, string, string, WorkPermitReminderDTO>(
                sql,
                (item, permitNo, description, siteName, recby) =>
                {
                    // Parse UserIdRaw - could be:
                    // - Single number: "17" → [17]
                    // - Comma-separated: "17", "17,23,39" → [17, 23, 39]
                    // - Empty/null: "" or null → []
                    if (string.IsNullOrWhiteSpace(item.UserIdRaw))
                    {
                        // Reminders with no stored users get an empty list, so callers never see a
                        // null UserId.
                        item.UserId = new List<int>();
                    }
                    else
                    {
                        // Split by comma and parse each value
                        item.UserId = item.UserIdRaw.Split(',')
                            .Select(x => int.TryParse(x.Trim(), out var id) ? id : 0)
                            .Where(id => id > 0)
                            .ToList();
                    }

                    // If still empty after processing (invalid format), set empty list
                    if (item.UserId == null)
                        item.UserId = new List<int>();

                    // Before this point the lambda has trimmed each piece of UserIdRaw, dropped
                    // non-numbers and values of zero or below, and kept duplicates, so " 17,
                    // x,0,17" yields [17, 17]. In the DTO, IncidentNumber carries the permit
                    // number string.
                    return new WorkPermitReminderDTO
                    {
                        ReminderId = item.Id,
                        PermitId = item.PermitId,
                        SiteId = item.SiteId,
                        Status = item.Status,
                        ScheduledTime = item.ScheduledTime,
                        SentTime = item.SentTime,
                        UserId = item.UserId,
                        SentStatus = item.SentStatus,
                        LastAttemptedOn = item.LastAttemptedOn,
                        LastAttemptedBy = item.LastAttemptedBy,
                        CreatedBy = item.CreatedBy,
                        CreatedOn = item.CreatedOn,
                        IncidentNumber = permitNo,
                        Description = description,
                        SiteName = siteName,
                        CreatedByName = recby
                    };
                },
                new
                {
                    OrgId = orgId,
                    SubmittedStatus = WorkPermitStatusEnum.Submit.ToString(),
                    Pending = ReminderStatus.Pending
                },
                splitOn: "permit_number,description,site_name,created_by_name")).ToList();
        }

        /// <summary>
        /// Returns at most one extension approver for each requested permit id within the
        /// organisation. The approvers' work_permit_id is matched against permitIds with IN, and an
        /// empty list matches no rows, which gives an empty result.
        /// </summary>
        public async Task<List<WorkPermitExtensionApproverResponseDTO>> GetWorkPermitExtensionApproversAsync(int orgId, List<int> permitIds)
        {
            // 1. Define the SQL query and pass the permitIds list as a parameter.
            // Also, ensure all necessary columns from the query are selected.
            const string sql = @"
                SELECT
                    a.id AS id,
                    a.approver_name AS approver_name,
                    a.approve_contact AS approver_contact,
                    a.approve_email AS approver_email,
                    a.work_permit_id AS work_permit_id,
                    a.organisation_id as oid
                FROM
                    work_permit_extension_approvers a
                LEFT JOIN
                    work_permit_time_extensions t ON a.work_permit_id = t.id
                WHERE
                    a.organisation_id = @OrgId AND a.work_permit_id IN @PermitIds";

            // With ConfigureAwait(false) the rest of the method can run without returning to the
            // caller's synchronization context. Nothing after the await relies on that context.
            var results = await _conn.QueryAsync<WorkPermitExtensionApproverResponseDTO>(sql, 
                new { OrgId = orgId, PermitIds = permitIds }).ConfigureAwait(false);

            // Only the highest-Id approver row per permit is kept, so each permit appears at most
            // once. For example, rows 12 and 15 for permit 7 give just row 15.
            var approver = results.GroupBy(x => x.WorkPermitId).ToDictionary(g => g.Key, g => g.ToList());
            // The output order follows the first appearance of each permit in the query results,
            // not permitIds.
            return approver.Select(g => g.Value.OrderByDescending(x => x.Id).First()).ToList();
        }

        /// <summary>
        /// Auditor variant of the multi-site counts. It fills only two columns, counting statuses
        /// named by the fixed strings 'Opened' and 'Closed' rather than the enum-based names.
        /// PermitApproved, PermitIssued and PermitReviewed are therefore not read from the query.
        /// </summary>
        public async Task<List<PermitToWorkDashboardCountsDTO>> GetMultipleSitesPermitToWorkDashboardCountsAuditorAsync(MultiDashboardCountFilters filter, int orgId)
        {
            bool requiredInnerConn = false;

            try
            {
                var sql = new StringBuilder(@"
                            SELECT 
                                p.site_id AS SiteId,
                                s.location_name AS SiteName,
                                SUM(CASE WHEN st.name = 'Opened' THEN 1 ELSE 0 END) AS PermitRaised,
                                SUM(CASE WHEN st.name = 'Closed' THEN 1 ELSE 0 END) AS PermitClosed
                            FROM work_permits p
                            INNER JOIN work_permit_statuses st 
                                ON p.work_permit_status_id = st.id
                               AND st.organisation_id = p.organisation_id
                            INNER JOIN incident_locations s
                                 ON p.site_id = s.id
                                AND s.organisation_id = p.organisation_id
                            WHERE p.status = @Status
                              AND p.organisation_id = @OrgId");

                // Date range
                if (filter?.FromDate != null)
                    sql.Append(" AND p.created_on >= @FromDate");

                // Both date bounds are inclusive, as in the other dashboard queries. The creator
                // filter below tests CurrentUserId > 0, so a null or non-positive id adds no
                // filter, because comparing a null int? with 0 gives false in C#.
                if (filter?.ToDate != null)
                    sql.Append(" AND p.created_on <= @ToDate");

                // Inspector filter
                if (filter.CurrentUserId > 0)
                    sql.Append(" AND p.created_by = @AssignedTo");

                // Site Ids 
                if (filter.SiteIds != null && filter.SiteIds.Count > 0)
                    sql.Append(" AND p.site_id IN @SiteIds");

                // Grouping by site id and location name gives one row per site that has at least
                // one matching permit. Sites with none are left out instead of being reported as
                // zero.
                sql.Append(" GROUP BY p.site_id, s.location_name");

                requiredInnerConn = OpenConnection();

                var results = await _conn.QueryAsync<PermitToWorkDashboardCountsDTO>(sql.ToString(), new
                {
                    OrgId = orgId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    Status = RecordStatus.Active,
                    SubmitStatus = WorkPermitStatusEnum.Submit.ToString(),
                    ApproveStatus = WorkPermitStatusEnum.Approve.ToString(),
                    ClosedStatus = WorkPermitStatusEnum.Close.ToString(),
                    AssignedTo = filter.CurrentUserId,
                    SiteIds = filter.SiteIds
                });

                return results.ToList();
            }
            finally { CloseConnection(requiredInnerConn); }
        }
        /// <summary>
        /// Loads job category rows for the requested permits through a raw reader and groups them
        /// into a map from permit id to the Other texts of that permit's rows. Rows are first
        /// collected in response.TempValue, and Response is built from that list after the
        /// connection has been released.
        /// </summary>
        public async Task<WorkPermitJobCategoryDetailsResponseDB> GetWorkPermitsJobCategoryDetailsAsync(int orgId, List<int> permitIds)
        {
            WorkPermitJobCategoryDetailsResponseDB response = new WorkPermitJobCategoryDetailsResponseDB();
            // The connection is opened before the query because ExecuteReaderAsync returns a
            // reader that streams rows from it. That reader has to be read to the end before the
            // connection is closed.
            bool requiredInnerConn = this.OpenConnection();
            const string sql = @"SELECT 
                                `id`, `permit_id`, `job_category_id`, `details`, `other`, `organisation_id` 
                            FROM work_permit_job_categories 
                            WHERE organisation_id = @OrgId AND permit_id IN @PermitIds";

            // Dapper expands PermitIds into the IN list. The backticks around column names are
            // MySQL identifier quoting.
            var reader = await _conn.ExecuteReaderAsync(sql, new { OrgId = orgId, PermitIds = permitIds });
            // The row parser is built once from the reader's columns and then reused for every
            // row.
            var parser = reader.GetRowParser<WorkPermitJobCategoryDBO>(typeof(WorkPermitJobCategoryDBO));
            // Each Read moves to the next row and returns false once no rows remain, so an empty
            // result leaves TempValue as it was.
            while (reader.Read())
            {
                // Rows accumulate in TempValue, so the grouping below sees every job category row
                // for the requested permits.
                response.TempValue.Add(parser(reader));
            }
            // The close has to come after the read loop. Closing earlier would leave the reader
            // without the connection it is still reading from.
            this.CloseConnection(requiredInnerConn);
            // Each permit maps to the Other values of its rows, in reader order. Permits with no
            // job category rows are absent from the dictionary, not mapped to an empty list.
            response.Response = response.TempValue.GroupBy(x => x.PermitId).ToDictionary(
                    g => g.Key,
                    g => g.Select(x => x.Other).ToList());
            // For example, the rows (permit 4, 'a'), (permit 9, null), (permit 4, 'b') give {4:
            // ['a', 'b'], 9: [null]}, and null Other values are kept.
            return response;
        }

        /// <summary>
        /// Parse eSignature JSON and return list of UserIds with empty signatures
        /// </summary>
        private List<int> GetEmptyESignatureUserIds(string eSignatureJson)
        {
            // The list is created up front, so every exit, including blank input and a parse
            // error, returns a list and never null.
            var emptyUserIds = new List<int>();

            // Null, empty or whitespace-only JSON means no signatures are recorded, so no user is
            // reported as missing one.
            if (string.IsNullOrWhiteSpace(eSignatureJson))
                return emptyUserIds;

            try
            {
                // The JSON is expected to be an array of signature objects. If parsing fails, the
                // error is swallowed and an empty list is returned.
                var signatures = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ESignatureItem>>(eSignatureJson);

                // DeserializeObject returns null for the JSON literal null, which is why the
                // result is checked before the loop.
                if (signatures != null)
                {
                    // For example,
                    // [{"UserId":5,"ImageUrl":""},{"UserId":6,"ImageUrl":"a.png"},{"ImageUrl":null}]
                    // yields [5]: user 6 has signed, and the third entry has no user id to report.
                    foreach (var signature in signatures)
                    {
                        // Check if ImageUrl is empty or null
                        if (string.IsNullOrWhiteSpace(signature.ImageUrl) && signature.UserId.HasValue)
                        {
                            // Duplicates are not removed, so a user listed twice without an image
                            // appears twice in the result.
                            emptyUserIds.Add(signature.UserId.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log error or handle parsing error
                System.Diagnostics.Debug.WriteLine($"Error parsing eSignature JSON: {ex.Message}");
            }

            // Debug.WriteLine is compiled only into DEBUG builds. In a release build a parse error
            // leaves no trace, and the caller simply receives an empty list.
            return emptyUserIds;
        }

        /// <summary>
        /// Model for eSignature JSON items
        /// </summary>
        private class ESignatureItem
        {
            /// <summary>
            /// UserId is nullable, so an entry without an id still deserializes instead of failing,
            /// and GetEmptyESignatureUserIds then skips it. By default Newtonsoft matches JSON
            /// property names to these members regardless of case.
            /// </summary>
            public int? UserId { get; set; }
            public string UserName { get; set; }
            public string Role { get; set; }
            /// <summary>
            /// An ImageUrl that is null, empty or only whitespace marks a signature as still
            /// missing.
            /// </summary>
            public string ImageUrl { get; set; }
        }

        /// <summary>
        /// Builds the checklist view of one permit from three queries: its check answers, the
        /// permit's current status name and the active checklist questions, all limited to the
        /// organisation. Each check answer is paired with the status GetNextStepStatus derives from
        /// that answer and the permit status. It also gets the ids of signers whose signature image
        /// is missing.
        /// </summary>
        public async Task<WorkPermitCheckResponseDTO> GetWorkPermitChecks(int orgId, int permitId, bool? getAll)
        {
            WorkPermitCheckResponseDTO response = new WorkPermitCheckResponseDTO();

            // The three queries below run one after another on this connection. Each await
            // completes before the next query starts, which a single MySQL connection requires.
            bool requiredInnerConn = this.OpenConnection();

            // Build WHERE clause for filtering
            string whereClause = "WHERE work_permit_id = @PermitId AND organisation_id = @OrgId";

            // If getAll is null/false, filter by LATEST_VERSION only
            bool defaultGetLatest = false;
            // Null and false both restrict the result to the latest version of each check. Only
            // true returns every version.
            if (getAll == null || getAll == defaultGetLatest)
            {
                // The LATEST_VERSION condition is added to the WHERE text before that text is
                // interpolated into sqlGetChecks, so this step has to stay above the query string.
                whereClause += " AND LATEST_VERSION = 1";
            }
            // If getAll is true, return ALL records (no LATEST_VERSION filter)

            // Query to fetch work permit checks with conditional filtering
            var sqlGetChecks = $@"
                                SELECT 
                                    id                          AS Id,
                                    work_permit_id              AS WorkPermitId,
                                    checklist_detailsId         AS ChecklistDetailsId,
                                    response                    AS Response,
                                    comments                    AS Comments,
                                    guidance_notes              AS GuidanceNotes,
                                    verifying_Authority         AS VerifyingAuthority,
                                    e_signature                 AS ESignature,
                                    extension_id                AS ExtensionId,
                                    organisation_id             AS OrgId,
                                    VERSION                     AS Version,
                                    LATEST_VERSION              AS LATEST_VERSION
                                FROM work_permit_checks 
                                {whereClause}
                                ORDER BY checklist_detailsId;
                                ";

            // This query always filters on status 'Active' and never on version, whatever getAll
            // says.
            var sqlChecklistDetails = @"
                                SELECT 
                                    ck.id AS SectionCheckId,
                                    ck.description AS SectionCheckDescription,
                                    ck.badge_name AS BadgeName,
                                    ck.badge_color AS BadgeColor,
                                    ck.checklist_category_id AS CategoryId,
                                    ca.category AS CategoryName,
                                    ck.question AS Question
                                FROM work_permit_checklist_detail ck
                                INNER JOIN work_permit_checklist_categories ca
                                    ON ck.checklist_category_id = ca.id
                                    AND ca.organisation_id = ck.organisation_id
                                WHERE ck.organisation_id = @OrgId
                                  AND ck.work_permit_id = @PermitId
                                  AND ck.status = 'Active';
                                ";

            // This query should produce a single name, and ExecuteScalarAsync takes the first
            // column of the first row.
            var sqlPermitStatus = @"
                                    SELECT ws.name AS status 
                                    FROM work_permits wp
                                    INNER JOIN work_permit_statuses ws 
                                        ON wp.work_permit_status_id = ws.id 
                                        AND ws.organisation_id = wp.organisation_id
                                    WHERE wp.id = @PermitId 
                                      AND wp.organisation_id = @OrgId;
                                    ";

            // Fetch all data 
            var workPermitChecks = await _conn.QueryAsync<WorkPermitChecksDBO>(sqlGetChecks, new { OrgId = orgId, PermitId = permitId });

            // The checklist is taken from active detail rows of this permit whose category belongs
            // to the same organisation.
            var checkList = await _conn.QueryAsync<WorkPermitSectionCheck>(sqlChecklistDetails, new { OrgId = orgId, PermitId = permitId });

            // The status name is null when the permit does not exist in this organisation.
            string permitStatus = await _conn.ExecuteScalarAsync<string>(sqlPermitStatus, new { OrgId = orgId, PermitId = permitId });

            // PermitStatus is set before the branches, so the response carries it even when there
            // are no checks and no checklist.
            response.PermitStatus = permitStatus;
            // When there are no check rows, Response is left unset and only PermitStatus and
            // Checklist are filled.
            if (workPermitChecks?.Any() == true)
            {
                var dictionary = new Dictionary<int, NextStepStatusResponseDTO>();

                // Map WorkPermitChecksDBO to WorkPermitCheckResponseDTO with nextStatus
                var responseDetails = workPermitChecks.Select(p =>
                {
                    // Get approver IDs with empty eSignatures
                    var approverIdWithEmptySign = GetEmptyESignatureUserIds(p.ESignature);

                    // === NEXT STEP STATUS BLOCK ===
                    var result = GetNextStepStatus(p.Response, permitStatus);
                    // For example, with permit status CheckArc an answer of 'yes' gives VerifyArc
                    // with RejectedCount 0, and 'No' gives Reject with RejectedCount 1.
                    var nextStatus = result.Response;
                    // Every row is judged against the same permit status, so rows differ only in
                    // their answers.
                    var rejectedCount = result.RejectCount;

                    // Each DTO copies the stored row as it is and adds the derived NextStatus,
                    // RejectedCount and ApprovedUserId. For example, signers 5 and 9 without
                    // images give "5,9", and when everyone has signed the value is null.
                    return new WorkPermitCheckResponseDTO
                    {
                        Id = p.Id,
                        WorkPermitId = p.WorkPermitId,
                        ChecklistDetailsId = p.ChecklistDetailsId,
                        Response = p.Response,
                        Comments = p.Comments,
                        GuidanceNotes = p.GuidanceNotes,
                        VerifyingAuthority = p.VerifyingAuthority,
                        ESignature = p.ESignature,
                        Version = p.Version,
                        LATEST_VERSION = p.LATEST_VERSION,
                        VersionLog = p.VersionLog,
                        ExtensionId = p.ExtensionId,
                        OrgId = p.OrgId,

                        PermitStatus = permitStatus,
                        NextStatus = nextStatus,
                        RejectedCount = rejectedCount,

                        // Approvers needing signature
                        ApprovedUserId = approverIdWithEmptySign.Any() ? String.Join(",", approverIdWithEmptySign) : null
                    };
                }).ToList();

                // Response holds one entry per check row, in the checklist_detailsId order of the
                // query, because Select keeps the source order.
                response.Response = responseDetails;
            }

            // When the checklist is empty, Checklist is left unset.
            if (checkList?.Any() == true)
            {
                // Map WorkPermitJobCategoryDBO to WorkPermitJobCategoryDTO
                var responseDetails = checkList.Select(p => new WorkPermitSectionCheck
                {
                    SectionCheckId = p.SectionCheckId,
                    SectionCheckDescription = p.SectionCheckDescription,
                    BadgeName = p.BadgeName,
                    BadgeColor = p.BadgeColor,
                    CategoryName = p.CategoryName,
                    Question = p.Question 
                }).ToList();

                response.Checklist = responseDetails;
            }

            // The connection is closed only if this call opened it.
            this.CloseConnection(requiredInnerConn);

            return response;
        }

        public async Task<List<WorkPermitCategoryDTO>> GetWorkPermitCategoriesAsync(int orgId, List<int> idList)
        {
            // Dapper expands IdList into an IN (...) list. Only active categories of the
            // organisation are returned.
            bool requiredInnerConn = this.OpenConnection();

            // wpc.status = 'Active' drops inactive categories even when their id is in idList, so
            // the result can be shorter than idList. No ORDER BY is given. When nothing matches,
            // the method returns an empty list rather than null.
            var sql = @"SELECT 
                        wpc.id                  AS Id,
                        wpc.description         AS Description,
                        wpc.code                AS Code,
                        wpc.permit_badge_id     AS PermitBadgeId,
                        wpc.organisation_id     AS OrgId
                    FROM work_permit_category wpc
                    WHERE wpc.organisation_id = @OrgId 
                    AND wpc.id IN @IdList
                    AND wpc.status = 'Active'";

            // Define parameters to be used in the query
            var parameters = new { OrgId = orgId, IdList = idList };

            // Execute the query and fetch the results
            var workCategoryDetails = await _conn.QueryAsync<WorkPermitCategoryDBO>(sql, parameters);

            // Initialize the response list
            var response = new List<WorkPermitCategoryDTO>();

            // Check if there are any results
            if (workCategoryDetails?.Any() == true)
            {
                // Map WorkPermitCategoryDBO to WorkPermitCategoryDTO
                response = workCategoryDetails.Select(p => new WorkPermitCategoryDTO
                {
                    Id = p.Id,
                    Description = p.Description,
                    Code = p.Code,
                    PermitBadgeId = p.PermitBadgeId,
                    OrgId = p.OrgId
                }).ToList();
            }

            // Close the connection if needed
            this.CloseConnection(requiredInnerConn);

            // Return the response
            return response;
        }

        /// <summary>
        /// Lists permits of one site that are active, not special, not extensions and have no
        /// arc_flag of 1, and whose date range covers the requested calendar day. Newest start
        /// dates come first, and the list can optionally be limited to one category.
        /// </summary>
        public async Task<List<WorkPermitDetailsDTO>> GetAvailableWorkPermitsForLocationAsync(
            int orgId,
            int siteId,
            string requestedDateTime,
            int? permitTypeId = null)
        {
            try
            {
                // Testing d.special_work_permit = 0 in WHERE also drops permits with no matching
                // definition, because a NULL from the LEFT JOIN never equals 0. The date tests
                // compare calendar days, so a permit running from 3 Nov to 5 Nov matches requests
                // for 3, 4 and 5 Nov.
                var sql = @"
                            SELECT 
                                p.id AS Id,
                                p.work_permit_category_id AS WorkPermitCategoryDBOId,
                                p.work_permit_status_id AS WorkPermitStatusId,
                                p.description AS Description,
                                p.start_date AS StartDate,
                                p.end_date AS EndDate,
                                p.start_time AS StartTime,
                                p.end_time AS EndTime,
                                p.working_hrs_flag AS WorkingHrsFlag,
                                p.permit_number AS PermitNumber,
                                p.organisation_id AS OrgId,
                                p.site_id AS SiteId,
                                p.status AS Status,
                                p.is_extension as IsExtension,
                                p.arc_flag AS ArcFlag,
                                d.special_work_permit AS SpecialWorkPermit,
                                g.short_name AS SiteNameShort,
                                p.permit_definition_id AS PermitDefinitionId,
                                c.description AS CategoryDescription,
                                c.code AS CategoryCode
                            FROM work_permits p
                            INNER JOIN work_permit_category c 
                                ON p.work_permit_category_id = c.id
                            LEFT JOIN incident_locations g ON p.site_id = g.id
                            LEFT JOIN permit_definitions d ON p.permit_definition_id = d.id
                            WHERE p.organisation_id = @OrgId
                              AND (p.site_id = @SiteId OR @SiteId IS NULL)
                              AND p.status = 'Active'
                              AND d.special_work_permit = 0
                              AND p.is_extension = 0
                              AND (p.arc_flag != 1 OR p.arc_flag IS NULL)
                              AND DATE(p.start_date) <= @RequestedDateTime
                              AND DATE(p.end_date) >= @RequestedDateTime";

                // Add permit type filter if specified
                if (permitTypeId.HasValue)
                {
                    // Appended before ORDER BY because the ordering clause must come last in the
                    // statement.
                    sql += " AND p.work_permit_category_id = @PermitTypeId";
                }

                // Newest start dates come first.
                sql += " ORDER BY p.start_date DESC";

                // This method uses its own connection rather than the shared _conn. The using
                // block disposes it on every path, including exceptions.
                using (var conn = new MySql.Data.MySqlClient.MySqlConnection(_connectionString))
                {
                    // The connection opens before DateTime.Parse runs, so an unparsable
                    // requestedDateTime throws FormatException, and a null one
                    // ArgumentNullException, while it is open. The using block still disposes it.
                    conn.Open();

                    // Parse the datetime and get the Date portion to ensure we catch all permits in that range.
                    DateTime dt = DateTime.Parse(requestedDateTime);
                    // For example, 5 Nov 14:30 becomes 5 Nov 00:00.
                    DateTime queryDate = dt.Date; // Ignores the time, so "2025-11-05" will > "2025-11-05"

                    // siteId is passed as an int, so @SiteId is never NULL here and the query
                    // always stays within that site. PermitTypeId is sent even when it is null.
                    // The SQL refers to it only when the category clause was appended.
                    var results = await conn.QueryAsync<WorkPermitDetailsDTO>(sql, new
                    {
                        OrgId = orgId,
                        SiteId = siteId,
                        RequestedDateTime = queryDate,
                        PermitTypeId = permitTypeId
                    });

                    return results.ToList();
                }
            }
            catch (Exception ex)
            {
                // throw; rethrows the same exception with its original stack trace, so callers see
                // the failure unchanged.
                throw;
            }
        }

        public async Task<List<WorkPermitDefinitionDTO>> GetPermitDefinitionsAsync(int orgId)
        {
            // Only active definitions of the organisation are returned.
            bool requiredInnerConn = OpenConnection();
            // No ORDER BY is given, so definitions come back in whatever order MySQL returns them.
            // The aliases match the DTO property names, which lets Dapper map each column
            // directly.
            var sql = @"
                SELECT
                    pd.id                       AS Id,
                    pd.description              AS Description,
                    pd.issuing_authority        AS IssuingAuthority,
                    pd.recipient_of_permit      AS RecipientOfPermit,
                    pd.document_type_id         AS DocumentType,
                    pd.special_work_permit      AS SpecialWorkPermit,
                    pd.organisation_id          AS OrgId,
                    pd.size_category            AS SizeCategory
                FROM permit_definitions pd
                WHERE pd.organisation_id = @OrgId 
                AND pd.status = 'Active'";

            var permitDefinitions = await _conn.QueryAsync<WorkPermitDefinitionDTO>(sql, new { OrgId = orgId });
            // The connection is released before ToList. This works because Dapper buffers the rows
            // by default, so the list is built from memory.
            CloseConnection(requiredInnerConn);
            return permitDefinitions.ToList();
        }

        /// <summary>
        /// Returns the organisation's sites that have both a compliance details row and a settings
        /// row, then replaces each site's flags with organisation-wide values derived from all the
        /// returned sites. SafetyInductionRequired ends up as one of three fixed strings on every
        /// site.
        /// </summary>
        public async Task<List<SiteDetailsDTO>> GetAvailableWorkPermitSitesAsync(int orgId, string nationality)
        {
            bool requiredInnerConn = OpenConnection();
            // A null nationality is treated as the default value before it is upper-cased.
            var normalizedNationality = (nationality ?? "INDIAN").Trim().ToUpperInvariant();
            // Trimming and upper-casing before Contains make this test ignore case and padding, so
            // " foreign national " counts as foreign.
            var isForeignTourist = normalizedNationality.Contains("FOREIGN");
            //DEFAULT PERMIT_SETTINGS if no setting found
            bool arc_verification_required = false;
            bool hoto_verification_required = false;
            bool firewatch_or_safetyobserver_required = false;
            bool safety_induction_required = false;

            // The INNER JOIN keeps only sites that have a settings row for the same organisation
            // and site. The LEFT JOIN to incident_locations lets a site without a location row
            // through, with a null LocationName.
            var sql = @"SELECT 
                    wpc.organisation_id             AS OrgId,
                    wpc.site_id                     AS LocationId,
                    l.location_name                 AS LocationName,
                    wpc.safety_induction_required   AS SafetyInductionRequired,
                    wps.hoto_verification_required  AS HotoVerificationRequired,
                    wps.arc_verification_required   AS ArcVerificationRequired,
                    wps.firewatch_or_safetyobserver_required AS FirewatchOrSafetyObserverRequired
                    
                FROM work_permit_compliance_details wpc
                    INNER  JOIN work_permit_settings wps 
                        ON wpc.organisation_id = wps.organisation_id 
                        AND wpc.site_id = wps.site_id
                    LEFT JOIN incident_locations l ON wpc.site_id = l.id                        
                WHERE wpc.organisation_id = @OrgId
                ";

            //Refers sproc_get_work_permit_sites.sql
            var permitSites = await _conn.QueryAsync<SiteDetailsDTO>(sql, new { OrgId = orgId });

            if (permitSites?.Any() == true)
            {
                //Determine required settings from permits
                arc_verification_required = permitSites.Any(p => p.ArcVerificationRequired);
                // Each flag is true when at least one returned site sets it. For example, if only
                // site A requires hoto verification, every site ends up with hoto required.
                hoto_verification_required = permitSites.Any(p => p.HotoVerificationRequired);
                firewatch_or_safetyobserver_required = permitSites.Any(p => p.FirewatchOrSafetyObserverRequired);
                // The comparison with "Mandatory" is exact and case-sensitive, so a stored value
                // such as "mandatory" does not count as mandatory.
                safety_induction_required = permitSites.Any(p => p.SafetyInductionRequired == "Mandatory");

                foreach (var site in permitSites)
                {
                    // Precedence is Mandatory, then Optional, then NotRequired. For example, if no
                    // site is Mandatory but one needs firewatch, every site becomes "Optional".
                    if (safety_induction_required)
                    {
                        site.SafetyInductionRequired = "Mandatory";
                    }
                    else if (firewatch_or_safetyobserver_required)
                    {
                        site.SafetyInductionRequired = "Optional";
                    }
                    else
                    {
                        site.SafetyInductionRequired = "NotRequired";
                    }


                    // Every site is overwritten with the organisation-wide values, so per-site
                    // differences from the query are not kept.
                    site.HotoVerificationRequired = hoto_verification_required;
                    site.ArcVerificationRequired = arc_verification_required;
                    site.FirewatchOrSafetyObserverRequired = firewatch_or_safetyobserver_required;
                }
            }

            CloseConnection(requiredInnerConn);
            // With no matching rows this returns an empty list and the defaults above are never
            // applied.
            return permitSites.ToList();
        }

        public async Task<List<PermitStatusDTO>> GetWorkPermitStatusAsync(int orgId)
        {
            // All statuses of the organisation are returned, regardless of their own state.
            bool requiredInnerConn = this.OpenConnection();
            //Refer to 202405130629_WorkPermitStatus.sql
            var sql = @"SELECT 
                        ws.id               AS Id,
                        ws.name             AS Name, 
                        ws.node_type        AS NodeType,
                        ws.description      AS Description,
                        ws.workFlow_Step    AS WorkFlowStep,
                        ws.organisation_id  AS OrgId
                    FROM work_permit_statuses ws
                    WHERE ws.organisation_id = @OrgId";

            // No ORDER BY is given, so a caller that needs the statuses in workflow order has to
            // sort by WorkFlowStep itself.
            var permitStatus = await _conn.QueryAsync<PermitStatusDTO>(sql, new { OrgId = orgId });
            CloseConnection(requiredInnerConn);
            return permitStatus.ToList();
        }

        /// Calculates the next permit step status based on the response value and current permit status.
        /// Works for both Check and Verify flows.
        /// 
        /// Blocks "" will move straight to the next block - no value needed
        /// YES/NO - Yes moves forward, No gets rejected
        /// YES, NO, NA - Yes moves forward, NO being rejected, NA moves forward
        public NextStepStatusResponseDTO GetNextStepStatus(string response, string statusName)
        {
            // rejectCount stays 0 except in the NO branch of the verify and check groups, where it
            // becomes 1 for that single answer.
            int rejectCount = 0;

            // Answers are upper-cased with the invariant culture before they are compared, so
            // 'yes', 'Yes' and 'YES' are treated alike. A null answer makes every comparison
            // false.
            switch (statusName)
            {
                // =========================
                // VERIFY FLOW (YES / NO) : do not involve rejection, addendum, SE
                // =========================
                case "Verify":
                // For Verify the transition table has no unconditional success entry, so YES, NA
                // and "" return Verify unchanged. VerifyHoto moves to Approve and VerifyArc to
                // Firewatch.
                case "VerifyHoto":
                case "VerifyArc":
                // VerifyVoid has no entry in GetAvailableNextSteps, so every answer returns
                // VerifyVoid, with RejectCount 1 only for NO.
                case "VerifyVoid":
                    // In the verify flow, YES and NA both take the first unconditional success
                    // transition.
                    if (response?.ToUpperInvariant() == "YES" || response?.ToUpperInvariant() == "NA")
                    {
                        var availableTransitions = GetAvailableNextSteps(statusName);
                        // Where and FirstOrDefault pick the first NONE transition in table order.
                        // When there is none, the ?? below falls back to the current status.
                        var moveForward = availableTransitions.Success.Where(x => x.Condition == "NONE").FirstOrDefault();

                        return new NextStepStatusResponseDTO
                        {
                            PermForm = statusName,
                            Response = moveForward?.Target ?? statusName,
                            RejectCount = rejectCount,
                        };
                    }
                    else if (response?.ToUpperInvariant() == "NO") // Rejected
                    {
                        // A NO answer counts as one rejection for that check row.
                        rejectCount = 1;
                        // NO for Check, Verify, Void, Firewatch 
                        var availableTransitions = GetAvailableNextSteps(statusName);
                        // This branch reads the Failure list, not RejectOrSuspend. Every Failure
                        // list in the table is empty, so NO keeps the current verify status while
                        // still counting one rejection.
                        var moveForward = availableTransitions.Failure.Where(x => x.Condition == "NONE").FirstOrDefault();

                        return new NextStepStatusResponseDTO
                        {
                            PermForm = statusName,
                            Response = moveForward?.Target ?? statusName,
                            RejectCount = rejectCount,
                        };
                    }
                    else if (response?.ToUpperInvariant() == "")
                    {
                        // Questions with response "" will move straight to the next. 
                        var availableTransitions = GetAvailableNextSteps(statusName);
                        // An empty answer is handled like YES. Only "" qualifies here, because a
                        // null answer stays null after the null-conditional call and never equals
                        // "".
                        var moveForward = availableTransitions.Success.Where(x => x.Condition == "NONE").FirstOrDefault();

                        return new NextStepStatusResponseDTO
                        {
                            PermForm = statusName,
                            Response = moveForward?.Target ?? statusName,
                            RejectCount = rejectCount,
                        };
                        ;

                    }

                    // Any other answer, such as 'MAYBE' or null, breaks out of the switch and
                    // reaches the final return, which echoes the status with RejectCount 0.
                    break;
                // =========================
                // REJECTION FLOW (YES / NO) : has reject block
                // =========================
                case "Check":
                // For Check the only success transition is conditional on HASHOT, so YES leaves
                // the status at Check while NO moves it to Reject. CheckHoto and Firewatch move to
                // Approve on YES, and CheckArc moves to VerifyArc.
                case "CheckHoto":
                case "CheckArc":
                // CheckVoid has no table entry, so its answers always return CheckVoid, although
                // NO still counts one rejection.
                case "CheckVoid":
                case "Firewatch":
                    // In the check flow, YES and NA advance the permit with no rejection.
                    if (response?.ToUpperInvariant() == "YES" || response?.ToUpperInvariant() == "NA")
                    {
                        // YES or NA for Check, Verify, Void, Firewatch 
                        var availableTransitions = GetAvailableNextSteps(statusName);
                        var moveForward = availableTransitions.Success.Where(x => x.Condition == "NONE").FirstOrDefault();

                        return new NextStepStatusResponseDTO
                        {
                            PermForm = statusName,
                            Response = moveForward?.Target ?? statusName,
                            RejectCount = 0
                        };
                    }
                    else if (response?.ToUpperInvariant() == "NO")
                    {
                        // A NO answer counts one rejection and follows the reject path, for
                        // example Submit to Reject.
                        rejectCount = 1;
                        // NO for Check, Verify, Void, Firewatch 
                        var availableTransitions = GetAvailableNextSteps(statusName);
                        // Only transitions with the "NONE" condition are taken. Conditional
                        // transitions such as HASHOT are never evaluated here.
                        var moveForward = availableTransitions.RejectOrSuspend.Where(x => x.Condition == "NONE").FirstOrDefault();

                        // Every check-flow state in the table has exactly one NONE entry in
                        // RejectOrSuspend, and it targets Reject.
                        return new NextStepStatusResponseDTO
                        {
                            PermForm = statusName,
                            Response = moveForward?.Target ?? statusName,
                            RejectCount = rejectCount
                        };
                    }
                    else if (response?.ToUpperInvariant() == "")
                    {
                        // Questions with response "" will move straight to the next. 
                        var availableTransitions = GetAvailableNextSteps(statusName);
                        // An empty answer advances exactly like YES, along the first NONE success
                        // transition.
                        var moveForward = availableTransitions.Success.Where(x => x.Condition == "NONE").FirstOrDefault();

                        return new NextStepStatusResponseDTO
                        {
                            PermForm = statusName,
                            Response = moveForward?.Target ?? statusName,
                            RejectCount = 0
                        };
                    }

                    // Answers other than YES, NO, NA and the empty string leave through this break
                    // and reach the fallback return at the end of the method.
                    break;

                // =========================
                // READ-ONLY STATES
                // =========================
                case "Open":
                // These states are not driven by checklist answers, so the current status is
                // returned unchanged.
                case "Submit":
                case "Approve":
                case "Issue":
                case "Extend":
                    return new NextStepStatusResponseDTO
                    {
                        PermForm = statusName,
                        Response = statusName,
                        RejectCount = 0
                    };

                // =========================
                // TERMINAL STATES
                // =========================
                case "Closed":
                // Terminal states never move on, and their reject count is always 0.
                case "Reject":
                case "Void":
                case "Revoke":
                    return new NextStepStatusResponseDTO
                    {
                        PermForm = statusName,
                        Response = statusName,
                        RejectCount = 0
                    };

                // Unknown status names, including null, echo back unchanged.
                default:
                    return new NextStepStatusResponseDTO
                    {
                        PermForm = statusName,
                        Response = statusName,
                        RejectCount = 0
                    };
            }

            // Only the breaks of the two answer-driven groups lead here. Every other case returns
            // inside the switch.
            return new NextStepStatusResponseDTO
            {
                PermForm = statusName,
                Response = statusName,
                RejectCount = 0
            };
        }

        /// <summary>
        /// This is the static transition table for each status. Success lists forward moves,
        /// Failure lists failed checks and RejectOrSuspend lists rejection or revocation.
        /// Conditions other than "NONE" are only labels at this level.
        /// </summary>
        private WorkPermitStepResult GetAvailableNextSteps(string currentState)
        {
            // Each call builds new lists, so a caller can change the returned object without
            // affecting later lookups.
            switch (currentState)
            {
                // Name is a display label. GetNextStepStatus reads only Target and Condition.
                case "Open":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Sumbit", 
                                Target = "Submit", 
                                Condition = "NONE"
                            }
                        },
                        Failure = new List<WorkPermitTransition>(),
                        RejectOrSuspend = new List<WorkPermitTransition>()
                    };
                // Selection takes the first NONE entry, so the HASHOT and HASENERGY entries listed
                // after it are never picked by GetNextStepStatus.
                case "Submit":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                // Listed first, this is the unconditional move out of Submit.
                                Name = "Check", 
                                Target = "Check", 
                                Condition = "NONE"
                            } ,
                            new WorkPermitTransition {
                                Name = "Check Hot Work", 
                                Target = "CheckHoto", 
                                Condition = "HASHOT"
                            } ,
                            new WorkPermitTransition {
                                Name = "Check Energy Isolation", 
                                Target = "CheckArc", 
                                Condition = "HASENERGY"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),

                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE",
                            }
                        }
                    };
                // Check has only a HASHOT success entry, so looking for an unconditional forward
                // move from Check finds nothing.
                case "Check":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Check Hot Work", 
                                Target = "CheckHoto", 
                                Condition = "HASHOT"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),

                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE",
                            }
                        }
                    };
                // Verify mirrors Check: its only success target is VerifyHoto, and that move
                // depends on the HASHOT condition.
                case "Verify":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Verify Hot Work", 
                                Target = "VerifyHoto", 
                                Condition = "HASHOT"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),

                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE",
                            }
                        }
                    };
                // The hot work check and the hot work verification both lead to Approve.
                case "CheckHoto":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Approve", 
                                Target = "Approve", 
                                Condition = "NONE"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),

                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE",
                            }
                        }
                    };
                case "VerifyHoto":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Approve", 
                                Target = "Approve", 
                                Condition = "NONE"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),

                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE",
                            }
                        }
                    };
                // The energy isolation path runs CheckArc, VerifyArc, Firewatch and then Approve,
                // each step by a NONE transition.
                case "CheckArc":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Verify Energy Isolation", 
                                Target = "VerifyArc", 
                                Condition = "NONE"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),

                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE",
                            }
                        }
                    };
                case "VerifyArc":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Review Firewatch & Safety Observer", 
                                Target = "Firewatch", 
                                Condition = "NONE"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),

                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE",
                            }
                        }
                    };

                case "Firewatch":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Approve", 
                                Target = "Approve", 
                                Condition = "NONE"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),
                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE",
                            }
                        }
                    };

                // Approve still has a Reject path. From Issue onwards, revocation takes the place
                // of rejection.
                case "Approve":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Issue", 
                                Target = "Issue", 
                                Condition = "NONE"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),

                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                Name = "Reject",
                                Target = "Reject",
                                Condition = "NONE"
                            }
                        }
                    };

                case "Issue":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Review", 
                                Target = "Review", 
                                Condition = "NONE"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),
                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                            new WorkPermitTransition
                            {
                                // Once issued, the negative path is revocation rather than
                                // rejection.
                                Name = "Revoke",
                                Target = "Revoke",
                                Condition = "NONE"
                            }
                        }
                    };

                // Review can only close, and there is no reject path.
                case "Review":
                    // An empty RejectOrSuspend list means a NONE lookup there returns null, and
                    // callers then fall back to the current status.
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>() {
                            new WorkPermitTransition {
                                Name = "Close", 
                                Target = "Close", 
                                Condition = "NONE"
                            } 
                        },

                        Failure = new List<WorkPermitTransition>(),
                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                        }
                    };

                // Reject has no outgoing transitions.
                case "Reject":
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>(),

                        Failure = new List<WorkPermitTransition>(),
                        RejectOrSuspend = new List<WorkPermitTransition>()
                        {
                        }
                    };

                // Any other state gets empty lists, not null, so callers can filter without null
                // checks.
                default:
                    return new WorkPermitStepResult
                    {
                        Success = new List<WorkPermitTransition>(),
                        Failure = new List<WorkPermitTransition>(),
                        RejectOrSuspend  = new List<WorkPermitTransition>()
                    };
            }
        }
    }
}
