using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The kaizen records (safety_kaizen_v2) and their checks (safety_kaizen_v2_checks) as SafetyKaizenV2Bll reads and
    /// writes them, in the shape of the other V2 modules' repositories. Each call runs on the repository's own connection.
    /// </summary>
    public partial class SafetyKaizenV2Repo
    {
        const string SelectRecord = @"
                SELECT sk.id AS Id, sk.organisation_id AS OrganisationId, sk.site_id AS SiteId, sk.category_id AS CategoryId,
                       sk.uid AS Uid, sk.state AS State, sk.state_type_id AS StateTypeId,
                       sk.created_on AS CreatedOn, sk.modified_on AS ModifiedOn, sk.created_by AS CreatedBy,
                       sk.modified_by AS ModifiedBy, sk.status AS Status";

        const string SelectResponse = @"
                SELECT sk.id AS Id, sk.organisation_id AS OrganisationId, sk.site_id AS SiteId, il.location_name AS SiteName,
                       sk.category_id AS CategoryId, cc.name AS CategoryName, sk.uid AS Uid, sk.state AS StateName,
                       sk.state_type_id AS StateTypeId, u.display_name AS InitiatedByName,
                       sk.created_on AS CreatedOn, sk.modified_on AS ModifiedOn, sk.created_by AS CreatedBy,
                       sk.modified_by AS ModifiedBy, sk.status AS Status,
                       chk.checks AS ChecksString, chk.action_checks AS ActionChecksString, chk.list_page_checks AS ListPageChecksString
                FROM safety_kaizen_v2 sk
                LEFT JOIN incident_locations il ON il.id = sk.site_id
                LEFT JOIN category_configurations cc ON cc.id = sk.category_id
                LEFT JOIN users u ON u.id = sk.created_by
                LEFT JOIN safety_kaizen_v2_checks chk ON chk.safety_kaizen_v2_id = sk.id AND chk.status = @Status";

        public async Task<int> InsertAsync(SafetyKaizenV2Dbo entity)
        {
            return await ExecuteQueryAsync(connection => connection.ExecuteScalarAsync<int>(@"
                INSERT INTO safety_kaizen_v2
                    (organisation_id, site_id, category_id, uid, state, state_type_id,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@OrganisationId, @SiteId, @CategoryId, @Uid, @State, @StateTypeId,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", entity)).ConfigureAwait(false);
        }

        public async Task<int> InsertChecksAsync(SafetyKaizenV2ChecksDbo checks)
        {
            return await ExecuteQueryAsync(connection => connection.ExecuteScalarAsync<int>(@"
                INSERT INTO safety_kaizen_v2_checks
                    (safety_kaizen_v2_id, organisation_id, checks, action_checks, list_page_checks,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@SafetyKaizenV2Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", checks)).ConfigureAwait(false);
        }

        /// <summary>The active kaizen of the organisation, or null.</summary>
        public async Task<SafetyKaizenV2Dbo> GetByIdAsync(int orgId, int id)
        {
            return await ExecuteQueryAsync(connection => connection.QueryFirstOrDefaultAsync<SafetyKaizenV2Dbo>(
                SelectRecord + @"
                FROM safety_kaizen_v2 sk
                WHERE sk.id = @Id AND sk.organisation_id = @OrgId AND sk.status = @Status",
                new { Id = id, OrgId = orgId, Status = RecordStatus.Active })).ConfigureAwait(false);
        }

        public async Task<SafetyKaizenV2ChecksDbo> GetChecksBySafetyKaizenIdAsync(int orgId, int id)
        {
            return await ExecuteQueryAsync(connection => connection.QueryFirstOrDefaultAsync<SafetyKaizenV2ChecksDbo>(@"
                SELECT id AS Id, safety_kaizen_v2_id AS SafetyKaizenV2Id, organisation_id AS OrganisationId, checks AS Checks,
                       action_checks AS ActionChecks, list_page_checks AS ListPageChecks, created_on AS CreatedOn,
                       modified_on AS ModifiedOn, created_by AS CreatedBy, modified_by AS ModifiedBy, status AS Status
                FROM safety_kaizen_v2_checks
                WHERE safety_kaizen_v2_id = @Id AND organisation_id = @OrgId AND status = @Status
                LIMIT 1",
                new { Id = id, OrgId = orgId, Status = RecordStatus.Active })).ConfigureAwait(false);
        }

        /// <summary>Writes the kaizen's site, category, state and modifier; the UID and creation fields stay.</summary>
        public async Task<int> UpdateAsync(SafetyKaizenV2Dbo entity)
        {
            return await ExecuteQueryAsync(connection => connection.ExecuteAsync(@"
                UPDATE safety_kaizen_v2
                SET site_id = @SiteId, category_id = @CategoryId, state = @State, state_type_id = @StateTypeId,
                    modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE id = @Id AND organisation_id = @OrganisationId", entity)).ConfigureAwait(false);
        }

        /// <summary>Returns the number of checks rows changed; 0 when the kaizen has no active checks row.</summary>
        public async Task<int> UpdateChecksAsync(int orgId, int id, string checks, string actionChecks, string listPageChecks,
            int modifiedBy, DateTime modifiedOn)
        {
            return await ExecuteQueryAsync(connection => connection.ExecuteAsync(@"
                UPDATE safety_kaizen_v2_checks
                SET checks = COALESCE(@Checks, checks), action_checks = @ActionChecks, list_page_checks = @ListPageChecks,
                    modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE safety_kaizen_v2_id = @Id AND organisation_id = @OrgId AND status = @Status",
                new
                {
                    Id = id, OrgId = orgId, Checks = checks, ActionChecks = actionChecks, ListPageChecks = listPageChecks,
                    ModifiedOn = modifiedOn, ModifiedBy = modifiedBy, Status = RecordStatus.Active
                })).ConfigureAwait(false);
        }

        public async Task<SafetyKaizenV2ResponseDto> GetDetailsByIdAsync(int orgId, int id)
        {
            return await ExecuteQueryAsync(connection => connection.QueryFirstOrDefaultAsync<SafetyKaizenV2ResponseDto>(
                SelectResponse + @"
                WHERE sk.id = @Id AND sk.organisation_id = @OrgId AND sk.status = @Status
                LIMIT 1",
                new { Id = id, OrgId = orgId, Status = RecordStatus.Active })).ConfigureAwait(false);
        }

        public async Task<int> DeleteChecksAsync(int orgId, int id, int modifiedBy)
        {
            return await ExecuteQueryAsync(connection => connection.ExecuteAsync(@"
                UPDATE safety_kaizen_v2_checks
                SET status = @Inactive, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE safety_kaizen_v2_id = @Id AND organisation_id = @OrgId AND status = @Status",
                new { Id = id, OrgId = orgId, ModifiedBy = modifiedBy, ModifiedOn = DateTime.UtcNow, Inactive = RecordStatus.Inactive, Status = RecordStatus.Active }))
                .ConfigureAwait(false);
        }

        /// <summary>Returns the number of kaizens marked inactive; 0 when it was not there or already deleted.</summary>
        public async Task<int> SoftDeleteAsync(int orgId, int id, int modifiedBy, DateTime modifiedOn)
        {
            return await ExecuteQueryAsync(connection => connection.ExecuteAsync(@"
                UPDATE safety_kaizen_v2
                SET status = @Inactive, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE id = @Id AND organisation_id = @OrgId AND status = @Status",
                new { Id = id, OrgId = orgId, ModifiedBy = modifiedBy, ModifiedOn = modifiedOn, Inactive = RecordStatus.Inactive, Status = RecordStatus.Active }))
                .ConfigureAwait(false);
        }

        /// <summary>Every UID the organisation has used, deleted kaizens included, so a serial is never reused.</summary>
        public async Task<List<string>> GetExistingUidsAsync(int orgId)
        {
            return await ExecuteQueryAsync(async connection => (await connection.QueryAsync<string>(
                "SELECT uid FROM safety_kaizen_v2 WHERE organisation_id = @OrgId AND uid IS NOT NULL",
                new { OrgId = orgId }).ConfigureAwait(false)).ToList()).ConfigureAwait(false);
        }

        public List<int> GetPendingWithMeKaizenIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "safety_kaizen_v2", "safety_kaizen_v2_checks", "safety_kaizen_v2_id",
                    "state", "state_type_id", "category_id", "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public Dictionary<int, string> GetPendingWithNames(int orgId, int moduleId, List<int> entityIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithQueryHelper.GetPendingWithNameMap(
                    _conn, orgId, moduleId, entityIds,
                    "safety_kaizen_v2", "safety_kaizen_v2_checks", "safety_kaizen_v2_id",
                    "state", "state_type_id", "category_id", "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's active kaizens that pass the filter, newest first unless a known column is sorted on; a page
        /// when PageNumber and PageLimit are set (PageNumber counts from 1), with the count of all that match.
        /// </summary>
        public async Task<SafetyKaizenV2ListResult> GetAllAsync(int orgId, SafetyKaizenV2FilterParamDto filter)
        {
            var sql = new StringBuilder(SelectResponse + " WHERE sk.organisation_id = @OrgId AND sk.status = @Status");
            var p = new DynamicParameters();
            p.Add("OrgId", orgId);
            p.Add("Status", RecordStatus.Active);

            if (filter.SiteIds != null && filter.SiteIds.Any()) { sql.Append(" AND sk.site_id IN @SiteIds"); p.Add("SiteIds", filter.SiteIds); }
            if (filter.CategoryIds != null && filter.CategoryIds.Any()) { sql.Append(" AND sk.category_id IN @CategoryIds"); p.Add("CategoryIds", filter.CategoryIds); }
            if (filter.StatusTypeIds != null && filter.StatusTypeIds.Any()) { sql.Append(" AND sk.state_type_id IN @StatusTypeIds"); p.Add("StatusTypeIds", filter.StatusTypeIds); }
            if (filter.InitiatedBy != null && filter.InitiatedBy.Any()) { sql.Append(" AND sk.created_by IN @InitiatedBy"); p.Add("InitiatedBy", filter.InitiatedBy); }
            if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any()) { sql.Append(" AND sk.id IN @PendingWithMeIds"); p.Add("PendingWithMeIds", filter.PendingWithMeIds); }
            if (filter.ShowOwnUserId.HasValue) { sql.Append(" AND sk.created_by = @ShowOwnUserId"); p.Add("ShowOwnUserId", filter.ShowOwnUserId); }
            if (filter.FromDate.HasValue) { sql.Append(" AND sk.created_on >= @FromDate"); p.Add("FromDate", filter.FromDate); }
            if (filter.ToDate.HasValue) { sql.Append(" AND sk.created_on <= @ToDate"); p.Add("ToDate", filter.ToDate); }
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                sql.Append(" AND (sk.uid LIKE @SearchTerm OR il.location_name LIKE @SearchTerm OR cc.name LIKE @SearchTerm OR sk.state LIKE @SearchTerm OR u.display_name LIKE @SearchTerm)");
                p.Add("SearchTerm", "%" + filter.SearchTerm.Trim() + "%");
            }
            if (filter.AssociationFilters != null)
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var af = filter.AssociationFilters[i];
                    if (af.TargetRecordIds == null || !af.TargetRecordIds.Any())
                        continue;
                    sql.Append($@" AND EXISTS (SELECT 1 FROM module_record_associations mra
                        WHERE mra.source_record_id = sk.id AND mra.organisation_id = @OrgId
                          AND mra.source_module_id = (SELECT id FROM mimeto_modules WHERE name = 'Safety Kaizen V2' LIMIT 1)
                          AND mra.target_module_id = @TargetModuleId_{i} AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status)");
                    p.Add($"TargetModuleId_{i}", af.TargetModuleId);
                    p.Add($"TargetRecordIds_{i}", af.TargetRecordIds);
                }
            }

            var sorts = new List<string>();
            if (filter.SortingColumn != null && filter.SortingOrder != null)
            {
                for (int i = 0; i < filter.SortingColumn.Count && i < filter.SortingOrder.Count; i++)
                {
                    string column = SortColumn(filter.SortingColumn[i]);
                    if (column != null)
                        sorts.Add(column + (string.Equals(filter.SortingOrder[i], "DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC"));
                }
            }
            sql.Append(sorts.Any() ? " ORDER BY " + string.Join(", ", sorts) : " ORDER BY sk.id DESC");

            string countSql = "SELECT COUNT(1) FROM (" + sql + ") matched";
            bool paged = filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
            if (paged)
            {
                sql.Append(" LIMIT @Offset, @PageLimit");
                p.Add("Offset", (Math.Max(filter.PageNumber.Value, 1) - 1) * filter.PageLimit.Value);
                p.Add("PageLimit", filter.PageLimit.Value);
            }

            return await ExecuteQueryAsync(async connection =>
            {
                var list = (await connection.QueryAsync<SafetyKaizenV2ResponseDto>(sql.ToString(), p).ConfigureAwait(false)).ToList();
                int count = await connection.ExecuteScalarAsync<int>(countSql, p).ConfigureAwait(false);
                return new SafetyKaizenV2ListResult { SafetyKaizenList = list, RecordCount = count };
            }).ConfigureAwait(false);
        }

        /// <summary>The column a list may be sorted on, by the name the client sends; null for any other name.</summary>
        static string SortColumn(string name)
        {
            switch ((name ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid": return "sk.uid";
                case "sitename": return "il.location_name";
                case "categoryname": return "cc.name";
                case "statename": case "state": case "status": return "sk.state";
                case "initiatedbyname": case "initiatedby": return "u.display_name";
                case "createdon": return "sk.created_on";
                case "modifiedon": return "sk.modified_on";
                default: return null;
            }
        }
    }
}
