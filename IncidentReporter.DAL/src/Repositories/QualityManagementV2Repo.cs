/*
 * Reads and writes quality management records and their companion checks rows in MySQL through
 * Dapper, always scoped to one organisation. Most reads and updates also filter on the active
 * status, because deletes only mark rows inactive. Read methods open the shared BaseRepo
 * connection, run one or two queries and pass the open flag back to CloseConnection in a finally
 * block. Write methods take an optional transaction and open or close the connection only when
 * none is given, so a caller can write a record and its checks row together. The list query is
 * assembled from a filter object, with the SQL text and the Dapper parameter set built separately;
 * the two must agree on parameter names.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.QualityManagementV2;
using IncidentReporter.DAL.Helpers;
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
    public class QualityManagementV2Repo : BaseRepo
    {
        public QualityManagementV2Repo(string connectionString) : base(connectionString) { }
        public QualityManagementV2Repo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Validates whether the given category id exists and is active in category_configurations for the organisation.
        /// </summary>
        public async Task<bool> IsValidQualityManagementCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below can't match a stored row, so they return false before any
            // connection is opened.
            if (categoryId <= 0)
            {
                return false;
            }

            bool isOpened = false;
            try
            {
                // The flag from OpenConnection is kept so that the same value reaches
                // CloseConnection in the finally, whether the query succeeds or throws.
                isOpened = OpenConnection();
                // The category must belong to the organisation, be active and be tied to the given
                // module, so a category configured for another module counts as invalid.
                var count = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;", new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Validates whether the given site id exists and is active in incident_locations for the organisation.
        /// </summary>
        public async Task<bool> IsValidQualityManagementSiteIdAsync(int orgId, int siteId)
        {
            // As with categories, a non-positive id returns false without touching the database.
            if (siteId <= 0)
            {
                return false;
            }

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only active sites of the organisation count, so a soft-deleted site makes the id
                // invalid.
                var count = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM incident_locations
                    WHERE organisation_id = @OrgId
                      AND id = @SiteId
                      AND status = @Status;", new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets the next serial for quality_management_v2 within an organisation.
        /// </summary>
        public async Task<int> GetQualityManagementV2SerialAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The count has no status filter, so soft-deleted records still advance the
                // serial: an organisation with 4 rows of any status gets 5, and one with none gets
                // 1.
                const string query = @"
                    SELECT COUNT(1) + 1
                    FROM quality_management_v2
                    WHERE organisation_id = @OrgId;";

                return await _conn.ExecuteScalarAsync<int>(query, new { OrgId = orgId }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns existing quality_management_v2 uids for an organisation.
        /// </summary>
        public async Task<List<string>> GetExistingQualityManagementV2Uids(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // No status filter here, so the uids of soft-deleted records are returned too and
                // a caller sees every uid stored for the organisation.
                const string query = @"
                    SELECT uid
                    FROM quality_management_v2
                    WHERE organisation_id = @OrgId;";

                return (await _conn.QueryAsync<string>(query, new { OrgId = orgId }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a quality_management_v2 record and returns the new id.
        /// </summary>
        public async Task<int> InsertQualityManagementV2Async(QualityManagementV2Dbo course, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction the caller owns the connection state, so opening and closing
                // are skipped; the command runs on this repository's connection with that
                // transaction, so the transaction must have been started on it.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Both statements run in one command on the same connection, so LAST_INSERT_ID
                // gives the auto-increment id of this insert, and ExecuteScalar returns it as the
                // method's result.
                const string insertQuery = @"
                    INSERT INTO quality_management_v2
                        (uid, organisation_id, site_id, category_id,
                         quality_management_state, quality_management_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @QualityManagementState, @QualityManagementStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // The Dbo's properties bind by name to the @ parameters; Id isn't part of the
                // insert, so it can be left unset.
                return await _conn.ExecuteScalarAsync<int>(insertQuery, course, tx).ConfigureAwait(false);
            }
            finally
            {
                // Cleanup mirrors the open: with a caller's transaction the connection is left
                // alone so the transaction can go on.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Updates an existing quality_management_v2 entity.
        /// </summary>
        public async Task<int> UpdateQualityManagementV2Async(QualityManagementV2Dbo course, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Only category, site, state and modification fields change, while uid, creator
                // and creation time are kept. The WHERE uses the object's own Status, so a row
                // matches only while it still has that status; the affected-row count returned is
                // 0 when nothing matched.
                const string updateQuery = @"
                    UPDATE quality_management_v2
                    SET
                        category_id = @CategoryId,
                        site_id = @SiteId,
                        quality_management_state = @QualityManagementState,
                        quality_management_state_type_id = @QualityManagementStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(updateQuery, course, tx).ConfigureAwait(false);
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
        /// Inserts quality_management_checks_v2 record.
        /// </summary>
        public async Task<int> InsertQualityManagementChecksV2Async(QualityManagementChecksV2Dbo checks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // QualityManagementId links this row to an existing record, so a new record's id
                // from InsertQualityManagementV2Async is needed first; the result is the
                // affected-row count.
                const string insertQuery = @"
                    INSERT INTO quality_management_checks_v2
                        (quality_management_id, organisation_id, checks, action_checks, list_page_checks, transition_history,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@QualityManagementId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks, @TransitionHistory,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);";

                return await _conn.ExecuteAsync(insertQuery, checks, tx).ConfigureAwait(false);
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
        /// Updates quality_management_checks_v2 record for the given qualityManagementId.
        /// </summary>
        public async Task<int> UpdateQualityManagementChecksV2Async(QualityManagementChecksV2Dbo checks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string updateQuery = @"
                    UPDATE quality_management_checks_v2
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        transition_history = @TransitionHistory,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE quality_management_id = @QualityManagementId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // Parameters are listed explicitly so that Status is forced to active rather than
                // taken from the object. Every active checks row of the record in the organisation
                // is overwritten, and their count is returned.
                return await _conn.ExecuteAsync(updateQuery, new
                {
                    QualityManagementId = checks.QualityManagementId,
                    OrganisationId = checks.OrganisationId,
                    Checks = checks.Checks,
                    ActionChecks = checks.ActionChecks,
                    ListPageChecks = checks.ListPageChecks,
                    TransitionHistory = checks.TransitionHistory,
                    ModifiedOn = checks.ModifiedOn,
                    ModifiedBy = checks.ModifiedBy,
                    Status = RecordStatus.Active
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
        /// Returns the stored record for an active id, without the display names and parsed checks
        /// that GetQualityManagementV2ByIdAsync adds; null when no active row matches.
        /// </summary>
        public async Task<QualityManagementV2Dbo> GetQualityManagementV2RecordByIdAsync(int orgId, int qualityManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Columns are aliased to the Dbo property names so that Dapper can map them.
                const string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        quality_management_state AS QualityManagementState,
                        quality_management_state_type_id AS QualityManagementStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM quality_management_v2
                    WHERE organisation_id = @OrgId
                      AND id = @QualityManagementId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<QualityManagementV2Dbo>(query, new
                {
                    OrgId = orgId,
                    QualityManagementId = qualityManagementId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets quality management v2 by id with site/category/created by user display name for response mapping.
        /// </summary>
        public async Task<QualityManagementV2ResponseDto> GetQualityManagementV2ByIdAsync(int orgId, int qualityManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Left joins keep the record even when its site, category or creator row is
                // missing, leaving those name columns null. The state columns are aliased onto the
                // status name and status id properties of the response.
                const string query = @"
                    SELECT
                        tc.id AS Id,
                        tc.uid AS Uid,
                        tc.organisation_id AS OrganisationId,
                        tc.site_id AS SiteId,
                        il.location_name AS SiteName,
                        tc.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        tc.quality_management_state AS QualityManagementStatusName,
                        tc.quality_management_state_type_id AS QualityManagementStatusId,
                        tc.created_on AS CreatedOn,
                        tc.modified_on AS ModifiedOn,
                        tc.created_by AS CreatedBy,
                        u.display_name AS CreatedByName,
                        tc.modified_by AS ModifiedBy,
                        tc.status AS Status
                    FROM quality_management_v2 tc
                    LEFT JOIN incident_locations il ON il.id = tc.site_id
                    LEFT JOIN category_configurations cc ON cc.id = tc.category_id
                    LEFT JOIN users u ON u.id = tc.created_by
                    WHERE tc.organisation_id = @OrgId
                      AND tc.id = @QualityManagementId
                      AND tc.status = @Status
                    LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<QualityManagementV2ResponseDto>(query, new
                {
                    OrgId = orgId,
                    QualityManagementId = qualityManagementId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // A missing or inactive record stops here, so the checks query runs only for a
                // record that exists.
                if (dto == null)
                {
                    return null;
                }

                // If several active checks rows exist for the record, the one with the highest id
                // is used.
                const string checksQuery = @"
                    SELECT checks, action_checks, list_page_checks
                    FROM quality_management_checks_v2
                    WHERE quality_management_id = @QualityManagementId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                // The untyped query returns a dynamic row or null, so the columns below are read
                // by their database names.
                var checksData = await _conn.QueryFirstOrDefaultAsync(checksQuery, new
                {
                    OrgId = orgId,
                    QualityManagementId = qualityManagementId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Each JSON column is handled the same way: a blank value leaves the DTO property
                // unset, valid JSON becomes a JToken, and text that fails to parse is kept as the
                // raw string. The property can therefore hold either type.
                if (checksData != null)
                {
                    // The cast expects the column to come back as text or null.
                    var checksJson = (string)checksData.checks;
                    if (!string.IsNullOrWhiteSpace(checksJson))
                    {
                        try
                        {
                            dto.Checks = JToken.Parse(checksJson);
                        }
                        catch
                        {
                            // Any parse error is swallowed; a value such as pending is not valid
                            // JSON, so it is returned as that plain string.
                            dto.Checks = checksJson;
                        }
                    }

                    var actionChecksJson = (string)checksData.action_checks;
                    if (!string.IsNullOrWhiteSpace(actionChecksJson))
                    {
                        try
                        {
                            dto.ActionChecks = JToken.Parse(actionChecksJson);
                        }
                        catch
                        {
                            dto.ActionChecks = actionChecksJson;
                        }
                    }

                    var listPageChecksJson = (string)checksData.list_page_checks;
                    if (!string.IsNullOrWhiteSpace(listPageChecksJson))
                    {
                        try
                        {
                            dto.ListPageChecks = JToken.Parse(listPageChecksJson);
                        }
                        catch
                        {
                            dto.ListPageChecks = listPageChecksJson;
                        }
                    }
                }

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Uses the same newest-active-row rule as the detail read, but returns the JSON columns as
        /// stored text together with the transition history; null when there is no active row.
        /// </summary>
        public async Task<QualityManagementChecksV2Dbo> GetQualityManagementChecksV2Async(int orgId, int qualityManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        id AS Id,
                        quality_management_id AS QualityManagementId,
                        organisation_id AS OrganisationId,
                        checks AS Checks,
                        action_checks AS ActionChecks,
                        list_page_checks AS ListPageChecks,
                        transition_history AS TransitionHistory,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM quality_management_checks_v2
                    WHERE quality_management_id = @QualityManagementId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<QualityManagementChecksV2Dbo>(query, new
                {
                    OrgId = orgId,
                    QualityManagementId = qualityManagementId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page, or all matching active records, together with a total; sourceModuleId
        /// matters only to the association filters.
        /// </summary>
        public async Task<QualityManagementV2ListResponseDto> GetAllQualityManagementV2Async(int orgId, int sourceModuleId, QualityManagementV2FilterParamDto filter)
        {
            // A null filter is replaced by an empty one, which means no filters, no paging, and
            // sorting by tc.id descending.
            filter = filter ?? new QualityManagementV2FilterParamDto();
            bool isOpened = false;
            try
            {
                // Paging, sorting, the query text and the parameters are all worked out before the
                // connection is opened, so a builder failure happens with no connection opened.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);
                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                isOpened = OpenConnection();
                var rows = new List<QualityManagementV2ResponseDto>();
                var totalCount = 0;

                if (hasPaging)
                {
                    // In paged mode the command holds two statements: the page of rows, then
                    // FOUND_ROWS. MySQL fills FOUND_ROWS through SQL_CALC_FOUND_ROWS with the
                    // count the query would have without LIMIT, and the two result sets must be
                    // read in that order.
                    using (var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        rows = (await result.ReadAsync<QualityManagementV2ResponseDto>().ConfigureAwait(false)).ToList();
                        // The count comes back as a signed 64-bit value and is narrowed to int; an
                        // empty second set gives 0.
                        totalCount = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    // Without paging every matching row is loaded, so the total is just how many
                    // rows came back.
                    rows = (await _conn.QueryAsync<QualityManagementV2ResponseDto>(query, parameters).ConfigureAwait(false)).ToList();
                    totalCount = rows.Count;
                }

                return new QualityManagementV2ListResponseDto
                {
                    QualityManagementRecords = rows,
                    TotalRecords = totalCount
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only an active record is changed, so deleting twice returns false the second time; the
        /// timestamp is taken in UTC at call time. Checks rows are left to
        /// SoftDeleteQualityManagementChecksV2ByQualityManagementIdAsync, which accepts the same
        /// transaction.
        /// </summary>
        public async Task<bool> SoftDeleteQualityManagementV2ByIdAsync(int orgId, int qualityManagementId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE quality_management_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @QualityManagementId
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    QualityManagementId = qualityManagementId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false) > 0;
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
        /// Returns how many active checks rows were deactivated, which can be 0 or more than 1.
        /// </summary>
        public async Task<int> SoftDeleteQualityManagementChecksV2ByQualityManagementIdAsync(int orgId, int qualityManagementId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE quality_management_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE quality_management_id = @QualityManagementId
                      AND organisation_id = @OrgId
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    QualityManagementId = qualityManagementId,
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

        private static bool HasPaging(QualityManagementV2FilterParamDto filter)
        {
            // Paging needs both values and a positive limit: PageNumber 2 with PageLimit 0 means
            // no paging. PageNumber may be 0 or negative, which GetPageOffset treats as the first
            // page.
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Gets the ids of quality management v2 entities where the current user is pending.
        /// </summary>
        public List<int> GetPendingWithMeQualityManagementIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The shared helper receives this module's main table, checks table, link column,
                // state columns, category column and creator column, and runs on the connection
                // opened here; unlike the other reads, this one is synchronous.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "quality_management_v2",
                    "quality_management_checks_v2",
                    "quality_management_id",
                    "quality_management_state",
                    "quality_management_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        private static string GetSortColumn(QualityManagementV2FilterParamDto filter)
        {
            // Only the first requested column counts. It is trimmed and lower-cased and then
            // mapped to a fixed SQL column, so " SiteName " becomes il.location_name and a missing
            // or unknown name falls back to tc.id. The returned text is pasted into ORDER BY, so a
            // new sortable field needs its own case here.
            var sortColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;
            switch (sortColumn.Trim().ToLowerInvariant())
            {
                case "uid":
                    return "tc.uid";
                case "id":
                    return "tc.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "status":
                    return "tc.quality_management_state";
                case "createdby":
                    return "u.display_name";
                case "createdon":
                    return "tc.created_on";
                case "modifiedon":
                    return "tc.modified_on";
                default:
                    return "tc.id";
            }
        }

        private static string GetSortOrder(QualityManagementV2FilterParamDto filter)
        {
            // Only a first entry equal to asc, in any letter case, sorts ascending; null, an empty
            // list, desc or anything else sorts descending.
            return filter.SortingOrder != null && filter.SortingOrder.Any() && string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        private static string BuildGetAllQuery(
            QualityManagementV2FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS is added only in paged mode, because only there does the
            // appended FOUND_ROWS statement need it.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The join to checks rows brings the action and list page checks into each list row.
            // @Status is used for both the checks join and the record filter, so both must be
            // active. The WHERE is left open so that optional filters can be appended with AND.
            query.Append(@"
                tc.id AS Id,
                tc.uid AS Uid,
                tc.organisation_id AS OrganisationId,
                tc.site_id AS SiteId,
                il.location_name AS SiteName,
                tc.category_id AS CategoryId,
                cc.name AS CategoryName,
                tc.quality_management_state AS QualityManagementStatusName,
                tc.quality_management_state_type_id AS QualityManagementStatusId,
                tc.created_on AS CreatedOn,
                tc.modified_on AS ModifiedOn,
                tc.created_by AS CreatedBy,
                u.display_name AS CreatedByName,
                tc.modified_by AS ModifiedBy,
                tc.status AS Status,
                qmc.action_checks AS ActionChecks,
                qmc.list_page_checks AS ListPageChecks
            FROM quality_management_v2 tc
            LEFT JOIN incident_locations il ON il.id = tc.site_id
            LEFT JOIN category_configurations cc ON cc.id = tc.category_id
            LEFT JOIN users u ON u.id = tc.created_by
            LEFT JOIN quality_management_checks_v2 qmc
                ON qmc.quality_management_id = tc.id
                AND qmc.status = @Status
            WHERE tc.organisation_id = @OrgId
              AND tc.status = @Status");

            AppendGetAllFilters(query, filter);

            // The sort column and order come from GetSortColumn and GetSortOrder and are
            // concatenated as text, because ORDER BY can't take bound values.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // @PageNumber carries the row offset from GetPageOffset, not the page number,
                // since MySQL's LIMIT offset, count form skips that many rows.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // This second statement is read as the second result set by
                // GetAllQualityManagementV2Async.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(StringBuilder query, QualityManagementV2FilterParamDto filter)
        {
            // Each list filter is appended only when it is non-empty, and Dapper expands the bound
            // list into an IN list. Parameters for absent filters are bound anyway but never
            // referenced.
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND tc.site_id IN @SiteIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND tc.category_id IN @CategoryIds");
            }

            if (filter.QualityManagementStatusIds != null && filter.QualityManagementStatusIds.Any())
            {
                query.Append(" AND tc.quality_management_state_type_id IN @QualityManagementStatusIds");
            }

            if (filter.CreatedBy != null && filter.CreatedBy.Any())
            {
                query.Append(" AND tc.created_by IN @CreatedBy");
            }

            if (filter.FromDate.HasValue)
            {
                // Both sides go through DATE(), so times are ignored and both ends are whole
                // inclusive days; a ToDate at any hour still keeps records created later that same
                // day.
                query.Append(" AND DATE(tc.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(tc.created_on) <= DATE(@ToDate)");
            }

            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // The same @SearchTerm, wrapped in % by BuildGetAllParameters, is matched against
                // uid, site, category, creator name, state text, and the created and modified
                // dates formatted as day, abbreviated month and year. A term such as Mar therefore
                // matches records created or modified in that month.
                query.Append(@"
                    AND (
                        tc.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR tc.quality_management_state LIKE @SearchTerm
                        OR DATE_FORMAT(tc.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(tc.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            // Filter by module associations
            AppendAssociationFilters(query, filter.AssociationFilters);

            // Filter by pending with me
            if (filter.PendingWithMeQualityManagementIds != null &&
                filter.PendingWithMeQualityManagementIds.Any())
            {
                // An empty pending list adds no condition, so it filters nothing rather than
                // returning no rows.
                query.Append(" AND tc.id IN @PendingWithMeQualityManagementIds");
            }
        }

        /// <summary>
        /// Get list of entity Ids by category Ids
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Dapper expands @CategoryIds into an IN list, and soft-deleted records are
                // excluded.
                const string query = @"
                    SELECT id
                    FROM quality_management_v2
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";
                return (await _conn.QueryAsync<int>(query, new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromQualityManagementV2ByIdAsync(int orgId, int qualityManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Only category_id is read, aliased to CategoryTypeId so that it fills that
                // dimension property; null comes back for a missing or inactive record.
                const string query = @"
                    SELECT category_id AS CategoryTypeId
                    FROM quality_management_v2
                    WHERE id = @QualityManagementId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(query, new
                {
                    OrgId = orgId,
                    QualityManagementId = qualityManagementId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            // Each association with target ids adds its own EXISTS, so a record must match all of
            // them, while the ids inside one association are alternatives.
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // The parameter suffix is the list index i, not a count of clauses appended.
            // BuildGetAllParameters skips the same entries with the same index, so the names line
            // up: filters A with ids, B empty and C with ids give the suffixes _0 and _2 in both
            // places.
            for (int i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];
                if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                {
                    continue;
                }

                // A link counts only when its association config is primary and both the link row
                // and the config row are active. The listed record is the source side, identified
                // by @SourceModuleId.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = tc.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{i}
                          AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
            }
        }

        /// <summary>
        /// Binds every name the query text might reference, matching BuildGetAllQuery name for
        /// name.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            QualityManagementV2FilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;
            // The offset is computed only when HasPaging holds, which also guarantees that both
            // values exist for .Value.
            int? pageOffset = HasPaging(filter) ? GetPageOffset(pageNumber.Value, pageLimit.Value) : (int?)null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Absent lists are bound as empty lists so that every name exists; the SQL refers to
            // them only when they are non-empty.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("QualityManagementStatusIds", filter.QualityManagementStatusIds ?? new List<int>());
            parameters.Add("CreatedBy", filter.CreatedBy ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The term is trimmed and wrapped in % for a contains match, so " abc " becomes %abc%.
            // With no term the value is %%, but the search clause isn't appended in that case.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            // PageNumber is bound to the offset. Without paging, both it and PageLimit are null,
            // and no LIMIT clause is present then.
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            // Pending with me parameters
            if (filter.PendingWithMeQualityManagementIds != null &&
                filter.PendingWithMeQualityManagementIds.Any())
            {
                parameters.Add("PendingWithMeQualityManagementIds", filter.PendingWithMeQualityManagementIds);
            }

            // This loop must skip exactly the entries that AppendAssociationFilters skips, so that
            // the indexed parameter names match the SQL.
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var association = filter.AssociationFilters[i];
                    if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    parameters.Add($"TargetModuleId_{i}", association.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                }
            }

            return parameters;
        }

        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            // Turns a 1-based page number into a row offset: page 3 with limit 20 gives (3 - 1) *
            // 20 = 40. A page of 0 or below is raised to 1, which gives offset 0.
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }
    }
}
