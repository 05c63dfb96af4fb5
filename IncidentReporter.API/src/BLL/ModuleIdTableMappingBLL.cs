/*
 * Serves the business layer for module-to-table mappings and for the associated-module history
 * lookup. The mapping calls go through a ModuleIdTableMappingRepo built once per instance from the
 * connection string. Each public method wraps its work in a try/catch that turns any exception
 * into an Error response with a generic message and a LogError call inherited from BaseBLL. The
 * history lookup validates the filter, sets the page size, opens its own MySqlConnection, and
 * passes that connection and a ModuleRecordAssociationsRepo to either the primary or the secondary
 * (composite) path. Both paths finish in BuildDtoListAsync, which loads target rows for lists of
 * ids and shapes them into DTOs in the order of those ids.
 */
namespace IncidentReporter.API.BLL
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System.Threading.Tasks;
    using IncidentReporter.API.Models;
    using IncidentReporter.DAL.Helpers;
    using IncidentReporter.DAL.Models;
    using IncidentReporter.DAL.Models.DTOs.AssociatedModuleHistory;
    using IncidentReporter.DAL.Repositories;
    using MySql.Data.MySqlClient;

    public class ModuleIdTableMappingBLL : BaseBLL
    {
        /// <summary>
        /// Caller identity written into CreatedBy and ModifiedBy on insert. Only the two-argument
        /// constructor sets it, so InsertModuleIdTableMappingRecord needs an instance built that
        /// way.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// Page sizes outside 1..MaxPageLimit are replaced by DefaultPageLimit rather than capped.
        /// A request for 500 gets 10, not 100.
        /// </summary>
        private const int MaxPageLimit = 100;
        private const int DefaultPageLimit = 10;

        private readonly ModuleIdTableMappingRepo _moduleIdTableMappingRepo;
        private readonly MySqlConnection _conn;

        public ModuleIdTableMappingBLL(string connectionString, RequestParams currentUserDetails)
        {
            this._connectionString = connectionString;
            this._moduleIdTableMappingRepo = new ModuleIdTableMappingRepo(this._connectionString);
            this._conn = new MySqlConnection(this._connectionString);
            this._currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Leaves _currentUserDetails null. The read methods and the history lookup never read that
        /// field, so they work with this constructor.
        /// </summary>
        public ModuleIdTableMappingBLL(string connectionString)
        {
            this._connectionString = connectionString;
            this._moduleIdTableMappingRepo = new ModuleIdTableMappingRepo(this._connectionString);
            this._conn = new MySqlConnection(this._connectionString);
        }

        /// <summary>
        /// Keeps one mapping per module id by looking it up before inserting. A match returns Error
        /// with nothing written. On success, Data carries the id returned by the repo plus the
        /// stored fields.
        /// </summary>
        public async Task<BaseResponse> InsertModuleIdTableMappingRecord(ModuleIdTableMappingDTO request)
        {
            // Starts as Fail, but every path below sets Error or Success before returning, so Fail
            // is never what the caller receives.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                ModuleIdTableMappingDbo existing = await _moduleIdTableMappingRepo.GetModuleIdTableMappingByModuleId(request.ModuleId);
                if (existing != null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "A record already exists for the given module id.";
                    return response;
                }

                // Both audit pairs start out equal: the same user id in each, and CreatedOn and
                // ModifiedOn taken from two UtcNow reads.
                ModuleIdTableMappingDbo record = new ModuleIdTableMappingDbo
                {
                    ModuleId = request.ModuleId,
                    TableName = request.TableName,
                    EntityIdColumnName = request.EntityIdColumnName,
                    CreatedBy = this._currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = this._currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow
                };

                int id = await _moduleIdTableMappingRepo.InsertModuleIdTableMappingRecord(record);
                response.Status = ResponseStatus.Success;
                response.Message = "Record inserted successfully.";
                response.Data = new
                {
                    Id = id,
                    record.ModuleId,
                    record.TableName,
                    record.EntityIdColumnName,
                    record.CreatedBy
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, "InsertModuleIdTableMappingRecord");
            }
            return response;
        }

        /// <summary>
        /// A missing mapping is reported as Error, not as Success with empty data. Data exposes
        /// only the module id, table name and entity id column, without the audit fields.
        /// </summary>
        public async Task<BaseResponse> GetModuleIdTableMappingByModuleId(int moduleId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var result = await _moduleIdTableMappingRepo.GetModuleIdTableMappingByModuleId(moduleId);
                if (result != null)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "Record fetched successfully.";
                    response.Data = new
                    {
                        result.ModuleId,
                        result.TableName,
                        result.EntityIdColumnName
                    };
                }
                else
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No record found for the given module id.";
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, "GetModuleIdTableMappingByModuleId");
            }
            return response;
        }

        /// <summary>
        /// Data is the repo result as returned, so an empty set of mappings still reports Success.
        /// </summary>
        public async Task<BaseResponse> GetAllModuleIdTableMappings()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var result = await _moduleIdTableMappingRepo.GetAllModuleIdTableMappings();
                response.Status = ResponseStatus.Success;
                response.Message = "Records fetched successfully.";
                response.Data = result;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, "GetAllModuleIdTableMappings");
            }
            return response;
        }

        /// <summary>
        /// Rejects a null filter or non-positive source or target module ids before any connection
        /// is opened. Page size examples: 0 becomes 10, 50 stays 50, and 101 becomes 10.
        /// </summary>
        public async Task<BaseResponse> GetAssociatedModuleHistoryAsync(int orgId, AssociatedModuleHistoryFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (filter == null || filter.SourceModuleId <= 0 || filter.TargetModuleId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "SourceModuleId and TargetModuleId are required.";
                    return response;
                }

                int pageLimit = (filter.PageLimit <= 0 || filter.PageLimit > MaxPageLimit)
                    ? DefaultPageLimit
                    : filter.PageLimit;

                // Secondary mode needs both a composite module id and at least one composite
                // record id. A composite module id with a null or empty record list falls through
                // to the primary path.
                bool isSecondary = filter.CompositeModuleId.HasValue && filter.CompositeRecordId != null && filter.CompositeRecordId.Count > 0;

                // This connection is shared by every ModuleRecordAssociationsRepo call in the
                // chosen path. It is disposed when that path returns, so the helpers must finish
                // all their work on it before then.
                using (var conn = new MySqlConnection(this._connectionString))
                {
                    await conn.OpenAsync();
                    var repo = new ModuleRecordAssociationsRepo(conn);

                    if (isSecondary)
                    {
                        // Returning from inside the using block still disposes the connection, but
                        // only after the awaited helper has completed.
                        return await HandleSecondaryAsync(orgId, filter, pageLimit, repo, conn, response);
                    }

                    return await HandlePrimaryAsync(orgId, filter, pageLimit, repo, conn, response);
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, "GetAssociatedModuleHistoryAsync");
            }
            // Reached only after the catch block has set the Error status.
            return response;
        }

        /// <summary>
        /// Primary path. It requires source record ids, checks that the organisation allows the
        /// source-to-target module pair, and requires a table config for the target module. It then
        /// fetches one page of history and expands the ids into DTOs. Each failed step returns
        /// Error with its own message.
        /// </summary>
        private async Task<BaseResponse> HandlePrimaryAsync(
            int orgId,
            AssociatedModuleHistoryFilter filter,
            int pageLimit,
            ModuleRecordAssociationsRepo repo,
            MySqlConnection conn,
            BaseResponse response)
        {
            if (filter.SourceRecordId == null || filter.SourceRecordId.Count == 0)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "SourceRecordId is required for primary lookup.";
                return response;
            }

            bool allowed = await repo.IsAssociationPairAllowedAsync(orgId, filter.SourceModuleId, filter.TargetModuleId, conn);
            if (!allowed)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "Association not allowed for this module pair in the given organisation.";
                return response;
            }

            ModuleTableConfigDbo targetCfg = await repo.GetModuleTableConfigAsync(filter.TargetModuleId, conn);
            if (targetCfg == null)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "Target module is not registered for history lookup.";
                return response;
            }

            // The page supplies two id lists and a TotalCount. Only ids are used here; the full
            // rows are loaded later by BuildDtoListAsync.
            AssociationHistoryPage page = await repo.FetchAssociationHistoryFirstLastAsync(
                orgId,
                filter.SourceModuleId,
                filter.SourceRecordId,
                filter.TargetModuleId,
                pageLimit,
                targetCfg.TableName,
                filter.From,
                filter.To,
                filter.Site,
                conn);

            // A table with no entry in the route map leaves portalRoute null, and the DTOs then
            // carry a null Link.
            ModuleAssociationConstants.PORTAL_ROUTE_MAP.TryGetValue(targetCfg.TableName, out string portalRoute);

            // In this path TargetModuleRecordId is not passed to the fetch; it only chooses the
            // response shape. With it, both FirstRecords and LastRecords are filled. Without it,
            // LastRecordIds alone become Records.
            bool cursorMode = filter.TargetModuleRecordId.HasValue;

            var result = new AssociatedModuleHistoryResponseDto
            {
                TotalCount = page.TotalCount,
                PageLimit = pageLimit
            };

            if (cursorMode)
            {
                result.FirstRecords = await BuildDtoListAsync(repo, targetCfg, page.FirstRecordIds, orgId, portalRoute, conn);
                result.LastRecords = await BuildDtoListAsync(repo, targetCfg, page.LastRecordIds, orgId, portalRoute, conn);
            }
            else
            {
                result.Records = await BuildDtoListAsync(repo, targetCfg, page.LastRecordIds, orgId, portalRoute, conn);
            }

            response.Status = ResponseStatus.Success;
            response.Message = "Associated module history fetched successfully.";
            response.Data = result;
            return response;
        }

        /// <summary>
        /// Secondary path: finds target-module records linked to the given composite records. It
        /// tries the module record association lookup first and falls back to a lookup through the
        /// target's checks table.
        /// </summary>
        private async Task<BaseResponse> HandleSecondaryAsync(
            int orgId,
            AssociatedModuleHistoryFilter filter,
            int pageLimit,
            ModuleRecordAssociationsRepo repo,
            MySqlConnection conn,
            BaseResponse response)
        {
            ModuleTableConfigDbo targetCfg = await repo.GetModuleTableConfigAsync(filter.TargetModuleId, conn);

            ModuleIdTableMappingDbo mapping = null;
            // With no stored table config, one is built from the mapping. The table referenced by
            // the mapping's entity id column becomes the target table, names come from the "uid"
            // column, and a blank display name falls back to the text "Module " plus the id, e.g.
            // "Module 42".
            if (targetCfg == null)
            {
                // The mapping fetched here is kept, so the fallback below does not query it a
                // second time.
                mapping = await _moduleIdTableMappingRepo.GetModuleIdTableMappingByModuleId(filter.TargetModuleId);
                if (mapping != null)
                {
                    string referencedTable = await repo.GetReferencedTableAsync(
                        mapping.TableName,
                        mapping.EntityIdColumnName,
                        conn);

                    if (!string.IsNullOrWhiteSpace(referencedTable))
                    {
                        // This repo is built from the connection string rather than from the open
                        // conn passed down this path.
                        string moduleName = new TaltetorRepo(this._connectionString)
                            .GetMimetoModuleNameByModuleId(filter.TargetModuleId);

                        targetCfg = new ModuleTableConfigDbo
                        {
                            MimetoModuleId = filter.TargetModuleId,
                            TableName = referencedTable,
                            NameColumn = "uid",
                            ModuleDisplayName = !string.IsNullOrWhiteSpace(moduleName) ? moduleName : $"Module {filter.TargetModuleId}",
                            Status = (int)RecordStatus.Active
                        };
                    }
                }

                // Continues only with a stored or a built config. A missing mapping or a blank
                // referenced table ends the lookup here.
                if (targetCfg == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Target module is not registered for history lookup.";
                    return response;
                }
            }

            bool cursorMode = filter.TargetModuleRecordId.HasValue;
            AssociationHistoryPage page = null;
            bool usedMra = false;

            // Try MRA first (records that have MRA association to composite)
            bool compositePairAllowed = await repo.IsAssociationPairAllowedAsync(
                orgId,
                filter.TargetModuleId,
                filter.CompositeModuleId.Value,
                conn);

            // The pair checked here is target-to-composite, the reverse direction of the primary
            // path's source-to-target check. If it is not allowed, the fallback below runs.
            if (compositePairAllowed)
            {
                page = await repo.FetchCompositeReverseLookupFirstLastAsync(
                    orgId,
                    filter.TargetModuleId,
                    filter.CompositeModuleId.Value,
                    filter.CompositeRecordId,
                    pageLimit,
                    targetCfg.TableName,
                    filter.From,
                    filter.To,
                    filter.Site,
                    filter.TargetModuleCategoryId,
                    filter.TargetModuleCheckId,
                    conn);

                // How an MRA result counts as found depends on the mode. Cursor mode looks for any
                // returned ids; list mode looks at TotalCount. An empty result here leaves usedMra
                // false, and the page is then replaced by the fallback result.
                bool mraHasResults = cursorMode
                    ? (page.FirstRecordIds.Count > 0 || page.LastRecordIds.Count > 0)
                    : page.TotalCount > 0;

                if (mraHasResults)
                {
                    usedMra = true;
                }
            }

            // Fallback: JSON checks lookup
            if (!usedMra)
            {
                // The fallback reads the checks table named by the mapping, so the mapping is
                // fetched here unless the config step above already loaded it.
                if (mapping == null)
                {
                    mapping = await _moduleIdTableMappingRepo.GetModuleIdTableMappingByModuleId(filter.TargetModuleId);
                }

                if (mapping == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Target module checks table not configured for history lookup.";
                    return response;
                }

                // Unlike the MRA fetch, this call receives TargetModuleRecordId and the mapping's
                // table and entity id column. It takes no TargetModuleCheckId and no target module
                // id.
                page = await repo.FetchByChecksJsonFirstLastAsync(
                    orgId,
                    filter.CompositeModuleId.Value,
                    filter.CompositeRecordId,
                    pageLimit,
                    targetCfg.TableName,
                    mapping.TableName,
                    mapping.EntityIdColumnName,
                    filter.From,
                    filter.To,
                    filter.Site,
                    filter.TargetModuleCategoryId,
                    filter.TargetModuleRecordId,
                    conn);
            }

            // On cursor pages, compute TotalCount from the records actually returned.
            if (cursorMode)
            {
                // The count becomes the number of ids on this page. Example: 3 first and 4 last
                // ids give TotalCount 7, replacing the count reported by the fetch.
                page.TotalCount = page.FirstRecordIds.Count + page.LastRecordIds.Count;
            }

            ModuleAssociationConstants.PORTAL_ROUTE_MAP.TryGetValue(targetCfg.TableName, out string portalRoute);

            // Build composite match map if MRA path was used
            Dictionary<int, List<int>> compositeMatchMap = null;
            // The match map is built only when MRA results were used. After the JSON fallback it
            // stays null, so MatchedCompositeIds is null on every DTO.
            if (usedMra)
            {
                // Merges both id lists without repeats, so an id found in both is queried once.
                // For example, [1,2] and [2,3] give [1,2,3]. Contains scans the list, so the cost
                // grows with the square of the page size.
                var allTargetIds = new List<int>(page.FirstRecordIds);
                foreach (int id in page.LastRecordIds)
                {
                    if (!allTargetIds.Contains(id))
                    {
                        allTargetIds.Add(id);
                    }
                }
                compositeMatchMap = await repo.GetCompositeMatchMapAsync(
                    orgId,
                    filter.TargetModuleId,
                    filter.CompositeModuleId.Value,
                    allTargetIds,
                    filter.CompositeRecordId,
                    conn);
            }

            // Unlike the primary response, this one also returns the CompositeModuleId from the
            // filter.
            var result = new AssociatedModuleHistoryResponseDto
            {
                TotalCount = page.TotalCount,
                PageLimit = pageLimit,
                CompositeModuleId = filter.CompositeModuleId
            };

            if (cursorMode)
            {
                result.FirstRecords = await BuildDtoListAsync(repo, targetCfg, page.FirstRecordIds, orgId, portalRoute, conn, compositeMatchMap);
                result.LastRecords = await BuildDtoListAsync(repo, targetCfg, page.LastRecordIds, orgId, portalRoute, conn, compositeMatchMap);
            }
            else
            {
                result.Records = await BuildDtoListAsync(repo, targetCfg, page.LastRecordIds, orgId, portalRoute, conn, compositeMatchMap);
            }

            response.Status = ResponseStatus.Success;
            response.Message = "Associated module history fetched successfully.";
            response.Data = result;
            return response;
        }

        /// <summary>
        /// Loads target rows for all ids in one repo call, then walks the ids in their given order.
        /// Output therefore follows page order, not the order in which rows come back. Ids with no
        /// matching row are dropped without notice. A null or empty list returns an empty list with
        /// no query.
        /// </summary>
        private async Task<List<AssociatedModuleHistoryDto>> BuildDtoListAsync(
            ModuleRecordAssociationsRepo repo,
            ModuleTableConfigDbo targetCfg,
            List<int> recordIds,
            int orgId,
            string portalRoute,
            MySqlConnection conn,
            Dictionary<int, List<int>> compositeMatchMap = null)
        {
            var dtos = new List<AssociatedModuleHistoryDto>();
            if (recordIds == null || recordIds.Count == 0)
            {
                return dtos;
            }

            List<TargetRecordRow> targetRows = await repo.FetchTargetRecordsAsync(targetCfg, recordIds, conn);
            // ToDictionary throws if two rows share a RecordId. That exception reaches the public
            // method's catch and yields the generic error response.
            var lookup = targetRows.ToDictionary(r => r.RecordId, r => r);

            foreach (int id in recordIds)
            {
                if (lookup.TryGetValue(id, out TargetRecordRow row))
                {
                    List<int> matchedIds = null;
                    // If there is no map, or the id is absent from it, matchedIds stays null.
                    compositeMatchMap?.TryGetValue(id, out matchedIds);

                    // Link fills the route template by plain text replacement. A route
                    // "/org/{orgId}/item/{id}" with organisation 5 and record 12 becomes
                    // "/org/5/item/12".
                    dtos.Add(new AssociatedModuleHistoryDto
                    {
                        ModuleId = targetCfg.MimetoModuleId,
                        ModuleName = targetCfg.ModuleDisplayName,
                        RecordId = row.RecordId,
                        Uid = row.Uid,
                        Name = row.Name,
                        Status = row.Status,
                        CreatedOn = row.CreatedOn,
                        SiteId = row.SiteId,
                        Link = !string.IsNullOrWhiteSpace(portalRoute)
                            ? portalRoute.Replace("{orgId}", orgId.ToString()).Replace("{id}", row.RecordId.ToString())
                            : null,
                        MatchedCompositeIds = matchedIds
                    });
                }
            }

            return dtos;
        }
    }
}
