/*
 * Reads work-permit data for reporting and approval workflows, and writes approver updates. Two
 * metric methods count active permits per site over three date windows each. Both then fill in
 * zero counts for any requested site that the query did not return. Each method that opens the
 * shared _conn through OpenConnection closes it in a finally block through CloseConnection,
 * passing the flag that OpenConnection returned. The approver update can join a transaction the
 * caller supplies or run in one it starts and commits itself.
 */
using BCrypt.Net;
using Dapper;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class WorkPermitRepo : BaseRepo
    {
        /// <summary>
        /// Returns active-permit counts per requested site for last week, month-to-date and
        /// year-to-date. The counts are keyed by site id in three parallel dictionaries on
        /// WorkPermitsMetrics.
        /// </summary>
        public WorkPermitsMetrics GetWorkPermitsMetricsForOrg(MySqlConnection connection,
            int orgId,
            List<int> siteIds,
            WeeklyReportPeriods periods)
        {
            // Stays false if the query is never reached, so the finally block has no opened
            // connection to close.
            var isConnectionOpened = false;
            try
            {
                var query = new StringBuilder();
                // Each SUM(CASE ...) adds 1 for a permit whose created_on falls in that window.
                // One scan therefore yields all three counts per site. BETWEEN includes both ends,
                // so a permit created exactly at a period boundary is counted in that period.
                query.Append(
                    @"SELECT
                        il.id AS SiteId,
                        SUM(CASE
                            WHEN wp.created_on BETWEEN @LastWeekStart AND @LastWeekEnd
                            THEN 1 ELSE 0
                        END) AS WeeklyPermits,
                        SUM(CASE
                            WHEN wp.created_on BETWEEN @MonthStart AND @MonthEnd
                            THEN 1 ELSE 0
                        END) AS MTDPermits,
                        SUM(CASE
                            WHEN wp.created_on BETWEEN @YearStart AND @YearEnd
                            THEN 1 ELSE 0
                        END) AS YTDPermits
                    FROM work_permits wp
                    LEFT JOIN incident_locations il
                        ON wp.site_id = il.id
                    WHERE
                        wp.organisation_id = @OrgId
                        AND wp.status = @ActiveStatus
                        AND il.id IN @SiteIds
                    GROUP BY il.id;");

                // Dapper expands the SiteIds list into the IN clause. The enum is cast to int to
                // match the numeric status column.
                var dynamicParams = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    LastWeekStart = periods.LastWeekStart,
                    LastWeekEnd = periods.LastWeekEnd,
                    MonthStart = periods.MonthStart,
                    MonthEnd = periods.MonthEnd,
                    YearStart = periods.YearStart,
                    YearEnd = periods.YearEnd
                };

                // Opened only after the query and parameters are built, so the try/finally covers
                // every step that uses the connection.
                isConnectionOpened = OpenConnection();
                var output = _conn.Query<dynamic>(query.ToString(), dynamicParams).ToList();
                var response = new WorkPermitsMetrics();
                // A site with permits but none in a given window still gets a row, with 0 for that
                // window.
                foreach (var item in output)
                {
                    var siteId = (int)item.SiteId;
                    response.SiteWeeklyPermits[siteId] = (int)item.WeeklyPermits;
                    response.SiteMTDPermits[siteId] = (int)item.MTDPermits;
                    response.SiteYTDPermits[siteId] = (int)item.YTDPermits;
                }

                // A requested site with no active permits returns no row at all. For example, with
                // siteIds [3, 7] and permits only at site 3, site 7 gets 0 in all three
                // dictionaries.
                foreach (var siteId in siteIds)
                {
                    // Checking only the weekly dictionary is enough because both loops always set
                    // all three dictionaries together for a site.
                    if (!response.SiteWeeklyPermits.ContainsKey(siteId))
                    {
                        response.SiteWeeklyPermits[siteId] = 0;
                        response.SiteMTDPermits[siteId] = 0;
                        response.SiteYTDPermits[siteId] = 0;
                    }
                }
                return response;
            }
            finally
            {
                CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Builds the monthly counterpart of the weekly metrics. The windows are last month,
        /// month-to-date and year-to-date. The counts come back as one WorkPermitMetric per site id
        /// rather than three dictionaries.
        /// </summary>
        public async Task<Dictionary<int, WorkPermitMetric>> GetWorkPermitsMetricsBySite(int orgId,
            List<int> siteIds,
            MonthlyReportPeriods periods)
        {
            var isConnectionOpened = false;
            try
            {
                var query = new StringBuilder();
                // The conditional SUMs work as in the weekly query, with the last-week window
                // replaced by the last-month window.
                query.Append(
                    @"SELECT
                il.id AS SiteId,
                SUM(CASE
                    WHEN wp.created_on BETWEEN @LastMonthStart AND @LastMonthEnd
                    THEN 1 ELSE 0
                END) AS LastMonthPermits,
                SUM(CASE
                    WHEN wp.created_on BETWEEN @MonthStart AND @MonthEnd
                    THEN 1 ELSE 0
                END) AS MTDPermits,
                SUM(CASE
                    WHEN wp.created_on BETWEEN @YearStart AND @YearEnd
                    THEN 1 ELSE 0
                END) AS YTDPermits
            FROM work_permits wp
            LEFT JOIN incident_locations il
                ON wp.site_id = il.id
            WHERE
                wp.organisation_id = @OrgId
                AND wp.status = @ActiveStatus
                AND il.id IN @SiteIds
            GROUP BY il.id;");

                var dynamicParams = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    LastMonthStart = periods.LastMonthStart,
                    LastMonthEnd = periods.LastMonthEnd,
                    MonthStart = periods.MonthStart,
                    MonthEnd = periods.MonthEnd,
                    YearStart = periods.YearStart,
                    YearEnd = periods.YearEnd
                };

                isConnectionOpened = OpenConnection();
                var output = _conn.Query<dynamic>(query.ToString(), dynamicParams).ToList();
                var response = new Dictionary<int, WorkPermitMetric>();

                foreach (var item in output)
                {
                    // After the zero-fill loop below, every id in siteIds is a key in the result.
                    var siteId = (int)item.SiteId;
                    response[siteId] = new WorkPermitMetric
                    {
                        LastMonth = (int)item.LastMonthPermits,
                        MTD = (int)item.MTDPermits,
                        YTD = (int)item.YTDPermits
                    };
                }

                // Add missing sites with zero values
                foreach (var siteId in siteIds)
                {
                    if (!response.ContainsKey(siteId))
                    {
                        response[siteId] = new WorkPermitMetric
                        {
                            LastMonth = 0,
                            MTD = 0,
                            YTD = 0
                        };
                    }
                }

                return response;

            }
            finally
            {
                CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Loads the approver rows for several permits at once. Results are limited to one
        /// organisation, and only approver rows and permits that are both active are included.
        /// </summary>
        public List<WorkPermitApproverDBO> GetApproversByWorkPermitIds(
            List<int> workPermitIds, int organisationId)
        {
            var isConnectionOpened = false;
            try
            {
                // The column aliases match WorkPermitApproverDBO property names so Dapper can map
                // each row. The organisation filter lives on the joined work_permits row, not on
                // the approver row.
                const string query = @"
                            SELECT 
                            ma.id AS Id,
                            ma.work_permit_id AS WorkPermitId,
                            ma.mimeto_role_id AS MimetoRoleId,
                            ma.user_id AS UserId,
                            ma.work_permit_status_id AS WorkPermitStatusId,
                            ma.level_of_approver AS ApproverLevel,
                            ma.sequence AS Sequence,
                            ma.is_approved AS IsApproved,
                            ma.level_of_approver AS ApproverLevel,
                            ma.sequence AS Sequence,
                            ma.created_on AS CreatedOn,
                            ma.modified_on AS ModifiedOn,
                            ma.created_by AS CreatedBy,
                            ma.modified_by AS ModifiedBy,
                            ma.status AS Status
                            FROM work_permit_approvers ma
                            INNER JOIN work_permits mr ON mr.id = ma.work_permit_id
                            WHERE ma.work_permit_id IN @WorkPermitIds
                            AND mr.organisation_id = @OrganisationId 
                            AND ma.status = @Status 
                            AND mr.status = @Status";

                // One Status value serves both status conditions, on the approver and on the
                // permit.
                var parameters = new
                {
                    WorkPermitIds = workPermitIds,
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active
                };

                isConnectionOpened = OpenConnection();
                return _conn.Query<WorkPermitApproverDBO>(query, parameters).ToList();
            }
            finally
            {
                CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Returns the active categories in categoryIds that belong to orgId, each with its stored
        /// configuration JSON parsed.
        /// </summary>
        public async Task<List<WorkPermitCategoryDBO>> GetWorkPermitCategoriesByIds(int orgId, 
            List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                // Dapper sends the enum as its underlying integer value.
                var parameters = new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var output = (await this._conn.QueryAsync<WorkPermitCategoryDBO>(
                    @"SELECT id AS Id, 
                                category_name AS CategoryName, 
                                organisation_id AS OrganisationId, 
                                configuration AS ConfigurationJson, status AS Status,
                                created_by AS CreatedBy, created_on AS CreatedOn,
                                modified_by AS ModifiedBy, modified_on AS ModifiedOn, 
                                short_code AS ShortCode
                         FROM work_permit_categories
                         WHERE id IN @CategoryIds AND organisation_id = @OrgId 
                        AND status = @Status", parameters).ConfigureAwait(false)).ToList();

                // Rows with null or blank configuration skip parsing, so their Configuration keeps
                // its default. Malformed JSON makes JToken.Parse throw, which aborts the whole
                // call; the finally block still closes the connection.
                output.Where(item => !string.IsNullOrWhiteSpace(item.ConfigurationJson))
                    .ToList().ForEach(item =>
                    {
                        item.Configuration = JToken.Parse(item.ConfigurationJson);
                    });
                return output;
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Writes user, approval flag and action date for each approver by Id. It returns the total
        /// number of rows affected.
        /// </summary>
        public int UpdateWorkPermitApprovers(List<WorkPermitApproverDBO> approvers,
            MySqlTransaction transaction = null)
        {
            var isActionOpened = false;
            var isTransactionCreated = false;
            try
            {
                isActionOpened = OpenConnection();
                // With a caller-supplied transaction, the caller owns the commit or rollback, so
                // this method neither commits nor disposes it.
                if (transaction == null)
                {
                    transaction = _conn.BeginTransaction();
                    isTransactionCreated = true;
                }

                // The action_date rule works in three steps. Clearing the approval (IsApproved 0)
                // empties the date. Otherwise a supplied ActionDate replaces it, and a null
                // ActionDate keeps the stored date. For example, IsApproved 1 with ActionDate null
                // leaves action_date unchanged.
                const string query = @"
                    UPDATE work_permit_approvers
                    SET
                        user_id = @UserId,
                        is_approved = @IsApproved,
                        action_date = CASE
                    WHEN @IsApproved = 0 THEN NULL
                    WHEN @ActionDate IS NOT NULL THEN @ActionDate
                    ELSE action_date
                END,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE id = @Id;";

                // Given a list, Dapper runs the statement once per element and sums the
                // affected-row counts.
                var response = _conn.Execute(query, approvers, transaction);
                // Committing only the transaction started here lets a caller batch this update
                // with other writes.
                if (isTransactionCreated) transaction.Commit();
                return response;
            }
            finally
            {
                // Disposing a transaction started here rolls it back if it was not committed.
                if (isTransactionCreated) transaction.Dispose();
                // The connection is closed only when this call opened it.
                if (isActionOpened) CloseConnection(isActionOpened);
            }
        }

        /// <summary>
        /// Lists today's active permits for the given sites whose workflow status is in
        /// allowedStatuses, newest first.
        /// </summary>
        public async Task<List<PtwTicketAssociationDto>> GetTicketLinkedWorkPermitsAsync(
            int orgId, List<int> siteIds, List<int> allowedStatuses)
        {
            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", siteIds);
            parameters.Add("AllowedStatuses", allowedStatuses);

            // CURDATE() is the database server's current date, so "today" runs from server
            // midnight up to, but not including, the next midnight. The LEFT JOIN keeps a permit
            // whose status id has no matching row, with PermitToWorkStatus left null.
            const string query = @"
                    SELECT 
                        mr.id AS Id,
                        mr.uid AS PermitToWorkUId,
                        mr.work_permit_status_id AS PtwStatusId,
                        mos.name AS PermitToWorkStatus
                    FROM work_permits mr
                    LEFT JOIN work_permit_statuses mos 
                        ON mos.id = mr.work_permit_status_id
                    WHERE mr.organisation_id = @OrgId
                        AND mr.status = @Status
                        AND mr.site_id IN @SiteIds
                        AND mr.work_permit_status_id IN @AllowedStatuses
                        AND mr.created_on >= CURDATE()
                        AND mr.created_on < CURDATE() + INTERVAL 1 DAY
                    ORDER BY mr.created_on DESC
                    ";

            return (await _conn.QueryAsync<PtwTicketAssociationDto>(
                query, parameters).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// Fetches id, uid and status for one permit. It returns null when no active permit has
        /// that id, since QueryFirstOrDefault gives the default for a class type.
        /// </summary>
        public PtwTicketAssociationDto GetWorkPermitBasicDetails(int workPermitId)
        {
            const string query = @"
                   SELECT 
                       mr.id AS Id,
                       mr.uid AS PermitToWorkUId,
                       mr.work_permit_status_id AS PtwStatusId,
                       mos.name AS PermitToWorkStatus
                   FROM work_permits mr
                   LEFT JOIN work_permit_statuses mos 
                       ON mos.id = mr.work_permit_status_id
                   WHERE mr.id = @Id
                   AND mr.status = @Status
                ";

            return _conn.QueryFirstOrDefault<PtwTicketAssociationDto>(query, new
            { Id = workPermitId, Status = RecordStatus.Active });
        }
    }
}
