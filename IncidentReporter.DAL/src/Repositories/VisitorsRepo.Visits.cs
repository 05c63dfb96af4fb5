/*
 * Reads and writes visit records, the visit types and the organisation's visitor list. Every
 * method opens the connection synchronously, runs its SQL and closes the connection in finally,
 * including the async methods. GetVisitsAsync and GetVisitorsAsync each build one WHERE clause and
 * one parameter object. Both are used twice: for the page query and for the COUNT query, so the
 * total always counts the same rows the page draws from.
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
    /// <summary>
    /// The visits of the Visitors module (visitors_visiting_records), their visit types and the
    /// organisation's visitor list, as VisitorsBLL reads and writes them.
    /// </summary>
    public partial class VisitorsRepo
    {
        /// <summary>
        /// Shared SELECT list for GetVisit and GetVisitsAsync. Each alias must match a
        /// VisitorsVisitingRecordDBO property for Dapper to fill it, so a new column needs an alias
        /// here.
        /// </summary>
        private const string VisitColumns = @"v.id AS Id, v.visit_uid AS VisitUid, v.visitor_name AS VisitorName,
                v.visitor_mobile_number AS VisitorMobileNumber, v.visitor_photo AS VisitorPhoto, v.visit_type AS VisitType,
                v.site_id AS SiteId, v.organisation_id AS OrganisationId, v.person_to_visit_user_id AS PersonToVisitUserId,
                v.visitor_count AS VisitorCount, v.other_visitors_names AS OtherVisitorsNames,
                v.visitor_entry_time AS VisitorEntryTime, v.visitor_expected_exit_time AS VisitorExpectedExitTime,
                v.purpose_of_visit AS PurposeOfVisit, v.is_induction_done AS IsInductionDone,
                v.visit_approved_by AS VisitApprovedBy, v.visit_request_status AS VisitRequestStatus,
                v.created_on AS CreatedOn, v.modified_on AS ModifiedOn, v.created_by AS CreatedBy, v.modified_by AS ModifiedBy,
                v.status AS Status, v.checked_in_by AS CheckedInBy, v.checked_in_at AS CheckedInAt,
                v.checked_out_by AS CheckedOutBy, v.checked_out_at AS CheckedOutAt";

        public async Task<List<VisitorVisitTypeDBO>> GetVisitTypesAsync(int orgId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // Returns the organisation's own active types together with those whose
                // organisation_id is NULL, sorted by name.
                return (await _conn.QueryAsync<VisitorVisitTypeDBO>(@"
                    SELECT id AS Id, name AS Name, organisation_id AS OrganisationId
                      FROM visitor_visit_types
                     WHERE (organisation_id = @OrgId OR organisation_id IS NULL) AND status = @Status
                     ORDER BY name", new { OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        public async Task<int> InsertVisitAsync(VisitorsVisitingRecordDBO visit)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // Dapper binds each @name to the property of the same name on visit. The SELECT
                // LAST_INSERT_ID() runs on the same connection right after the insert, so the
                // method returns the new row's id. Check-in and check-out columns are not listed,
                // so they take the table's defaults.
                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO visitors_visiting_records
                        (visit_uid, visitor_name, visitor_mobile_number, visitor_photo, visit_type, site_id, organisation_id,
                         person_to_visit_user_id, visitor_count, other_visitors_names, visitor_entry_time,
                         visitor_expected_exit_time, purpose_of_visit, is_induction_done, visit_approved_by,
                         visit_request_status, created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@VisitUid, @VisitorName, @VisitorMobileNumber, @VisitorPhoto, @VisitType, @SiteId, @OrganisationId,
                         @PersonToVisitUserId, @VisitorCount, @OtherVisitorsNames, @VisitorEntryTime,
                         @VisitorExpectedExitTime, @PurposeOfVisit, @IsInductionDone, @VisitApprovedBy,
                         @VisitRequestStatus, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();", visit).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        public VisitorsVisitingRecordDBO GetVisit(int orgId, int visitId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // Returns null unless the id exists in this organisation and the visit is active.
                return _conn.QueryFirstOrDefault<VisitorsVisitingRecordDBO>("SELECT " + VisitColumns + @"
                      FROM visitors_visiting_records v
                     WHERE v.id = @VisitId AND v.organisation_id = @OrgId AND v.status = @Status",
                    new { VisitId = visitId, OrgId = orgId, Status = (int)RecordStatus.Active });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        public int UpdateVisitorPhoto(int visitId, string photoPath, int modifiedBy)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // Returns the number of rows changed, which is 0 when no visit has that id.
                return _conn.Execute(@"
                    UPDATE visitors_visiting_records
                       SET visitor_photo = @Photo, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                     WHERE id = @VisitId", new { VisitId = visitId, Photo = photoPath, ModifiedBy = modifiedBy });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Records the visitor's check-in, or the check-out when the visit is checked in already.
        /// </summary>
        public int MarkVisitAttendance(int visitId, int userId, bool checkOut)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // Chooses between the check-out and check-in columns using only the caller's flag;
                // the visit's current state is not read here. Because the fragment is one of two
                // fixed literals, no caller text is put into the SQL.
                string set = checkOut
                    ? "checked_out_by = @UserId, checked_out_at = UTC_TIMESTAMP()"
                    : "checked_in_by = @UserId, checked_in_at = UTC_TIMESTAMP()";
                // One @UserId fills both the check-in or check-out user and modified_by. The
                // return value is the affected row count.
                return _conn.Execute("UPDATE visitors_visiting_records SET " + set + ", modified_by = @UserId, modified_on = UTC_TIMESTAMP() WHERE id = @VisitId",
                    new { VisitId = visitId, UserId = userId });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The organisation's visits the filter selects (entered between its dates, when given), newest first,
        /// a page of them when PageNumber and PageLimit are set, with the count of all that match.
        /// </summary>
        public async Task<Tuple<List<VisitorsVisitingRecordDBO>, int>> GetVisitsAsync(int orgId, VisitFilterDTO filter)
        {
            // Starts with the organisation and active-status conditions. Each optional filter is
            // appended only when it is set, and empty lists are skipped, because Dapper expands IN
            // @List into the list's values.
            var where = new StringBuilder(" WHERE v.organisation_id = @OrgId AND v.status = @Status");
            if (filter.SiteIds != null && filter.SiteIds.Any()) where.Append(" AND v.site_id IN @SiteIds");
            if (filter.VisitTypeIds != null && filter.VisitTypeIds.Any()) where.Append(" AND v.visit_type IN @VisitTypeIds");
            if (filter.VisitingEmployeeIds != null && filter.VisitingEmployeeIds.Any()) where.Append(" AND v.person_to_visit_user_id IN @EmployeeIds");
            if (filter.VisitStatusId.HasValue) where.Append(" AND v.visit_request_status = @VisitStatusId");
            // default(DateTime) stands for an unset FromDate or ToDate, so that bound is left out.
            if (filter.FromDate != default(DateTime)) where.Append(" AND v.visitor_entry_time >= @FromDate");
            if (filter.ToDate != default(DateTime)) where.Append(" AND v.visitor_entry_time < @ToDate");
            // A substring match on the visitor's name, mobile number or visit_uid.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                where.Append(" AND (v.visitor_name LIKE CONCAT('%', @SearchTerm, '%') OR v.visitor_mobile_number LIKE CONCAT('%', @SearchTerm, '%') OR v.visit_uid LIKE CONCAT('%', @SearchTerm, '%'))");
            // A null page number or page size becomes 0, which turns off paging below.
            int page = filter.PageNumber ?? 0, limit = filter.PageLimit ?? 0;
            var parameters = new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                filter.SiteIds,
                filter.VisitTypeIds,
                EmployeeIds = filter.VisitingEmployeeIds,
                filter.VisitStatusId,
                filter.FromDate,
                ToDate = filter.ToDate.Date.AddDays(1),
                filter.SearchTerm,
                Offset = page > 0 ? (page - 1) * limit : 0,
                Limit = limit
            };
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // LIMIT is added only when both page and limit are positive; otherwise every
                // matching row is returned. Ties on created_on are ordered by id so the pages stay
                // stable.
                var visits = (await _conn.QueryAsync<VisitorsVisitingRecordDBO>("SELECT " + VisitColumns + " FROM visitors_visiting_records v" + where
                    + " ORDER BY v.created_on DESC, v.id DESC" + (page > 0 && limit > 0 ? " LIMIT @Offset, @Limit" : string.Empty), parameters).ConfigureAwait(false)).ToList();
                // Uses the same WHERE clause and parameters without LIMIT, so the total counts
                // every match, not only this page.
                int total = await _conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM visitors_visiting_records v" + where, parameters).ConfigureAwait(false);
                return Tuple.Create(visits, total);
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The organisation's visitors (users with a visit in user_organisation_visitors), newest visit first,
        /// a page of them when PageNumber and PageLimit are set, with the count of all that match.
        /// </summary>
        public async Task<Tuple<List<VisitorListItemDTO>, int>> GetVisitorsAsync(int orgId, VisitorsFilterDTO filter)
        {
            // Unlike GetVisitsAsync, there is no status condition by default: with no Status
            // filter, rows of every status are returned.
            var where = new StringBuilder(" WHERE v.organisation_id = @OrgId");
            if (filter.Status.HasValue) where.Append(" AND v.status = @Status");
            if (filter.EntryFromDate.HasValue) where.Append(" AND v.visitor_entry_time >= @EntryFromDate");
            if (filter.EntryToDate.HasValue) where.Append(" AND v.visitor_entry_time < @EntryToDate");
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                where.Append(" AND (u.display_name LIKE CONCAT('%', @SearchTerm, '%') OR u.mobile_number LIKE CONCAT('%', @SearchTerm, '%') OR v.purpose_of_visit LIKE CONCAT('%', @SearchTerm, '%'))");
            var parameters = new
            {
                OrgId = orgId,
                filter.Status,
                filter.EntryFromDate,
                EntryToDate = filter.EntryToDate?.Date.AddDays(1),
                filter.SearchTerm,
                Offset = filter.PageNumber > 0 ? (filter.PageNumber - 1) * filter.PageLimit : 0,
                Limit = filter.PageLimit
            };
            // Shared by the list query and the count query, because the search condition uses u
            // columns. The inner join drops visitor rows that have no user. The left join keeps
            // rows without a host, and PersonToVisitName is then null.
            const string from = @" FROM user_organisation_visitors v
                      JOIN users u ON u.id = v.user_id
                      LEFT JOIN users h ON h.id = v.person_to_visit_user_id";
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                var visitors = (await _conn.QueryAsync<VisitorListItemDTO>(@"SELECT v.id AS Id, v.user_id AS UserId,
                           v.organisation_id AS OrganisationId, v.person_to_visit_user_id AS PersonToVisitUserId,
                           v.purpose_of_visit AS PurposeOfVisit, v.visitor_entry_time AS VisitorEntryTime,
                           v.visitor_expected_exit_time AS VisitorExpectedExitTime, v.visitor_actual_exit_time AS VisitorActualExitTime,
                           v.status AS Status, v.created_on AS CreatedOn, v.modified_on AS ModifiedOn, v.created_by AS CreatedBy,
                           v.modified_by AS ModifiedBy"
                    + ", u.display_name AS DisplayName, u.mobile_number AS MobileNumber, u.country_code AS CountryCode, h.display_name AS PersonToVisitName"
                    + from + where + " ORDER BY v.created_on DESC, v.id DESC" + (filter.PageNumber > 0 && filter.PageLimit > 0 ? " LIMIT @Offset, @Limit" : string.Empty),
                    parameters).ConfigureAwait(false)).ToList();
                // Counts over the same joins and WHERE clause, so the total matches the rows the
                // page is drawn from.
                int total = await _conn.ExecuteScalarAsync<int>("SELECT COUNT(*)" + from + where, parameters).ConfigureAwait(false);
                return Tuple.Create(visitors, total);
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}
