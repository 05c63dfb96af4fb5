/*
 * Reads and writes safety committee meeting rows and their checks rows in MySQL through Dapper,
 * keyed by organisation and record id. Methods open the inherited _conn with OpenConnection and
 * hand the flag it returns to CloseConnection in a finally block. Write methods given a
 * transaction skip both steps and leave the connection to the caller. Deletion is a status change
 * to RecordStatus.Inactive, and most reads match only RecordStatus.Active rows. The list method
 * builds its SQL in steps: a whitelisted sort, WHERE clauses only for filters that hold values,
 * parameters under matching names, and optional paging with a second statement that returns the
 * total count.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.SafetyCommitteeMeeting;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class SafetyCommitteeMeetingRepo : BaseRepo
    {
        /// <summary>
        /// Maps a trimmed, lower-cased sort key from the caller to the SQL column it orders by.
        /// GetSortColumn normalises its input before the lookup, so the keys must stay lower case.
        /// Several keys alias one column; for example "site" and "sitename" both sort by
        /// il.location_name. Only values from this map or DefaultSortColumn ever reach the ORDER BY
        /// text.
        /// </summary>
        private static readonly Dictionary<string, string> SortColumnMap =
            new Dictionary<string, string>
            {
                { "uid", "safetyCommitteeMeeting.uid" },
                { "id", "safetyCommitteeMeeting.id" },
                { "site", "il.location_name" },
                { "sitename", "il.location_name" },
                { "category", "cc.name" },
                { "categoryname", "cc.name" },
                { "department", "safetyCommitteeMeeting.id" },
                { "departmentname", "safetyCommitteeMeeting.id" },
                { "requestedby", "u.display_name" },
                { "initiatedby", "u.display_name" },
                { "status", "safetyCommitteeMeeting.safety_committee_meeting_state" },
                { "createdon", "safetyCommitteeMeeting.created_on" },
                { "modifiedon", "safetyCommitteeMeeting.modified_on" }
            };

        /// <summary>
        /// Loads one meeting with its site name, category name and creator display name. The LEFT
        /// JOINs keep the meeting even when the site, category or user row is missing, and leave
        /// those names null. Organisation, id and status must all match, so a meeting of another
        /// organisation or a soft-deleted one yields no row.
        /// </summary>
        private const string DetailQuery = @"
           SELECT
               safetyCommitteeMeeting.id AS Id,
               safetyCommitteeMeeting.uid AS Uid,
               safetyCommitteeMeeting.organisation_id AS OrganisationId,
               safetyCommitteeMeeting.site_id AS SiteId,
               il.location_name AS SiteName,
               safetyCommitteeMeeting.category_id AS CategoryId,
               cc.name AS CategoryName,
               safetyCommitteeMeeting.created_by AS InitiatedBy,
               u.display_name AS InitiatedByName,
               safetyCommitteeMeeting.safety_committee_meeting_state 
                   AS SafetyCommitteeMeetingStatusName,
               safetyCommitteeMeeting.safety_committee_meeting_state_type_id 
                   AS SafetyCommitteeMeetingStatusId,
               safetyCommitteeMeeting.created_on AS CreatedOn,
               safetyCommitteeMeeting.modified_on AS ModifiedOn,
               safetyCommitteeMeeting.created_by AS CreatedBy,
               safetyCommitteeMeeting.modified_by AS ModifiedBy,
               safetyCommitteeMeeting.status AS Status
           FROM safety_committee_meeting safetyCommitteeMeeting
           LEFT JOIN incident_locations il ON il.id = safetyCommitteeMeeting.site_id
           LEFT JOIN category_configurations cc
                ON cc.id = safetyCommitteeMeeting.category_id
           LEFT JOIN users u ON u.id = safetyCommitteeMeeting.created_by
           WHERE safetyCommitteeMeeting.organisation_id = @OrgId
             AND safetyCommitteeMeeting.id = @SafetyCommitteeMeetingId
             AND safetyCommitteeMeeting.status = @Status
           LIMIT 1;";

        /// <summary>
        /// Reads the checks JSON from the meeting's active checks row with the highest id, so when
        /// more than one active row exists the newest insert wins.
        /// </summary>
        private const string LatestChecksQuery = @"
            SELECT checks
            FROM safety_committee_meeting_checks
            WHERE safety_committee_meeting_id = @SafetyCommitteeMeetingId
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        /// <summary>
        /// Chooses the same row as LatestChecksQuery but returns the action_checks column. It is a
        /// separate constant so GetLatestChecksValueAsync picks a whole query text instead of
        /// splicing a column name into SQL.
        /// </summary>
        private const string LatestActionChecksQuery = @"
            SELECT action_checks
            FROM safety_committee_meeting_checks
            WHERE safety_committee_meeting_id = @SafetyCommitteeMeetingId
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        /// <summary>
        /// Fallback ORDER BY column, used when the requested sort key is missing or not in
        /// SortColumnMap.
        /// </summary>
        private const string DefaultSortColumn = "safetyCommitteeMeeting.id";

        /// <summary>
        /// Passes the connection string to BaseRepo, whose _conn every method here uses.
        /// </summary>
        public SafetyCommitteeMeetingRepo(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Takes a connection the caller already has, so work from several repositories can run on
        /// one connection, for example under one IDbTransaction passed to the write methods.
        /// </summary>
        public SafetyCommitteeMeetingRepo(MySqlConnection conn)
            : base(conn)
        {
        }

        public async Task<bool> IsValidSafetyCommitteeMeetingCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // A non-positive id is rejected before any connection is opened, so callers get false
            // without a database round trip.
            if (categoryId <= 0)
            {
                return false;
            }

            // Starts false so the finally block has a defined value even if OpenConnection throws;
            // CloseConnection receives whatever OpenConnection reported.
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Counts active categories of the given organisation and module that have this id.
                // Any count above zero means valid, so duplicate rows would still give true.
                return await _conn.ExecuteScalarAsync<int>(
                    @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;",
                    new
                    {
                        OrgId = orgId,
                        CategoryId = categoryId,
                        Status = RecordStatus.Active,
                        ModuleId = moduleId
                    }).ConfigureAwait(false) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<string> GetSafetyCommitteeMeetingCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Returns null when no active category of this organisation and module has the id,
                // because QueryFirstOrDefaultAsync yields the default for string.
                return await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;",
                    new
                    {
                        CategoryId = categoryId,
                        OrganisationId = orgId,
                        Status = RecordStatus.Active,
                        ModuleId = moduleId
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<string>> GetExistingSafetyCommitteeMeetingUidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // No status filter is applied, so the list includes uids of soft-deleted meetings
                // as well as active ones.
                var result = await _conn.QueryAsync<string>(
                    @"
                    SELECT uid
                    FROM safety_committee_meeting
                    WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId }
                ).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<int> InsertSafetyCommitteeMeetingAsync(
            SafetyCommitteeMeetingDbo safetyCommitteeMeeting,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // With a transaction, the caller owns the connection's lifetime, so it is neither
                // opened here nor closed in finally. The transaction must belong to _conn, because
                // the command runs on that connection.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteScalarAsync<int>(
                    @"
                    INSERT INTO safety_committee_meeting
                        (uid, organisation_id, site_id, category_id,
                         safety_committee_meeting_state,
                         safety_committee_meeting_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @SafetyCommitteeMeetingState,
                         @SafetyCommitteeMeetingStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();",
                    safetyCommitteeMeeting,
                    tx).ConfigureAwait(false);
            }
            finally
            {
                // Mirrors the open step: the connection is closed only when this method did the
                // opening.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> UpdateSafetyCommitteeMeetingAsync(
            SafetyCommitteeMeetingDbo safetyCommitteeMeeting,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Changes only the site, category, state and modified fields; uid, organisation,
                // creation fields and status stay as inserted. The WHERE requires an active row in
                // the same organisation, so the returned count is 0 for a missing, foreign or
                // soft-deleted meeting.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE safety_committee_meeting
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        safety_committee_meeting_state = @SafetyCommitteeMeetingState,
                        safety_committee_meeting_state_type_id = @SafetyCommitteeMeetingStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;",
                    safetyCommitteeMeeting,
                    tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> InsertSafetyCommitteeMeetingChecksAsync(
            SafetyCommitteeMeetingChecksDbo safetyCommitteeMeetingChecks,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Returns the number of rows inserted, which is 1 on success, not the new id. The
                // checks row is linked to its meeting through SafetyCommitteeMeetingId in the Dbo.
                return await _conn.ExecuteAsync(
                @"
                INSERT INTO safety_committee_meeting_checks
                 (safety_committee_meeting_id, organisation_id, checks, action_checks,
                 list_page_checks, created_on, modified_on, created_by, modified_by,
                 status, transition_history)
                VALUES
                 (@SafetyCommitteeMeetingId, @OrganisationId, @Checks, @ActionChecks,
                 @ListPageChecks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy,
                 @Status, @TransitionHistory);", safetyCommitteeMeetingChecks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> SoftDeleteSafetyCommitteeMeetingChecksBySafetyCommitteeMeetingIdAsync(
            int safetyCommitteeMeetingId,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Marks every active checks row of the meeting inactive in one statement and
                // returns how many changed. Rows that are already inactive keep their earlier
                // modified fields. DateTime.UtcNow is taken when the parameter object is built.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE safety_committee_meeting_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE safety_committee_meeting_id = @SafetyCommitteeMeetingId
                      AND status = @ActiveStatus;",
                    new
                    {
                        SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> UpdateSafetyCommitteeMeetingChecksAsync(
            SafetyCommitteeMeetingChecksDbo checksDbo,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Overwrites the three JSON columns on every active checks row for this meeting
                // and organisation, then returns the count. A result of 0 means no active checks
                // row matched.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE safety_committee_meeting_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE safety_committee_meeting_id = @SafetyCommitteeMeetingId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;",
                    new
                    {
                        checksDbo.Checks,
                        checksDbo.ActionChecks,
                        checksDbo.ListPageChecks,
                        checksDbo.ModifiedOn,
                        checksDbo.ModifiedBy,
                        checksDbo.SafetyCommitteeMeetingId,
                        checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        checksDbo.TransitionHistory
                    },
                    tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<SafetyCommitteeMeetingDbo> GetSafetyCommitteeMeetingByIdRecordAsync(
            int orgId,
            int safetyCommitteeMeetingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Returns the stored columns with no joins, or null when the meeting is absent,
                // belongs to another organisation or is inactive.
                return await _conn.QueryFirstOrDefaultAsync<SafetyCommitteeMeetingDbo>(
                    @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        safety_committee_meeting_state AS SafetyCommitteeMeetingState,
                        safety_committee_meeting_state_type_id AS SafetyCommitteeMeetingStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM safety_committee_meeting
                    WHERE organisation_id = @OrgId
                      AND id = @SafetyCommitteeMeetingId
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<SafetyCommitteeMeetingResponseDto> GetSafetyCommitteeMeetingDetailsByIdAsync(
            int orgId,
            int safetyCommitteeMeetingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Runs DetailQuery with Active status; the single row maps onto the response DTO
                // by column alias.
                var dto = await _conn.QueryFirstOrDefaultAsync<SafetyCommitteeMeetingResponseDto>(
                    DetailQuery,
                    new
                    {
                        OrgId = orgId,
                        SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Null here means no active meeting of this organisation has the id, and the
                // method returns before the checks queries run.
                if (dto == null)
                {
                    return null;
                }

                // The two checks lookups run one after another on the connection opened above,
                // each awaited before the next starts. Each one reads the active checks row with
                // the highest id.
                dto.Checks = await GetLatestChecksValueAsync("checks", safetyCommitteeMeetingId).ConfigureAwait(false);
                dto.ActionChecks = await GetLatestChecksValueAsync("action_checks", safetyCommitteeMeetingId).ConfigureAwait(false);

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(
            int orgId,
            List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Dapper expands IN @CategoryIds into one parameter per list element, and an empty
                // list matches no rows. Only active meetings of the organisation are returned.
                var recordIds = await _conn.QueryAsync<int>(
                    @"
                    SELECT id
                    FROM safety_committee_meeting
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                return recordIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromSafetyCommitteeMeetingByIdAsync(
            int orgId,
            int safetyCommitteeMeetingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Only category_id is selected and mapped to CategoryTypeId, so other dimension
                // properties keep their defaults. The whole result is null when no active meeting
                // matches.
                var result = await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    @"
                    SELECT
                        safetyCommitteeMeeting.category_id AS CategoryTypeId
                    FROM safety_committee_meeting safetyCommitteeMeeting
                    WHERE safetyCommitteeMeeting.organisation_id = @OrgId
                      AND safetyCommitteeMeeting.id = @SafetyCommitteeMeetingId
                      AND safetyCommitteeMeeting.status = @Status",
                    new
                    {
                        OrgId = orgId,
                        SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<SafetyCommitteeMeetingListResponseDto> GetAllSafetyCommitteeMeetingAsync(
            int orgId,
            SafetyCommitteeMeetingFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter becomes an empty one, which means no paging, the default sort and
                // no extra WHERE clauses.
                filter = filter ?? new SafetyCommitteeMeetingFilterParamDto();

                // The module id is looked up by module name and bound as SourceModuleId for the
                // association EXISTS subqueries. This call is made before the OpenConnection
                // below.
                int safetyCommitteeMeetingModuleId = new TaltetorRepo(_conn)
                    .GetMimetoModuleIdByModuleName("Safety Committee Meeting");

                // Paging decides both the SQL shape and how the total is read: with paging the
                // query returns two result sets, without it only one.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                // The SQL text and the parameters are built from the same filter with the same
                // presence tests, so every placeholder the text contains has a bound value.
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<SafetyCommitteeMeetingResponseDto> rows;
                int totalRecords;

                DynamicParameters parameters = BuildGetAllParameters(
                    orgId,
                    safetyCommitteeMeetingModuleId,
                    filter);

                if (hasPaging)
                {
                    // QueryMultipleAsync reads the results in order: first the page of rows, then
                    // the single FOUND_ROWS count.
                    using (var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        rows = (await result.ReadAsync<SafetyCommitteeMeetingResponseDto>().ConfigureAwait(false)).ToList();
                        // FOUND_ROWS is cast to SIGNED, read as long, then narrowed to int, and an
                        // empty count set gives 0 through FirstOrDefault. Example: with 45
                        // matching meetings, page 3 and limit 20, rows holds 5 entries while
                        // totalRecords is 45.
                        totalRecords = Convert.ToInt32(
                            (await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    var queryData = await _conn.QueryAsync<SafetyCommitteeMeetingResponseDto>(
                        query,
                        parameters
                    ).ConfigureAwait(false);

                    rows = queryData.ToList();
                    // Without paging every matching row is returned, so the total is simply the
                    // row count.
                    totalRecords = rows.Count;
                }

                // Rows and total are returned together; with paging TotalRecords can exceed the
                // number of rows in the list.
                return new SafetyCommitteeMeetingListResponseDto
                {
                    SafetyCommitteeMeetingList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Chooses a whole fixed query by column name rather than placing the name in SQL. Because
        /// this method is not async, an unknown name throws ArgumentOutOfRangeException at the call
        /// itself instead of through the returned task.
        /// </summary>
        private Task<object> GetLatestChecksValueAsync(string columnName, int safetyCommitteeMeetingId)
        {
            string query;
            switch (columnName)
            {
                case "checks":
                    query = LatestChecksQuery;
                    break;
                case "action_checks":
                    query = LatestActionChecksQuery;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(columnName));
            }

            return ReadLatestChecksValueAsync(query, safetyCommitteeMeetingId);
        }

        private async Task<object> ReadLatestChecksValueAsync(
            string query,
            int safetyCommitteeMeetingId)
        {
            // Runs on _conn as the caller opened it, and does no opening or closing of its own.
            string json = await _conn.QueryFirstOrDefaultAsync<string>(
                query,
                new
                {
                    SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                    Status = RecordStatus.Active
                }
            ).ConfigureAwait(false);

            // No active checks row, or an empty or blank value, gives null rather than an empty
            // token.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // Valid JSON becomes a JToken, such as an object or array. Text that fails to parse is
            // returned as the original string, so callers may receive a JToken, a string or null.
            try
            {
                return JToken.Parse(json);
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// The pending-with-me filter applies only when the flag is set and at least one id is
        /// given. With the flag set and an empty list, no filtering happens and all matching
        /// meetings are returned. The SQL builder and the parameter builder both use this test,
        /// which keeps the clause and its parameter in step.
        /// </summary>
        private static bool HasPendingWithMe(SafetyCommitteeMeetingFilterParamDto filter)
        {
            return filter.ShowPendingWithMe &&
                   filter.PendingWithMeIds != null &&
                   filter.PendingWithMeIds.Any();
        }

        /// <summary>
        /// Paging needs both a page number and a positive page limit. A limit of 0 or below, or a
        /// missing value, returns everything unpaged.
        /// </summary>
        private static bool HasPaging(SafetyCommitteeMeetingFilterParamDto filter)
        {
            return filter.PageNumber.HasValue &&
                   filter.PageLimit.HasValue &&
                   filter.PageLimit.Value > 0;
        }

        private static string GetSortColumn(SafetyCommitteeMeetingFilterParamDto filter)
        {
            // Only the first sort column is used. Example: [" SiteName "] trims and lower-cases to
            // "sitename", which maps to il.location_name. A null list, an empty string or an
            // unknown key such as "foo" falls back to DefaultSortColumn.
            string requestedSortColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;
            string normalizedSortColumn = requestedSortColumn.Trim().ToLowerInvariant();

            if (!SortColumnMap.TryGetValue(normalizedSortColumn, out var mappedSortColumn))
            {
                return DefaultSortColumn;
            }

            return mappedSortColumn;
        }

        private static string GetSortOrder(SafetyCommitteeMeetingFilterParamDto filter)
        {
            // Only the first entry counts: "asc" in any letter case gives ASC, and anything else,
            // including a null or empty list, gives DESC.
            return filter.SortingOrder != null &&
                   filter.SortingOrder.Any() &&
                   string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        private static string BuildGetAllQuery(
            SafetyCommitteeMeetingFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL keep the row count from before LIMIT, which the
            // trailing SELECT FOUND_ROWS() then reads back.
            query.Append(hasPaging
                ? "SELECT SQL_CALC_FOUND_ROWS "
                : "SELECT ");

            // The checks join keeps only active checks rows and is a LEFT JOIN, so a meeting with
            // no active checks row still appears with null ActionChecks and ListPageChecks. One
            // Status parameter serves the meetings and the checks alike.
            query.Append(@"
                safetyCommitteeMeeting.id AS Id,
                safetyCommitteeMeeting.uid AS Uid,
                safetyCommitteeMeeting.organisation_id AS OrganisationId,
                safetyCommitteeMeeting.site_id AS SiteId,
                il.location_name AS SiteName,
                safetyCommitteeMeeting.category_id AS CategoryId,
                cc.name AS CategoryName,
                safetyCommitteeMeeting.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                safetyCommitteeMeeting.safety_committee_meeting_state 
                    AS SafetyCommitteeMeetingStatusName,
                safetyCommitteeMeeting.safety_committee_meeting_state_type_id 
                    AS SafetyCommitteeMeetingStatusId,
                safetyCommitteeMeeting.created_on AS CreatedOn,
                safetyCommitteeMeeting.modified_on AS ModifiedOn,
                safetyCommitteeMeeting.created_by AS CreatedBy,
                safetyCommitteeMeeting.modified_by AS ModifiedBy,
                safetyCommitteeMeeting.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM safety_committee_meeting safetyCommitteeMeeting
            LEFT JOIN incident_locations il ON il.id = safetyCommitteeMeeting.site_id
            LEFT JOIN category_configurations cc ON cc.id = safetyCommitteeMeeting.category_id
            LEFT JOIN users u ON u.id = safetyCommitteeMeeting.created_by
            LEFT JOIN safety_committee_meeting_checks bmc
                ON bmc.safety_committee_meeting_id = safetyCommitteeMeeting.id
                AND bmc.status = @Status
            WHERE safetyCommitteeMeeting.organisation_id = @OrgId
              AND safetyCommitteeMeeting.status = @Status");

            // Filters are appended after the fixed WHERE, so each one begins with AND.
            AppendGetAllFilters(query, filter);

            // sortColumn and sortOrder are interpolated because ORDER BY cannot take bound
            // parameters. GetSortColumn and GetSortOrder limit them to map values,
            // DefaultSortColumn, ASC or DESC.
            query.Append($" ORDER BY {sortColumn} {sortOrder}");

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset a and count b, and the PageNumber parameter
                // carries the offset from GetPageOffset, not the page number. The semicolon ends
                // the first statement so FOUND_ROWS runs as a second result set.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(
            StringBuilder query,
            SafetyCommitteeMeetingFilterParamDto filter)
        {
            // Each list filter adds its IN clause only when the list has elements.
            // BuildGetAllParameters always adds the matching parameters with empty-list fallbacks,
            // so leaving a clause out needs no change there.
            AppendInFilter(
                query,
                filter.SiteIds,
                " AND safetyCommitteeMeeting.site_id IN @SiteIds");

            AppendInFilter(
                query,
                filter.InitiatedBy,
                " AND safetyCommitteeMeeting.created_by IN @InitiatedBy");

            // The filter property SafetyCommitteeMeetingStatusId is bound under the plural name
            // SafetyCommitteeMeetingStatusIds, and this clause and BuildGetAllParameters must keep
            // that same name.
            AppendInFilter(
                query,
                filter.SafetyCommitteeMeetingStatusId,
                " AND safetyCommitteeMeeting.safety_committee_meeting_state_type_id IN @SafetyCommitteeMeetingStatusIds");

            AppendInFilter(
                query,
                filter.CategoryIds,
                " AND safetyCommitteeMeeting.category_id IN @CategoryIds");

            // DATE() on both sides compares whole days, so both bounds are inclusive and the time
            // of day is ignored. A FromDate carrying a time still includes that whole day, and a
            // ToDate includes every record from its day.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(safetyCommitteeMeeting.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(safetyCommitteeMeeting.created_on) <= DATE(@ToDate)");
            }

            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // One term is matched against the uid, site, category, creator name, state text
                // and both timestamps formatted as day-abbreviated month-year text, so a term such
                // as "-Mar-" hits records created or modified in March. The wildcards come from
                // BuildGetAllParameters, so matches can fall anywhere in the text.
                query.Append(@"
                    AND (
                        safetyCommitteeMeeting.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR safetyCommitteeMeeting.safety_committee_meeting_state LIKE @SearchTerm
                        OR DATE_FORMAT(safetyCommitteeMeeting.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(safetyCommitteeMeeting.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }

            if (HasPendingWithMe(filter))
            {
                // Restricts the list to the ids the caller supplied in PendingWithMeIds.
                query.Append(" AND safetyCommitteeMeeting.id IN @PendingWithMeIds");
            }

            // Association filters come last, and each one adds its own EXISTS clause, so a meeting
            // must satisfy every non-empty association filter.
            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        private static void AppendInFilter(
            StringBuilder query,
            List<int> values,
            string clause)
        {
            // A null or empty list adds nothing.
            if (values != null && values.Any())
            {
                query.Append(clause);
            }
        }

        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // The loop index, not a running count, suffixes the parameter names, and
            // AddAssociationParameters skips the same entries. Example: for filters [ {ids empty},
            // {module 7, ids [3, 4]} ], only TargetModuleId_1 and TargetRecordIds_1 appear in both
            // the SQL and the parameters.
            for (int i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];

                if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                {
                    continue;
                }

                // A meeting passes when an active link exists from it, under this repository's
                // source module, to one of the target records in the target module, through an
                // active association config marked primary.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = safetyCommitteeMeeting.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{i}
                          AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
            }
        }

        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            SafetyCommitteeMeetingFilterParamDto filter)
        {
            // PageNumber and PageLimit are read raw, and the offset is computed only when paging
            // applies, so .Value is never taken on a missing number.
            int? rawOffset = filter.PageNumber;
            int? rawLimit = filter.PageLimit;

            int? pageOffset = HasPaging(filter)
                ? GetPageOffset(rawOffset.Value, rawLimit.Value)
                : (int?)null;

            var parameters = new DynamicParameters();

            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Empty-list fallbacks keep each list parameter defined even when its IN clause is
            // left out of the SQL.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("SafetyCommitteeMeetingStatusIds",
                filter.SafetyCommitteeMeetingStatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The term is trimmed and wrapped in wildcards for LIKE, so a search for " fire "
            // becomes "%fire%". A null term gives "%%", which is only bound, because the search
            // clause is added only for non-blank terms.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            // The raw limit is bound as the LIMIT count; without paging the SQL does not use it.
            parameters.Add("PageLimit", rawLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            // Adds the per-index association parameters using the same skip rule as the SQL
            // builder.
            AddAssociationParameters(parameters, filter.AssociationFilters);

            if (HasPendingWithMe(filter))
            {
                // Added under the same condition as the IN @PendingWithMeIds clause.
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        private static void AddAssociationParameters(
            DynamicParameters parameters,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            // Unlike AppendAssociationFilters, this checks only for null; an empty list simply
            // leaves the loop with nothing to do.
            if (associationFilters == null)
            {
                return;
            }

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];

                if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                {
                    continue;
                }

                // The names carry index i so they match the placeholders that
                // AppendAssociationFilters wrote for the same entry.
                parameters.Add($"TargetModuleId_{i}", association.TargetModuleId);
                parameters.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
            }
        }

        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            // Converts a 1-based page number to a row offset. Example: page 3 with limit 20 gives
            // (3 - 1) * 20 = 40, which is rows 41 to 60. Page 0 or a negative page is treated as
            // page 1, giving offset 0.
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        public async Task<bool> SoftDeleteSafetyCommitteeMeetingAsync(
            int orgId,
            int safetyCommitteeMeetingId,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Only an active meeting in the given organisation is changed, so a second call
                // for the same id changes nothing and returns false. Checks rows are not touched
                // here; SoftDeleteSafetyCommitteeMeetingChecksBySafetyCommitteeMeetingIdAsync
                // handles those and can share the same transaction.
                var affectedRows = await _conn.ExecuteAsync(
                    @"
                    UPDATE safety_committee_meeting
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @SafetyCommitteeMeetingId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false);

                return affectedRows > 0;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<SafetyCommitteeMeetingChecksDbo> GetSafetyCommitteeMeetingChecksAsync(
            int safetyCommitteeMeetingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Reads the three JSON columns of an active checks row for the meeting, and the
                // result is null when no active row exists. TransitionHistory is not selected, so
                // it keeps its default in the returned Dbo.
                var parameters = new
                {
                    SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                    Status = RecordStatus.Active
                };

                const string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM safety_committee_meeting_checks
            WHERE safety_committee_meeting_id = @SafetyCommitteeMeetingId AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<SafetyCommitteeMeetingChecksDbo>(query, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<string> GetSafetyCommitteeMeetingTransitionHistoryAsync(int safetyCommitteeMeetingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var parameters = new
                {
                    SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                    Status = RecordStatus.Active
                };

                // Returns only the transition_history text of an active checks row, or null when
                // the meeting has no active checks row.
                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM safety_committee_meeting_checks
            WHERE safety_committee_meeting_id = @SafetyCommitteeMeetingId AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<string>(query, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<int> GetPendingWithMeSafetyCommitteeMeetingIds(int orgId, int moduleId, int currentUserId)
        {
            bool opened = false;

            try
            {
                // Unlike the other methods this one is synchronous, and it holds the connection
                // open for the whole helper call.
                opened = OpenConnection();

                // The helper receives the organisation, module and user, plus the names of this
                // module's record table, checks table, link column, state text and state id
                // columns, category column and creator column. These names must match the schema
                // that the queries above use.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,

                    "safety_committee_meeting",
                    "safety_committee_meeting_checks",

                    "safety_committee_meeting_id",
                    "safety_committee_meeting_state",
                    "safety_committee_meeting_state_type_id",

                    "category_id",

                    "created_by"
                );
            }
            finally
            {
                CloseConnection(opened);
            }
        }

    }
}
