/*
 * Lists, counts, exports and soft-deletes version-2 work permits for an organisation. The list,
 * count and export paths each look up the module id by name and set paging on the filter. Each
 * then passes the filter through ApplyUserScopeToListFilter, which overwrites sites, permit types,
 * pending ids, current user and ShowOwnOnly from the signed-in user's access before the repository
 * query runs. The list path then fills per-row checks, associated modules, pending-with and
 * next-status names, and closure columns. Deletion checks the organisation and the record, then
 * soft-deletes the permit, its checks and its job types in one transaction on the shared
 * connection, and closes that connection afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using IncidentReporter.DAL.Helpers;
using StatusGroupConfigDto = IncidentReporter.DAL.Models.DTOs.Common.StatusGroupConfigDto;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitV2Bll : BaseBLL
    {
        /// <summary>
        /// Same site/type/ShowOwn/ShowPendingWithMe scoping as <see cref="GetWorkPermitsV2Async"/> (list + bulk export).
        /// </summary>
        private void ApplyUserScopeToListFilter(int orgId, int moduleId, WorkPermitV2FilterParamDto filter)
        {
            // Fills sites when the caller gave none; a caller-supplied site list is narrowed to
            // the user's accessible sites here.
            var accessibleSiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(
                orgId,
                _currentUserDetails.CurentUserId);
            // For example, a requested [3, 7] with accessible [7, 9] becomes [7], and a requested
            // [3] with accessible [7] becomes [0].
            if (filter.SiteIds == null || !filter.SiteIds.Any())
            {
                // The accessible list is assigned as returned, so the caller's empty or null
                // request widens to every site the user can reach.
                filter.SiteIds = accessibleSiteIds;
            }
            else
            {
                // An empty list would drop the site filter in the repository, so no accessible site
                // leaves site id 0, which matches no permit.
                filter.SiteIds = filter.SiteIds
                    .Where(id => accessibleSiteIds != null && accessibleSiteIds.Contains(id))
                    .DefaultIfEmpty(0)
                    .ToList();
            }

            // The requested type ids are replaced by the result resolved for this user,
            // organisation and module, so a caller cannot ask for types outside that result.
            filter.WorkPermitTypeId = ResolveAccessibleModuleTypeIds(
                _connectionString,
                _currentUserDetails.CurentUserId,
                orgId,
                moduleId,
                filter.WorkPermitTypeId,
                true);

            // Pending ids are only looked up when the flag is set; otherwise the filter's
            // PendingWithMeWorkPermitIds is left as it arrived.
            if (filter.ShowPendingWithMe)
            {
                var uid = _currentUserDetails.CurentUserId;
                filter.PendingWithMeWorkPermitIds = _workPermitV2Repo.GetPendingWithMeWorkPermitIds(orgId, moduleId, uid);
                // Null-safe on both the join and the count, so a null id list logs as empty with
                // count 0.
                LogInfo(
                    $"[PTW-DEBUG] ShowPendingWithMe: orgId={orgId} moduleId={moduleId} userId={uid} pendingIds={string.Join(",", filter.PendingWithMeWorkPermitIds ?? new List<int>())} count={filter.PendingWithMeWorkPermitIds?.Count ?? 0}",
                    null,
                    nameof(ApplyUserScopeToListFilter));
            }

            // Both values are set from the server side, overwriting anything the caller put in the
            // filter.
            filter.CurrentUserId = _currentUserDetails.CurentUserId;
            filter.ShowOwnOnly = VisibilityQueryHelper.ShouldApplyShowOwnFilter(
                _conn,
                orgId,
                _currentUserDetails.CurentUserId,
                moduleId);
        }


        public async Task<WorkPermitV2ListResponseDto> GetWorkPermitsForBulkExportAsync(int orgId, WorkPermitV2FilterParamDto filter, int maxRecords)
        {
            // A null filter becomes an empty one, so scoping still applies and the export covers
            // every permit the user may see.
            filter = filter ?? new WorkPermitV2FilterParamDto();
            filter.PageNumber = 1;
            // A single first page of maxRecords + 1 rows: with maxRecords 5000 the limit is 5001,
            // so a returned list longer than maxRecords shows that more rows matched than the cap.
            filter.PageLimit = maxRecords + 1;
            var taltetorRepo = new TaltetorRepo(_conn);
            // The module id is looked up by its name on each call, and the same id is passed to
            // scoping and, in the other paths, to the repository.
            var moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit V2");
            ApplyUserScopeToListFilter(orgId, moduleId, filter);
            return await _workPermitV2Repo.GetAllWorkPermitsV2Async(orgId, filter).ConfigureAwait(false);
        }

        /// <summary>Returns workflow-stage summary for PTW V2. Counts scoped to user access (org, site, Work Permit Type, ShowOwn / ShowPendingWithMe from filter).</summary>
        public async Task<BaseResponse> GetWorkPermitV2StatusGroupCountAsync(int orgId, WorkPermitV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var taltetorRepo = new TaltetorRepo(_conn);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit V2");
                var groups = await API.Helpers.StatusGroupCountHelper.GetConfiguredGroupsForOrgAsync(_conn, orgId, moduleId).ConfigureAwait(false);
                // A null group set is reported with the missing-organisation message and a Fail
                // status, before any filter work or count query.
                if (groups == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                filter = filter ?? new WorkPermitV2FilterParamDto();
                // Paging and the status filter are cleared so the counts span every page and every
                // status; keeping a selected status would zero every other group.
                filter.PageNumber = null;
                filter.PageLimit = null;
                filter.WorkPermitStatusId = null;
                ApplyUserScopeToListFilter(orgId, moduleId, filter);

                // These counts run on the filter as scoped above, so they cover the same permits
                // the list would show for the same site, type and visibility settings.
                var countsByState = await _workPermitV2Repo.GetWorkPermitV2CountByStateTypeAsync(orgId, moduleId, filter).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                // The configured groups are combined with the per-state counts to form the
                // response body.
                response.Data = API.Helpers.StatusGroupCountHelper.BuildResponse(groups, countsByState);
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetWorkPermitV2StatusGroupCountAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        public async Task<BaseResponse> GetWorkPermitsV2Async(int orgId, WorkPermitV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                //verify org
                var orgDto = new OrganisationRepo(_conn);
                var orgRepo = await orgDto.GetOrgById(orgId).ConfigureAwait(false);

                // The organisation check runs before any filter or scoping work, so an unknown
                // orgId returns Fail without querying permits.
                if (orgRepo == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                filter = filter ?? new WorkPermitV2FilterParamDto();
                // The page number is only clamped when a positive limit is given: a limit of 20
                // with PageNumber null or 0 gives page 1, while a null or zero limit leaves
                // PageNumber as sent.
                if (filter.PageLimit.HasValue && filter.PageLimit.Value > 0)
                    filter.PageNumber = Math.Max(filter.PageNumber ?? 1, 1);

                var taltetorRepo = new TaltetorRepo(_conn);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit V2");
                ApplyUserScopeToListFilter(orgId, moduleId, filter);

                WorkPermitV2ListResponseDto workPermits = await _workPermitV2Repo.GetAllWorkPermitsV2Async(orgId, filter).ConfigureAwait(false);
                // Checks are normalised in place through the getter and setter pair; the list may
                // be null here, as the null-conditional access allows.
                ActionChecksHelper.NormalizeActionChecksOnList(workPermits?.WorkPermitList, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
                ListPageChecksHelper.NormalizeListPageChecksOnList(workPermits?.WorkPermitList, x => x.ListPageChecks, (x, v) => x.ListPageChecks = v);
                await AttachAssociatedModulesToWorkPermitListAsync(orgId, moduleId, workPermits?.WorkPermitList).ConfigureAwait(false);

                // Name lookups are skipped for an empty or missing list, avoiding repository calls
                // with no ids.
                if (workPermits?.WorkPermitList != null && workPermits.WorkPermitList.Any())
                {
                    var ids = workPermits.WorkPermitList.Select(x => x.Id).ToList();
                    // Both maps are fetched once for all ids on the page instead of once per
                    // permit.
                    var pendingNames = _workPermitV2Repo.GetPendingWithNames(orgId, moduleId, ids);
                    var nextStatusMap = _workPermitV2Repo.GetNextStatusNames(orgId, moduleId, ids);
                    foreach (var item in workPermits.WorkPermitList)
                    {
                        // A permit with no entry in a map gets null rather than keeping any value
                        // it already held.
                        item.PendingWith = pendingNames.TryGetValue(item.Id, out var p) ? p : null;
                        item.NextStatus = nextStatusMap.TryGetValue(item.Id, out var name) ? name : null;
                    }
                }

                await ApplyClosureColumnsAsync(workPermits?.WorkPermitList, orgId, moduleId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = workPermits;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetWorkPermitsV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        public async Task<BaseResponse> DeleteWorkPermitV2ByIdAsync(int orgId, int workPermitId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The record lookup runs before the connection is opened and the transaction
                // begins, so a missing permit returns without starting a transaction.
                var existingWorkPermit = await _workPermitV2Repo.GetWorkPermitV2RecordByIdAsync(orgId, workPermitId).ConfigureAwait(false);
                if (existingWorkPermit == null)
                {
                    response.Message = "Work permit not found for given id";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                var isDeleted = await _workPermitV2Repo.SoftDeleteWorkPermitV2ByIdAsync(
                    orgId,
                    workPermitId,
                    currentUserId,
                    transaction).ConfigureAwait(false);

                // A false result means no header row was soft-deleted; rolling back here leaves
                // checks and job types untouched.
                if (!isDeleted)
                {
                    transaction.Rollback();
                    response.Message = "Work permit not found for given id";
                    return response;
                }

                // Checks and job types are soft-deleted in the same transaction as the header, so
                // either all three changes commit together or none do.
                await _workPermitV2Repo.SoftDeleteWorkPermitV2ChecksByWorkPermitIdAsync(
                    workPermitId,
                    currentUserId,
                    transaction).ConfigureAwait(false);

                await _workPermitV2Repo.SoftDeleteWorkPermitV2JobTypesByWorkPermitIdAsync(
                    workPermitId,
                    currentUserId,
                    transaction).ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Work permit v2 deleted successfully.";
                return response;
            }
            catch (Exception ex)
            {
                // The transaction is only set once BeginTransaction succeeds, so failures before
                // that point skip the rollback.
                if (transaction != null)
                    transaction.Rollback();

                LogError(ex, null, nameof(DeleteWorkPermitV2ByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
            finally
            {
                // The connection is closed on every exit once it is open, including the early
                // not-found return after rollback.
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }
        }
    }
}
