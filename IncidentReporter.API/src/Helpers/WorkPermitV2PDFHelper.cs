/*
 * Turns one work permit export record into a PDF by filling an HTML template. BuildSectionMap
 * parses the permit's config checks JSON and transition history into a SectionMap.
 * GetCategoryTemplateFolder reduces the first category name to a folder name. That folder chooses
 * both the template path and the layout flags that the Render methods branch on.
 * BuildContentMetaData then collects one placeholder/content pair per template slot, each holding
 * encoded text or an HTML fragment, and PdfDocumentGenerator renders them. The user-name map must
 * be on the SectionMap before any value is rendered, since module-association values are resolved
 * through it.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Stateless static helper. ExportWorkPermitV2PDFAsync is its only public member, and every
    /// other method builds part of the placeholder content from the shared SectionMap.
    /// </summary>
    public class WorkPermitV2PDFHelper
    {
        /// <summary>
        /// Read once when the type is first used, and "N/A" when the setting is absent. It is both
        /// the text shown for empty values and a sentinel: several methods compare rendered text
        /// against it, so a configured value that also occurs as real data is treated as empty.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "N/A";

        /// <summary>
        /// Flattened record for one file found in a section's SectionFiles array, gathered first so
        /// an empty attachment list yields no table at all.
        /// </summary>
        private class AttachmentEntry
        {
            public string SectionName { get; set; }
            /// <summary>
            /// Path relative to the media server; backslashes are turned into forward slashes only
            /// when the URL is built.
            /// </summary>
            public string FileValue { get; set; }
            /// <summary>
            /// "Image" forces an inline picture even when the path has no image extension.
            /// </summary>
            public string FileType { get; set; }
        }

        /// <summary>
        /// The permit's config checks by section id, every check by its Id, the transition history
        /// rows and the user names that ids in check values resolve to.
        /// </summary>
        private class SectionMap
        {
            /// <summary>
            /// Keyed by SectionId. Sections with no id or id 0 are never added, and a repeated id
            /// replaces the earlier entry.
            /// </summary>
            public Dictionary<int, SectionEntry> Sections { get; } = new Dictionary<int, SectionEntry>();
            /// <summary>
            /// Case-insensitive on check Id across all sections; when two sections share an Id, the
            /// later section's check is kept.
            /// </summary>
            public Dictionary<string, JToken> AllChecks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Null when no history JSON was given or the config JSON was blank or invalid, and
            /// empty when the history JSON fails to parse; RenderHistoryRows treats both as no
            /// history.
            /// </summary>
            public List<JToken> TransitionHistory { get; set; }
            /// <summary>
            /// Assigned by the caller after BuildSectionMap, and read by GetDisplayValue for
            /// module-association checks.
            /// </summary>
            public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
        }

        /// <summary>
        /// One parsed config section; Raw and TableConfigRaw keep the source JSON for lookups that
        /// the typed fields do not cover.
        /// </summary>
        private class SectionEntry
        {
            public int SectionId { get; set; }
            public string SectionName { get; set; }
            /// <summary>
            /// Stored lower-cased; IsChecklistSection compares it case-insensitively anyway.
            /// </summary>
            public string SectionType { get; set; }
            /// <summary>
            /// Sort key for every rendering pass; missing Rank is 0, so such sections sort first.
            /// </summary>
            public int Rank { get; set; }
            /// <summary>
            /// Table sections are excluded from work details and additional sections, and are the
            /// first place looked for signature columns.
            /// </summary>
            public bool IsSectionTable { get; set; }
            /// <summary>
            /// Kept so RenderAttachmentSections can read SectionFiles, which is not copied into any
            /// typed field.
            /// </summary>
            public JToken Raw { get; set; }
            /// <summary>
            /// Source of CheckConfiguration.columnsItems for the signature helpers; null when the
            /// section has no TableConfig.
            /// </summary>
            public JToken TableConfigRaw { get; set; }
            /// <summary>
            /// Only the first row is read, as the source of signature values.
            /// </summary>
            public List<JToken> TableRows { get; set; } = new List<JToken>();
            /// <summary>
            /// Every check in JSON order, including checks without an Id. All rendering walks this
            /// list, so order here is the printed order.
            /// </summary>
            public List<JToken> ChecksOrdered { get; set; } = new List<JToken>();
            /// <summary>
            /// Only checks with a non-blank Id, keyed case-insensitively; a repeated Id keeps the
            /// later check.
            /// </summary>
            public Dictionary<string, JToken> Checks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs workPermit.Details to be set and the API_BASE_FOLDER and template settings to be
        /// present. A missing template throws FileNotFoundException before the output folder is
        /// created or any content is built. The PDF tool runs on a thread-pool thread, and the task
        /// completes when the tool call returns.
        /// </summary>
        public static async Task ExportWorkPermitV2PDFAsync(
            WorkPermitV2ExportDBO workPermit,
            string organisationBannerRelativePath,
            string organisationName,
            string outputAbsoluteFilePath,
            string timeZone)
        {
            // The executable path is built relative to the API base folder, as is the template
            // path below.
            var baseDir = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var exportToolPath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            var executableToolsAbsPath = Path.Combine(baseDir, exportToolPath);

            var templatesRoot = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            var templateFileName = ConfigurationManager.AppSettings["EXPORT_WORK_PERMIT_V2_PDF_TEMPLATE"];
            // Invariant culture keeps the organisation id folder name free of culture-specific
            // digit formatting.
            var orgId = workPermit.Details.OrganisationId.ToString(CultureInfo.InvariantCulture);
            // The folder name is computed once and reused for both the template path and all
            // layout decisions, so they always agree.
            var categoryFolder = GetCategoryTemplateFolder(workPermit.Details.CategoryNameString);
            // Example: base "C:\api", root "Templates", org 12, category "HotWork" and file
            // "permit.html" give C:\api\Templates\12\WorkPermitV2\HotWork\permit.html. Removing
            // the spaces from the module name yields the folder "WorkPermitV2".
            var templateAbsPath = ResolveTemplatePath(
                baseDir,
                templatesRoot,
                orgId,
                "Work Permit V2".Replace(" ", string.Empty),
                categoryFolder,
                templateFileName);
            // Bad or missing JSON does not throw here. It yields an empty map, and each block then
            // renders its "No ... available" row.
            var sectionMap = BuildSectionMap(workPermit.Details.ConfigChecks, workPermit.Details.TransitionHistory);
            // Must run before BuildContentMetaData, which resolves user ids to names during
            // rendering; a null map from the record becomes an empty one.
            sectionMap.UserIdNameMap = workPermit.Details.UserIdNameMap ?? new Dictionary<int, string>();
            var organisationBanner = BuildOrganisationBanner(organisationBannerRelativePath, organisationName);
            var contentList = BuildContentMetaData(workPermit, sectionMap, organisationBanner, timeZone, categoryFolder);

            // GetDirectoryName returns an empty or null value for a bare file name or a root path;
            // the check skips folder creation in that case.
            var directoryName = Path.GetDirectoryName(outputAbsoluteFilePath);

            if (!string.IsNullOrWhiteSpace(directoryName) && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            // The generator call is synchronous, so Task.Run keeps it off the caller's thread.
            // ConfigureAwait(false) avoids resuming on a captured context.
            await Task.Run(() =>
                PdfDocumentGenerator.GeneratePdfByTemplate(
                    executableToolsAbsPath,
                    templateAbsPath,
                    contentList,
                    outputAbsoluteFilePath)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Looks in only the organisation's own folder for this category; there is no fall back to
        /// another organisation or category folder.
        /// </summary>
        private static string ResolveTemplatePath(
            string baseDir,
            string templatesRoot,
            string orgId,
            string module,
            string categoryFolder,
            string fileName)
        {
            var orgPath = Path.Combine(baseDir, templatesRoot, orgId, module, categoryFolder, fileName);

            if (File.Exists(orgPath))
            {
                return orgPath;
            }

            // The missing path is passed both in the message and as FileName, so callers can
            // report the exact expected location.
            throw new FileNotFoundException(GetTemplateMissingMessage(categoryFolder, orgPath), orgPath);
        }

        /// <summary>
        /// GenericWork is the folder used when no category matched, so its message calls the
        /// template a fallback instead of naming a category.
        /// </summary>
        private static string GetTemplateMissingMessage(string categoryFolder, string templatePath)
        {
            if (categoryFolder.Equals("GenericWork", StringComparison.OrdinalIgnoreCase))
            {
                return "Fallback PDF template missing. Expected HTML template path: " + templatePath;
            }

            var categoryName = GetCategoryDisplayName(categoryFolder);
            return "HTML template missing for " + categoryName + " category. Expected HTML template path: " + templatePath;
        }

        /// <summary>
        /// Maps only the seven named folders to readable names; any other folder name, including
        /// GenericWork, is returned unchanged.
        /// </summary>
        private static string GetCategoryDisplayName(string categoryFolder)
        {
            if (categoryFolder.Equals("ExcavationWork", StringComparison.OrdinalIgnoreCase))
            {
                return "Excavation Work";
            }

            if (categoryFolder.Equals("GeneralWork", StringComparison.OrdinalIgnoreCase))
            {
                return "General Work";
            }

            if (categoryFolder.Equals("HeavyMaterialLifting", StringComparison.OrdinalIgnoreCase))
            {
                return "Heavy Lift";
            }

            if (categoryFolder.Equals("ConfinedSpace", StringComparison.OrdinalIgnoreCase))
            {
                return "Confined Space";
            }

            if (categoryFolder.Equals("HeightWork", StringComparison.OrdinalIgnoreCase))
            {
                return "Height Work";
            }

            if (categoryFolder.Equals("HotWork", StringComparison.OrdinalIgnoreCase))
            {
                return "Hot Work";
            }

            if (categoryFolder.Equals("ElectricalWork", StringComparison.OrdinalIgnoreCase))
            {
                return "Electrical Work";
            }

            return categoryFolder;
        }

        /// <summary>
        /// Each flag is a case-insensitive match on the folder name. GetCategoryTemplateFolder
        /// returns one of eight fixed names, so exactly one flag is true.
        /// </summary>
        private static List<ContentMetaData> BuildContentMetaData(
            WorkPermitV2ExportDBO workPermit,
            SectionMap sectionMap,
            string organisationBanner,
            string timeZone,
            string categoryFolder)
        {
            var details = workPermit.Details;
            // Only GetCategoryTemplateFolder decides these flags. A new category needs a branch
            // there, a flag here, and matching handling in each Render method.
            var isExcavation = categoryFolder.Equals("ExcavationWork", StringComparison.OrdinalIgnoreCase);
            var isGeneral = categoryFolder.Equals("GeneralWork", StringComparison.OrdinalIgnoreCase);
            var isConfinedSpace = categoryFolder.Equals("ConfinedSpace", StringComparison.OrdinalIgnoreCase);
            var isHeavyMaterialLifting = categoryFolder.Equals("HeavyMaterialLifting", StringComparison.OrdinalIgnoreCase);
            var isHeightWork = categoryFolder.Equals("HeightWork", StringComparison.OrdinalIgnoreCase);
            var isHotWork = categoryFolder.Equals("HotWork", StringComparison.OrdinalIgnoreCase);
            var isElectricalWork = categoryFolder.Equals("ElectricalWork", StringComparison.OrdinalIgnoreCase);
            var isGenericWork = categoryFolder.Equals("GenericWork", StringComparison.OrdinalIgnoreCase);
            // GeneralWork has no branch of its own and reaches the final "GENERAL WORK PERMIT";
            // any folder outside the eight also lands there.
            var permitTitle = isExcavation ? "EXCAVATION WORK PERMIT"
                : isConfinedSpace ? "PERMIT TO WORK IN/ ENTER CONFINED SPACE"
                : isHeavyMaterialLifting ? "PERMIT FOR HEAVY MATERIAL LIFTING USING MOBILE CRANE/FORK LIFT /POWER TRUCKS"
                : isHeightWork ? "PERMIT TO WORK AT HEIGHT"
                : isHotWork ? "HOT WORK PERMIT"
                : isElectricalWork ? "ELECTRICAL WORK PERMIT"
                : isGenericWork ? "WORK PERMIT"
                : "GENERAL WORK PERMIT";

            // Each lookup returns the first check with that exact label, case-insensitive, in
            // section rank order. A label that is absent gives an empty string, which
            // EncodeWithBreaks shows as the default NA text.
            var descriptionOfWork = GetCheckValueByLabel(sectionMap, "Description of work");
            var locationOfWork = GetCheckValueByLabel(sectionMap, "Exact Location of work");
            var workingPersons = GetCheckValueByLabel(sectionMap, "No. of people working");
            var engagedPersons = GetCheckValueByLabel(sectionMap, "No of Persons engaged");
            var contractorName = GetCheckValueByLabel(sectionMap, "Contractor Name");
            var contractorCompany = GetCheckValueByLabel(sectionMap, "Contractor Company");
            var liftingType = GetCheckValueByLabel(sectionMap, "Type");
            var swlCapacity = GetCheckValueByLabel(sectionMap, "SWL Capacity");

            // Placeholder names must match the template. Banner and title are inserted unencoded
            // because the banner is already HTML and the title is a constant. Text fields are
            // encoded, and the Rows/Sections entries are ready-made HTML. The third argument to
            // RenderSignatureRows is true for General, Height, Hot and Electrical. The fourth is
            // true for Confined Space and Heavy Material Lifting.
            return new List<ContentMetaData>
            {
                new ContentMetaData { Placeholder = "OrganisationBanner", Content = organisationBanner },
                new ContentMetaData { Placeholder = "PermitTitle", Content = permitTitle },
                new ContentMetaData { Placeholder = "WorkPermitUID", Content = HtmlEncodeOrDefault(details.Uid) },
                new ContentMetaData { Placeholder = "OrganisationName", Content = HtmlEncodeOrDefault(details.OrganisationName) },
                new ContentMetaData { Placeholder = "CategoryName", Content = HtmlEncodeOrDefault(details.CategoryNameString) },
                new ContentMetaData { Placeholder = "SiteName", Content = HtmlEncodeOrDefault(details.SiteName) },
                new ContentMetaData { Placeholder = "InitiatedByName", Content = HtmlEncodeOrDefault(details.InitiatedByName) },
                new ContentMetaData { Placeholder = "WorkPermitStatusName", Content = HtmlEncodeOrDefault(details.WorkPermitStatusName) },
                new ContentMetaData { Placeholder = "DescriptionOfWork", Content = EncodeWithBreaks(descriptionOfWork) },
                new ContentMetaData { Placeholder = "ExactLocationOfWork", Content = EncodeWithBreaks(locationOfWork) },
                new ContentMetaData { Placeholder = "NoOfPeopleWorking", Content = EncodeWithBreaks(workingPersons) },
                new ContentMetaData { Placeholder = "NoOfPersonsEngaged", Content = EncodeWithBreaks(engagedPersons) },
                new ContentMetaData { Placeholder = "ContractorName", Content = EncodeWithBreaks(contractorName) },
                new ContentMetaData { Placeholder = "ContractorCompany", Content = EncodeWithBreaks(contractorCompany) },
                new ContentMetaData { Placeholder = "LiftingType", Content = EncodeWithBreaks(liftingType) },
                new ContentMetaData { Placeholder = "SWLCapacity", Content = EncodeWithBreaks(swlCapacity) },
                new ContentMetaData { Placeholder = "StartDate", Content = FormatDateOnly(details.StartDate, timeZone) },
                new ContentMetaData { Placeholder = "EndDate", Content = FormatDateOnly(details.EndDate, timeZone) },
                new ContentMetaData { Placeholder = "StartTime", Content = FormatTimeOnly(details.StartDate, timeZone) },
                new ContentMetaData { Placeholder = "EndTime", Content = FormatTimeOnly(details.EndDate, timeZone) },
                new ContentMetaData { Placeholder = "DueDate", Content = FormatNullableDate(details.DueDate, timeZone) },
                new ContentMetaData { Placeholder = "CreatedOn", Content = FormatDate(details.CreatedOn, timeZone) },
                new ContentMetaData { Placeholder = "ModifiedOn", Content = FormatDate(details.ModifiedOn, timeZone) },
                new ContentMetaData { Placeholder = "WorkDetailsRows", Content = RenderWorkDetailsRows(sectionMap) },
                new ContentMetaData { Placeholder = "ChecklistRows", Content = RenderChecklistRows(sectionMap, isExcavation, isGeneral, isConfinedSpace, isHeavyMaterialLifting, isHeightWork, isHotWork, isElectricalWork, timeZone) },
                new ContentMetaData { Placeholder = "AdditionalSections", Content = RenderAdditionalSections(sectionMap, isExcavation, isGeneral, isConfinedSpace, isHeavyMaterialLifting, isHeightWork, isHotWork, isElectricalWork) },
                new ContentMetaData { Placeholder = "SignatureRows", Content = RenderSignatureRows(sectionMap, timeZone, isGeneral || isHeightWork || isHotWork || isElectricalWork, isConfinedSpace || isHeavyMaterialLifting) },
                new ContentMetaData { Placeholder = "AttachmentSections", Content = RenderAttachmentSections(sectionMap) },
                new ContentMetaData { Placeholder = "HistoryRows", Content = RenderHistoryRows(sectionMap, timeZone) }
            };
        }

        /// <summary>
        /// Never throws on malformed JSON; it returns whatever was built so far. The early returns
        /// for blank, invalid or section-less config also skip the history parse, leaving
        /// TransitionHistory null even when history JSON was supplied.
        /// </summary>
        private static SectionMap BuildSectionMap(string configChecksJson, string transitionHistoryJson = null)
        {
            var result = new SectionMap();

            if (string.IsNullOrWhiteSpace(configChecksJson))
            {
                return result;
            }

            JObject root;

            try
            {
                // Any parse failure, including JSON whose root is not an object, is swallowed and
                // produces an empty map.
                root = JObject.Parse(configChecksJson);
            }
            catch
            {
                return result;
            }

            // "Sections" must be a JSON array; any other shape ends parsing with no sections.
            var sections = root["Sections"] as JArray;

            if (sections == null)
            {
                return result;
            }

            foreach (var sectionToken in sections)
            {
                // A missing SectionId reads as 0, and such sections are dropped because 0 is the
                // "no id" marker.
                var sectionId = sectionToken["SectionId"] != null ? sectionToken["SectionId"].Value<int>() : 0;

                if (sectionId == 0)
                {
                    continue;
                }

                var section = new SectionEntry
                {
                    SectionId = sectionId,
                    SectionName = sectionToken["SectionName"] != null ? sectionToken["SectionName"].ToString() : string.Empty,
                    SectionType = sectionToken["SectionType"] != null ? sectionToken["SectionType"].ToString().ToLowerInvariant() : string.Empty,
                    Rank = sectionToken["Rank"] != null ? sectionToken["Rank"].Value<int>() : 0,
                    IsSectionTable = sectionToken["IsSectionTable"] != null && sectionToken["IsSectionTable"].Value<bool>(),
                    Raw = sectionToken
                };

                // TableConfig is kept whole for the signature column lookup; only its Rows array
                // is copied out.
                var tableConfig = sectionToken["TableConfig"];

                if (tableConfig != null)
                {
                    section.TableConfigRaw = tableConfig;
                    var rows = tableConfig["Rows"] as JArray;

                    if (rows != null)
                    {
                        section.TableRows = rows.ToList();
                    }
                }

                // A section without a Checks array still gets an entry, with no checks.
                var checks = sectionToken["Checks"] as JArray ?? new JArray();

                foreach (var checkToken in checks)
                {
                    // Checks without an Id are left out of both dictionaries but still appear in
                    // ChecksOrdered, so they are still rendered.
                    var checkId = checkToken["Id"] != null ? checkToken["Id"].ToString() : null;

                    if (string.IsNullOrWhiteSpace(checkId))
                    {
                        continue;
                    }

                    section.Checks[checkId] = checkToken;
                    result.AllChecks[checkId] = checkToken;
                }

                // Copied after the loop, so the ordered list covers every check whether or not it
                // had an Id.
                section.ChecksOrdered = checks.ToList();
                result.Sections[sectionId] = section;
            }

            // Parsed only when the config parse reached this point. A history string that is not a
            // JSON array becomes an empty list.
            if (!string.IsNullOrWhiteSpace(transitionHistoryJson))
            {
                try
                {
                    result.TransitionHistory = JArray.Parse(transitionHistoryJson).ToList();
                }
                catch
                {
                    result.TransitionHistory = new List<JToken>();
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the lowest-ranked section that is neither a table nor a checklist, and prints two
        /// label/value pairs per four-column row. Example: five non-signature checks give rows
        /// (1,2), (3,4), (5, blank cells). RenderAdditionalSections skips this same first section,
        /// so the two split that group of sections between them.
        /// </summary>
        private static string RenderWorkDetailsRows(SectionMap sectionMap)
        {
            var section = sectionMap.Sections.Values
                .OrderBy(x => x.Rank)
                .FirstOrDefault(x => !x.IsSectionTable && !IsChecklistSection(x));

            if (section == null || section.ChecksOrdered.Count == 0)
            {
                // The colspan of 4 matches the two th/td pairs written per row below.
                return EmptyRow("No work details available.", 4);
            }

            // Signature checks are left out here and shown in the signature block instead. If
            // every check is a signature, the result is an empty string and no message row is
            // shown.
            var checks = section.ChecksOrdered.Where(x => !IsSignatureCheck(x)).ToList();
            var sb = new StringBuilder();

            for (var index = 0; index < checks.Count; index += 2)
            {
                var first = checks[index];
                var second = index + 1 < checks.Count ? checks[index + 1] : null;
                sb.Append("<tr>");
                sb.Append("<th>").Append(HtmlEncode(GetCheckLabel(first))).Append("</th>");
                sb.Append("<td>").Append(EncodeWithBreaks(GetDisplayValue(first, section, sectionMap))).Append("</td>");

                if (second != null)
                {
                    sb.Append("<th>").Append(HtmlEncode(GetCheckLabel(second))).Append("</th>");
                    sb.Append("<td>").Append(EncodeWithBreaks(GetDisplayValue(second, section, sectionMap))).Append("</td>");
                }
                else
                {
                    // Pads the last row to four cells when the check count is odd, so the table
                    // columns stay aligned.
                    sb.Append("<th></th><td></td>");
                }

                sb.Append("</tr>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Searches every section, tables and checklists included, in rank order. The first label
        /// match wins even if its value is empty, so a later filled check with the same label is
        /// ignored. The label must match in full, case-insensitive, with no trimming or number
        /// removal.
        /// </summary>
        private static string GetCheckValueByLabel(SectionMap sectionMap, string label)
        {
            foreach (var section in sectionMap.Sections.Values.OrderBy(x => x.Rank))
            {
                var check = section.ChecksOrdered.FirstOrDefault(x => string.Equals(GetCheckLabel(x), label, StringComparison.OrdinalIgnoreCase));

                if (check != null)
                {
                    return GetDisplayValue(check, section, sectionMap);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Prints only sections that IsChecklistSection accepts, in rank order. The three-column
        /// layout (number, label, value) applies to every named category. The six-column layout
        /// (number, label, Yes, No, NA marks, remarks) is left for GenericWork. Question numbers
        /// restart at 1 in each section, and checks folded into an earlier row take no number.
        /// </summary>
        private static string RenderChecklistRows(
            SectionMap sectionMap,
            bool isExcavation,
            bool isGeneral,
            bool isConfinedSpace,
            bool isHeavyMaterialLifting,
            bool isHeightWork,
            bool isHotWork,
            bool isElectricalWork,
            string timeZone)
        {
            var isExcavationLikeLayout = isExcavation || isGeneral || isConfinedSpace || isHeavyMaterialLifting || isHeightWork || isHotWork || isElectricalWork;
            var sections = sectionMap.Sections.Values
                .OrderBy(x => x.Rank)
                .Where(IsChecklistSection)
                .ToList();

            if (!sections.Any())
            {
                return EmptyRow("No checklist details available.", 6);
            }

            var sb = new StringBuilder();

            foreach (var section in sections)
            {
                // A section header is printed for every named section, except one literally named
                // "Checklist" in the three-column layout. Its colspan matches the active layout.
                if (!string.IsNullOrWhiteSpace(section.SectionName) && (!isExcavationLikeLayout || !string.Equals(section.SectionName, "Checklist", StringComparison.OrdinalIgnoreCase)))
                {
                    sb.Append("<tr class='section-row'><td colspan='")
                        .Append(isExcavationLikeLayout ? "3" : "6")
                        .Append("'>")
                        .Append(HtmlEncode(GetChecklistSectionHeader(section.SectionName, isHeavyMaterialLifting)))
                        .Append("</td></tr>");
                }

                // For Excavation, Height, Hot, Electrical and Confined Space, each checklist
                // section not named "Checklist" becomes a two-column precautions grid instead of
                // numbered rows. General and Heavy Material Lifting always fall through to the row
                // loop below.
                if ((isExcavation || isHeightWork || isHotWork || isElectricalWork || isConfinedSpace) && !string.Equals(section.SectionName, "Checklist", StringComparison.OrdinalIgnoreCase))
                {
                    AppendHeightWorkPrecautionRows(sb, section, sectionMap, isExcavation || isConfinedSpace);
                    continue;
                }

                var checks = section.ChecksOrdered;
                var questionNo = 1;

                for (var index = 0; index < checks.Count; index++)
                {
                    var check = checks[index];

                    // Signatures are left out here and shown in the signature block.
                    if (IsSignatureCheck(check))
                    {
                        continue;
                    }

                    if (IsRadioCheck(check))
                    {
                        var remarks = string.Empty;

                        // A Remarks check right after a radio belongs to that radio. The loop
                        // index moves past it so it is not printed again.
                        if (index + 1 < checks.Count && IsRemarksCheck(checks[index + 1]))
                        {
                            remarks = GetDisplayValue(checks[index + 1], section, sectionMap);
                            index++;
                        }

                        var radioLabel = RemoveLeadingNumber(GetCheckLabel(check));

                        // Runs after the Remarks step, so index may already point past the
                        // remarks. The chemical list check must come next and is merged into the
                        // label on a new line, whether or not it is filled in.
                        if (isExcavationLikeLayout && radioLabel.IndexOf("Has the chemical present in the work area", StringComparison.OrdinalIgnoreCase) >= 0 && index + 1 < checks.Count && GetCheckLabel(checks[index + 1]).IndexOf("If yes, the chemicals present are", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var chemicalValue = GetDisplayValue(checks[index + 1], section, sectionMap);
                            radioLabel += "\nIf yes, the chemicals present are " + (string.IsNullOrWhiteSpace(chemicalValue) ? string.Empty : chemicalValue);
                            index++;
                        }

                        // For heavy lifts the operator or certificate follow-ups are folded into
                        // the label first, and any remarks are appended after a colon.
                        if (isHeavyMaterialLifting)
                        {
                            AppendHeavyMaterialInlineDetails(checks, section, sectionMap, ref index, ref radioLabel, timeZone);

                            if (!string.IsNullOrWhiteSpace(remarks))
                            {
                                radioLabel += ": " + remarks;
                            }
                        }

                        AppendChecklistRow(sb, questionNo++, check, radioLabel, remarks, isExcavationLikeLayout);
                        continue;
                    }

                    // A Remarks check not directly after a radio is dropped, since it has no
                    // question to attach to.
                    if (IsRemarksCheck(check))
                    {
                        continue;
                    }

                    var label = GetCheckLabel(check);
                    var value = GetDisplayValue(check, section, sectionMap);

                    // Same chemical-list merge as for radios, for a question that is not a radio
                    // check.
                    if (isExcavationLikeLayout && label.IndexOf("Has the chemical present in the work area", StringComparison.OrdinalIgnoreCase) >= 0 && index + 1 < checks.Count && GetCheckLabel(checks[index + 1]).IndexOf("If yes, the chemicals present are", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var chemicalValue = GetDisplayValue(checks[index + 1], section, sectionMap);
                        label += "\nIf yes, the chemicals present are " + (string.IsNullOrWhiteSpace(chemicalValue) ? string.Empty : chemicalValue);
                        index++;
                    }

                    AppendChecklistRow(sb, questionNo++, check, label, value, isExcavationLikeLayout);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// In heavy-lift permits, any section whose name contains "precaution" gets the fixed Part
        /// B heading; every other name is printed as is.
        /// </summary>
        private static string GetChecklistSectionHeader(string sectionName, bool isHeavyMaterialLifting)
        {
            if (isHeavyMaterialLifting && sectionName.IndexOf("precaution", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Part B: Points to be ensured by Process Owner - Have the following precaution in particular been taken?";
            }

            return sectionName;
        }

        /// <summary>
        /// The isExcavation argument carries the three-column layout flag, not only the Excavation
        /// category. Every branch writes cells that add up to the header colspan. The three-column
        /// layout writes 1+1+1 cells. The radio branch writes 1+1+3 marks+1, and the other branch
        /// writes 1+4+1.
        /// </summary>
        private static void AppendChecklistRow(StringBuilder html, int questionNo, JToken check, string label, string value, bool isExcavation)
        {
            html.Append("<tr>");
            html.Append("<td class='center'>").Append(questionNo).Append("</td>");

            if (isExcavation)
            {
                html.Append("<td>").Append(EncodeWithBreaks(label)).Append("</td>");
                // For a radio the selected option text is shown and value is ignored; for other
                // checks value is shown, with the default NA text when blank.
                html.Append("<td class='center'><strong>").Append(EncodeWithBreaks(GetChecklistValue(check, value))).Append("</strong></td>");
            }
            else if (IsRadioCheck(check))
            {
                html.Append("<td>").Append(EncodeWithBreaks(label)).Append("</td>");
                AppendOptionMarkCells(html, check);
                html.Append("<td>").Append(EncodeWithBreaks(value)).Append("</td>");
            }
            else
            {
                html.Append("<td colspan='4'>").Append(EncodeWithBreaks(label)).Append("</td>");
                html.Append("<td>").Append(EncodeWithBreaks(value)).Append("</td>");
            }

            html.Append("</tr>");
        }

        /// <summary>
        /// Only radio checks are listed, filled column by column: rowCount is the ceiling of half
        /// the count. Example: 5 radios give rowCount 3 and rows (1,4), (2,5), (3, blank). With no
        /// radios only the header row is written. Other check types in these sections are not
        /// printed.
        /// </summary>
        private static void AppendHeightWorkPrecautionRows(StringBuilder html, SectionEntry section, SectionMap sectionMap, bool showOptionPromptWhenEmpty = false)
        {
            var radioChecks = section.ChecksOrdered.Where(IsRadioCheck).ToList();
            var rowCount = (int)Math.Ceiling(radioChecks.Count / 2M);
            // The nested table sits in one cell spanning the three columns of the outer layout.
            html.Append("<tr><td colspan='3' class='height-precautions-cell'>");
            html.Append("<table class='height-precautions-table'>");
            html.Append("<tr>");
            html.Append("<th style='width:7%;'>S. No.</th>");
            html.Append("<th>CHECK POINTS</th>");
            html.Append("<th style='width:12%;'></th>");
            html.Append("<th style='width:7%;'>S. No.</th>");
            html.Append("<th>CHECK POINTS</th>");
            html.Append("<th style='width:12%;'></th>");
            html.Append("</tr>");

            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var first = radioChecks[rowIndex];
                // The right-hand item is offset by rowCount, so numbers run down the left column
                // first and then the right.
                var second = rowIndex + rowCount < radioChecks.Count ? radioChecks[rowIndex + rowCount] : null;

                html.Append("<tr>");
                AppendHeightWorkPrecautionCell(html, rowIndex + 1, first, section, sectionMap, showOptionPromptWhenEmpty);

                if (second != null)
                {
                    AppendHeightWorkPrecautionCell(html, rowIndex + rowCount + 1, second, section, sectionMap, showOptionPromptWhenEmpty);
                }
                else
                {
                    html.Append("<td></td><td></td><td></td>");
                }

                html.Append("</tr>");
            }

            html.Append("</table>");
            html.Append("</td></tr>");
        }

        /// <summary>
        /// The value comes from the selected option, or the default NA text when nothing is
        /// selected. When showOptionPromptWhenEmpty is set (Excavation and Confined Space), that
        /// default is printed as "NA" instead.
        /// </summary>
        private static void AppendHeightWorkPrecautionCell(StringBuilder html, int questionNo, JToken check, SectionEntry section, SectionMap sectionMap, bool showOptionPromptWhenEmpty = false)
        {
            var value = GetChecklistValue(check, GetDisplayValue(check, section, sectionMap));

            if (showOptionPromptWhenEmpty && string.Equals(value, DefaultNaValue, StringComparison.OrdinalIgnoreCase))
            {
                value = "NA";
            }

            html.Append("<td class='center'>").Append(questionNo).Append("</td>");
            // Numbering in the source label is stripped, because the grid prints its own S. No.
            html.Append("<td>").Append(EncodeWithBreaks(RemoveLeadingNumber(GetCheckLabel(check)))).Append("</td>");
            html.Append("<td class='center'><strong>").Append(EncodeWithBreaks(value)).Append("</strong></td>");
        }

        /// <summary>
        /// Matches two heavy-lift questions by substring and pulls the checks that follow into the
        /// label. Example: an operator-licence radio followed by "Operator Name" = A and "Driving
        /// License No" = 42 gets "\nOperator Name: A, Driving License No 42" appended. A follow-up
        /// that is missing or out of order contributes an empty string and is not consumed.
        /// </summary>
        private static void AppendHeavyMaterialInlineDetails(List<JToken> checks, SectionEntry section, SectionMap sectionMap, ref int index, ref string label, string timeZone)
        {
            if (label.IndexOf("operator has valid license", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var operatorName = ConsumeFollowingCheckValue(checks, section, sectionMap, ref index, "Operator Name", timeZone);
                var drivingLicense = ConsumeFollowingCheckValue(checks, section, sectionMap, ref index, "Driving License No", timeZone);
                label += "\nOperator Name: " + operatorName + ", Driving License No " + drivingLicense;
            }
            else if (label.IndexOf("valid test certificate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var testCertificate = ConsumeFollowingCheckValue(checks, section, sectionMap, ref index, "Test certificate reference No", timeZone);
                // Called after the certificate number was consumed, so it only matches if "Date"
                // is the next check at that point.
                var date = ConsumeFollowingCheckValue(checks, section, sectionMap, ref index, "Date", timeZone);
                label += "\nTest certificate reference No " + testCertificate + " Date " + date;
            }
        }

        /// <summary>
        /// Consumes the next check only when its label matches exactly, case-insensitive, and
        /// advances the caller's index through ref. Date-typed checks are formatted with the permit
        /// time zone; all others use GetDisplayValue.
        /// </summary>
        private static string ConsumeFollowingCheckValue(List<JToken> checks, SectionEntry section, SectionMap sectionMap, ref int index, string label, string timeZone)
        {
            if (index + 1 >= checks.Count || !string.Equals(GetCheckLabel(checks[index + 1]), label, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            index++;
            var check = checks[index];

            if (!string.Equals(GetCheckType(check), "date", StringComparison.OrdinalIgnoreCase))
            {
                return GetDisplayValue(check, section, sectionMap);
            }

            return FormatDateToken(check["Value"], timeZone);
        }

        /// <summary>
        /// Radio checks always use their selected option and ignore fallbackValue; a blank result
        /// becomes the default NA text.
        /// </summary>
        private static string GetChecklistValue(JToken check, string fallbackValue)
        {
            var value = IsRadioCheck(check) ? GetSelectedOptionText(check) : fallbackValue;
            return string.IsNullOrWhiteSpace(value) ? DefaultNaValue : value;
        }

        /// <summary>
        /// Covers the non-table, non-checklist sections after the first, which
        /// RenderWorkDetailsRows already used. A section made up only of additional-precautions
        /// checks becomes a single precautions block built from its first check. For GenericWork no
        /// static instruction is skipped and no special precautions block is used.
        /// </summary>
        private static string RenderAdditionalSections(SectionMap sectionMap, bool isExcavation, bool isGeneral, bool isConfinedSpace, bool isHeavyMaterialLifting, bool isHeightWork, bool isHotWork, bool isElectricalWork)
        {
            var isPermitFormTemplate = isExcavation || isGeneral || isConfinedSpace || isHeavyMaterialLifting || isHeightWork || isHotWork || isElectricalWork;
            var sections = sectionMap.Sections.Values
                .OrderBy(x => x.Rank)
                .Where(x => !x.IsSectionTable && !IsChecklistSection(x))
                .Skip(1)
                .ToList();

            if (!sections.Any())
            {
                return string.Empty;
            }

            var sb = new StringBuilder();

            foreach (var section in sections)
            {
                // Static instruction texts are removed before the emptiness test, so a section
                // holding only those texts is dropped entirely.
                var checks = section.ChecksOrdered
                    .Where(x => !IsSignatureCheck(x))
                    .Where(x => !ShouldSkipStaticInstruction(x, section, sectionMap, isPermitFormTemplate))
                    .ToList();

                if (!checks.Any())
                {
                    continue;
                }

                if (isPermitFormTemplate && checks.All(IsAdditionalPrecautionsCheck))
                {
                    var value = GetDisplayValue(checks.First(), section, sectionMap);
                    sb.Append(RenderExcavationAdditionalPrecautions(value));
                    continue;
                }

                sb.Append("<h4>")
                    .Append(HtmlEncode(string.IsNullOrWhiteSpace(section.SectionName) ? "Additional Details" : section.SectionName))
                    .Append("</h4>");
                sb.Append("<table class='permit-table'>");

                foreach (var check in checks)
                {
                    // The open table is closed, the precautions block written outside it, and a
                    // new table opened, so the block is not nested inside table markup.
                    if (isPermitFormTemplate && IsAdditionalPrecautionsCheck(check))
                    {
                        sb.Append("</table>");
                        sb.Append(RenderExcavationAdditionalPrecautions(GetDisplayValue(check, section, sectionMap)));
                        sb.Append("<table class='permit-table'>");
                        continue;
                    }

                    var label = GetCheckLabel(check);
                    var value = GetDisplayValue(check, section, sectionMap);

                    // A read-only check with no value is treated as printed instruction text
                    // spanning the row; any other check becomes a label/value pair.
                    if (string.IsNullOrWhiteSpace(value) && IsReadOnly(check))
                    {
                        sb.Append("<tr><td colspan='4'>").Append(EncodeWithBreaks(label)).Append("</td></tr>");
                    }
                    else
                    {
                        sb.Append("<tr><th style='width:30%;'>").Append(HtmlEncode(label)).Append("</th><td colspan='3'>").Append(EncodeWithBreaks(value)).Append("</td></tr>");
                    }
                }

                sb.Append("</table>");
            }

            return sb.ToString();
        }

        private static bool IsAdditionalPrecautionsCheck(JToken check)
        {
            return GetCheckLabel(check).IndexOf("Additional precautions to be taken", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Filled text is printed on one line. A blank value or the default NA text prints three
        /// numbered empty lines to be filled in by hand.
        /// </summary>
        private static string RenderExcavationAdditionalPrecautions(string value)
        {
            var text = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

            if (!string.IsNullOrWhiteSpace(text) && !string.Equals(text, DefaultNaValue, StringComparison.OrdinalIgnoreCase))
            {
                return "<div class='additional-precautions'><strong>Additional precautions to be taken, if any:</strong><br/>"
                    + "<span class='inline-line' style='min-width:85%;'>" + EncodeWithBreaks(text) + "</span></div>";
            }

            return "<div class='additional-precautions'><strong>Additional precautions to be taken, if any:</strong><br/>"
                + "1) <span class='inline-line' style='min-width:85%;'></span><br/>"
                + "2) <span class='inline-line' style='min-width:85%;'></span><br/>"
                + "3) <span class='inline-line' style='min-width:85%;'></span></div>";
        }

        /// <summary>
        /// Applies only to the named categories. Label and value are joined and line breaks
        /// flattened, so an instruction that wraps across lines still matches its phrase.
        /// </summary>
        private static bool ShouldSkipStaticInstruction(JToken check, SectionEntry section, SectionMap sectionMap, bool shouldSkip)
        {
            if (!shouldSkip)
            {
                return false;
            }

            var content = (GetCheckLabel(check) + " " + GetDisplayValue(check, section, sectionMap)).Replace("\r", " ").Replace("\n", " ");
            return content.IndexOf("NOTE: Please fill all the columns", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("Acceptance: I have read", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("The permit to be returned to issuing authority", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefers the last-ranked table section that has a signature column, then the last-ranked
        /// section holding signature checks. With neither, Confined Space and Heavy Material
        /// Lifting get three blank boxes, and the rest get a message row. isGeneral and
        /// isConfinedSpace are the grouped flags passed in, not single categories.
        /// </summary>
        private static string RenderSignatureRows(SectionMap sectionMap, string timeZone, bool isGeneral, bool isConfinedSpace)
        {
            var tableSection = sectionMap.Sections.Values
                .OrderBy(x => x.Rank)
                .LastOrDefault(x => x.IsSectionTable && HasSignatureColumns(x));

            if (tableSection == null)
            {
                tableSection = sectionMap.Sections.Values
                    .OrderBy(x => x.Rank)
                    .LastOrDefault(x => x.ChecksOrdered.Any(IsSignatureCheck));
            }

            if (tableSection == null)
            {
                if (isConfinedSpace)
                {
                    return RenderBlankSignatureRows(new[] { "Area owner/In-charge", "EHS Authority", "Work Representative" });
                }

                return EmptyRow("No signature details available.", 3);
            }

            // Labels and values come from the same signature columns in the same order, so index i
            // of each belongs together.
            var labels = GetSignatureLabels(tableSection);
            var values = GetSignatureValues(tableSection);

            if (isGeneral || isConfinedSpace)
            {
                ReorderGeneralSignatureValues(labels, values);
            }

            // A section found through its signature checks has no column config, so labels and
            // values are taken from those checks instead, and the preferred order is applied
            // again.
            if (!labels.Any())
            {
                labels = tableSection.ChecksOrdered.Where(IsSignatureCheck).Select(GetCheckLabel).ToList();
                values = tableSection.ChecksOrdered.Where(IsSignatureCheck).Select(x => x["Value"]).ToList();

                if (isGeneral || isConfinedSpace)
                {
                    ReorderGeneralSignatureValues(labels, values);
                }
            }

            var sb = new StringBuilder();
            sb.Append("<tr>");

            foreach (var label in labels)
            {
                sb.Append("<th>").Append(HtmlEncode(label)).Append("</th>");
            }

            sb.Append("</tr><tr>");

            for (var index = 0; index < labels.Count; index++)
            {
                // A label with no matching value gets null, which RenderSignatureValue shows as
                // the default NA text.
                var value = index < values.Count ? values[index] : null;
                sb.Append("<td>").Append(RenderSignatureValue(value, timeZone)).Append("</td>");
            }

            sb.Append("</tr>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes a header row of the given labels over a row with one empty cell per label,
        /// leaving space for signing by hand.
        /// </summary>
        private static string RenderBlankSignatureRows(IEnumerable<string> labels)
        {
            var sb = new StringBuilder();
            sb.Append("<tr>");

            foreach (var label in labels)
            {
                sb.Append("<th>").Append(HtmlEncode(label)).Append("</th>");
            }

            sb.Append("</tr><tr>");

            foreach (var label in labels)
            {
                sb.Append("<td>&nbsp;</td>");
            }

            sb.Append("</tr>");
            return sb.ToString();
        }

        /// <summary>
        /// Reorders the parallel lists in place: the three preferred roles first, then the rest in
        /// their first-seen order. Example: [Work Representative, Supervisor, EHS Authority]
        /// becomes [EHS Authority, Work Representative, Supervisor]. Labels that repeat,
        /// case-insensitive, keep only their first occurrence and its value.
        /// </summary>
        private static void ReorderGeneralSignatureValues(List<string> labels, List<JToken> values)
        {
            var preferredOrder = new[] { "Area owner / In-charge", "EHS Authority", "Work Representative" };
            // Copies are taken because both lists are cleared and refilled from them below.
            var originalLabels = labels.ToList();
            var originalValues = values.ToList();

            labels.Clear();
            values.Clear();

            foreach (var preferredLabel in preferredOrder)
            {
                var index = originalLabels.FindIndex(x => string.Equals(x, preferredLabel, StringComparison.OrdinalIgnoreCase));

                if (index >= 0)
                {
                    labels.Add(originalLabels[index]);
                    values.Add(index < originalValues.Count ? originalValues[index] : null);
                }
            }

            for (var index = 0; index < originalLabels.Count; index++)
            {
                if (!labels.Any(x => string.Equals(x, originalLabels[index], StringComparison.OrdinalIgnoreCase)))
                {
                    labels.Add(originalLabels[index]);
                    values.Add(index < originalValues.Count ? originalValues[index] : null);
                }
            }
        }

        /// <summary>
        /// Collects every SectionFiles entry with a non-blank Value, in section rank order, into
        /// one table. Paths are made absolute against MEDIA_SERVER_URL when that setting is
        /// present, and left relative otherwise.
        /// </summary>
        private static string RenderAttachmentSections(SectionMap sectionMap)
        {
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            var attachments = new List<AttachmentEntry>();

            foreach (var section in sectionMap.Sections.Values.OrderBy(x => x.Rank))
            {
                var files = section.Raw?["SectionFiles"] as JArray;

                if (files == null || files.Count == 0)
                {
                    continue;
                }

                foreach (var file in files)
                {
                    var fileValue = file["Value"]?.ToString();

                    if (string.IsNullOrWhiteSpace(fileValue))
                    {
                        continue;
                    }

                    attachments.Add(new AttachmentEntry
                    {
                        SectionName = section.SectionName,
                        FileValue = fileValue,
                        FileType = file["FileType"]?.ToString() ?? string.Empty
                    });
                }
            }

            if (!attachments.Any())
            {
                return string.Empty;
            }

            var html = new StringBuilder();
            html.Append("<h4>Attachments</h4>");
            html.Append("<table class='permit-table attachment-table'>");
            html.Append("<tr><th style='width:28%;'>Section</th><th>Attachment</th></tr>");

            foreach (var attachment in attachments)
            {
                var relativePath = attachment.FileValue.Replace("\\", "/");
                var url = string.IsNullOrWhiteSpace(mediaServerUrl)
                    ? relativePath
                    : (mediaServerUrl.TrimEnd('/', '\\') + "/" + relativePath.TrimStart('/', '\\')).Replace("\\", "/");
                var fileName = Path.GetFileName(relativePath);
                // A file is shown as an image if its type says so or its path ends in a common
                // image extension, case-insensitive.
                var isImage = string.Equals(attachment.FileType, "Image", StringComparison.OrdinalIgnoreCase)
                    || Regex.IsMatch(relativePath, @"\.(jpg|jpeg|png|gif|bmp|webp)$", RegexOptions.IgnoreCase);

                html.Append("<tr>");
                html.Append("<td>").Append(HtmlEncodeOrDefault(attachment.SectionName)).Append("</td>");
                html.Append("<td>");

                if (isImage)
                {
                    // Values inside single-quoted attributes go through HtmlAttributeEncode so a
                    // quote in a path cannot end the attribute.
                    html.Append("<a href='").Append(HtmlAttributeEncode(url)).Append("' target='_blank'>");
                    html.Append("<img class='attachment-img' style='max-width:260px;max-height:160px;width:auto;height:auto;border:1px solid #aaa;' src='").Append(HtmlAttributeEncode(url)).Append("' alt='").Append(HtmlAttributeEncode(fileName)).Append("' />");
                    html.Append("</a>");
                }
                else
                {
                    html.Append("<a href='").Append(HtmlAttributeEncode(url)).Append("' target='_blank'>").Append(HtmlEncode(fileName)).Append("</a>");
                }

                html.Append("</td>");
                html.Append("</tr>");
            }

            html.Append("</table>");
            return html.ToString();
        }

        /// <summary>
        /// One four-column row per history entry: date, user, comments, and a last cell that always
        /// holds the default NA text. Missing fields show the default NA text.
        /// </summary>
        private static string RenderHistoryRows(SectionMap sectionMap, string timeZone)
        {
            if (sectionMap.TransitionHistory == null || sectionMap.TransitionHistory.Count == 0)
            {
                return EmptyRow("No history available.", 4);
            }

            var sb = new StringBuilder();

            foreach (var entry in sectionMap.TransitionHistory)
            {
                sb.Append("<tr>");
                sb.Append("<td>").Append(FormatDateToken(entry["TransitionedAt"], timeZone)).Append("</td>");
                sb.Append("<td>").Append(HtmlEncodeOrDefault(entry["UserName"]?.ToString())).Append("</td>");
                sb.Append("<td>").Append(EncodeWithBreaks(entry["Comments"]?.ToString())).Append("</td>");
                sb.Append("<td>").Append(DefaultNaValue).Append("</td>");
                sb.Append("</tr>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// With no logo path, the organisation name is shown as text. Otherwise an image is built
        /// from MEDIA_SERVER_URL; when that setting is missing the URL starts with "/" followed by
        /// the path.
        /// </summary>
        private static string BuildOrganisationBanner(string relativePath, string organisationName)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return "<div class='org-name'>" + HtmlEncode(organisationName) + "</div>";
            }

            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            var url = (mediaServerUrl.TrimEnd('/', '\\') + "/" + relativePath.TrimStart('/', '\\')).Replace("\\", "/");
            return "<img class='org-logo' src='" + HtmlAttributeEncode(url) + "' alt='" + HtmlAttributeEncode(organisationName) + "' />";
        }

        /// <summary>
        /// Only the first comma-separated category name is used, tested by substring in a fixed
        /// order where the first hit wins. Example: "General Height Work" gives GeneralWork because
        /// "general" is tested before "height". Null, blank or unmatched names give GenericWork.
        /// The tests are plain substrings, so "hot" also matches inside longer words.
        /// </summary>
        private static string GetCategoryTemplateFolder(string categoryNameString)
        {
            var firstCategory = (categoryNameString ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .FirstOrDefault() ?? string.Empty;

            if (firstCategory.IndexOf("excavation", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "ExcavationWork";
            }

            if (firstCategory.IndexOf("general", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "GeneralWork";
            }

            if (firstCategory.IndexOf("height", StringComparison.OrdinalIgnoreCase) >= 0 || firstCategory.IndexOf("fragile roof", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "HeightWork";
            }

            if (firstCategory.IndexOf("hot", StringComparison.OrdinalIgnoreCase) >= 0
                || firstCategory.IndexOf("welding", StringComparison.OrdinalIgnoreCase) >= 0
                || firstCategory.IndexOf("cutting", StringComparison.OrdinalIgnoreCase) >= 0
                || firstCategory.IndexOf("grinding", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "HotWork";
            }

            if (firstCategory.IndexOf("electrical", StringComparison.OrdinalIgnoreCase) >= 0 || firstCategory.IndexOf("voltage", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "ElectricalWork";
            }

            if (firstCategory.IndexOf("confined", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "ConfinedSpace";
            }

            if (firstCategory.IndexOf("heavy material", StringComparison.OrdinalIgnoreCase) >= 0
                || firstCategory.IndexOf("mobile crane", StringComparison.OrdinalIgnoreCase) >= 0
                || firstCategory.IndexOf("fork lift", StringComparison.OrdinalIgnoreCase) >= 0
                || firstCategory.IndexOf("power truck", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "HeavyMaterialLifting";
            }

            return "GenericWork";
        }

        /// <summary>
        /// A section counts as a checklist if it is named "Checklist" or its type is radio;
        /// RenderWorkDetailsRows and RenderAdditionalSections exclude exactly these sections.
        /// </summary>
        private static bool IsChecklistSection(SectionEntry section)
        {
            return string.Equals(section.SectionName, "Checklist", StringComparison.OrdinalIgnoreCase)
                || string.Equals(section.SectionType, "radio", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Column configuration uses camelCase keys (columnsItems, type, header), unlike the
        /// PascalCase section keys.
        /// </summary>
        private static bool HasSignatureColumns(SectionEntry section)
        {
            var columns = section.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;

            if (columns == null)
            {
                return false;
            }

            return columns.Any(x => string.Equals(x["type"]?.ToString(), "signature", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The header is used when present, then the signature configuration's Labels, then the
        /// default NA text. The fallbacks apply only when a key is absent, since a JSON null still
        /// converts to an empty string.
        /// </summary>
        private static List<string> GetSignatureLabels(SectionEntry section)
        {
            var columns = section.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;

            if (columns == null)
            {
                return new List<string>();
            }

            return columns
                .Where(x => string.Equals(x["type"]?.ToString(), "signature", StringComparison.OrdinalIgnoreCase))
                .Select(x => x["header"]?.ToString() ?? x["signatureConfiguration"]?["Labels"]?.ToString() ?? DefaultNaValue)
                .ToList();
        }

        /// <summary>
        /// Row keys are "check_" plus the column's 1-based position among all columns, not among
        /// signature columns only. Example: signature columns at positions 0 and 3 read check_1 and
        /// check_4. A missing key adds null, keeping values aligned with the labels.
        /// </summary>
        private static List<JToken> GetSignatureValues(SectionEntry section)
        {
            var columns = section.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;
            var row = section.TableRows.FirstOrDefault();

            if (columns == null || row == null)
            {
                return new List<JToken>();
            }

            var values = new List<JToken>();

            for (var index = 0; index < columns.Count; index++)
            {
                var column = columns[index];

                if (!string.Equals(column["type"]?.ToString(), "signature", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var checkKey = "check_" + (index + 1).ToString(CultureInfo.InvariantCulture);
                values.Add(row[checkKey]);
            }

            return values;
        }

        /// <summary>
        /// Writes the three mark cells (Yes, No, NA) used by the six-column layout; the selected
        /// text must match exactly, case-insensitive, and both "NA" and "N/A" mark the third cell.
        /// </summary>
        private static void AppendOptionMarkCells(StringBuilder html, JToken check)
        {
            var selected = GetSelectedOptionText(check);

            html.Append("<td class='center'>").Append(IsSelected(selected, "Yes") ? "X" : string.Empty).Append("</td>");
            html.Append("<td class='center'>").Append(IsSelected(selected, "No") ? "X" : string.Empty).Append("</td>");
            html.Append("<td class='center'>").Append(IsSelected(selected, "NA") || IsSelected(selected, "N/A") ? "X" : string.Empty).Append("</td>");
        }

        private static bool IsSelected(string selected, string expected)
        {
            return string.Equals(selected, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolution order: an object value's OptionText; then an empty result for a missing value
        /// or the literal text "null"; then the option whose OptionId equals the raw value as a
        /// string. If no option matches, the raw value itself is returned.
        /// </summary>
        private static string GetSelectedOptionText(JToken check)
        {
            var value = check["Value"];

            if (value != null && value.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                var optionText = value["OptionText"]?.ToString();

                if (!string.IsNullOrWhiteSpace(optionText))
                {
                    return optionText;
                }
            }

            var raw = value?.ToString();

            if (string.IsNullOrWhiteSpace(raw) || raw == "null")
            {
                return string.Empty;
            }

            var options = check["CheckOptions"] as JArray;

            if (options != null)
            {
                var option = options.FirstOrDefault(x => x["OptionId"]?.ToString() == raw);

                if (option != null)
                {
                    return option["OptionText"]?.ToString() ?? raw;
                }
            }

            return raw;
        }

        /// <summary>
        /// The checks run in a fixed order: null, radio/select, module-association, signature,
        /// array, object, scalar. A check's declared type therefore takes priority over the JSON
        /// shape of its value. A module-association value that is a numeric user id found in the
        /// map shows the user's name; any other value shows the raw id.
        /// </summary>
        private static string GetDisplayValue(JToken check, SectionEntry section, SectionMap sectionMap)
        {
            var value = check["Value"];

            if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return string.Empty;
            }

            var type = GetCheckType(check);

            if (string.Equals(type, "radio", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "select", StringComparison.OrdinalIgnoreCase))
            {
                return GetSelectedOptionText(check);
            }

            if (string.Equals(type, "module-association", StringComparison.OrdinalIgnoreCase))
            {
                var id = value.ToString();
                int parsedId;
                string userName;

                if (int.TryParse(id, out parsedId) && sectionMap.UserIdNameMap != null && sectionMap.UserIdNameMap.TryGetValue(parsedId, out userName))
                {
                    return userName;
                }

                return id;
            }

            if (IsSignatureCheck(check))
            {
                // The signature HTML is flattened to text with tags replaced by spaces. Passing a
                // null time zone leaves the conversion to TimeConverter, and FormatDate falls back
                // to the unconverted date if it throws.
                return StripHtml(RenderSignatureValue(value, null));
            }

            if (value.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                // Array values are joined as "a, b, c" using each element's string form.
                return string.Join(", ", value.Select(x => x.ToString()));
            }

            if (value.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                // Object values show OptionText, then SignedUserName, and otherwise their raw JSON
                // text.
                return value["OptionText"]?.ToString() ?? value["SignedUserName"]?.ToString() ?? value.ToString();
            }

            return value.ToString();
        }

        /// <summary>
        /// Returns HTML: "Signed by" or "Rejected by" with the name, then mobile and date lines
        /// when present. No value or a blank signer name gives the default NA text. IsRejected
        /// matches both a JSON true, whose string form is "True", and the string "true".
        /// </summary>
        private static string RenderSignatureValue(JToken value, string timeZone)
        {
            if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return DefaultNaValue;
            }

            var signedUserName = value["SignedUserName"]?.ToString();
            var signedMobilenumber = value["SignedMobileNumber"]?.ToString();
            var signedOn = FormatDateToken(value["SignedDateAndTime"], timeZone);
            var isRejected = string.Equals(value["IsRejected"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(signedUserName))
            {
                return DefaultNaValue;
            }

            var sb = new StringBuilder();
            sb.Append(isRejected ? "Rejected by " : "Signed by ");
            sb.Append(HtmlEncode(signedUserName));

            if (!string.IsNullOrWhiteSpace(signedMobilenumber))
            {
                sb.Append("<br/>Mobile: ").Append(HtmlEncode(signedMobilenumber));
            }

            // A missing or unparsable date comes back as the default NA text and is left out
            // instead of being printed.
            if (!string.IsNullOrWhiteSpace(signedOn) && signedOn != DefaultNaValue)
            {
                sb.Append("<br/>Date: ").Append(HtmlEncode(signedOn));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses with DateTime.TryParse under the current culture. Null or unparsable input gives
        /// the default NA text instead of throwing.
        /// </summary>
        private static string FormatDateToken(JToken token, string timeZone)
        {
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return DefaultNaValue;
            }

            DateTime parsed;

            if (!DateTime.TryParse(token.ToString(), out parsed))
            {
                return DefaultNaValue;
            }

            return FormatDate(parsed, timeZone);
        }

        private static string FormatNullableDate(DateTime? date, string timeZone)
        {
            if (!date.HasValue)
            {
                return DefaultNaValue;
            }

            return FormatDate(date.Value, timeZone);
        }

        /// <summary>
        /// Formats with DATE_FORMAT after converting to the permit's time zone. If the conversion
        /// throws, the original value is formatted instead, so a bad zone never stops the export.
        /// </summary>
        private static string FormatDate(DateTime date, string timeZone)
        {
            try
            {
                var convertedDate = TimeConverter.LocalTime(date, timeZone);
                return convertedDate.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
            }
            catch
            {
                return date.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
            }
        }

        /// <summary>
        /// Same conversion and fallback as FormatDate, with PTW_PDF_DATE_FORMAT defaulting to
        /// "dd-MMM-yyyy".
        /// </summary>
        private static string FormatDateOnly(DateTime date, string timeZone)
        {
            var format = ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"] ?? "dd-MMM-yyyy";

            try
            {
                var convertedDate = TimeConverter.LocalTime(date, timeZone);
                return convertedDate.ToString(format);
            }
            catch
            {
                return date.ToString(format);
            }
        }

        /// <summary>
        /// Same conversion and fallback, with PTW_TIME_FORMAT defaulting to a 12-hour "hh:mm:ss tt"
        /// clock.
        /// </summary>
        private static string FormatTimeOnly(DateTime date, string timeZone)
        {
            var format = ConfigurationManager.AppSettings["PTW_TIME_FORMAT"] ?? "hh:mm:ss tt";

            try
            {
                var convertedDate = TimeConverter.LocalTime(date, timeZone);
                return convertedDate.ToString(format);
            }
            catch
            {
                return date.ToString(format);
            }
        }

        private static bool IsRadioCheck(JToken check)
        {
            return string.Equals(GetCheckType(check), "radio", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRemarksCheck(JToken check)
        {
            return string.Equals(GetCheckLabel(check), "Remarks", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSignatureCheck(JToken check)
        {
            var type = GetCheckType(check);
            return string.Equals(type, "signature", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "signature-with-approval", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Missing, non-boolean or absent configuration reads as false, since TryParse leaves false
        /// on failure.
        /// </summary>
        private static bool IsReadOnly(JToken check)
        {
            bool readOnly;
            bool.TryParse(check["CheckConfiguration"]?["ReadOnly"]?.ToString(), out readOnly);
            return readOnly;
        }

        private static string GetCheckType(JToken check)
        {
            return check["Type"]?.ToString() ?? string.Empty;
        }

        private static string GetCheckLabel(JToken check)
        {
            return check["Check"]?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Strips one leading question number and its separator. Examples: "3. Check gas" and "12)
        /// Check gas" both become "Check gas", and "4 - x" becomes "x".
        /// </summary>
        private static string RemoveLeadingNumber(string text)
        {
            return Regex.Replace(text ?? string.Empty, @"^\s*\d+\s*[\.)-]\s*", string.Empty);
        }

        /// <summary>
        /// The colspan must match the column count of the table the row is placed in.
        /// </summary>
        private static string EmptyRow(string message, int colspan)
        {
            return "<tr><td colspan='" + colspan.ToString(CultureInfo.InvariantCulture) + "' class='empty'>" + HtmlEncode(message) + "</td></tr>";
        }

        /// <summary>
        /// Tags become spaces, so "Signed by A&lt;br/&gt;Mobile: 1" reads "Signed by A Mobile: 1";
        /// entities stay encoded.
        /// </summary>
        private static string StripHtml(string html)
        {
            return Regex.Replace(html ?? string.Empty, "<.*?>", " ");
        }

        private static string HtmlEncodeOrDefault(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? DefaultNaValue : HtmlEncode(text);
        }

        /// <summary>
        /// Encodes the text, then turns CRLF and LF into &lt;br/&gt;. CRLF is replaced first so
        /// each line break yields a single &lt;br/&gt;.
        /// </summary>
        private static string EncodeWithBreaks(string text)
        {
            return string.IsNullOrWhiteSpace(text)
                ? DefaultNaValue
                : HtmlEncode(text).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
        }

        /// <summary>
        /// Null or empty input gives an empty string, not the default NA text; HtmlEncodeOrDefault
        /// and EncodeWithBreaks add that default.
        /// </summary>
        private static string HtmlEncode(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Every attribute here is single-quoted, so apostrophes are forced to &amp;#39; after the
        /// normal encoding.
        /// </summary>
        private static string HtmlAttributeEncode(string text)
        {
            return HtmlEncode(text).Replace("'", "&#39;");
        }
    }
}
