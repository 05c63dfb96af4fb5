/*
 * Reshapes loosely structured report JSON (checks, transition history and action checks) into a
 * predictable payload, adding derived fields such as display text, section keys, lookup maps and
 * layout rows. BuildBasePayload is the main entry point. It sends checks through NormaliseChecks
 * and history through NormaliseTransitionHistory, each of which first takes a deep copy, and it
 * deep-copies the action checks. Within each section, attachment URLs are prefixed first, then
 * display values are resolved, then table rows, layout rows and index maps are built from the
 * finished checks, and the top-level maps come last. Media paths throughout go through
 * CombineMediaUrl, which uses the MEDIA_SERVER_URL setting read once when the type is first used.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Holds no mutable state; the only shared values are the two settings below.
    /// NormaliseMediaUrls edits the token it is given in place, while the check and history
    /// builders work on copies.
    /// </summary>
    public static class JsReportNormaliser
    {
        /// <summary>
        /// Text used wherever a value resolves to nothing. A missing key gives "NA", but a key
        /// present with an empty string is used as is, because ?? only replaces null.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "NA";
        /// <summary>
        /// Base that relative media paths are joined onto. When the key is absent it is empty, and
        /// CombineMediaUrl then returns paths only trimmed, with backslashes turned into slashes.
        /// </summary>
        private static readonly string MediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;

        /// <summary>
        /// Null moduleKey becomes an empty string and null metadata or action checks become empty
        /// objects. associationNameMapByModuleId is only used to turn module-association check
        /// values into names, keyed by target module id and then by entity id.
        /// </summary>
        public static JObject BuildBasePayload(
            string moduleKey,
            JObject metadata,
            JToken checksToken,
            JToken transitionHistoryToken,
            JToken actionChecksToken,
            string timeZone,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId = null)
        {
            // Each of the three values is built from its own copy of the input, so their order
            // here does not matter and the caller's tokens are not changed by the normalisation.
            var normalisedChecks = NormaliseChecks(checksToken, timeZone, userIdNameMap, associationNameMapByModuleId);
            var normalisedHistory = NormaliseTransitionHistory(transitionHistoryToken, timeZone);
            var normalisedActionChecks = CloneToken(actionChecksToken) ?? new JObject();

            return new JObject
            {
                ["Module"] = moduleKey ?? string.Empty,
                ["Metadata"] = metadata ?? new JObject(),
                ["Checks"] = normalisedChecks,
                ["TransitionHistory"] = normalisedHistory,
                ["ActionChecks"] = normalisedActionChecks
            };
        }

        /// <summary>
        /// Example with MEDIA_SERVER_URL "/media/" and input "img\a.png": backslashes become
        /// slashes, the trailing slash of the base is dropped, and the result is
        /// "/media/img/a.png".
        /// </summary>
        public static string BuildMediaUrl(string pathOrUrl)
        {
            return CombineMediaUrl(MediaServerUrl, pathOrUrl);
        }

        /// <summary>
        /// Rewrites media fields throughout the whole tree in place, with no copy, so the caller
        /// sees the changes on its own token.
        /// </summary>
        public static void NormaliseMediaUrls(JToken root)
        {
            NormaliseMediaUrls(root, MediaServerUrl);
        }

        /// <summary>
        /// Accepts an object, a JSON string holding an object, or any other token, which is wrapped
        /// as {"Value": token}. Each section is enriched in place on the copy. Top-level
        /// FlatChecks, SectionNames and the SectionsBy* maps are then added, and those maps hold
        /// positions in the Sections array.
        /// </summary>
        public static JObject NormaliseChecks(
            JToken checksToken,
            string timeZone,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId = null)
        {
            var normalisedChecks = ToObjectOrEmpty(checksToken);
            // A missing or non-array Sections is replaced by an empty array, so the result always
            // has Sections, and the derived lists and maps then come out empty.
            var sections = normalisedChecks["Sections"] as JArray;
            if (sections == null)
            {
                sections = new JArray();
                normalisedChecks["Sections"] = sections;
            }

            for (var sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
            {
                // Non-object entries stay in the array untouched. All index maps still count them,
                // so every stored index points at the original array position.
                if (!(sections[sectionIndex] is JObject section))
                {
                    continue;
                }

                var sectionKey = BuildSectionKey(section, sectionIndex);
                section["SectionKey"] = sectionKey;
                // The default name uses a 1-based number, so the first unnamed section becomes
                // "Section 1".
                section["SectionNameOrDefault"] = ResolveSectionName(section, sectionIndex + 1);

                NormaliseSectionFiles(section, MediaServerUrl);

                var sectionChecks = section["Checks"] as JArray;
                if (sectionChecks == null)
                {
                    sectionChecks = new JArray();
                    section["Checks"] = sectionChecks;
                }

                // Only object entries are enriched. Other entries in Checks are left as they are,
                // but they still count in the positions used by table rows and layout rows.
                foreach (var checkObject in sectionChecks.OfType<JObject>())
                {
                    NormaliseAttachmentValuesForCheck(checkObject, MediaServerUrl);
                    var displayValue = ResolveDisplayValue(checkObject, timeZone, userIdNameMap, associationNameMapByModuleId);
                    checkObject["DisplayValue"] = displayValue;
                    var checkType = checkObject["Type"] != null ? checkObject["Type"].ToString() : string.Empty;
                    checkObject["NormalizedType"] = CheckValueProcessor.NormalizeCheckType(checkType);
                    // Recomputed from Value after the attachment rewrite, so for attachment checks
                    // it matches the value that now holds the prefixed URLs.
                    checkObject["RawValueText"] = ResolveRawValueText(checkObject["Value"]);

                    // Only array values produce entries, one per element. An empty or non-array
                    // value adds no DisplayValues property, and any existing one is kept.
                    JArray displayValues = BuildDisplayValuesArray(checkObject, timeZone, userIdNameMap, associationNameMapByModuleId);
                    if (displayValues.Count > 0)
                    {
                        checkObject["DisplayValues"] = displayValues;
                    }
                }

                // Uses the section's checks as column templates for table rows. It runs after the
                // loop above, but each cell's display text is resolved afresh from a clone of its
                // template.
                NormaliseTableRows(section, sectionChecks, timeZone, userIdNameMap, associationNameMapByModuleId, MediaServerUrl);

                // Must follow the per-check loop because the cells copy DisplayValue,
                // NormalizedType and RawValueText from each check.
                section["Rows"] = BuildRowsFromLayoutMetadata(sectionChecks);

                // Both maps point to positions in this section's Checks array, not to the check
                // objects themselves.
                section["ChecksById"] = BuildChecksById(sectionChecks);
                section["ChecksByName"] = BuildChecksByName(sectionChecks);
            }

            normalisedChecks["FlatChecks"] = BuildFlatChecks(sections);
            normalisedChecks["SectionNames"] = BuildSectionNames(sections);
            normalisedChecks["SectionsById"] = BuildSectionsById(sections);
            normalisedChecks["SectionsByName"] = BuildSectionsByName(sections);
            normalisedChecks["SectionsByKey"] = BuildSectionsByKey(sections);

            return normalisedChecks;
        }

        /// <summary>
        /// Produces new rows with a fixed set of fields, so extra fields on input rows are dropped.
        /// Non-object entries are skipped. The input may be an array or a JSON string of an array;
        /// anything else yields an empty array.
        /// </summary>
        public static JArray NormaliseTransitionHistory(JToken transitionHistoryToken, string timeZone)
        {
            JArray historyArray = ToArray(transitionHistoryToken);
            JArray normalised = new JArray();

            foreach (JObject row in historyArray.OfType<JObject>())
            {
                // The original TransitionedAt is kept alongside this formatted copy, which is
                // "NA"-style default text when the value is blank.
                var transitionedAt = FormatDateTime(row["TransitionedAt"]?.ToString(), timeZone);
                var pictureRelativeOrAbsolute = row["CreatedByPicture"]?.ToString() ?? string.Empty;
                var normalisedPicture = CombineMediaUrl(MediaServerUrl, pictureRelativeOrAbsolute);

                // The source rows come from the copy made by ToArray, so placing their tokens here
                // does not touch the caller's history. Missing fields become null or an empty
                // string as listed.
                var newRow = new JObject
                {
                    ["StateName"] = row["StateName"] ?? string.Empty,
                    ["StateTypeId"] = row["StateTypeId"] ?? null,
                    ["Trigger"] = row["Trigger"] ?? string.Empty,
                    ["Comments"] = row["Comments"] ?? string.Empty,
                    ["UserId"] = row["UserId"] ?? null,
                    ["UserName"] = row["UserName"] ?? string.Empty,
                    ["UserMimetoRoleId"] = row["UserMimetoRoleId"] ?? null,
                    ["TransitionedAt"] = row["TransitionedAt"] ?? string.Empty,
                    ["TransitionedAtDisplay"] = transitionedAt,
                    ["CreatedByPicture"] = string.IsNullOrWhiteSpace(normalisedPicture) ? (row["CreatedByPicture"] ?? string.Empty) : normalisedPicture
                };
                // SectionFiles are carried over only when present as a non-empty array. Each
                // object entry is cloned and has its URLs prefixed, and non-object entries are
                // dropped.
                JArray sectionFilesRaw = row["SectionFiles"] as JArray;
                if (sectionFilesRaw != null && sectionFilesRaw.Count > 0)
                {
                    JArray clonedSectionFiles = new JArray();
                    foreach (JObject file in sectionFilesRaw.OfType<JObject>())
                    {
                        JObject clonedFile = (JObject)file.DeepClone();
                        NormaliseAttachmentObject(clonedFile, MediaServerUrl);
                        clonedSectionFiles.Add(clonedFile);
                    }
                    newRow["SectionFiles"] = clonedSectionFiles;
                }

                normalised.Add(newRow);
            }

            return normalised;
        }

        /// <summary>
        /// For table sections, TableConfig.Rows holds objects whose cells are keyed "check_1",
        /// "check_2", … by the 1-based position of each check in the section. Each cell is resolved
        /// against its own column's check type and configuration and written to the row's
        /// DisplayValues under the same key. For example, two checks and a row {"check_2":"x"} give
        /// DisplayValues with check_1 resolved from null and check_2 resolved from "x".
        /// </summary>
        private static void NormaliseTableRows(
            JObject section,
            JArray checks,
            string timeZone,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId,
            string mediaServerUrl)
        {
            var tableConfig = section["TableConfig"] as JObject;
            if (tableConfig == null)
            {
                return;
            }

            var rows = tableConfig["Rows"] as JArray;
            if (rows == null || rows.Count == 0 || checks == null || checks.Count == 0)
            {
                return;
            }

            foreach (var row in rows.OfType<JObject>())
            {
                var normalisedRowValues = new JObject();

                for (var checkIndex = 0; checkIndex < checks.Count; checkIndex++)
                {
                    if (!(checks[checkIndex] is JObject templateCheck))
                    {
                        continue;
                    }

                    // The key follows the position in Checks including skipped non-object entries,
                    // so a non-object at position 0 leaves "check_1" unused rather than shifting
                    // the numbering.
                    var rowKey = $"check_{checkIndex + 1}";
                    var rowValueToken = row[rowKey];

                    // Cloning keeps the template check's own Value and fields unchanged while the
                    // row's cell is resolved. A missing cell becomes a JSON null value.
                    var checkForDisplay = (JObject)templateCheck.DeepClone();
                    checkForDisplay["Value"] = CloneToken(rowValueToken) ?? JValue.CreateNull();
                    NormaliseAttachmentValuesForCheck(checkForDisplay, mediaServerUrl);

                    normalisedRowValues[rowKey] = ResolveDisplayValue(checkForDisplay, timeZone, userIdNameMap, associationNameMapByModuleId);
                }

                row["DisplayValues"] = normalisedRowValues;
            }
        }

        /// <summary>
        /// Lists every object check of every section in section order, tagging each with its
        /// section's id and name as strings so templates can iterate without nesting.
        /// </summary>
        private static JArray BuildFlatChecks(JArray sections)
        {
            JArray flatChecks = new JArray();
            if (sections == null)
            {
                return flatChecks;
            }

            foreach (JObject section in sections.OfType<JObject>())
            {
                var sectionId = section["SectionId"] != null ? section["SectionId"].ToString() : string.Empty;
                var sectionName = section["SectionName"] != null ? section["SectionName"].ToString() : string.Empty;
                var sectionChecks = section["Checks"] as JArray;

                if (sectionChecks == null)
                {
                    continue;
                }

                foreach (JObject checkObject in sectionChecks.OfType<JObject>())
                {
                    flatChecks.Add(new JObject
                    {
                        ["Id"] = checkObject["Id"] ?? string.Empty,
                        ["SectionId"] = sectionId,
                        ["SectionName"] = sectionName,
                        ["Check"] = checkObject["Check"] ?? string.Empty,
                        ["Type"] = checkObject["Type"] ?? string.Empty,
                        ["NormalizedType"] = checkObject["NormalizedType"] ?? string.Empty,
                        ["DisplayValue"] = checkObject["DisplayValue"] ?? DefaultNaValue
                    });
                }
            }

            return flatChecks;
        }

        /// <summary>
        /// One entry per object section, with Index as its position in Sections and the same
        /// default name and key that NormaliseChecks stamped on it.
        /// </summary>
        private static JArray BuildSectionNames(JArray sections)
        {
            JArray sectionNames = new JArray();
            if (sections == null)
            {
                return sectionNames;
            }

            for (var sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
            {
                if (!(sections[sectionIndex] is JObject section))
                {
                    continue;
                }

                sectionNames.Add(new JObject
                {
                    ["Index"] = sectionIndex,
                    ["SectionId"] = section["SectionId"] ?? null,
                    ["Rank"] = section["Rank"] ?? null,
                    ["SectionName"] = section["SectionName"] ?? string.Empty,
                    ["SectionNameOrDefault"] = ResolveSectionName(section, sectionIndex + 1),
                    ["SectionKey"] = BuildSectionKey(section, sectionIndex)
                });
            }

            return sectionNames;
        }

        /// <summary>
        /// Maps SectionId text to position, and the first section wins on duplicates. Ids are
        /// compared as text, so numeric 5 and string "5" share one entry; blank ids are left out.
        /// </summary>
        private static JObject BuildSectionsById(JArray sections)
        {
            JObject sectionsById = new JObject();
            if (sections == null) return sectionsById;
            for (var sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
            {
                if (!(sections[sectionIndex] is JObject section)) continue;
                var sectionId = section["SectionId"] != null ? section["SectionId"].ToString() : string.Empty;
                if (!string.IsNullOrWhiteSpace(sectionId) && sectionsById[sectionId] == null)
                {
                    sectionsById[sectionId] = sectionIndex;
                }
            }

            return sectionsById;
        }

        /// <summary>
        /// Maps each trimmed name to an array of positions, so repeated names keep every match.
        /// Blank or missing names are grouped under "__EMPTY__". Lookups are case-sensitive because
        /// they are JObject property names.
        /// </summary>
        private static JObject BuildSectionsByName(JArray sections)
        {
            JObject sectionsByName = new JObject();
            if (sections == null) return sectionsByName;
            for (var sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
            {
                if (!(sections[sectionIndex] is JObject section)) continue;
                var sectionName = section["SectionName"] != null ? section["SectionName"].ToString().Trim() : string.Empty;
                var key = string.IsNullOrWhiteSpace(sectionName) ? "__EMPTY__" : sectionName;
                var existing = sectionsByName[key];
                if (existing == null)
                {
                    sectionsByName[key] = new JArray { sectionIndex };
                }
                else if (existing.Type == JTokenType.Array)
                {
                    ((JArray)existing).Add(sectionIndex);
                }
            }

            return sectionsByName;
        }

        /// <summary>
        /// Keys end with the SectionId or the 1-based position, so they rarely collide. When they
        /// do, the later index overwrites the earlier one, unlike SectionsById. For example, a
        /// section named "a" with id 2 and an unnamed-id section named "a" at index 1 both give
        /// "a_2".
        /// </summary>
        private static JObject BuildSectionsByKey(JArray sections)
        {
            JObject sectionsByKey = new JObject();
            if (sections == null) return sectionsByKey;
            for (var sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
            {
                if (!(sections[sectionIndex] is JObject section)) continue;
                var key = BuildSectionKey(section, sectionIndex);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    sectionsByKey[key] = sectionIndex;
                }
            }

            return sectionsByKey;
        }

        /// <summary>
        /// Groups checks into layout rows by LayoutMetadata.RowNumber. A check without one gets a
        /// fallback equal to the number of object checks before it. Rows come out in ascending
        /// RowNumber because of the SortedDictionary.
        /// </summary>
        private static JArray BuildRowsFromLayoutMetadata(JArray checks)
        {
            JArray rows = new JArray();
            if (checks == null || checks.Count == 0)
            {
                return rows;
            }

            SortedDictionary<int, List<int>> rowMap = new SortedDictionary<int, List<int>>();
            int fallbackRowNumber = 0;

            for (int i = 0; i < checks.Count; i++)
            {
                JObject check = checks[i] as JObject;
                if (check == null)
                {
                    continue;
                }

                JToken layoutMetadataToken = check["LayoutMetadata"] as JObject;
                // Example: check 0 with RowNumber 1, then check 1 with no metadata (fallback 1),
                // then check 2 with RowNumber 0. Check 1 joins row 1 with check 0, and check 2
                // forms row 0, which is listed first.
                int rowNumber = layoutMetadataToken?["RowNumber"]?.Value<int?>() ?? fallbackRowNumber;

                if (!rowMap.TryGetValue(rowNumber, out List<int> rowChecks))
                {
                    rowChecks = new List<int>();
                    rowMap[rowNumber] = rowChecks;
                }

                rowChecks.Add(i);
                // Increments for every object check, including those with an explicit RowNumber,
                // so the fallback tracks position and not row count.
                fallbackRowNumber++;
            }

            foreach (KeyValuePair<int, List<int>> rowEntry in rowMap)
            {
                // Within a row, checks are ordered by ColumnOrder with missing values last, then
                // by Id text, so the order is stable when columns tie.
                List<int> orderedIndexes = rowEntry.Value
                    .OrderBy(index => ((checks[index] as JObject)?["LayoutMetadata"] as JObject)?["ColumnOrder"]?.Value<int?>() ?? int.MaxValue)
                    .ThenBy(index => (checks[index] as JObject)?["Id"]?.ToString() ?? string.Empty)
                    .ToList();

                // CheckIndexes and the cell maps refer to positions in the section's Checks array;
                // CellCount is the number of grouped indexes.
                rows.Add(new JObject
                {
                    ["RowNumber"] = rowEntry.Key,
                    ["CheckIndexes"] = new JArray(orderedIndexes),
                    ["CellCount"] = orderedIndexes.Count,
                    ["Cells"] = BuildRowCells(checks, orderedIndexes),
                    ["CellsById"] = BuildRowCellsById(checks, orderedIndexes),
                    ["CellsByName"] = BuildRowCellsByName(checks, orderedIndexes)
                });
            }

            return rows;
        }

        /// <summary>
        /// Maps Id text to the first position where it appears. Checks with a blank or missing Id
        /// are left out.
        /// </summary>
        private static JObject BuildChecksById(JArray checks)
        {
            JObject checksById = new JObject();
            if (checks == null) return checksById;
            for (var index = 0; index < checks.Count; index++)
            {
                if (!(checks[index] is JObject checkObj)) continue;
                var id = checkObj["Id"] != null ? checkObj["Id"].ToString() : string.Empty;
                if (!string.IsNullOrWhiteSpace(id) && checksById[id] == null)
                {
                    checksById[id] = index;
                }
            }

            return checksById;
        }

        /// <summary>
        /// Trimmed check names map to arrays of positions so duplicate names keep every match.
        /// Unlike section names, blank names are skipped rather than grouped.
        /// </summary>
        private static JObject BuildChecksByName(JArray checks)
        {
            JObject checksByName = new JObject();
            if (checks == null) return checksByName;
            for (var index = 0; index < checks.Count; index++)
            {
                if (!(checks[index] is JObject checkObj)) continue;
                var name = checkObj["Check"] != null ? checkObj["Check"].ToString().Trim() : string.Empty;
                if (string.IsNullOrWhiteSpace(name)) continue;

                var existing = checksByName[name];
                if (existing == null)
                {
                    checksByName[name] = new JArray { index };
                }
                else if (existing.Type == JTokenType.Array)
                {
                    ((JArray)existing).Add(index);
                }
            }

            return checksByName;
        }

        /// <summary>
        /// Each cell is a summary of a check. Value is deep-copied so the cell does not share the
        /// token with the check, and layout fields are null when LayoutMetadata or the field is
        /// absent.
        /// </summary>
        private static JArray BuildRowCells(JArray checks, List<int> checkIndexes)
        {
            JArray cells = new JArray();
            if (checks == null || checkIndexes == null || checkIndexes.Count == 0)
            {
                return cells;
            }

            foreach (int checkIndex in checkIndexes)
            {
                // Guards against indexes outside Checks. Indexes from BuildRowsFromLayoutMetadata
                // are always in range, but this method accepts any list.
                if (checkIndex < 0 || checkIndex >= checks.Count)
                {
                    continue;
                }

                JObject checkObj = checks[checkIndex] as JObject;
                if (checkObj == null)
                {
                    continue;
                }

                cells.Add(new JObject
                {
                    ["CheckIndex"] = checkIndex,
                    ["Id"] = checkObj["Id"] ?? string.Empty,
                    ["Check"] = checkObj["Check"] ?? string.Empty,
                    ["Type"] = checkObj["Type"] ?? string.Empty,
                    ["NormalizedType"] = checkObj["NormalizedType"] ?? string.Empty,
                    ["DisplayValue"] = checkObj["DisplayValue"] ?? DefaultNaValue,
                    ["RawValueText"] = checkObj["RawValueText"] ?? string.Empty,
                    ["Value"] = CloneToken(checkObj["Value"]) ?? JValue.CreateNull(),
                    ["IsMandatory"] = checkObj["IsMandatory"] ?? false,
                    ["RowNumber"] = (checkObj["LayoutMetadata"] as JObject)?["RowNumber"] ?? null,
                    ["ColumnOrder"] = (checkObj["LayoutMetadata"] as JObject)?["ColumnOrder"] ?? null,
                    ["WidthPercentage"] = (checkObj["LayoutMetadata"] as JObject)?["WidthPercentage"] ?? null
                });
            }

            return cells;
        }

        /// <summary>
        /// First Id wins inside the row, and the stored value is the position in the section's
        /// Checks array, not the cell's position in the row.
        /// </summary>
        private static JObject BuildRowCellsById(JArray checks, List<int> checkIndexes)
        {
            JObject cellsById = new JObject();
            if (checks == null || checkIndexes == null || checkIndexes.Count == 0) return cellsById;
            foreach (int checkIndex in checkIndexes)
            {
                if (checkIndex < 0 || checkIndex >= checks.Count) continue;
                var checkObj = checks[checkIndex] as JObject;
                var id = checkObj?["Id"] != null ? checkObj["Id"].ToString() : string.Empty;
                if (!string.IsNullOrWhiteSpace(id) && cellsById[id] == null)
                {
                    cellsById[id] = checkIndex;
                }
            }

            return cellsById;
        }

        /// <summary>
        /// Trimmed names map to arrays of Checks positions within this row. Blank names are
        /// skipped.
        /// </summary>
        private static JObject BuildRowCellsByName(JArray checks, List<int> checkIndexes)
        {
            JObject cellsByName = new JObject();
            if (checks == null || checkIndexes == null || checkIndexes.Count == 0) return cellsByName;
            foreach (int checkIndex in checkIndexes)
            {
                if (checkIndex < 0 || checkIndex >= checks.Count) continue;
                var checkObj = checks[checkIndex] as JObject;
                var checkName = checkObj?["Check"] != null ? checkObj["Check"].ToString().Trim() : string.Empty;
                if (string.IsNullOrWhiteSpace(checkName)) continue;

                var existing = cellsByName[checkName];
                if (existing == null)
                {
                    cellsByName[checkName] = new JArray { checkIndex };
                }
                else if (existing.Type == JTokenType.Array)
                {
                    ((JArray)existing).Add(checkIndex);
                }
            }

            return cellsByName;
        }

        /// <summary>
        /// Returns the trimmed SectionName or "Section N" with the given 1-based number. It never
        /// returns blank text, which BuildSectionKey relies on.
        /// </summary>
        private static string ResolveSectionName(JObject section, int sectionNumber)
        {
            var sectionName = section != null && section["SectionName"] != null ? section["SectionName"].ToString().Trim() : string.Empty;
            if (!string.IsNullOrWhiteSpace(sectionName))
            {
                return sectionName;
            }

            return $"Section {sectionNumber}";
        }

        /// <summary>
        /// Builds a lowercase slug: letters and digits are kept, each run of other characters
        /// becomes one underscore, edge underscores are trimmed, then "_SectionId" or "_position"
        /// is appended. Example: "  Site Details / Area " with SectionId 12 becomes
        /// "site_details_area_12"; without an id at index 0 it becomes "site_details_area_1".
        /// </summary>
        private static string BuildSectionKey(JObject section, int sectionIndex)
        {
            string sectionName = ResolveSectionName(section, sectionIndex + 1);
            if (string.IsNullOrWhiteSpace(sectionName))
            {
                sectionName = $"section_{sectionIndex + 1}";
            }

            var sb = new StringBuilder();
            bool lastCharWasSeparator = false;
            string normalizedName = sectionName.ToLowerInvariant();
            for (int i = 0; i < normalizedName.Length; i++)
            {
                char ch = normalizedName[i];
                // char.IsLetterOrDigit also accepts non-Latin letters and digits, so such names
                // keep those characters in the key.
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                    lastCharWasSeparator = false;
                    continue;
                }

                if (!lastCharWasSeparator)
                {
                    sb.Append('_');
                    lastCharWasSeparator = true;
                }
            }

            var key = sb.ToString().Trim('_');
            // A name with no letters or digits, such as "---", reduces to an empty slug. It then
            // becomes "section_1" at index 0 and finally "section_1_1" when there is no id.
            if (string.IsNullOrWhiteSpace(key))
            {
                key = $"section_{sectionIndex + 1}";
            }

            var sectionId = section != null && section["SectionId"] != null ? section["SectionId"].ToString() : string.Empty;
            if (!string.IsNullOrWhiteSpace(sectionId))
            {
                key = $"{key}_{sectionId}";
            }
            else
            {
                key = $"{key}_{sectionIndex + 1}";
            }

            return key;
        }

        /// <summary>
        /// For an array Value, resolves each element on its own by cloning the whole check with
        /// that element as its Value, so type and configuration still apply. Null elements are
        /// resolved as JSON null. Non-array values return an empty array.
        /// </summary>
        private static JArray BuildDisplayValuesArray(
            JObject check,
            string timeZone,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId)
        {
            JArray values = new JArray();

            JToken valueToken = check["Value"];
            if (valueToken == null || valueToken.Type != JTokenType.Array)
            {
                return values;
            }

            JArray arrayValue = (JArray)valueToken;
            foreach (JToken item in arrayValue)
            {
                JObject singleValueCheck = (JObject)check.DeepClone();
                singleValueCheck["Value"] = CloneToken(item) ?? JValue.CreateNull();
                values.Add(ResolveDisplayValue(singleValueCheck, timeZone, userIdNameMap, associationNameMapByModuleId));
            }

            return values;
        }

        /// <summary>
        /// Tries sources in order. First the processor result, where any exception leaves it empty.
        /// For module-association checks, joined entity names win when found. Then the processor
        /// result unless it is blank or the text "null". Then the raw value text, and last
        /// DefaultNaValue. Example: the processor throws and Value is "abc", which gives "abc";
        /// with a null Value the result is the default text.
        /// </summary>
        private static string ResolveDisplayValue(
            JObject check,
            string timeZone,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId)
        {
            var processedValue = string.Empty;

            try
            {
                processedValue = CheckValueProcessor.ResolveCheckValue(check, timeZone, true, userIdNameMap);
            }
            catch
            {
                // ignored: fallback logic below will resolve from metadata/raw values.
            }

            var checkType = check["Type"] != null ? check["Type"].ToString() : string.Empty;
            var normalizedType = CheckValueProcessor.NormalizeCheckType(checkType);
            // The association name lookup runs even when the processor produced a value, so mapped
            // names take priority over the processor's text for this type.
            if (string.Equals(normalizedType, "module-association", StringComparison.OrdinalIgnoreCase))
            {
                var moduleAssociationDisplay = ResolveModuleAssociationDisplayValue(check, associationNameMapByModuleId);
                if (!string.IsNullOrWhiteSpace(moduleAssociationDisplay))
                {
                    return moduleAssociationDisplay;
                }
            }

            if (!string.IsNullOrWhiteSpace(processedValue) &&
                !string.Equals(processedValue, "null", StringComparison.OrdinalIgnoreCase))
            {
                return processedValue;
            }

            var displayValueBackup = ResolveRawValueText(check["Value"]);
            if (!string.IsNullOrWhiteSpace(displayValueBackup))
            {
                return displayValueBackup;
            }

            return DefaultNaValue;
        }

        /// <summary>
        /// Reads the target module id from CheckConfiguration, accepting PascalCase or camelCase
        /// spellings for both the configuration object and the id. A missing id, a zero id, a
        /// missing map or no matching names all give empty text, so the caller falls back. Example:
        /// Value [3,"7",3] with map {3:"Pump",7:"pump"} gives ids [3,7], then names
        /// ["Pump","pump"], and the case-insensitive Distinct leaves "Pump".
        /// </summary>
        private static string ResolveModuleAssociationDisplayValue(JObject check, Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId)
        {
            if (check == null)
            {
                return string.Empty;
            }

            var checkType = check["Type"] != null ? check["Type"].ToString() : string.Empty;
            var normalizedType = CheckValueProcessor.NormalizeCheckType(checkType);
            if (!string.Equals(normalizedType, "module-association", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            JToken checkConfig = (check["CheckConfiguration"] as JObject)?["ModuleAssociationConfiguration"] as JObject;
            if (checkConfig == null)
            {
                checkConfig = (check["CheckConfiguration"] as JObject)?["moduleAssociationConfiguration"] as JObject;
            }

            int targetModuleId = checkConfig?["targetModuleId"]?.Value<int?>() ??
                                 checkConfig?["TargetModuleId"]?.Value<int?>() ??
                                 0;

            List<int> entityIds = ParseEntityIds(check["Value"]);
            if (entityIds.Count == 0)
            {
                return string.Empty;
            }

            var names = new List<string>();
            if (targetModuleId > 0 &&
                associationNameMapByModuleId != null &&
                associationNameMapByModuleId.TryGetValue(targetModuleId, out Dictionary<int, string> entityMap) &&
                entityMap != null)
            {
                foreach (int id in entityIds)
                {
                    if (entityMap.TryGetValue(id, out string source) && !string.IsNullOrWhiteSpace(source))
                    {
                        names.Add(source);
                    }
                }
            }

            if (names.Count <= 0)
            {
                return string.Empty;
            }

            // Keeps the first spelling seen for names that differ only in case, and joins the rest
            // in id order with ", ".
            return string.Join(", ", names.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Flattens nested arrays recursively, parses each scalar's text as an int, and drops
        /// non-positive, unparsable and duplicate values. Example: ["4",[4,-1],"x",9] gives [4,9].
        /// A null or JSON null token gives an empty list.
        /// </summary>
        private static List<int> ParseEntityIds(JToken token)
        {
            var ids = new List<int>();
            if (token == null || token.Type == JTokenType.Null)
            {
                return ids;
            }

            if (token.Type == JTokenType.Array)
            {
                foreach (JToken item in (JArray)token)
                {
                    ids.AddRange(ParseEntityIds(item));
                }

                return ids.Distinct().Where(x => x > 0).ToList();
            }

            if (int.TryParse(token.ToString(), out int parsed) && parsed > 0)
            {
                ids.Add(parsed);
            }

            return ids.Distinct().Where(x => x > 0).ToList();
        }

        /// <summary>
        /// Strings are returned unchanged and arrays or objects as compact JSON. Other scalars use
        /// invariant culture, so 1.5 is "1.5" on any server locale and true is "True".
        /// </summary>
        private static string ResolveRawValueText(JToken valueToken)
        {
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            if (valueToken.Type == JTokenType.String)
            {
                return valueToken.ToString();
            }

            if (valueToken.Type == JTokenType.Array || valueToken.Type == JTokenType.Object)
            {
                return valueToken.ToString(Formatting.None);
            }

            return Convert.ToString(((JValue)valueToken).Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank input gives the default text and unparsable input is returned unchanged. Parsing
        /// uses the current culture. If time zone conversion throws, the parsed value is formatted
        /// without conversion. DATE_FORMAT is read on each call, with "dd-MMM-yyyy hh:mm:ss tt"
        /// when absent.
        /// </summary>
        private static string FormatDateTime(string value, string timeZone)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return DefaultNaValue;
            }

            if (!DateTime.TryParse(value, out DateTime parsedDate))
            {
                return value;
            }

            try
            {
                var localTime = DAL.Helpers.TimeConverter.LocalTime(parsedDate, timeZone);
                return localTime.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"] ?? "dd-MMM-yyyy hh:mm:ss tt");
            }
            catch
            {
                return parsedDate.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"] ?? "dd-MMM-yyyy hh:mm:ss tt");
            }
        }

        /// <summary>
        /// At each object it prefixes a string OrganisationBanner, fixes SectionFiles entries and
        /// rewrites attachment check values, then recurses into child objects and arrays. Nodes
        /// already rewritten are visited again by the recursion. CombineMediaUrl leaves prefixed or
        /// absolute paths unchanged, so the second pass does not add the base twice.
        /// </summary>
        private static void NormaliseMediaUrls(JToken token, string mediaServerUrl)
        {
            if (token is JObject tokenObj)
            {
                JToken banner = tokenObj["OrganisationBanner"];
                if (banner != null && banner.Type == JTokenType.String)
                {
                    var newBanner = CombineMediaUrl(mediaServerUrl, banner.ToString());
                    if (!string.IsNullOrWhiteSpace(newBanner))
                    {
                        tokenObj["OrganisationBanner"] = newBanner;
                    }
                }

                NormaliseSectionFiles(tokenObj, mediaServerUrl);
                NormaliseAttachmentValuesForCheck(tokenObj, mediaServerUrl);

                // The property list is copied first because the steps above and the recursion
                // replace property values while the loop runs.
                foreach (JProperty prop in tokenObj.Properties().ToList())
                {
                    if (prop.Value != null &&
                        (prop.Value.Type == JTokenType.Object || prop.Value.Type == JTokenType.Array))
                    {
                        NormaliseMediaUrls(prop.Value, mediaServerUrl);
                    }
                }
                return;
            }

            if (token is JArray tokenArray)
            {
                foreach (var item in tokenArray)
                {
                    if (item != null)
                    {
                        NormaliseMediaUrls(item, mediaServerUrl);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites URL fields in place on each object entry of SectionFiles; non-object entries
        /// and missing or empty arrays are ignored.
        /// </summary>
        private static void NormaliseSectionFiles(JObject sectionOrObject, string mediaServerUrl)
        {
            if (sectionOrObject == null)
            {
                return;
            }

            JArray files = sectionOrObject["SectionFiles"] as JArray;
            if (files == null || files.Count == 0)
            {
                return;
            }

            foreach (JObject file in files.OfType<JObject>())
            {
                NormaliseAttachmentObject(file, mediaServerUrl);
            }
        }

        /// <summary>
        /// Acts only on checks whose normalised type is "file" or "static_media" and whose Value is
        /// not null. Value is replaced with a rewritten copy and RawValueText is refreshed.
        /// DisplayValue is overwritten only when it already exists, which lets NormaliseChecks call
        /// this before any display value is set.
        /// </summary>
        private static void NormaliseAttachmentValuesForCheck(JObject check, string mediaServerUrl)
        {
            if (check == null)
            {
                return;
            }

            string checkType = check["Type"] != null ? check["Type"].ToString() : string.Empty;
            string normalizedType = CheckValueProcessor.NormalizeCheckType(checkType);
            if (!string.Equals(normalizedType, "file", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalizedType, "static_media", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            JToken valueToken = check["Value"];
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return;
            }

            JToken normalisedValueToken = NormaliseAttachmentValueToken(valueToken, mediaServerUrl);
            if (normalisedValueToken == null)
            {
                return;
            }

            check["Value"] = normalisedValueToken;
            check["RawValueText"] = ResolveRawValueText(normalisedValueToken);
            if (check["DisplayValue"] != null)
            {
                check["DisplayValue"] = ResolveRawValueText(normalisedValueToken);
            }
        }

        /// <summary>
        /// Returns a new token and leaves the input unchanged. A string that parses as JSON is
        /// rewritten inside and serialised back into a string, so the value keeps its string type.
        /// A string that does not parse is treated as a path and prefixed. Arrays are rewritten
        /// element by element, objects through NormaliseAttachmentObject, and other scalars are
        /// copied.
        /// </summary>
        private static JToken NormaliseAttachmentValueToken(JToken valueToken, string mediaServerUrl)
        {
            if (valueToken == null)
            {
                return null;
            }

            if (valueToken.Type == JTokenType.String)
            {
                string stringValue = valueToken.ToString();
                if (string.IsNullOrWhiteSpace(stringValue))
                {
                    return valueToken.DeepClone();
                }

                try
                {
                    // Example: the text {"Path":"x.png"} parses to an object whose Path gets
                    // prefixed, and it comes back as compact JSON text. A number-like string such
                    // as "123" parses as a number and returns unchanged as "123".
                    JToken parsed = JToken.Parse(stringValue);
                    JToken normalisedParsed = NormaliseAttachmentValueToken(parsed, mediaServerUrl);
                    string json = normalisedParsed != null
                        ? normalisedParsed.ToString(Formatting.None)
                        : stringValue;
                    return new JValue(json);
                }
                catch
                {
                    // Plain paths such as "img/a.png" fail to parse as JSON and take this branch,
                    // becoming a prefixed URL.
                    return new JValue(CombineMediaUrl(mediaServerUrl, stringValue));
                }
            }

            if (valueToken.Type == JTokenType.Array)
            {
                JArray cloned = new JArray();
                foreach (JToken item in (JArray)valueToken)
                {
                    if (item == null || item.Type == JTokenType.Null)
                    {
                        // Null elements are kept as JSON nulls so the array keeps its length and
                        // element positions.
                        cloned.Add(JValue.CreateNull());
                        continue;
                    }

                    JToken normalisedItem = NormaliseAttachmentValueToken(item, mediaServerUrl);
                    cloned.Add(normalisedItem ?? JValue.CreateNull());
                }

                return cloned;
            }

            if (valueToken.Type == JTokenType.Object)
            {
                JObject clone = (JObject)valueToken.DeepClone();
                NormaliseAttachmentObject(clone, mediaServerUrl);
                return clone;
            }

            return valueToken.DeepClone();
        }

        /// <summary>
        /// Rewrites the string fields Value, Path and MediaUrl in place. Blank strings stay as they
        /// were because CombineMediaUrl returns empty for them and empty results are not written.
        /// </summary>
        private static void NormaliseAttachmentObject(JObject obj, string mediaServerUrl)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj["Value"];
            if (value != null && value.Type == JTokenType.String)
            {
                var normalisedValue = CombineMediaUrl(mediaServerUrl, value.ToString());
                if (!string.IsNullOrWhiteSpace(normalisedValue))
                {
                    obj["Value"] = normalisedValue;
                }
            }

            var path = obj["Path"];
            if (path != null && path.Type == JTokenType.String)
            {
                var normalisedPath = CombineMediaUrl(mediaServerUrl, path.ToString());
                if (!string.IsNullOrWhiteSpace(normalisedPath))
                {
                    obj["Path"] = normalisedPath;
                }
            }

            var mediaUrl = obj["MediaUrl"];
            if (mediaUrl != null && mediaUrl.Type == JTokenType.String)
            {
                var normalisedMediaUrl = CombineMediaUrl(mediaServerUrl, mediaUrl.ToString());
                if (!string.IsNullOrWhiteSpace(normalisedMediaUrl))
                {
                    obj["MediaUrl"] = normalisedMediaUrl;
                }
            }
        }

        /// <summary>
        /// Steps run in order. Blank input gives empty text. Backslashes become slashes and the
        /// text is trimmed. Protocol-relative and absolute URLs are returned, the latter in Uri's
        /// canonical form. Paths already under the base are kept, and with no base the path is
        /// returned as is. Otherwise the base is joined to the path without its leading slashes.
        /// Example: base "/media/" with "img\a.png" gives "/media/img/a.png".
        /// </summary>
        private static string CombineMediaUrl(string mediaServerUrl, string pathOrUrl)
        {
            if (string.IsNullOrWhiteSpace(pathOrUrl))
            {
                return string.Empty;
            }

            var sanitizedPath = pathOrUrl.Trim().Replace("\\", "/");
            var sanitizedMediaServerUrl = (mediaServerUrl ?? string.Empty).Trim().Replace("\\", "/").TrimEnd('/');

            // Preserve protocol-relative paths (e.g. //media.example.com/incident/file.png).
            if (sanitizedPath.StartsWith("//", StringComparison.Ordinal))
            {
                return sanitizedPath;
            }

            // Preserve absolute URLs exactly as provided from data.
            if (Uri.TryCreate(sanitizedPath, UriKind.Absolute, out Uri absoluteUri))
            {
                // AbsoluteUri is the Uri's canonical text, so characters such as spaces come back
                // percent-escaped rather than byte-for-byte as given.
                return absoluteUri.AbsoluteUri;
            }

            // Important: If the value already starts with MEDIA_SERVER_URL then keep it as-is.
            // This avoids double-prefixing while still allowing relative paths to be normalised.
            if (!string.IsNullOrWhiteSpace(sanitizedMediaServerUrl))
            {
                // The prefix check requires a slash after the base, so a base "/media" does not
                // match "/mediafiles/x.png", and that path gets prefixed.
                if (sanitizedPath.Equals(sanitizedMediaServerUrl, StringComparison.OrdinalIgnoreCase) ||
                    sanitizedPath.StartsWith(sanitizedMediaServerUrl + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return sanitizedPath;
                }
            }

            if (string.IsNullOrWhiteSpace(sanitizedMediaServerUrl))
            {
                return sanitizedPath;
            }

            return (sanitizedMediaServerUrl + "/" + sanitizedPath.TrimStart('/', '\\')).Replace("\\", "/");
        }

        /// <summary>
        /// Deep copy that passes a C# null through, so callers can use ?? to supply their own
        /// default.
        /// </summary>
        private static JToken CloneToken(JToken token)
        {
            return token == null ? null : token.DeepClone();
        }

        /// <summary>
        /// An object is returned as a copy and a C# null as an empty object. A string is parsed as
        /// an object, or wrapped as {"Value": text} when it does not parse (including JSON array
        /// text). A JSON null token or any other value is also wrapped under "Value".
        /// </summary>
        private static JObject ToObjectOrEmpty(JToken token)
        {
            var cloned = CloneToken(token);
            if (cloned is JObject obj)
            {
                return obj;
            }

            if (cloned == null)
            {
                return new JObject();
            }

            if (cloned.Type == JTokenType.String)
            {
                try
                {
                    var parsed = JObject.Parse(cloned.ToString());
                    return parsed ?? new JObject();
                }
                catch
                {
                    return new JObject { ["Value"] = cloned };
                }
            }

            return new JObject { ["Value"] = cloned };
        }

        /// <summary>
        /// Returns a copy of an array, or a string parsed as a JSON array. A null token, object
        /// JSON text, unparsable text or any other token gives an empty array.
        /// </summary>
        private static JArray ToArray(JToken token)
        {
            if (token == null)
            {
                return new JArray();
            }

            var cloned = CloneToken(token);
            if (cloned is JArray arr)
            {
                return arr;
            }

            if (cloned.Type == JTokenType.String)
            {
                try
                {
                    return JArray.Parse(cloned.ToString());
                }
                catch
                {
                    return new JArray();
                }
            }

            return new JArray();
        }
    }
}
