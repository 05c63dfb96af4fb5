using System;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Pure timezone/blocking-rule utilities that decide whether an existing
    /// work permit blocks adding a new one, based on org-local dates.
    /// No repository, no SQL — unit-testable.
    /// </summary>
    public static class ActiveWorkPermitRuleHelper
    {
        public static DateTime GetOrgToday(DateTime utcNow, TimeZoneInfo orgTimeZone)
        {
            // The input is treated as UTC whatever its Kind, so ConvertTimeFromUtc does not throw
            // on Local or Unspecified values.
            return TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utcNow), orgTimeZone).Date;
        }

        public static bool IsBlockingActiveWorkPermit(
            DateTime createdOnUtc,
            DateTime startDateUtc,
            DateTime endDateUtc,
            TimeZoneInfo orgTimeZone,
            DateTime orgToday)
        {
            // Permits created on the current org-local day are not blocking.
            // Earlier permits block unless they span several days and are running today.
            var createdOnOrgLocal = ToLocalDate(createdOnUtc, orgTimeZone);
            // A permit created today or on a later org-local date never blocks.
            if (createdOnOrgLocal >= orgToday.Date)
                return false;

            var permitStartOrgLocal = ToLocalDate(startDateUtc, orgTimeZone);
            var permitEndOrgLocal = ToLocalDate(endDateUtc, orgTimeZone);
            // A permit that starts and ends on the same org-local day is never treated as running
            // across days, so it blocks.
            var isCrossDayPermit = permitEndOrgLocal > permitStartOrgLocal;
            var isCurrentlyRunning = permitStartOrgLocal <= orgToday.Date 
                                     && orgToday.Date <= permitEndOrgLocal;
            // Example: a permit created yesterday running from yesterday to tomorrow does not
            // block; one created yesterday for yesterday only does block.
            return !(isCrossDayPermit && isCurrentlyRunning);
        }

        private static DateTime ToLocalDate(DateTime utcValue, TimeZoneInfo orgTimeZone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utcValue), orgTimeZone).Date;
        }

        private static DateTime AsUtc(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
