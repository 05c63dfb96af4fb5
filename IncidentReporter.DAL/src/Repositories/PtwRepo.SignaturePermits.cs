/*
 * Reads and writes permit-to-work and site-marker data in MySQL through Dapper, as one part of the
 * PtwRepo class. The listing method turns a PermitToWorkFilterParam into one SQL statement. It
 * adds a WHERE condition for each filter that is set, then GROUP BY and ORDER BY, and when paging
 * is asked for, a LIMIT plus a second statement that returns the total row count. Result rows map
 * to PermitToWorkDBO objects wrapped in a PermitToWorkResult. The two smaller methods insert one
 * site_markers row per pin and list the site_images ids of a site. All three use the shared _conn
 * and call CloseConnection in a finally block, so it runs whether the query succeeds or throws.
 */
#region using

using Dapper;
using IncidentReporter.DAL.Constants;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

#endregion

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        public async Task<PermitToWorkResult> GetAllSignaturePermitToWorkForLoggedInUser(
            PermitToWorkFilterParam permitToWorkFilter)
        {
            // Stays false until OpenConnection runs, so the finally block passes false to
            // CloseConnection if an exception is thrown while the SQL is still being built.
            bool isOpened = false;
            try
            {
                StringBuilder strBuilder = new();
                // SQL_CALC_FOUND_ROWS is needed only when a LIMIT follows, so that FOUND_ROWS()
                // can report the total that matched before the page was cut.
                if (permitToWorkFilter.PageNumber > 0 || permitToWorkFilter.PageLimit > 0)
                    strBuilder.Append(@"SELECT SQL_CALC_FOUND_ROWS ");
                else
                    strBuilder.Append(@"SELECT ");

                // The job type joins repeat a permit once per job type; GROUP_CONCAT DISTINCT
                // folds those rows into comma-separated id and name strings. PendingWith walks the
                // assignees from the current step: status 3 takes the issuer's display name, else
                // the approver's, else the reviewer's, else the requester's full name. Status 1
                // starts at the reviewer, 6 and 4 give an empty string and any other status gives
                // NULL. Each Ext, Cancelled, ReApproved and Rejected name and date pair is filled
                // only when ptw_status equals its number, using the modified_by user and
                // modified_on.
                strBuilder.Append(@" p.id AS Id,
                                GROUP_CONCAT(DISTINCT ptwjt_map.job_type_id) AS JobTypeIdsString,
                                GROUP_CONCAT(DISTINCT ptwjt.job_type) AS JobTypeNamesString,
                                p.site_id AS SiteId,
                                il.location_name AS SiteName,
                                p.company_id AS CompanyId,
                                pc.company_name AS CompanyName,
                                p.ptw_uid AS PermitToWorkUId,
                                p.organisation_id AS OrganisationId,
                                p.work_location AS WorkLocation,
                                p.scope_of_work AS ScopeOfWork,
                                p.ptw_start_date AS PermitToWorkStartDate,
                                p.ptw_end_date AS PermitToWorkEndDate,
                                p.ptw_start_time AS PtwStartTime,
                                p.ptw_end_time AS PtwEndTime,
                                p.no_of_workers AS NoOfWorkers,
                                p.tools_used AS ToolsUsed,
                                p.work_description AS WorkDescription,
                                p.reference_permit_no AS ReferencePermitNumber,
                                p.requested_by AS RequestedBy,
                                p.issuer_assigned_to AS IssuerAssignedTo,
                                p.approver_assigned_to AS ApproverAssignedTo,
                                p.reviewer_assigned_to AS ReviewerAssignedTo,
                                CASE 
                                    WHEN p.ptw_status = 3 
                                        THEN COALESCE(u_issuer.display_name, u_approver.display_name, u_reviewer.display_name, CONCAT(u.first_name, ' ', u.last_name))                            
                                    WHEN p.ptw_status = 2 
                                        THEN COALESCE(u_approver.display_name, u_reviewer.display_name, CONCAT(u.first_name, ' ', u.last_name))                            
                                    WHEN p.ptw_status = 1 
                                        THEN COALESCE(u_reviewer.display_name, CONCAT(u.first_name, ' ', u.last_name))                           
                                    WHEN p.ptw_status IN (6, 4) THEN ''                            
                                END AS PendingWith,
                                IFNULL(u_issuer.display_name, 'Unknown User') AS IssuerAssignedToName,
                                IF(p.requested_on IS NOT NULL, IFNULL(CONCAT(u.first_name, ' ', u.last_name), 'Unknown User'), NULL) AS RequestedByName,
                                IF(p.issued_on IS NOT NULL, IFNULL(CONCAT(u1.first_name, ' ', u1.last_name), 'Unknown User'), NULL) AS IssuedByName,
                                IF(p.reviewed_on IS NOT NULL, IFNULL(CONCAT(u2.first_name, ' ', u2.last_name), 'Unknown User'), NULL) AS ReviewedByName,
                                IF(p.approved_on IS NOT NULL, IFNULL(CONCAT(u3.first_name, ' ', u3.last_name), 'Unknown User'), NULL) AS ApprovedByName,
                                p.requested_on AS RequestedOn,
                                p.issued_on AS IssuedOn,
                                p.issued_by AS IssuedBy,
                                p.approved_by AS ApprovedBy,
                                p.status AS Status,
                                p.approved_on AS ApprovedOn,
                                        p.ptw_status AS PermitToWorkStatus,
                                        p.ptw_version AS PtwVersion,
                                p.created_on AS CreatedOn,
                                p.created_by AS CreatedBy,
                                p.modified_on AS ModifiedOn,
                                p.modified_by AS ModifiedBy,
                                p.reviewed_by AS ReviewedBy,
                                p.reviewed_on AS ReviewedOn,
                                pk.permit_to_work_checks AS PermitToWorkChecksString,
                                p.department_id AS DepartmentId,
                                d.name AS DepartmentName,
                                pk.ptw_closure_checks AS StringPtwClosureChecks,
                                (SELECT `lat` FROM permit_to_work_activity WHERE ptw_id = p.id AND ptw_activity_status = @RequestedStatus and status = @Status) AS Latitude,
                                (SELECT `long` FROM permit_to_work_activity WHERE ptw_id = p.id AND ptw_activity_status = @RequestedStatus and status = @Status) AS Longitude,
                                CASE WHEN p.ptw_status = 9 THEN IFNULL(CONCAT(u4.first_name, ' ', u4.last_name), 'Unknown User') ELSE '' END AS ExtRequestedByName,
                                CASE WHEN p.ptw_status = 10 THEN IFNULL(CONCAT(u5.first_name, ' ', u5.last_name), 'Unknown User') ELSE '' END AS ExtIssuedByName,
                                CASE WHEN p.ptw_status = 11 THEN IFNULL(CONCAT(u6.first_name, ' ', u6.last_name), 'Unknown User') ELSE '' END AS ExtReviewedByName,
                                CASE WHEN p.ptw_status = 12 THEN IFNULL(CONCAT(u7.first_name, ' ', u7.last_name), 'Unknown User') ELSE '' END AS ExtApprovedByName,
                                CASE WHEN p.ptw_status = 7 THEN IFNULL(CONCAT(u8.first_name, ' ', u8.last_name), 'Unknown User') ELSE '' END AS CancelledByName,
                                CASE WHEN p.ptw_status = 8 THEN IFNULL(CONCAT(u9.first_name, ' ', u9.last_name), 'Unknown User') ELSE '' END AS ReApprovedByName,
                                CASE WHEN p.ptw_status = 5 THEN IFNULL(CONCAT(u10.first_name, ' ', u10.last_name), 'Unknown User') ELSE '' END AS RejectedByName,
                                CASE WHEN p.ptw_status = 13 THEN IFNULL(CONCAT(u11.first_name, ' ', u11.last_name), 'Unknown User') ELSE '' END AS ExtRejectedByName,
                                CASE WHEN p.ptw_status = 9 THEN p.modified_on ELSE NULL END AS ExtRequestedOn,
                                CASE WHEN p.ptw_status = 10 THEN p.modified_on ELSE NULL END AS ExtIssuedOn,
                                CASE WHEN p.ptw_status = 11 THEN p.modified_on ELSE NULL END AS ExtReviewedOn,
                                CASE WHEN p.ptw_status = 12 THEN p.modified_on ELSE NULL END AS ExtApprovedOn,
                                CASE WHEN p.ptw_status = 7 THEN p.modified_on ELSE NULL END AS CancelledOn,
                                CASE WHEN p.ptw_status = 8 THEN p.modified_on ELSE NULL END AS ReApprovedOn,
                                CASE WHEN p.ptw_status = 5 THEN p.modified_on ELSE NULL END AS RejectedOn,
                                CASE WHEN p.ptw_status = 13 THEN p.modified_on ELSE NULL END AS ExtRejectedOn
                            FROM permit_to_work p
                            LEFT JOIN users u ON p.requested_by = u.id
                            LEFT JOIN users u1 ON p.issued_by = u1.id
                            LEFT JOIN users u2 ON p.reviewed_by = u2.id
                            LEFT JOIN users u3 ON p.approved_by = u3.id
                            LEFT JOIN users u_issuer ON p.issuer_assigned_to = u_issuer.id
                            LEFT JOIN users u_approver ON p.approver_assigned_to = u_approver.id
                            LEFT JOIN users u_reviewer ON p.reviewer_assigned_to = u_reviewer.id
                            LEFT JOIN users u4 ON p.modified_by = u4.id AND p.ptw_status = 9
                            LEFT JOIN users u5 ON p.modified_by = u5.id AND p.ptw_status = 10
                            LEFT JOIN users u6 ON p.modified_by = u6.id AND p.ptw_status = 11
                            LEFT JOIN users u7 ON p.modified_by = u7.id AND p.ptw_status = 12
                            LEFT JOIN users u8 ON p.modified_by = u8.id AND p.ptw_status = 7
                            LEFT JOIN users u9 ON p.modified_by = u9.id AND p.ptw_status = 8
                            LEFT JOIN users u10 ON p.modified_by = u10.id AND p.ptw_status = 5
                            LEFT JOIN users u11 ON p.modified_by = u11.id AND p.ptw_status = 13
                            INNER JOIN permit_to_work_job_types ptwjt_map ON ptwjt_map.permit_to_work_id = p.id AND ptwjt_map.status = @Status
                            INNER JOIN ptw_job_types ptwjt ON ptwjt.id = ptwjt_map.job_type_id AND ptwjt.status = @Status
                                JOIN ptw_companies pc on pc.id = p.company_id AND
                                    pc.status = @Status AND pc.is_active = @Status
                                JOIN incident_locations il on il.id = p.site_id AND
                                    il.status = @Status AND il.is_active = @Status
                                LEFT JOIN departments d ON p.department_id = d.id
                                JOIN ptw_checks AS pk ON pk.permit_to_work_id = p.id
                                WHERE p.organisation_id = @orgId AND p.status = @Status AND pc.status = @Status");

                //Adding the date filter conditions
                if (permitToWorkFilter.FromDate.HasValue &&
                    permitToWorkFilter.ToDate.HasValue)
                {
                    // Applied only when both dates are set; one date alone adds no condition.
                    // BETWEEN includes both ends, and the parameters move ToDate to 23:59:59 of
                    // its day, so a ToDate at midnight still covers that whole day.
                    strBuilder.Append(" AND ptw_start_date BETWEEN @FromDate AND @ToDate ");
                }

                //Adding the job type filter conditions
                if (permitToWorkFilter.JobType != null &&
                    permitToWorkFilter.JobType.Any())
                {
                    // Filters through a subquery on the mapping table instead of the joined ptwjt
                    // rows. A permit with job types 2 and 5 that matches on 2 therefore still
                    // lists both in JobTypeIdsString. Dapper expands @JobType into one parameter
                    // per list item.
                    strBuilder.Append(
                    @" AND p.id IN (
                            SELECT DISTINCT permit_to_work_id 
                            FROM permit_to_work_job_types 
                            WHERE job_type_id IN @JobType AND status = @Status )");
                }

                //Adding the site id filter conditions
                if (permitToWorkFilter.SiteId != null
                    && permitToWorkFilter.SiteId.Any())
                {
                    // Dapper turns IN @SiteId into a parenthesised list with one parameter per id.
                    // A null or empty list adds no site condition at all, so it means every site
                    // rather than none.
                    strBuilder.Append(" AND p.site_id IN @SiteId ");
                }

                //Adding the company id conditions
                if (permitToWorkFilter.CompanyId != null
                    && permitToWorkFilter.CompanyId.Any())
                {
                    // As with sites, a null or empty company list leaves companies unfiltered.
                    strBuilder.Append(" AND p.company_id IN @CompanyId ");
                }
                //Adding the status filter conditions
                if ((permitToWorkFilter.PermitToWorkStatus == null || !permitToWorkFilter.PermitToWorkStatus.Any())
                    && permitToWorkFilter.Live is null && permitToWorkFilter.Pending is null)
                {
                    // With no status list, Live or Pending the default applies: every status
                    // except ValidationRequested. The branch below falls back to it as well when
                    // Live and Pending are false and no status is left.
                    strBuilder.Append($" AND p.ptw_status NOT IN ({(int)WorkPermitStatus.ValidationRequested})");
                }
                else
                {
                    // Reached when a status list is given or when Live or Pending is set, even to
                    // false. Collects the statuses that the Pending and Live flags stand for.
                    var additionalStatuses = new List<WorkPermitStatus>();

                    // Only true adds this group; false and null add nothing. The group includes
                    // ValidationRequested, which the default condition leaves out.
                    if (permitToWorkFilter.Pending == true)
                    {
                        additionalStatuses.AddRange(new List<WorkPermitStatus>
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
                            WorkPermitStatus.PendingClosure,
                        });

                    }
                    // PendingClosure is also in the Pending group, so setting both flags lists it
                    // twice until the HashSet below removes the duplicate.
                    if (permitToWorkFilter.Live == true)
                    {
                        additionalStatuses.AddRange(new List<WorkPermitStatus>
                        {
                            WorkPermitStatus.Reviewed,
                            WorkPermitStatus.ExtReviewed,
                            WorkPermitStatus.ValidationApproved,
                            WorkPermitStatus.ReApproved,
                            WorkPermitStatus.PendingClosure
                        });
                    }

                    // Appends the flag statuses to any caller-given list, or starts a new list
                    // from them. The result is written back into
                    // permitToWorkFilter.PermitToWorkStatus, so the caller's filter object carries
                    // the added statuses after this call returns.
                    if (additionalStatuses.Any())
                    {
                        permitToWorkFilter.PermitToWorkStatus = permitToWorkFilter.PermitToWorkStatus is not null && permitToWorkFilter.PermitToWorkStatus.Any()
                            ? permitToWorkFilter.PermitToWorkStatus.Concat(additionalStatuses).ToList():
                            new(additionalStatuses);
                    }

                    // Converts to ints and drops duplicates. With no list and both flags true, 12
                    // Pending plus 5 Live statuses give 17 entries; because PendingClosure is
                    // shared, at most 16 distinct values remain.
                    HashSet<int> combinedStatusSet = new HashSet<int>(
                    (permitToWorkFilter.PermitToWorkStatus ?? Enumerable.Empty<WorkPermitStatus>()).Select(status => (int)status)
                    );

                    // The integers go into the SQL text itself, joined as for example "3, 5",
                    // rather than being passed through a parameter.
                    string PermitToWorkStatus = string.Join(", ", combinedStatusSet);

                    // The set is empty only when no status list was given and neither flag is
                    // true. The default NOT IN condition then takes the place of an IN () that
                    // MySQL would reject as a syntax error.
                    if (combinedStatusSet.Any())
                        strBuilder.Append(" AND p.ptw_status IN (" + PermitToWorkStatus + ") ");
                    else
                        strBuilder.Append($" AND p.ptw_status NOT IN ({(int)WorkPermitStatus.ValidationRequested})");
                }

                //Search terms condition
                if (!String.IsNullOrWhiteSpace(permitToWorkFilter.SearchTerm))
                {
                    var ptw_uid = string.Empty;
                    var work_start = string.Empty;
                    var site = string.Empty;
                    var job_type = string.Empty;
                    var company = string.Empty;
                    var requested_by = string.Empty;
                    var andSearchFilter = string.Empty;

                    // The search clauses are ORed inside one pair of parentheses, so they form a
                    // single condition joined to the earlier ones by this AND. Without the
                    // parentheses, the ORs would match permits outside the organisation and the
                    // other filters.
                    strBuilder.Append(" and ");
                    ptw_uid = " p.ptw_uid LIKE @SearchTerm";
                    site = "OR il.location_name LIKE @SearchTerm";
                    job_type = "OR ptwjt.job_type LIKE @SearchTerm";
                    company = "OR pc.company_name LIKE @SearchTerm";
                    // Matches against the start date as MySQL renders it: day, abbreviated month
                    // name, four-digit year and 12-hour time with seconds and AM/PM. A term typed
                    // in that display form can therefore match.
                    work_start = "OR date_format(p.ptw_start_date,'%d-%b-%Y %r') LIKE @SearchTerm";
                    requested_by = "OR CONCAT(u.first_name, ' ', u.last_name) LIKE @SearchTerm";
                    var work_location = "OR p.work_location LIKE @SearchTerm";


                    // Job type is tested on the joined rows before grouping, so a permit matches
                    // if any one of its job types does. The order of the OR parts does not change
                    // the result.
                    andSearchFilter = "(" + ptw_uid + " " + job_type + " " + site + " " + company + " " + work_start + " " + requested_by + " " + work_location + ")";
                    strBuilder.Append(andSearchFilter);
                }

                // Must come after every WHERE condition and before ORDER BY and LIMIT. It
                // collapses the job type rows to one row per permit id.
                strBuilder.Append(" group by p.id ");

                //For the sorted order
                if (permitToWorkFilter.SortingColumn != null &&
                    permitToWorkFilter.SortingOrder != null &&
                    permitToWorkFilter.SortingOrder.Count > 0)
                {
                    var column = string.Empty;
                    var order = string.Empty;
                    var tableColumn = string.Empty;
                    var criteria = string.Empty;

                    // Loops over SortingOrder's count and reads SortingColumn at the same index.
                    // Columns and orders are paired by position, so SortingColumn needs at least
                    // as many entries.
                    for (var index = 0; index < permitToWorkFilter.SortingOrder.Count; index++)
                    {
                        column = permitToWorkFilter.SortingColumn[index].ToString();
                        // Any order other than desc, compared trimmed and case-insensitively,
                        // becomes asc, null included. Only the literals asc and desc reach the
                        // SQL.
                        order = string.Equals(Convert.ToString(permitToWorkFilter.SortingOrder[index])?.Trim(), "desc", StringComparison.OrdinalIgnoreCase)
                            ? "desc"
                            : "asc";
                        // ReturnDBColumnName maps the caller's column to the text placed in ORDER
                        // BY, and its result is inserted as is.
                        tableColumn = ReturnDBColumnName(column);
                        criteria = tableColumn + " " + order;
                        // The first pair opens the ORDER BY and later pairs follow after commas;
                        // for example, two pairs give "order by X asc , Y desc".
                        if (index == 0)
                        {
                            strBuilder.Append(" order by " + criteria);
                        }
                        else
                        {
                            strBuilder.Append(" , " + criteria);
                        }
                    }

                }
                else
                {
                    // Without sorting input, the most recently created permits come first.
                    strBuilder.Append(" order by p.created_on desc");
                }

                if (permitToWorkFilter.PageNumber > 0 || permitToWorkFilter.PageLimit > 0)
                {
                    // MySQL reads LIMIT a,b as skip a rows, then return b. PageNumber is therefore
                    // used as a row offset, not a page index: PageNumber 20 with PageLimit 10
                    // returns rows 21 to 30. With PageLimit 0 and PageNumber above 0, no rows come
                    // back, but FOUND_ROWS() still gives the full count.
                    strBuilder.Append(" LIMIT @PageNumber,@PageLimit;");
                    strBuilder.Append(@" SELECT FOUND_ROWS();");
                }

                // The flag records this call's OpenConnection result for CloseConnection in the
                // finally block.
                isOpened = OpenConnection();
                // FromDate is sent as a string in SqlDateTimeFormat, while ToDate stays a
                // DateTime. Status is the integer of RecordStatus.Active and is reused for every
                // status and is_active column. RequestedStatus is the enum name Requested as text,
                // matched against permit_to_work_activity.ptw_activity_status. SearchTerm is
                // wrapped in % for substring LIKE matching, and any % or _ inside the term still
                // acts as a wildcard.
                var queryParameters = new
                {
                    OrgId = permitToWorkFilter?.OrgId,
                    RequestedBy = permitToWorkFilter?.RequestedBy,
                    PageNumber = permitToWorkFilter?.PageNumber,
                    PageLimit = permitToWorkFilter?.PageLimit,
                    Status = (int)RecordStatus.Active,
                    SiteId = permitToWorkFilter?.SiteId,
                    FromDate = permitToWorkFilter?.FromDate?.ToString(SqlDateTimeFormat),
                    ToDate = permitToWorkFilter?.ToDate is not DateTime toDate
                                    ? (DateTime?)null
                                    : toDate.AddHours(23).AddMinutes(59).AddSeconds(59),
                    CompanyId = permitToWorkFilter?.CompanyId,
                    AssignedToId = permitToWorkFilter?.AssignedToId,
                    PermitToWorkStatus = permitToWorkFilter?.PermitToWorkStatus,
                    JobType = permitToWorkFilter?.JobType,
                    RequestedStatus = WorkPermitStatus.Requested.ToString(),
                    SearchTerm = "%" + permitToWorkFilter?.SearchTerm + "%"
                };

                PermitToWorkResult permitToWorkList = new();
                if (permitToWorkFilter.PageNumber > 0 || permitToWorkFilter.PageLimit > 0)
                {
                    // Both statements go in one round trip, and their result sets must be read in
                    // order: permits first, then the count.
                    using var results = await _conn.QueryMultipleAsync(strBuilder.ToString(), queryParameters);
                    permitToWorkList.PermitList = (await results.ReadAsync<PermitToWorkDBO>(buffered: true)).ToList();
                    // Single expects exactly one row, which FOUND_ROWS() returns. RecordCount is
                    // the total across all pages, not the size of this page.
                    int record = results.Read<int>(buffered: true).Single();
                    permitToWorkList.RecordCount = record;

                    foreach (var permit in permitToWorkList.PermitList)
                    {
                        // Latitude and Longitude come from scalar subqueries on the permit's
                        // active activity row with the Requested status. Both are NULL when no
                        // such row exists, and MySQL fails the whole query if either subquery
                        // finds more than one row.
                        permit.RequestedLocation = new LocationDTO { Lat = permit.Latitude, Long = permit.Longitude };
                    }
                }
                else
                {

                    // Without paging only one statement was built, so a plain QueryAsync reads it.
                    permitToWorkList.PermitList = (await _conn.QueryAsync<PermitToWorkDBO>(strBuilder.ToString(), queryParameters)).ToList();
                    // Unpaged results carry RecordCount 0, not the number of rows returned, so
                    // callers must use PermitList.Count for that.
                    permitToWorkList.RecordCount = 0;

                    foreach (var permit in permitToWorkList.PermitList)
                    {
                        permit.RequestedLocation = new LocationDTO { Lat = permit.Latitude, Long = permit.Longitude };
                    }
                }


                return permitToWorkList;
            }
            finally
            {
                // Runs on success and on any exception thrown above, including one thrown while
                // the SQL text was being built.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one row per pin, not per marker: a marker with three pins becomes three rows
        /// sharing its EntityType, EntityId, SiteImageId and CreatedOn.
        /// </summary>
        public void InsertSiteMarkers(List<SiteMarkerDBO> markers)
        {
            bool isOpened = false;
            try
            {
                var query = @"
                       INSERT INTO site_markers (entityType, entityId, site_image_id, x_coord, y_coord, created_on)
                          VALUES (@EntityType, @EntityId, @SiteImageId, @XCoord, @YCoord, @CreatedOn);";

                // EntityType is stored in its string form. A marker whose Pins is null makes
                // Select throw ArgumentNullException before anything is written. An empty markers
                // list, or markers without pins, give an empty parameter list.
                var parameters = markers.SelectMany(
                  marker => marker.Pins.Select(
                  pin => new
                  {
                      EntityType = marker.EntityType.ToString(),
                      marker.EntityId,
                      marker.SiteImageId,
                      XCoord = pin.XCoord,
                      YCoord = pin.YCoord,
                      marker.CreatedOn,
                  })).ToList();

                // Given a list, Dapper's Execute runs the INSERT once per element, so an empty
                // list inserts nothing. The affected-row count it returns is discarded.
                _conn.Execute(query, parameters);

            }
            finally
            {
                // Receives the false it was initialised with, since no OpenConnection call is made
                // in this method.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every site_images id whose site_id matches, as an empty list when none do.
        /// </summary>
        public List<int> GetSiteImageIdsForSite(int siteId)
        {
            bool isOpened = false;
            try
            {
                // No ORDER BY is given, so the ids come back in whatever order MySQL returns them.
                var query = "SELECT id FROM site_images WHERE site_id = @SiteId";

                return _conn.Query<int>(query, new { SiteId = siteId }).ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

    }
}
