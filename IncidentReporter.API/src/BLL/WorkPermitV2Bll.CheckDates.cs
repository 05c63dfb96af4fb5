/*
 * Reads a work permit's start and end moments out of a JSON checks tree and returns them in UTC;
 * it also holds the notification entity type names and a small export column type.
 * ExtractDatesFromChecks walks every section's checks, picks those whose names appear in the
 * configured start or end name lists, and sorts each value into a time-only entry or a date entry.
 * A date value with an explicit offset is taken as an absolute instant through ChecksDateHelper.
 * Otherwise the date and time parts are joined and converted from the given time zone with
 * TimeConverter.UtcTime.
 */
using System;
using System.Linq;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.Caching;
using System.Security.Cryptography;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using System.Net.Http;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using MySql.Data.MySqlClient;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WorkPermitV2ResponseDto = IncidentReporter.DAL.Models.DTOs.WorkPermitV2.WorkPermitV2ResponseDto;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitV2Bll : BaseBLL
    {
        private ExtractedWorkPermitDates ExtractDatesFromChecks(JToken checks, string timeZone)
        {
            // Both dates stay null when checks is null or when no matching check parses, so
            // callers must handle a missing start or end.
            var result = new ExtractedWorkPermitDates();
            if (checks == null)
            {
                return result;
            }

            DateTime? startDate = null;
            DateTime? startWholeDateTime = null;
            TimeSpan? startTimeOffset = null;
            TimeSpan? startWholeTime = null;
            DateTime? endDate = null;
            DateTime? endWholeDateTime = null;
            TimeSpan? endTimeOffset = null;
            TimeSpan? endWholeTime = null;

            // The expected shape is Sections, each holding a Checks array of objects with Check,
            // Value and Type fields; non-object entries and sections without a Checks array are
            // skipped.
            var sections = checks["Sections"] as JArray;
            if (sections != null)
            {
                foreach (var sectionObj in sections.OfType<JObject>())
                {
                    var checksArr = sectionObj["Checks"] as JArray;
                    if (checksArr == null) continue;

                    foreach (var checkObj in checksArr.OfType<JObject>())
                    {
                        var checkName = checkObj["Check"]?.ToString()?.Trim();
                        var checkValue = checkObj["Value"]?.ToString()?.Trim();
                        var valueType = checkObj["Type"]?.ToString()?.Trim();

                        // A check with no name or no value cannot give a date and is ignored.
                        if (string.IsNullOrWhiteSpace(checkName) || string.IsNullOrWhiteSpace(checkValue)) continue;

                        // A given Type marks a time-only check only when it is "time" in any case.
                        var isExplicitTime = string.Equals(valueType, "time", StringComparison.OrdinalIgnoreCase);
                        // With no Type the name decides: "Start Time" counts as time-only, but
                        // "Start Date Time" does not because it also contains "date".
                        if (string.IsNullOrWhiteSpace(valueType))
                        {
                            isExplicitTime = checkName.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0
                                             && checkName.IndexOf("date", StringComparison.OrdinalIgnoreCase) < 0;
                        }

                        // Within each kind a later matching check overwrites the values from an
                        // earlier one.
                        if (ConstantsDBO.WorkPermitV2StartDateCheckNames.Contains(checkName, StringComparer.OrdinalIgnoreCase))
                        {
                            // Time-only checks never take this path, so an offset-bearing time
                            // value is read by the plain parse below.
                            if (!isExplicitTime && TryParseExplicitOffsetDateTime(checkValue, out var wholeDateTime))
                            {
                                startWholeDateTime = wholeDateTime;
                                startDate = wholeDateTime.Date;
                            }
                            else if (DateTime.TryParse(checkValue, out var parsedStartDateTime))
                            {
                                // A time-only value such as "14:30" parses with the current date
                                // filled in, so only its TimeOfDay is kept.
                                if (isExplicitTime)
                                {
                                    startTimeOffset = parsedStartDateTime.TimeOfDay;
                                }
                                else
                                {
                                    // A date value keeps its own time of day as well, which is
                                    // used only when no separate time check was found.
                                    startDate = parsedStartDateTime.Date;
                                    startWholeTime = parsedStartDateTime.TimeOfDay;
                                }
                            }
                        }
                        else if (ConstantsDBO.WorkPermitV2EndDateCheckNames.Contains(checkName, StringComparer.OrdinalIgnoreCase))
                        {
                            if (!isExplicitTime && TryParseExplicitOffsetDateTime(checkValue, out var wholeDateTime))
                            {
                                endWholeDateTime = wholeDateTime;
                                endDate = wholeDateTime.Date;
                            }
                            else if (DateTime.TryParse(checkValue, out var parsedEndDateTime))
                            {
                                if (isExplicitTime)
                                {
                                    endTimeOffset = parsedEndDateTime.TimeOfDay;
                                }
                                else
                                {
                                    endDate = parsedEndDateTime.Date;
                                    endWholeTime = parsedEndDateTime.TimeOfDay;
                                }
                            }
                        }
                    }
                }
            }

            // Without a start date nothing is produced for the start, even if a time-only check
            // was found.
            if (startDate.HasValue)
            {
                // An offset-bearing value is already UTC and skips the time zone conversion.
                if (startWholeDateTime.HasValue)
                {
                    result.StartDate = startWholeDateTime.Value;
                }
                else
                {
                    var startLocalDateTime = startDate.Value;
                    // A separate time check wins over the time carried by the date value; a date
                    // at 00:00 plus a time check of 08:30 gives 08:30 local time, which is then
                    // converted to UTC.
                    var startTime = startTimeOffset ?? startWholeTime;
                    if (startTime.HasValue)
                    {
                        startLocalDateTime = startLocalDateTime.Add(startTime.Value);
                    }
                    // The kind is cleared so the value reaches TimeConverter.UtcTime as a
                    // wall-clock time with no Local or Utc marking.
                    result.StartDate = TimeConverter.UtcTime(
                        DateTime.SpecifyKind(startLocalDateTime, DateTimeKind.Unspecified),
                        timeZone);
                }
            }

            // The end follows the same rules as the start, including being dropped when only a
            // time was given.
            if (endDate.HasValue)
            {
                if (endWholeDateTime.HasValue)
                {
                    result.EndDate = endWholeDateTime.Value;
                }
                else
                {
                    var endLocalDateTime = endDate.Value;
                    var endTime = endTimeOffset ?? endWholeTime;
                    if (endTime.HasValue)
                    {
                        endLocalDateTime = endLocalDateTime.Add(endTime.Value);
                    }
                    result.EndDate = TimeConverter.UtcTime(
                        DateTime.SpecifyKind(endLocalDateTime, DateTimeKind.Unspecified),
                        timeZone);
                }
            }

            return result;
        }

        /// <summary>
        /// Delegates to ChecksDateHelper; on success the out value is stored as the final start or
        /// end with no further conversion.
        /// </summary>
        private static bool TryParseExplicitOffsetDateTime(string value, out DateTime utcDateTime)
        {
            return ChecksDateHelper.TryParseExplicitOffsetDateTime(value, out utcDateTime);
        }

        /// <summary>
        /// Both the singular and the plural spelling of the entity type are listed.
        /// </summary>
        private static readonly string[] WorkPermitV2NotificationEntityTypes =
        {
            "work_permit_v2",
            "work_permits_v2"
        };

        /// <summary>
        /// Pairs a column header and a function that reads the cell text from a response with the
        /// keys that select the column.
        /// </summary>
        private sealed class WorkPermitV2ExportColumn
        {
            private readonly string[] keys;
            private readonly Func<WorkPermitV2ResponseDto, string> valueSelector;

            public WorkPermitV2ExportColumn(string header, Func<WorkPermitV2ResponseDto, string> valueSelector, params string[] keys)
            {
                Header = header;
                this.valueSelector = valueSelector;
                this.keys = keys;
            }

            public string Header { get; }

            /// <summary>
            /// Compares ignoring case, so "Status" and "status" both match; a column built with no
            /// keys never matches.
            /// </summary>
            public bool Matches(string key)
            {
                return keys.Any(candidate => string.Equals(candidate, key, StringComparison.OrdinalIgnoreCase));
            }

            public string GetValue(WorkPermitV2ResponseDto item)
            {
                return valueSelector(item);
            }
        }
    
        /// <summary>
        /// The permit's start and end read from its checks by ExtractDatesFromChecks, in UTC; a side
        /// not found stays null.
        /// </summary>
        private class ExtractedWorkPermitDates
        {
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
        }
    }
}
