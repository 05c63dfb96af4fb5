/*
 * Turns one safety alert record into a PDF. It picks an HTML template by organisation and alert
 * category, fills it with the alert's data, writes the result to a temporary file and passes that
 * file to PdfDocumentGenerator. A template that contains no data-ph= attribute takes the legacy
 * route: its text is written unchanged, and a list of 29 named placeholder values, built from the
 * checks JSON, goes to the generator with it. Any other template is rewritten in place by
 * HydrateSkeleton, a fixed chain of regex passes that reads a SectionMap built from the checks
 * JSON and the transition history; the placeholder list then stays empty. The temporary file is
 * deleted once generation ends, whether it succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Stateless static helper: every value it uses comes from the arguments, the alert record or
    /// appSettings, which are read again on each call.
    /// </summary>
    public class SafetyAlertPDFHelper
    {
        /// <summary>
        /// Read once, when the class is first used. It falls back to "N/A" when the
        /// DEFAULT_NA_VALUE setting is missing, and it fills header fields and check cells that
        /// have no value.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "N/A";

        public const string ReportTypeUnsafeCondition = "UnsafeCondition";
        public const string ReportTypeUnsafeAct = "UnsafeAct";

        // ========================================================================
        //  ENTRY POINT
        // ========================================================================

        public static async Task ExportSafetyAlertPDFAsync(
            SafetyAlertExportDBO safetyAlert,
            string organisationBannerRelativePath,
            string organisationName,
            string outputAbsoluteFilePath,
            string timeZone)
        {
            // All paths are built from appSettings keys. A missing key gives null, and
            // Path.Combine then throws ArgumentNullException before any file is touched.
            var apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var exePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // If the executable setting holds an absolute path, Path.Combine returns that path as
            // it is and ignores the base folder.
            var toolsPath = Path.Combine(apiBaseFolder, exePath);

            // The type folder name is the setting's text followed by the category number. For
            // example, a prefix P with CategoryId 3 gives the folder name P3.
            var safetyAlertType = ConfigurationManager.AppSettings["SAFETY_ALERT_TYPE"] +
                safetyAlert.Details.CategoryId;

            var inspectionType = ConfigurationManager.AppSettings["INSPECTION_TYPE"];

            var pdfTemplatesRootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            var safetyAlertPdfTemplate = ConfigurationManager.AppSettings["EXPORT_SAFETY_ALERT_PDF_TEMPLATE"];
            var templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

            // The organisation id is used only as a folder name in the template search.
            var organisationId = safetyAlert.Details.OrganisationId.ToString();
            var mediaServerURL = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

            // 1. RESOLVE TEMPLATE PATH
            var templatePath = string.Empty;

            // Try Org -> Module -> Type folder first
            var typeSpecificOrgPath = Path.Combine(apiBaseFolder, pdfTemplatesRootFolder, organisationId, "SafetyAlert", safetyAlertType, safetyAlertPdfTemplate);
            // The organisation/module/type path is tried directly first. ResolveTemplatePath also
            // tries this same path first, so either route returns it when the file exists.
            if (File.Exists(typeSpecificOrgPath))
            {
                templatePath = typeSpecificOrgPath;
            }
            else
            {
                // Falls back through the module folder, then the organisation folder, then the
                // global templates folder. If no candidate exists, the global path is returned
                // anyway, and ReadAllText below throws FileNotFoundException.
                templatePath = ResolveTemplatePath(
                    apiBaseFolder, pdfTemplatesRootFolder, templatesFolder,
                    organisationId, "SafetyAlert",
                    safetyAlertType,
                    safetyAlertPdfTemplate);
            }

            // 2. READ TEMPLATE AND DETECT ENGINE
            var htmlTemplate = File.ReadAllText(templatePath, Encoding.UTF8);
            // The engine is chosen only by whether the text "data-ph=" appears anywhere in the
            // template. A skeleton template that uses only the {{...}} tokens and no data-ph
            // attribute is treated as legacy.
            bool isLegacyTemplate = IsLegacyPlaceholderTemplate(htmlTemplate);

            // ORGANIZATION BANNER HANDLING
            string orgBannerHtml;
            // This banner markup feeds only the legacy placeholder list. The skeleton route builds
            // its own banner in InjectOrgBannerOrName.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                // The server URL and the relative path are joined as they are, with no slash added
                // or trimmed. The whole URL is HTML-encoded because it is placed inside
                // single-quoted attributes.
                var bannerAbsUrl = HtmlEncode($"{mediaServerURL}{organisationBannerRelativePath}");
                orgBannerHtml = $"<div style='display:block; clear:both; overflow:auto;'><a href='{bannerAbsUrl}' target='_blank'>" +
                                $"<img src='{bannerAbsUrl}' alt='Organisation Banner' style='float:left; width:200px; height:auto;'>" +
                                "</a></div>";
            }
            else
            {
                // When there is no banner path, the organisation name is shown as a heading
                // instead, encoded so that markup in the name cannot break the page.
                orgBannerHtml = $"<h2 style='clear:both;'>{HtmlEncode(safetyAlert.Details.OrganisationName)}</h2>";
            }

            // A GUID in "N" format (32 hex digits) gives each export its own temporary file, so
            // exports that run at the same time do not overwrite each other's HTML.
            var tempHtmlPath = Path.Combine(Path.GetTempPath(), "sa_" + Guid.NewGuid().ToString("N") + ".html");
            try
            {
                List<ContentMetaData> contentList;

                if (isLegacyTemplate)
                {
                    // --- LEGACY PATH ---
                    contentList = BuildLegacyContentMetaData(safetyAlert, orgBannerHtml, timeZone);
                    // The legacy template is written unchanged; its values reach the generator
                    // only through contentList.
                    File.WriteAllText(tempHtmlPath, htmlTemplate, Encoding.UTF8);
                }
                else
                {
                    // --- NEW SKELETON PATH ---
                    var sm = BuildSectionMap(safetyAlert.Details.ConfigChecks, safetyAlert.Details.TransitionHistory);
                    // The section map must be built before hydration, because every pass looks up
                    // sections and checks in it by id.
                    var hydratedHtml = HydrateSkeleton(htmlTemplate, sm, safetyAlert, timeZone);
                    // The banner is injected after hydration. It replaces whatever the element
                    // with id Check_org_name holds at that point.
                    hydratedHtml = InjectOrgBannerOrName(hydratedHtml, organisationBannerRelativePath, safetyAlert.Details.OrganisationName, mediaServerURL);

                    // No placeholder values are needed here, since every value is already in the
                    // written HTML.
                    contentList = new List<ContentMetaData>();
                    File.WriteAllText(tempHtmlPath, hydratedHtml, Encoding.UTF8);
                }

                // The generator call is synchronous, so it runs on the thread pool. It is awaited,
                // so the finally block runs only after generation has finished with the temporary
                // file.
                await Task.Run(() =>
                    PdfDocumentGenerator.GeneratePdfByTemplate(toolsPath, tempHtmlPath, contentList, outputAbsoluteFilePath));
            }
            finally
            {
                // Runs on success and on failure alike, so a failed export leaves no temporary
                // HTML behind.
                if (File.Exists(tempHtmlPath)) File.Delete(tempHtmlPath);
            }
        }

        /// <summary>
        /// Injects into #Check_org_name the organisation banner image, or the
        /// organisation name when no banner is available.
        /// </summary>
        private static string InjectOrgBannerOrName(string html, string bannerRelativePath, string orgName, string mediaServerUrl)
        {
            // Builds either an img tag or plain encoded text, and then swaps it in as the content
            // of every element whose tag carries id="Check_org_name".
            string content;
            if (!string.IsNullOrWhiteSpace(bannerRelativePath))
            {
                var bannerAbsUrl = $"{mediaServerUrl.TrimEnd('/')}/{bannerRelativePath.TrimStart('/', '\\')}".Replace("\\", "/");
                content = $"<img src='{bannerAbsUrl}' alt='{HtmlEncode(orgName)}' style='max-width:110px;height:auto;' />";
            }
            else
            {
                // A null name becomes an empty string, so the element is emptied rather than left
                // with its template text.
                content = HtmlEncode(orgName ?? string.Empty);
            }

            // Group 1 is the opening tag of any element whose attributes contain the id; the
            // lookahead lets the id appear anywhere in the tag. Group 2 is lazy and stops at the
            // first closing tag of any name, so the target element must not hold nested markup.
            var pattern = @"(<[a-z][a-z0-9]*(?=[^>]*\bid=""Check_org_name"")[^>]*>)([\s\S]*?)(</[a-z][a-z0-9]*>)";
            // The replacement is a lambda, so text in the content is inserted literally; a "$" in
            // it is never read as a group reference.
            return Regex.Replace(html, pattern,
                m => m.Groups[1].Value + content + m.Groups[3].Value,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        // ========================================================================
        //  MULTI ENGINE BRANCHING
        // ========================================================================

        private static bool IsLegacyPlaceholderTemplate(string html)
        {
            // The match is a case-sensitive substring test over the whole template, including
            // comments and script text.
            return !html.Contains("data-ph=");
        }

        // ------------------------------------------------------------------
        //  LEGACY SUPPORT: Builds the 29 placeholder values for legacy
        //  templates from the checks JSON.
        // ------------------------------------------------------------------
        private static List<ContentMetaData> BuildLegacyContentMetaData(
            SafetyAlertExportDBO safetyAlert, string organisationBanner, string timeZone)
        {
            // A missing user map becomes an empty map, so every lookup below simply misses and
            // falls back to the raw value.
            var userIdNameMap = safetyAlert.Details.UserIdNameMap ?? new Dictionary<int, string>();

            // Each of the 29 placeholder values starts empty. It stays empty unless a matching
            // section or check is found in the JSON.
            string projectSite = safetyAlert.Details.ProjectSite ?? string.Empty;
            string ncrCarNo = string.Empty;
            string ncrCarTo = string.Empty;
            string ncrCarFrom = string.Empty;
            // The due date comes from the observed date in yyyy-MM-dd format, without any
            // time-zone conversion. Unlike the skeleton route, it is not taken from the record's
            // DueDate.
            string ncrCarDueDate = safetyAlert.Details.DateObservedIdentified.HasValue ? safetyAlert.Details.DateObservedIdentified.Value.ToString("yyyy-MM-dd") : string.Empty;
            string actionRequired = string.Empty;
            string problemDescription = string.Empty;
            string projectPM = string.Empty;

            string actionRequiredToRectify = string.Empty;
            string actionRequiredToRectifyAssignedTo = string.Empty;
            string actionRequiredToRectifyAssignedPosition = string.Empty;
            string actionRequiredToRectifyCompletionDate = string.Empty;
            string preventiveActionTaken = string.Empty;
            string preventiveActionTakenAssignedTo = string.Empty;
            string preventiveActionTakenAssignedPosition = string.Empty;
            string preventiveActionTakenCompletionDate = string.Empty;
            string actionTakenEffective = string.Empty;
            string furtherActionTaken = string.Empty;
            string hasActionTakenSign = string.Empty;
            string hasActionTakenPosition = string.Empty;
            string hasActionTakenDate = string.Empty;
            string correctiveActionTaken = string.Empty;
            string followUpReviewReport = string.Empty;

            string attachmentsActionRequired = string.Empty;
            string attachmentsProblemDescription = string.Empty;
            string attachmentsActionRequiredToRectify = string.Empty;
            string attachmentsCorrectiveActionTaken = string.Empty;
            string attachmentsPreventiveActionTaken = string.Empty;
            string attachmentsFollowUpReview = string.Empty;

            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;

            // With no checks JSON, only the project, due date and banner placeholders carry
            // values.
            if (!string.IsNullOrWhiteSpace(safetyAlert.Details.ConfigChecks))
            {
                JObject root;
                // Malformed JSON is replaced by an empty object. The loop below then finds no
                // sections, and all check-based values stay empty.
                try { root = JObject.Parse(safetyAlert.Details.ConfigChecks); }
                catch { root = new JObject(); }

                TimeZoneInfo localZone;
                // An unknown or null zone id falls back to UTC instead of failing the export.
                try { localZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone); }
                catch { localZone = TimeZoneInfo.Utc; }

                // A missing or non-array Sections value gives an empty array, so the loop is
                // skipped.
                var sectionsArray = root["Sections"] as JArray ?? new JArray();

                foreach (JToken sectionToken in sectionsArray)
                {
                    var sectionName = sectionToken["SectionName"]?.ToString() ?? string.Empty;
                    var sectionType = sectionToken["SectionType"]?.ToString() ?? string.Empty;

                    // Attachment markup is built for every section that has files, but only the
                    // six section names matched below keep theirs.
                    var attachmentBuilder = new StringBuilder();
                    var sectionFiles = sectionToken["SectionFiles"] as JArray;
                    if (sectionFiles != null && sectionFiles.Count > 0)
                    {
                        // The fragment opens with a td and closes a row. It therefore assumes the
                        // template places the placeholder inside an existing table row, directly
                        // after that row's first cells.
                        attachmentBuilder.Append("<td colspan=\"3\" class=\"bold\">Attachments</td></tr><tr><td colspan=\"3\" class=\"bold\">");
                        var fileBuilder = new StringBuilder();
                        // Images are appended inline into the first cell. Non-image files are
                        // collected separately and appended as extra rows after that cell is
                        // closed.
                        foreach (JToken file in sectionFiles)
                        {
                            var fileUrlPath = file["Value"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(fileUrlPath))
                            {
                                // The media server URL and the file path are concatenated
                                // directly, with backslashes turned into forward slashes. The
                                // result is encoded for use in a single-quoted attribute.
                                string absFileUrl = HtmlEncode((mediaServerUrl + fileUrlPath).Replace("\\", "/"));
                                // Only the exact, case-sensitive FileType "Image" is drawn as an
                                // image. Any other type becomes an "Attached File" link.
                                if (file["FileType"]?.ToString() == "Image")
                                {
                                    attachmentBuilder.Append($"<img src='{absFileUrl}' alt='Image' style='width:300px; height:auto;'>");
                                }
                                else
                                {
                                    fileBuilder.Append($"<tr><td colspan=\"3\" class=\"bold\"><a href='{absFileUrl}' target='_blank'>Attached File</a><br></td></tr>");
                                }
                            }
                        }
                        attachmentBuilder.Append("</td>");
                        attachmentBuilder.Append(fileBuilder);

                        // Section names must match exactly, including case and spacing. If two
                        // sections share a name, the later one's attachments replace the earlier
                        // one's.
                        if (sectionName == "Action Required as a Result of Workers fighting on duty hours") attachmentsActionRequired = attachmentBuilder.ToString();
                        if (sectionName == "Description of the problem which requires rectification") attachmentsProblemDescription = attachmentBuilder.ToString();
                        if (sectionName == "Action Required to rectify the problem (and prevent recurrence)") attachmentsActionRequiredToRectify = attachmentBuilder.ToString();
                        if (sectionName == "Corrective Action Taken") attachmentsCorrectiveActionTaken = attachmentBuilder.ToString();
                        if (sectionName == "Preventive Action Taken") attachmentsPreventiveActionTaken = attachmentBuilder.ToString();
                        if (sectionName == "Follow-up review/report") attachmentsFollowUpReview = attachmentBuilder.ToString();
                    }

                    // This test is case-sensitive, so a SectionType of "Table" is handled as a
                    // checks section.
                    if (sectionType == "table")
                    {
                        // The null-conditional chain tolerates a missing TableConfig. The Type
                        // test skips Rows values that are not arrays.
                        var tableRows = sectionToken["TableConfig"]?["Rows"];
                        if (tableRows != null && tableRows.Type == JTokenType.Array)
                        {
                            // The row number advances for every row, even when a column is
                            // missing. The four column lists therefore keep the same numbering.
                            // For example, if row 2 has no check_4, the date list reads "1. …
                            // <BR>3. …".
                            int rowNum = 1;
                            if (sectionName == "Action Required to rectify the problem (and prevent recurrence)")
                            {
                                foreach (var row in tableRows)
                                {
                                    // Each piece is encoded on its own and joined with literal
                                    // <BR> markup. BuildLegacyList only trims these table strings,
                                    // so the markup survives as HTML.
                                    if (row["check_1"] != null) actionRequiredToRectify += $"{rowNum}. {HtmlEncode(row["check_1"].ToString())} <BR>";
                                    if (row["check_2"] != null)
                                    {
                                        string rawValue = row["check_2"].ToString();
                                        string resolvedName = rawValue;
                                        if (userIdNameMap != null && int.TryParse(rawValue, out int uId))
                                        {
                                            // On a miss, TryGetValue sets resolvedName to null,
                                            // and the ?? on the next use falls back to the raw
                                            // value. A non-numeric value never reaches the lookup.
                                            userIdNameMap.TryGetValue(uId, out resolvedName);
                                        }
                                        actionRequiredToRectifyAssignedTo += $"{rowNum}. {HtmlEncode(resolvedName ?? rawValue)} <BR>";
                                    }
                                    if (row["check_3"] != null) actionRequiredToRectifyAssignedPosition += $"{rowNum}. {HtmlEncode(row["check_3"].ToString())} <BR>";
                                    // A date that DateTime.TryParse (current culture) cannot read
                                    // is skipped, but rowNum still advances.
                                    if (row["check_4"] != null && DateTime.TryParse(row["check_4"].ToString(), out var compDate))
                                    {
                                        // The source zone follows the parsed value's Kind: a value
                                        // parsed without an offset is Unspecified and is treated
                                        // as server-local time, and a value with an offset or "Z"
                                        // is adjusted to local time first. The value is then
                                        // converted into the report zone.
                                        var localDate = TimeZoneInfo.ConvertTime(compDate, localZone);
                                        actionRequiredToRectifyCompletionDate += $"{rowNum}. {localDate.ToString("dd-MM-yyyy")} <BR>";
                                    }
                                    rowNum++;
                                }
                            }
                            else if (sectionName == "Preventive Action Taken")
                            {
                                foreach (var row in tableRows)
                                {
                                    // Preventive action texts are joined with spaces, without row
                                    // numbers or <BR>. Only the assignee and position lists are
                                    // numbered.
                                    if (row["check_1"] != null) preventiveActionTaken += $"{HtmlEncode(row["check_1"].ToString())} ";
                                    if (row["check_2"] != null)
                                    {
                                        string rawValue = row["check_2"].ToString();
                                        string resolvedName = rawValue;
                                        if (userIdNameMap != null && int.TryParse(rawValue, out int uId))
                                        {
                                            userIdNameMap.TryGetValue(uId, out resolvedName);
                                        }
                                        preventiveActionTakenAssignedTo += $"{rowNum}. {HtmlEncode(resolvedName ?? rawValue)} <BR>";
                                    }
                                    if (row["check_3"] != null) preventiveActionTakenAssignedPosition += $"{rowNum}. {HtmlEncode(row["check_3"].ToString())} <BR>";
                                    if (row["check_4"] != null && DateTime.TryParse(row["check_4"].ToString(), out var compDate))
                                    {
                                        var localDate = TimeZoneInfo.ConvertTime(compDate, localZone);
                                        // Preventive completion dates are listed without a row
                                        // number, unlike the corrective-action dates above.
                                        preventiveActionTakenCompletionDate += localDate.ToString("dd-MM-yyyy") + " <BR>";
                                    }
                                    rowNum++;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Non-table sections are read check by check. Only the hard-coded question
                        // texts below produce values.
                        var checksArray = sectionToken["Checks"];
                        if (checksArray != null && checksArray.Type == JTokenType.Array)
                        {
                            foreach (JToken checkToken in checksArray)
                            {
                                var checkName = checkToken["Check"]?.ToString() ?? string.Empty;
                                var checkValue = checkToken["Value"]?.ToString() ?? string.Empty;
                                var checkType = checkToken["Type"]?.ToString() ?? string.Empty;
                                var checkId = checkToken["Id"]?.ToString() ?? string.Empty;

                                // A radio check's Value holds an OptionId. The text of the option
                                // whose OptionId string equals Value is used, and it is empty when
                                // no option matches.
                                if (checkType == "radio")
                                {
                                    var optionsArray = checkToken["CheckOptions"];
                                    var optionText = optionsArray?.FirstOrDefault(o => o["OptionId"]?.ToString() == checkValue)?["OptionText"]?.ToString();

                                    // Only these two exact question texts are kept. Radio answers
                                    // to any other question are ignored.
                                    if (checkName == "Has the Action taken been effective?") actionTakenEffective = optionText ?? string.Empty;
                                    if (checkName == "Should further action and/or costs be pursued against the company on which this notice is served?") furtherActionTaken = optionText ?? string.Empty;
                                }
                                else
                                {
                                    // The first exact-name match in this else-if chain decides
                                    // which value a check fills. A later check with the same name
                                    // overwrites an earlier one.
                                    if (checkName == "NCR / CAR No") ncrCarNo = checkValue;
                                    else if (checkName == "From (Sender)") ncrCarFrom = checkValue;
                                    else if (checkName == "To (Recipient)") ncrCarTo = checkValue;

                                    else if (checkName == "Action Required as a Result of: Workers fighting on duty hours") actionRequired = checkValue;
                                    else if (checkName == "Description of the problem which requires rectification") problemDescription = checkValue;
                                    else if (checkName == "Signed (Verified By )")
                                    {
                                        // A user id is turned into a name only for
                                        // module-association checks whose value parses as an int
                                        // and is present in the map. Anything else is shown as it
                                        // is.
                                        if (checkType == "module-association" && userIdNameMap != null)
                                        {
                                            if (int.TryParse(checkValue, out int uId) && userIdNameMap.TryGetValue(uId, out var uName))
                                                hasActionTakenSign = uName;
                                            else
                                                hasActionTakenSign = checkValue;
                                        }
                                        else
                                        {
                                            hasActionTakenSign = checkValue;
                                        }
                                    }
                                    else if (checkName == "Position" && checkId == "8_3") hasActionTakenPosition = checkValue;
                                    else if (checkName == "Corrective Action Taken") correctiveActionTaken = checkValue;
                                    else if (checkName == "Follow-up review/report") followUpReviewReport = checkValue;

                                    else if (checkName == "Date" && checkId == "8_4")
                                    {
                                        // A date that cannot be parsed leaves hasActionTakenDate
                                        // empty. A parsed date is converted to the report zone and
                                        // shown as dd-MM-yyyy.
                                        if (DateTime.TryParse(checkValue, out var dt))
                                            hasActionTakenDate = TimeZoneInfo.ConvertTime(dt, localZone).ToString("dd-MM-yyyy");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The 29 arguments are positional strings, so their order must match BuildLegacyList's
            // parameters exactly. A swap would silently put a value under the wrong placeholder.
            return BuildLegacyList(
                projectSite, ncrCarNo, ncrCarTo, ncrCarFrom, ncrCarDueDate,
                actionRequired, problemDescription, actionRequiredToRectify,
                actionRequiredToRectifyAssignedTo, actionRequiredToRectifyAssignedPosition,
                actionRequiredToRectifyCompletionDate, preventiveActionTaken,
                preventiveActionTakenAssignedTo, preventiveActionTakenAssignedPosition,
                preventiveActionTakenCompletionDate, actionTakenEffective,
                furtherActionTaken, hasActionTakenSign, hasActionTakenPosition,
                hasActionTakenDate, correctiveActionTaken, followUpReviewReport,
                organisationBanner,
                attachmentsActionRequired, attachmentsProblemDescription,
                attachmentsActionRequiredToRectify, attachmentsCorrectiveActionTaken,
                attachmentsPreventiveActionTaken, attachmentsFollowUpReview);
        }

        /// <summary>
        /// Maps each collected value to its template placeholder name. Each kind of value is
        /// treated differently for HTML: table lists are already encoded and are only trimmed;
        /// scalar answers are encoded here; the banner and attachment fragments go in as ready
        /// markup.
        /// </summary>
        private static List<ContentMetaData> BuildLegacyList(
            string project, string ncrNumber, string to, string from, string dueDate,
            string actionRequired, string problemDescription,
            string actionRequiredToRectify, string actionRequiredToRectifyAssignedTo,
            string actionRequiredToRectifyAssignedPosition, string actionRequiredToRectifyCompletionDate,
            string preventiveActionTaken, string preventiveActionTakenAssignedTo,
            string preventiveActionTakenAssignedPosition, string preventiveActionTakenCompletionDate,
            string actionTakenEffective, string furtherActionTaken,
            string hasActionTakenSign, string hasActionTakenPosition, string hasActionTakenDate,
            string correctiveActionTaken, string followUpReviewReport,
            string organisationBanner,
            string attachmentsActionRequired, string attachmentsProblemDescription,
            string attachmentsActionRequiredToRectify, string attachmentsCorrectiveActionTaken,
            string attachmentsPreventiveActionTaken, string attachmentsFollowUpReview)
        {
            // Trim removes the trailing " <BR>" spacing and the trailing spaces of the preventive
            // text. It does not remove the last <BR> tag.
            return new List<ContentMetaData>() {
                new ContentMetaData() { Placeholder = "actionRequiredToRectify", Content = actionRequiredToRectify.Trim() },
                new ContentMetaData() { Placeholder = "actionRequiredToRectifyAssignedTo", Content = actionRequiredToRectifyAssignedTo.Trim() },
                new ContentMetaData() { Placeholder = "actionRequiredToRectifyAssignedPosition", Content = actionRequiredToRectifyAssignedPosition.Trim() },
                new ContentMetaData() { Placeholder = "actionRequiredToRectifyCompletionDate", Content = actionRequiredToRectifyCompletionDate.Trim() },
                new ContentMetaData() { Placeholder = "preventiveActionTaken", Content = preventiveActionTaken.Trim() },
                new ContentMetaData() { Placeholder = "preventiveActionTakenAssignedTo", Content = preventiveActionTakenAssignedTo.Trim() },
                new ContentMetaData() { Placeholder = "preventiveActionTakenAssignedPosition", Content = preventiveActionTakenAssignedPosition.Trim() },
                new ContentMetaData() { Placeholder = "preventiveActionTakenCompletionDate", Content = preventiveActionTakenCompletionDate.Trim() },
                new ContentMetaData() { Placeholder = "ncrNumber", Content = HtmlEncode(ncrNumber) },
                new ContentMetaData() { Placeholder = "from", Content = HtmlEncode(from) },
                new ContentMetaData() { Placeholder = "to", Content = HtmlEncode(to) },
                new ContentMetaData() { Placeholder = "actionRequired", Content = HtmlEncode(actionRequired) },
                new ContentMetaData() { Placeholder = "problemDescription", Content = HtmlEncode(problemDescription) },
                new ContentMetaData() { Placeholder = "project", Content = HtmlEncode(project) },
                new ContentMetaData() { Placeholder = "actionTakenEffective", Content = HtmlEncode(actionTakenEffective) },
                new ContentMetaData() { Placeholder = "furtherActionTaken", Content = HtmlEncode(furtherActionTaken) },

                new ContentMetaData() { Placeholder = "OrganisationBanner", Content = organisationBanner },

                new ContentMetaData() { Placeholder = "hasActionTakenSign", Content = HtmlEncode(hasActionTakenSign) },
                new ContentMetaData() { Placeholder = "hasActionTakenPosition", Content = HtmlEncode(hasActionTakenPosition) },
                new ContentMetaData() { Placeholder = "hasActionTakenDate", Content = HtmlEncode(hasActionTakenDate) },
                new ContentMetaData() { Placeholder = "correctiveActionTaken", Content = HtmlEncode(correctiveActionTaken) },
                new ContentMetaData() { Placeholder = "dueDate", Content = HtmlEncode(dueDate) },
                new ContentMetaData() { Placeholder = "followUpReviewReport", Content = HtmlEncode(followUpReviewReport) },

                new ContentMetaData() { Placeholder = "attachmentsActionRequired", Content = attachmentsActionRequired },
                new ContentMetaData() { Placeholder = "attachmentsProblemDescription", Content = attachmentsProblemDescription },
                new ContentMetaData() { Placeholder = "attachmentsActionRequiredToRectify", Content = attachmentsActionRequiredToRectify },
                new ContentMetaData() { Placeholder = "attachmentsCorrectiveActionTaken", Content = attachmentsCorrectiveActionTaken },
                new ContentMetaData() { Placeholder = "attachmentsPreventiveActionTaken", Content = attachmentsPreventiveActionTaken },
                new ContentMetaData() { Placeholder = "attachmentsFollowUpReview", Content = attachmentsFollowUpReview }
            };
        }

        // ------------------------------------------------------------------
        //  SKELETON ENGINE 
        // ------------------------------------------------------------------

        private static string ResolveTemplatePath(string baseDir, string templatesRoot, string globalPath,
                                                   string orgId, string module, string typeFolder, string fileName)
        {
            // Candidates run from most to least specific. For example, org 12, module SafetyAlert
            // and type folder T give root/12/SafetyAlert/T/file, then root/12/SafetyAlert/file,
            // then root/12/file, and finally the global templates folder's file.
            var candidates = new[]
            {
                Path.Combine(baseDir, templatesRoot, orgId, module, typeFolder, fileName),
                Path.Combine(baseDir, templatesRoot, orgId, module, fileName),
                Path.Combine(baseDir, templatesRoot, orgId, fileName),
                Path.Combine(baseDir, globalPath, fileName)
            };

            // Returns the first candidate that exists. When none exists, the global path is
            // returned without a check, so the caller's read fails on it.
            return candidates.FirstOrDefault(File.Exists) ?? candidates[candidates.Length - 1];
        }

        // ========================================================================
        //  BUILD SECTION MAP  
        // ========================================================================
        private static SectionMap BuildSectionMap(string configChecksJson, string transitionHistoryJson = null)
        {
            // Always returns a map, possibly empty, so HydrateSkeleton can run every pass. Lookups
            // then miss, and elements keep their template text.
            var sm = new SectionMap();

            if (string.IsNullOrWhiteSpace(configChecksJson))
                return sm;

            JObject root;
            try { root = JObject.Parse(configChecksJson); }
            catch (Exception ex)
            {
                // A parse failure is written to the console and gives an empty map, instead of
                // failing the export.
                Console.WriteLine("[SafetyAlertPDF] ChecksJson parse error: " + ex.Message);
                return sm;
            }

            // A missing or non-array Sections value gives an empty map; the transition history is
            // then not read either.
            var sections = root["Sections"] as JArray;
            if (sections == null) return sm;

            foreach (JToken sec in sections)
            {
                // A missing SectionId counts as 0, and id 0 is skipped. Template ids such as
                // Section_0 therefore can never be filled.
                int sectionId = sec["SectionId"] != null ? sec["SectionId"].Value<int>() : 0;
                if (sectionId == 0) continue;

                // SectionType is lower-cased so that later comparisons such as "file" ignore case.
                // Raw keeps the whole section token for SectionFiles lookups.
                var entry = new SectionEntry
                {
                    SectionId = sectionId,
                    SectionName = sec["SectionName"] != null ? sec["SectionName"].ToString() : string.Empty,
                    SectionType = sec["SectionType"] != null ? sec["SectionType"].ToString().ToLowerInvariant() : string.Empty,
                    Rank = sec["Rank"] != null ? sec["Rank"].Value<int>() : 0,
                    IsSectionTable = sec["IsSectionTable"] != null && sec["IsSectionTable"].Value<bool>(),
                    Raw = sec
                };

                // Parse TableConfig Rows
                JToken tableConfig = sec["TableConfig"];
                if (tableConfig != null)
                {
                    // TableConfigRaw is kept whenever TableConfig exists, even without Rows,
                    // because option lists and column definitions are read from it later.
                    entry.TableConfigRaw = tableConfig;
                    JArray rows = tableConfig["Rows"] as JArray;
                    if (rows != null)
                    {
                        // Rows is snapshotted into a list. When TableConfig or Rows is missing or
                        // not an array, TableRows keeps its empty default.
                        entry.TableRows = rows.ToList();
                    }
                }

                // Parse Checks
                JArray checks = sec["Checks"] as JArray ?? new JArray();
                // Checks without an Id are left out of both dictionaries, but they stay in
                // ChecksOrdered.
                foreach (JToken chk in checks)
                {
                    string checkId = chk["Id"] != null ? chk["Id"].ToString() : null;
                    if (!string.IsNullOrWhiteSpace(checkId))
                    {
                        // Both dictionaries ignore case. A duplicate Id replaces the earlier
                        // check; in AllChecks this applies across sections, so the later section
                        // wins.
                        entry.Checks[checkId] = chk;
                        sm.AllChecks[checkId] = chk;
                    }
                }

                // Parse Ordered flat checks
                entry.ChecksOrdered = checks.ToList();

                // A repeated SectionId replaces the earlier entry in full.
                sm.Sections[sectionId] = entry;
            }
            
            // The history must be a top-level JSON array. Anything else is swallowed, and the map
            // keeps its empty history, so signoffs and history rows render as empty.
            if (!string.IsNullOrWhiteSpace(transitionHistoryJson))
            {
                try
                {
                    JArray history = JArray.Parse(transitionHistoryJson);
                    sm.TransitionHistory = history.ToList();
                }
                catch { }
            }

            return sm;
        }

        // ========================================================================
        //  HYDRATE SKELETON HTML  
        // ========================================================================

        private static string HydrateSkeleton(string html, SectionMap sm, SafetyAlertExportDBO sa, string timeZone)
        {
                // Assigned before any pass, because the table cells, the generic renderers and
                // InjectTableRows read sm.UserIdNameMap to turn user ids into names. A null map
                // becomes an empty one.
                sm.UserIdNameMap = sa.Details.UserIdNameMap ?? new Dictionary<int, string>();

            // 2.1 Section headers
            html = Regex.Replace(
                html,
                @"(<(?:div|th)(?=[^>]*\bph\b)[^>]*\bid=""Section_(\d+)""[^>]*>)([\s\S]*?)(</(?:div|th)>)",
                m =>
                {
                    // The regex allows only digits in group 2, so int.Parse succeeds unless the
                    // number overflows an int.
                    int sectionId = int.Parse(m.Groups[2].Value);
                    SectionEntry sec;
                    // An unknown section leaves the whole element as the template wrote it,
                    // markers included.
                    if (!sm.Sections.TryGetValue(sectionId, out sec))
                        return m.Value;

                    // The opening tag goes through StripPhClass and then StripDataPh before the
                    // content is replaced.
                    string openTag = StripDataPh(StripPhClass(m.Groups[1].Value));
                    // The lookahead \bph\b is satisfied by a ph class or by a data-ph attribute,
                    // since the hyphen forms a word boundary. The content up to the first </div>
                    // or </th> is replaced by the encoded section name.
                    string value = HtmlEncode(sec.SectionName);
                    return openTag + value + m.Groups[4].Value;
                },
                RegexOptions.Singleline);

            // 2.2 STATIC LABELS
            html = Regex.Replace(
                html,
                @"(<(?:span|div|td)(?=[^>]*\bph\b)[^>]*\bid=""Check_(\d+)_(\w+)_label""[^>]*>)([\s\S]*?)(</(?:span|div|td)\s*>)",
                m =>
                {
                    // The greedy \w+ backtracks to leave "_label" for the literal that follows it.
                    // For example, id Check_4_2_label gives the key "4_2", looked up without
                    // regard to case.
                    var chkKey = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    JToken chk;
                    if (!sm.AllChecks.TryGetValue(chkKey, out chk))
                        return m.Value;

                    string openTag = StripDataPh(StripPhClass(m.Groups[1].Value));
                    // A label element shows the check's question text (its "Check" property), not
                    // its answer. A missing property encodes to an empty string.
                    string value = HtmlEncode(chk["Check"] != null ? chk["Check"].ToString() : null);
                    return openTag + value + m.Groups[5].Value;
                },
                RegexOptions.Singleline);

            // 2.3 CHECKBOXES 
            html = Regex.Replace(
                html,
                @"(<input(?=[^>]*\btype=""checkbox"")[^>]*\bid=""Check_(\d+)_(\w+)"")((?:[^>]*)?)(\s*/?>)",
                m =>
                {
                    // Here the id ends at the closing quote, so \w+ takes the whole remainder. For
                    // example, Check_4_2a gives the key "4_2a". This pass uses no RegexOptions, so
                    // it is case-sensitive.
                    var chkKey = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    JToken chk;
                    if (!sm.AllChecks.TryGetValue(chkKey, out chk))
                        return m.Value;

                    var valToken = chk["Value"];
                    // Only a JSON true or the integer 1 counts as checked. The strings "true" and
                    // "1", and the number 1.0, leave the box unchecked.
                    bool isChecked = valToken != null &&
                        valToken.Type != JTokenType.Null &&
                        (valToken.Type == JTokenType.Boolean && valToken.Value<bool>() ||
                         valToken.Type == JTokenType.Integer && valToken.Value<int>() == 1);

                    // Any checked attribute in the text after the id is removed first. Then a
                    // trailing "/" is trimmed, so the tag can be rebuilt with exactly one state
                    // and one self-closing " />".
                    var cleanAttrs = Regex.Replace(m.Groups[4].Value, @"\s*checked(?:=""checked"")?", string.Empty);
                    cleanAttrs = cleanAttrs.TrimEnd().TrimEnd('/').TrimEnd();
                    if (isChecked)
                        cleanAttrs += " checked=\"checked\"";
                    // Every matched checkbox is rewritten as self-closing, whatever form the
                    // template used.
                    return m.Groups[1].Value + cleanAttrs + " />";
                });

            // 2.3b LABELS 
            html = Regex.Replace(
                html,
                @"(<label(?=[^>]*\bph\b)[^>]*\bfor=""Check_(\d+)_(\w+)""[^>]*>)([\s\S]*?)(</label\s*>)",
                m =>
                {
                    var chkKey = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    JToken chk;
                    if (!sm.AllChecks.TryGetValue(chkKey, out chk))
                        return m.Value;

                    // The same label text as in the static-label pass, matched here through the
                    // label's for attribute instead of its id.
                    string openTag = StripDataPh(StripPhClass(m.Groups[1].Value));
                    string value = HtmlEncode(chk["Check"] != null ? chk["Check"].ToString() : null);
                    return openTag + value + m.Groups[5].Value;
                },
                RegexOptions.Singleline);

            // 2.4 DESCRIBE FIELDS 
            html = Regex.Replace(
                html,
                @"(<(?:div|span)(?=[^>]*\bdesc-val\b)(?=[^>]*\bid=""Check_(\d+)_(\w+)"")[^>]*>)([\s\S]*?)(</(?:div|span)>)",
                m =>
                {
                    // Targets div or span elements whose tag contains the word desc-val, with a
                    // Check_ id. The element's content is replaced by the check's resolved display
                    // value, encoded.
                    var chkKey = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    JToken chk;
                    if (!sm.AllChecks.TryGetValue(chkKey, out chk))
                        return m.Value;

                    string openTag = StripDataPh(StripPhClass(m.Groups[1].Value));
                    string value = HtmlEncode(ResolveDisplayValue(chk));
                    return openTag + value + m.Groups[5].Value;
                },
                RegexOptions.Singleline);

            // 2.5 TABLE CELLS 
            html = Regex.Replace(
                html,
                @"(<td(?=[^>]*\bval-cell\b)(?=[^>]*\bid=""Check_(\d+)_(\w+)"")[^>]*>)([\s\S]*?)(</td>)",
                m =>
                {
                    var chkKey = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    JToken chk;
                    if (!sm.AllChecks.TryGetValue(chkKey, out chk))
                        return m.Value;

                    string openTag = StripDataPh(StripPhClass(m.Groups[1].Value));
                    // Starts from DisplayValue, or else from the raw Value, as ResolveDisplayValue
                    // defines.
                    string resolvedVal = ResolveDisplayValue(chk);
                    var typeToken = chk["Type"];
                    string chkType = typeToken != null ? typeToken.ToString() : string.Empty;

                    // For user checks, a numeric value found in the map becomes the user's name.
                    // For example, "17" becomes the name stored under 17; an unknown id stays
                    // "17".
                    if (string.Equals(chkType, "module-association", StringComparison.OrdinalIgnoreCase) && sm.UserIdNameMap != null)
                    {
                        if (int.TryParse(resolvedVal, out int userId))
                        {
                            if (sm.UserIdNameMap.TryGetValue(userId, out string userName))
                            {
                                resolvedVal = userName;
                            }
                        }
                    }

                    // An empty cell shows an em dash rather than DefaultNaValue.
                    string value = HtmlEncode(string.IsNullOrWhiteSpace(resolvedVal) ? "—" : resolvedVal);
                    return openTag + value + m.Groups[5].Value;
                },
                RegexOptions.Singleline);

            // 2.6 RADIO GROUP 
            html = Regex.Replace(
                html,
                @"(<div(?=[^>]*\bradio-group\b)(?=[^>]*\bid=""Check_(\d+)_(\w+)"")[^>]*>)([\s\S]*?)(</div>)",
                m =>
                {
                    var chkKey = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    JToken chk;
                    if (!sm.AllChecks.TryGetValue(chkKey, out chk))
                        return m.Value;

                    string selectedValue = chk["Value"] != null ? chk["Value"].ToString() : null;
                    // With no selection, or a value that renders as the text "null", the group is
                    // left exactly as the template wrote it, including any checked attributes
                    // already there.
                    if (string.IsNullOrWhiteSpace(selectedValue) || selectedValue == "null")
                        return m.Value;

                    // Only radio inputs inside the group's content are rewritten. The content ends
                    // at the first </div>, so the radios must come before any nested div closes.
                    string groupHtml = Regex.Replace(
                        m.Groups[4].Value,
                        @"(<input(?=[^>]*\btype=""radio"")[^>]*\bvalue=""([^""]*)"")((?:[^>]*)?)(\s*/?>)",
                        rm =>
                        {
                            string radioValue = rm.Groups[2].Value;
                            var cleanAttrs = Regex.Replace(rm.Groups[3].Value, @"\s*checked(?:=""checked"")?", string.Empty);
                            cleanAttrs = cleanAttrs.TrimEnd().TrimEnd('/').TrimEnd();
                            // The comparison is an exact, case-sensitive string comparison between
                            // the input's value attribute and the check's Value text. Every other
                            // radio loses any checked attribute.
                            if (radioValue == selectedValue)
                                cleanAttrs += " checked=\"checked\"";
                            return rm.Groups[1].Value + cleanAttrs + " />";
                        });

                    return m.Groups[1].Value + groupHtml + m.Groups[5].Value;
                },
                RegexOptions.Singleline);

            // 2.6b FILE INPUTS 
            html = Regex.Replace(
                html,
                @"(<div(?=[^>]*\bf-val\b)(?=[^>]*\bid=""Check_(\d+)_(\w+)"")[^>]*>)([\s\S]*?)(</div>)",
                m =>
                {
                    var chkKey = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    JToken chk;
                    if (!sm.AllChecks.TryGetValue(chkKey, out chk))
                        return m.Value;
                    // Writes the file check's display value as encoded text; the opening tag is
                    // kept as the template wrote it.
                    return m.Groups[1].Value + HtmlEncode(ResolveDisplayValue(chk)) + m.Groups[5].Value;
                },
                RegexOptions.Singleline);

            // 2.7 Header / Footer
            html = SetElementText(html, "hdr-date", FormatNullableDate(sa.Details.DateObservedIdentified, timeZone, "________"));
            // Each header field is written by exact element id. A missing value falls back to
            // DefaultNaValue; a missing element leaves the html unchanged.
            html = SetElementText(html, "Check_uc_no", sa.Details.ReportNo ?? DefaultNaValue);
            html = SetElementText(html, "Check_date_identified", FormatNullableDate(sa.Details.DateObservedIdentified, timeZone, DefaultNaValue));
            html = SetElementText(html, "Check_time", FormatNullableTime(sa.Details.DateObservedIdentified, timeZone, DefaultNaValue));
            html = SetElementText(html, "Check_project_site", sa.Details.ProjectSite ?? DefaultNaValue);
            html = SetElementText(html, "Check_reported_by", sa.Details.RaisedByName ?? DefaultNaValue);
            html = SetElementText(html, "Check_sa_status", sa.Details.StatusName ?? DefaultNaValue);
            html = SetElementText(html, "Check_sa_due_date", FormatNullableDate(sa.Details.DueDate, timeZone, DefaultNaValue));
            html = SetElementText(html, "Check_sa_category", sa.Details.SafetyAlertType ?? DefaultNaValue);
            html = SetElementText(html, "Check_sa_category_summary", sa.Details.SafetyAlertType ?? DefaultNaValue);
            html = SetElementText(html, "Check_sa_assigned_to", sa.Details.AssignedToName ?? DefaultNaValue);
            // CreatedOn and ModifiedOn are plain DateTime values, so default(DateTime) stands for
            // "unset" and shows DefaultNaValue. Otherwise the value goes through
            // TimeConverter.LocalTime and is formatted with the DATE_FORMAT setting.
            html = SetElementText(html, "Check_sa_created", sa.Details.CreatedOn != default(DateTime) ? TimeConverter.LocalTime(sa.Details.CreatedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) : DefaultNaValue);
            html = SetElementText(html, "Check_sa_modified", sa.Details.ModifiedOn != default(DateTime) ? TimeConverter.LocalTime(sa.Details.ModifiedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) : DefaultNaValue);
            html = SetElementText(html, "Check_sa_organisation", sa.Details.OrganisationName ?? DefaultNaValue);
            // Resolved-on is formatted by DateConversionHelper, so its format can differ from the
            // DATE_FORMAT used by the other date fields.
            html = SetElementText(html, "Check_sa_resolved_on", FormatNullableDateTime(sa.Details.ResolvedOn, timeZone, DefaultNaValue));
            html = SetElementText(html, "Check_sa_mobile", sa.Details.ReportedByMobileNumber ?? DefaultNaValue);

            // A trailing slash is trimmed so the route joins with exactly one slash. For example,
            // base "B/" and AlertId 42 give "B/#/safety-alerts-v2/edit-safety-alert-v2/42".
            string telmevoBaseLink = (ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"] ?? string.Empty).TrimEnd('/');
            string portalLink = $"{telmevoBaseLink}/#/safety-alerts-v2/edit-safety-alert-v2/{sa.Details.AlertId}";
            string supportEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"] ?? string.Empty;
            // isHtml is set because the value is an anchor. The link and the email are encoded
            // inside the markup, since SetElementText will not encode it again.
            html = SetElementText(html, "footer_portal_link", $"<a href='{HtmlEncode(portalLink)}' style='text-decoration:none;color:inherit;'>{HtmlEncode(portalLink)}</a>", isHtml: true);
            html = SetElementText(html, "footer_support_email", $"<a href='mailto:{HtmlEncode(supportEmail)}' style='text-decoration:none;color:inherit;'>{HtmlEncode(supportEmail)}</a>", isHtml: true);

            // 2.8 Signoffs from history
            html = InjectSignoffFromHistory(html, sm, timeZone);

            // 2.9 GENERIC TOKEN RENDERERS
            html = InjectGenericSafetyAlertSections(html, sm, timeZone, sa);

            // 2.10 TABLE ROWS 
            html = GenerateDynamicTableRows(html, sm);
            // Must run after GenerateDynamicTableRows, which turns the row markers into the
            // data-ph cells that InjectTableRows fills.
            html = InjectTableRows(html, sm);

            // 2.11 Attachments
            html = InjectSectionAttachments(html, sm);

            // 2.12 Attachment images
            html = InjectSectionFileImages(html, sm);

            // The passes run in a fixed order, and each one only sees what the earlier passes
            // left. Reordering them can leave generated placeholders unfilled.
            return html;
        }

        /// <summary>
        /// Fills the three {{…}} tokens of generic templates. When none is present, the html is
        /// returned before any rendering work is done.
        /// </summary>
        private static string InjectGenericSafetyAlertSections(string html, SectionMap sm, string timeZone, SafetyAlertExportDBO safetyAlert)
        {
            if (!html.Contains("{{GenericSafetyAlertSections}}") &&
                !html.Contains("{{GenericSafetyAlertHistoryRows}}") &&
                !html.Contains("{{GenericSafetyAlertAttachmentsSection}}"))
            {
                return html;
            }

            // Once any token is present, all three are rendered, even though only the tokens
            // present are replaced.
            html = html.Replace("{{GenericSafetyAlertSections}}", RenderGenericSafetyAlertSections(sm));
            html = html.Replace("{{GenericSafetyAlertHistoryRows}}", RenderGenericSafetyAlertHistoryRows(sm, timeZone));
            html = html.Replace("{{GenericSafetyAlertAttachmentsSection}}", RenderGenericSafetyAlertAttachmentsSection(sm, safetyAlert));
            return html;
        }

        /// <summary>
        /// Renders rows for a four-column table, one block per section. Sections are ordered by
        /// Rank and then SectionId, so sections without a Rank (0) come first.
        /// </summary>
        private static string RenderGenericSafetyAlertSections(SectionMap sm)
        {
            if (sm == null || sm.Sections == null || sm.Sections.Count == 0)
            {
                // A map without sections produces a single placeholder row, so the table is never
                // left empty.
                return "<tr><td colspan=\"4\" class=\"empty\">No checks configured</td></tr>";
            }

            var html = new StringBuilder();
            foreach (var section in sm.Sections.Values.OrderBy(s => s.Rank).ThenBy(s => s.SectionId))
            {
                // A section with a blank name is headed "Section " plus its id. For example, id 5
                // gives "Section 5".
                html.Append("<tr class=\"section-row\"><td colspan=\"4\">")
                    .Append(HtmlEncode(string.IsNullOrWhiteSpace(section.SectionName) ? "Section " + section.SectionId : section.SectionName))
                    .Append("</td></tr>");

                bool hasRows = false;
                // A section is drawn as a nested table when it is flagged as a table, even with
                // zero rows (then shown as "No records"), or whenever it has rows.
                if (section.IsSectionTable || (section.TableRows != null && section.TableRows.Count > 0))
                {
                    html.Append("<tr><td colspan=\"4\" class=\"nested-cell\">")
                        .Append(RenderGenericTableSection(section, sm))
                        .Append("</td></tr>");
                    hasRows = true;
                }

                foreach (var check in section.ChecksOrdered)
                {
                    var checkType = check["Type"] != null ? check["Type"].ToString() : string.Empty;
                    // File checks produce no label row; their files appear only through the
                    // attachments row and the attachments section.
                    if (string.Equals(checkType, "file", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var checkLabel = check["Check"] != null ? check["Check"].ToString() : string.Empty;
                    // Resolves the check by its type: user names, option texts, or Yes/No for
                    // checkboxes.
                    var checkValue = ResolveGenericCheckValue(check, section, sm);
                    html.Append("<tr>")
                        .Append("<th colspan=\"2\" class=\"check-label\">")
                        .Append(HtmlEncode(checkLabel))
                        .Append("</th>")
                        .Append("<td colspan=\"2\">")
                        .Append(HtmlEncode(string.IsNullOrWhiteSpace(checkValue) ? DefaultNaValue : checkValue))
                        .Append("</td>")
                        .Append("</tr>");
                    hasRows = true;
                }

                // The section's SectionFiles array from the raw JSON becomes an "Attachments" row
                // when it yields any markup.
                var attachmentHtml = RenderSectionAttachments(section.Raw?["SectionFiles"] as JArray, ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(attachmentHtml))
                {
                    html.Append("<tr><th colspan=\"2\" class=\"check-label\">Attachments</th><td colspan=\"2\">")
                        .Append(attachmentHtml)
                        .Append("</td></tr>");
                    hasRows = true;
                }

                // A section that produced nothing at all still gets an explicit "No checks
                // captured" row.
                if (!hasRows)
                {
                    html.Append("<tr><td colspan=\"4\" class=\"empty\">No checks captured</td></tr>");
                }
            }

            return html.ToString();
        }

        /// <summary>
        /// Collects image files only, first from each section's SectionFiles (in section order) and
        /// then from the record's Attachments list, into one grid. Non-image files do not appear
        /// here.
        /// </summary>
        private static string RenderGenericSafetyAlertAttachmentsSection(SectionMap sm, SafetyAlertExportDBO safetyAlert)
        {
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            var images = new List<Tuple<string, string>>();
            // Paths are de-duplicated without regard to case, after backslashes are normalised.
            // For example, "a\b.png" and "A/B.png" count as one image.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (sm != null && sm.Sections != null)
            {
                foreach (var section in sm.Sections.Values.OrderBy(s => s.Rank).ThenBy(s => s.SectionId))
                {
                    var sectionFiles = section.Raw?["SectionFiles"] as JArray;
                    if (sectionFiles == null)
                    {
                        continue;
                    }

                    foreach (var file in sectionFiles)
                    {
                        var path = file["Value"] != null ? file["Value"].ToString() : null;
                        var fileType = file["FileType"] != null ? file["FileType"].ToString() : null;
                        AddGenericAttachmentImage(images, seenPaths, path, fileType, mediaServerUrl);
                    }
                }
            }

            if (safetyAlert != null &&
                safetyAlert.Details != null &&
                safetyAlert.Details.Attachments != null)
            {
                foreach (var attachment in safetyAlert.Details.Attachments)
                {
                    // For record attachments, AttachmentTypeName takes the place of FileType, so a
                    // type name of "Image" qualifies the file even without an image extension.
                    AddGenericAttachmentImage(
                        images,
                        seenPaths,
                        attachment?.Path,
                        attachment?.AttachmentTypeName,
                        mediaServerUrl);
                }
            }

            if (images.Count == 0)
            {
                // With no images, the token is replaced by an empty string, so no empty heading or
                // grid is left in the page.
                return string.Empty;
            }

            var html = new StringBuilder();
            html.Append("<h4>Attachments</h4>")
                .Append("<table><tr><td>")
                .Append("<div class=\"attachment-grid\">");

            foreach (var image in images)
            {
                // Item1 is the absolute URL and Item2 is the file name used as alt text. Both are
                // encoded because they sit in single-quoted attributes.
                html.Append("<div class=\"attachment-item\">")
                    .Append("<a href='").Append(HtmlEncode(image.Item1)).Append("' target='_blank'>")
                    .Append("<img src='").Append(HtmlEncode(image.Item1)).Append("' alt='")
                    .Append(HtmlEncode(image.Item2)).Append("' /></a>")
                    .Append("</div>");
            }

            html.Append("</div></td></tr></table>");
            return html.ToString();
        }

        /// <summary>
        /// The order matters: the image filter runs first, then normalisation, then the duplicate
        /// check on the normalised path. The URL is built only for new paths.
        /// </summary>
        private static void AddGenericAttachmentImage(List<Tuple<string, string>> images, HashSet<string> seenPaths, string path, string fileType, string mediaServerUrl)
        {
            if (string.IsNullOrWhiteSpace(path) || !IsImageAttachment(path, fileType))
            {
                return;
            }

            var normalizedPath = path.Replace("\\", "/");
            // HashSet.Add returns false for a path already seen, and that duplicate is dropped.
            if (!seenPaths.Add(normalizedPath))
            {
                return;
            }

            var absoluteUrl = BuildMediaUrl(mediaServerUrl, normalizedPath);
            // Path.GetFileName of the normalised path gives the last segment. For example,
            // "a/b/photo.jpg" gives "photo.jpg".
            images.Add(Tuple.Create(absoluteUrl, Path.GetFileName(normalizedPath)));
        }

        private static bool IsImageAttachment(string path, string fileType)
        {
            // An image is either FileType "Image" (case ignored) or a path ending in one of the
            // listed extensions. For example, "x.PNG" qualifies, but "x.png?v=2" does not.
            return string.Equals(fileType, "Image", StringComparison.OrdinalIgnoreCase) ||
                   Regex.IsMatch(path ?? string.Empty, @"\.(jpg|jpeg|png|gif|bmp|webp|heic)$", RegexOptions.IgnoreCase);
        }

        private static string BuildMediaUrl(string mediaServerUrl, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            // Absolute http or https URLs are kept as they are, apart from slash normalisation, so
            // the media server is not prefixed twice.
            if (Regex.IsMatch(path, @"^https?://", RegexOptions.IgnoreCase))
            {
                return path.Replace("\\", "/");
            }

            return (mediaServerUrl ?? string.Empty).TrimEnd('/') + "/" + path.TrimStart('/', '\\').Replace("\\", "/");
        }

        private static string RenderGenericTableSection(SectionEntry section, SectionMap sm)
        {
            // Column definitions come from TableConfig.CheckConfiguration.columnsItems; when they
            // are absent, the columns are inferred from the rows.
            var columnsArray = section.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;
            var rows = section.TableRows ?? new List<JToken>();
            if (rows.Count == 0)
            {
                return "<span class=\"empty\">No records</span>";
            }

            // A non-empty column list decides the column count, even if rows carry more check_N
            // keys. Extra row values are then not shown.
            int columnCount = columnsArray != null && columnsArray.Count > 0
                ? columnsArray.Count
                : GetGenericTableColumnCount(rows);

            var html = new StringBuilder();
            html.Append("<table class=\"nested-table\"><tr><th style=\"width:6%;\">Sr.</th>");

            for (int i = 0; i < columnCount; i++)
            {
                // The header label is the first non-null of several property spellings. When none
                // exists it is "Check N"; for example, the third column becomes "Check 3".
                var label = GetFirstTokenValue(columnsArray != null && i < columnsArray.Count ? columnsArray[i] : null, "label", "Label", "name", "Name", "title", "Title", "check", "Check");
                html.Append("<th>").Append(HtmlEncode(string.IsNullOrWhiteSpace(label) ? "Check " + (i + 1) : label)).Append("</th>");
            }

            html.Append("</tr>");

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                html.Append("<tr><td>").Append(rowIndex + 1).Append("</td>");
                for (int colIndex = 0; colIndex < columnCount; colIndex++)
                {
                    // Column i reads property check_(i+1). A missing property gives null, which
                    // shows as DefaultNaValue.
                    var value = row["check_" + (colIndex + 1)];
                    var resolved = ResolveGenericTableValue(section, value, colIndex, sm);
                    html.Append("<td>").Append(HtmlEncode(string.IsNullOrWhiteSpace(resolved) ? DefaultNaValue : resolved)).Append("</td>");
                }
                html.Append("</tr>");
            }

            html.Append("</table>");
            return html.ToString();
        }

        /// <summary>
        /// Finds the highest N among row properties named check_N, ignoring case. Rows that are not
        /// JSON objects are skipped.
        /// </summary>
        private static int GetGenericTableColumnCount(List<JToken> rows)
        {
            int maxColumn = 0;
            foreach (var row in rows)
            {
                if (row is JObject obj)
                {
                    foreach (var property in obj.Properties())
                    {
                        var match = Regex.Match(property.Name, @"^check_(\d+)$", RegexOptions.IgnoreCase);
                        int value;
                        if (match.Success && int.TryParse(match.Groups[1].Value, out value) && value > maxColumn)
                        {
                            maxColumn = value;
                        }
                    }
                }
            }

            // For example, rows with check_1 and check_3 give 3 columns, and the gap shows as N/A.
            // Rows with no check_N give 1 column instead of 0.
            return maxColumn == 0 ? 1 : maxColumn;
        }

        private static string ResolveGenericCheckValue(JToken check, SectionEntry section, SectionMap sm)
        {
            // The type comparison ignores case. Types not listed here, including text, fall
            // through to the plain display value.
            var checkType = check["Type"] != null ? check["Type"].ToString() : string.Empty;
            if (string.Equals(checkType, "module-association", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveUserDisplayValue(ResolveDisplayValue(check), sm);
            }

            if (string.Equals(checkType, "radio", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(checkType, "select", StringComparison.OrdinalIgnoreCase))
            {
                // Both radio and select store an option id, which ResolveOptionText looks up in
                // the section's options.
                return ResolveOptionText(section, check["Value"]);
            }

            if (string.Equals(checkType, "checkbox", StringComparison.OrdinalIgnoreCase))
            {
                var rawValue = check["Value"];
                // Uses the same rule as the checkbox pass: only a JSON true or the integer 1
                // counts as checked. A missing value gives "No".
                bool isChecked = rawValue != null && rawValue.Type != JTokenType.Null &&
                    ((rawValue.Type == JTokenType.Boolean && rawValue.Value<bool>()) ||
                     (rawValue.Type == JTokenType.Integer && rawValue.Value<int>() == 1));
                return isChecked ? "Yes" : "No";
            }

            return ResolveDisplayValue(check);
        }

        private static string ResolveGenericTableValue(SectionEntry section, JToken value, int columnIndex, SectionMap sm)
        {
            // The column type is read from a lower-case "type" key on the column definition.
            // Columns without a definition are treated as plain text.
            var columnsArray = section.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;
            JToken columnInfo = columnsArray != null && columnIndex < columnsArray.Count ? columnsArray[columnIndex] : null;
            var checkType = columnInfo != null && columnInfo["type"] != null ? columnInfo["type"].ToString() : string.Empty;

            if (string.Equals(checkType, "module-association", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveUserDisplayValue(value != null ? value.ToString() : string.Empty, sm);
            }

            if (string.Equals(checkType, "radio", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(checkType, "select", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveOptionText(section, value);
            }

            // A JSON null or a missing cell becomes an empty string, which the caller shows as
            // DefaultNaValue.
            var rawValue = value != null && value.Type != JTokenType.Null ? value.ToString() : string.Empty;
            DateTime dateValue;
            // Any text that DateTime.TryParse accepts under the current culture is reformatted as
            // dd-MM-yyyy, in whatever column it appears and without any time-zone conversion.
            if (DateTime.TryParse(rawValue, out dateValue))
            {
                return dateValue.ToString("dd-MM-yyyy");
            }

            return rawValue;
        }

        /// <summary>
        /// Turns a numeric user id into a name when the map has it. Otherwise, including for
        /// non-numeric text, the raw text is returned unchanged.
        /// </summary>
        private static string ResolveUserDisplayValue(string raw, SectionMap sm)
        {
            int userId;
            string userName;
            if (sm != null && sm.UserIdNameMap != null && int.TryParse(raw, out userId) && sm.UserIdNameMap.TryGetValue(userId, out userName))
            {
                return userName;
            }

            return raw;
        }

        /// <summary>
        /// Returns the first listed property that is present and not JSON null, so the order of
        /// names sets priority. A null token or no hit gives an empty string.
        /// </summary>
        private static string GetFirstTokenValue(JToken token, params string[] names)
        {
            if (token == null)
            {
                return string.Empty;
            }

            foreach (var name in names)
            {
                var value = token[name];
                if (value != null && value.Type != JTokenType.Null)
                {
                    return value.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Renders one five-column row per history entry, in stored order: date, user, state,
        /// remarks and attachments.
        /// </summary>
        private static string RenderGenericSafetyAlertHistoryRows(SectionMap sm, string timeZone)
        {
            if (sm == null || sm.TransitionHistory == null || sm.TransitionHistory.Count == 0)
            {
                return "<tr><td colspan=\"5\" class=\"empty\">No history available</td></tr>";
            }

            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            var html = new StringBuilder();
            foreach (var item in sm.TransitionHistory)
            {
                // Each field accepts both Pascal-case and camel-case keys, plus alternative names,
                // so history from differently shaped sources still renders.
                var historyAction = GetFirstTokenValue(item, "StateName", "stateName", "State", "state", "Status", "status");
                var capturedBy = GetFirstTokenValue(item, "UserName", "userName", "CreatedBy", "createdBy");
                var remarks = GetFirstTokenValue(item, "Comments", "comments", "Comment", "comment");
                var date = FormatHistoryDate(GetFirstTokenValue(item, "TransitionedAt", "transitionedAt", "CreatedOn", "createdOn"), timeZone);
                // Per-entry files use the same document/image markup as the section attachments.
                // An entry without files shows DefaultNaValue.
                var attachmentHtml = RenderSectionAttachments(item["SectionFiles"] as JArray, mediaServerUrl);

                html.Append("<tr>")
                    .Append("<td>").Append(HtmlEncode(date)).Append("</td>")
                    .Append("<td>").Append(HtmlEncode(capturedBy)).Append("</td>")
                    .Append("<td>").Append(HtmlEncode(historyAction)).Append("</td>")
                    .Append("<td>").Append(HtmlEncode(remarks)).Append("</td>")
                    .Append("<td>").Append(string.IsNullOrWhiteSpace(attachmentHtml) ? DefaultNaValue : attachmentHtml).Append("</td>")
                    .Append("</tr>");
            }

            return html.ToString();
        }

        private static string FormatHistoryDate(string rawDate, string timeZone)
        {
            DateTime parsed;
            // A date that cannot be parsed is shown as it was stored, and a missing one as an
            // empty string.
            if (!DateTime.TryParse(rawDate, out parsed))
            {
                return rawDate ?? string.Empty;
            }

            // A parsed date goes through TimeConverter.LocalTime and is formatted with the
            // DATE_FORMAT setting.
            return TimeConverter.LocalTime(parsed, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
        }

        // ------------------------------------------------------------------
        //  GenerateDynamicTableRows 
        // ------------------------------------------------------------------
        private static string GenerateDynamicTableRows(string html, SectionMap sm)
        {
            // Expands each table section's <!--{{TABLE_ROWS_N}}--> marker into rows of placeholder
            // cells. The cells carry data-ph names that InjectTableRows fills later.
            foreach (var kvp in sm.Sections)
            {
                SectionEntry sec = kvp.Value;

                // Only sections flagged IsSectionTable are expanded. Markers for other sections
                // stay in the html as comments.
                if (sec.IsSectionTable)
                {
                    int secId = sec.SectionId;
                    var rowMarker = "<!--{{TABLE_ROWS_" + secId + "}}-->";

                    if (html.Contains(rowMarker))
                    {
                        // Fetch from deserialized properties
                        List<JToken> rows = sec.TableRows;

                        // A table section whose TableConfig had no Rows array still gets a row:
                        // the single "No records" row below.
                        int rowCount = rows != null ? rows.Count : 0;
                        var generatedRows = new StringBuilder();

                        // --- EDGE CASE: TABLE EXISTS BUT HAS NO DATA ROWS ---
                        if (rowCount == 0)
                        {
                            // One numbering cell plus a cell spanning four columns keeps the
                            // five-column layout of the data rows.
                            generatedRows.Append("<tr style=\"page-break-inside:avoid\">");
                            generatedRows.Append("<td>—</td>");
                            generatedRows.Append("<td colspan=\"4\" style=\"text-align:center;color:#999;\">No records</td>");
                            generatedRows.Append("</tr>");
                        }
                        else
                        {
                            for (int i = 0; i < rowCount; i++)
                            {
                                int rowNum = i + 1;
                                // For example, section 7, row 2 gives row id Check_7_R2, with
                                // cells Check_7_R2_action, _resp, _date and _status.
                                string rowPhBase = "Check_" + secId + "_R" + rowNum;

                                generatedRows.Append("<tr id=\"" + rowPhBase + "\" style=\"page-break-inside:avoid\">");
                                generatedRows.Append("<td>" + rowNum + "</td>");

                                // The cells are left empty on purpose, so InjectTableRows finds
                                // them by data-ph and writes the encoded values.
                                generatedRows.Append("<td class=\"ph-cell\" data-ph=\"" + rowPhBase + "_action\"></td>");
                                generatedRows.Append("<td class=\"ph-cell\" data-ph=\"" + rowPhBase + "_resp\"></td>");
                                generatedRows.Append("<td class=\"ph-cell\" data-ph=\"" + rowPhBase + "_date\"></td>");
                                generatedRows.Append("<td class=\"ph-cell\" data-ph=\"" + rowPhBase + "_status\"></td>");

                                generatedRows.Append("</tr>");
                            }
                        }

                        // Replace covers every copy of the marker, so a repeated marker gets the
                        // full set of rows each time.
                        html = html.Replace(rowMarker, generatedRows.ToString());
                    }
                }
            }
            return html;
        }

        /// <summary>
        /// Fills every td whose data-ph names a section, a 1-based row and one of four cell kinds.
        /// The template's own cells are filled too, not only the ones GenerateDynamicTableRows
        /// produced.
        /// </summary>
        private static string InjectTableRows(string html, SectionMap sm)
        {
            return Regex.Replace(
                html,
                @"(<td[^>]*\bdata-ph=""Check_(\d+)_R(\d+)_(action|resp|date|status)""[^>]*>)([\s\S]*?)(</td>)",
                m =>
                {
                    int sectionId = int.Parse(m.Groups[2].Value);
                    // The row number is 1-based in the id and 0-based in TableRows. For example,
                    // R2 reads TableRows[1].
                    int rowIndex = int.Parse(m.Groups[3].Value) - 1;
                    string cellType = m.Groups[4].Value;

                    string openTag = m.Groups[1].Value;
                    string closeTag = m.Groups[6].Value;

                    SectionEntry sec;
                    // An unknown section, or a row beyond the data, gives an empty cell instead of
                    // failing.
                    if (!sm.Sections.TryGetValue(sectionId, out sec) || sec.TableRows == null || rowIndex >= sec.TableRows.Count)
                    {
                        // Removes the ph-cell class and ph attribute so no raw placeholder is left in uncaptured tables
                        return (StripPhCell(openTag) + string.Empty + closeTag);
                    }
                    JToken row = sec.TableRows[rowIndex];
                    string value = string.Empty;

                    if (cellType == "action")
                    {
                        // The action column reads check_1, and a numeric value found in the user
                        // map is shown as that user's name.
                        string rawValue = row["check_1"] != null ? row["check_1"].ToString() : string.Empty;
                        if (sm.UserIdNameMap != null && int.TryParse(rawValue, out int uId) && sm.UserIdNameMap.TryGetValue(uId, out string uName))
                        {
                            value = uName;
                        }
                        else
                        {
                            value = rawValue;
                        }
                    }
                    else if (cellType == "resp")
                    {
                        // The responsible column reads check_2, with the same user-name
                        // resolution.
                        string rawValue = row["check_2"] != null ? row["check_2"].ToString() : string.Empty;
                        if (sm.UserIdNameMap != null && int.TryParse(rawValue, out int uId) && sm.UserIdNameMap.TryGetValue(uId, out string uName))
                        {
                            value = uName;
                        }
                        else
                        {
                            value = rawValue;
                        }
                    }
                    else if (cellType == "date")
                    {
                        string dateRaw = row["check_3"] != null ? row["check_3"].ToString() : string.Empty;
                        DateTime parsedDate;
                        // The date column reads check_3 and is shown as dd-MM-yyyy without
                        // time-zone conversion. Text that cannot be parsed is shown as stored.
                        value = DateTime.TryParse(dateRaw, out parsedDate) ? parsedDate.ToString("dd-MM-yyyy") : dateRaw;
                    }
                    else if (cellType == "status")
                    {
                        // The status column reads check_4 and turns an option id into its text
                        // through the section's option lists.
                        value = ResolveOptionText(sec, row["check_4"]);
                    }

                    // Removes 'ph-cell', bare 'ph' tokens, and the data-ph wrapper
                    return (StripPhCell(openTag) + HtmlEncode(value) + closeTag);
                },
                RegexOptions.Singleline);
        }

        // ------------------------------------------------------------------
        // SIGNOFF INJECTION (identified, verified, closed)
        // ------------------------------------------------------------------
        private static string InjectSignoffFromHistory(string html, SectionMap sm, string timeZone)
        {
            // Without history, the signoff elements keep the template's own text. With history,
            // all nine signoff elements are written, possibly as empty strings.
            if (sm.TransitionHistory == null || sm.TransitionHistory.Count == 0)
                return html;

            // Each slot name is paired by index with the states that satisfy it. For example,
            // "identified" takes the first Open or Assigned entry.
            string[] stateMappings = { "identified", "verified", "closed" };
            string[][] stateNames = {
                new[] { "Open", "Assigned" },
                new[] { "Resolved" },
                new[] { "Closed" }
            };

            for (int i = 0; i < stateMappings.Length; i++)
            {
                string stateKey = stateMappings[i];
                string[] states = stateNames[i];

                // Takes the first matching entry in history order, comparing StateName without
                // regard to case. Later transitions to the same state are ignored.
                var transition = sm.TransitionHistory.FirstOrDefault(t =>
                    states.Any(s => string.Equals(t["StateName"]?.ToString(), s.Trim(), StringComparison.OrdinalIgnoreCase)));

                string name = transition?["UserName"]?.ToString();
                // The sign text appears only when the entry names a user. A transition without a
                // UserName leaves the sign empty even if its date is shown.
                string signText = !string.IsNullOrWhiteSpace(name) ? "✓ Signed" : string.Empty;

                string date = string.Empty;
                string transitionedAt = transition?["TransitionedAt"]?.ToString();
                // A missing or unparseable TransitionedAt leaves the date empty. Otherwise it goes
                // through TimeConverter.LocalTime and DATE_FORMAT.
                if (!string.IsNullOrWhiteSpace(transitionedAt) && DateTime.TryParse(transitionedAt, out DateTime answerDate))
                {
                    date = TimeConverter.LocalTime(answerDate, timeZone)
                                       .ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
                }

                html = SetElementText(html, $"signoff_{stateKey}_name", name ?? string.Empty);
                html = SetElementText(html, $"signoff_{stateKey}_sign", signText);
                html = SetElementText(html, $"signoff_{stateKey}_date", date);
            }

            return html;
        }

        /// <summary>
        /// Writes each named section's encoded name into its matching header div. Sections with
        /// blank names are skipped.
        /// </summary>
        private static string InjectSectionNames(string html, SectionMap sm)
        {
            foreach (var kvp in sm.Sections)
            {
                int sectionId = kvp.Key;
                SectionEntry sec = kvp.Value;
                if (string.IsNullOrWhiteSpace(sec.SectionName)) continue;

                string encodedName = HtmlEncode(sec.SectionName);
                // The tag must start exactly with class="sec-header" followed by the id, in that
                // order; other attribute orders are not matched. The id is escaped into the
                // pattern.
                string pattern = @"(<div\s+class=""sec-header""\s+id=""Section_" + Regex.Escape(sectionId.ToString()) + @""")([^>]*>)([\s\S]*?)(</div>)";
                string replacement = "$1$2" + encodedName + "$4";

                html = Regex.Replace(html, pattern, replacement, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            return html;
        }

        // ------------------------------------------------------------------
        //  MULTI-ATTACHMENTS PLACEHOLDER INJECTION 
        // ------------------------------------------------------------------
        private static string InjectSectionAttachments(string html, SectionMap sm)
        {
            // Replaces the content of each SectionAttachments_N div with that section's rendered
            // files.
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;

            return Regex.Replace(
                html,
                @"(<div(?=[^>]*\bid=""SectionAttachments_(\d+)""[^>]*)(?:[^>]*)>)([\s\S]*?)(</div>)",
                m =>
                {
                    int sectionId;
                    // Group 2 only allows digits, so this check guards only against values too
                    // large for an int.
                    if (!int.TryParse(m.Groups[2].Value, out sectionId))
                        return m.Value;

                    SectionEntry sec;
                    // An unknown section empties the div, so no template placeholder text stays in
                    // the PDF.
                    if (!sm.Sections.TryGetValue(sectionId, out sec) || sec.Raw == null)
                        return StripDataPh(StripPhClass(m.Groups[1].Value)) + string.Empty + m.Groups[4].Value;

                    JArray files = sec.Raw["SectionFiles"] as JArray;
                    string openTag = StripDataPh(StripPhClass(m.Groups[1].Value));
                    // The content up to the first </div> is discarded, so the attachment div must
                    // not hold nested divs.
                    string combinedHtml = RenderSectionAttachments(files, mediaServerUrl);

                    return openTag + combinedHtml + m.Groups[4].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline
            );
        }

        /// <summary>
        /// Returns documents as a list of links first, followed by all images in a two-column grid.
        /// An empty or missing array gives an empty string.
        /// </summary>
        private static string RenderSectionAttachments(JArray sectionFiles, string mediaServerUrl)
        {
            if (sectionFiles == null || sectionFiles.Count == 0)
            {
                return string.Empty;
            }

            var documentsBuilder = new StringBuilder();
            var imagesBuilder = new StringBuilder();

            foreach (JToken fileToken in sectionFiles)
            {
                string fileUrlPath = fileToken["Value"]?.ToString();
                // Entries without a Value path are skipped without any output.
                if (string.IsNullOrWhiteSpace(fileUrlPath))
                {
                    continue;
                }

                string absFileUrl = HtmlEncode((mediaServerUrl + fileUrlPath).Replace("\\", "/"));
                var fileType = fileToken["FileType"]?.ToString() ?? string.Empty;
                // An image is either FileType "Image" or a path ending in a known image extension,
                // both checked without regard to case.
                bool isImage = string.Equals(fileType, "Image", StringComparison.OrdinalIgnoreCase) ||
                               Regex.IsMatch(fileUrlPath, @"\.(jpg|jpeg|png|gif|bmp|webp|heic)$", RegexOptions.IgnoreCase);

                if (isImage)
                {
                    imagesBuilder.Append("<a href='").Append(absFileUrl).Append("' target='_blank'>")
                                 .Append("<img src='").Append(absFileUrl).Append("' ")
                                 .Append("alt='").Append(HtmlEncode(Path.GetFileName(fileUrlPath))).Append("' ")
                                 .Append("style='width:100%;height:auto;border:1px solid #ddd;' /></a>");
                }
                else
                {
                    documentsBuilder.Append("<div style='margin:0 0 7px 0; line-height:1.35;'>")
                                    .Append("<a href='").Append(absFileUrl).Append("' target='_blank' style='color:#0645ad; text-decoration:underline;'>")
                                    .Append(HtmlEncode(Path.GetFileName(fileUrlPath)))
                                    .Append("</a></div>");
                }
            }

            var combined = new StringBuilder();
            combined.Append(documentsBuilder.ToString());

            // The grid wrapper is emitted only when there are images, so a documents-only section
            // adds no empty grid.
            if (imagesBuilder.Length > 0)
            {
                combined.Append("<div style='display:grid;grid-template-columns:repeat(2,1fr);gap:5px;'>")
                        .Append(imagesBuilder.ToString())
                        .Append("</div>");
            }

            return combined.ToString();
        }

        /// <summary>
        /// Turns a stored option value into its display text. The section's check options are
        /// searched first, then the option lists of radio and select table columns, and the first
        /// OptionId match wins.
        /// </summary>
        private static string ResolveOptionText(SectionEntry sec, JToken rawValue)
        {
            if (rawValue == null || rawValue.Type == JTokenType.Null)
                return string.Empty;

            // The value can also be an object. Its own OptionText wins; otherwise its OptionId is
            // used for the lookup.
            if (rawValue.Type == JTokenType.Object)
            {
                var objectText = rawValue["OptionText"];
                if (objectText != null && objectText.Type != JTokenType.Null)
                {
                    return objectText.ToString();
                }

                var nestedValue = rawValue["OptionId"];
                if (nestedValue != null && nestedValue.Type != JTokenType.Null)
                {
                    rawValue = nestedValue;
                }
            }

            // Option ids are compared as strings. For example, Value 2 matches an option with
            // OptionId 2 or "2", and gives that option's OptionText.
            string selectedOptionValue = rawValue.ToString();

            foreach (JToken chk in sec.ChecksOrdered)
            {
                JArray options = chk["CheckOptions"] as JArray;
                if (options != null && options.Count > 0)
                {
                    foreach (JToken opt in options)
                    {
                        // A matching option without an OptionText returns the id itself.
                        if (opt["OptionId"] != null && opt["OptionId"].ToString() == selectedOptionValue)
                            return opt["OptionText"] != null ? opt["OptionText"].ToString() : selectedOptionValue;
                    }
                }
            }

            if (sec.TableConfigRaw != null)
            {
                var columnsArray = sec.TableConfigRaw["CheckConfiguration"] != null &&
                                   sec.TableConfigRaw["CheckConfiguration"]["columnsItems"] != null
                                  ? sec.TableConfigRaw["CheckConfiguration"]["columnsItems"] as JArray
                                  : null;
                if (columnsArray != null)
                {
                    foreach (JToken col in columnsArray)
                    {
                        string colType = col["type"] != null ? col["type"].ToString() : string.Empty;
                        // This column type test is case-sensitive, unlike the one in
                        // ResolveGenericTableValue.
                        if (colType == "radio" || colType == "select")
                        {
                            JArray options = col["options"] as JArray;
                            if (options != null && options.Count > 0)
                            {
                                foreach (JToken opt in options)
                                {
                                    if (opt["OptionId"] != null && opt["OptionId"].ToString() == selectedOptionValue)
                                        return opt["OptionText"] != null ? opt["OptionText"].ToString() : selectedOptionValue;
                                }
                            }
                        }
                    }
                }
            }

            // With no match, the raw value text is returned. For an object with neither property,
            // that is its JSON text.
            return selectedOptionValue;
        }

        /// <summary>
        /// Picks the text to show for a check: a non-blank DisplayValue wins, then the Value.
        /// </summary>
        private static string ResolveDisplayValue(JToken chk)
        {
            var displayValue = chk["DisplayValue"] != null ? chk["DisplayValue"].ToString() : string.Empty;
            if (!string.IsNullOrWhiteSpace(displayValue))
            {
                return displayValue;
            }

            var rawValue = chk["Value"];
            if (rawValue == null || rawValue.Type == JTokenType.Null)
                return string.Empty;

            if (rawValue.Type == JTokenType.Object)
            {
                var objectText = rawValue["OptionText"];
                // An object Value shows its OptionText when present, and otherwise its JSON text.
                return objectText != null ? objectText.ToString() : rawValue.ToString();
            }

            // Scalar values are shown as their plain text. Arrays give their indented JSON text.
            return rawValue.ToString();
        }

        /// <summary>
        /// For each file section, places up to three photo sets into the before, during and after
        /// boxes of the template.
        /// </summary>
        private static string InjectSectionFileImages(string html, SectionMap sm)
        {
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            // A trailing slash is ensured, so relative paths without a leading slash join
            // correctly.
            if (!mediaServerUrl.EndsWith("/")) mediaServerUrl += "/";

            foreach (var kvpSec in sm.Sections)
            {
                SectionEntry sec = kvpSec.Value;
                // SectionType was lower-cased in BuildSectionMap, so "File" in the JSON also
                // qualifies.
                if (sec.SectionType != "file") continue;

                // Each slot pairs a check id suffix with a box class. For example, section 9 reads
                // checks "9_1", "9_3" and "9_5".
                string[][] imageSlots = {
                    new[] { "_1", "photo-box-before" },
                    new[] { "_3", "photo-box-during" },
                    new[] { "_5", "photo-box-after"  }
                };

                for (int s = 0; s < imageSlots.Length; s++)
                {
                    string checkSuffix = imageSlots[s][0];
                    string classSlot = imageSlots[s][1];

                    string checkKey = sec.SectionId + checkSuffix;
                    JToken chkObj;

                    if (sec.Checks.TryGetValue(checkKey, out chkObj))
                    {
                        var typeToken = chkObj["Type"];
                        // A check with a slot id but another type is skipped, and its box keeps
                        // its template content.
                        if ((typeToken != null ? typeToken.ToString() : string.Empty) != "file")
                            continue;

                        JToken valToken = chkObj["Value"];
                        if (valToken == null || valToken.Type == JTokenType.Null) continue;

                        List<string> rawPaths = new List<string>();
                        // The Value may be an array of paths or a single path. JSON nulls inside
                        // an array are dropped.
                        if (valToken.Type == JTokenType.Array)
                        {
                            foreach (JToken pathTok in (JArray)valToken)
                                if (pathTok != null && pathTok.Type != JTokenType.Null)
                                    rawPaths.Add(pathTok.ToString());
                        }
                        else
                        {
                            rawPaths.Add(valToken.ToString());
                        }

                        // An empty array leaves the box unchanged.
                        if (rawPaths.Count == 0) continue;

                        // The div must begin with exactly that class value. A box with extra
                        // classes, or with attributes before class, is not matched.
                        string slotPattern = @"(<div\s+class=""" + Regex.Escape(classSlot) + @"""[^>]*>)([\s\S]*?)(</div>)";

                        StringBuilder imgTags = new StringBuilder();
                        foreach (var relPath in rawPaths)
                        {
                            // Every path becomes a linked image; the file name is the alt text.
                            string absFileUrl = HtmlEncode((mediaServerUrl + relPath).Replace("\\", "/"));
                            imgTags.Append("<a href='" + absFileUrl + "' target='_blank'>")
                                   .Append("<img src='" + absFileUrl + "' alt='" + HtmlEncode(Path.GetFileName(relPath)) + "' style='width:100%;max-height:200px;object-fit:contain;padding:4px;' />")
                                   .Append("</a>");
                        }

                        string capturedImgTags = imgTags.ToString();

                        // The pattern is not tied to the section, so every matching box in the
                        // whole document is filled. If several file sections fill the same slot,
                        // the one applied last stands.
                        html = Regex.Replace(
                            html,
                            slotPattern,
                            m => m.Groups[1].Value + capturedImgTags + m.Groups[3].Value,
                            RegexOptions.IgnoreCase | RegexOptions.Singleline
                        );
                    }
                }
            }
            return html;
        }

        // ========================================================================
        //  SHARED UTILITY METHODS
        // ========================================================================

        private static string StripPhClass(string openTag)
        {
            // Removes every standalone word "ph" and the whitespace after it. For example,
            // class="ph label" becomes class="label".
            return Regex.Replace(openTag, @"\bph\b\s*", string.Empty);
        }

        private static string StripDataPh(string openTag)
        {
            // Removes a data-ph attribute together with the whitespace before it.
            return Regex.Replace(openTag, @"\s*data-ph=""[^""]*""", string.Empty);
        }

        private static string StripPhCell(string openTag)
        {
            // ph-cell is removed before the bare ph, because \bph\b also matches the "ph" at the
            // start of "ph-cell".
            string clean = Regex.Replace(openTag, @"\bph-cell\b\s*", string.Empty);
            clean = Regex.Replace(clean, @"\bph\b\s*", string.Empty);
            return Regex.Replace(clean, @"\s*data-ph=""[^""]*""", string.Empty);
        }

        /// <summary>
        /// Replaces the content of every element whose id is exactly elementId. The content runs
        /// only up to the first closing tag of any name, so the target element must hold plain text
        /// and no nested markup. The text is HTML-encoded here unless isHtml is set, so callers pass
        /// raw values, or markup whose values they encode. When no element carries the id, the html
        /// comes back unchanged.
        /// </summary>
        private static string SetElementText(string html, string elementId, string text, bool isHtml = false)
        {
            // The lookahead finds the id anywhere in the opening tag. \bid= is also satisfied by
            // an attribute that ends in "-id", such as data-id, with the same value.
            var pattern = @"(<[a-z][a-z0-9]*(?=[^>]*\bid=""" + Regex.Escape(elementId) +
                          @"""[^>]*)(?:[^>]*)>)([\s\S]*?)(</[a-z][a-z0-9]*>)";
            // A lambda replacement inserts the text literally, so "$" characters in values are not
            // read as group references.
            return Regex.Replace(html, pattern,
                m => m.Groups[1].Value + (isHtml ? text : HtmlEncode(text)) + m.Groups[3].Value,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static string HtmlEncode(string text)
        {
            // Null and empty text both become an empty string, so callers can pass missing JSON
            // values directly.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // WebUtility encodes <, >, &, double quotes and single quotes. That matters because
            // this code builds its attributes with single quotes.
            return WebUtility.HtmlEncode(text);
        }

        private static string FormatNullableDate(DateTime? date, string timeZone, string fallback)
        {
            // A missing date gives the caller's fallback, such as a blank line or DefaultNaValue.
            if (!date.HasValue) return fallback;
            return TimeConverter.LocalTime(date.Value, timeZone)
                .ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
        }

        private static string FormatNullableTime(DateTime? date, string timeZone, string fallback)
        {
            if (!date.HasValue) return fallback;
            // Uses a 12-hour clock with a designator. For example, 14:05 local time shows as
            // "02:05 PM" under an English culture.
            return TimeConverter.LocalTime(date.Value, timeZone)
                .ToString("hh:mm tt");
        }

        private static string FormatNullableDateTime(DateTime? date, string timeZone, string fallback)
        {
            if (!date.HasValue) return fallback;
            var dateFmt = ConfigurationManager.AppSettings["DATE_TIME_FORMAT"];
            // The format of the result is decided by DateConversionHelper, not by the
            // DATE_TIME_FORMAT setting read above.
            return DateConversionHelper.ConvertDateTimeToLocalString(date.Value, timeZone);
        }

        /// <summary>
        /// The sections of a safety alert's check configuration (BuildSectionMap): SectionId → section, check Id →
        /// check over all sections, the transition history and the user names of the record's user checks.
        /// </summary>
        private class SectionMap
        {
            /// <summary>
            /// Keyed by SectionId. Sections with id 0 or without an id are never present.
            /// </summary>
            public Dictionary<int, SectionEntry> Sections { get; } = new Dictionary<int, SectionEntry>();
            /// <summary>
            /// The check Id lookup ignores case and spans all sections; a later duplicate Id
            /// replaces an earlier one.
            /// </summary>
            public Dictionary<string, JToken> AllChecks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// History entries in stored order. The signoff lookup relies on this order to pick the
            /// first matching state.
            /// </summary>
            public List<JToken> TransitionHistory { get; set; } = new List<JToken>();
            /// <summary>
            /// Assigned by HydrateSkeleton before the passes that turn user ids into names.
            /// </summary>
            public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
        }

        /// <summary>One entry of the Sections array, with its checks by Id and in order, and a table section's rows.</summary>
        private class SectionEntry
        {
            public int SectionId { get; set; }
            public string SectionName { get; set; }
            /// <summary>
            /// Lower-cased when built, so comparisons against "file" ignore case.
            /// </summary>
            public string SectionType { get; set; }
            public int Rank { get; set; }
            public bool IsSectionTable { get; set; }
            /// <summary>
            /// The untouched section JSON, read for SectionFiles by the attachment renderers.
            /// </summary>
            public JToken Raw { get; set; }
            /// <summary>
            /// Present whenever the section has a TableConfig. It supplies column definitions and
            /// column option lists.
            /// </summary>
            public JToken TableConfigRaw { get; set; }
            /// <summary>
            /// Empty unless TableConfig.Rows was a JSON array.
            /// </summary>
            public List<JToken> TableRows { get; set; } = new List<JToken>();
            /// <summary>
            /// Every check in JSON order, including checks without an Id. It is searched for option
            /// lists and drives the generic rendering order.
            /// </summary>
            public List<JToken> ChecksOrdered { get; set; } = new List<JToken>();
            /// <summary>
            /// Checks of this section only, keyed by Id without regard to case. Used for the photo
            /// slot lookups.
            /// </summary>
            public Dictionary<string, JToken> Checks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        }
}
}
