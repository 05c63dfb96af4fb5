/*
 * Builds permit-to-work figures and fills in derived fields on permit lists for one organisation.
 * The two stats methods read pre-aggregated status counts from the repository and get the
 * organisation's custom status names from the cache, or from the repository on a miss. They then
 * emit one row per configured status, with zero where nothing matched; the job-type variant nests
 * these rows under each job type. ApplyCustomInternalConvertor changes each permit in place, using
 * lookups built once before its loop and one batched user-name query after it. The three
 * BaseResponse methods catch any exception, log it and return a generic error message on the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using NLog;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Returns one PtwJobTypeStat per job type from the repository, each with a count for every
        /// configured status. Errors never propagate: null repository results and exceptions both
        /// yield the same error response.
        /// </summary>
        public async Task<BaseResponse> GetPtwJobTypeStats(DateTime? startDate, DateTime? endDate, int? siteId, int? ptwStatusId, int? ptwTypeId, int orgId, List<int> companyIds, int? designationId, int? permitId, PermitToWorkPaginationParam dynamicFilterParam)
        {
            BaseResponse response = new BaseResponse();

            try
            {
                List<PtwJobTypeDetails> jobTypeNames = _repo.GetPtwJobTypeCounts(orgId);
                List<PtwStatusCountDBO> data = _repo.GetPtwJobTypeAndStatusCounts(
                    startDate: startDate,
                    endDate: endDate,
                    siteId: siteId,
                    ptwStatusId: ptwStatusId,
                    ptwTypeId: ptwTypeId,
                    orgId: orgId,
                    companyIds: companyIds,
                    designationId: designationId,
                    permitId: permitId,
                    dynamicFilterParam: dynamicFilterParam);

                List<PtwCustomStatus> statusNames = new List<PtwCustomStatus>();
                // The key joins the enum name and the org id, so org 12 reads "PtwPreference_12".
                // On a miss the repository result is used but is not written back here, so every
                // miss repeats the fetch.
                PtwPreferences cachedPtwPreferences = CacheManager.Get<PtwPreferences>(CacheKeysEnum.PtwPreference.ToString() + "_" + orgId.ToString());
                if (cachedPtwPreferences != null)
                    statusNames = cachedPtwPreferences.PtwStatusNames;
                else
                {
                    PtwPreferences ptwPreferencesData = await _repo.GetPtwPreferencesByOrgId(orgId);
                    // If the organisation has no preferences, statusNames becomes null; the Select
                    // below then throws, and the catch turns that into the error response.
                    statusNames = ptwPreferencesData?.PtwStatusNames;
                }

                // Both repository calls signal failure by returning null, which is reported the
                // same way as an exception.
                if (jobTypeNames == null || data == null)
                {
                    ServerResponse result = new ServerResponse();
                    result.Messages.Add(new Message(
                        "There was an error retrieving the permit to work statistics. Please contact the Tallow Systems team if the problem persists."));
                    response.SetServerResponse(result, MessageTypeEnum.Error);
                    return response;
                }

                // Example: rows (job 3, status 1, 4), (job 3, status 2, 6) and (job 3, status 9,
                // 2), with status names for 1 and 2 only, give job 3 the stats 4 and 6. Status 9
                // is dropped because only configured statuses produce rows.
                List<PtwJobTypeStat> dashboard =
                    jobTypeNames.Select(jobType =>
                    {
                        // Filtering is lazy, so the job type's rows are scanned again for each
                        // status name; this is cheap only while the count lists stay small.
                        var groupedData = data.Where(x => x.JobTypeId == jobType.JobTypeId);
                        var ptwStatusStats =
                            statusNames
                            .Select(sn => new IncidentReporter.DAL.Models.PtwStatusStat
                            {
                                StatusId = sn.StatusId,
                                PresentTenseName = sn.PresentTenseName,
                                PastTenseName = sn.PastTenseName,
                                TotalPtws = groupedData.Where(x => x.PtwStatusId == sn.StatusId).Sum(x => x.TotalPtws)
                            })
                            .ToList();
                        return new PtwJobTypeStat
                        {
                            JobTypeId = jobType.JobTypeId,
                            JobTypeName = jobType.JobTypeName,
                            TotalPtws = ptwStatusStats.Sum(s => s.TotalPtws),
                            PtwStatusStats = ptwStatusStats
                        };
                    }).ToList();

                response.data = dashboard;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error occurred");

                ServerResponse result = new ServerResponse();
                result.Messages.Add(new Message(
                    "There was an error retrieving the permit to work statistics. Please contact the Tallow Systems team if the problem persists."));
                response.SetServerResponse(result, MessageTypeEnum.Error);
                return response;
            }

            return response;
        }

        /// <summary>
        /// Returns one PtwStatusStat per configured status, optionally without the hold status,
        /// each carrying the summed count of matching rows.
        /// </summary>
        public async Task<BaseResponse> GetPtwStats(DateTime? startDate, DateTime? endDate, int? siteId, int? ptwStatusId, int? ptwTypeId, int orgId, List<int> companyIds, int? designationId, int? permitId, PermitToWorkPaginationParam dynamicFilterParam)
        {
            BaseResponse response = new BaseResponse();

            try
            {

                List<PtwStatusCountDBO> data = _repo.GetPtwCountByStatus(
                    startDate: startDate,
                    endDate: endDate,
                    siteId: siteId,
                    ptwStatusId: ptwStatusId,
                    ptwTypeId: ptwTypeId,
                    orgId: orgId,
                    companyIds: companyIds,
                    designationId: designationId,
                    permitId: permitId,
                    dynamicFilterParam: dynamicFilterParam);

                if (data == null)
                {
                    ServerResponse result = new ServerResponse();
                    result.Messages.Add(new Message(
                        "There was an error retrieving the permit to work statistics. Please contact the Tallow Systems team if the problem persists."));
                    response.SetServerResponse(result, MessageTypeEnum.Error);
                    return response;
                }

                List<PtwCustomStatus> statusNames = new List<PtwCustomStatus>();
                PtwPreferences cachedPtwPreferences = CacheManager.Get<PtwPreferences>(CacheKeysEnum.PtwPreference.ToString() + "_" + orgId.ToString());
                if (cachedPtwPreferences != null)
                    statusNames = cachedPtwPreferences.PtwStatusNames;
                else
                {
                    PtwPreferences ptwPreferencesData = await _repo.GetPtwPreferencesByOrgId(orgId);
                    statusNames = ptwPreferencesData?.PtwStatusNames;
                }

                // Convert.ToBoolean accepts only "true" or "false" after lowering. Any other or
                // missing value throws, and the catch reports it as the generic error.
                if (Convert.ToBoolean(ConfigurationHelper.GetValueFromConfig(ConfigKeys.PtwHoldConfirmEnable).ToLower()))
                {
                    statusNames = GetPtwStatusNamesWithOutHold(statusNames);
                }

                // Statuses with no matching rows still appear, with TotalPtws 0, because the list
                // is driven by statusNames rather than by data.
                List<IncidentReporter.DAL.Models.PtwStatusStat> dashboard =
                    statusNames
                    .Select(sn => new IncidentReporter.DAL.Models.PtwStatusStat
                    {
                        StatusId = sn.StatusId,
                        PresentTenseName = sn.PresentTenseName,
                        PastTenseName = sn.PastTenseName,
                        TotalPtws = data.Where(x => x.PtwStatusId == sn.StatusId).Sum(x => x.TotalPtws)
                    })
                    .ToList();

                response.data = dashboard;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error occurred");

                ServerResponse result = new ServerResponse();
                result.Messages.Add(new Message(
                    "There was an error retrieving the permit to work statistics. Please contact the Tallow Systems team if the problem persists."));
                response.SetServerResponse(result, MessageTypeEnum.Error);
                return response;
            }

            return response;
        }

        /// <summary>
        /// Fills in status names, next expected status, pending-with, validation, worker count and
        /// fallback fields on each permit in data.PermitList. It has no catch, so repository or
        /// lookup failures reach the caller.
        /// </summary>
        public async Task ApplyCustomInternalConvertor(PermitToWorkResult data, int orgId)
        {
            List<PtwCustomStatus> statusNames = new List<PtwCustomStatus>();

            PtwPreferences cachedPtwPreferences = CacheManager.Get<PtwPreferences>(CacheKeysEnum.PtwPreference.ToString() + "_" + orgId.ToString());
            if (cachedPtwPreferences != null)
                statusNames = cachedPtwPreferences.PtwStatusNames;
            else
            {
                PtwPreferences ptwPreferencesData = await _repo.GetPtwPreferencesByOrgId(orgId);
                statusNames = ptwPreferencesData?.PtwStatusNames;
            }
            var customStatusLookup = BuildCustomStatusLookup(statusNames);

            // Reads Id.Value on every permit, so each permit in the list must have an Id before
            // this is called. Validations for all permits are fetched in one call.
            var validationLookup = BuildLatestValidationLookup(await _repo.GetValidationsDetailsByPermitIds(data.PermitList.Select(p => p.Id.Value).ToList()));

            // ToDictionary throws if two active statuses share an Id.
            var statusDict = (await _repo.GetActivePtwStatuses()).ToDictionary(p => p.Id);

            var designations = _repo.GetPtwDesignationsByOrgId(orgId);
            // The default company id is passed to GetDesignationsForPermit for each permit, with
            // the permit's own site and company.
            int defaultCompanyId = _repo.GetDefaultCompany(orgId);

            var designationLookup = BuildDesignationsBySiteAndCompanyLookup(designations);
            var userIdsToResolve = new List<int>();
            foreach (var permit in data.PermitList)
            {
                permit.JobTypeIds = ParsePtwJobTypeIds(permit.JobTypeIdsString);
                permit.JobTypeNames = ParsePtwJobTypeNames(permit.JobTypeNamesString);

                // The enum value of the permit status is used as the key into both the
                // active-status and custom-status lookups. Permits without a match keep their
                // existing values.
                if (statusDict.TryGetValue((int)permit.PermitToWorkStatus, out var status))
                    permit.PtwStatusId = status.Id;
                if (customStatusLookup.TryGetValue((int)permit.PermitToWorkStatus, out var customStatus))
                    permit.PtwStatusCustomName = customStatus.PastTenseName;

                var designationList = PtwBLL.GetDesignationsForPermit(
                    designationLookup,
                    permit.SiteId,
                    permit.CompanyId,
                    defaultCompanyId);

                // Item1 is the next status id and Item2 its default name. The default name is
                // replaced below by the organisation's present-tense custom name when one exists.
                var nextExpectedStatus = GetNextStatusForExport(
                    permit.PermitToWorkStatus,
                    designationList);

                // Set NextExpectedStatusId and NextExpectedStatus
                permit.NextExpectedStatusId = nextExpectedStatus.Item1;
                permit.NextExpectedStatus = nextExpectedStatus.Item2;

                if (nextExpectedStatus.Item1.HasValue && customStatusLookup.TryGetValue(nextExpectedStatus.Item1.Value, out var nextStatus))
                    permit.NextExpectedStatus = nextStatus.PresentTenseName;

                // Assign PTW validation details
                if (permit.Id.HasValue && validationLookup.TryGetValue(permit.Id.Value, out var ptwvalidation))
                    permit.PtwValidation = ptwvalidation;

                // PendingWith is computed after status and validation are set on the permit,
                // because those are set first in the loop.
                permit.PendingWith = GetPendingWith(permit);

                // Sections are obtained once and shared by the worker-count extraction and
                // SetFallbackValuesFromPtwChecks.
                var permitSections = GetOrParsePtwSections(permit);

                // A stored worker count wins; only null or 0 falls back to the count found in the
                // sections. If none is found, the original value stays.
                if (permit.NoOfWorkers == null || permit.NoOfWorkers == 0)
                {
                    var noOfWorkers = ExtractNoOfWorkersFromSections(permitSections);

                    if (noOfWorkers.HasValue)
                        permit.NoOfWorkers = noOfWorkers.Value;
                }

                SetFallbackValuesFromPtwChecks(permit, permitSections);

                // Delayed permits get their pending-with assignment after the general one above.
                // NextExpectedStatusId is read again afterwards so that the custom name matches
                // whatever value ApplyAbandonedPendingWithAssignments left.
                if (permit.PermitToWorkStatus == WorkPermitStatus.ADelayed)
                {
                    ApplyAbandonedPendingWithAssignments(permit);

                    if (permit.NextExpectedStatusId.HasValue && customStatusLookup.TryGetValue(permit.NextExpectedStatusId.Value, out var nextExpectedStatus2))
                    {
                        permit.NextExpectedStatus = nextExpectedStatus2.PresentTenseName;
                    }

                    // User ids are gathered for a single lookup after the loop instead of a query
                    // per permit.
                    if (permit.PendingWithUserId.HasValue && permit.PendingWithUserId > 0)
                    {
                        userIdsToResolve.Add(permit.PendingWithUserId.Value);
                    }
                }

                SetWorkPermitForDate(permit);
            }

            // Only delayed permits with a positive pending user id can cause this query. Ids are
            // deduplicated first.
            if (userIdsToResolve.Any())
            {
                var usersRepo = new UsersRepo(_conn);
                var userNameLookup = usersRepo.GetUserNamesByUserIds(userIdsToResolve.Distinct().ToList());
                foreach (var permit in data.PermitList)
                {
                    // PendingWith is overwritten with the user name only when the lookup holds
                    // that id; otherwise the value set in the first loop stays.
                    if (permit.PermitToWorkStatus == WorkPermitStatus.ADelayed && permit.PendingWithUserId.HasValue && userNameLookup.TryGetValue(permit.PendingWithUserId.Value, out var userName))
                    {
                        permit.PendingWith = userName;
                    }
                }
            }
        }

        /// <summary>
        /// Loads up to Constants.GET_MAX_RESULTS companies for the organisation and returns them
        /// filtered in memory by the pagination parameters.
        /// </summary>
        public async Task<BaseResponse> SearchWithDynamicFields(PermitToWorkPaginationParam permitToWorkPaginationParams, int organisationId)
        {
            BaseResponse response = new BaseResponse();
            try
            {
                List<CompanyDBO> companies = await _repo.GetCompanyListAsync(organisationId, Constants.GET_MAX_RESULTS);
                // A non-zero CompanyId removes the company with that Id from the list.
                if(permitToWorkPaginationParams.CompanyId != 0 && permitToWorkPaginationParams.CompanyId != null)
                {
                    companies = companies.Where(c => c.Id != permitToWorkPaginationParams.CompanyId).ToList();
                }
                if (permitToWorkPaginationParams?.SearchTerm != null)
                {
                    // string.Contains is an ordinal, case-sensitive match, and companies with a
                    // null name are dropped whenever a search term is given.
                    companies = companies.Where(c => c.CompanyName != null && c.CompanyName.Contains(permitToWorkPaginationParams?.SearchTerm)).ToList();
                }
                response.data = companies;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error occurred");

                ServerResponse result = new ServerResponse();
                result.Messages.Add(new Message(
                    "There was an error retrieving the companies."));
                response.SetServerResponse(result, MessageTypeEnum.Error);
                return response;
            }

            return response;
        }
    }
}
