/*
 * Serves three audit calendar views for an organisation: audits in a date range with holidays,
 * paged per-user availability by day, and one user's calendar. Each public method first calls
 * PrepareAsync to build a CalendarContext holding module ids, timezone, day range, accessible
 * sites and busy state-type ids, and returns its Failure if one is set. Audit rows are then
 * fetched for the UTC range and grouped by audit id, since one audit can appear on several rows. A
 * query that returns more than MaxAuditRows rows makes the method answer 400 asking for a narrower
 * range, and any exception becomes a logged Error response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Date-range audit calendar, availability-by-day and per-user calendar.
    /// State-type config and site access are resolved once per request, and the
    /// audit query is date-bounded so the range is never loaded and filtered in memory.
    /// </summary>
    public class AuditCalendarBll : BaseBLL
    {
        /// <summary>
        /// BuildQuery sends one more than this as MaxRows, so GetRowsAsync can tell a range that
        /// overflows (5001 rows) from one that just fits (5000).
        /// </summary>
        private const int MaxAuditRows = 5000;
        /// <summary>
        /// Used when the request's page size is zero or negative.
        /// </summary>
        private const int DefaultPageSize = 50;
        /// <summary>
        /// Larger requested page sizes are clamped, so 500 becomes 200.
        /// </summary>
        private const int MaxPageSize = 200;

        private readonly string _connectionString;
        private readonly RequestParams _currentUserDetails;
        private readonly AuditCalendarRepo _repo;
        private readonly AllocationRepo _allocationRepo;

        /// <summary>
        /// The repositories share the connection string, and currentUserDetails supplies
        /// CurentUserId for site access and skill visibility checks.
        /// </summary>
        public AuditCalendarBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _repo = new AuditCalendarRepo(connectionString);
            _allocationRepo = new AllocationRepo(connectionString);
        }

        /// <summary>
        /// Returns audits for the requested sites, categories, users and state types, plus
        /// organisation and site holidays for the same day range.
        /// </summary>
        public async Task<BaseResponse> GetCalendarAsync(int orgId, AuditCalendarRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request == null)
                {
                    return Fail(response, "Invalid request payload. Missing required fields.", 400);
                }

                var context = await PrepareAsync(orgId, request.From, request.To).ConfigureAwait(false);
                var failure = context.Failure;

                if (failure != null)
                {
                    return failure;
                }

                // Requested sites the user cannot access are dropped silently rather than rejected
                // with a 403.
                var siteIds = ResolveSiteIds(context, request.SiteIds);

                var data = new AuditCalendarResponseDto
                {
                    BusyStatesConfigured = context.BusyStatesConfigured
                };

                // With no usable sites the audit query is skipped and Audits keeps its default,
                // but holidays are still returned.
                if (siteIds.Count > 0)
                {
                    var query = BuildQuery(orgId, context);

                    // These filters come straight from the request and may be null.
                    query.SiteIds = siteIds;
                    query.CategoryIds = request.CategoryIds;
                    query.UserIds = request.UserIds;
                    query.StateTypeIds = request.StateTypeIds;

                    var rows = await GetRowsAsync(query).ConfigureAwait(false);

                    if (rows == null)
                    {
                        return Fail(response, "There are too many audits in this range. Narrow the dates or the filters.", 400);
                    }

                    data.Audits = await ToAuditsAsync(orgId, rows, context).ConfigureAwait(false);
                }

                // Called with the resolved site list, so an empty list yields organisation
                // holidays only.
                data.Holidays = await GetHolidaysAsync(orgId, siteIds, context).ConfigureAwait(false);

                return Succeed(response, data);
            }
            catch (Exception ex)
            {
                return UnexpectedError(response, ex);
            }
        }

        /// <summary>
        /// Validation runs in order: payload, context, skills and site filters, then the build; the
        /// first failure is returned.
        /// </summary>
        public async Task<BaseResponse> GetAvailabilityAsync(int orgId, AvailabilityCalendarRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request == null)
                {
                    return Fail(response, "Invalid request payload. Missing required fields.", 400);
                }

                var context = await PrepareAsync(orgId, request.From, request.To).ConfigureAwait(false);
                var failure = context.Failure;

                if (failure != null)
                {
                    return failure;
                }

                var filterError = await CheckAvailabilityFiltersAsync(orgId, request, context).ConfigureAwait(false);

                if (filterError != null)
                {
                    return filterError;
                }

                var data = await BuildAvailabilityAsync(orgId, request, context).ConfigureAwait(false);

                // A null result from the build means one of its row queries exceeded MaxAuditRows.
                return data == null
                    ? Fail(response, "There are too many audits in this range. Narrow the dates or the filters.", 400)
                    : Succeed(response, data);
            }
            catch (Exception ex)
            {
                return UnexpectedError(response, ex);
            }
        }

        /// <summary>
        /// Gives one user's busy days plus their audits, with holidays for the optional site.
        /// </summary>
        public async Task<BaseResponse> GetUserCalendarAsync(int orgId, int userId, DateTime? from, DateTime? to, int? siteId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var context = await PrepareAsync(orgId, from, to).ConfigureAwait(false);
                var failure = context.Failure;

                if (failure != null)
                {
                    return failure;
                }

                // The name lookup doubles as a membership check: a user missing from the result is
                // treated as not in the organisation or inactive.
                var names = await _allocationRepo
                    .GetOrganisationUserNamesAsync(orgId, new List<int> { userId })
                    .ConfigureAwait(false);

                if (!names.ContainsKey(userId))
                {
                    return Fail(response, "User is not associated with the organisation or is inactive.", 404);
                }

                // siteId only picks the holiday calendar and is checked for access here; the audit
                // list still covers all accessible sites.
                if (siteId.HasValue && !context.AccessibleSiteIds.Contains(siteId.Value))
                {
                    return Fail(response, "You do not have access to this site.", 403);
                }

                var data = await BuildUserCalendarAsync(orgId, userId, names[userId], siteId, context).ConfigureAwait(false);

                return data == null
                    ? Fail(response, "There are too many audits in this range. Narrow the dates or the filters.", 400)
                    : Succeed(response, data);
            }
            catch (Exception ex)
            {
                return UnexpectedError(response, ex);
            }
        }

        /// <summary>
        /// Returns null when the filters pass, otherwise a ready Fail response.
        /// </summary>
        private async Task<BaseResponse> CheckAvailabilityFiltersAsync(int orgId, AvailabilityCalendarRequestDto request, CalendarContext context)
        {
            if (AuditCalendarHelper.UsesSkillsFilter(request.SkillIds))
            {
                // The error is chosen by the helper from the requested ids and whether the Skills
                // module exists.
                var error = AuditCalendarHelper.SkillsFilterError(request.SkillIds, await IsSkillsInstalledAsync().ConfigureAwait(false));

                if (error != null)
                {
                    return Fail(new BaseResponse(ResponseStatus.Fail), error, 400);
                }

                var visibleSkills = await new SkillsRepo(_connectionString)
                    .GetVisibleSkillIdsAsync(orgId, _currentUserDetails.CurentUserId, request.SkillIds)
                    .ConfigureAwait(false);

                // Compared against the distinct requested ids so a repeated id does not fail the
                // check: for [3, 3, 7] the visible list needs two entries.
                if (visibleSkills.Count != request.SkillIds.Distinct().Count())
                {
                    return Fail(new BaseResponse(ResponseStatus.Fail), "One or more skills do not exist in this organisation.", 400);
                }
            }

            if (request.SiteId.HasValue && !context.AccessibleSiteIds.Contains(request.SiteId.Value))
            {
                return Fail(new BaseResponse(ResponseStatus.Fail), "You do not have access to this site.", 403);
            }

            return null;
        }

        private async Task<AvailabilityCalendarResponseDto> BuildAvailabilityAsync(int orgId, AvailabilityCalendarRequestDto request, CalendarContext context)
        {
            // A page size of 0 becomes 50 and 500 becomes 200; page numbers below 1 become 1.
            var pageSize = request.PageSize <= 0 ? DefaultPageSize : Math.Min(request.PageSize, MaxPageSize);
            var pageNumber = request.PageNumber <= 0 ? 1 : request.PageNumber;

            // The offset is (pageNumber - 1) * pageSize, so page 3 of 50 skips 100 users.
            var usersPage = await _repo
                .GetCalendarUsersAsync(orgId, request.SiteId, request.UserIds, request.SkillIds, (pageNumber - 1) * pageSize, pageSize)
                .ConfigureAwait(false);

            var pageUserIds = usersPage.Users.Select(u => u.UserId).ToList();
            // Busy rows are fetched only for the users on this page, in one query.
            var busyRows = await GetBusyRowsAsync(orgId, context, pageUserIds).ConfigureAwait(false);

            if (busyRows == null)
            {
                return null;
            }

            // Holidays here come from the organisation calendar merged with the optional site's
            // calendar, keyed by day.
            var holidays = await GetDayHolidaysAsync(orgId, request.SiteId, context).ConfigureAwait(false);

            return new AvailabilityCalendarResponseDto
            {
                From = AuditCalendarHelper.FormatDay(context.FromDay),
                To = AuditCalendarHelper.FormatDay(context.ToDay),
                TotalCount = usersPage.Total,
                PageNumber = pageNumber,
                PageSize = pageSize,
                BusyStatesConfigured = context.BusyStatesConfigured,
                Users = usersPage.Users.Select(user => new AvailabilityUserDto
                {
                    UserId = user.UserId,
                    Name = user.DisplayName,
                    Days = AuditCalendarHelper.BuildDays(
                        context.FromDay,
                        context.ToDay,
                        holidays,
                        ToSpans(busyRows, user.UserId, context.AccessibleSiteIds),
                        context.TimeZone)
                }).ToList()
            };
        }

        /// <summary>
        /// Returns null when either the busy query or the audit query exceeds the row cap.
        /// </summary>
        private async Task<UserAuditCalendarResponseDto> BuildUserCalendarAsync(int orgId, int userId, string name, int? siteId, CalendarContext context)
        {
            var data = new UserAuditCalendarResponseDto
            {
                UserId = userId,
                Name = name,
                From = AuditCalendarHelper.FormatDay(context.FromDay),
                To = AuditCalendarHelper.FormatDay(context.ToDay),
                BusyStatesConfigured = context.BusyStatesConfigured
            };

            // This query is not limited by site, so busy audits at inaccessible sites are kept and
            // later marked hidden by ToSpans.
            var busyRows = await GetBusyRowsAsync(orgId, context, new List<int> { userId }).ConfigureAwait(false);

            if (busyRows == null)
            {
                return null;
            }

            // The audit list uses all accessible sites regardless of siteId.
            var siteIds = context.AccessibleSiteIds;

            if (siteIds.Count > 0)
            {
                var query = BuildQuery(orgId, context);

                query.SiteIds = siteIds;
                query.UserIds = new List<int> { userId };

                var rows = await GetRowsAsync(query).ConfigureAwait(false);

                if (rows == null)
                {
                    return null;
                }

                data.Audits = await ToAuditsAsync(orgId, rows, context).ConfigureAwait(false);
            }

            // Holidays are loaded after both row queries so an overflow returns before this call.
            var holidays = await GetDayHolidaysAsync(orgId, siteId, context).ConfigureAwait(false);

            data.Days = AuditCalendarHelper.BuildDays(
                context.FromDay,
                context.ToDay,
                holidays,
                ToSpans(busyRows, userId, context.AccessibleSiteIds),
                context.TimeZone);

            return data;
        }

        /// <summary>Null when the range matches too many audits to compute in memory.</summary>
        private async Task<List<AuditCalendarRow>> GetRowsAsync(AuditCalendarQuery query)
        {
            // The repo result is checked against the cap after loading, relying on MaxRows set one
            // above it.
            var rows = await _repo.GetAuditsAsync(query).ConfigureAwait(false);

            return rows.Count > MaxAuditRows ? null : rows;
        }

        /// <summary>
        /// The caller only sees a generic message; the exception itself goes to the log.
        /// HttpStatusCode is left as it was.
        /// </summary>
        private BaseResponse UnexpectedError(BaseResponse response, Exception ex)
        {
            response.Status = ResponseStatus.Error;
            response.Message = "An unexpected error occurred.";

            LogError(ex, null, "UnexpectedError");

            return response;
        }

        /// <summary>
        /// Mutates and returns the same response object the caller created.
        /// </summary>
        private static BaseResponse Succeed(BaseResponse response, object data)
        {
            response.Data = data;
            response.Status = ResponseStatus.Success;

            return response;
        }

        /// <summary>
        /// Resolves module ids, the org timezone and the user's site access, and
        /// parses the date range. Returns the context with a Failure set when the
        /// calendar is not set up or the range is invalid.
        /// </summary>
        private async Task<CalendarContext> PrepareAsync(int orgId, DateTime? from, DateTime? to)
        {
            // The steps run in order because each needs the previous: module ids, then timezone,
            // then the day range in that timezone, then site access and preferences.
            var context = new CalendarContext();
            var moduleRepo = new SkillsRepo(_connectionString);
            var usersModuleId = await moduleRepo.GetMimetoModuleIdByNameAsync("Users").ConfigureAwait(false);
            var auditModuleId = await moduleRepo.GetMimetoModuleIdByNameAsync("Audit V2").ConfigureAwait(false);

            // Both the Users and Audit V2 modules must exist; otherwise the context returns with
            // only Failure set.
            if (!usersModuleId.HasValue || !auditModuleId.HasValue)
            {
                context.Failure = Fail(new BaseResponse(ResponseStatus.Fail), "The audit calendar is not set up.", 400);

                return context;
            }

            context.UsersModuleId = usersModuleId.Value;
            context.AuditModuleId = auditModuleId.Value;

            var organisationRepo = new OrganisationRepo(_connectionString);

            // The timezone must be resolved before ReadRange, which interprets the dates as days
            // in the organisation's zone.
            context.TimeZone = AllocationHelper.ResolveTimeZone(organisationRepo.GetTimeZoneByOrgId(orgId));

            var rangeError = AuditCalendarHelper.ReadRange(from, to, context.TimeZone, out var fromDay, out var toDay);

            if (rangeError != null)
            {
                context.Failure = Fail(new BaseResponse(ResponseStatus.Fail), rangeError, 400);

                return context;
            }

            context.FromDay = fromDay;
            context.ToDay = toDay;
            // Every later site check and site filter in this class reads this list.
            context.AccessibleSiteIds = new IncidentsRepo(_connectionString).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

            var preferences = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // The busy state-type ids are stored in page flags scoped to the audit module; the
            // null default leaves busy states unconfigured, so busy queries are skipped.
            context.BusyStateTypeIds = Utils.GetModuleScopedValueFromPageFlags<List<int>>(
                preferences,
                context.AuditModuleId,
                "AuditCalendarBusyStateTypeIds",
                null);

            return context;
        }

        /// <summary>
        /// Turns the inclusive local day range into UTC bounds using the organisation timezone;
        /// callers add their own filters to the returned query.
        /// </summary>
        private AuditCalendarQuery BuildQuery(int orgId, CalendarContext context)
        {
            return new AuditCalendarQuery
            {
                OrgId = orgId,
                UsersModuleId = context.UsersModuleId,
                AuditModuleId = context.AuditModuleId,
                FromUtc = AuditCalendarHelper.RangeStartUtc(context.FromDay, context.TimeZone),
                ToUtc = AuditCalendarHelper.RangeEndUtc(context.ToDay, context.TimeZone),
                MaxRows = MaxAuditRows + 1
            };
        }

        /// <summary>
        /// Audits in a configured busy state in the range, for the given users.
        /// Returns an empty list when no busy states are configured.
        /// </summary>
        private async Task<List<AuditCalendarRow>> GetBusyRowsAsync(int orgId, CalendarContext context, List<int> userIds)
        {
            // Returns an empty list, not null, so callers can tell "nothing busy" from an
            // overflowing range.
            if (!context.BusyStatesConfigured || userIds.Count == 0)
            {
                return new List<AuditCalendarRow>();
            }

            var query = BuildQuery(orgId, context);

            query.UserIds = userIds;
            // Set together with UserIds to limit rows to the listed users.
            query.OnlyListedUsers = true;
            query.StateTypeIds = context.BusyStateTypeIds;

            return await GetRowsAsync(query).ConfigureAwait(false);
        }

        /// <summary>
        /// Filters rows to one user and keeps the first row per audit, since an audit can repeat
        /// across rows; spans at sites the user cannot access are kept but flagged IsHidden.
        /// </summary>
        private static List<CalendarAuditSpan> ToSpans(List<AuditCalendarRow> rows, int userId, List<int> accessibleSiteIds)
        {
            return rows
                .Where(r => r.UserId == userId)
                .GroupBy(r => r.AuditId)
                .Select(g => g.First())
                .Select(r => new CalendarAuditSpan
                {
                    AuditId = r.AuditId,
                    Uid = r.Uid,
                    CategoryName = r.CategoryName,
                    StartUtc = r.StartDate,
                    EndUtc = r.EndDate,
                    IsHidden = !accessibleSiteIds.Contains(r.SiteId)
                })
                .ToList();
        }

        /// <summary>
        /// Looks up all user names in one call, then builds one DTO per audit id with its fields
        /// taken from the first row of the group.
        /// </summary>
        private async Task<List<CalendarAuditDto>> ToAuditsAsync(int orgId, List<AuditCalendarRow> rows, CalendarContext context)
        {
            // Rows without a user id still produce an audit, just without that person.
            var userIds = rows.Where(r => r.UserId.HasValue).Select(r => r.UserId.Value).Distinct().ToList();

            var userNames = userIds.Count == 0
                ? new Dictionary<int, string>()
                : await _allocationRepo.GetOrganisationUserNamesAsync(orgId, userIds).ConfigureAwait(false);

            var audits = new List<CalendarAuditDto>();

            foreach (var group in rows.GroupBy(r => r.AuditId))
            {
                var first = group.First();

                var audit = new CalendarAuditDto
                {
                    Id = first.AuditId,
                    Uid = first.Uid,
                    CategoryId = first.CategoryId,
                    CategoryName = first.CategoryName,
                    SiteId = first.SiteId,
                    SiteName = first.SiteName,
                    From = DateTime.SpecifyKind(first.StartDate, DateTimeKind.Utc),
                    To = DateTime.SpecifyKind(first.EndDate, DateTimeKind.Utc),
                    State = first.AuditState,
                    StateTypeId = first.StateTypeId,
                    IsBusy = AuditCalendarHelper.IsBusy(context.BusyStateTypeIds, first.StateTypeId)
                };

                // People are deduplicated by check and user, so the same user on two checks
                // appears twice.
                foreach (var person in group.Where(r => r.UserId.HasValue)
                    .GroupBy(r => new { r.CheckId, r.UserId })
                    .Select(g => g.First()))
                {
                    audit.People.Add(new CalendarPersonDto
                    {
                        CheckId = person.CheckId,
                        UserId = person.UserId.Value,
                        Name = userNames.TryGetValue(person.UserId.Value, out var name) ? name : $"User {person.UserId.Value}"
                    });
                }

                audits.Add(audit);
            }

            return audits;
        }

        /// <summary>
        /// Collects organisation holidays with no site id, then each requested site's own holidays
        /// tagged with its id, sorted by date.
        /// </summary>
        private async Task<List<CalendarHolidayDto>> GetHolidaysAsync(int orgId, List<int> siteIds, CalendarContext context)
        {
            // Passing a null site fetches just the organisation calendar here; site calendars are
            // loaded separately below.
            var organisation = await _allocationRepo.GetCalendarsAsync(orgId, null).ConfigureAwait(false);

            var holidays = AuditCalendarHelper.ToHolidayDtos(
                CalendarHolidayHelper.GetHolidays(organisation?.OrgConfig, null, context.FromDay, context.ToDay),
                null);

            foreach (var site in await _repo.GetSiteCalendarsAsync(orgId, siteIds).ConfigureAwait(false))
            {
                holidays.AddRange(AuditCalendarHelper.ToHolidayDtos(
                    CalendarHolidayHelper.GetHolidays(null, site.CalendarConfig, context.FromDay, context.ToDay),
                    site.SiteId));
            }

            return holidays.OrderBy(h => h.Date).ToList();
        }

        /// <summary>
        /// Unlike GetHolidaysAsync, merges the organisation and optional site calendars into one
        /// label per day for BuildDays.
        /// </summary>
        private async Task<Dictionary<DateTime, string>> GetDayHolidaysAsync(int orgId, int? siteId, CalendarContext context)
        {
            var organisation = await _allocationRepo.GetCalendarsAsync(orgId, siteId).ConfigureAwait(false);

            return AuditCalendarHelper.HolidayLabels(
                CalendarHolidayHelper.GetHolidays(organisation?.OrgConfig, organisation?.SiteConfig, context.FromDay, context.ToDay));
        }

        /// <summary>With no site filter the range is bounded to the user's accessible sites.</summary>
        private static List<int> ResolveSiteIds(CalendarContext context, List<int> requested)
        {
            if (requested == null || requested.Count == 0)
            {
                // Returns the context's own list, not a copy.
                return context.AccessibleSiteIds;
            }

            // Intersect also drops duplicate requested ids.
            return requested.Intersect(context.AccessibleSiteIds).ToList();
        }

        private async Task<bool> IsSkillsInstalledAsync()
        {
            // The Skills module counts as installed when its module id resolves.
            return (await new SkillsRepo(_connectionString).GetMimetoModuleIdByNameAsync("Skills").ConfigureAwait(false)).HasValue;
        }

        /// <summary>
        /// Sets the HTTP status code alongside the message, unlike UnexpectedError.
        /// </summary>
        private static BaseResponse Fail(BaseResponse response, string message, int httpStatusCode)
        {
            response.Status = ResponseStatus.Fail;
            response.Message = message;
            response.HttpStatusCode = httpStatusCode;

            return response;
        }

        /// <summary>
        /// Per-request state built by PrepareAsync; when Failure is set, the fields after the
        /// failed step are left at their defaults.
        /// </summary>
        private sealed class CalendarContext
        {
            public BaseResponse Failure { get; set; }
            public int UsersModuleId { get; set; }
            public int AuditModuleId { get; set; }
            public TimeZoneInfo TimeZone { get; set; }
            public List<int> AccessibleSiteIds { get; set; }
            public DateTime FromDay { get; set; }
            public DateTime ToDay { get; set; }
            public List<int> BusyStateTypeIds { get; set; }
            /// <summary>
            /// An empty configured list counts the same as no configuration.
            /// </summary>
            public bool BusyStatesConfigured => BusyStateTypeIds != null && BusyStateTypeIds.Count > 0;
        }
    }
}
