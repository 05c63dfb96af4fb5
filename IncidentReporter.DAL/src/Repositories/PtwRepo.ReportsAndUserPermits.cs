/*
 * Reads permit-to-work reporting and listing data from a MySQL database through Dapper, as one
 * part of the partial PtwRepo class. Every public method follows the same shape: call
 * OpenConnection, run a query on the shared _conn, then call CloseConnection in a finally block
 * with the flag OpenConnection returned. The two statistics reports and the user-involved permit
 * list start from a fixed SQL text and append AND clauses only for the filter values that are
 * present, so the SQL text and the parameter object must use the same placeholder names. The
 * permit list also adds sorting through ReturnDBColumnName, and optional paging with a second
 * result set that carries the total count.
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
    public sealed partial class PtwRepo : BaseRepo
    {

        #region Active Ptw Statistics Report
        /// <summary>
        /// To get active ptw statistics
        /// </summary>
        /// <returns></returns>
        public async Task<List<ActivePtwStatsReportDBO>> GetActivePtwStatsReport(int orgId, PtwReportFilter filter)
        {
            // isOpened starts false so that, if OpenConnection throws, the finally block still
            // passes a defined value to CloseConnection.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The joins are INNER and require both company and site to have status and
                // is_active equal to Active. A stats row that points at an inactive or missing
                // company or site is therefore dropped from the report.
                StringBuilder sbSqlQuery = new StringBuilder(@"
                                                          SELECT 
                                                              p.id AS Id,
                                                              p.organisation_id As OrganisationId,
                                                              p.location_id AS SiteId, 
                                                              p.date AS Date,
                                                              s.location_name AS SiteName, 
                                                              p.company_id AS CompanyId,
                                                              c.company_name AS CompanyName,
                                                              p.active_ptw_man_hours_decimal AS ActivePtwManHoursDecimal,
                                                              p.active_ptws_total AS ActivePtwsTotal,
                                                              p.created_on AS CreatedOn
                                                          FROM active_ptw_stats p
                                                          INNER JOIN ptw_companies c ON p.company_id = c.id AND
                                                            c.status = @Status AND c.is_active = @Status
                                                          INNER JOIN incident_locations s ON p.location_id = s.id AND
                                                            s.status = @Status AND s.is_active = @Status
                                                          WHERE p.organisation_id = @OrgId");
               
                // Dapper binds these values by name. It expands the SiteId and CompanyId lists
                // into a parenthesised value list wherever the SQL says IN @SiteId or IN
                // @CompanyId, and it sends the Status enum as its underlying integer.
                var queryParameters = new
                {
                    OrgId = orgId,                   
                    SiteId = filter.SiteId,
                    CompanyId = filter.CompanyId,                    
                    FromDate = filter.FromDate,
                    ToDate = filter.ToDate,                   
                    Status = RecordStatus.Active

                };

                // A null or empty site list adds no clause, so it means every site in the
                // organisation rather than none.
                if (filter.SiteId?.Any() == true)
                {
                    sbSqlQuery.Append(" AND p.location_id IN @SiteId ");
                }

                // The date range is applied only when both bounds are set, and a lone FromDate or
                // ToDate is ignored. BETWEEN includes both ends, and this report filters on the
                // stats row's p.date column.
                if (filter.FromDate.HasValue && filter.ToDate.HasValue)
                {
                    sbSqlQuery.Append(" AND p.date BETWEEN @FromDate AND @ToDate ");
                }

                if (filter.CompanyId?.Any() == true)
                {
                    sbSqlQuery.Append(" AND p.company_id IN @CompanyId ");
                }

                // The SQL text is final only after all optional clauses have been appended, so
                // this ToString call must come after them.
                var result = await _conn.QueryAsync<ActivePtwStatsReportDBO>(sbSqlQuery.ToString(), queryParameters);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion



        #region Total Ptw Statistics Report
        /// <summary>
        /// To get total ptw statistics
        /// </summary>
        /// <returns></returns>
        public async Task<List<TotalPtwStatsReportDBO>> GetTotalPtwStatsReport(int orgId, PtwReportFilter filter)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Uses the same joins and active-record rules as the active report, but selects
                // the created-permit totals and has no date column in its select list.
                StringBuilder sbSqlQuery = new StringBuilder(@"
                                                         SELECT 
                                                             p.id AS Id,
                                                             p.organisation_id AS OrganisationId,
                                                             p.location_id AS SiteId, 
                                                             s.location_name AS SiteName, 
                                                             p.company_id AS CompanyId,
                                                             c.company_name AS CompanyName,
                                                             p.total_ptws_created AS TotalPtwsCreated,
                                                             p.created_on AS CreatedOn
                                                         FROM total_ptw_stats p
                                                         INNER JOIN ptw_companies c ON p.company_id = c.id AND
                                                            c.status = @Status AND c.is_active = @Status
                                                         INNER JOIN incident_locations s ON p.location_id = s.id AND
                                                            s.status = @Status AND s.is_active = @Status
                                                         WHERE p.organisation_id = @OrgId");

                var queryParameters = new
                {
                    OrgId = orgId,                   
                    SiteId = filter.SiteId,
                    CompanyId = filter.CompanyId,                    
                    FromDate = filter.FromDate,
                    ToDate = filter.ToDate,                   
                    Status = RecordStatus.Active
                };

                if (filter.SiteId?.Any() == true)
                {
                    sbSqlQuery.Append(" AND p.location_id IN @SiteId ");
                }

                if (filter.FromDate.HasValue && filter.ToDate.HasValue)
                {
                    // The active report filters on p.date, but this report applies the range to
                    // p.created_on. For the same filter, the two reports can therefore select
                    // different rows.
                    sbSqlQuery.Append(" AND p.created_on BETWEEN @FromDate AND @ToDate ");
                }

                if (filter.CompanyId?.Any() == true)
                {
                    sbSqlQuery.Append(" AND p.company_id IN @CompanyId ");
                }

                var result = await _conn.QueryAsync<TotalPtwStatsReportDBO>(sbSqlQuery.ToString(), queryParameters);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion
        /// <summary>
        /// Maps a sort key sent by the client to the SQL expression used in the ORDER BY of
        /// GetUserInvolvedPermitToWork, and the aliases refer to that query's joins. Each
        /// comparison is exact and case-sensitive, at most one can match, and an unrecognised key
        /// returns the empty string. For example, "RequestedByName" gives the first-and-last-name
        /// CONCAT, and "PendingWith" gives the select-list alias, which MySQL accepts in ORDER BY.
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            string sortcolumnValue = string.Empty;

            if (sortColumn == "PermitToWorkUId")
            {
                sortcolumnValue = "p.ptw_uid";
            }
            if (sortColumn == "PermitToWorkStartDate")
            {
                sortcolumnValue = "p.ptw_start_date";
            }
            if (sortColumn == "SiteName")
            {
                sortcolumnValue = "il.location_name";
            }
            if (sortColumn == "ShiftName")
            {
                sortcolumnValue = "os.shift_name";
            }
            if (sortColumn == "JobTypeName")
            {
                sortcolumnValue = "ptwjt.job_type";
            }
            if (sortColumn == "CompanyName")
            {
                sortcolumnValue = "pc.company_name";
            }
            if (sortColumn == "RequestedByName")
            {
                // This orders by first name then last name as one string. Where the user is
                // missing, the expression is NULL rather than the 'Unknown User' text that the
                // selected column shows.
                sortcolumnValue = "CONCAT(u.first_name, ' ', u.last_name)";
            }
            if (sortColumn == "CreatedOn")
            {
                sortcolumnValue = "p.created_on";
            }
            if (sortColumn == "PermitToWorkStatus")
            {
                sortcolumnValue = "p.ptw_status";
            }
            if (sortColumn == "WorkLocation")
            {
                sortcolumnValue = "p.work_location";
            }
            if (sortColumn == "PendingWith")
            {
                sortcolumnValue = "PendingWith";
            }
            if (sortColumn == "NoOfWorkers")
            {
                sortcolumnValue = "p.no_of_workers";
            }
            if (sortColumn == "DepartmentName")
            {
                sortcolumnValue = "d.name";
            }
            if (sortColumn == "PermitMode")
            {
                sortcolumnValue = "p.is_online";
            }
            return sortcolumnValue;
        }




        /// <summary>
        /// Get the total number of job types created by organisation
        /// </summary>
        /// <returns></returns>
        public int GetJobTypeCountByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                // COUNT(*) always returns exactly one row, so FirstOrDefault yields that count.
                // The count is 0 when the organisation has no active job types.
                string SqlQuery = "SELECT COUNT(*) FROM ptw_job_types WHERE organisation_id = @OrgId AND status = @Status;";
                var queryParameters = new { OrgId = orgId, Status = (int)RecordStatus.Active };
                isOpened = OpenConnection();
                return _conn.Query<int>(SqlQuery, queryParameters, commandType: System.Data.CommandType.Text).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Get all the Work permit for particular site
        /// </summary>
        /// <returns></returns>
        public List<PermitToWorkDBO> GetAllPermitToWorkBySiteId(int orgId, int siteId)
        {
            var isOpened = false;
            try
            {
                // Only Id and PermitToWorkUId are selected, so the other PermitToWorkDBO
                // properties keep their defaults. There is no status condition, so every permit
                // row for the organisation and site is returned.
                string SqlQuery = @"SELECT p.id AS Id,  
                     p.ptw_uid AS PermitToWorkUId
                     FROM permit_to_work p
                     WHERE p.organisation_id = @orgId AND p.site_id = @siteId;";
                var queryParameters = new { orgId = orgId, siteId = siteId };
                isOpened = OpenConnection();
                var result = _conn.Query<PermitToWorkDBO>(SqlQuery, queryParameters, commandType: System.Data.CommandType.Text);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Get the work Permit for Filter user
        /// </summary>
        /// <returns></returns>
        public async Task<PermitToWorkResult> GetUserInvolvedPermitToWork(PermitToWorkFilterParam permitToWorkFilter)
        {
            var isOpened = false;
            try
            {
                permitToWorkFilter.IsMultiRoleEnabled = false;

                PermitToWorkFilterParam permitToWorkFilterParam = permitToWorkFilter;
                permitToWorkFilterParam.RequestedBy = null;
                StringBuilder builder = new StringBuilder();

                // Build the SQL query with or without calculating the total count
                if (permitToWorkFilter.PageNumber > 0 || permitToWorkFilter.PageLimit > 0)
                {
                    // SQL_CALC_FOUND_ROWS makes MySQL record how many rows would match without the
                    // LIMIT. The SELECT FOUND_ROWS() appended at the end of the batch reads that
                    // number back. The same paging test is repeated before the LIMIT is added and
                    // before the query runs, and all three tests must agree or the batch and the
                    // result reading fall out of step.
                    builder.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    // Whichever prefix is used, the text appended next keeps active permits of the
                    // organisation where any id in UserId appears in any of eighteen user columns.
                    // Those columns span the permit itself, its validations, its tertiary status
                    // users and its involved users. PendingWith takes the first non-null name from
                    // a fixed chain for statuses 3, 2 and 1, is empty for statuses 6 and 4, and is
                    // NULL for any other status.
                    builder.Append("SELECT ");
                }

                // Main SELECT and JOIN logic
                builder.Append(@"
                    p.id AS Id,
                    p.ptw_uid AS PermitToWorkUId,
                    p.ptw_start_date AS PermitToWorkStartDate,
                    p.ptw_end_date AS PermitToWorkEndDate,
                    p.ptw_start_time AS PtwStartTime,
                    p.ptw_end_time AS PtwEndTime,
                    p.site_id AS SiteId,
                    il.location_name AS SiteName,
                    p.organisation_id AS OrganisationId,
                    p.no_of_workers AS NoOfWorkers,
                    p.company_id AS CompanyId,
                    pc.company_name AS CompanyName,
                    p.department_id AS DepartmentId,
                    d.name AS DepartmentName,
                    p.ptw_status AS PermitToWorkStatus,
                    p.ptw_version AS PtwVersion,
                    ps.id AS PtwStatusId,
                    ps.display_name AS StatusName,
                    p.issuer_assigned_to AS IssuerAssignedTo,
                    p.reviewer_assigned_to AS ReviewerAssignedTo,
                    p.approver_assigned_to AS ApproverAssignedTo,
                    IFNULL(u_issuer.display_name, '') AS IssuerAssignedToName,
                    CASE
                        WHEN p.ptw_status = 3 THEN COALESCE(u_issuer.display_name, u_approver.display_name, u_reviewer.display_name, CONCAT(u.first_name, ' ', u.last_name))
                        WHEN p.ptw_status = 2 THEN COALESCE(u_approver.display_name, u_reviewer.display_name, CONCAT(u.first_name, ' ', u.last_name))
                        WHEN p.ptw_status = 1 THEN COALESCE(u_reviewer.display_name, CONCAT(u.first_name, ' ', u.last_name))
                        WHEN p.ptw_status IN (6, 4) THEN ''
                    END AS PendingWith,
                    IFNULL(CONCAT(u.first_name, ' ', u.last_name), 'Unknown User') AS RequestedByName,
                    GROUP_CONCAT(DISTINCT ptwjt.job_type) AS JobTypeNamesString,
                    GROUP_CONCAT(DISTINCT ptwjtmap.job_type_id) AS JobTypeIdsString
                FROM permit_to_work p
                LEFT JOIN ptw_validations pv ON p.id = pv.ptw_id
                LEFT JOIN ptw_tertiary_status_users pts ON pts.ptw_id = p.id
                LEFT JOIN ptw_users_involved pui ON pui.ptw_id = p.id
                LEFT JOIN incident_locations il ON il.id = p.site_id AND il.status = @Status AND il.is_active = @Status
                LEFT JOIN ptw_companies pc ON pc.id = p.company_id AND pc.status = @Status AND pc.is_active = @Status
                LEFT JOIN departments d ON d.id = p.department_id
                LEFT JOIN users u ON p.requested_by = u.id
                LEFT JOIN users u_issuer ON p.issuer_assigned_to = u_issuer.id
                LEFT JOIN users u_approver ON p.approver_assigned_to = u_approver.id
                LEFT JOIN users u_reviewer ON p.reviewer_assigned_to = u_reviewer.id
                LEFT JOIN ptw_statuses ps ON ps.id = p.ptw_status
                LEFT JOIN permit_to_work_job_types ptwjtmap ON ptwjtmap.permit_to_work_id = p.id AND ptwjtmap.status = @Status
                LEFT JOIN ptw_job_types ptwjt ON ptwjt.id = ptwjtmap.job_type_id AND ptwjt.status = @Status
                WHERE p.organisation_id = @OrgId AND p.status = @Status
                  AND (
                        p.requested_by IN @UserId OR
                        p.issued_by IN @UserId OR
                        p.approved_by IN @UserId OR
                        p.reviewed_by IN @UserId OR
                        p.issuer_assigned_to IN @UserId OR
                        p.reviewer_assigned_to IN @UserId OR
                        p.approver_assigned_to IN @UserId OR
                        pv.requested_by IN @UserId OR
                        pv.issued_by IN @UserId OR
                        pv.approved_by IN @UserId OR
                        pv.rejected_by IN @UserId OR
                        pv.issuer_assigned_to IN @UserId OR
                        pv.approver_assigned_to IN @UserId OR
                        pts.user_id IN @UserId OR
                        pts.issuer_assigned_to IN @UserId OR
                        pts.reviewer_assigned_to IN @UserId OR
                        pts.approver_assigned_to IN @UserId OR
                        pui.user_id IN @UserId
                    )
                ");

                // The job-type filter is a subquery, not a condition on the joined ptwjtmap rows.
                // A matching permit therefore still lists all of its active job types in
                // JobTypeNamesString and JobTypeIdsString, not only the ones filtered on.
                if (permitToWorkFilter.JobType != null && permitToWorkFilter.JobType.Any())
                {
                    builder.Append(@"
                AND p.id IN (
                    SELECT DISTINCT permit_to_work_id 
                    FROM permit_to_work_job_types 
                    WHERE job_type_id IN @JobType AND status = @Status )");
                }
                if (permitToWorkFilter.SiteId != null && permitToWorkFilter.SiteId.Any())
                {
                    builder.Append(" AND p.site_id IN @SiteId ");
                }

                // PtwStatusId is a single status. It is applied together with any status list
                // built below, so a permit must satisfy both conditions.
                if (permitToWorkFilter.PtwStatusId != null)
                {
                    builder.Append(" AND p.ptw_status = @PtwStatusId ");
                }

                // Both bounds are required. In the parameters below, ToDate is moved to 23:59:59
                // so that the inclusive range covers the whole last day.
                if (permitToWorkFilter.FromDate != null && permitToWorkFilter.ToDate != null)
                {
                    builder.Append(" AND ptw_start_date BETWEEN @FromDate AND @ToDate ");
                }

                // With no explicit status list and neither Live nor Pending set to true, permits in
                // statuses 6 and 22 are left out.
                if ((permitToWorkFilter.PermitToWorkStatus == null || !permitToWorkFilter.PermitToWorkStatus.Any())
                    && permitToWorkFilter.Live != true && permitToWorkFilter.Pending != true)
                {
                    builder.Append(string.Format(" AND p.ptw_status NOT IN ({0}, {1})", 6, 22));
                }
                else
                {
                    // Pending and Live each add a fixed set of statuses, and any explicit
                    // PermitToWorkStatus values are kept and extended rather than replaced.
                    // PendingClosure appears in both sets, and the HashSet below removes the
                    // repeat. For example, Pending and Live both true with no explicit list gives
                    // 17 entries but 16 distinct values in the IN list.
                    var combinedStatuses = new List<WorkPermitStatus>();

                    if (permitToWorkFilter.Pending == true)
                    {
                        combinedStatuses.AddRange(new List<WorkPermitStatus>
                        {
                            WorkPermitStatus.Requested,
                            WorkPermitStatus.Issued,
                            WorkPermitStatus.Approved,
                            WorkPermitStatus.Rejected,
                            WorkPermitStatus.ExtRequested,
                            WorkPermitStatus.ExtIssued,
                            WorkPermitStatus.ExtApproved,
                            WorkPermitStatus.ExtRejected,
                            WorkPermitStatus.ValidationRequested,
                            WorkPermitStatus.ValidationRejected,
                            WorkPermitStatus.ValidationIssued,
                            WorkPermitStatus.PendingClosure
                        });
                    }

                    if (permitToWorkFilter.Live == true)
                    {
                        combinedStatuses.AddRange(new List<WorkPermitStatus>
                        {
                            WorkPermitStatus.Reviewed,
                            WorkPermitStatus.ExtReviewed,
                            WorkPermitStatus.ValidationApproved,
                            WorkPermitStatus.ReApproved,
                            WorkPermitStatus.PendingClosure
                        });
                    }

                    if (combinedStatuses.Any())
                    {
                        // The combined list is written back to
                        // permitToWorkFilter.PermitToWorkStatus, which is the property the HashSet
                        // below reads from.
                        permitToWorkFilter.PermitToWorkStatus = permitToWorkFilter.PermitToWorkStatus?.Any() == true
                            ? permitToWorkFilter.PermitToWorkStatus.Concat(combinedStatuses).ToList()
                            : new List<WorkPermitStatus>(combinedStatuses);
                    }

                    // The values are integers taken from the enum, so they are placed into the SQL
                    // text directly rather than passed as a parameter. If Live or Pending is true,
                    // combinedStatuses is non-empty; otherwise an explicit non-empty
                    // PermitToWorkStatus is given, so the list is never empty here.
                    var PtwValidationStatus = new HashSet<int>(permitToWorkFilter.PermitToWorkStatus // HashSet for uniqueness
                                     .Select(status => (int)status)); // Convert each enum to int

                    var PtwValidationStatusStr = string.Join(", ", PtwValidationStatus);
                    builder.Append(" AND p.ptw_status IN (" + PtwValidationStatusStr + ") ");
                }

                if (permitToWorkFilter.CompanyId != null && permitToWorkFilter.CompanyId.Any())
                {
                    builder.Append(" AND p.company_id IN @CompanyId ");
                }

                if (permitToWorkFilter.DepartmentId != null && permitToWorkFilter.DepartmentId.Any())
                {
                    builder.Append(" AND p.department_id IN @DepartmentId ");
                }

                // Grouping by p.id is needed because the LEFT JOINs to validations, tertiary
                // status users, involved users and job types repeat a permit once for each
                // matching child row. For example, a permit with two validation rows and three job
                // types yields six joined rows. These collapse into one row, and GROUP_CONCAT
                // DISTINCT lists each of the three job types once.
                builder.Append(" GROUP BY p.id ");

                // Sort columns are read at the same index as SortingOrder, so SortingColumn needs
                // at least as many entries as SortingOrder.
                if (permitToWorkFilter.SortingColumn != null && permitToWorkFilter.SortingOrder != null && permitToWorkFilter.SortingOrder.Count > 0)
                {
                    for (int i = 0; i < permitToWorkFilter.SortingOrder.Count; i++)
                    {
                        string sortColumn = permitToWorkFilter.SortingColumn[i].ToString();
                        // Only a value equal to DESC after trimming, in any letter case, sorts
                        // descending. Anything else, such as "descending", sorts ascending.
                        string sortOrder = string.Equals(permitToWorkFilter.SortingOrder[i].ToString().Trim(), "DESC", StringComparison.OrdinalIgnoreCase)
                            ? "DESC" : "ASC";
                        string sortColumnValue = ReturnDBColumnName(sortColumn);

                        // The first key opens the ORDER BY and each later key is appended after a
                        // comma, so the order of the lists sets the sort priority.
                        if (i == 0)
                            builder.Append(" ORDER BY " + sortColumnValue + " " + sortOrder);
                        else
                            builder.Append(", " + sortColumnValue + " " + sortOrder);
                    }
                }
                else
                {
                    // When no sort input is given, permits with the latest start dates come first.
                    builder.Append(" ORDER BY p.ptw_start_date DESC");
                }

                if (permitToWorkFilter.PageNumber > 0 || permitToWorkFilter.PageLimit > 0)
                {
                    // MySQL reads LIMIT a,b as offset a and row count b, so PageNumber is used as
                    // a row offset. For example, PageNumber 20 with PageLimit 10 returns the 21st
                    // to 30th matching rows.
                    builder.Append(" LIMIT @PageNumber,@PageLimit;");
                    builder.Append(" SELECT FOUND_ROWS();");
                }

                // FromDate is sent as text formatted with SqlDateTimeFormat, while ToDate is sent
                // as a DateTime moved forward by 23 hours, 59 minutes and 59 seconds. A ToDate at
                // midnight therefore covers that whole day.
                var queryParameters = new
                {
                    OrgId = permitToWorkFilter.OrgId, Status = 1,
                    FromDate = permitToWorkFilter.FromDate?.ToString(SqlDateTimeFormat),
                    ToDate = permitToWorkFilter.ToDate != null
                        ? permitToWorkFilter.ToDate?.AddHours(23).AddMinutes(59).AddSeconds(59) : null,
                    UserId = permitToWorkFilter.AssignedToId,
                    PageNumber = permitToWorkFilter.PageNumber,
                    PageLimit = permitToWorkFilter.PageLimit,
                    JobType = permitToWorkFilter.JobType,
                    SiteId = permitToWorkFilter.SiteId,
                    PtwStatusId = permitToWorkFilter.PtwStatusId,
                    CompanyId = permitToWorkFilter.CompanyId,
                    DepartmentId = permitToWorkFilter.DepartmentId
                };

                PermitToWorkResult permitToWorkResult = new PermitToWorkResult();

                isOpened = OpenConnection();
                if (permitToWorkFilter.PageNumber > 0 || permitToWorkFilter.PageLimit > 0)
                {
                    // QueryMultipleAsync returns the result sets in batch order, so the permit
                    // rows must be read before the single FOUND_ROWS value.
                    using (var results = await _conn.QueryMultipleAsync(builder.ToString(), queryParameters))
                    {
                        permitToWorkResult.PermitList = (await results.ReadAsync<PermitToWorkDBO>(buffered: true)).ToList();
                        // Single expects exactly one row, which FOUND_ROWS returns. RecordCount is
                        // therefore the total number of matches before the LIMIT, not the page
                        // size.
                        var itemsCount = results.Read<int>(true).Single();
                        permitToWorkResult.RecordCount = itemsCount;
                    }
                }
                else
                {
                    permitToWorkResult.PermitList = (await _conn.QueryAsync<PermitToWorkDBO>(builder.ToString(), queryParameters)).ToList();
                    // Without paging, every matching row is returned, so the record count is
                    // simply the length of the list.
                    permitToWorkResult.RecordCount = permitToWorkResult.PermitList.Count;
                }
                return permitToWorkResult;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Get All Work Permit History Comments by PermitId
        /// Select Comments History only not Actions
        /// </summary>
        /// <param name="permitId"></param>
        /// <returns></returns>
        public List<string> GetWorkPermitHistoryCommentsByPermitId(int permitId, int orgId)
        {
            var isOpened = false;
            try
            {
                // Each entry is one string made of the history date (two-digit day, abbreviated
                // month name, four-digit year), then the author's display name, then the comment.
                // The INNER JOIN limits history to a permit of the given organisation whose status
                // is active, so a permit id from another organisation yields an empty list.
                // Entries come oldest first. MySQL CONCAT returns NULL if any part is NULL, so a
                // missing user or comment makes that whole entry null.
                string sqlQuery = @"SELECT Concat(DATE_FORMAT(ph.created_on, '%d-%b-%Y'),' - ',u.display_name, ' : ',ph.comments) as Comments
                                        FROM ptw_history AS ph
                                        LEFT JOIN users u ON ph.created_by = u.id
                                        INNER JOIN permit_to_work AS pt ON pt.id = ph.entity_id AND ph.entity_type = @EntityType
                                        WHERE ph.entity_id = @PermitId AND pt.organisation_id = @OrgId AND pt.status = @Status
                                        ORDER BY ph.created_on";

                // EntityType restricts history rows to those recorded against permits, which is
                // why entity_id can be matched against the permit id.
                var queryParameters = new { OrgId = orgId, PermitId = permitId, Status = (int)RecordStatus.Active, EntityType = PtwEntityType.Ptw };
                isOpened = OpenConnection();
                var result = _conn.Query<string>(sqlQuery, queryParameters, commandType: System.Data.CommandType.Text);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


    }
}
