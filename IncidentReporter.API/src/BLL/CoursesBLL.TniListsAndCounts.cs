/*
 * Builds the service responses for TNI listing and dropdowns and for the course and training
 * dashboard counts, and also generates TNI UIDs and removes users from TNI batches when they
 * overlap a course batch. Each public method starts with a Fail response, fills Data and sets
 * Success on the normal path, and turns any exception into an Error response after logging it. The
 * list and count methods share one pipeline. They resolve the organisation's time zone and widen
 * the filter's dates to whole local days in UTC through ApplyDateFilters. The count methods then
 * read the organisation's PageFlags preferences for the duration criteria and the counted role IDs
 * before querying the repository. ApplyDateFilters changes the filter object it is given, so it
 * runs once, before the filter reaches the repository.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Returns one page of TNIs for the organisation, each with its course names. A missing
        /// organisation gives a 404 with Fail status rather than an exception.
        /// </summary>
        public async Task<BaseResponse> GetTniListAsync(TniFilters filter, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is replaced with defaults so that paging and date handling below
                // can run without null checks.
                if(filter == null)
                {
                    filter = new TniFilters();
                }
                var orgRepo = new OrganisationRepo(_conn);
                var currentOrg = await orgRepo.GetOrgById(orgId);
                if (currentOrg == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // FindSystemTimeZoneById throws for an unknown zone ID, which ends in the catch as
                // an Error response.
                var orgTimeZoneName = orgRepo.GetTimeZoneByOrgId(orgId);
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZoneName);

                ApplyDateFilters(filter, timeZone);
                // The requested page size is capped at the MAX_PAGE_LIMIT app setting.
                var maxLimitConfig = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = filter.PageLimit > maxLimitConfig ? maxLimitConfig : filter.PageLimit;
                // PageNumber is changed from a 1-based page to a row offset: page 3 with limit 20
                // gives (3 - 1) * 20 = 40 rows skipped, and page 1 gives 0. From here on the
                // filter holds an offset, not a page.
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;

                var tnisDTO = await _repo.GetTniListAsync(filter, orgId);
                // Course names for every TNI on the page are fetched in one call and keyed by TNI
                // ID. An empty page skips that query.
                var courseNamesByTni = tnisDTO?.Tnis.Any() == true ? _repo.GetCourseNamesByTniIds(tnisDTO.Tnis.Select(t => t.Id).ToList(), orgId) : new Dictionary<int, List<string>>();
                foreach (var tni in tnisDTO.Tnis)
                {
                    // A TNI with no linked course gets an empty list rather than null, so callers
                    // can always enumerate CourseNames.
                    if (courseNamesByTni.ContainsKey(tni.Id))
                    {
                        tni.CourseNames = courseNamesByTni[tni.Id];
                    }
                    else
                    {
                        tni.CourseNames = new List<string>();
                    }
                }
                response.Status = ResponseStatus.Success;
                response.Data = tnisDTO;
            }
            catch (Exception e)
            {
                LogError(e);
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }
        /// <summary>
        /// Returns the organisation's TNI dropdown items as the repository loads them, with no
        /// filtering or paging here.
        /// </summary>
        public async Task<BaseResponse> GetTniDropdownAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var items = await _repo.GetTniDropdownAsync(orgId);
                response.Status = ResponseStatus.Success;
                response.Data = items;
            }
            catch (Exception e)
            {
                LogError(e);
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }
        /// <summary>
        /// Draws random UIDs until VerifyWhetherTniUIDExists returns false. There is no retry cap:
        /// the loop ends only when an unused value comes up, and each attempt costs one repository
        /// lookup.
        /// </summary>
        public string GenerateTniUid()
        {
            var isUIDExists = false;
            string uid;
            do
            {
                uid = RandomGenerationHelper.GenerateRandomUID();
                isUIDExists = _repo.VerifyWhetherTniUIDExists(uid);
            } while (isUIDExists);
            return uid;
        }
        /// <summary>
        /// Widens a date range to whole days in the organisation's time zone and stores both bounds
        /// as UTC. Any time of day on the inputs is dropped.
        /// </summary>
        private void ApplyDateFilters(IDateFilter filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                // Kind is set to Unspecified because ConvertTimeToUtc throws when a Local or Utc
                // value is paired with a different source zone. With Unspecified, the value is
                // read as wall-clock time in orgTimeZone, so in a UTC+2 zone local midnight
                // becomes 22:00 UTC on the previous day.
                var dtOrgFrom = DateTime.SpecifyKind(filter.FromDate.Value.Date, DateTimeKind.Unspecified);
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(dtOrgFrom, orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                var dtOrgTo = DateTime.SpecifyKind(filter.ToDate.Value.Date, DateTimeKind.Unspecified);
                // The end bound is the last tick of the same local day (next midnight minus one
                // tick), so records at any time that day match an inclusive comparison. In a UTC+2
                // zone this is 21:59:59.9999999 UTC of that day.
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(dtOrgTo.AddDays(1).AddTicks(-1), orgTimeZone);
            }
        }
        /// <summary>
        /// Builds the single-site course dashboard counts, using the duration criteria and counted
        /// role IDs from the organisation's PageFlags preferences.
        /// </summary>
        public async Task<BaseResponse> GetCoursesCounts(int orgId, int siteId, DashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if(filter == null)
                {
                    filter = new DashboardCountFilters();
                }
                var orgRepo = new OrganisationRepo(_conn);
                var orgTimeZoneName = orgRepo.GetTimeZoneByOrgId(orgId);
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZoneName);
                ApplyDateFilters(filter, timeZone);
                var reportPreferences  = await orgRepo.GetOrganisationPreferences(orgId);
                var pageFlags = new List<Dictionary<string, object>>();
                // PageFlags holds a JSON array of objects. When it is blank, the empty list leaves
                // both preferences at their defaults.
                if(!string.IsNullOrWhiteSpace(reportPreferences.PageFlags))
                {
                    pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reportPreferences.PageFlags);
                }
                // Only the first object holding each key is used, and later objects with the same
                // key are ignored.
                var coursePreferences = pageFlags.FirstOrDefault(p => p.ContainsKey("DashboardCourseDurationCriteria"));
                var trainingUserRoles = pageFlags.FirstOrDefault(p => p.ContainsKey("TrainingUserCountRoleIds"));
                // The repository gets 0 when no duration criteria is configured or its value is
                // null.
                var durationCriteria = 0;
                List<int> trainingUserRolesToCount = new List<int>();
                if (coursePreferences != null)
                {
                    if(coursePreferences["DashboardCourseDurationCriteria"] != null)
                        durationCriteria = Convert.ToInt32(coursePreferences["DashboardCourseDurationCriteria"]);
                }
                if(trainingUserRoles != null)
                {
                    if(trainingUserRoles["TrainingUserCountRoleIds"] != null)
                    {
                        // The deserialized value is a JSON token, so it is written back to text
                        // and re-parsed as an array. Each element must convert to int, or the cast
                        // throws and the call returns Error.
                        var roleIdArray = JArray.Parse(trainingUserRoles["TrainingUserCountRoleIds"].ToString());
                        trainingUserRolesToCount = roleIdArray.Select(id => (int)id).ToList();
                    }
                }
                var counts = await _repo.GetDashboardCoursesCounts(orgId, siteId, filter, durationCriteria);
                // SiteUserCount is set from a separate query that takes the configured role IDs.
                // An empty list is passed when no role IDs are configured.
                counts.SiteUserCount = _repo.GetCourseUserCountBySiteId(orgId, siteId, trainingUserRolesToCount);
                response.Status = ResponseStatus.Success;
                // The counts are wrapped under courseDashboardCounts, which becomes the property
                // name in the JSON body.
                response.Data = new
                {
                    courseDashboardCounts = counts
                };
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e);
            }
            return response;
        }
        /// <summary>
        /// Returns course dashboard counts for one user when CurrentUserId is set, or otherwise one
        /// entry per selected site.
        /// </summary>
        public async Task<BaseResponse> GetMultiSiteCoursesCounts(int orgId, MultiDashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (filter == null)
                {
                    filter = new MultiDashboardCountFilters();
                }

                var orgRepo = new OrganisationRepo(_conn);
                var orgTimeZoneName = orgRepo.GetTimeZoneByOrgId(orgId);
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZoneName);

                // With no sites chosen, the filter defaults to the sites the calling user can
                // access.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    var incidentRepo = new IncidentsRepo(_conn);
                    filter.SiteIds = incidentRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                ApplyDateFilters(filter, timeZone);
                var reportPreferences = await orgRepo.GetOrganisationPreferences(orgId);
                var pageFlags = new List<Dictionary<string, object>>();
                if (!string.IsNullOrWhiteSpace(reportPreferences.PageFlags))
                {
                    pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reportPreferences.PageFlags);
                }
                var trainingUserRoles = pageFlags.FirstOrDefault(p => p.ContainsKey("TrainingUserCountRoleIds"));
                var coursePreferences = pageFlags.FirstOrDefault(p => p.ContainsKey("DashboardCourseDurationCriteria"));
                var trainingUserRolesToCount = new List<int>();
                var durationCriteria = 0;
                if (coursePreferences != null)
                {
                    if (coursePreferences["DashboardCourseDurationCriteria"] != null)
                        durationCriteria = Convert.ToInt32(coursePreferences["DashboardCourseDurationCriteria"]);
                }
                if (trainingUserRoles !=  null)
                {
                    if(trainingUserRoles["TrainingUserCountRoleIds"] != null)
                    {
                        var roleIdArray = JArray.Parse(trainingUserRoles["TrainingUserCountRoleIds"].ToString());
                        trainingUserRolesToCount = roleIdArray.Select(id => (int)id).ToList();
                    }
                }
                if (filter.CurrentUserId.HasValue) // Individual users dashboard courses counts
                {
                    // The individual path uses the duration criteria but not the counted role IDs.
                    var counts = await _repo.GetDashboardCoursesCountsForUser(orgId, 
                                        filter.CurrentUserId.Value, filter,durationCriteria);
                    response.Data = new
                    {
                        individualCourseDashboardCounts = counts
                    };
                }
                else // Faculty dashboard courses counts
                {
                    var incidentsRepo = new IncidentsRepo(_conn);
                    // The site list drives the output, so each requested site appears even when
                    // the counts query returns no row for it.
                    var allSites = incidentsRepo.GetIncidentSitesForOrg(orgId, filter.SiteIds);
                    var siteCounts = await _repo.GetMultiSiteDashboardCoursesCounts(orgId, filter, durationCriteria, trainingUserRolesToCount);
                    // ToDictionary throws on a duplicate SiteId, which turns the whole call into
                    // an Error response.
                    var siteDict = siteCounts.ToDictionary(x => x.SiteId, x => x);
                    var result = allSites.Select(site =>
                    {
                        // A site with no counts row gets an all-zero entry named from the site
                        // record, and the result keeps allSites' order.
                        if (!siteDict.ContainsKey(site.Id.Value))
                        {
                            return new MultiSiteCourseDashboardCountsDTO
                            {
                                SiteId = site.Id.Value,
                                SiteName = site.LocationName,
                                Counts = new CourseDashboardCountsDTO()
                                {
                                    SiteUserCount = 0,
                                    PeopleTrained = 0,
                                    ManHoursTrained = 0,
                                    CriteriaBasedPeopleTrained = 0
                                }
                            };
                        }
                        return siteDict[site.Id.Value];
                    }).ToList();
                    response.Data = result;
                }
                response.Status = ResponseStatus.Success;
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e);
            }
            return response;
        }
        /// <summary>
        /// Uses the same site defaulting, preference reading and zero-filling as the per-site
        /// branch of GetMultiSiteCoursesCounts, but for training counts; there is no per-user path.
        /// </summary>
        public async Task<BaseResponse> GetMultiSiteTrainingCounts(int orgId, MultiDashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if(filter == null)
                {
                    filter = new MultiDashboardCountFilters();
                }
                var orgRepo = new OrganisationRepo(_conn);
                var orgTimeZoneName = orgRepo.GetTimeZoneByOrgId(orgId);
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZoneName);
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    var incidentRepo = new IncidentsRepo(_conn);
                    filter.SiteIds = incidentRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                ApplyDateFilters(filter, timeZone);
                var reportPreferences = await orgRepo.GetOrganisationPreferences(orgId);
                var pageFlags = new List<Dictionary<string, object>>();
                if (!string.IsNullOrWhiteSpace(reportPreferences.PageFlags))
                {
                    pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reportPreferences.PageFlags);
                }
                var trainingCountRoles = pageFlags.FirstOrDefault(p => p.ContainsKey("TrainingUserCountRoleIds"));
                var coursePreferences = pageFlags.FirstOrDefault(p => p.ContainsKey("DashboardCourseDurationCriteria"));
                var trainingUserRoles = new List<int>();
                var durationCriteria = 0;
                if (coursePreferences != null)
                {
                    if (coursePreferences["DashboardCourseDurationCriteria"] != null)
                        durationCriteria = Convert.ToInt32(coursePreferences["DashboardCourseDurationCriteria"]);
                }
                if (trainingCountRoles != null)
                {
                    if (trainingCountRoles["TrainingUserCountRoleIds"] != null)
                    {
                        // Role IDs are parsed the same way as in the course count methods: the
                        // token is written back to text and read as an int array.
                        trainingUserRoles = JArray.Parse(trainingCountRoles["TrainingUserCountRoleIds"].ToString()).Select(id => (int)id).ToList();
                    }
                }

                var incidentsRepo = new IncidentsRepo(_conn);
                var allSites = incidentsRepo.GetIncidentSitesForOrg(orgId, filter.SiteIds);
                var siteCounts = await _repo.GetMultiSiteDashboardTrainingCounts(orgId, filter, durationCriteria, trainingUserRoles);
                var siteDict = siteCounts.ToDictionary(x => x.SiteId, x => x);
                var result = allSites.Select(site =>
                {
                    // A site with no counts row is returned with zero people trained and zero
                    // man-hours.
                    if (!siteDict.ContainsKey(site.Id.Value))
                    {
                        return new MultiSiteTrainingDashboardCountsDto
                        {
                            SiteId = site.Id.Value,
                            SiteName = site.LocationName,
                            Counts = new TrainingDashboardCountsDto()
                            {
                                PeopleTrained = 0,
                                ManHoursTrained = 0
                            }
                        };
                    }
                    return siteDict[site.Id.Value];
                }).ToList();
                response.Data = result;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                // Unlike the other methods here, this one puts the exception's own message in the
                // response.
                response.Message = e.Message;
                LogError(e);
            }
            return response;
        }
        /// <summary>
        /// Removes, from the TNI batch for the same course and start date, the users who are also
        /// participants of the given course batch. The TNI batch is deleted once it has no
        /// participants left.
        /// </summary>
        private void HandleTniBatchOverlap(int orgId, CourseBatchesDBO batch, int courseId)
        {
            // Only check for online courses
            var course = _repo.GetCourseByIdAndOrgId(orgId, courseId);
            if (course == null || course.IsOnlineTraining != true)
            {
                return;
            }

            // The TNI batch is matched on the course and the given batch's StartDate. When there
            // is no match, nothing changes.
            var tniBatch = _repo.GetTniBatchForCourseAndDate(courseId, batch.StartDate);
            if (tniBatch == null)
            {
                return;
            }

            var newUserIds = _repo.GetParticipantUserIdsByBatchId(tniBatch.Id.Value);
            // Participants without a UserId are skipped, and a null participant list counts as
            // empty.
            var existingUserIds = (batch.BatchParticipants?.Where(p => p.UserId.HasValue).Select(p => p.UserId.Value).ToList()) ?? new List<int>();

            var overlappedUserIds = newUserIds.Intersect(existingUserIds).ToList();
            if (!overlappedUserIds.Any()) { return; }

            // When the TNI batch holds exactly the batch's users, the whole TNI batch is deleted
            // in one step; for example, TNI {1,2} against batch {1,2}.
            if (newUserIds.Count == existingUserIds.Count && !newUserIds.Except(existingUserIds).Any())
            {
                _repo.DeleteBatchByBatchId(tniBatch.Id.Value, _currentUserDetails.CurentUserId);
                return;
            }

            // Otherwise only the shared users are removed: TNI {1,2,3} against batch {2,3,4} loses
            // 2 and 3 and keeps 1.
            _repo.DeleteParticipantsFromBatch(tniBatch.Id.Value, overlappedUserIds, _currentUserDetails.CurentUserId);

            // Participants are read again because the equal-set test misses cases that still empty
            // the batch. TNI {1,2} against batch {1,2,3} fails that test, yet removing 1 and 2
            // leaves nothing, so the batch is deleted here.
            var remaining = _repo.GetParticipantUserIdsByBatchId(tniBatch.Id.Value);
            if (!remaining.Any())
            {
                _repo.DeleteBatchByBatchId(tniBatch.Id.Value, _currentUserDetails.CurentUserId);
            }
        }
    }
}
