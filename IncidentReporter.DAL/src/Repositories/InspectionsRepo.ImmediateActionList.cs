/*
 * Lists inspections for one organisation, a page at a time, with a projected next due date and
 * overdue day count for each. One method builds a MySQL query with a StringBuilder: first a fixed
 * SELECT with its joins, then optional filter clauses chosen from the app filter, then ordering
 * and paging. Values are bound through one anonymous parameter object that Dapper maps by name
 * onto the @ placeholders. The method opens the repository's shared connection and runs the query
 * on it, and the connection is handed back in a finally block.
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
    public partial class InspectionsRepo : BaseRepo
    {
        /// <summary>
        /// Returns one page of active inspections, newest id first, each mapped onto
        /// InspectionResponseDBO by column alias. Filters that are null or empty add no clause, so
        /// an empty filter returns every active inspection of the organisation, 20 to a page.
        /// </summary>
        public async Task<List<InspectionResponseDBO>> GetImmediateActionInspection(InspectionAppFilterDBO appFilter)
        {
            // Holds the result of OpenConnection so the finally block can pass it to
            // CloseConnection even when the query throws.
            bool isOpened = false;
            try
            {
                StringBuilder q = new StringBuilder();
                // nd computes each inspection's due date by adding a period to created_on based on
                // frequency; a Weekly inspection is due 7 days after creation. Any other frequency
                // gives a NULL due date, which makes NextOverdueDays NULL as well. ni takes the
                // lowest id and the earliest creation time among later active inspections on the
                // same asset. NextOverdueDays measures lateness against that next creation time,
                // or against today when there is none. For example, with a due date 7 days after
                // creation and the next inspection created on day 10, the result is 3. The filter
                // on it.status drops rows whose type is missing or inactive, even though that
                // table is left-joined.
                q.Append(@"SELECT
                                i.id AS Id,
                                i.name AS Name,
                                i.uid AS Uid,
                                i.inspection_type_id AS InspectionTypeId,
                                i.organisation_id AS OrganisationId,
                                org.organisation_name AS OrganisationName,
                                i.company_id AS CompanyId,
                                pc.company_name AS CompanyName,
                                i.site_id AS SiteId,
                                s.location_name AS SiteName,
                                i.frequency AS Frequency,
                                i.asset_id AS AssetId,
                                a.name AS AssetName,
                                a.unique_asset_id AS UniqueAssetId,
                                i.non_telmevo_assets AS NonTelmevoAssets,
                                i.inspection_status_id AS InspectionStatusId,
                                i.save_status AS SaveStatus,
                                ins.name AS InspectionStatus,
                                ins.past_tense_name AS InspectionPastStatusName,
                                ins.position AS Position,
                                it.inspection_type AS InspectionType,
                                i.created_on AS CreatedOn,
                                i.created_by AS CreatedBy,
                                i.modified_on AS ModifiedOn,
                                i.modified_by AS ModifiedBy,
                                i.status AS Status,
                                u.display_name AS RaisedByName,
                                ar.area_name AS AreaName,
                                i.area_id AS AreaId,

                                /* ===== Next Due Date ===== */
                                nd.NextDueDate,
                                ni.NextInspectionId AS NextInspectionId,

                                /* ===== Next Overdue Days ===== */
                                CASE
                                    WHEN ni.NextInspectionCreatedOn IS NOT NULL THEN
                                        CASE
                                            WHEN ni.NextInspectionCreatedOn <= nd.NextDueDate
                                                THEN 0
                                            ELSE DATEDIFF(
                                                ni.NextInspectionCreatedOn,
                                                nd.NextDueDate
                                            )
                                        END
                                    ELSE
                                        CASE
                                            WHEN CURDATE() <= nd.NextDueDate
                                                THEN 0
                                            ELSE DATEDIFF(CURDATE(), nd.NextDueDate)
                                        END
                                END AS NextOverdueDays,
                                (SELECT GROUP_CONCAT(u.display_name ORDER BY u.display_name SEPARATOR ', ')
                                FROM inspection_assignees iaa
                                JOIN users u ON u.id = iaa.assigned_to
                                WHERE iaa.status = @Status AND iaa.inspection_id = i.id) AS AssignedToUsersString,
                                i.department_id as DepartmentId,
                                d.name as DepartmentName,
                                it.is_for_qr_user AS IsForQrUser
                            FROM inspections i
                            /* ===== Compute NextDueDate ONCE ===== */
                            JOIN (
                                SELECT
                                    id,
                                    CASE
                                        WHEN frequency = 'Daily'
                                            THEN DATE_ADD(created_on, INTERVAL 1 DAY)
                                        WHEN frequency = 'Weekly'
                                            THEN DATE_ADD(created_on, INTERVAL 7 DAY)
                                        WHEN frequency = 'Monthly'
                                            THEN DATE_ADD(created_on, INTERVAL 1 MONTH)
                                        WHEN frequency = 'Quarterly'
                                            THEN DATE_ADD(created_on, INTERVAL 3 MONTH)
                                        WHEN frequency = 'HalfYearly'
                                            THEN DATE_ADD(created_on, INTERVAL 6 MONTH)
                                        WHEN frequency = 'Yearly'
                                            THEN DATE_ADD(created_on, INTERVAL 1 YEAR)
                                        ELSE NULL
                                    END AS NextDueDate
                                FROM inspections
                            ) nd ON nd.id = i.id

                            /* ===== Immediate next inspection for same asset ===== */
                            LEFT JOIN (
                                SELECT
                                    i1.id,
                                    MIN(i2.id) AS NextInspectionId,
                                    MIN(i2.created_on) AS NextInspectionCreatedOn
                                FROM inspections i1
                                LEFT JOIN inspections i2
                                    ON i2.asset_id = i1.asset_id
                                    AND i2.created_on > i1.created_on
                                    AND i2.status = @Status
                                WHERE i1.status = @Status
                                GROUP BY i1.id
                            ) ni ON ni.id = i.id

                            LEFT JOIN organisations org ON i.organisation_id = org.id
                            LEFT JOIN ptw_companies pc ON i.company_id = pc.id
                            LEFT JOIN incident_locations s ON i.site_id = s.id AND
                                s.is_active = @Status AND s.status = @Status
                            LEFT JOIN users u ON i.created_by = u.id
                            LEFT JOIN inspection_types it ON i.inspection_type_id = it.id
                            LEFT JOIN inspection_statuses ins ON i.inspection_status_id = ins.id
                            LEFT JOIN assets a ON i.asset_id = a.id
                            LEFT JOIN departments d on i.department_id = d.id
                            LEFT JOIN areas AS ar ON ar.id = i.area_id AND ar.status = @Status
                            WHERE i.status = @Status AND it.status = @Status
                            AND i.organisation_id = @OrganisationId ");

                // When the user may not see everything, the result is limited to inspections that
                // have an active signature row for the current user. The row must still carry the
                // SignatureStatus value, bound below to UserResponse.No.
                if (appFilter.Filters.SeeAllInspections == 0)
                {
                    q.Append(@"AND EXISTS (
                                        SELECT 1
                                        FROM inspection_signature_departments sd
                                        WHERE sd.inspection_id = i.id
                                            AND sd.status = @Status
                                            AND sd.is_signed = @SignatureStatus
                                            AND sd.assigned_to_user_id = @CurrentUserId
                    ");

                    // The department restriction goes inside the EXISTS subquery, so it tests the
                    // signature row's department. A row with no department always passes.
                    if (appFilter.DepartmentIds != null && appFilter.DepartmentIds.Any())
                    {
                        q.Append(@" AND (sd.department_id IS NULL OR sd.department_id IN @DepartmentIds)");
                    }
                    // Closes the EXISTS subquery opened above. The department clause has to be
                    // appended before this line so that it stays inside the subquery.
                    q.Append(@")");
                }

                // Dapper expands each IN parameter bound to a list into one placeholder per item.
                // Every list filter is therefore guarded so an empty list adds no clause at all.
                if (appFilter.Filters.SiteId != null && appFilter.Filters.SiteId.Any())
                {
                    q.Append(" AND i.site_id IN @SiteId");
                }
                if (appFilter.Filters.CompanyId != null && appFilter.Filters.CompanyId.Any())
                {
                    q.Append(" AND i.company_id IN @CompanyId");
                }
                if (appFilter.Filters.InspectionTypeId != null && appFilter.Filters.InspectionTypeId.Any())
                {
                    q.Append(" AND i.inspection_type_id IN @InspectionTypeId");
                }
                if (appFilter.Filters.InspectionStatusId != null && appFilter.Filters.InspectionStatusId.Any())
                {
                    q.Append(" AND i.inspection_status_id IN @InspectionStatusId");
                }
                if (appFilter.Filters.DepartmentId != null && appFilter.Filters.DepartmentId.Any())
                {
                    q.Append(" AND i.department_id IN @DepartmentId");
                }
                // Both date bounds apply to created_on. The values bound below may first be
                // shifted into UTC by the caller's time zone.
                if (appFilter.Filters.FromDate != null
                    )
                {
                    q.Append(" AND i.created_on >= @FromDate");
                }
                // The bound ToDate is moved to the last tick of its day, so the whole end day is
                // included.
                if (appFilter.Filters.ToDate != null)
                {
                    q.Append(" AND i.created_on <= @ToDate");
                }
                // Only a SaveStatus that has a value adds this clause, and it binds as its string
                // form.
                if (appFilter.Filters.SaveStatus.HasValue)
                {
                    q.Append(" AND i.save_status = @SaveStatus");
                }
                // Keeps inspections where at least one of the given users is an active assignee.
                // AssignedToUsersString in the SELECT still lists all active assignees.
                if (appFilter.Filters.AssignedTo != null && appFilter.Filters.AssignedTo.Any())
                {
                    q.Append(@" AND EXISTS (
                       SELECT 1 FROM inspection_assignees ia
                       WHERE ia.inspection_id = i.id
                       AND ia.status = @Status
                       AND ia.assigned_to IN @AssignedTo
                   )");
                }
                // local pagin
                int pageNumber = appFilter.Filters.PageNumber > 0 ? appFilter.Filters.PageNumber : 1;
                // A page number or limit of zero or less falls back to page 1 or 20 rows.
                var pageLimit = appFilter.Filters.PageLimit > 0 ? appFilter.Filters.PageLimit : 20;
                // Rows to skip before the page starts; page 3 with a limit of 20 gives (3 - 1) *
                // 20 = 40.
                int offset = (pageNumber - 1) * pageLimit;

                // Appended after every filter because ORDER BY and LIMIT must end the statement.
                // Ordering by id keeps the pages stable from one request to the next.
                q.Append(@"
                    ORDER BY i.id DESC
                    LIMIT @PageLimit OFFSET @Offset
                ");
                // Status binds RecordStatus.Active as an int for every status check in the query.
                // When a time zone is given, FromDate is taken as local time in that zone and
                // converted to UTC. ToDate is first moved to the end of its day, so 10:30 on some
                // day becomes 23:59:59.9999999 that day, and is then converted the same way.
                // Without a time zone both bounds are bound unchanged apart from that end-of-day
                // step.
                var param = new
                {
                    OrganisationId = appFilter.OrgId,
                    Status = (int)RecordStatus.Active,
                    RoleIds = appFilter.RoleIds,
                    DepartmentIds = appFilter.DepartmentIds,
                    SignatureStatus = (int)UserResponse.No,
                    SiteId = appFilter.Filters.SiteId,
                    CompanyId = appFilter.Filters.CompanyId,
                    AssignedTo = appFilter.Filters.AssignedTo,
                    InspectionTypeId = appFilter.Filters.InspectionTypeId,
                    InspectionStatusId = appFilter.Filters.InspectionStatusId,
                    DepartmentId = appFilter.Filters.DepartmentId,
                    FromDate = appFilter.Filters.FromDate == null
                        ? (DateTime?)null
                        : (appFilter.TimeZone == null
                            ? appFilter.Filters.FromDate.Value
                            : TimeZoneInfo.ConvertTimeToUtc(
                                appFilter.Filters.FromDate.Value,
                                appFilter.TimeZone)),
                    ToDate = appFilter.Filters.ToDate == null
                        ? (DateTime?)null
                        : (appFilter.TimeZone == null
                            ? appFilter.Filters.ToDate.Value.Date.AddDays(1).AddTicks(-1)
                            : TimeZoneInfo.ConvertTimeToUtc(
                                appFilter.Filters.ToDate.Value.Date.AddDays(1).AddTicks(-1),
                                appFilter.TimeZone)),
                    SaveStatus = appFilter.Filters.SaveStatus.ToString(),
                    CurrentUserId = appFilter.CurrentUserId,
                    PageLimit = pageLimit,
                    Offset = offset
                };

                // The query runs on the shared _conn field, so the connection has to be opened
                // first.
                isOpened = OpenConnection();
                // Dapper matches each column alias to the DBO property of the same name; the
                // result is copied into a List.
                return (await _conn.QueryAsync<InspectionResponseDBO>(q.ToString(), param)).ToList();
            }
            finally
            {
                // Runs on success and on failure and passes on whether this call opened the
                // connection.
                CloseConnection(isOpened);
            }
        }
    }
}
