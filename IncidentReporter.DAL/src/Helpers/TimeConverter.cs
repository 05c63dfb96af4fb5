/*
 * Converts a DateTime between UTC and a named system time zone in either direction with
 * TimeZoneInfo.ConvertTime. The instance field LocalTimeZoneStatus is not read by either static
 * method.
 */
using IncidentReporter.DAL.Models;
using System;

namespace IncidentReporter.DAL.Helpers
{
    public class TimeConverter
    {
        public bool LocalTimeZoneStatus;

        public static DateTime LocalTime(DateTime utcDateTime, string timezone)
        {
            // An unknown id makes FindSystemTimeZoneById throw TimeZoneNotFoundException.
            var targetTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
            var utc = TimeZoneInfo.Utc;
            if (targetTimeZone != null)
            {
                // The source zone is UTC, so a value whose Kind is Local makes ConvertTime throw
                // ArgumentException.
                return TimeZoneInfo.ConvertTime(utcDateTime, utc, targetTimeZone);
            }
            else
            {
                throw new ArgumentException("Invalid timezone specified.");
            }
        }

        public static DateTime UtcTime(DateTime localDateTime, string timezone)
        {
            var localTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
            var utc = TimeZoneInfo.Utc;
            if (localTimeZone != null)
            {
                // The source zone is the named zone, so a value whose Kind is Utc or Local must
                // agree with that zone or ConvertTime throws.
                return TimeZoneInfo.ConvertTime(localDateTime, localTimeZone, utc);
            }
            else
            {
                throw new ArgumentException("Invalid timezone specified.");
            }
        }
    }
}
