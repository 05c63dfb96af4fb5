/*
 * Reads and writes kaizen records and the checks row attached to each, using Dapper with the SQL
 * written out for each call. Inserts return the new row id through LAST_INSERT_ID, so a caller can
 * insert the record, set that id on the checks entity and insert the checks under the same
 * transaction. Single-record reads and list reads share one column list and one join block, so
 * detail rows and list rows carry the same fields. The list adds its WHERE, ORDER BY and paging
 * through ModuleListQuery. Soft deletes mark rows inactive, and each read whose WHERE is written
 * here matches only active rows.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The kaizen records (safety_kaizen_v2) and their checks (safety_kaizen_v2_checks) as SafetyKaizenV2Bll reads and
    /// writes them, in the shape of the other V2 modules' repositories. Each call runs on the repository's own connection,
    /// except a write given the caller's transaction, which runs on that transaction's connection.
    /// </summary>
    public partial class SafetyKaizenV2Repo
    {
        /// <summary>
        /// Column aliases match the Dbo property names so Dapper maps them by name. The text stops
        /// before FROM, so the caller appends a FROM that defines the alias sk.
        /// </summary>
        const string SelectRecord = @"
                SELECT sk.id AS Id, sk.organisation_id AS OrganisationId, sk.site_id AS SiteId, sk.category_id AS CategoryId,
                       sk.uid AS Uid, sk.state AS State, sk.state_type_id AS StateTypeId,
                       sk.created_on AS CreatedOn, sk.modified_on AS ModifiedOn, sk.created_by AS CreatedBy,
                       sk.modified_by AS ModifiedBy, sk.status AS Status";

        /// <summary>
        /// Holds no SELECT keyword, so it can follow "SELECT" in GetDetailsByIdAsync and also be
        /// handed to the list query. The il, cc, u and chk names resolve only with ResponseJoins
        /// after it. The three check columns come back as raw strings in the ...String properties.
        /// </summary>
        const string ResponseColumns = @"
                       sk.id AS Id, sk.organisation_id AS OrganisationId, sk.site_id AS SiteId, il.location_name AS SiteName,
                       sk.category_id AS CategoryId, cc.name AS CategoryName, sk.uid AS Uid, sk.state AS StateName,
                       sk.state_type_id AS StateTypeId, u.display_name AS InitiatedByName,
                       sk.created_on AS CreatedOn, sk.modified_on AS ModifiedOn, sk.created_by AS CreatedBy,
                       sk.modified_by AS ModifiedBy, sk.status AS Status,
                       chk.checks AS ChecksString, chk.action_checks AS ActionChecksString, chk.list_page_checks AS ListPageChecksString";

        const string ResponseJoins = @"
                FROM safety_kaizen_v2 sk
                LEFT JOIN incident_locations il ON il.id = sk.site_id
                LEFT JOIN category_configurations cc ON cc.id = sk.category_id
                LEFT JOIN users u ON u.id = sk.created_by
                LEFT JOIN safety_kaizen_v2_checks chk ON chk.safety_kaizen_v2_id = sk.id AND chk.status = @Status";

        /// <summary>
        /// The INSERT and SELECT LAST_INSERT_ID() go in one command, so the id read is the one this
        /// insert generated on that connection. Status and all audit fields come from the entity as
        /// given; nothing here defaults them.
        /// </summary>
        public async Task<int> InsertAsync(SafetyKaizenV2Dbo entity, IDbTransaction transaction = null)
        {
            return await ExecuteQueryAsync(transaction, connection => connection.ExecuteScalarAsync<int>(@"
                INSERT INTO safety_kaizen_v2
                    (organisation_id, site_id, category_id, uid, state, state_type_id,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@OrganisationId, @SiteId, @CategoryId, @Uid, @State, @StateTypeId,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", entity, transaction)).ConfigureAwait(false);
        }

        /// <summary>
        /// SafetyKaizenV2Id must already hold the kaizen id returned by InsertAsync. Passing the
        /// same transaction to both calls lets the record and its checks commit or roll back
        /// together.
        /// </summary>
        public async Task<int> InsertChecksAsync(SafetyKaizenV2ChecksDbo checks, IDbTransaction transaction = null)
        {
            return await ExecuteQueryAsync(transaction, connection => connection.ExecuteScalarAsync<int>(@"
                INSERT INTO safety_kaizen_v2_checks
                    (safety_kaizen_v2_id, organisation_id, checks, action_checks, list_page_checks,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@SafetyKaizenV2Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                     @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", checks, transaction)).ConfigureAwait(false);
        }

        /// <summary>The active kaizen of the organisation, or null.</summary>
        public async Task<SafetyKaizenV2Dbo> GetByIdAsync(int orgId, int id)
        {
            // Because of the organisation and status filters, an id from another organisation and
            // a soft-deleted kaizen both give null.
            return await ExecuteQueryAsync(connection => connection.QueryFirstOrDefaultAsync<SafetyKaizenV2Dbo>(
                SelectRecord + @"
                FROM safety_kaizen_v2 sk
                WHERE sk.id = @Id AND sk.organisation_id = @OrgId AND sk.status = @Status",
                new { Id = id, OrgId = orgId, Status = RecordStatus.Active })).ConfigureAwait(false);
        }

        /// <summary>
        /// The id is the kaizen's id, matched against safety_kaizen_v2_id, not the checks row's own
        /// id. LIMIT 1 returns a single row should more than one active row exist, and the result
        /// is null when there is none.
        /// </summary>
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
        public async Task<int> UpdateAsync(SafetyKaizenV2Dbo entity, IDbTransaction transaction = null)
        {
            // The WHERE matches id and organisation but not status, and the returned count is the
            // number of rows changed, so an id from another organisation gives 0.
            return await ExecuteQueryAsync(transaction, connection => connection.ExecuteAsync(@"
                UPDATE safety_kaizen_v2
                SET site_id = @SiteId, category_id = @CategoryId, state = @State, state_type_id = @StateTypeId,
                    modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE id = @Id AND organisation_id = @OrganisationId", entity, transaction)).ConfigureAwait(false);
        }

        /// <summary>Returns the number of checks rows changed; 0 when the kaizen has no active checks row.</summary>
        public async Task<int> UpdateChecksAsync(int orgId, int id, string checks, string actionChecks, string listPageChecks,
            int modifiedBy, DateTime modifiedOn, IDbTransaction transaction = null)
        {
            // COALESCE keeps the stored checks when checks is null, while action_checks and
            // list_page_checks are always overwritten, nulls included. For example, passing null,
            // "a", null leaves checks as it was, sets action_checks to "a" and clears
            // list_page_checks.
            return await ExecuteQueryAsync(transaction, connection => connection.ExecuteAsync(@"
                UPDATE safety_kaizen_v2_checks
                SET checks = COALESCE(@Checks, checks), action_checks = @ActionChecks, list_page_checks = @ListPageChecks,
                    modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE safety_kaizen_v2_id = @Id AND organisation_id = @OrgId AND status = @Status",
                new
                {
                    Id = id, OrgId = orgId, Checks = checks, ActionChecks = actionChecks, ListPageChecks = listPageChecks,
                    ModifiedOn = modifiedOn, ModifiedBy = modifiedBy, Status = RecordStatus.Active
                }, transaction)).ConfigureAwait(false);
        }

        /// <summary>
        /// The single Status value filters both the kaizen and, through ResponseJoins, its checks
        /// row. An active kaizen with no active checks row is still returned, with null check
        /// strings.
        /// </summary>
        public async Task<SafetyKaizenV2ResponseDto> GetDetailsByIdAsync(int orgId, int id)
        {
            return await ExecuteQueryAsync(connection => connection.QueryFirstOrDefaultAsync<SafetyKaizenV2ResponseDto>(
                "SELECT" + ResponseColumns + ResponseJoins + @"
                WHERE sk.id = @Id AND sk.organisation_id = @OrgId AND sk.status = @Status
                LIMIT 1",
                new { Id = id, OrgId = orgId, Status = RecordStatus.Active })).ConfigureAwait(false);
        }

        public async Task<int> DeleteChecksAsync(int orgId, int id, int modifiedBy)
        {
            // Unlike SoftDeleteAsync, the modification time is taken here as DateTime.UtcNow, and
            // the method has no transaction parameter. Only active checks rows of the kaizen
            // within the organisation match, so the count is 0 when there is none.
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
            // Only the kaizen row is marked inactive and its checks row is left as it is;
            // DeleteChecksAsync is the call that marks the checks row inactive.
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
            return await ExistingUids("safety_kaizen_v2", orgId).ConfigureAwait(false);
        }

        public List<int> GetPendingWithMeKaizenIds(int orgId, int moduleId, int currentUserId)
        {
            // This method is synchronous, unlike the rest of this file. The ids it returns can be
            // set as the list filter's PendingWithMeIds, which GetAllAsync turns into an IN on
            // sk.id.
            return PendingWithMeIds(orgId, moduleId, currentUserId, "safety_kaizen_v2", "safety_kaizen_v2_checks", "safety_kaizen_v2_id", "state", "state_type_id");
        }

        public Dictionary<int, string> GetPendingWithNames(int orgId, int moduleId, List<int> entityIds)
        {
            return PendingWithNames(orgId, moduleId, entityIds, "safety_kaizen_v2", "safety_kaizen_v2_checks", "safety_kaizen_v2_id", "state", "state_type_id");
        }

        /// <summary>
        /// The organisation's active kaizens that pass the filter, newest first unless a known column is sorted on; a page
        /// when PageNumber and PageLimit are set (PageNumber counts from 1), with the count of all that match.
        /// </summary>
        public async Task<SafetyKaizenV2ListResult> GetAllAsync(int orgId, SafetyKaizenV2FilterParamDto filter)
        {
            // The filter is built on ModuleListQuery with the alias sk and the organisation id,
            // and each In call pairs a column with the parameter name its values bind to. The
            // search covers the site, category and creator names, which exist only through the
            // joins in ResponseJoins.
            var list = new ModuleListQuery("sk", orgId);
            list.In("sk.site_id", "SiteIds", filter.SiteIds);
            list.In("sk.category_id", "CategoryIds", filter.CategoryIds);
            list.In("sk.state_type_id", "StatusTypeIds", filter.StatusTypeIds);
            list.In("sk.created_by", "InitiatedBy", filter.InitiatedBy);
            list.In("sk.id", "PendingWithMeIds", filter.PendingWithMeIds);
            list.Owner("sk.created_by", filter.ShowOwnUserId);
            list.Period("sk.created_on", filter.FromDate, filter.ToDate);
            list.Search(filter.SearchTerm, "sk.uid", "il.location_name", "cc.name", "sk.state", "u.display_name");
            if (filter.AssociationFilters != null)
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var af = filter.AssociationFilters[i];
                    // A filter with no target ids is skipped, so it adds no restriction rather
                    // than matching nothing.
                    if (af.TargetRecordIds == null || !af.TargetRecordIds.Any())
                        continue;
                    // Each association filter adds its own EXISTS condition through list.And.
                    // Suffixing the parameter names with the loop index keeps them apart: the
                    // second filter binds @TargetModuleId_1 and @TargetRecordIds_1. The source
                    // module is found by its name in mimeto_modules.
                    list.And($@"EXISTS (SELECT 1 FROM module_record_associations mra
                        WHERE mra.source_record_id = sk.id AND mra.organisation_id = @OrgId
                          AND mra.source_module_id = (SELECT id FROM mimeto_modules WHERE name = 'Safety Kaizen V2' LIMIT 1)
                          AND mra.target_module_id = @TargetModuleId_{i} AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status)");
                    list.Parameters.Add($"TargetModuleId_{i}", af.TargetModuleId);
                    list.Parameters.Add($"TargetRecordIds_{i}", af.TargetRecordIds);
                }
            }

            var sorts = new List<string>();
            if (filter.SortingColumn != null && filter.SortingOrder != null)
            {
                // Columns and orders are paired by index, and the loop stops at the shorter list,
                // so three columns with two orders give at most two sort terms. Names that
                // SortColumn does not know are dropped, and any order other than DESC, in any
                // letter case, becomes ASC.
                for (int i = 0; i < filter.SortingColumn.Count && i < filter.SortingOrder.Count; i++)
                {
                    string column = SortColumn(filter.SortingColumn[i]);
                    if (column != null)
                        sorts.Add(column + (string.Equals(filter.SortingOrder[i], "DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC"));
                }
            }
            // Paging needs both values and a limit above 0. The offset clamps PageNumber to at
            // least 1: page 3 with limit 20 gives offset 40, and page 0 gives offset 0. Unpaged
            // calls pass 0 for both offset and limit, and with no usable sort term the list falls
            // back to sk.id DESC, highest id first.
            bool paged = filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
            var result = await ExecuteQueryAsync(connection => list.RunAsync<SafetyKaizenV2ResponseDto>(connection, ResponseColumns, ResponseJoins,
                sorts.Any() ? string.Join(", ", sorts) : "sk.id DESC",
                paged ? (Math.Max(filter.PageNumber.Value, 1) - 1) * filter.PageLimit.Value : 0, paged ? filter.PageLimit.Value : 0)).ConfigureAwait(false);
            return new SafetyKaizenV2ListResult { SafetyKaizenList = result.Rows, RecordCount = result.Count };
        }

        /// <summary>The column a list may be sorted on, by the name the client sends; null for any other name.</summary>
        static string SortColumn(string name)
        {
            // Matching ignores letter case and surrounding spaces, and null becomes empty and
            // falls to the default. For example, " SiteName " maps to il.location_name. "state"
            // and "status" both sort on the state text sk.state, not on the record status column.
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
