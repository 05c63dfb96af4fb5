/*
 * Turns a stored transition-history comment string into a DTO and renders it as plain text, as
 * HTML, or as file links. Parse first lifts out an embedded {"Location": {...}} object with a
 * regex. It then keeps the rest either as legacy free text or as a JSON array of section rows,
 * whose TextChanges and FileChanges lists are read by ReadStringList. ToPlainText, ToHtml and
 * FileChangesToHtml each call Parse, pass every change through NormaliseChange and drop blank
 * results. When the JSON is malformed, Parse keeps the raw input as legacy text, so the content is
 * shown as-is rather than lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    public static class TransitionHistoryCommentsHelper
    {
        /// <summary>
        /// Matches only a Location value that is a flat object with no nested braces, wrapped in
        /// its own outer braces; group 1 captures the inner object, so
        /// {"Location":{"latitude":1.5,"longitude":2}} yields {"latitude":1.5,"longitude":2}.
        /// </summary>
        private static readonly Regex LocationRegex = new Regex(
            @"\{\s*""Location""\s*:\s*(\{[^{}]*\})\s*\}",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static TransitionHistoryCommentDto Parse(string commentsJson)
        {
            var history = new TransitionHistoryCommentDto();

            if (string.IsNullOrWhiteSpace(commentsJson))
            {
                return history;
            }

            try
            {
                var normalised = commentsJson;
                // Only the first match supplies the location, but Replace removes every match, so
                // a string such as [...]{"Location":{...}} is reduced to [...] and can then parse
                // as an array.
                var locationMatch = LocationRegex.Match(normalised);

                if (locationMatch.Success)
                {
                    history.Location = ReadLocation(locationMatch.Groups[1].Value);
                    normalised = LocationRegex.Replace(normalised, string.Empty);
                }

                normalised = normalised.Trim();

                if (normalised.Length == 0)
                {
                    return history;
                }

                // After trimming, any text not starting with '[' is kept verbatim as legacy text
                // and is not parsed as JSON.
                if (!normalised.StartsWith("[", StringComparison.Ordinal))
                {
                    history.LegacyText = normalised;
                    return history;
                }

                // JArray.Parse throws on invalid JSON; the catch below then returns the original
                // input, including any location object, as legacy text.
                var rows = JArray.Parse(normalised);

                foreach (var row in rows)
                {
                    // Non-object elements are skipped, and so are rows with no text or file
                    // changes, so empty sections never produce a heading.
                    if (!(row is JObject obj))
                    {
                        continue;
                    }

                    var textChanges = ReadStringList(obj["TextChanges"]);
                    var fileChanges = ReadStringList(obj["FileChanges"]);

                    if (textChanges.Count == 0 && fileChanges.Count == 0)
                    {
                        continue;
                    }

                    history.Sections.Add(new TransitionHistoryCommentSectionDto
                    {
                        SectionName = obj["SectionName"]?.ToString() ?? string.Empty,
                        TextChanges = textChanges,
                        FileChanges = fileChanges
                    });
                }

                return history;
            }
            catch
            {
                return new TransitionHistoryCommentDto
                {
                    LegacyText = commentsJson
                };
            }
        }

        /// <summary>
        /// Output is legacy text first, then each section name followed by its changes as "- "
        /// bullets, then an optional location line, all joined with Environment.NewLine. For
        /// example, a section "Details" with TextChanges ["-Status changed"] gives "Details" and "-
        /// Status changed" on separate lines. If the result is empty or whitespace, fallbackValue
        /// is returned.
        /// </summary>
        public static string ToPlainText(
            string commentsJson,
            string fallbackValue = "",
            bool includeFileChanges = true,
            bool includeLocation = false)
        {
            var history = Parse(commentsJson);
            var lines = new List<string>();

            if (!string.IsNullOrWhiteSpace(history.LegacyText))
            {
                lines.Add(history.LegacyText);
            }

            foreach (var section in history.Sections)
            {
                if (!string.IsNullOrWhiteSpace(section.SectionName))
                {
                    lines.Add(section.SectionName);
                }

                // When file changes are included they come after the section's text changes.
                var changes = includeFileChanges
                    ? section.TextChanges.Concat(section.FileChanges)
                    : section.TextChanges;

                lines.AddRange(changes
                    .Select(NormaliseChange)
                    .Where(change => !string.IsNullOrWhiteSpace(change))
                    .Select(change => "- " + change));
            }

            var locationText = includeLocation && history.Location != null
                ? history.Location.ToDisplayString()
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(locationText))
            {
                lines.Add("Location: " + locationText);
            }

            var text = string.Join(Environment.NewLine, lines);

            return string.IsNullOrWhiteSpace(text) ? fallbackValue : text;
        }

        public static string ToHtml(
            string commentsJson,
            string fallbackValue = "",
            bool includeFileChanges = true,
            bool includeLocation = false)
        {
            var history = Parse(commentsJson);
            var html = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(history.LegacyText))
            {
                // The text is encoded before newlines become <br/>, so the inserted tags are not
                // themselves escaped.
                html.Append(HttpUtility.HtmlEncode(history.LegacyText).Replace("\n", "<br/>"));
            }

            foreach (var section in history.Sections)
            {
                if (!string.IsNullOrWhiteSpace(section.SectionName))
                {
                    html.AppendFormat(
                        "<div class='history-section-name'><strong>{0}</strong></div>",
                        HttpUtility.HtmlEncode(section.SectionName));
                }

                var changes = (includeFileChanges
                        ? section.TextChanges.Concat(section.FileChanges)
                        : section.TextChanges)
                    .Select(NormaliseChange)
                    .Where(change => !string.IsNullOrWhiteSpace(change))
                    .ToList();

                // A section whose changes all normalise to blank emits no list, though its name
                // div has already been written.
                if (changes.Count == 0)
                {
                    continue;
                }

                html.Append("<ul class='history-changes' style='margin:2px 0 6px 0;padding-left:16px;'>");

                foreach (var change in changes)
                {
                    html.AppendFormat("<li>{0}</li>", HttpUtility.HtmlEncode(change));
                }

                html.Append("</ul>");
            }

            var locationText = includeLocation && history.Location != null
                ? history.Location.ToDisplayString()
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(locationText))
            {
                html.AppendFormat(
                    "<div class='history-location'><strong>Location:</strong> {0}</div>",
                    HttpUtility.HtmlEncode(locationText));
            }

            // fallbackValue is returned only when nothing at all was appended.
            return html.Length > 0
                ? html.ToString()
                : fallbackValue;
        }

        /// <summary>
        /// Each href is mediaServerUrl followed by the file path, with backslashes turned into
        /// forward slashes across the whole string; a null mediaServerUrl formats as empty, leaving
        /// the bare path. For example, "media/" with "up\\a.jpg" gives href "media/up/a.jpg" and
        /// link text "a.jpg".
        /// </summary>
        public static string FileChangesToHtml(string commentsJson, string mediaServerUrl = null)
        {
            var history = Parse(commentsJson);
            var fileChanges = history.FileChanges
                .Select(NormaliseChange)
                .Where(change => !string.IsNullOrWhiteSpace(change))
                .ToList();

            if (fileChanges.Count == 0)
            {
                return string.Empty;
            }

            var html = new StringBuilder();

            foreach (var file in fileChanges)
            {
                var link = string.Format("{0}{1}", mediaServerUrl, file).Replace("\\", "/");
                html.AppendFormat(
                    "<a href='{0}' target='_blank'>{1}</a><br/>",
                    HttpUtility.HtmlAttributeEncode(link),
                    HttpUtility.HtmlEncode(GetFileName(file)));
            }

            return html.ToString();
        }

        /// <summary>
        /// Backslashes are converted first so that Windows-style paths split on the same separator;
        /// if GetFileName throws, the whole input is returned unchanged.
        /// </summary>
        private static string GetFileName(string path)
        {
            try
            {
                return System.IO.Path.GetFileName(path.Replace("\\", "/"));
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Only the lower-case keys "latitude" and "longitude" are read, because the JObject
        /// indexer is case-sensitive. An absent key casts to null, while a value that cannot
        /// convert to double throws and makes the location null.
        /// </summary>
        private static TransitionHistoryCommentLocationDto ReadLocation(string locationJson)
        {
            try
            {
                var obj = JObject.Parse(locationJson);

                return new TransitionHistoryCommentLocationDto
                {
                    Latitude = (double?)obj["latitude"],
                    Longitude = (double?)obj["longitude"]
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing or non-array node gives an empty list. Null items and blank strings are
        /// dropped, and other scalars use ToString, so the number 5 becomes "5".
        /// </summary>
        private static List<string> ReadStringList(JToken node)
        {
            var value = new List<string>();

            if (node == null || node.Type != JTokenType.Array)
            {
                return value;
            }

            foreach (var item in (JArray)node)
            {
                if (item == null || item.Type == JTokenType.Null)
                {
                    continue;
                }

                // The ?? chain falls through only on absent keys or null results, so a present but
                // whitespace-only FileName stops the chain and the item is dropped.
                if (item.Type == JTokenType.Object)
                {
                    // Use the actual file path ("FileName") for href so links aren't broken.
                    var objectValue = item["FileName"]?.ToString()
                                      ?? item["Name"]?.ToString()   // legacy fallback
                                      ?? item["Value"]?.ToString(); // legacy fallback

                    if (!string.IsNullOrWhiteSpace(objectValue))
                    {
                        value.Add(objectValue);
                    }

                    continue;
                }

                var stringValue = item.ToString();

                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    value.Add(stringValue);
                }
            }

            return value;
        }

        /// <summary>
        /// Unescapes \" to ", trims, then strips one leading "- " or "-" so the renderers' own
        /// bullets are not doubled. For example, ' - \"Open\" ' becomes '"Open"' and "--x" becomes
        /// "-x".
        /// </summary>
        private static string NormaliseChange(string change)
        {
            if (string.IsNullOrWhiteSpace(change))
            {
                return string.Empty;
            }

            var normalised = change.Replace("\\\"", "\"").Trim();

            if (normalised.StartsWith("- ", StringComparison.Ordinal))
            {
                normalised = normalised.Substring(2).Trim();
            }
            else if (normalised.StartsWith("-", StringComparison.Ordinal))
            {
                normalised = normalised.Substring(1).Trim();
            }

            return normalised;
        }
    }
}
