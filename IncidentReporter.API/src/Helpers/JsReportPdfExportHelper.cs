/*
 * Prepares the parts of a report export: the file extension set on the matching template, the
 * action trackers linked to a source record, and the export file name. Linked trackers are loaded
 * by GetAssociatedActionTrackersAsync, which fills blank fields from each tracker's list-page
 * check text before returning. ApplyAssociatedActionTracker then writes that list into a render
 * payload. BuildExportFileName joins a prefix, a category token, a record token, a timestamp and
 * an extension, passing the text parts through the same sanitizer. Guard clauses return defaults
 * such as ".pdf", an empty list or an empty string on blank or out-of-range input instead of
 * querying or throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Configuration;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    public static partial class JsReportPdfExportHelper
    {
        /// <summary>
        /// Zero is a valid category id here: only a negative category is rejected, while org and
        /// module ids must be positive. When no active template matches org, module, category and
        /// the optional section, the null template still normalizes to ".pdf".
        /// </summary>
        public static async Task<string> GetConfiguredFileExtensionAsync(
            string connectionString,
            int orgId,
            int moduleId,
            int categoryId,
            int? sectionId = null)
        {
            if (string.IsNullOrWhiteSpace(connectionString) || orgId <= 0 || moduleId <= 0 || categoryId < 0)
            {
                return ".pdf";
            }

            OrgModuleJsReportTemplateDbo template = await new OrgModuleJsReportTemplateRepo(connectionString)
                .GetActiveTemplateByOrgModuleAndCategoryAsync(orgId, moduleId, categoryId, sectionId)
                .ConfigureAwait(false);

            return NormalizeFileExtension(template?.FileExtension);
        }

        public static async Task<List<ActionTrackerLinkedDbo>> GetAssociatedActionTrackersAsync(
            string connectionString,
            int orgId,
            int sourceRecordId,
            int sourceModuleId)
        {
            if (string.IsNullOrWhiteSpace(connectionString) || orgId <= 0 || sourceRecordId <= 0 || sourceModuleId <= 0)
            {
                return new List<ActionTrackerLinkedDbo>();
            }

            List<ActionTrackerLinkedDbo> associatedActionTrackers = await new ActionTrackersRepo(connectionString)
                .GetAssociatedActionTrackersForRecordAsync(orgId, sourceRecordId, sourceModuleId)
                .ConfigureAwait(false);

            // Trackers are patched in place, so the list returned to the caller already carries
            // the fallback values.
            foreach (ActionTrackerLinkedDbo actionTracker in associatedActionTrackers)
            {
                ApplyListPageCheckFallbacks(actionTracker);
            }

            return associatedActionTrackers;
        }

        /// <summary>
        /// Only fills fields that are still empty and never overwrites a stored value. A tracker
        /// with no check text is left as loaded.
        /// </summary>
        private static void ApplyListPageCheckFallbacks(ActionTrackerLinkedDbo actionTracker)
        {
            if (actionTracker == null || string.IsNullOrWhiteSpace(actionTracker.ListPageChecksString))
            {
                return;
            }

            string descriptionFromChecks = ListPageChecksHelper.GetValueByNormalizedLabel(
                actionTracker.ListPageChecksString,
                "Action tracker description",
                "Description");
            if (string.IsNullOrWhiteSpace(actionTracker.Description) && !string.IsNullOrWhiteSpace(descriptionFromChecks))
            {
                actionTracker.Description = ListPageChecksHelper.ParseOptionText(descriptionFromChecks);
            }

            string dueDateFromChecks = ListPageChecksHelper.GetValueByNormalizedLabel(
                actionTracker.ListPageChecksString,
                ConstantsDBO.ExpectedDueDateKeys);
            // The due date is used only when none is stored and the text parses under the current
            // culture's DateTime.TryParse rules. Unparseable text leaves DueDate null.
            if (!actionTracker.DueDate.HasValue && DateTime.TryParse(dueDateFromChecks, out DateTime parsedDueDate))
            {
                actionTracker.DueDate = parsedDueDate;
            }

            string priorityFromChecks = ListPageChecksHelper.GetValueByNormalizedLabel(
                actionTracker.ListPageChecksString,
                "Priority");
            priorityFromChecks = ListPageChecksHelper.ParseOptionText(priorityFromChecks);
            // Enum.TryParse also accepts numeric strings such as "99", so IsDefined rejects
            // numbers that match no ActionTrackerPriority member. Matching on names ignores case.
            if (!actionTracker.Priority.HasValue &&
                Enum.TryParse(priorityFromChecks, true, out ActionTrackerPriority parsedPriority) &&
                Enum.IsDefined(typeof(ActionTrackerPriority), parsedPriority))
            {
                actionTracker.Priority = parsedPriority;
            }
        }

        public static void ApplyAssociatedActionTracker(
            JObject payload,
            IEnumerable<ActionTrackerLinkedDbo> associatedActionTrackers)
        {
            if (payload == null)
            {
                return;
            }

            // This overwrites any existing "AssociatedActionTracker" key. A null list is written
            // as an empty JSON array.
            payload["AssociatedActionTracker"] = JToken.FromObject(associatedActionTrackers ?? new List<ActionTrackerLinkedDbo>());
        }

        public static string BuildCategoryFileNameToken(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return string.Empty;
            }

            // Newlines and commas split the name into parts, and each part is sanitized. For
            // example, "Fire, Safety\nNear miss" gives "Fire", "Safety" and "Near_miss", which are
            // joined as "Fire_Safety_Near_miss".
            string[] categoryNameParts = categoryName
                .Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => SanitizeFileNameToken(part))
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToArray();

            if (categoryNameParts.Length > 0)
            {
                return string.Join("_", categoryNameParts);
            }

            // This runs when no part survives splitting and sanitizing, for example "," splits
            // into nothing. The whole name is then sanitized as one token.
            return SanitizeFileNameToken(categoryName);
        }

        public static string GetExportTimestamp(string timeZone)
        {
            // The format string is read from app settings, and a blank setting falls back to the
            // built-in pattern.
            string exportedFileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
            if (string.IsNullOrWhiteSpace(exportedFileDateFormat))
            {
                exportedFileDateFormat = "yyyy-MM-dd_HH-mm-ss-ms";
            }

            if (string.IsNullOrWhiteSpace(timeZone))
            {
                return DateTime.UtcNow.ToString(exportedFileDateFormat);
            }

            // Any exception thrown while converting to the requested zone falls back to UTC, so a
            // bad zone value does not stop the export.
            try
            {
                var exportDateTime = TimeConverter.LocalTime(
                    DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc),
                    timeZone);

                return exportDateTime.ToString(exportedFileDateFormat);
            }
            catch
            {
                return DateTime.UtcNow.ToString(exportedFileDateFormat);
            }
        }

        /// <summary>
        /// With prefix "Report_", record "INC 42", category "Fire" and a null extension, the result
        /// is "Report_Fire_INC_42_&lt;timestamp&gt;.pdf". Without a category token, the underscore
        /// before the record is dropped. A non-blank extension is used as given, with no dot added.
        /// </summary>
        public static string BuildExportFileName(string prefix, string recordToken, string categoryName, string extension, string timeZone)
        {
            string resolvedPrefix = prefix ?? string.Empty;
            string resolvedExtension = string.IsNullOrWhiteSpace(extension) ? ".pdf" : extension;
            string categoryToken = BuildCategoryFileNameToken(categoryName);
            string recordNumberValue = SanitizeFileNameToken(recordToken);
            string baseFileName = string.IsNullOrWhiteSpace(categoryToken)
                ? resolvedPrefix + recordNumberValue
                : resolvedPrefix + categoryToken + "_" + recordNumberValue;
            string exportDateTime = GetExportTimestamp(timeZone);

            return baseFileName + "_" + exportDateTime + resolvedExtension;
        }

        private static string SanitizeFileNameToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            // The value is trimmed first, then invalid file-name characters and whitespace become
            // underscores. For example, "INC 001/A" becomes "INC_001_A".
            return new string(value.Trim().Select(c => invalidChars.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        }

        private static string NormalizeFileExtension(string fileExtension)
        {
            if (string.IsNullOrWhiteSpace(fileExtension))
            {
                return ".pdf";
            }

            string normalized = fileExtension.Trim();
            // Trims the value and adds a leading dot only when it is missing, so "docx" and "
            // .docx " both become ".docx".
            return normalized.StartsWith(".") ? normalized : "." + normalized;
        }

    }
}
