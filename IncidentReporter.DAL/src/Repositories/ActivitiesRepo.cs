/*
 * Reads and writes activity records in MySQL through Dapper: the main `activities_v2` rows and
 * their companion `activities_v2_checks` rows, which hold the checks, action checks, list-page
 * checks and transition history for one activity. Every read filters on the active record status,
 * and deletes are soft: they flip that status to inactive instead of removing rows. Write methods
 * take an optional transaction; when one is passed they run inside it and leave opening and
 * closing the connection to the caller. List reads build their SQL from the shared
 * `V2ModuleListQuery` helper and can return a page plus a total count in one round trip. The
 * detail read loads the main row, then the newest checks values, all on one open connection.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.Activities;
using IncidentReporter.DAL.Models.DTOs.CategoryConfigurations;
using IncidentReporter.DAL.Models.DTOs.Common;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Repositories;
using MySqlX.XDevAPI.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Every public method follows the same pattern: call `OpenConnection`, run the Dapper query on
    /// `_conn`, and pass the returned flag to `CloseConnection` in a `finally` block, so the
    /// connection state is restored even when the query throws.
    /// </summary>
    public class ActivitiesRepo : BaseRepo
    {
        // V2 module list query boilerplate (sort, filters, paging) is handled by
        // IncidentReporter.DAL.Helpers.V2ModuleListQuery.
        private static readonly V2ModuleListQuery ListQuery =
            new V2ModuleListQuery("activities", "activities_v2_state", "ActivitiesStatusIds");
        public ActivitiesRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Accepts an already created MySQL connection instead of a connection string, so this
        /// repository can share a connection with other code.
        /// </summary>
        public ActivitiesRepo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// Returns true only when an active `category_configurations` row with this id exists for
        /// the given organisation and module. For example, category 7 that exists only under
        /// another module gives a count of 0, so the method returns false.
        /// </summary>
        public async Task<bool> IsValidActivitiesCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below are rejected without touching the database, so no connection is
            // opened for them.
            if (categoryId <= 0)
                return false;

            const string query = @"
                SELECT COUNT(1)
                FROM category_configurations
                WHERE organisation_id = @OrgId
                  AND status = @Status
                  AND module_id = @ModuleId
                  AND id = @CategoryId;";


            object param = new
            {
                OrgId = orgId,
                CategoryId = categoryId,
                Status = RecordStatus.Active,
                ModuleId = moduleId
            };

            // `OpenConnection` runs before the `try`, so if opening fails, `CloseConnection` is
            // not reached. The other methods open inside the `try` instead.
            bool isOpened = OpenConnection();

            try
            {
                int result = await _conn.ExecuteScalarAsync<int>(query, param).ConfigureAwait(false);
                // COUNT(1) is 0 when nothing matches, and any positive count means the category is
                // valid.
                return result > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the category's `short_code`, or null when no active category matches the id,
        /// organisation and module, because `QueryFirstOrDefaultAsync&lt;string&gt;` yields the
        /// default for an empty result.
        /// </summary>
        public async Task<string> GetActivitiesCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;";

                object param = new
                {
                    CategoryId = categoryId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                };

                return await _conn.QueryFirstOrDefaultAsync<string>(query, param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Collects every `uid` in the organisation's activities, whatever their status, because
        /// the query has no status filter. The result is an empty list when the organisation has
        /// none.
        /// </summary>
        public async Task<List<string>> GetExistingActivitiesUidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                string query = @"
                    SELECT uid
                    FROM activities_v2
                    WHERE organisation_id = @OrgId;";

                object param = new
                {
                    OrgId = orgId
                };

                var result = await _conn.QueryAsync<string>(query, param).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one activity and returns its new id. `SELECT LAST_INSERT_ID()` runs in the same
        /// command batch, and `ExecuteScalarAsync` reads that value as the scalar.
        /// </summary>
        public async Task<int> InsertActivitiesAsync(ActivitiesDbo activities,
            IDbTransaction tx = null)
        {
            const string query = @"
                    INSERT INTO activities_v2
                        (uid, organisation_id, site_id, category_id,
                         activities_v2_state,
                         activities_v2_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @ActivitiesState,
                         @ActivitiesStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

            bool isOpened = false;

            try
            {
                // With a transaction, the connection is already the caller's to manage, so it is
                // neither opened here nor closed in the `finally` block.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The Dbo itself is the parameter object, so its property names must match the `@`
                // placeholders, such as `ActivitiesState` and `ActivitiesStateTypeId`.
                return await _conn.ExecuteScalarAsync<int>(query, activities, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Updates the site, category, state and modification fields of one active activity and
        /// returns the affected row count. The count is 0 when the id does not belong to the
        /// organisation or the row is no longer active. `uid` and the `created_*` columns are not
        /// touched.
        /// </summary>
        public async Task<int> UpdateActivitiesAsync(ActivitiesDbo activities,
            IDbTransaction tx = null)
        {
            const string query = @"
                    UPDATE activities_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        activities_v2_state = @ActivitiesState,
                        activities_v2_state_type_id = @ActivitiesStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteAsync(query, activities, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Adds a checks row linked to an activity through `ActivitiesId` and returns the number of
        /// rows affected, not the new row id.
        /// </summary>
        public async Task<int> InsertActivitiesChecksAsync(ActivitiesChecksDbo activitiesChecks, IDbTransaction tx = null)
        {
            const string query = @"
                INSERT INTO activities_v2_checks
                 (activities_v2_id, organisation_id, checks, action_checks,
                 list_page_checks, created_on, modified_on, created_by, modified_by,
                 status, transition_history)
                VALUES
                 (@ActivitiesId, @OrganisationId, @Checks, @ActionChecks,
                 @ListPageChecks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy,
                 @Status, @TransitionHistory);";

            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                return await _conn.ExecuteAsync(query, activitiesChecks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Marks every active checks row of the activity inactive and returns how many changed,
        /// matching on the activity id alone. Calling it again returns 0, because those rows no
        /// longer match the active status.
        /// </summary>
        public async Task<int> SoftDeleteActivitiesChecksByActivitiesIdAsync(int activitiesId, int currentUserId, IDbTransaction tx = null)
        {
            const string query = @"
                    UPDATE activities_v2_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE activities_v2_id = @ActivitiesId
                      AND status = @ActiveStatus;";

            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The modification time is taken from the server clock in UTC at the moment of the
                // call.
                return await _conn.ExecuteAsync(query, new
                {
                    ActivitiesId = activitiesId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Rewrites the checks, action checks and list-page checks on the activity's active checks
        /// rows within the organisation, and returns the affected row count.
        /// </summary>
        public async Task<int> UpdateActivitiesChecksAsync(ActivitiesChecksDbo checksDbo, IDbTransaction tx = null)
        {
            const string query = @"
                    UPDATE activities_v2_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE activities_v2_id = @ActivitiesId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // An explicit parameter object is built here instead of passing the Dbo, so
                // `Status` is fixed to active rather than taken from `checksDbo`.
                return await _conn.ExecuteAsync(query, new
                {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.ActivitiesId,
                    checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    checksDbo.TransitionHistory
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Maps the raw `activities_v2` columns onto `ActivitiesDbo` through the aliases, and
        /// returns null when the id is missing, belongs to another organisation or is inactive.
        /// </summary>
        public async Task<ActivitiesDbo> GetActivitiesByIdRecordAsync(int orgId, int activitiesId)
        {
            const string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        activities_v2_state AS ActivitiesState,
                        activities_v2_state_type_id AS ActivitiesStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM activities_v2
                    WHERE organisation_id = @OrgId
                      AND id = @ActivitiesId
                      AND status = @Status
                    LIMIT 1;";

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    OrgId = orgId,
                    ActivitiesId = activitiesId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<ActivitiesDbo>(query, param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// LEFT JOINs keep the activity row even when its site, category or creating user has no
        /// match; in that case only `SiteName`, `CategoryName` or `InitiatedByName` comes back
        /// null. `created_by` is selected twice, as `InitiatedBy` and as `CreatedBy`.
        /// </summary>
        private const string DetailQuery = @"
           SELECT
               activities.id AS Id,
               activities.uid AS Uid,
               activities.organisation_id AS OrganisationId,
               activities.site_id AS SiteId,
               il.location_name AS SiteName,
               activities.category_id AS CategoryId,
               cc.name AS CategoryName,
               activities.created_by AS InitiatedBy,
               u.display_name AS InitiatedByName,
               activities.activities_v2_state 
                   AS ActivitiesStatusName,
               activities.activities_v2_state_type_id 
                   AS ActivitiesStatusId,
               activities.created_on AS CreatedOn,
               activities.modified_on AS ModifiedOn,
               activities.created_by AS CreatedBy,
               activities.modified_by AS ModifiedBy,
               activities.status AS Status
           FROM activities_v2 activities
           LEFT JOIN incident_locations il ON il.id = activities.site_id
           LEFT JOIN category_configurations cc
                ON cc.id = activities.category_id
           LEFT JOIN users u ON u.id = activities.created_by
           WHERE activities.organisation_id = @OrgId
             AND activities.id = @ActivitiesId
             AND activities.status = @Status
           LIMIT 1;";

        /// <summary>
        /// Picks the newest active checks row by the highest id; `LatestActionChecksQuery` below
        /// does the same for `action_checks`.
        /// </summary>
        private const string LatestChecksQuery = @"
            SELECT checks
            FROM activities_v2_checks
            WHERE activities_v2_id = @ActivitiesId
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        private const string LatestActionChecksQuery = @"
            SELECT action_checks
            FROM activities_v2_checks
            WHERE activities_v2_id = @ActivitiesId
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        /// <summary>
        /// Builds the detail view in three queries on one connection: the joined main row first,
        /// then the latest `checks` and latest `action_checks` values, each parsed by
        /// `ReadLatestChecksValueAsync`.
        /// </summary>
        public async Task<ActivitiesResponseDto> GetActivitiesDetailsByIdAsync(int orgId, int activitiesId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    OrgId = orgId,
                    ActivitiesId = activitiesId,
                    Status = RecordStatus.Active
                };

                var dto = await _conn
                    .QueryFirstOrDefaultAsync<ActivitiesResponseDto>(
                        DetailQuery, param)
                    .ConfigureAwait(false);

                // A missing or inactive activity returns null before the checks queries run; the
                // `finally` block still closes the connection.
                if (dto == null)
                    return null;

                // These helper reads use `_conn` without opening it themselves, so they must run
                // here, while the connection opened above is still open.
                dto.Checks = await GetLatestChecksValueAsync("checks",
                    activitiesId).ConfigureAwait(false);

                dto.ActionChecks = await GetLatestChecksValueAsync(
                    "action_checks", activitiesId).ConfigureAwait(false);

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the ids of active activities in the organisation whose category is any of
        /// `categoryIds`. Dapper expands the list into the `IN` clause, one parameter per element.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            const string query = @"
                SELECT id
                FROM activities_v2
                WHERE organisation_id = @OrgId
                  AND category_id IN @CategoryIds
                  AND status = @Status";

            var param = new
            {
                OrgId = orgId,
                CategoryIds = categoryIds,
                Status = RecordStatus.Active
            };

            bool isOpened = OpenConnection();

            try
            {
                var result = await _conn.QueryAsync<int>(query, param).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Only the category id is read, returned as `CategoryTypeId`. The result is null when no
        /// active activity matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromActivitiesByIdAsync(int orgId, int activitiesId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        activities.category_id AS CategoryTypeId
                    FROM activities_v2 activities
                    WHERE activities.organisation_id = @OrgId
                      AND activities.id = @ActivitiesId
                      AND activities.status = @Status";

                var param = new
                {
                    OrgId = orgId,
                    ActivitiesId = activitiesId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(query, param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page of the organisation's active activities, or all of them, together with
        /// a total count. When paging is on, the total is the number of rows that match before
        /// `LIMIT`; without paging, it is the number of rows returned.
        /// </summary>
        public async Task<ActivitiesListResponseDto> GetAllActivitiesAsync(
            int orgId,
            ActivitiesFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter is replaced by a default one, so the helper calls below always
                // receive an object.
                filter = filter ?? new ActivitiesFilterParamDto();

                // The module id is looked up by the name "Activities" through `_conn` before this
                // method opens the connection itself.
                int moduleId =
                    new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Activities");

                bool hasPaging = V2ModuleListQuery.HasPaging(filter);
                string sortColumn = ListQuery.GetSortColumn(filter);
                string sortOrder = V2ModuleListQuery.GetSortOrder(filter);

                string baseQuery =
                    BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<ActivitiesResponseDto> rows =
                    new List<ActivitiesResponseDto>();
                int totalRecords = 0;

                // The same `ListQuery`, filter and status ids feed both the parameters and the SQL
                // text built by `BuildGetAllQuery`, so each placeholder that `AppendFilters` adds
                // has a value bound here.
                var param = ListQuery.BuildParameters(
                    orgId,
                    moduleId,
                    filter,
                    filter.ActivitiesStatusId);

                // The paged SQL holds two statements, so `QueryMultipleAsync` reads them as two
                // result sets in order: the rows first, then the count.
                if (hasPaging)
                {
                    using (var result = await _conn.QueryMultipleAsync(
                               baseQuery, param).ConfigureAwait(false))
                    {
                        rows = (await result
                                .ReadAsync<ActivitiesResponseDto>()
                                .ConfigureAwait(false))
                            .ToList();

                        // `FOUND_ROWS()` is cast to SIGNED in the SQL, so it is read as a long and
                        // narrowed to int. An empty count set gives 0 through `FirstOrDefault`.
                        totalRecords = Convert.ToInt32(
                            (await result
                                .ReadAsync<long>()
                                .ConfigureAwait(false))
                            .ToList()
                            .FirstOrDefault());
                    }
                }
                else
                {
                    rows = (await _conn
                            .QueryAsync<ActivitiesResponseDto>(
                                baseQuery, param)
                            .ConfigureAwait(false))
                        .ToList();
                    // Without paging, every matching row is returned, so the count of the list is
                    // the total.
                    totalRecords = rows.Count;
                }

                return new ActivitiesListResponseDto
                {
                    ActivitiesList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps the column name to one of the two fixed queries, so the column name never enters
        /// the SQL text. Any other name throws `ArgumentOutOfRangeException`.
        /// </summary>
        private Task<object> GetLatestChecksValueAsync(string columnName, int activitiesId)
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

            // The task is returned without awaiting, so the argument check above throws
            // synchronously, before any query starts.
            return ReadLatestChecksValueAsync(query, activitiesId);
        }

        /// <summary>
        /// Reads the newest active value of a checks column and returns a parsed JSON token, the
        /// raw string, or null. This lets callers receive structured JSON when the stored text
        /// parses.
        /// </summary>
        private async Task<object> ReadLatestChecksValueAsync(string query, int activitiesId)
        {
            var param = new
            {
                ActivitiesId = activitiesId,
                Status = RecordStatus.Active
            };

            string rawValue = await _conn.QueryFirstOrDefaultAsync<string>(
                query,
                param).ConfigureAwait(false);

            // A missing row, SQL NULL, empty text or whitespace all become null.
            if (string.IsNullOrWhiteSpace(rawValue))
                return null;

            try
            {
                // For example, stored text `{"a":1}` comes back as a `JObject`, while `[1,2]`
                // becomes a `JArray`.
                return JToken.Parse(rawValue);
            }
            catch
            {
                // Text that is not valid JSON is passed through unchanged as a string instead of
                // failing the whole detail read.
                return rawValue;
            }
        }

        /// <summary>
        /// Assembles the list SQL: the select list and joins, then the filter clauses from
        /// `ListQuery`, the sort, and, only for paged requests, the `LIMIT` clause followed by a
        /// second statement that returns the total.
        /// </summary>
        private static string BuildGetAllQuery(
            ActivitiesFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // `SQL_CALC_FOUND_ROWS` tells MySQL to count all matching rows despite `LIMIT`, which
            // is what the later `FOUND_ROWS()` statement reports.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            // Unlike `DetailQuery`, this select also joins the active checks row to supply
            // `ActionChecks` and `ListPageChecks` for each list entry. `@Status` is used both for
            // the checks join and for the activity filter.
            query.Append(@"
                activities.id AS Id,
                activities.uid AS Uid,
                activities.organisation_id AS OrganisationId,
                activities.site_id AS SiteId,
                il.location_name AS SiteName,
                activities.category_id AS CategoryId,
                cc.name AS CategoryName,
                activities.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                activities.activities_v2_state 
                    AS ActivitiesStatusName,
                activities.activities_v2_state_type_id 
                    AS ActivitiesStatusId,
                activities.created_on AS CreatedOn,
                activities.modified_on AS ModifiedOn,
                activities.created_by AS CreatedBy,
                activities.modified_by AS ModifiedBy,
                activities.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM activities_v2 activities
            LEFT JOIN incident_locations il ON il.id = activities.site_id
            LEFT JOIN category_configurations cc ON cc.id = activities.category_id
            LEFT JOIN users u ON u.id = activities.created_by
            LEFT JOIN activities_v2_checks bmc
                ON bmc.activities_v2_id = activities.id
                AND bmc.status = @Status
            WHERE activities.organisation_id = @OrgId
              AND activities.status = @Status");

            // The filters are appended after the base `WHERE`, so each one narrows the result
            // further.
            ListQuery.AppendFilters(query, filter, filter.ActivitiesStatusId);

            // The column and direction come from `ListQuery.GetSortColumn` and
            // `V2ModuleListQuery.GetSortOrder` and are concatenated directly into the text, since
            // SQL cannot bind them as parameters.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // This uses MySQL's two-argument `LIMIT`, where the first value is the number of
                // rows to skip and the second is the number of rows to return.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // This second statement must come right after the paged select so that
                // `FOUND_ROWS()` refers to it. It produces the second result set that
                // `GetAllActivitiesAsync` reads.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Sets one active activity to inactive and returns true only if a row changed. An unknown
        /// id, another organisation's id or an already inactive activity gives false. The
        /// activity's checks rows are handled separately by
        /// `SoftDeleteActivitiesChecksByActivitiesIdAsync`.
        /// </summary>
        public async Task<bool> SoftDeleteActivitiesAsync(int orgId, int activitiesId, int currentUserId, IDbTransaction tx = null)
        {
            const string query = @"
                    UPDATE activities_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @ActivitiesId
                      AND status = @ActiveStatus;";

            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var param = new
                {
                    OrgId = orgId,
                    ActivitiesId = activitiesId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                };

                int result = await _conn.ExecuteAsync(query, param, tx).ConfigureAwait(false);
                return result > 0;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Returns the three checks columns of one active checks row for the activity as stored
        /// text, without the JSON parsing the detail read applies. The result is null when none
        /// exists.
        /// </summary>
        public async Task<ActivitiesChecksDbo> GetActivitiesChecksAsync(
           int activitiesId)
        {
            var query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM activities_v2_checks
            WHERE activities_v2_id = @ActivitiesId AND status = @Status
            LIMIT 1;
        ";

            var param = new { ActivitiesId = activitiesId, Status = RecordStatus.Active };
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<ActivitiesChecksDbo>(query, param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the stored `transition_history` text of an active checks row for the activity,
        /// or null when there is no such row or the column is NULL.
        /// </summary>
        public async Task<string> GetActivitiesTransitionHistoryAsync(
           int activitiesId)
        {
            var query = @"
            SELECT transition_history AS TransitionHistory
            FROM activities_v2_checks
            WHERE activities_v2_id = @ActivitiesId AND status = @Status
            LIMIT 1;
        ";

            var param = new { ActivitiesId = activitiesId, Status = RecordStatus.Active };
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<string>(query, param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// This method is synchronous. It opens the connection and hands it to
        /// `PendingWithMeQueryHelper` along with this module's table and column names, which is how
        /// that shared helper knows where the activity state, checks link, category and creator are
        /// stored. The connection is closed again once the helper returns.
        /// </summary>
        public List<int> GetPendingWithMeActivitiesIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "activities_v2",
                    "activities_v2_checks",
                    "activities_v2_id",
                    "activities_v2_state",
                    "activities_v2_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
