/*
 * Reads and writes the PPE tables of a MySQL database through Dapper: organisation PPE items and
 * their site mappings, PPE issues with their issued items, per-organisation workflow statuses,
 * status actions, history comments and attachments. Nearly every method has the same shape: build
 * a parameter object, call the inherited OpenConnection, run one statement on the shared _conn,
 * then pass the returned flag to CloseConnection in a finally block. The two list queries,
 * GetAllPPEItems and GetAllPpeIssues, assemble SQL from constant fragments plus optional filter
 * clauses. When paging is requested they add SQL_CALC_FOUND_ROWS, LIMIT and SELECT FOUND_ROWS(),
 * so one round trip returns both a page and the total. Issue detail and list queries find who
 * requested, approved, issued, cancelled, returned or marked damaged by matching PPEIssueStatus
 * enum values against each organisation's status positions.
 */
using Dapper;
using IncidentReporter.API.Helpers;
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
    /// Takes _conn, OpenConnection and CloseConnection from BaseRepo. Methods that accept a
    /// MySqlTransaction pass it to Dapper together with _conn, so the transaction has to have been
    /// started on that same connection.
    /// </summary>
    public class PPERepo : BaseRepo
    {
        #region SQL Query 

        /// <summary>
        /// Lists an organisation's workflow statuses for GetPpeStatusesByOrgId. The position column
        /// read here is what the issue queries compare with PPEIssueStatus enum values, to find for
        /// example the status that means "requested" for one organisation.
        /// </summary>
        private const string PpeStatusQuery = @"
                                                SELECT id AS Id,
                                                    status_name AS StatusName,
                                                    status_display_name AS StatusDisplayName,
                                                    organisation_id AS OrganisationId,
                                                    position AS Position,
                                                    created_on AS CreatedOn,
                                                    created_by AS CreatedBy,
                                                    modified_on AS ModifiedOn,
                                                    modified_by AS ModifiedBy,
                                                    status AS Status
                                                FROM ppe_org_statuses
                                                WHERE organisation_id = @OrgId
                                                AND status = @Status;";

        /// <summary>
        /// Column order must stay aligned with the nine placeholders BulkInsertPpeStatusesAsync
        /// writes for each row (name, display name, org, position, created on, modified on, created
        /// by, modified by, status), because the values are matched by position, not by name.
        /// </summary>
        private const string Columns = @"(status_name, status_display_name, organisation_id, position, created_on, modified_on, created_by, modified_by, status)";
        private const string InsertPrefix = "INSERT INTO ppe_org_statuses " + Columns + " VALUES ";

        /// <summary>
        /// Records one workflow step against an issue: which issue, which organisation status and
        /// which user. The bound object's PpeIssuanceId and PpeIssuanceStatusId properties fill the
        /// ppe_id and ppe_status_id columns.
        /// </summary>
        private const string InsertStatusActionQuery = @"
                                                        INSERT INTO ppe_status_actions
                                                        (
                                                            ppe_id,
                                                            ppe_status_id,
                                                            user_id,
                                                            created_on,
                                                            created_by,
                                                            modified_on,
                                                            modified_by,
                                                            status
                                                        )
                                                        VALUES
                                                        (
                                                            @PpeIssuanceId,
                                                            @PpeIssuanceStatusId,
                                                            @UserId,
                                                            @CreatedOn,
                                                            @CreatedBy,
                                                            @ModifiedOn,
                                                            @ModifiedBy,
                                                            @Status
                                                        );";

        /// <summary>
        /// Issued items of one issue, with their item names. The LEFT JOIN keeps an issued row even
        /// when its organisation item row is missing; PPEItemName is then null. Unlike the item
        /// query in MapIssuedPPEItemsAsync, this one also returns ppe_due_date.
        /// </summary>
        private const string PpeItemsSelectQuery = @"
                                    SELECT ii.id                 AS PPEIssuedItemId,
                                           ii.ppe_issue_id       AS PPEIssueId,
                                           ii.ppe_item_id        AS PPEItemId,
                                           it.item_name          AS PPEItemName,
                                           ii.ppe_item_comments  AS PPEItemComments,
                                           ii.ppe_item_issued_at AS PPEItemIssuedAt,
                                           ii.ppe_variant        AS PpeVariant,
                                           ii.returned_status    AS ReturnedStatus,
                                           ii.returned_on        AS ReturnedOn,
                                           ii.ppe_due_date AS PpeDueDate
                                    FROM   ppe_issued_items ii
                                           LEFT JOIN organisation_ppe_items it
                                                  ON ii.ppe_item_id = it.id
                                    WHERE  ii.ppe_issue_id = @PpeIssuanceId; ";

        /// <summary>
        /// Status actions of one issue that have the bound record status. The aliases map ppe_id
        /// and ppe_status_id back to the same PpeStatusAction property names used on insert.
        /// </summary>
        private const string SelectPpeStatusActionQuery = @"SELECT 
                    id AS Id,
                    ppe_id AS PpeIssuanceId,
                    ppe_status_id AS PpeIssuanceStatusId,
                    user_id AS UserId,
                    created_on AS CreatedOn,
                    created_by AS CreatedBy,
                    modified_on AS ModifiedOn,
                    modified_by AS ModifiedBy,
                    status AS Status
                FROM ppe_status_actions
                WHERE ppe_id = @PpeIssuanceId
                  AND status = @Status;";

        /// <summary>
        /// Select list for a single issue's detail view. Every psa_*, u_* alias group here comes
        /// from a join in PpeDetailsFromAndJoins, so a column added here needs its alias joined
        /// there too. Returned has no action date column; ReturnedOn comes from the issue row
        /// itself.
        /// </summary>
        private const string PpeDetailsSelectQuery = @"
            SELECT
              pi.id AS PPEIssueId,
              pi.ppe_uid AS PPEUid,
              u2.employee_number AS IssuedToEmployeeCode,
              pi.organisation_id AS OrganisationId,
              o.organisation_name AS OrganisationName,
              pi.site_id AS SiteId,
              l.location_name AS SiteName,
              pi.issued_to AS IssuedToId,
              u2.display_name AS IssuedToName,
              pi.collected_by AS CollectedById,
              u4.display_name AS CollectedByName,
              pi.returned_on AS ReturnedOn,
              pi.created_on AS CreatedOn,
              pi.modified_on AS ModifiedOn,
              pi.status AS Status,
              pi.ppe_status_id AS PpeIssuanceStatusId,
              pos.status_name AS PpeStatusName,
              pos.status_display_name AS PpeStatusDisplayName,
              psa_req.user_id AS RequestedById,
              u_req.display_name AS RequestedByName,
              psa_req.created_on AS RequestedOn,
              psa_app.user_id AS ApprovedById,
              u_app.display_name AS ApprovedByName,
              psa_app.created_on AS ApprovedOn,
              psa_iss.user_id AS IssuedById,
              u_iss.display_name AS IssuedByName,
              psa_iss.created_on AS IssuedOn,
              psa_can.user_id AS CancelledById,
              u_can.display_name AS CancelledByName,
              psa_can.created_on AS CancelledOn,
              psa_ret.user_id AS ReturnedById,
              u_ret.display_name AS ReturnedByName,
              psa_dam.user_id AS DamagedById,
              u_dam.display_name AS DamagedByName,
              psa_dam.created_on AS DamagedOn ";

        /// <summary>
        /// For each workflow step it joins the organisation status whose position equals the bound
        /// enum value, then the active action recorded for that status on this issue, then the
        /// acting user. These are LEFT JOINs, so a step that has not happened yields nulls instead
        /// of dropping the issue. The organisation, location and current-status joins are inner, so
        /// an issue whose site or current status is inactive is not found.
        /// </summary>
        private const string PpeDetailsFromAndJoins = @"
            FROM ppe_issues AS pi
            LEFT JOIN users AS u2 ON u2.id = pi.issued_to AND u2.status = @Status
            LEFT JOIN users AS u4 ON u4.id = pi.collected_by AND u4.status = @Status
            INNER JOIN organisations o ON pi.organisation_id = o.id
            INNER JOIN incident_locations l ON pi.site_id = l.id
              AND l.status = @Status
              AND l.is_active = @Status
            INNER JOIN ppe_org_statuses AS pos
              ON pos.id = pi.ppe_status_id AND pos.status = @Status
            LEFT JOIN ppe_org_statuses pos_req
              ON pos_req.organisation_id = pi.organisation_id
              AND pos_req.position = @RequestedPosition
              AND pos_req.status = @Status
            LEFT JOIN ppe_org_statuses pos_app 
              ON pos_app.organisation_id = pi.organisation_id
              AND pos_app.position = @ApprovedPosition
              AND pos_app.status = @Status
            LEFT JOIN ppe_org_statuses pos_iss
              ON pos_iss.organisation_id = pi.organisation_id
              AND pos_iss.position = @IssuedPosition
              AND pos_iss.status = @Status
            LEFT JOIN ppe_org_statuses pos_can
              ON pos_can.organisation_id = pi.organisation_id
              AND pos_can.position = @CancelledPosition
              AND pos_can.status = @Status
            LEFT JOIN ppe_org_statuses pos_ret
              ON pos_ret.organisation_id = pi.organisation_id
              AND pos_ret.position = @ReturnedPosition
              AND pos_ret.status = @Status
            LEFT JOIN ppe_org_statuses pos_dam
              ON pos_dam.organisation_id = pi.organisation_id
              AND pos_dam.position = @DamagedPosition
              AND pos_dam.status = @Status
            LEFT JOIN ppe_status_actions psa_req ON psa_req.ppe_id = pi.id
              AND psa_req.ppe_status_id = pos_req.id AND psa_req.status = 1
            LEFT JOIN ppe_status_actions psa_app ON psa_app.ppe_id = pi.id
              AND psa_app.ppe_status_id = pos_app.id AND psa_app.status = 1
            LEFT JOIN ppe_status_actions psa_iss ON psa_iss.ppe_id = pi.id
              AND psa_iss.ppe_status_id = pos_iss.id AND psa_iss.status = 1
            LEFT JOIN ppe_status_actions psa_can ON psa_can.ppe_id = pi.id
              AND psa_can.ppe_status_id = pos_can.id AND psa_can.status = 1
            LEFT JOIN ppe_status_actions psa_ret ON psa_ret.ppe_id = pi.id
              AND psa_ret.ppe_status_id = pos_ret.id AND psa_ret.status = 1
            LEFT JOIN ppe_status_actions psa_dam ON psa_dam.ppe_id = pi.id
              AND psa_dam.ppe_status_id = pos_dam.id AND psa_dam.status = 1
            LEFT JOIN users u_req ON u_req.id = psa_req.user_id
            LEFT JOIN users u_app ON u_app.id = psa_app.user_id
            LEFT JOIN users u_iss ON u_iss.id = psa_iss.user_id
            LEFT JOIN users u_can ON u_can.id = psa_can.user_id
            LEFT JOIN users u_ret ON u_ret.id = psa_ret.user_id
            LEFT JOIN users u_dam ON u_dam.id = psa_dam.user_id
            WHERE pi.id = @PpeIssueId
              AND pi.organisation_id = @OrgId
              AND pi.status = @Status;";


        /// <summary>
        /// Plain prefix for unpaged queries; the column list follows either this or
        /// BaseSelectWithCalc unchanged.
        /// </summary>
        private const string BaseSelectNoCalc = @"SELECT ";
        /// <summary>
        /// SQL_CALC_FOUND_ROWS makes MySQL remember how many rows the query would have produced
        /// without LIMIT, and FoundRowsQuery reads that number in the same batch. For example, with
        /// 57 matches and LIMIT 20, 10 the page holds 10 rows and FOUND_ROWS() returns 57.
        /// </summary>
        private const string BaseSelectWithCalc = @"SELECT SQL_CALC_FOUND_ROWS ";

        /// <summary>
        /// Fallback sort, newest first. GetAllPPEItems also uses it; there pi is the alias of
        /// organisation_ppe_items, so items are sorted by their own created_on.
        /// </summary>
        private const string DefaultOrderBy = " ORDER BY pi.created_on DESC";
        /// <summary>
        /// Must run on the same connection right after the SQL_CALC_FOUND_ROWS select. Both
        /// statements are sent in one batch and the count is read as the second result set of
        /// QueryMultipleAsync.
        /// </summary>
        private const string FoundRowsQuery = " SELECT FOUND_ROWS();";
        /// <summary>
        /// Opens the WHERE clause for GetAllPpeIssues. Every filter appended after it starts with
        /// AND, so it has to be appended before them.
        /// </summary>
        private const string OrgIdQuery = " WHERE pi.organisation_id = @OrgId";
        /// <summary>
        /// MySQL's two-argument LIMIT takes an offset, then a count, so PageNumber acts as the
        /// number of rows to skip, not as a page index. PageNumber 20 with PageLimit 10 returns
        /// rows 21 to 30.
        /// </summary>
        private const string PageLimitQuery = " LIMIT @PageNumber, @PageLimit;";

        /// <summary>
        /// FROM clause for the issue list. Beyond the detail joins it adds psa (every active action
        /// of the issue), which AppendUserFilter filters on, and u_cb for the creator's name.
        /// Because psa can match several rows per issue, AppendOrderBy adds GROUP BY pi.id, so each
        /// issue appears once and FOUND_ROWS counts issues rather than joined rows.
        /// </summary>
        private const string BuildJoins = @"
            FROM ppe_issues AS pi
            INNER JOIN organisations o ON pi.organisation_id = o.id
            INNER JOIN incident_locations l ON pi.site_id = l.id
             AND l.status = @Status
             AND l.is_active = @Status
            INNER JOIN ppe_org_statuses AS pos ON pos.id = pi.ppe_status_id
             AND pos.status = @Status
            LEFT JOIN ppe_status_actions AS psa ON psa.ppe_id = pi.id
             AND psa.status = @Status
            LEFT JOIN users AS u2 ON pi.issued_to = u2.id
             AND u2.status = @Status
            LEFT JOIN ppe_org_statuses pos_req
              ON pos_req.organisation_id = pi.organisation_id
             AND pos_req.position = @RequestedPosition
             AND pos_req.status = @Status
            LEFT JOIN ppe_org_statuses pos_app
              ON pos_app.organisation_id = pi.organisation_id
             AND pos_app.position = @ApprovedPosition
             AND pos_app.status = @Status
            LEFT JOIN ppe_org_statuses pos_iss
              ON pos_iss.organisation_id = pi.organisation_id
             AND pos_iss.position = @IssuedPosition
             AND pos_iss.status = @Status
            LEFT JOIN ppe_org_statuses pos_can
              ON pos_can.organisation_id = pi.organisation_id
             AND pos_can.position = @CancelledPosition
             AND pos_can.status = @Status
            LEFT JOIN ppe_org_statuses pos_ret
              ON pos_ret.organisation_id = pi.organisation_id
             AND pos_ret.position = @ReturnedPosition
             AND pos_ret.status = @Status
            LEFT JOIN ppe_org_statuses pos_dam
              ON pos_dam.organisation_id = pi.organisation_id
             AND pos_dam.position = @DamagedPosition
             AND pos_dam.status = @Status
            LEFT JOIN ppe_status_actions psa_req ON psa_req.ppe_id = pi.id
             AND psa_req.ppe_status_id = pos_req.id
             AND psa_req.status = @Status
            LEFT JOIN ppe_status_actions psa_app ON psa_app.ppe_id = pi.id
             AND psa_app.ppe_status_id = pos_app.id
             AND psa_app.status = @Status
            LEFT JOIN ppe_status_actions psa_iss ON psa_iss.ppe_id = pi.id
             AND psa_iss.ppe_status_id = pos_iss.id
             AND psa_iss.status = @Status
            LEFT JOIN ppe_status_actions psa_can ON psa_can.ppe_id = pi.id
             AND psa_can.ppe_status_id = pos_can.id
             AND psa_can.status = @Status
            LEFT JOIN ppe_status_actions psa_ret ON psa_ret.ppe_id = pi.id
             AND psa_ret.ppe_status_id = pos_ret.id
             AND psa_ret.status = @Status
            LEFT JOIN ppe_status_actions psa_dam ON psa_dam.ppe_id = pi.id
             AND psa_dam.ppe_status_id = pos_dam.id
             AND psa_dam.status = @Status
            LEFT JOIN users u_req ON u_req.id = psa_req.user_id
            LEFT JOIN users u_app ON u_app.id = psa_app.user_id
            LEFT JOIN users u_iss ON u_iss.id = psa_iss.user_id
            LEFT JOIN users u_can ON u_can.id = psa_can.user_id
            LEFT JOIN users u_ret ON u_ret.id = psa_ret.user_id
            LEFT JOIN users u_dam ON u_dam.id = psa_dam.user_id
            LEFT JOIN users u_cb ON u_cb.id = pi.created_by ";

        /// <summary>
        /// Inserts the issue header and, in the same batch, selects LAST_INSERT_ID(), which
        /// CreatePPEIssue reads with ExecuteScalar as the new issue id. LAST_INSERT_ID is per
        /// connection, so the select has to run on the connection that did the insert, as it does
        /// here.
        /// </summary>
        private const string InsertPpeIssueQuery = @"INSERT INTO ppe_issues
              (
                ppe_uid,
                organisation_id,
                site_id,
                issued_to,
                created_on,
                created_by,
                status,
                ppe_status_id,
                issue_status,
                issued_by,
                ptw_id
              )
              VALUES
              (
                @PPEUid,
                @OrganisationId,
                @SiteId,
                @IssuedTo,
                @CreatedOn,
                @CreatedBy,
                @Status,
                @PpeIssuanceStatusId,
                @IssueStatus,
                @IssuedBy,
                @PtwId
              );
              SELECT LAST_INSERT_ID();";

        /// <summary>
        /// Same pattern as the issue insert: adds one history row and returns its generated id
        /// through the trailing SELECT LAST_INSERT_ID().
        /// </summary>
        private const string InsertPpeHistoryQuery = @"INSERT INTO ppe_history 
              (
                entity_id, 
                entity_type, 
                comments, 
                created_by, 
                created_on, 
                modified_by, 
                modified_on, 
                status
              ) 
              VALUES 
              (
                @EntityId, 
                @EntityType, 
                @Comments, 
                @CreatedBy, 
                @CreatedOn, 
                @ModifiedBy, 
                @ModifiedOn, 
                @Status
               ); SELECT LAST_INSERT_ID(); ";

        /// <summary>
        /// History rows for one entity. Both user joins are inner and require an active user, so a
        /// row whose creator or modifier is inactive or missing is left out.
        /// </summary>
        private const string SelectHistoryQuery = @"SELECT p.id AS Id,
                p.entity_id AS EntityId,
                p.comments AS Comments,
                p.entity_type AS EntityType,
                p.created_by AS CreatedBy,
                p.created_on AS CreatedOn,
                p.modified_by AS ModifiedBy,
                p.modified_on AS ModifiedOn,
                u1.display_name AS CreatedByName,
                u1.photo AS CreatedByPicture,
                u2.display_name AS ModifiedByName,
                p.status AS Status
            FROM ppe_history AS p
            INNER JOIN users AS u1 ON u1.id = p.created_by 
	            AND u1.status = @Status
            INNER JOIN users AS u2 ON u2.id = p.modified_by 
	            AND u2.status = @Status
            WHERE p.entity_id = @EntityId 
              AND p.entity_type = @EntityType 
              AND p.status = @Status;";

        private const string SelectAttachmentQuery = @"SELECT 
                                    id AS Id,
                                    entity_type AS EntityType,
                                    entity_id AS EntityId,
                                    attachment_type AS AttachmentType,
                                    file_path AS FilePath,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    status AS Status
                                FROM ppe_issue_attachments
                                WHERE entity_id IN @HistoryIds 
                                AND entity_type = @EntityType 
                                AND status = @Status;";

        #endregion

        /// <summary>
        /// Accepting an existing connection lets repositories share one connection;
        /// BuildQueryAndParameters creates an OrganisationRepo from _conn this way.
        /// </summary>
        public PPERepo(MySqlConnection conn) : base(conn) { }
        public PPERepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Returns the id of an active item with exactly this name that is actively mapped to the
        /// given site in the organisation, or null when none matches. Reading as int? makes
        /// FirstOrDefault yield null instead of 0 on an empty result, and LIMIT 1 keeps a single id
        /// if several items match.
        /// </summary>
        public int? GetPPEItemIdByOrgId(int orgId, string itemName, int siteId)
        {
            // The flag keeps what OpenConnection returned and is handed to CloseConnection in
            // finally. It starts false, so if anything throws before the connection is opened,
            // CloseConnection receives false.
            var isOpened = false;

            try
            {
                var param = new { OrgId = orgId, ItemName = itemName, SiteId = siteId, Status = RecordStatus.Active };
                isOpened = OpenConnection();

                const string query = @"
                                SELECT pi.id
                                FROM organisation_ppe_items pi
                                INNER JOIN ppe_item_sites pis ON pi.id = pis.ppe_item_id
                                WHERE pi.organisation_id = @OrgId
                                  AND pi.item_name = @ItemName
                                  AND pis.site_id = @SiteId
                                  AND pi.status = @Status
                                  AND pis.status = @Status
                                LIMIT 1;";

                return _conn.Query<int?>(query, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns those of the supplied site ids that already have an active item with this name
        /// in the organisation. For example, siteIds [3, 5, 8] where the name is active only at
        /// site 5 gives [5]. A site can appear more than once if several active items share the
        /// name there.
        /// </summary>
        public List<int> GetDuplicateSiteIdsForPPEItemName(int orgId, string itemName, List<int> siteIds)
        {
            bool isOpened = false;

            try
            {
                var param = new { OrgId = orgId, ItemName = itemName, SiteIds = siteIds, Status = RecordStatus.Active };
                isOpened = OpenConnection();

                const string query = @"
                                SELECT pis.site_id
                                FROM organisation_ppe_items pi
                                INNER JOIN ppe_item_sites pis ON pi.id = pis.ppe_item_id
                                WHERE pi.organisation_id = @OrgId
                                  AND pi.item_name = @ItemName
                                  AND pis.site_id IN @SiteIds
                                  AND pi.status = @Status
                                  AND pis.status = @Status;";

                return _conn.Query<int>(query, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts the item row and returns its new id from LAST_INSERT_ID(). The statement binds
        /// directly to ppeItemDBO, so organisation_id and the return-period fields come from that
        /// object.
        /// </summary>
        public int CreatePPEItem(PPEItemDBO ppeItemDBO, int orgId, MySqlTransaction transaction)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    INSERT INTO organisation_ppe_items 
                        (organisation_id, item_name, item_description,
                         return_period_years, return_period_months, return_period_days,
                         created_on, created_by, modified_on, modified_by, status)
                    VALUES 
                        (@OrganisationId, @ItemName, @PPEItemDescription,
                         @ReturnPeriodYears, @ReturnPeriodMonths, @ReturnPeriodDays,
                         @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                return _conn.ExecuteScalar<int>(query, ppeItemDBO, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Writes every site mapping in one multi-row INSERT. Returns false without touching the
        /// database when the list is null or empty. Otherwise it returns true only when the
        /// affected row count equals the number of mappings.
        /// </summary>
        public bool InsertPPEItemSites(List<PPEItemSiteDBO> siteMappings, MySqlTransaction transaction)
        {
            if (siteMappings == null || !siteMappings.Any())
            {
                return false;
            }

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = @"
                                INSERT INTO ppe_item_sites 
                                    (ppe_item_id, site_id, created_on, created_by, modified_on, modified_by, status)
                                VALUES ";

                var valuesList = new List<string>();
                var parameters = new DynamicParameters();

                // Each row gets its own numbered parameter names, because one statement cannot
                // bind @SiteId to different values. Two mappings give "(@PpeItemId0, @SiteId0,
                // ...)" and "(@PpeItemId1, @SiteId1, ...)".
                for (int i = 0; i < siteMappings.Count; i++)
                {
                    var valueSet = $"(@PpeItemId{i}, @SiteId{i}, @CreatedOn{i}, @CreatedBy{i}, @ModifiedOn{i}, @ModifiedBy{i}, @Status{i})";
                    valuesList.Add(valueSet);

                    parameters.Add($"PpeItemId{i}", siteMappings[i].PPEItemId);
                    parameters.Add($"SiteId{i}", siteMappings[i].SiteId);
                    parameters.Add($"CreatedOn{i}", siteMappings[i].CreatedOn);
                    parameters.Add($"CreatedBy{i}", siteMappings[i].CreatedBy);
                    parameters.Add($"ModifiedOn{i}", siteMappings[i].ModifiedOn);
                    parameters.Add($"ModifiedBy{i}", siteMappings[i].ModifiedBy);
                    parameters.Add($"Status{i}", siteMappings[i].Status);
                }

                // Joins the value groups with commas after VALUES, producing a single statement
                // for the whole list.
                query += string.Join(",", valuesList);

                return _conn.Execute(query, parameters, transaction) == siteMappings.Count;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads one active item scoped to the organisation, or null when the id is unknown,
        /// inactive or belongs to another organisation. The LEFT JOIN leaves OrganisationName null
        /// rather than losing the item if the organisation row is missing.
        /// </summary>
        public PPEItemDBO GetPPEItemById(int orgId, int ppeItemId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = @"SELECT p.id AS Id, 
                                   p.organisation_id AS OrganisationId,
                                   p.item_name AS ItemName, 
                                   p.item_description AS PPEItemDescription,
                                   o.organisation_name AS OrganisationName,
                                   p.status AS Status, 
                                   p.created_on AS CreatedOn, 
                                   p.created_by AS CreatedBy, 
                                   p.modified_on AS ModifiedOn, 
                                   p.modified_by AS ModifiedBy,
                                   p.return_period_years AS ReturnPeriodYears,
                                   p.return_period_months AS ReturnPeriodMonths,
                                   p.return_period_days AS ReturnPeriodDays
                            FROM organisation_ppe_items p  
                            LEFT JOIN organisations o ON p.organisation_id = o.id
                            WHERE p.id = @PPEItemId
                            AND p.organisation_id = @OrganisationId 
                            AND p.status = @Status";

                // The @ prefixes are C# verbatim-identifier markers, so the properties are named
                // PPEItemId, OrganisationId and Status, matching the SQL placeholders.
                var param = new
                {
                    @PPEItemId = ppeItemId,
                    @OrganisationId = orgId,
                    @Status = RecordStatus.Active
                };

                return _conn.QueryFirstOrDefault<PPEItemDBO>(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists an organisation's active items, each with the comma-separated names of its active
        /// sites, then filters, sorts and optionally pages them. TotalRecordCount is the FOUND_ROWS
        /// total when paged and the number of returned rows otherwise.
        /// </summary>
        public async Task<GetAllPPEItemResponseDTO> GetAllPPEItems(int orgId, PPEItemFilter filter)
        {
            var isOpened = false;
            try
            {
                //create final resopnse dto
                var responseDto = new GetAllPPEItemResponseDTO
                {
                    PPEItems = new List<PPEItemDBO>(),
                    TotalRecordCount = 0
                };

                //based on optional filters, generate sql query
                var query = new StringBuilder();

                // Paging is on when either number is positive. The same test chooses the SELECT
                // prefix, adds the LIMIT and FOUND_ROWS suffix, and decides how results are read
                // further down, so all three places have to stay in step.
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    query.Append(BaseSelectWithCalc);
                }
                else
                {
                    query.Append(BaseSelectNoCalc);
                }

                // GROUP_CONCAT folds one item's site names into a single string, for example
                // "North Yard, South Yard", and GROUP BY pi.id below keeps one row per item. The
                // location join is inner, so an item is listed only when at least one active
                // mapping points to an active, enabled location.
                query.Append(@"
                                    pi.id AS Id,
                                    pi.organisation_id AS OrganisationId,
                                    pi.item_name AS ItemName,
                                    pi.created_on AS CreatedOn,
                                    pi.created_by AS CreatedBy,
                                    pi.modified_on AS ModifiedOn,
                                    pi.modified_by AS ModifiedBy,
                                    pi.status AS Status,
                                    o.organisation_name AS OrganisationName,
                                    pi.item_description AS PPEItemDescription,
                                    pi.return_period_years AS ReturnPeriodYears,
                                    pi.return_period_months AS ReturnPeriodMonths,
                                    pi.return_period_days AS ReturnPeriodDays,
                                    GROUP_CONCAT(DISTINCT il.location_name 
                                    ORDER BY il.location_name SEPARATOR ', ') AS SiteName
                                    FROM organisation_ppe_items pi
                                    JOIN organisations o ON pi.organisation_id = o.id
                                    LEFT JOIN ppe_item_sites pis ON pi.id = pis.ppe_item_id 
                                    AND pis.status = 1
                                    JOIN incident_locations il ON pis.site_id = il.id 
                                    AND il.status = @Status AND il.is_active = @Status
                                    ");
                query.Append(" WHERE pi.organisation_id = @OrgId AND pi.status = @Status");

                if (filter.SiteId != null && filter.SiteId.Count > 0)
                {
                    // The site filter applies to the joined mapping rows before grouping, so
                    // SiteName then lists only the item's matched sites, not all of them. Rows
                    // whose site_id is -1 also pass.
                    query.Append(" AND (pis.site_id IN @SiteIds OR pis.site_id = -1)");
                }

                // The search matches the item name or any joined site name. Because WHERE runs
                // before grouping, a match on one site's name also narrows SiteName to that site.
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    query.Append(" AND (");
                    query.Append(" pi.item_name LIKE @SearchTerm");
                    query.Append(" OR il.location_name LIKE @SearchTerm");
                    query.Append(")");
                }

                if (filter.FromDate != null)
                {
                    // FromDate is bound below as a "yyyy-MM-dd HH:mm:ss" string, which MySQL
                    // compares against the datetime column.
                    query.Append(" AND pi.created_on >= @FromDate");
                }

                if (filter.ToDate != null)
                {
                    // ToDate is bound as the end of its day: one day is added and one tick
                    // removed, so a ToDate at midnight admits every row created on that date up to
                    // 23:59:59.9999999.
                    query.Append(" AND pi.created_on <= @ToDate");
                }

                query.Append(" GROUP BY pi.id");

                // Add ORDER BY based on sort parameters
                var orderByClauses = new List<string>();

                // SortingColumn is read at the positions of SortingOrder, so it needs at least as
                // many entries. Unknown column names map to an empty string and are skipped. Any
                // direction other than ASC or DESC, in any letter case, becomes ASC, so only
                // whitelisted text reaches ORDER BY.
                if (filter.SortingColumn != null && filter.SortingOrder != null &&
                    filter.SortingOrder.Count > 0)
                {
                    for (int i = 0; i < filter.SortingOrder.Count; i++)
                    {
                        string mappedColumn = ReturnPPEDBColumnName(filter.SortingColumn[i]);
                        string direction = filter.SortingOrder[i].ToUpper();

                        if (direction != "ASC" && direction != "DESC")
                            direction = "ASC";

                        if (!string.IsNullOrWhiteSpace(mappedColumn))
                            orderByClauses.Add($"{mappedColumn} {direction}");
                    }
                }

                // If no sort column survives the mapping, the list falls back to newest first.
                if (orderByClauses.Count > 0)
                    query.Append($" ORDER BY " + string.Join(", ", orderByClauses));
                else
                    query.Append(DefaultOrderBy);

                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    query.Append(PageLimitQuery);
                    query.Append(FoundRowsQuery);
                }

                // SiteIds is null when the site filter is off, and SearchTerm is wrapped in % so
                // LIKE matches it anywhere: "glove" becomes "%glove%".
                var param = new
                {
                    OrgId = orgId,
                    PageNumber = filter.PageNumber,
                    PageLimit = filter.PageLimit,
                    SiteIds = (filter.SiteId != null && filter.SiteId.Count > 0) ? filter.SiteId : null,
                    FromDate = filter.FromDate?.ToString("yyyy-MM-dd HH:mm:ss"),
                    ToDate = filter.ToDate?.AddDays(1).AddTicks(-1),
                    SearchTerm = !string.IsNullOrWhiteSpace(filter.SearchTerm) ? $"%{filter.SearchTerm}%" : null,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Paged mode reads two result sets: first the page of items, then the single
                // FOUND_ROWS() value.
                if ((filter.PageNumber > 0 || filter.PageLimit > 0))
                {
                    using var multi = await _conn.QueryMultipleAsync(query.ToString(), param);
                    var issues = (await multi.ReadAsync<PPEItemDBO>()).ToList();
                    responseDto.TotalRecordCount = await multi.ReadSingleAsync<int>();
                    responseDto.PPEItems = issues;

                }
                else
                {

                    // Unpaged mode reads every row, so the total is simply the list length.
                    var issues = (await _conn.QueryAsync<PPEItemDBO>(query.ToString(), param)).ToList();
                    responseDto.TotalRecordCount = issues.Count;
                    responseDto.PPEItems = issues;
                }

                return responseDto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps UI sort names to SQL, matching case-sensitively. "Site" maps to the SiteName alias,
        /// which MySQL accepts in ORDER BY. Any other name yields an empty string, which the caller
        /// drops.
        /// </summary>
        private string ReturnPPEDBColumnName(string sortColumn)
        {
            return sortColumn switch
            {
                "PPEItemName" => "pi.item_name",
                "Site" => "SiteName",
                "CreatedOn" => "pi.created_on",
                "ModifiedOn" => "pi.modified_on",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Picks a UID not yet present in ppe_issues, writes it onto ppeIssue, then inserts the
        /// header inside the given transaction and returns the new id.
        /// </summary>
        public int CreatePPEIssue(PPEIssueDBO ppeIssue, MySqlTransaction transaction)
        {
            var isOpened = false;

            string ppeUid;
            bool exists;

            // Each candidate is checked by a separate query through VerifyWhetherPPEUIDExists, run
            // before the insert and outside the transaction. The loop repeats only while a
            // generated candidate is already taken.
            do
            {
                ppeUid = RandomGenerationHelper.GenerateRandomUID();
                exists = VerifyWhetherPPEUIDExists(ppeUid);
            }
            while (exists);

            ppeIssue.PPEUid = ppeUid;

            try
            {
                // Binds exactly the placeholders of InsertPpeIssueQuery. IssueStatus is cast to
                // its integer value, and Status is always Active for a new issue.
                var param = new
                {
                    ppeIssue.PPEUid,
                    ppeIssue.PtwId,
                    ppeIssue.OrganisationId,
                    ppeIssue.SiteId,
                    IssuedBy = ppeIssue.IssuedBy,
                    ppeIssue.IssuedTo,
                    IssueStatus = (int)ppeIssue.IssueStatus,
                    ppeIssue.CreatedOn,
                    ppeIssue.CreatedBy,
                    ppeIssue.IssuedOn,
                    Status = RecordStatus.Active,
                    ppeIssue.PpeIssuanceStatusId
                };

                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(InsertPpeIssueQuery, param, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts rows with this UID whatever their record status, so an inactive issue still
        /// blocks reuse of its UID.
        /// </summary>
        public bool VerifyWhetherPPEUIDExists(string ppeUid)
        {
            var isOpened = false;

            try
            {
                const string query = @"SELECT COUNT(1) FROM ppe_issues WHERE ppe_uid = @PPEUid;";
                var param = new { PPEUid = ppeUid };
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(query, param) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one issued item and returns the rows affected, not the new id. Due date and
        /// variant are not written by this statement, unlike AddPPEIssueItems.
        /// </summary>
        public async Task<int> AddPPEIssueItem(PPEIssuedItemDBO ppeItem, MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"INSERT INTO ppe_issued_items
                    (ppe_issue_id, ppe_item_id, ppe_item_comments, 
                    ppe_item_issued_at, returned_status) 
                    VALUES
                    (@PPEIssueId, @PPEItemId, @PPEItemComments, @PPEItemIssuedAt, 
                    @ReturnedStatus);";

                return await _conn.ExecuteAsync(query, ppeItem, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Dapper runs the INSERT once for each element of ppeItems and sums the affected rows, so
        /// the result is the number of items written, all within the caller's transaction.
        /// </summary>
        public async Task<int> AddPPEIssueItems(List<PPEIssuedItemDBO> ppeItems, MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    INSERT INTO ppe_issued_items (ppe_issue_id, ppe_item_id, ppe_item_comments, 
                        ppe_item_issued_at, returned_status, ppe_due_date, ppe_variant) 
                    VALUES 
                        (@PPEIssueId, @PPEItemId, @PPEItemComments, @PPEItemIssuedAt, 
                         @ReturnedStatus, @PpeDueDate, @PpeVariant);";

                return await _conn.ExecuteAsync(query, ppeItems, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns which of the requested item ids are active, belong to the organisation and are
        /// actively mapped to the site. Comparing the result with the input shows which ids failed.
        /// </summary>
        public List<int> GetValidPPEItemId(List<int> itemIds, int orgId, int siteId)
        {
            var isOpened = false;
            try
            {
                StringBuilder query = new();
                query.Append(@"
                            SELECT pi.id
                            FROM organisation_ppe_items pi
                            INNER JOIN ppe_item_sites pis ON pi.id = pis.ppe_item_id
                            WHERE pi.id IN @ItemIds
                                AND pi.organisation_id = @OrgId
                                AND pis.site_id = @SiteId
                                AND pi.status = @Status
                                AND pis.status = @Status;
                            ");

                var param = new
                {
                    ItemIds = itemIds,
                    OrgId = orgId,
                    SiteId = siteId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(query.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches the permit only when it is active and belongs to the given organisation;
        /// otherwise returns null.
        /// </summary>
        public async Task<PermitToWorkDBO?> GetPtwById(int ptwId, int organisationId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<PermitToWorkDBO>(@"SELECT 
                                id, 
                                ptw_uid, 
                                organisation_id, 
                                site_id, 
                                ptw_status, 
                                status 
                            FROM permit_to_work 
                            WHERE id = @PtwId 
                            AND organisation_id = @OrganisationId 
                            AND status = @Status
                            LIMIT 1;", new { PtwId = ptwId, OrganisationId = organisationId, Status = RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads an active issue header of the organisation, or null. The aliases map snake_case
        /// columns to PPEIssueDBO properties.
        /// </summary>
        public PPEIssueDBO GetPPEIssueById(int ppeIssueId, int orgId)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    PPEIssueId = ppeIssueId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                const string getPpeIssue = @"SELECT 
                                id AS Id,
                                ppe_uid AS PPEUid,
                                organisation_id AS OrganisationId,
                                site_id AS SiteId,
                                issued_to AS IssuedTo,
                                collected_by AS CollectedBy,
                                ppe_status_id AS PpeIssuanceStatusId,
                                created_on AS CreatedOn,
                                modified_on AS ModifiedOn,
                                status AS Status
                             FROM ppe_issues
                             WHERE id = @PPEIssueId AND organisation_id = @OrgId 
                             AND status = @Status
                             LIMIT 1;";

                return _conn.QueryFirstOrDefault<PPEIssueDBO>(getPpeIssue, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Binds each step's position as the integer value of the matching PPEIssueStatus member.
        /// These values must agree with the organisation statuses' position column, or the
        /// who-and-when columns stay null. Returns null when the issue is missing, inactive, in
        /// another organisation, or its site or current status is inactive.
        /// </summary>
        public async Task<PPEIssueDetailsDTO?> GetPpeIssueDetailsById(int orgId, int ppeIssueId)
        {
            var query = BuildPpeDetailsQuery();

            var parameters = new
            {
                PpeIssueId = ppeIssueId,
                OrgId = orgId,
                Status = RecordStatus.Active,
                RequestedPosition = (int)PPEIssueStatus.Pending,
                ApprovedPosition = (int)PPEIssueStatus.Approved,
                IssuedPosition = (int)PPEIssueStatus.Issued,
                CancelledPosition = (int)PPEIssueStatus.Cancelled,
                ReturnedPosition = (int)PPEIssueStatus.Returned,
                DamagedPosition = (int)PPEIssueStatus.Damaged
            };

            bool opened = false;

            try
            {
                opened = OpenConnection();

                // If a step has several active actions, the joins produce several rows;
                // FirstOrDefault keeps whichever comes first.
                var result = await _conn.QueryAsync<PPEIssueDetailsDTO>(query, parameters)
                                        .ConfigureAwait(false);

                return result.FirstOrDefault();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Plain concatenation. The FROM fragment starts with whitespace, so the select list and
        /// FROM clause stay separated.
        /// </summary>
        private static string BuildPpeDetailsQuery()
        {
            return PpeDetailsSelectQuery + PpeDetailsFromAndJoins;
        }

        /// <summary>
        /// Whitelist from sort keys to SQL, used by ReturnPpeIssueDBColumnName; keys match in any
        /// letter case. Values such as IssuedToName or CreatedByName are select-list aliases, which
        /// works because MySQL accepts aliases in ORDER BY.
        /// </summary>
        private static readonly Dictionary<string, string> PpeIssueSortColumnMap =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Site", "l.location_name" },
                    { "IssuedTo", "IssuedToName" },
                    { "IssuedToEmployeeCode", "IssuedToEmployeeCode" },
                    { "IssuedBy", "IssuedByName" },
                    { "PPEUid", "pi.ppe_uid" },
                    { "CreatedOn", "pi.created_on" },
                    { "IssuedOn", "IssuedOn" },
                    { "ModifiedOn", "pi.modified_on" },
                    { "Status", "PpeStatusName" },
                    { "ApprovedBy", "ApprovedByName" },
                    { "ApprovedOn", "ApprovedOn" },
                    { "ReturnedBy", "ReturnedByName" },
                    { "ReturnedOn", "ReturnedOn" },
                    { "RequestedBy", "RequestedByName" },
                    { "RequestedOn", "RequestedOn" },
                    { "CreatedBy", "CreatedByName" }
                };

        /// <summary>
        /// A null filter is replaced by an empty one, so no optional filters apply. The SQL and
        /// parameters are built before this method opens the connection. The result is the issue
        /// list with each issue's items attached.
        /// </summary>
        public async Task<GetAllPPEIssueResponseDTO> GetAllPpeIssues(int orgId, PPEIssueFilter filter)
        {
            bool opened = false;

            try
            {
                filter = filter ?? new PPEIssueFilter();

                BuildQueryAndParameters(orgId, filter, out string sql, out object parameters);

                opened = OpenConnection();

                return await ExecuteAndMapAsync(sql, parameters, filter).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Produces the full SQL text and its parameter object. The append order matters: WHERE
        /// start, then the AND filters, then GROUP BY and ORDER BY, then LIMIT and FOUND_ROWS.
        /// </summary>
        private void BuildQueryAndParameters(
            int orgId,
            PPEIssueFilter filter,
            out string sql,
            out object parameters)
        {

            var baseSelect = (filter.PageNumber > 0 || filter.PageLimit > 0)
                ? BaseSelectWithCalc
                : BaseSelectNoCalc;

            // Reads the organisation's time zone id through another repository that shares _conn.
            // FindSystemTimeZoneById throws when the id is unknown on the host.
            var orgRepo = new OrganisationRepo(_conn);

            var timezoneId = orgRepo.GetTimeZoneByOrgId(orgId);

            var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);

            // BaseUtcOffset is the zone's standard offset; no daylight-saving adjustment is
            // applied for any date.
            var offset = timezoneInfo.BaseUtcOffset;

            // TimeSpan's hh and mm custom formats drop the sign, so it is added here: +5:30
            // becomes "+05:30" and -5:00 becomes "-05:00", the form CONVERT_TZ accepts.
            string formattedOffset = (offset >= TimeSpan.Zero ? "+" : "-") +
                                     offset.ToString(@"hh\:mm");

            var query = new StringBuilder();

            query.Append(BuildMainSelectClause(baseSelect));

            query.Append(BuildJoins);
            query.Append(OrgIdQuery);

            AppendSiteFilter(query, filter);
            AppendDateFilters(query, filter);
            AppendUserFilter(query, filter);
            AppendPpeStatusFilter(query, filter);
            AppendPpeItemFilter(query, filter);
            ApplyPpeIssueFilters(query, filter);
            AppendSearchFilter(query, filter, formattedOffset);

            // AppendOrderBy also writes GROUP BY, so it must come after every WHERE filter.
            AppendOrderBy(query, filter);

            if (filter.PageNumber > 0 || filter.PageLimit > 0)
            {
                query.Append(PageLimitQuery);
                query.Append(FoundRowsQuery);
            }

            sql = query.ToString();
            parameters = BuildParameters(orgId, filter, formattedOffset);
        }


        /// <summary>
        /// Runs the built SQL, then attaches every returned issue's items with one extra query. The
        /// paging test must match the one used when building, because only paged SQL produces the
        /// FOUND_ROWS() result set.
        /// </summary>
        private async Task<GetAllPPEIssueResponseDTO> ExecuteAndMapAsync(
            string sql,
            object parameters,
            PPEIssueFilter filter)
        {
            var response = new GetAllPPEIssueResponseDTO
            {
                PPEIssues = new List<PPEIssueDetailsDTO>()
            };

            if (filter.PageNumber > 0 || filter.PageLimit > 0)
            {
                using var multi = await _conn.QueryMultipleAsync(sql, parameters)
                                             .ConfigureAwait(false);

                var list = (await multi.ReadAsync<PPEIssueDetailsDTO>(buffered: true)
                                       .ConfigureAwait(false)).ToList();

                // FOUND_ROWS() comes back as a 64-bit value, so it is read as long and narrowed to
                // int.
                response.TotalRecordCount =
                    (int)(await multi.ReadAsync<long>(buffered: true)
                                     .ConfigureAwait(false)).Single();

                await MapIssuedPPEItemsAsync(list).ConfigureAwait(false);

                response.PPEIssues = list;
                return response;
            }

            // Unpaged SQL has no count query, so the total is the number of rows read.
            var all = (await _conn.QueryAsync<PPEIssueDetailsDTO>(sql, parameters)
                                  .ConfigureAwait(false)).ToList();

            response.TotalRecordCount = all.Count;

            await MapIssuedPPEItemsAsync(all).ConfigureAwait(false);

            response.PPEIssues = all;
            return response;
        }

        /// <summary>
        /// Select list for the issue list. Its aliases must match the PPEIssueDetailsDTO properties
        /// and the PpeIssueSortColumnMap targets, such as IssuedByName and CreatedByName.
        /// </summary>
        private static string BuildMainSelectClause(string baseSelect)
        {
            return baseSelect + @"
                                pi.id AS PPEIssueId,
                                pi.ppe_uid AS PPEUid,
                                pi.site_id AS SiteId,
                                l.location_name AS SiteName,
                                pi.issued_to AS IssuedToId,
                                u2.employee_number AS IssuedToEmployeeCode,
                                u2.display_name AS IssuedToName,
                                pi.organisation_id AS OrganisationId,
                                o.organisation_name AS OrganisationName,
                                pi.created_on AS CreatedOn,
                                pi.modified_on AS ModifiedOn,
                                pi.status AS Status,
                                pi.returned_on AS ReturnedOn,
                                pi.ppe_status_id AS PpeIssuanceStatusId,
                                pos.status_name AS PpeStatusName,
                                pos.status_display_name AS PpeStatusDisplayName,
                                psa_req.user_id AS RequestedById,
                                u_req.display_name AS RequestedByName,
                                psa_req.created_on AS RequestedOn,
                                psa_app.user_id AS ApprovedById,
                                u_app.display_name AS ApprovedByName,
                                psa_app.created_on AS ApprovedOn,
                                psa_iss.user_id AS IssuedById,
                                u_iss.display_name AS IssuedByName,
                                psa_iss.created_on AS IssuedOn,
                                psa_can.user_id AS CancelledById,
                                u_can.display_name AS CancelledByName,
                                psa_can.created_on AS CancelledOn,
                                psa_ret.user_id AS ReturnedById,
                                u_ret.display_name AS ReturnedByName,
                                psa_dam.user_id AS DamagedById,
                                u_dam.display_name AS DamagedByName,
                                psa_dam.created_on AS DamagedOn,
                                pi.created_by AS CreatedBy,
                                u_cb.display_name AS CreatedByName ";
        }

        /// <summary>
        /// Adds the site filter only when at least one site id is given; BuildParameters passes
        /// SiteId as null otherwise.
        /// </summary>
        private static void AppendSiteFilter(StringBuilder sb, PPEIssueFilter f)
        {
            if (f.SiteId == null || !f.SiteId.Any()) return;
            sb.Append(" AND pi.site_id IN @SiteId");
        }

        private static void AppendDateFilters(StringBuilder sb, PPEIssueFilter f)
        {
            if (f.FromDate.HasValue)
                sb.Append(" AND pi.created_on >= @FromDate");
            if (f.ToDate.HasValue)
                sb.Append(" AND pi.created_on <= @ToDate");
        }

        /// <summary>
        /// Keeps issues on which the user has any active action, through the psa join. Several
        /// actions by that user on one issue are collapsed later by GROUP BY pi.id.
        /// </summary>
        private static void AppendUserFilter(StringBuilder sb, PPEIssueFilter f)
        {
            if (f.UserId == null) return;
            sb.Append(" AND psa.user_id = @UserId ");
        }

        private static void AppendPpeStatusFilter(StringBuilder sb, PPEIssueFilter f)
        {
            if (f.PpeIssuanceStatusIds == null || !f.PpeIssuanceStatusIds.Any()) return;
            sb.Append(" AND pi.ppe_status_id IN @PpeIssuanceStatusIds ");
        }

        /// <summary>
        /// EXISTS keeps each issue to one row however many of its items match, which a join on
        /// issued items would not.
        /// </summary>
        private static void AppendPpeItemFilter(StringBuilder sb, PPEIssueFilter f)
        {
            if (f.PpeItemIds == null || !f.PpeItemIds.Any()) return;

            sb.Append(@"
                AND EXISTS (
                    SELECT 1
                    FROM ppe_issued_items pii_filter
                    WHERE pii_filter.ppe_issue_id = pi.id
                      AND pii_filter.ppe_item_id IN @PPEItemIds
                )");
        }

        /// <summary>
        /// The search covers the UID, site, recipient code and name, issuer, returner, creator, the
        /// current status names, the issued date as shown in the organisation's local time, and any
        /// issued item's name.
        /// </summary>
        private static void AppendSearchFilter(StringBuilder sb, PPEIssueFilter filter, string orgTimezoneOffset)
        {
            if (string.IsNullOrWhiteSpace(filter.SearchTerm)) return;

            // The issue date is shifted from UTC to the organisation's offset and formatted as a
            // two-digit day, abbreviated month, four-digit year and 12-hour time with AM/PM, so
            // users can search by the date text they see. The offset comes from a TimeSpan in
            // BuildQueryAndParameters and is inlined as a literal.
            string dateFormatCondition = "DATE_FORMAT(CONVERT_TZ(psa_iss.created_on, '+00:00', '" + orgTimezoneOffset + "'), '%d-%b-%Y %r') LIKE @SearchTerm";

            sb.Append(@"
                AND (
                    pi.ppe_uid LIKE @SearchTerm
                    OR l.location_name LIKE @SearchTerm
                    OR u2.employee_number LIKE @SearchTerm
                    OR u2.display_name LIKE @SearchTerm
                    OR u_iss.display_name LIKE @SearchTerm
                    OR u_ret.display_name LIKE @SearchTerm
                    OR u_cb.display_name LIKE @SearchTerm
                    OR pos.status_name LIKE @SearchTerm
                    OR pos.status_display_name LIKE @SearchTerm
                    OR " + dateFormatCondition + @"
                    OR EXISTS (
                        SELECT 1
                        FROM ppe_issued_items pii_sub
                        JOIN organisation_ppe_items it_sub
                          ON pii_sub.ppe_item_id = it_sub.id
                        WHERE pii_sub.ppe_issue_id = pi.id
                          AND it_sub.item_name LIKE @SearchTerm
                    )
                )");
        }

        /// <summary>
        /// Writes GROUP BY pi.id ahead of ORDER BY, collapsing rows multiplied by the psa join. A
        /// null sort direction counts as ASC, and sort keys missing from the whitelist are skipped.
        /// </summary>
        private static void AppendOrderBy(StringBuilder sb, PPEIssueFilter f)
        {
            sb.Append(" GROUP BY pi.id ");

            var orderByClauses = new List<string>();

            if (f.SortingColumn != null && f.SortingOrder != null && f.SortingOrder.Count > 0)
            {
                for (int i = 0; i < f.SortingOrder.Count; i++)
                {
                    var column = ReturnPpeIssueDBColumnName(f.SortingColumn[i]);
                    var dir = (f.SortingOrder[i] ?? "ASC").ToUpper();
                    dir = (dir == "ASC" || dir == "DESC") ? dir : "ASC";
                    if (!string.IsNullOrWhiteSpace(column))
                        orderByClauses.Add($"{column} {dir}");
                }
            }

            sb.Append(orderByClauses.Count > 0
                ? " ORDER BY " + string.Join(", ", orderByClauses)
                : DefaultOrderBy);
        }

        /// <summary>
        /// Supplies every placeholder the SQL may contain; placeholders of absent filters simply do
        /// not appear in the text. The step positions are the same PPEIssueStatus integer values
        /// that GetPpeIssueDetailsById binds.
        /// </summary>
        private static object BuildParameters(int orgId, PPEIssueFilter filter, string orgTimezoneOffset)
        {
            return new
            {
                //general params
                OrgId = orgId,
                PageNumber = filter.PageNumber,
                PageLimit = filter.PageLimit,
                SiteId = (filter.SiteId?.Count > 0) ? filter.SiteId : null,
                FromDate = filter.FromDate,
                ToDate = filter.ToDate,
                SearchTerm = !string.IsNullOrWhiteSpace(filter.SearchTerm) ? $"%{filter.SearchTerm}%" : null,
                Timezone = orgTimezoneOffset,

                // normal query params
                PPEIssueStatus = filter.PPEIssueStatus,
                IssuedTo = filter.IssuedTo,
                IssuedBy = filter.IssuedBy,
                ReturnedBy = filter.ReturnedBy,
                CollectedBy = filter.CollectedBy,
                IssuedTime = filter.IssuedTime,
                ReturnedTime = filter.ReturnedTime,
                Status = RecordStatus.Active,
                UserId = filter.UserId,

                PpeIssuanceStatusIds = filter.PpeIssuanceStatusIds,
                PPEItemIds = (filter.PpeItemIds?.Count > 0) ? filter.PpeItemIds : null,
                CreatedBy = (filter.CreatedBy?.Count > 0) ? filter.CreatedBy : null,

                RequestedPosition = (int)PPEIssueStatus.Pending,
                ApprovedPosition = (int)PPEIssueStatus.Approved,
                IssuedPosition = (int)PPEIssueStatus.Issued,
                CancelledPosition = (int)PPEIssueStatus.Cancelled,
                ReturnedPosition = (int)PPEIssueStatus.Returned,
                DamagedPosition = (int)PPEIssueStatus.Damaged,
            };
        }

        /// <summary>
        /// Loads the items of all listed issues in one query and groups them in memory, instead of
        /// running one query per issue. An issue with no items gets an empty list.
        /// </summary>
        private async Task MapIssuedPPEItemsAsync(List<PPEIssueDetailsDTO> ppeIssues)
        {
            if (ppeIssues == null || ppeIssues.Count == 0)
                return;

            // These ids feed a single IN list, so its size is the number of issues returned, at
            // most one page when paged.
            var issueIds = ppeIssues.Select(issue => issue.PPEIssueId).ToList();

            const string issuedItemsQuery = @"
                            SELECT pii.id AS PPEIssuedItemId,
                                   pii.ppe_issue_id AS PPEIssueId,
                                   pii.ppe_item_id AS PPEItemId,
                                   it.item_name AS PPEItemName,
                                   pii.ppe_item_comments AS PPEItemComments,
                                   pii.returned_status AS ReturnedStatus,
                                   pii.returned_on AS ReturnedOn,
                                   pii.ppe_item_issued_at AS PPEItemIssuedAt,
                                   pii.ppe_variant AS PpeVariant
                            FROM ppe_issued_items pii
                            LEFT JOIN organisation_ppe_items it ON pii.ppe_item_id = it.id
                            WHERE pii.ppe_issue_id IN @PPEIssueIds";

            var items = (await _conn.QueryAsync<PPEIssuedItemDetailsDTO>(
                            issuedItemsQuery,
                            new { PPEIssueIds = issueIds }
                        )).ToList();

            foreach (var issue in ppeIssues)
            {
                // Filtering the whole item list for each issue takes issues times items
                // comparisons; a page of 20 issues with 60 items costs 1,200 checks.
                issue.PPEItems = items
                                    .Where(item => item.PPEIssueId == issue.PPEIssueId)
                                    .ToList();
            }
        }

        /// <summary>
        /// Each people filter is added only when its list has entries; Dapper expands the
        /// same-named parameter from BuildParameters into an IN list.
        /// </summary>
        private static void ApplyPpeIssueFilters(StringBuilder query, PPEIssueFilter filter)
        {
            if (filter.IssuedTo != null && filter.IssuedTo.Any())
            {
                query.Append(" AND pi.issued_to IN @IssuedTo");
            }

            if (filter.IssuedBy != null && filter.IssuedBy.Any())
            {
                query.Append(" AND pi.issued_by IN @IssuedBy");
            }

            if (filter.ReturnedBy != null && filter.ReturnedBy.Any())
            {
                query.Append(" AND pi.returned_by IN @ReturnedBy");
            }

            if (filter.CollectedBy != null && filter.CollectedBy.Any())
            {
                query.Append(" AND pi.collected_by IN @CollectedBy");
            }

            if (filter.CreatedBy != null && filter.CreatedBy.Any())
            {
                query.Append(" AND pi.created_by IN @CreatedBy");
            }
        }

        /// <summary>
        /// Returns the SQL for a sort key, or an empty string when the key is blank or not in
        /// PpeIssueSortColumnMap, so only whitelisted text reaches ORDER BY.
        /// </summary>
        private static string ReturnPpeIssueDBColumnName(string sortColumn)
        {
            if (string.IsNullOrWhiteSpace(sortColumn))
                return string.Empty;

            if (!PpeIssueSortColumnMap.TryGetValue(sortColumn, out var resolvedColumn))
                return string.Empty;

            return resolvedColumn;
        }

        /// <summary>
        /// Dapper runs the UPDATE once per element. Returns true when the affected row count is
        /// above zero, so an empty list gives false.
        /// </summary>
        public async Task<bool> UpdatePPEIssuedItems(List<UpdatePPEIssueItemDTO> items)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"UPDATE ppe_issued_items 
                                 SET returned_status = @ReturnedStatus, 
                                     returned_on = @ReturnedOn,
                                     ppe_item_comments = @PPEItemComments,
                                     ppe_due_date = @PpeDueDate,
                                     ppe_variant = @PpeVariant
                                 WHERE id = @PPEIssuedItemId";

                var rowsAffected = await _conn.ExecuteAsync(query, items);
                return rowsAffected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Derives an issue's overall state from its items: all returned gives Returned, some
        /// returned gives PartiallyReturned, none gives Issued. With 3 items and 3 returned, the
        /// sum equals COUNT(*); with 1 returned, the sum is 1 &gt; 0. With no items, SUM is NULL,
        /// neither test holds, and Issued is returned.
        /// </summary>
        public async Task<PPEIssueStatus> GetPPEIssueStatus(int ppeIssueId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = @"
                            SELECT 
                                CASE
                                    WHEN SUM(CASE WHEN returned_status = @Returned 
                                        THEN 1 ELSE 0 END) = COUNT(*) THEN @ReturnedStatus
                                    WHEN SUM(CASE WHEN returned_status = @Returned 
                                        THEN 1 ELSE 0 END) > 0 THEN @PartiallyReturnedStatus
                                    ELSE @IssuedStatus
                                END AS IssueStatus
                            FROM ppe_issued_items
                            WHERE ppe_issue_id = @PPEIssueId";

                var param = new
                {
                    PPEIssueId = ppeIssueId,
                    IssuedStatus = (int)PPEIssueStatus.Issued,
                    ReturnedStatus = (int)PPEIssueStatus.Returned,
                    PartiallyReturnedStatus = (int)PPEIssueStatus.PartiallyReturned,
                    Returned = (int)ReturnedStatus.Returned
                };

                var status = await _conn.ExecuteScalarAsync<int>(query, param);
                return (PPEIssueStatus)status;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites recipient, status id, issue status, collector, return date and modified time
        /// for the row with this Id, writing nulls from the object as they are. Returns whether any
        /// row was affected.
        /// </summary>
        public async Task<bool> UpdatePPEIssue(PPEIssueDBO ppeIssue)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = @"UPDATE ppe_issues 
                                 SET issued_to = @IssuedTo,
                                     ppe_status_id = @PpeIssuanceStatusId,
                                     issue_status = @IssueStatus,
                                     collected_by = @CollectedBy, 
                                     returned_on = @ReturnedOn,
                                     modified_on = @ModifiedOn
                                 WHERE id = @Id";

                var rowsAffected = await _conn.ExecuteAsync(query, ppeIssue);
                return rowsAffected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Ids of every item row on the issue, whatever their returned status.
        /// </summary>
        public List<int> GetIssuedItemIdsByIssueId(int ppeIssueId)
        {
            var isOpened = false;

            try
            {
                var param = new { PPEIssueId = ppeIssueId, Status = RecordStatus.Active };
                isOpened = OpenConnection();

                const string query = @"SELECT id AS Id
                                FROM ppe_issued_items
                                WHERE ppe_issue_id = @PPEIssueId";

                return _conn.Query<int>(query, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Stamps the passed object itself before inserting: current UTC time as created and
        /// modified, modifier set to the creator, status Active. Then inserts it and returns the
        /// new id.
        /// </summary>
        public int InsertAttachmentToPPEIssue(PPEIssueAttachmentDBO attachment)
        {
            bool isOpened = false;
            try
            {
                attachment.CreatedOn = DateTime.UtcNow;
                attachment.ModifiedOn = attachment.CreatedOn;
                attachment.ModifiedBy = attachment.CreatedBy;
                attachment.Status = RecordStatus.Active;

                isOpened = OpenConnection();

                const string insertQuery = @"INSERT INTO ppe_issue_attachments
                        (ppe_issue_id,file_path,created_by,modified_by,created_on,modified_on,
                        status,attachment_type)
                        VALUES(@PPEIssueId,@FilePath,@CreatedBy,@ModifiedBy,@CreatedOn,@ModifiedOn,
                        @Status,@AttachmentType);
                        SELECT LAST_INSERT_ID();";

                return _conn.ExecuteScalar<int>(insertQuery, attachment);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts attachments one statement at a time through a single reused command and returns
        /// the total rows written; an empty list runs nothing and returns 0. EntityType is stored
        /// as the enum's name text.
        /// </summary>
        public int InsertAttachmentToPPEIssue(List<PPEIssueAttachmentDBO> attachments)
        {
            bool isOpened = false;

            MySqlCommand cmd = null;

            int totalRowsAffected = 0;

            try
            {
                isOpened = OpenConnection();

                cmd = new MySqlCommand
                {
                    CommandText = @"INSERT INTO ppe_issue_attachments
                                    (entity_type, entity_id, file_path, attachment_type, created_by, modified_by, created_on, modified_on, status)
                                    VALUES (@EntityType, @EntityId, @FilePath, @AttachmentType, @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);"
                };

                for (int i = 0; i < attachments.Count; i++)
                {
                    // Clearing is needed because AddWithValue would otherwise add the same
                    // parameter names again on the next pass.
                    cmd.Parameters.Clear();

                    cmd.Parameters.AddWithValue("EntityType", attachments[i].EntityType.ToString());
                    cmd.Parameters.AddWithValue("EntityId", attachments[i].EntityId);
                    cmd.Parameters.AddWithValue("FilePath", attachments[i].FilePath);
                    cmd.Parameters.AddWithValue("AttachmentType", attachments[i].AttachmentType);
                    cmd.Parameters.AddWithValue("CreatedBy", attachments[i].CreatedBy);
                    cmd.Parameters.AddWithValue("ModifiedBy", attachments[i].ModifiedBy);
                    cmd.Parameters.AddWithValue("CreatedOn", attachments[i].CreatedOn);
                    cmd.Parameters.AddWithValue("ModifiedOn", attachments[i].ModifiedOn);
                    // Status is always Active here, whatever value the object carries.
                    cmd.Parameters.AddWithValue("Status", (int)RecordStatus.Active);

                    cmd.Connection = _conn;
                    totalRowsAffected += cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return totalRowsAffected;
        }

        /// <summary>
        /// Soft delete: marks the given attachments Inactive, stamps who made the change and when,
        /// and returns the number of rows updated.
        /// </summary>
        public int DeletePPEAttachmentsByIds(List<int> ppeIssueAttachmentIds, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                var currentTimestamp = DateTime.UtcNow;

                isOpened = OpenConnection();

                var query = @"UPDATE ppe_issue_attachments
                                SET status = @Status,
                                    modified_by = @ModifiedBy,
                                    modified_on = @ModifiedOn
                                WHERE id IN @PPEIssueAttachmentIds;";

                var param = new
                {
                    Status = RecordStatus.Inactive,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = currentTimestamp,
                    PPEIssueAttachmentIds = ppeIssueAttachmentIds
                };

                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Attachments of one entity whose status column is 1.
        /// </summary>
        public async Task<List<PPEIssueAttachmentDBO>> GetAttachmentsByEntity(int ppeIssueId, PPEEntityType entityType)
        {
            var isOpened = false;

            try
            {
                var parameters = new
                {
                    EntityId = ppeIssueId,
                    EntityType = entityType
                };

                isOpened = OpenConnection();

                const string getAttachments = @"
                                SELECT 
                                    id AS Id,
                                    entity_type AS EntityType,
                                    entity_id AS EntityId,
                                    attachment_type AS AttachmentType,
                                    file_path AS FilePath,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    status AS Status
                                FROM ppe_issue_attachments
                                WHERE entity_id = @EntityId AND entity_type = @EntityType AND status = 1;";

                return (await _conn.QueryAsync<PPEIssueAttachmentDBO>(getAttachments, parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates the editable fields of an item, scoped to its organisation, and returns the rows
        /// affected. Created fields and record status are left unchanged.
        /// </summary>
        public async Task<int> UpdatePPEItem(PPEItemDBO ppeItemDBO, MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    UPDATE organisation_ppe_items
                    SET item_name = @ItemName,
                        item_description = @PPEItemDescription,
                        return_period_years  = @ReturnPeriodYears,
                        return_period_months = @ReturnPeriodMonths,
                        return_period_days   = @ReturnPeriodDays,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE id = @Id AND organisation_id = @OrganisationId;";

                return await _conn.ExecuteAsync(query, ppeItemDBO, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft delete of an item within the organisation, stamped with the current UTC time. Site
        /// mappings are not touched here; DeletePPEItemSites handles those.
        /// </summary>
        public int DeletePPEItem(PPEItemDBO ppeItem, int orgId)
        {
            var isOpened = false;

            try
            {
                const string query = @"UPDATE organisation_ppe_items
                                 SET modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy,
                                     status = @Status
                                 WHERE id = @PPEItemId AND organisation_id = @OrgId;";

                isOpened = OpenConnection();

                var param = new
                {
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = ppeItem.ModifiedBy,
                    PPEItemId = ppeItem.Id,
                    Status = RecordStatus.Inactive,
                    OrgId = orgId
                };

                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Candidates for return reminders: every active issue whose issue_status is not Returned,
        /// with issuer, recipient and site names. The joins are LEFT, so a missing user or site
        /// gives null names instead of dropping the issue.
        /// </summary>
        public List<PPEReturnReminderNotification> GetPPEReturnReminders()
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    ReturnedStatus = (int)PPEIssueStatus.Returned,
                    Status = RecordStatus.Active
                };

                const string query = @"
                        SELECT 
                            pi.id AS PPEIssueId,
                            pi.organisation_id AS OrganisationId,
                            pi.ppe_uid AS PPEUid,
                            pi.issued_by AS IssuedByUserId,
                            ibu.display_name AS IssuedByUserName,
                            pi.issued_to AS IssuedToUserId,
                            itu.display_name AS IssuedToUserName,
                            l.location_name AS SiteName
                        FROM ppe_issues pi
                        LEFT JOIN incident_locations l ON pi.site_id = l.id       
                        LEFT JOIN users ibu ON pi.issued_by = ibu.id    
                        LEFT JOIN users itu ON pi.issued_to = itu.id              
                        WHERE pi.issue_status != @ReturnedStatus
                            AND pi.status = @Status;";
                return _conn.Query<PPEReturnReminderNotification>(query, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects the same not-yet-returned active issues as GetPPEReturnReminders, plus the user
        /// ids to notify for each.
        /// </summary>
        public List<OverduePPENotification> GetOverduePPENotificationsWithUsers()
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    IssueStatus = (int)PPEIssueStatus.Returned,
                    Status = RecordStatus.Active
                };

                // RoleUserIds lists, sorted and without duplicates, users who hold a notification
                // role for the issue's site and are also assigned to that site; COALESCE makes it
                // "" when there are none. AllNotificationUserIds puts the issuer first: issuer 7
                // with role users "3,9" gives "7,3,9". When the subquery is NULL, CONCAT returns
                // NULL and COALESCE falls back to the issuer alone, "7".
                const string query = @"
                                SELECT 
                                    pi.id AS PPEIssueId,
                                    pi.organisation_id AS OrganisationId,
                                    pi.ppe_uid AS PPEUid,
                                    pi.issued_by AS IssuedByUserId,
                                    pi.issued_to AS IssuedToUserId,
                                    ibu.display_name AS IssuedByUserName,
                                    itu.display_name AS IssuedToUserName,
                                    pi.site_id AS SiteId,
                                    l.location_name AS SiteName,
                                    COALESCE((
                                        SELECT GROUP_CONCAT(DISTINCT uar.user_id ORDER BY uar.user_id ASC)
                                        FROM site_notification_roles psnr
                                        JOIN user_mimeto_role uar ON uar.mimeto_role_id = psnr.role_id
                                        JOIN incident_sites ins ON ins.user_id = uar.user_id
                                        WHERE psnr.site_id = pi.site_id
                                          AND ins.incident_location_id = pi.site_id
                                    ), '') AS RoleUserIds,

                                    COALESCE(
                                        CONCAT(
                                            pi.issued_by, ',',
                                            (
                                                SELECT GROUP_CONCAT(DISTINCT uar.user_id ORDER BY uar.user_id ASC)
                                                FROM site_notification_roles psnr
                                                JOIN user_mimeto_role uar ON uar.mimeto_role_id = psnr.role_id
                                                JOIN incident_sites ins ON ins.user_id = uar.user_id
                                                WHERE psnr.site_id = pi.site_id
                                                  AND ins.incident_location_id = pi.site_id
                                            )
                                        ),
                                        pi.issued_by
                                    ) AS AllNotificationUserIds
                                FROM ppe_issues pi
                                LEFT JOIN incident_locations l ON pi.site_id = l.id AND
                                    l.status = @Status AND l.is_active = @Status
                                LEFT JOIN users ibu ON pi.issued_by = ibu.id
                                LEFT JOIN users itu ON pi.issued_to = itu.id
                                WHERE pi.issue_status != @issueStatus 
                                  AND pi.status = @Status;";

                var result = _conn.Query<OverduePPENotification>(query, param).ToList();

                // Ensures callers never receive a null RoleUserIds, even if the mapped value came
                // back null.
                result.ForEach(result =>
                {
                    result.RoleUserIds ??= "";
                });

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deactivates every site mapping of an item (status 0) inside the transaction and returns
        /// the rows changed. InsertPPEItemSites also takes a transaction, so both can run as one
        /// unit.
        /// </summary>
        public int DeletePPEItemSites(int ppeItemId, int modifiedBy, MySqlTransaction transaction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();
                const string query = @"
                                UPDATE ppe_item_sites
                                SET status = 0,
                                    modified_on = @ModifiedOn,
                                    modified_by = @ModifiedBy
                                WHERE ppe_item_id = @PPEItemId;";

                var param = new
                {
                    PPEItemId = ppeItemId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                };

                return _conn.Execute(query, param, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Whether an active mapping of the item to the site exists. The count is read as bool, so
        /// any count above zero gives true.
        /// </summary>
        public bool IsPPEItemMappedToSite(int ppeItemId, int siteId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                                SELECT COUNT(1)
                                FROM ppe_item_sites
                                WHERE ppe_item_id = @PPEItemId
                                  AND site_id = @SiteId
                                  AND status = @Status;";

                var param = new
                {
                    PPEItemId = ppeItemId,
                    SiteId = siteId,
                    Status = RecordStatus.Active
                };

                return _conn.ExecuteScalar<bool>(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Active site mappings of an item, with location names. The location join has no status
        /// filter, so mappings to inactive locations are still returned.
        /// </summary>
        public async Task<List<PPEItemSiteDTO>> GetPPEItemSiteMappings(int ppeItemId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                                SELECT pis.site_id AS SiteId,
                                       il.location_name AS SiteName
                                FROM ppe_item_sites pis
                                INNER JOIN incident_locations il ON pis.site_id = il.id
                                WHERE pis.ppe_item_id = @PPEItemId
                                  AND pis.status = @Status;";

                var param = new
                {
                    PPEItemId = ppeItemId,
                    Status = RecordStatus.Active
                };

                return (await _conn.QueryAsync<PPEItemSiteDTO>(query, param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Hard delete of issued item rows by id; returns the number of rows removed.
        /// </summary>
        public int DeleteIssuedItemsByIds(List<int> issuedItemIds)
        {
            var isOpened = false;

            try
            {
                const string query = "DELETE FROM ppe_issued_items WHERE id IN @Ids;";
                var param = new { Ids = issuedItemIds };

                isOpened = OpenConnection();
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Items held by a user across the organisation's active issues, newest issue date first.
        /// Names are built from first and last name, and ReturnedByName is "" when there is no
        /// returner. The status filter is added only when ppeIssueStatus has text and is compared
        /// with issue_status.
        /// </summary>
        public async Task<List<PPEHoldingItemDTO>> GetUserPPEHoldings(int orgId, int userId, string? ppeIssueStatus)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = new StringBuilder(@"
                    SELECT 
                        it.item_name AS ItemName,
                        pii.ppe_item_issued_at AS IssuedOn,
                        CONCAT(issued_by_user.first_name, ' ', issued_by_user.last_name) AS IssuedByName,
                        IFNULL(CONCAT(returned_by_user.first_name, ' ', returned_by_user.last_name), '') AS ReturnedByName,
                        pii.returned_on AS ReturnedOn,
                        pi.issue_status AS Status
                    FROM ppe_issued_items pii
                    INNER JOIN organisation_ppe_items it ON pii.ppe_item_id = it.id
                    INNER JOIN ppe_issues pi ON pii.ppe_issue_id = pi.id
                    LEFT JOIN users issued_by_user ON pi.issued_by = issued_by_user.id
                    LEFT JOIN users returned_by_user ON pi.returned_by = returned_by_user.id
                    WHERE pi.issued_to = @UserId
                      AND pi.organisation_id = @OrgId
                      AND pi.status = @Status");

                if (!string.IsNullOrWhiteSpace(ppeIssueStatus))
                {
                    query.Append(" AND pi.issue_status = @IssueStatus");
                }

                query.Append(" ORDER BY pii.ppe_item_issued_at DESC");

                var param = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active,
                    IssueStatus = ppeIssueStatus
                };

                return (await _conn.QueryAsync<PPEHoldingItemDTO>(query.ToString(), param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the organisation's active statuses from PpeStatusQuery.
        /// </summary>
        public async Task<List<PpeStatuses>> GetPpeStatusesByOrgId(int orgId)
        {
            var isOpened = false;

            try
            {
                var param = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<PpeStatuses>(PpeStatusQuery, param)
                                        .ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts all statuses in one multi-row statement on the transaction's own connection.
        /// Unlike the other methods it neither opens nor closes a connection, so the transaction
        /// must be non-null with an open connection. A null or empty list returns 0 without running
        /// a query.
        /// </summary>
        public async Task<int> BulkInsertPpeStatusesAsync(List<PpeStatuses> ppeStatuses, MySqlTransaction transaction)
        {
            if (ppeStatuses == null || ppeStatuses.Count == 0)
                return 0;

            // Creating the command from transaction.Connection and setting its Transaction makes
            // the insert part of the caller's transaction.
            using var command = transaction.Connection.CreateCommand();
            command.Transaction = transaction;

            var valuesClause = new StringBuilder();
            valuesClause.Append(InsertPrefix);

            int index = 0;
            foreach (var ppeStatus in ppeStatuses)
            {
                if (index > 0)
                    valuesClause.Append(", ");

                valuesClause.Append("(");
                valuesClause.AppendFormat(
                    "@StatusName{0}, @StatusDisplayName{0}, @OrgId{0}, @Position{0}, @CreatedOn{0}, @ModifiedOn{0}, @CreatedBy{0}, @ModifiedBy{0}, @Status{0}",
                    index
                );
                valuesClause.Append(")");

                command.Parameters.AddWithValue($"@StatusName{index}", ppeStatus.StatusName);
                command.Parameters.AddWithValue($"@StatusDisplayName{index}", ppeStatus.StatusDisplayName);
                command.Parameters.AddWithValue($"@OrgId{index}", ppeStatus.OrganisationId);
                command.Parameters.AddWithValue($"@Position{index}", ppeStatus.Position);
                command.Parameters.AddWithValue($"@CreatedOn{index}", ppeStatus.CreatedOn);
                command.Parameters.AddWithValue($"@ModifiedOn{index}", ppeStatus.ModifiedOn);
                command.Parameters.AddWithValue($"@CreatedBy{index}", ppeStatus.CreatedBy);
                command.Parameters.AddWithValue($"@ModifiedBy{index}", ppeStatus.ModifiedBy);
                // Status is sent as a byte value.
                command.Parameters.AddWithValue($"@Status{index}", (byte)ppeStatus.Status);

                index++;
            }

            command.CommandText = valuesClause.ToString();
            var rowsAffected = await command.ExecuteNonQueryAsync().ConfigureAwait(false);

            return rowsAffected;
        }

        /// <summary>
        /// Inserts one status action, binding the object's properties by name.
        /// </summary>
        public int InsertPpeStatusAction(PpeStatusAction ppeStatusAction)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return _conn.ExecuteScalar<int>(InsertStatusActionQuery, ppeStatusAction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Active status actions of one issue.
        /// </summary>
        public List<PpeStatusAction> GetPpeStatusActions(int ppeIssuanceId)
        {
            var isOpened = false;

            try
            {
                var param = new
                {
                    PpeIssuanceId = ppeIssuanceId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                return _conn.Query<PpeStatusAction>(
                SelectPpeStatusActionQuery,
                param
                ).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Items of one issue, including due date and variant.
        /// </summary>
        public List<PPEIssuedItemDetailsDTO> GetPpeIssuedItemsByPpeIssuanceId(int ppeIssuanceId)
        {
            bool isOpened = false;

            try
            {
                var param = new { PpeIssuanceId = ppeIssuanceId };

                isOpened = OpenConnection();

                return _conn.Query<PPEIssuedItemDetailsDTO>(PpeItemsSelectQuery, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one history row and returns its new id.
        /// </summary>
        public int InsertPpeHistory(PpeHistory ppeHistory)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(InsertPpeHistoryQuery, ppeHistory);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// History entries of an issue with entity type PpeComment and active status.
        /// GetAttachmentByHistoryId takes the returned ids to load each comment's files.
        /// </summary>
        public async Task<List<PpeHistory>> GetPpeHistoryByIssuanceId(int ppIssuanceId, PPEEntityType entityType)
        {
            var isOpened = false;

            try
            {
                var param = new
                {
                    EntityId = ppIssuanceId,
                    EntityType = PPEEntityType.PpeComment,
                    Status = RecordStatus.Active,
                    AttachmentEntityType = entityType
                };

                isOpened = OpenConnection();

                return (await _conn
                            .QueryAsync<PpeHistory>(SelectHistoryQuery,
                                param)
                            .ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Active attachments of entity type PpeComment whose entity_id is one of the given history
        /// ids.
        /// </summary>
        public async Task<List<PPEIssueAttachmentDBO>> GetAttachmentByHistoryId(List<int> historyIds)
        {
            var isOpened = false;

            try
            {
                var param = new
                {
                    HistoryIds = historyIds,
                    EntityType = PPEEntityType.PpeComment,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                return (await _conn
                            .QueryAsync<PPEIssueAttachmentDBO>(SelectAttachmentQuery,
                                param)
                            .ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Items a user currently holds: item rows whose returned_status is NotReturned on active
        /// issues issued to that user, with item and site names. The inner joins drop items whose
        /// item or site row is missing.
        /// </summary>
        public async Task<List<UserIssuedPpeItems>> GetUserIssuedItem(int organisationId, int userId)
        {
            var isConnectionOpened = false;

            try
            {
                isConnectionOpened = OpenConnection();

                const string query = @"
                    SELECT
                        pii.ppe_issue_id AS PpeIssueId,
                        pii.ppe_item_id AS PpeItemId,
                        opi.item_name AS ItemName,
                        s.location_name AS SiteName,
                        opi.item_description AS PpeItemDescription,
                        pii.ppe_item_comments AS PpeItemComments,
                        pii.ppe_item_issued_at AS PpeItemIssuedAt,
                        pii.returned_status AS ReturnedStatus,
                        pii.returned_on AS ReturnedOn,
                        pii.ppe_due_date AS PpeDueDate,
                        pii.ppe_variant AS PpeVariant
                    FROM ppe_issued_items pii
                    INNER JOIN ppe_issues pi 
                        ON pi.id = pii.ppe_issue_id
                    INNER JOIN organisation_ppe_items opi
                        ON opi.id = pii.ppe_item_id
                    INNER JOIN incident_locations s
                        ON s.id = pi.site_id
                    WHERE pi.organisation_id = @OrganisationId
                      AND pii.returned_status = @IssuedStatus
                      AND pi.issued_to = @UserId
                      AND pi.status = @Status";

                var param = new
                {
                    OrganisationId = organisationId,
                    IssuedStatus = ReturnedStatus.NotReturned,
                    UserId = userId,
                    Status = RecordStatus.Active
                };

                return (await _conn.QueryAsync<UserIssuedPpeItems>(query, param)
                                   .ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Switches an issue's items from Requested to NotReturned; items in any other state are
        /// left alone.
        /// </summary>
        public async Task UpdateRequestedItemsToIssued(int ppeIssueId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var updateQuery = @"
                UPDATE ppe_issued_items
                SET returned_status = @NotReturned
                WHERE ppe_issue_id = @PpeIssueId
                  AND returned_status = @Requested;";
                var parameters = new
                {
                    PpeIssueId = ppeIssueId,
                    Requested = (int)ReturnedStatus.Requested,
                    NotReturned = (int)ReturnedStatus.NotReturned
                };
                await _conn.ExecuteAsync(updateQuery, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }


        }

        /// <summary>
        /// Comma-joined names of the given sites that are active and enabled in the organisation.
        /// Returns "" without a query when the list is null or empty; unknown ids are simply left
        /// out.
        /// </summary>
        public string GetSiteNames(int organisationId, List<int> siteIds)
        {
            var openCon = false;

            if (siteIds == null || siteIds.Count == 0)
                return string.Empty;

            try
            {
                const string query = @"SELECT location_name 
                                FROM incident_locations 
                                WHERE id IN @SiteIds
                                AND organisation_id = @OrganisationId
                                AND is_active = @Status
                                AND status = @Status";

                var param = new
                {
                    SiteIds = siteIds,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                openCon = OpenConnection();

                var values = _conn.Query<string>(query, param);

                return string.Join(", ", values);
            }
            finally
            {
                CloseConnection(openCon);
            }
        }

        /// <summary>
        /// Comma-joined names of the sites actively mapped to the item, for example "North Yard,
        /// South Yard", or "" when there are none.
        /// </summary>
        public string GetSiteNamesByPpeItemId(int orgId, int ppeItemId)
        {
            var openCon = false;

            try
            {
                const string query = @"SELECT l.location_name 
                       FROM incident_locations l
                  INNER JOIN ppe_item_sites pis ON pis.site_id = l.id
                  WHERE l.organisation_id = @OrgId 
                  AND pis.ppe_item_id = @PPEItemId 
                  AND pis.status = @Status
                  AND l.status = @Status";

                var param = new
                {
                    OrgId = orgId,
                    PPEItemId = ppeItemId,
                    Status = RecordStatus.Active
                };

                openCon = OpenConnection();

                var values = _conn.Query<string>(query, param);

                return string.Join(", ", values);
            }
            finally
            {
                CloseConnection(openCon);
            }
        }
    }
}
