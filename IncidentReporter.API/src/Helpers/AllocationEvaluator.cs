using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Given a selection, a set of people, and the context already built, produces the conflicts for each person: is it a
    /// holiday, do they hold days that overlap, do they meet the required skills, and do they belong to the organisation.
    /// It writes nothing.
    /// </summary>
    public class AllocationEvaluator
    {
        // The day format used in conflict text. Pinned to a culture rather than left to the server default, so that the
        // same date always renders the same way regardless of the machine.
        private const string DayFormat = "dd MMM yyyy";

        private readonly string _connectionString;
        private readonly AllocationRepo _repo;

        /// <summary>
        /// The same connection string serves this repository and the skills repository created
        /// later for each skills evaluation.
        /// </summary>
        public AllocationEvaluator(string connectionString)
        {
            _connectionString = connectionString;
            _repo = new AllocationRepo(connectionString);
        }

        /// <summary>
        /// Evaluates a selection and returns every conflict found. Availability and skills are evaluated independently and their
        /// conflicts are concatenated, which is what gives a person all of their reasons at once rather than only the first one
        /// found. There is no priority order between the two rules.
        /// </summary>
        public async Task<List<AllocationConflictDto>> EvaluateAsync(AllocationCheckInput input, List<int> userIds)
        {
            var conflicts = new List<AllocationConflictDto>();

            // With no people, or no rules for this check, nothing is queried and an empty list is
            // returned.
            if (userIds.Count == 0 || !input.Context.UsersChecks.TryGetValue(input.CheckId, out var rules))
            {
                return conflicts;
            }

            // Membership is what tells us that a selected id belongs to this organisation at all.
            var members = await _repo.GetOrganisationUserNamesAsync(input.OrgId, userIds).ConfigureAwait(false);

            // Every selected id missing from the membership lookup is reported here, before any
            // other rule runs.
            foreach (int userId in userIds.Where(id => !members.ContainsKey(id)))
            {
                conflicts.Add(new AllocationConflictDto
                {
                    UserId = userId,
                    CheckId = input.CheckId,
                    Rule = "NotInOrganisation",
                    Detail = "This person does not belong to this organisation."
                });
            }

            // Only members go on to be evaluated. Conflicts are still returned for the full set above, so somebody picked in
            // error comes back identified rather than silently dropped.
            userIds = userIds.Where(members.ContainsKey).ToList();
            // When nobody is a member, only the membership conflicts remain. Names are still
            // filled, and non-members get the "User {id}" fallback because they are absent from
            // members.
            if (userIds.Count == 0)
            {
                FillUserNames(conflicts, members);
                return conflicts;
            }

            // Skills are skipped entirely when the caller asks, while availability still runs.
            if (!input.SkipSkills)
            {
                conflicts.AddRange(await EvaluateSkillsAsync(input, rules, userIds).ConfigureAwait(false));
            }

            // Both holidays and bookings depend on this one flag. Neither runs without it.
            if (rules.CheckAvailability)
            {
                conflicts.AddRange(await EvaluateHolidaysAsync(input, userIds).ConfigureAwait(false));
                conflicts.AddRange(await EvaluateBookingsAsync(input, userIds).ConfigureAwait(false));
            }

            FillUserNames(conflicts, members);
            return conflicts;
        }

        private async Task<List<AllocationConflictDto>> EvaluateSkillsAsync(AllocationCheckInput input, AllocationRulesDto rules, List<int> userIds)
        {
            var conflicts = new List<AllocationConflictDto>();

            // Skills are evaluated only when a check id is set, it is present in the context, and
            // it has at least one requirement.
            if (rules.SkillsCheckId is null
                || !input.Context.SkillsChecks.TryGetValue(rules.SkillsCheckId, out var requirements)
                || requirements.Count == 0)
            {
                return conflicts;
            }

            var skillsRepo = new SkillsRepo(_connectionString);
            // ToDictionary throws on a duplicate level id, and the same holds for skill ids on the
            // next line.
            var levels = (await skillsRepo.GetLevelsAsync(input.OrgId).ConfigureAwait(false)).ToDictionary(l => l.Id);
            var skillNames = (await skillsRepo.GetSkillsAsync(input.OrgId, null).ConfigureAwait(false)).ToDictionary(s => s.Id, s => s.Name);

            var ratings = await _repo.GetUserSkillRanksAsync(input.OrgId, userIds).ConfigureAwait(false);

            // Levels carry a numeric rank, so "at or above" is a single numeric comparison. A missing rating counts as rank 0.
            var rankByUserSkill = ratings.ToDictionary(r => $"{r.UserId}:{r.SkillId}", r => r.Rank);

            foreach (int userId in userIds)
            {
                foreach (var required in requirements)
                {
                    // A required level that is not among this organisation's levels cannot be
                    // compared, so that requirement is skipped rather than reported.
                    if (!levels.TryGetValue(required.LevelId, out var level))
                    {
                        continue;
                    }

                    // When no rating exists, TryGetValue leaves rank at its default of 0. So an
                    // unrated person only meets a level whose rank is 0 or below.
                    rankByUserSkill.TryGetValue($"{userId}:{required.SkillId}", out int rank);
                    if (rank >= level.Rank)
                    {
                        continue;
                    }

                    // If the skill has no known name, the text falls back to "skill" followed by
                    // its id.
                    skillNames.TryGetValue(required.SkillId, out string skillName);

                    conflicts.Add(new AllocationConflictDto
                    {
                        UserId = userId,
                        CheckId = input.CheckId,
                        Rule = "InsufficientSkill",
                        Detail = $"Needs {skillName ?? $"skill {required.SkillId}"} at {level.Name} or above."
                    });
                }
            }

            return conflicts;
        }

        private async Task<List<AllocationConflictDto>> EvaluateHolidaysAsync(AllocationCheckInput input, List<int> userIds)
        {
            var conflicts = new List<AllocationConflictDto>();
            // The period's UTC bounds are turned into local days in the audit's zone. Holidays are
            // then looked up over that local range.
            var timeZone = AllocationHelper.ResolveTimeZone(input.TimeZoneId);

            var calendars = await _repo.GetCalendarsAsync(input.OrgId, input.SiteId).ConfigureAwait(false);

            var holidays = CalendarHolidayHelper.GetHolidays(
                calendars?.OrgConfig,
                calendars?.SiteConfig,
                AllocationHelper.LocalDay(input.FromUtc, timeZone),
                AllocationHelper.LocalDay(input.ToUtc, timeZone));

            // When the period holds no holidays, nobody gets a holiday conflict.
            if (holidays.Count == 0)
            {
                return conflicts;
            }

            // A holiday conflicts with "everyone allocated", so the detail is about the range rather than one person, and it is
            // the same text for each of them.
            string detail = string.Join(" ", holidays
                .Select(h => string.IsNullOrWhiteSpace(h.Label)
                    ? $"{h.Date.ToString(DayFormat, System.Globalization.CultureInfo.InvariantCulture)} is a holiday."
                    : $"{h.Date.ToString(DayFormat, System.Globalization.CultureInfo.InvariantCulture)} is a holiday ({h.Label}).")
                .Distinct());

            // Every remaining member receives the same holiday text.
            foreach (int userId in userIds)
            {
                conflicts.Add(new AllocationConflictDto
                {
                    UserId = userId,
                    CheckId = input.CheckId,
                    Rule = "Holiday",
                    Detail = detail
                });
            }

            return conflicts;
        }

        private async Task<List<AllocationConflictDto>> EvaluateBookingsAsync(AllocationCheckInput input, List<int> userIds)
        {
            var conflicts = new List<AllocationConflictDto>();

            // Overlapping anyone's days only matters when the selection holds days and the organisation allows only one audit
            // per person per day.
            if (!input.HoldsDays || !input.Context.Settings.OneAuditPerDay)
            {
                return conflicts;
            }

            // The query is widened by a calendar day either side of the period, because an audit stored in UTC may fall on a
            // neighbouring day in the audit's own zone. The exact comparison is then made by local day below.
            var booked = await _repo.GetOverlappingAuditsAsync(input.OrgId, input.ModuleIds, userIds, input.FromUtc.AddDays(-1),
                input.ToUtc.AddDays(1), input.ExcludeAuditId).ConfigureAwait(false);

            // With no candidate bookings, the time zone is never resolved.
            if (booked.Count == 0)
            {
                return conflicts;
            }

            var timeZone = AllocationHelper.ResolveTimeZone(input.TimeZoneId);
            var fromDay = AllocationHelper.LocalDay(input.FromUtc, timeZone);
            var toDay = AllocationHelper.LocalDay(input.ToUtc, timeZone);

            foreach (var row in booked)
            {
                var bookedFrom = AllocationHelper.LocalDay(row.StartDate, timeZone);
                var bookedTo = AllocationHelper.LocalDay(row.EndDate, timeZone);

                // Days are compared inclusively by local day. A booking ending on the day the
                // period starts still conflicts. For example, a booking from 3 to 5 and a period
                // from 5 to 7 share day 5.
                if (bookedFrom > toDay || bookedTo < fromDay)
                {
                    continue;
                }

                // One conflict is added per overlapping booked row. A person on two overlapping
                // audits gets two entries, each naming its own audit.
                conflicts.Add(new AllocationConflictDto
                {
                    UserId = row.UserId,
                    CheckId = input.CheckId,
                    Rule = "AlreadyBooked",
                    Detail = $"Already on audit {row.Uid} ({bookedFrom.ToString(DayFormat, System.Globalization.CultureInfo.InvariantCulture)} to {bookedTo.ToString(DayFormat, System.Globalization.CultureInfo.InvariantCulture)})."
                });
            }

            return conflicts;
        }

        /// <summary>
        /// Names come from the membership lookup. Anyone absent from it is shown as "User" followed
        /// by their id.
        /// </summary>
        private static void FillUserNames(List<AllocationConflictDto> conflicts, Dictionary<int, string> names)
        {
            foreach (var conflict in conflicts)
            {
                conflict.UserName = names.TryGetValue(conflict.UserId, out var name) ? name : $"User {conflict.UserId}";
            }
        }
    }
}
