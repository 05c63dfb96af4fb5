using IncidentReporter.DAL.Models.DTOs.AuditV2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    public class CalendarAuditSpan
    {
        public int AuditId
        {
            get;

            set;
        }

        public string Uid
        {
            get;

            set;
        }

        public string CategoryName
        {
            get;

            set;
        }

        public DateTime StartUtc
        {
            get;

            set;
        }

        public DateTime EndUtc
        {
            get;

            set;
        }

        public bool IsHidden
        {
            get;

            set;
        }
    }

    /// <summary>
    /// Busy/free calendar logic: validates the requested day range, maps days to UTC bounds for the repository query,
    /// and folds the busy audits and the consolidated holidays into one row per day.
    /// </summary>
    public static class AuditCalendarHelper
    {
        #region Calendar range and day math

        public const int MaxRangeDays = 62;

        public const string DayFormat = "yyyy-MM-dd";

        /// <summary>Maps a stored allocated instant to the local day its legacy row belongs to.</summary>
        public static DateTime ToLocalDay(DateTime value, TimeZoneInfo timeZone)
        {
            // An Unspecified value is taken as already local, and its date is used without any
            // zone conversion.
            if (value.Kind == DateTimeKind.Unspecified)
            {
                return value.Date;
            }

            // A Local kind value is converted through the server's zone to UTC before being moved
            // into the site's zone.
            return AllocationHelper.LocalDay(value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime(), timeZone);
        }

        #endregion

        #region Validation

        public static string ReadRange(DateTime? from, DateTime? to, TimeZoneInfo timeZone, out DateTime fromDay, out DateTime toDay)
        {
            fromDay = default(DateTime);
            toDay = default(DateTime);

            if (!from.HasValue || !to.HasValue)
            {
                return "A valid From and To date are required.";
            }

            fromDay = ToLocalDay(from.Value, timeZone);
            toDay = ToLocalDay(to.Value, timeZone);

            if (toDay < fromDay)
            {
                return "The To date must not be before the From date.";
            }

            // Both ends are inclusive, so 1 Jan to 3 Mar (62 days apart) is 63 days and is
            // rejected, while 1 Jan to 2 Mar is allowed.
            if ((toDay - fromDay).TotalDays + 1 > MaxRangeDays)
            {
                return $"The calendar range can be at most {MaxRangeDays} days.";
            }

            return null;
        }

        #endregion

        #region UTC bounds

        public static DateTime RangeStartUtc(DateTime fromDay, TimeZoneInfo timeZone)
        {
            return AllocationHelper.ToUtc(fromDay, timeZone);
        }

        public static DateTime RangeEndUtc(DateTime toDay, TimeZoneInfo timeZone)
        {
            // The end bound is the next local midnight, which makes the query range half-open over
            // the last day.
            return AllocationHelper.ToUtc(toDay.AddDays(1), timeZone);
        }

        public static string FormatDay(DateTime day)
        {
            return day.ToString(DayFormat, CultureInfo.InvariantCulture);
        }

        public static bool IsBusy(List<int> busyStateTypeIds, int stateTypeId)
        {
            return busyStateTypeIds != null && busyStateTypeIds.Contains(stateTypeId);
        }

        /// <summary>True when the calendar is being filtered by staff skills rather than by category or site.</summary>
        public static bool UsesSkillsFilter(List<int> skillIds)
        {
            return skillIds != null && skillIds.Count > 0;
        }

        /// <summary>Whether a SkillIDs filter can be applied at all. Skills live in the optional Skills module, so the
        /// filter only works while that module is switched on; otherwise the caller should say so plainly rather than
        /// silently returning an unfiltered (or empty) result.</summary>
        public static string SkillsFilterError(List<int> skillIds, bool skillsInstalled)
        {
            if (!UsesSkillsFilter(skillIds) || skillsInstalled)
            {
                return null;
            }

            return "Skills is not enabled, so skills cannot be used as a filter.";
        }

        #endregion

        #region Holidays

        public static Dictionary<DateTime, string> HolidayLabels(IEnumerable<HolidayDto> holidays)
        {
            return holidays
                .GroupBy(h => h.Date.Date)
                .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(h => h.Label).Where(label => !string.IsNullOrWhiteSpace(label)).Distinct()));
        }

        public static List<CalendarHolidayDto> ToHolidayDtos(IEnumerable<HolidayDto> holidays, int? siteId)
        {
            return holidays.Select(h => new CalendarHolidayDto
            {
                Date = FormatDay(h.Date),
                Label = h.Label,
                Source = h.Source,
                SiteId = siteId
            }).ToList();
        }

        #endregion

        #region Day rows

        /// <summary>
        /// One row per day in the range. An audit's span is clipped into the days it actually touches: the day at the end
        /// bound is excluded, so an audit ending exactly at a day boundary does not also appear on the first day after it.
        /// Hidden audits only flag the day they are on rather than listing their category name or uid.
        /// </summary>
        public static List<AvailabilityDayDto> BuildDays(DateTime fromDay, DateTime toDay, Dictionary<DateTime, string> holidays, IEnumerable<CalendarAuditSpan> busyAudits, TimeZoneInfo timeZone)
        {
            Dictionary<DateTime, DayAudits> auditsByDay = GroupAuditsByDay(fromDay, toDay, busyAudits, timeZone);
            List<AvailabilityDayDto> days = new List<AvailabilityDayDto>();

            for (DateTime day = fromDay; day <= toDay; day = day.AddDays(1))
            {
                bool isHoliday = holidays.TryGetValue(day, out string holidayLabel);

                auditsByDay.TryGetValue(day, out DayAudits dayAudits);

                bool isBusy = dayAudits != null;

                days.Add(new AvailabilityDayDto
                {
                    Date = FormatDay(day),
                    Status = isBusy ? "audit" : isHoliday ? "holiday" : "free",
                    HolidayLabel = isHoliday ? holidayLabel : null,
                    Audits = isBusy ? dayAudits.Visible : new List<CalendarDayAuditDto>(),
                    HasHiddenAudit = isBusy && dayAudits.HasHidden ? true : (bool?)null
                });
            }

            return days;
        }

        private static Dictionary<DateTime, DayAudits> GroupAuditsByDay(DateTime fromDay, DateTime toDay, IEnumerable<CalendarAuditSpan> busyAudits, TimeZoneInfo timeZone)
        {
            Dictionary<DateTime, DayAudits> result = new Dictionary<DateTime, DayAudits>();

            foreach (CalendarAuditSpan audit in busyAudits)
            {
                DateTime firstDay = Max(AllocationHelper.LocalDay(audit.StartUtc, timeZone), fromDay);
                // One tick is taken off the end so that an end exactly at local midnight stays on
                // the previous day. A zero-length or inverted span keeps its end and only marks
                // its start day.
                DateTime lastInstant = audit.EndUtc > audit.StartUtc ? audit.EndUtc.AddTicks(-1) : audit.EndUtc;
                DateTime lastDay = Min(AllocationHelper.LocalDay(lastInstant, timeZone), toDay);

                // Spans entirely outside the range give firstDay > lastDay and add nothing.
                for (DateTime day = firstDay; day <= lastDay; day = day.AddDays(1))
                {
                    if (!result.TryGetValue(day, out DayAudits row))
                    {
                        row = new DayAudits();
                        result[day] = row;
                    }

                    if (audit.IsHidden)
                    {
                        row.HasHidden = true;
                    }
                    else
                    {
                        // An audit that covers several days is listed on each of those days.
                        row.Visible.Add(new CalendarDayAuditDto
                        {
                            AuditId = audit.AuditId,
                            Uid = audit.Uid,
                            CategoryName = audit.CategoryName
                        });
                    }
                }
            }

            return result;
        }

        private static DateTime Max(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }

        private static DateTime Min(DateTime a, DateTime b)
        {
            return a < b ? a : b;
        }

        private sealed class DayAudits
        {
            public List<CalendarDayAuditDto> Visible
            {
                get;
            } = new List<CalendarDayAuditDto>();


            public bool HasHidden
            {
                get;

                set;
            }
        }

        #endregion
    }
}
