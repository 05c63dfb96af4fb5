/*
 * Returns the incident and investigation PDFs as bytes instead of files. Each export writes the
 * PDF to a uniquely named temp file, reads it back and deletes it. The same class holds shared
 * rendering helpers: dates in a given time zone, module-association name resolution, and
 * attachment links built from the media server URL. Two passes rework the filled template HTML,
 * and each returns a new string. One expands dynamic checkbox placeholders and the other inserts
 * per-section attachment blocks, both reading checks and sections from an IncidentSectionMap.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IncidentReporter.API.Helpers
{
    public partial class ExportIncidentManagementPDFHelper
    {
        /// <summary>
        /// These are HTML character references and are emitted without encoding so the renderer
        /// draws them as symbols, while the option text beside them is encoded.
        /// </summary>
        private const string TickMark = "&#10003;";
        private const string EmptyMark = "&#9633;";

        /// <summary>
        /// Group 1 is the section id and is not read by the replacement, group 2 is the check id
        /// used for lookup, and group 3 picks the layout: V stacks options on separate lines, H or
        /// nothing keeps them inline. For example {{DYNAMIC_CHECKBOXES_4_17_v}} looks up check "17"
        /// and stacks its options.
        /// </summary>
        private static readonly Regex DynamicCheckboxRegex = new Regex(
            @"\{\{DYNAMIC_CHECKBOXES_(\d+)_(\d+)(?:_(H|V))?\}\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Sections rendered by FormatPreventiveActionSection (the names its switch reads).
        private static readonly HashSet<string> SpecialSections = new HashSet<string>
        {
            "Preventive Actions",
            "Horizontal Deployment of Preventive Actions With in the Site",
            "Horizontal Deployment of Preventive Actions Across the Sites"
        };

        public static byte[] ExportIncidentPDFAsByteArray(IncidentManagementExportDBO incident, string organisationBannerRelativePath, string organisationName, string timeZone, bool isTwoColumnQaEnabled, bool allowDynamicConfig = false)
        {
            // The Guid in the name keeps concurrent exports from writing the same temp file.
            var outputAbsoluteFilePath = Path.Combine(Path.GetTempPath(), $"Incident_{Guid.NewGuid():N}.pdf");
            ExportIncidentPDF(incident, organisationBannerRelativePath, organisationName, outputAbsoluteFilePath, timeZone, isTwoColumnQaEnabled, allowDynamicConfig);
            return ReadAndRemove(outputAbsoluteFilePath);
        }

        public static byte[] ExportInvestigationPDFAsByteArray(InvestigationExportDBO investigation, string organisationBannerRelativePath, string organisationName, string timeZone, bool isTwoColumnQaEnabled, bool allowDynamicConfig)
        {
            var outputAbsoluteFilePath = Path.Combine(Path.GetTempPath(), $"Investigation_{Guid.NewGuid():N}.pdf");
            ExportInvestigationPDF(investigation, organisationBannerRelativePath, organisationName, outputAbsoluteFilePath, timeZone, isTwoColumnQaEnabled, allowDynamicConfig);
            return ReadAndRemove(outputAbsoluteFilePath);
        }

        private static byte[] ReadAndRemove(string path)
        {
            // The whole file is read into memory first, so the returned array stays valid after
            // the file is deleted.
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        private static string FormatDateTimeWithTimeZone(DateTime? date, string timeZone) =>
            date.HasValue ? TimeConverter.LocalTime(date.Value, timeZone).ToString("dd-MMM-yyyy hh:mm tt") : DefaultNaValue;

        private static string ResolveModuleAssociationUserNames(object value, Dictionary<int, string> userIdNameMap) =>
            CheckValueProcessor.ResolveCheckValueByType(CheckValueProcessor.NewCheckTypes.ModuleAssociation, Convert.ToString(value), null, null, true, userIdNameMap);

        // A file check's value is one stored path or an array of paths; each is listed as a link.
        private static string RenderFileAttachments(object value)
        {
            // A JToken is used as is and any other non-null value goes through JToken.FromObject,
            // so strings, lists and arrays share one path.
            var token = value as JToken ?? (value == null ? null : JToken.FromObject(value));
            // A non-array token, including null, becomes a one-element sequence; blank entries are
            // dropped by the filter below.
            var paths = token is JArray arr ? arr.Select(p => p?.ToString()) : new[] { token?.ToString() };
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            // The media prefix is joined directly to each path, then backslashes become slashes,
            // so "docs\a.pdf" ends as ".../docs/a.pdf"; both href and link text are encoded.
            var links = paths.Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => $"{mediaServerUrl}{p}".Replace("\\", "/"))
                .Select(u => $"<a href='{HtmlEncode(u)}' target='_blank'>{HtmlEncode(GetDisplayFileName(u))}</a>")
                .ToList();
            // When every path is blank the cell shows DefaultNaValue instead of nothing.
            return links.Any() ? string.Join("<br/>", links) : DefaultNaValue;
        }

        // {{DYNAMIC_CHECKBOXES_<sectionId>_<checkId>[_H|_V]}} becomes the check's options with a tick on the selected ones.
        private static string HydrateDynamicCheckboxes(string html, IncidentSectionMap sm)
        {
            return DynamicCheckboxRegex.Replace(html, m =>
            {
                // An unknown check id removes the placeholder completely.
                if (!sm.AllChecks.TryGetValue(m.Groups[2].Value, out var chk)) return string.Empty;
                // A check without options shows its resolved display value, encoded, in place of
                // the option list.
                if (!(chk["CheckOptions"] is JArray options) || !options.HasValues) return HtmlEncode(ResolveCheckDisplayValue(chk, sm));
                // A missing OptionId is passed as an empty string to IsOptionSelected.
                var items = options.Select(o => $"{(IsOptionSelected(chk, o["OptionId"]?.ToString() ?? string.Empty) ? TickMark : EmptyMark)}&nbsp;{HtmlEncode(o["OptionText"]?.ToString() ?? string.Empty)}");
                return string.Join(m.Groups[3].Value.Equals("V", StringComparison.OrdinalIgnoreCase) ? "<br/>" : "&nbsp;&nbsp;&nbsp;", items);
            });
        }

        // Each section's uploaded files go in an attachments block after the first table that follows id="Section_<id>".
        private static string HydrateSectionFiles(string html, IncidentSectionMap sm)
        {
            // Each insertion shifts later text, but every anchor is searched again in the updated
            // html, so positions stay correct.
            foreach (var section in sm.Sections.Values.Where(s => s.SectionFiles != null && s.SectionFiles.Any()))
            {
                int anchor = html.IndexOf($"id=\"Section_{section.SectionId}\"", StringComparison.Ordinal);
                // The block goes after the first closing table tag following the anchor; a missing
                // anchor or tag skips the section silently.
                int tableEnd = anchor < 0 ? -1 : html.IndexOf("</table>", anchor, StringComparison.OrdinalIgnoreCase);
                if (tableEnd < 0) continue;
                var block = new StringBuilder("<div style='border:2px solid #000; padding:8px; margin-top:5px;'><div style='font-weight:bold;'>Attachments</div>");
                // Only the stored file values are rendered, wrapped in a JArray so
                // RenderFileAttachments takes its array branch.
                block.Append(RenderFileAttachments(new JArray(section.SectionFiles.Select(f => f.Value))));
                block.Append("</div>");
                // 8 is the length of "</table>", so the block lands right after the closing tag.
                html = html.Insert(tableEnd + 8, block.ToString());
            }
            return html;
        }
    }
}
