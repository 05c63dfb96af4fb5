/*
 * Renders an inspection to a PDF file. It picks an HTML template by falling back from the most
 * specific folder to a shared default, then fills in placeholders in passes. The first pass
 * replaces scalar `{Name}` tokens. Next, table fragments are built from the checks JSON. Finally,
 * elements whose ids follow `Section_N`, `Check_{id}`, `sig_N_*`, `label_N_*` or `at_{id}_*`
 * conventions are hydrated. The checks object is converted once to a JToken and indexed into a
 * SectionMap that every hydration pass shares. Each pass takes the HTML string and returns a new
 * one, so pass order decides which text later patterns can still see. The finished HTML is written
 * to a temp file, handed to the PDF generator, and then deleted.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.InspectionV2;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Stateless helper: the only public member is ExportInspectionV2PDFAsync, and all other methods
/// are private static steps it calls in a fixed order.
/// </summary>
public class InspectionV2PDFHelper
{
    /// <summary>
    /// Writes the PDF to filePath. bannerPath is appended directly to the MEDIA_SERVER_URL setting,
    /// and timeZone is passed to every date formatter that converts timestamps. The method reads
    /// several AppSettings keys. API_BASE_FOLDER and the template keys must be present, because
    /// Path.Combine throws on a null argument.
    /// </summary>
    public static async Task ExportInspectionV2PDFAsync(InspectionV2ResponseDto inspection, string bannerPath, string organisationName, string filePath, string timeZone)
    {
        #region File paths and configuration

        string apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
        string exeRelativeFilePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
        // The generator executable is resolved relative to the API base folder. Its path is passed
        // unchanged to GeneratePdfByTemplate at the end.
        string executableToolsAbsPath = Path.Combine(apiBaseFolder, exeRelativeFilePath);

        string pdfTemplateFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
        var orgSpecificTemplate = ConfigurationManager.AppSettings["INSPECTION_PDF_TEMPLATE"];
        // The category folder name is the INSPECTION_TYPE setting with the category id appended.
        // For example, a setting of "Cat" and CategoryId 12 give the folder "Cat12".
        var subFolder = ConfigurationManager.AppSettings["INSPECTION_TYPE"] + inspection.CategoryId.ToString();
        // First candidate is the most specific path: templates root, organisation id,
        // "Inspections", category folder, then the template file name.
        string htmlTemplatePath = Path.Combine(apiBaseFolder, pdfTemplateFolder, inspection.OrganisationId.ToString(), "Inspections", subFolder, orgSpecificTemplate);
        string defaultTemplateFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

        // Each fallback runs only when the previous candidate is missing. The order is: org plus
        // category, then org-wide Inspections folder, then org root, then the default templates
        // folder. If even the last path is missing, File.ReadAllText throws FileNotFoundException
        // and no PDF is produced.
        if(!File.Exists(htmlTemplatePath))
        {
            htmlTemplatePath = Path.Combine(apiBaseFolder, pdfTemplateFolder, inspection.OrganisationId.ToString(), "Inspections", orgSpecificTemplate);
        }

        if (!File.Exists(htmlTemplatePath))
        {
            htmlTemplatePath = Path.Combine(apiBaseFolder, pdfTemplateFolder, inspection.OrganisationId.ToString(), orgSpecificTemplate);
        }

        if (!File.Exists(htmlTemplatePath))
        {
            htmlTemplatePath = Path.Combine(apiBaseFolder, defaultTemplateFolder, orgSpecificTemplate);
        }

        string html = File.ReadAllText(htmlTemplatePath, Encoding.UTF8);
        #endregion

        #region Build banner
        string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

        string organisationBanner;
        // With a banner path, the banner becomes a linked image whose URL is the media server
        // setting and the path concatenated as-is, so any separating slash must already be in one
        // of them. Without a banner path, the HTML-encoded organisation name is used as a heading.
        if (!string.IsNullOrWhiteSpace(bannerPath))
        {
            string bannerFullUrl = $"{mediaServerUrl}{bannerPath}";
            organisationBanner = $"<a href='{bannerFullUrl}' target='_blank'><img src='{bannerFullUrl}' alt='Organisation Banner'></a>";
        }
        else
        {
            organisationBanner = $"<h2>{WebUtility.HtmlEncode(organisationName)}</h2>";
        }
        #endregion

        // checksRoot stays null when there are no checks or when JToken.FromObject throws. Every
        // builder and hydrator below returns empty output or leaves the HTML unchanged for a null
        // root.
        JToken checksRoot = null;

        if(inspection.Checks != null)
        {
            try
            {
                checksRoot = JToken.FromObject(inspection.Checks);
            }
            catch
            {
            }
        }

        #region Replace scalar placeholders
        // Values are HTML-encoded here, except OrganisationBanner, which is already markup.
        // Missing fields fall back to DefaultNaValue, so these placeholders never render blank
        // unless that setting is blank.
        var scalarReplacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "OrganisationBanner",  organisationBanner },
            { "InspectionUID",       HtmlEncode(inspection.Uid ?? DefaultNaValue) },
            { "InspectionDate",      HtmlEncode(FormatNullableDate(inspection.CreatedOn, timeZone, DefaultNaValue)) },
            { "InspectionStatus",    HtmlEncode(inspection.InspectionStatusName ?? DefaultNaValue) },
            { "CategoryName",        HtmlEncode(inspection.CategoryName ?? DefaultNaValue) },
            { "SiteName",            HtmlEncode(inspection.SiteName ?? DefaultNaValue) },
            { "InitiatedBy",         HtmlEncode(inspection.InitiatedByName ?? DefaultNaValue) },
            { "OrganisationName",    HtmlEncode(organisationName ?? DefaultNaValue) }
        };

        // Each key is wrapped in braces and every literal occurrence is replaced. This runs before
        // the template-specific placeholders, which are detected afterwards by their own brace
        // prefixes.
        foreach (var kvp in scalarReplacements)
            html = html.Replace("{" + kvp.Key + "}", kvp.Value ?? "");
        #endregion

        #region Template-specific placeholders

        // The test omits the closing brace so it also catches the `{ChecklistTableBody:skip=...}`
        // form. The skip list is read before the token is replaced, because replacement removes
        // the directive text.
        if (html.Contains("{ChecklistTableBody"))
        {
            var skipSections = ExtractSkipSectionTypes(html);
            // An empty skip set is turned into null so the builder applies its default skip of
            // signature and date sections. Only an explicit non-empty list overrides that default.
            var rows = BuildChecklistTableBody(checksRoot, inspection.UserIdNameMap, skipSections.Count > 0 ? skipSections : null);

            // Replace the placeholder with the table rows
            html = Regex.Replace(html, @"\{ChecklistTableBody(?::[^}]+)?\}", rows);
        }
        // Each placeholder block calls its builder only when the template contains the token, so
        // templates pay only for the fragments they use.
        if (html.Contains("{SignatureBody}"))
        {
            string signRows = BuildSignatureBody(checksRoot);
            html = html.Replace("{SignatureBody}", signRows);
        }
        if (html.Contains("{ApprovalSignatureBody}"))
        {
            string approvalRows = BuildApprovalSignatureBody(checksRoot);
            html = html.Replace("{ApprovalSignatureBody}", approvalRows);
        }
        if (html.Contains("{CheckboxListBody}"))
        {
            string checkboxRows = BuildCheckboxListBody(checksRoot);
            html = html.Replace("{CheckboxListBody}", checkboxRows);
        }

        // The V2, V3 and V5 regexes also consume an optional `:skip=` suffix so the whole token is
        // removed. The builders themselves take only the checks root.
        if (html.Contains("{ChecklistTableV2"))
        {
            var table = BuildChecklistTable(checksRoot);
            html = Regex.Replace(html, @"\{ChecklistTableV2(?::skip=[^}]*)?\}", table);
        }

        if (html.Contains("{ChecklistTableV3"))
        {
            var table = BuildChecklistTableV3(checksRoot);
            html = Regex.Replace(html, @"\{ChecklistTableV3(?::skip=[^}]*)?\}", table);
        }

        if (html.Contains("{ChecklistTableV5"))
        {
            var table = BuildChecklistTableV5(checksRoot);
            html = Regex.Replace(html, @"\{ChecklistTableV5(?::skip=[^}]*)?\}", table);
        }
        #endregion

        // Puts the banner markup inside the element with id Check_org_name, up to its first
        // closing tag. This runs before skeleton hydration. That later pass reads this id as check
        // "org_name" and changes it only if such a check id exists, so the banner normally
        // survives.
        if (!string.IsNullOrWhiteSpace(organisationBanner) && html.Contains("Check_org_name"))
        {
            html = Regex.Replace(html,
                @"(id\s*=\s*""Check_org_name""[^>]*>)(.*?)(</)",
                m => m.Groups[1].Value + organisationBanner + m.Groups[3].Value,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        #region Dynamic checks

        // The section map is built once and shared by every hydration pass below. Metadata
        // pseudo-checks are added to it before any pass reads it.
        var sectionMap = BuildSectionMap(checksRoot);
        InjectMetadataChecks(sectionMap, inspection, timeZone);

        // Skeleton-driven hydration: replaces Section_N / Check_*_label and ALL
        // Check_* value spans using the HTML as the source of truth.
        html = HydrateInspectionSkeleton(html, sectionMap, inspection.UserIdNameMap);
        // Static media images are hydrated after the skeleton pass. Their placeholder lives in a
        // data-media-check attribute on an img tag, not in an element id, so the skeleton regexes
        // do not touch it.
        html = HydrateStaticMediaImages(html, sectionMap);
        // Runs after the skeleton pass. That pass reads an id like Check_7_box as check "7_box"
        // and leaves it alone unless such an id exists, so the `_box` cells are still unfilled
        // when this pass reaches them.
        html = HydrateCheckboxBoxes(html, sectionMap, inspection.UserIdNameMap);
        // Signature fields come from the raw checks root rather than the section map, because they
        // are read from signature-type sections in document order.
        html = HydrateInspectionSignatureFields(html, checksRoot, timeZone);
        html = HydrateActionCheckSignatures(html, inspection.ActionChecks, timeZone);

        // Linked action trackers go last. They match `at_{checkId}_*` ids that no earlier pass
        // recognises.
        html = InjectLinkedActionTrackers(html, inspection.LinkedActionTrackers, timeZone);
        #endregion

        #region PDF generation

        // The temp folder is placed under the API base folder when that setting has text,
        // otherwise under the application base directory.
        string executableRunnerCurrentFolder = apiBaseFolder;
        if (string.IsNullOrWhiteSpace(executableRunnerCurrentFolder))
        {
            executableRunnerCurrentFolder = AppDomain.CurrentDomain.BaseDirectory;
        }

        string pdfTempSubFolder = ConfigurationManager.AppSettings["PDF_TEMP_SUBFOLDER"];
        string tempFolder = string.IsNullOrWhiteSpace(pdfTempSubFolder)
            ? Path.Combine(executableRunnerCurrentFolder, "Temp")
            : Path.Combine(executableRunnerCurrentFolder, pdfTempSubFolder);

        // If the configured temp folder cannot be created for any reason, the system temp path is
        // used instead, so the export still proceeds.
        try
        {
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
        }
        catch
        {
            tempFolder = Path.GetTempPath();
        }

        // A GUID in "N" format (32 hex digits, no hyphens) makes the temp file name unique, so
        // concurrent exports in the same folder never overwrite each other's HTML.
        string tempHtmlPath = Path.Combine(tempFolder, "inspection_" + Guid.NewGuid().ToString("N") + ".html");
        File.WriteAllText(tempHtmlPath, html, Encoding.UTF8);

        try
        {
            // The generator call is synchronous, so it is wrapped in Task.Run to keep the caller
            // awaitable. The finally block deletes the temp HTML whether generation succeeds or
            // throws, and any exception still reaches the caller.
            await Task.Run(() =>
            {
                PdfDocumentGenerator.GeneratePdfByTemplate(executableToolsAbsPath, tempHtmlPath, new List<ContentMetaData>(), filePath);
            });
        }
        finally
        {
            if (File.Exists(tempHtmlPath)) File.Delete(tempHtmlPath);
        }

        #endregion
    }

    /// <summary>
    /// Reads only the first `{ChecklistTableBody:skip=...}` directive. The list is split on commas
    /// or semicolons and each entry is trimmed; for example, "skip=signature; date" yields
    /// {"signature", "date"}. The set ignores case, and no directive yields an empty set.
    /// </summary>
    private static HashSet<string> ExtractSkipSectionTypes(string html)
    {
        var skipSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var m = Regex.Match(html, @"\{ChecklistTableBody:skip=([^}]+)\}", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var parts = m.Groups[1].Value.Trim().Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
                skipSet.Add(p.Trim());
        }
        return skipSet;
    }
    /// <summary>
    /// Fills `label_N_sign`, `label_N_sign_date` and `label_N_sign_status` cells from the
    /// ActionsTaken array, with N counted from 1. actionChecks may already be a JToken or any
    /// object whose ToString is JSON. Text that fails to parse leaves the HTML unchanged.
    /// </summary>
    private static string HydrateActionCheckSignatures(string html, object actionChecks, string timeZone)
    {
        if (actionChecks == null) return html;

        JToken root = actionChecks as JToken;
        if (root == null)
        {
            try { root = JToken.Parse(actionChecks.ToString()); }
            catch { return html; }
        }

        // ActionChecks JSON has key "ActionsTaken" containing array of {UserName, Timestamp}
        var actionsTaken = root["ActionsTaken"] as JArray;
        // A missing or empty ActionsTaken array returns the HTML untouched, so every `label_N`
        // cell keeps its template content.
        if (actionsTaken == null || !actionsTaken.Any()) return html;

        for (int i = 0; i < actionsTaken.Count; i++)
        {
            // Entry index 0 maps to label_1. For example, the second entry fills label_2_sign,
            // label_2_sign_date and label_2_sign_status. Entries beyond the template's highest N
            // simply match nothing.
            int sigIndex = i + 1;
            var entry = actionsTaken[i];

            string userName = entry["UserName"] != null
                ? HtmlEncode(entry["UserName"].ToString())
                : string.Empty;
            string sigDate = string.Empty;
            // RoundtripKind keeps a trailing Z or offset as the parsed DateTime's kind before
            // time-zone formatting. A missing or unparseable Timestamp leaves the date cell empty.
            if (entry["Timestamp"] != null &&
                DateTime.TryParse(entry["Timestamp"].ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime ts))
            {
                sigDate = FormatNullableDate(ts, timeZone, string.Empty);
            }

            // Pattern: id="label_{N}_sign"
            string signPattern = $@"id\s*=\s*""label_{sigIndex}_sign""([^>]*>)(.*?)(</)";
            // The replacement writes the id back in the compact form id="label_N_sign", dropping
            // any spaces around '='. It replaces inner text only up to the first "</", so nested
            // markup after the first closing tag stays.
            html = Regex.Replace(html, signPattern,
                m => $@"id=""label_{sigIndex}_sign""{m.Groups[1].Value}{userName}{m.Groups[3].Value}",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            string datePattern = $@"id\s*=\s*""label_{sigIndex}_sign_date""([^>]*>)(.*?)(</)";
            html = Regex.Replace(html, datePattern,
                m => $@"id=""label_{sigIndex}_sign_date""{m.Groups[1].Value}{sigDate}{m.Groups[3].Value}",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Fill the status cell: label_N_sign_status
            // Show "Done" when a userName exists, otherwise clear the cell
            string signStatusText = !string.IsNullOrEmpty(userName) ? "Done" : string.Empty;
            string signStatusPattern = $@"id\s*=\s*""label_{sigIndex}_sign_status""([^>]*>)(.*?)(</)";
            html = Regex.Replace(html, signStatusPattern,
                m => $@"id=""label_{sigIndex}_sign_status""{m.Groups[1].Value}{signStatusText}{m.Groups[3].Value}",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        return html;
    }

    /// <summary>
    /// Fills `at_{checkId}_duedate`, `_desc` and `_priority` elements from trackers linked to
    /// checks. Check ids are matched ignoring case. With no trackers, or none carrying an
    /// AssocCheckId, the HTML is returned unchanged.
    /// </summary>
    private static string InjectLinkedActionTrackers(string html, List<ActionTrackerLinkedDbo> linkedATs, string timeZone)
    {
        if (linkedATs == null || linkedATs.Count == 0)
        {
            return html;
        }

        var atByCheckId = new Dictionary<string, ActionTrackerLinkedDbo>(StringComparer.OrdinalIgnoreCase);
        // When several trackers share an AssocCheckId, the first one in the list wins and later
        // ones are ignored. Trackers with a null or empty AssocCheckId are skipped.
        foreach (var at in linkedATs)
        {
            string assocCheckId = at.AssocCheckId ?? string.Empty;
            if (!string.IsNullOrEmpty(assocCheckId) && !atByCheckId.ContainsKey(assocCheckId))
            {
                atByCheckId[assocCheckId] = at;
            }
        }

        if (atByCheckId.Count == 0)
        {
            return html;
        }

        // The id capture takes everything between "at_" and the suffix. For example,
        // id="at_3_12_duedate" gives check id "3_12". Elements whose id has no tracker keep their
        // original markup unchanged.
        html = Regex.Replace(html, @"id\s*=\s*""at_([^""]+)_duedate""([^>]*>)(.*?)(</)",
            m =>
            {
                string checkId = m.Groups[1].Value;
                if (!atByCheckId.ContainsKey(checkId))
                {
                    return m.Value;
                }

                // A due date is converted with the export time zone and DATE_FORMAT. A null due
                // date clears the cell rather than showing DefaultNaValue.
                string val = atByCheckId[checkId].DueDate.HasValue
                    ? FormatNullableDate(atByCheckId[checkId].DueDate.Value, timeZone, string.Empty)
                    : string.Empty;

                return $@"id=""at_{checkId}_duedate""{m.Groups[2].Value}{HtmlEncode(val)}{m.Groups[4].Value}";
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        html = Regex.Replace(html, @"id\s*=\s*""at_([^""]+)_desc""([^>]*>)(.*?)(</)",
            m =>
            {
                string checkId = m.Groups[1].Value;
                if (!atByCheckId.ContainsKey(checkId))
                {
                    return m.Value;
                }

                string val = atByCheckId[checkId].Description ?? string.Empty;
                return $@"id=""at_{checkId}_desc""{m.Groups[2].Value}{HtmlEncode(val)}{m.Groups[4].Value}";
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        html = Regex.Replace(html, @"id\s*=\s*""at_([^""]+)_priority""([^>]*>)(.*?)(</)",
            m =>
            {
                string checkId = m.Groups[1].Value;
                if (!atByCheckId.ContainsKey(checkId))
                {
                    return m.Value;
                }

                // Priority is shown as its numeric string. A null priority clears the cell.
                string val = atByCheckId[checkId].Priority.HasValue
                    ? atByCheckId[checkId].Priority.Value.ToString()
                    : string.Empty;

                return $@"id=""at_{checkId}_priority""{m.Groups[2].Value}{HtmlEncode(val)}{m.Groups[4].Value}";
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        return html;
    }

    /// <summary>
    /// Signature checks are numbered from 1 in document order and written into `sig_N_name` and
    /// `sig_N_date` elements. Legacy templates also receive a rebuilt `sig-section` block and a
    /// third signer under `.client-sign`. With no signature checks, nothing is changed.
    /// </summary>
    private static string HydrateInspectionSignatureFields(string html, JToken root, string timeZone)
    {
        var signatures = ExtractInspectionSignatures(root, timeZone);
        if (signatures.Count == 0)
        {
            return html;
        }

        for (int i = 0; i < signatures.Count; i++)
        {
            int sigIndex = i + 1;
            InspectionSignatureEntry signature = signatures[i];

            html = ReplaceElementInnerHtmlById(html, $"sig_{sigIndex}_name", HtmlEncode(signature.SignedUser));
            html = ReplaceElementInnerHtmlById(html, $"sig_{sigIndex}_date", HtmlEncode(signature.SignedDate));
        }

        // The presence test needs the exact text id="sig-section" (double quotes, no spaces). The
        // replacement itself tolerates spaces around '='.
        if (html.IndexOf("id=\"sig-section\"", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            html = ReplaceElementInnerHtmlById(html, "sig-section", BuildLegacySignatureSectionHtml(signatures));
        }

        // Legacy templates place the client representative's block inside `.client-sign`.
        // Append the third signer's name below that block and leave the rest untouched.
        if (signatures.Count >= 3 && Regex.IsMatch(html, @"class\s*=\s*""[^""]*\bclient-sign\b[^""]*""", RegexOptions.IgnoreCase))
        {
            html = AppendClientRepresentativeSignature(html, signatures[2]);
        }

        return html;
    }

    /// <summary>
    /// Collects one entry per check whose Type is "signature", inside sections whose SectionType is
    /// "signature"; both tests ignore case via ToLower. Sections or checks without a Checks array,
    /// or without SignatureConfiguration, contribute empty fields rather than being skipped.
    /// </summary>
    private static List<InspectionSignatureEntry> ExtractInspectionSignatures(JToken root, string timeZone)
    {
        var signatures = new List<InspectionSignatureEntry>();
        if (root == null)
        {
            return signatures;
        }

        var sections = root["Sections"] as JArray;
        if (sections == null)
        {
            return signatures;
        }

        foreach (var section in sections)
        {
            string sectionType = section["SectionType"] != null ? section["SectionType"].ToString().ToLower() : string.Empty;
            if (sectionType != "signature")
            {
                continue;
            }

            var checksArray = section["Checks"] as JArray;
            if (checksArray == null)
            {
                continue;
            }

            foreach (var check in checksArray)
            {
                string checkType = check["Type"] != null ? check["Type"].ToString().ToLower() : string.Empty;
                if (checkType != "signature")
                {
                    continue;
                }

                var signatureConfiguration = check["SignatureConfiguration"];
                string signedUser = signatureConfiguration?["SignedUserName"] != null
                    ? signatureConfiguration["SignedUserName"].ToString()
                    : string.Empty;
                string signedDate = string.Empty;
                string rawSignedDateTime = signatureConfiguration?["SignedDateAndTime"] != null
                    ? signatureConfiguration["SignedDateAndTime"].ToString()
                    : string.Empty;
                // A parseable SignedDateAndTime is converted to the export time zone and
                // DATE_FORMAT. Unparseable text is kept verbatim, and a missing value stays empty.
                if (!string.IsNullOrWhiteSpace(rawSignedDateTime))
                {
                    if (DateTime.TryParse(rawSignedDateTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsedDate))
                    {
                        signedDate = FormatNullableDate(parsedDate, timeZone, string.Empty);
                    }
                    else
                    {
                        signedDate = rawSignedDateTime;
                    }
                }

                signatures.Add(new InspectionSignatureEntry
                {
                    Label = check["Check"] != null ? check["Check"].ToString().Trim() : string.Empty,
                    SignedUser = signedUser,
                    SignedDate = signedDate
                });
            }
        }

        return signatures;
    }

    /// <summary>
    /// Replaces the inner content of every element with the given id, up to its first "&lt;/". For
    /// example, `&lt;td id="sig_1_name" class="x"&gt;old&lt;/td&gt;` becomes `&lt;td
    /// id="sig_1_name" class="x"&gt;NEW&lt;/td&gt;`. Regex.Escape makes ids such as "sig-section"
    /// match literally, and a null replacement clears the content.
    /// </summary>
    private static string ReplaceElementInnerHtmlById(string html, string elementId, string replacement)
    {
        return Regex.Replace(html,
            $@"(id\s*=\s*""{Regex.Escape(elementId)}""[^>]*>)(.*?)(</)",
            m => m.Groups[1].Value + (replacement ?? string.Empty) + m.Groups[3].Value,
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>
    /// Builds a two-cell table-style row of underlined name lines. The first signer goes left and
    /// the second right. When fewer than two signatures exist, the missing lines render empty but
    /// keep their height.
    /// </summary>
    private static string BuildLegacySignatureSectionHtml(List<InspectionSignatureEntry> signatures)
    {
        string firstSignerName = signatures.Count > 0 ? HtmlEncode(signatures[0].SignedUser) : string.Empty;
        string secondSignerName = signatures.Count > 1 ? HtmlEncode(signatures[1].SignedUser) : string.Empty;

        var html = new StringBuilder();
        html.Append("<div style=\"display:table;width:100%;table-layout:fixed;\"><div style=\"display:table-row;\">");
        html.Append("<div style=\"display:table-cell;width:50%;padding-right:12px;vertical-align:top;\"><div style=\"min-height:18px;border-bottom:1px solid #000;padding-bottom:2px;\">" + firstSignerName + "</div></div>");
        html.Append("<div style=\"display:table-cell;width:50%;vertical-align:top;text-align:right;\"><div style=\"min-height:18px;border-bottom:1px solid #000;padding-bottom:2px;display:inline-block;min-width:180px;text-align:left;\">" + secondSignerName + "</div></div>");
        html.Append("</div></div>");
        return html.ToString();
    }

    /// <summary>
    /// Keeps the existing content of each `.client-sign` element and appends an underlined line
    /// with the signer's encoded name before the first "&lt;/". Every element carrying that class
    /// token receives the line.
    /// </summary>
    private static string AppendClientRepresentativeSignature(string html, InspectionSignatureEntry signature)
    {
        string signedUser = HtmlEncode(signature.SignedUser);

        return Regex.Replace(html,
            "(class\\s*=\\s*\"[^\"]*\\bclient-sign\\b[^\"]*\"[^>]*>)(.*?)(</)",
            m =>
            {
                string existingContent = m.Groups[2].Value;
                string additionalSignature = "<div style=\"margin-top:4px;font-weight:normal;\"><div style=\"min-height:18px;border-bottom:1px solid #000;padding-bottom:2px;display:inline-block;min-width:220px;\">" + signedUser + "</div></div>";
                return m.Groups[1].Value + existingContent + additionalSignature + m.Groups[3].Value;
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    #region Metadata injection

    /// <summary>
    /// Adds the ids "1_5", "1_6" and "1_7" as text pseudo-checks so templates can show creation
    /// date and UID through the normal Check_ pass. A real check with the same id is never
    /// overwritten. These entries go into AllChecks only, so table expansion and attachments never
    /// see them.
    /// </summary>
    private static void InjectMetadataChecks(SectionMap sectionMap, InspectionV2ResponseDto inspection, string timeZone)
    {
        // Inspection metadata exposed to templates as pseudo checks
        var metaValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "1_5", FormatNullableDate(inspection.CreatedOn, timeZone, DefaultNaValue) },
            { "1_6", inspection.Uid ?? DefaultNaValue },
            { "1_7", FormatNullableDate(inspection.CreatedOn, timeZone, DefaultNaValue) }
        };

        foreach (var kvp in metaValues)
        {
            if (!sectionMap.AllChecks.ContainsKey(kvp.Key))
            {
                sectionMap.AllChecks[kvp.Key] = new JObject
                {
                    ["Type"]  = "text",
                    ["Value"] = kvp.Value
                };
            }
        }
    }
    #endregion

    #region Section map builder

    /// <summary>
    /// Shared index for all hydration passes. Sections is keyed by SectionId. AllChecks is a flat,
    /// case-insensitive check-id lookup across every section.
    /// </summary>
    private class SectionMap
    {
        public Dictionary<int, SectionEntry> Sections;
        public Dictionary<string, JToken> AllChecks;

        public SectionMap()
        {
            Sections = new Dictionary<int, SectionEntry>();
            AllChecks = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Raw keeps the whole section token so later passes can read TableConfig and SectionFiles.
    /// Checks holds only checks with an Id. ChecksOrdered holds every check in JSON order,
    /// including any without an Id.
    /// </summary>
    private class SectionEntry
    {
        public int SectionId;
        public string SectionName;
        public bool IsSectionTable;
        public JToken Raw;
        public Dictionary<string, JToken> Checks;
        public List<JToken> ChecksOrdered;

        public SectionEntry()
        {
            Checks = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            ChecksOrdered = new List<JToken>();
        }
    }

    /// <summary>
    /// Indexes the V2 checks JSON into one lookup per section plus a flat
    /// check-id → token map so the skeleton HTML can drive value hydration.
    /// </summary>
    private static SectionMap BuildSectionMap(JToken root)
    {
        var map = new SectionMap();
        if (root == null) return map;

        var sections = root["Sections"] as JArray;
        if (sections == null) return map;

        foreach (var sec in sections)
        {
            // A section with no SectionId, or SectionId 0, is left out of the map entirely. Its
            // checks then cannot be hydrated by id.
            int sid = sec["SectionId"] != null ? sec["SectionId"].Value<int>() : 0;
            if (sid == 0) continue;

            var entry = new SectionEntry
            {
                SectionId = sid,
                SectionName = sec["SectionName"] != null ? sec["SectionName"].ToString() : "",
                IsSectionTable = sec["IsSectionTable"] != null && sec["IsSectionTable"].Value<bool>(),
                Raw = sec
            };

            var checksArr = sec["Checks"] as JArray;
            if (checksArr == null) checksArr = new JArray();
            foreach (var chk in checksArr)
            {
                string id = chk["Id"] != null ? chk["Id"].ToString() : null;
                if (string.IsNullOrEmpty(id)) continue;
                // When the same check id occurs in two sections, each section keeps its own entry,
                // but AllChecks ends up pointing to the later one.
                entry.Checks[id] = chk;
                map.AllChecks[id] = chk;
            }
            // The default empty list is replaced by the full Checks array, or by an empty one when
            // Checks is missing, so ChecksOrdered is never null for mapped sections.
            entry.ChecksOrdered = checksArr.ToList();
            map.Sections[sid] = entry;
        }

        return map;
    }

    /// <summary>
    /// Walks the HTML (skeleton) and replaces every <c>id="Section_N"</c> and
    /// <c>id="Check_{id}_..."</c> element's inner content with the live JSON
    /// value formatted for the check's type.
    ///
    /// All display values come from the HTML — the JSON only supplies data.
    /// If a Section_N or Check_{id} field appears in JSON but is not present as
    /// an element in the HTML, it is silently ignored.
    /// </summary>
    private static string HydrateInspectionSkeleton(string html, SectionMap sm, Dictionary<int, string> userIdNameMap = null)
    {
        // 1. Section headings: <h3 id="Section_{sectionId}">...</h3>
        html = Regex.Replace(html,
            @"id\s*=\s*""Section_(\d+)""[^>]*>(.*?)</",
            m =>
            {
                // `\d+` guarantees digits, so int.Parse fails only when the number exceeds Int32.
                // Section ids absent from the map leave the heading's template text in place.
                int sid = int.Parse(m.Groups[1].Value);
                if (!sm.Sections.ContainsKey(sid))
                    return m.Value;

                string encodedName = HtmlEncode(sm.Sections[sid].SectionName);
                string existingInner = m.Groups[2].Value;

                // String.Replace throws when its search string is empty, so an empty element gets
                // the name spliced in by position. For example, with the match at index 100 and
                // the inner group at index 120, the offset is 20.
                if (string.IsNullOrEmpty(existingInner))
                {
                    int innerIndex = m.Groups[2].Index - m.Index;
                    string before = m.Value.Substring(0, innerIndex);
                    string after  = m.Value.Substring(innerIndex + m.Groups[2].Length);
                    return before + encodedName + after;
                }
                return m.Value.Replace(existingInner, encodedName);
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // 2. Check labels:  <… id="Check_{CheckId}_label" …>…</ …>
        html = Regex.Replace(html,
            @"id\s*=\s*""Check_([^""']+)_label""[^>]*>(.*?)</",
            m =>
            {
                // Labels come from the check's "Check" field. An unknown id or an empty label
                // keeps the template's own label text.
                string checkId = m.Groups[1].Value;
                if (!sm.AllChecks.ContainsKey(checkId)) return m.Value;

                string labelText = sm.AllChecks[checkId]["Check"] != null
                    ? sm.AllChecks[checkId]["Check"].ToString() : "";
                if (string.IsNullOrEmpty(labelText)) return m.Value;

                string encoded = HtmlEncode(labelText);
                string currentInner = m.Groups[2].Value;

                if (string.IsNullOrEmpty(currentInner))
                {
                    int idx = m.Groups[2].Index - m.Index;
                    string before = m.Value.Substring(0, idx);
                    string after  = m.Value.Substring(idx + m.Groups[2].Length);
                    return before + encoded + after;
                }

                return m.Value.Replace(currentInner, encoded);
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // Pre-scan paired _no / _na IDs so the main value rule knows which checks
        // are split across several cells.
        var hasNoPair = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The pre-scan finds which checks have separate "Not OK" and "N/A" cells. The sets gate
        // passes 3a and 3b and tell pass 4 to show only positive answers in the main cell.
        foreach (System.Text.RegularExpressions.Match np in Regex.Matches(html, @"id\s*=\s*""Check_([^""']+)_no""", RegexOptions.IgnoreCase))
            hasNoPair.Add(np.Groups[1].Value);
        var hasNaPair = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Text.RegularExpressions.Match np in Regex.Matches(html, @"id\s*=\s*""Check_([^""']+)_na""", RegexOptions.IgnoreCase))
            hasNaPair.Add(np.Groups[1].Value);

        // 3a. _no suffix — "Not OK" cell: shows the answer (or a checked glyph) when the value is "No" or "Not Ok"
        if (hasNoPair.Count > 0)
        {
            html = Regex.Replace(html,
                @"id\s*=\s*""Check_([^""']+)_no""[^>]*>(.*?)</",
                m =>
                {
                    string checkId = m.Groups[1].Value;
                    if (!sm.AllChecks.ContainsKey(checkId)) return m.Value;

                    // The cell is "set" only when the resolved answer matches one of the negative
                    // words, ignoring case. Every other answer, including empty, counts as unset.
                    string val = ResolveCheckValue(sm.AllChecks[checkId], userIdNameMap);
                    bool isSet = val.Equals("No", StringComparison.OrdinalIgnoreCase)
                              || val.Equals("Not Ok", StringComparison.OrdinalIgnoreCase)
                              || val.Equals("Not OK", StringComparison.OrdinalIgnoreCase);

                    // Is this a checkbox-carrier element? Detect from the element's open tag.
                    var openTagMatch = Regex.Match(html,
                        @"<[^>]*\bid\s*=\s*""Check_" + Regex.Escape(checkId) + @"_no""[^>]*>",
                        RegexOptions.IgnoreCase);
                    // A cell counts as a checkbox carrier when its open tag contains "chk-sym"
                    // anywhere or has a class attribute with the word "yn".
                    bool isCheckboxSpan = openTagMatch.Success &&
                        (openTagMatch.Value.Contains("chk-sym") ||
                         Regex.IsMatch(openTagMatch.Value, @"class\s*=\s*""[^""]*\byn\b"));

                    // Four outcomes: set checkbox shows the checked glyph; set text cell shows the
                    // encoded answer; unset checkbox shows the unchecked glyph; unset text cell is
                    // cleared. For example, an answer of "Not OK" in a plain cell prints "Not OK".
                    string displayValue = isSet
                        ? (isCheckboxSpan ? "&#9745;" : HtmlEncode(val))
                        : (isCheckboxSpan ? "&#9744;" : "");

                    string innerContent = m.Groups[2].Value;
                    if (string.IsNullOrEmpty(innerContent))
                    {
                        int ii = m.Groups[2].Index - m.Index;
                        string before = m.Value.Substring(0, ii);
                        string after  = m.Value.Substring(ii + m.Groups[2].Length);
                        return before + displayValue + after;
                    }
                    return m.Value.Replace(innerContent, displayValue);
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        // 3b. _na suffix — "N/A" cell: shows the answer (or a checked glyph) when the value is "NA" or "N/A"
        if (hasNaPair.Count > 0)
        {
            html = Regex.Replace(html,
                @"id\s*=\s*""Check_([^""']+)_na""[^>]*>(.*?)</",
                m =>
                {
                    string checkId = m.Groups[1].Value;
                    if (!sm.AllChecks.ContainsKey(checkId)) return m.Value;

                    string val = ResolveCheckValue(sm.AllChecks[checkId], userIdNameMap);
                    // Same four-way rule as the "Not OK" cell, but set means the answer is "NA" or
                    // "N/A", ignoring case.
                    bool isSet = val.Equals("NA", StringComparison.OrdinalIgnoreCase)
                              || val.Equals("N/A", StringComparison.OrdinalIgnoreCase);

                    var openTagMatch = Regex.Match(html,
                        @"<[^>]*\bid\s*=\s*""Check_" + Regex.Escape(checkId) + @"_na""[^>]*>",
                        RegexOptions.IgnoreCase);
                    bool isCheckboxSpan = openTagMatch.Success &&
                        (openTagMatch.Value.Contains("chk-sym") ||
                         Regex.IsMatch(openTagMatch.Value, @"class\s*=\s*""[^""]*\byn\b"));

                    string displayValue = isSet
                        ? (isCheckboxSpan ? "&#9745;" : HtmlEncode(val))
                        : (isCheckboxSpan ? "&#9744;" : "");

                    string innerContent = m.Groups[2].Value;
                    if (string.IsNullOrEmpty(innerContent))
                    {
                        int ii = m.Groups[2].Index - m.Index;
                        string before = m.Value.Substring(0, ii);
                        string after  = m.Value.Substring(ii + m.Groups[2].Length);
                        return before + displayValue + after;
                    }
                    return m.Value.Replace(innerContent, displayValue);
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        // 4. Check values:  <… id="Check_{CheckId}" …>placeholder</ …>
        //    Replace with the live formatted JSON value.
        //    Checks that also have _no / _na cells only show their positive answer here.
        //    Checkbox-style spans (.chk-sym or class "yn") get a checked/unchecked glyph.
        html = Regex.Replace(html,
            @"id\s*=\s*""Check_([^""']+)""[^>]*>(.*?)</",
            m =>
            {
                // The capture group also matches suffixed ids already handled elsewhere. For
                // example, Check_7_no, Check_7_label and Check_5_2_0 are read as checks "7_no",
                // "7_label" and "5_2_0". They are left unchanged unless AllChecks happens to hold
                // such an id, which is why the other passes still find their cells.
                string checkId = m.Groups[1].Value;
                if (!sm.AllChecks.ContainsKey(checkId)) return m.Value;

                string displayValue = ResolveCheckValue(sm.AllChecks[checkId], userIdNameMap);

                // Is this a single-span checkbox? Look for the open tag.
                var openTag = Regex.Match(html,
                    @"<[^>]*\bid\s*=\s*""Check_" + Regex.Escape(checkId) + @"""[^>]*>",
                    RegexOptions.IgnoreCase);
                bool isCheckboxSpan = openTag.Success &&
                    (openTag.Value.Contains("chk-sym") ||
                     Regex.IsMatch(openTag.Value, @"class\s*=\s*""[^""]*\byn\b"));

                string finalValue;
                // For a check that has `_no` or `_na` cells, the main cell shows only "Yes" or
                // "Ok". For example, "No" leaves the main cell empty or unchecked while the `_no`
                // cell shows it.
                if (hasNoPair.Contains(checkId) || hasNaPair.Contains(checkId))
                {
                    bool isPositive = displayValue.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                                   || displayValue.Equals("Ok",  StringComparison.OrdinalIgnoreCase);
                    if (isCheckboxSpan)
                        finalValue = isPositive ? "&#9745;" : "&#9744;";
                    else
                        finalValue = isPositive ? HtmlEncode(displayValue) : "";
                }
                else if (isCheckboxSpan)
                {
                    // A checkbox span without paired cells is checked for any non-empty answer
                    // other than the negative words. So "N/A" is checked, while "No" or an empty
                    // answer gives the unchecked glyph.
                    bool isNoOrNotOk = displayValue.Equals("No", StringComparison.OrdinalIgnoreCase)
                                    || displayValue.Equals("Not Ok", StringComparison.OrdinalIgnoreCase)
                                    || displayValue.Equals("Not OK", StringComparison.OrdinalIgnoreCase);
                    finalValue = (!string.IsNullOrEmpty(displayValue) && !isNoOrNotOk)
                                ? "&#9745;" : "&#9744;";
                }
                else
                {
                    finalValue = HtmlEncode(displayValue);
                }

                string innerContent = m.Groups[2].Value;
                if (string.IsNullOrEmpty(innerContent))
                {
                    int ii = m.Groups[2].Index - m.Index;
                    string before = m.Value.Substring(0, ii);
                    string after  = m.Value.Substring(ii + m.Groups[2].Length);
                    return before + finalValue + after;
                }
                return m.Value.Replace(innerContent, finalValue);
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // 5. Fixed-row Table_Check templates expose one span per table cell:
        //    id="Check_{sectionId}_{columnIndex}_{rowIndex}"
        //    These must resolve as exact non-empty <td> text. Do not fall back to
        //    positional expansion by column index because later column IDs are
        //    group-local and can collide with earlier table sections.
        html = HydrateFixedTableRowPlaceholders(html, sm, userIdNameMap);

        // 6. Dynamic table sections: TableSection_N – body has data-extra-cols attribute.
        //    Expand rows from ChecksOrdered array (each element is a column of values).
        html = ExpandTableSections(html, sm, userIdNameMap);

        // 7. Attachments/Media: Append media files section
        var mediaHtml = BuildAttachmentsSection(sm);
        // The attachments block is inserted before every closing body tag. A template without one
        // gets no attachments section.
        if (mediaHtml.Length > 0)
        {
            html = Regex.Replace(html, @"</body\s*>", mediaHtml + "\n</body>", RegexOptions.IgnoreCase);
        }

        return html;
    }

    /// <summary>
    /// Handles `Check_{sectionId}_{column}_{row}` cells. TryParse rejects numbers too large for
    /// Int32 and leaves the cell as is. A null from the resolver leaves the template content, while
    /// an empty string clears the cell.
    /// </summary>
    private static string HydrateFixedTableRowPlaceholders(string html, SectionMap sm, Dictionary<int, string> userIdNameMap)
    {
        return Regex.Replace(html,
            @"id\s*=\s*""Check_(\d+)_(\d+)_(\d+)""[^>]*>(.*?)</",
            m =>
            {
                if (!int.TryParse(m.Groups[1].Value, out int sectionId) ||
                    !int.TryParse(m.Groups[2].Value, out int columnIndex) ||
                    !int.TryParse(m.Groups[3].Value, out int templateRowIndex))
                {
                    return m.Value;
                }

                string displayValue = ResolveFixedTableRowPlaceholderValue(sm, sectionId, columnIndex, templateRowIndex, userIdNameMap);
                if (displayValue == null) return m.Value;

                string innerContent = m.Groups[4].Value;
                if (string.IsNullOrEmpty(innerContent))
                {
                    int ii = m.Groups[4].Index - m.Index;
                    string before = m.Value.Substring(0, ii);
                    string after = m.Value.Substring(ii + m.Groups[4].Length);
                    return before + displayValue + after;
                }

                return m.Value.Replace(innerContent, displayValue);
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>
    /// Returns null when the section is not a mapped table or has no rows. It returns an empty
    /// string when the column or row cannot be found, and otherwise the encoded, resolved cell
    /// value.
    /// </summary>
    private static string ResolveFixedTableRowPlaceholderValue(
        SectionMap sm,
        int sectionId,
        int columnIndex,
        int templateRowIndex,
        Dictionary<int, string> userIdNameMap)
    {
        if (!sm.Sections.TryGetValue(sectionId, out SectionEntry section) ||
            !section.IsSectionTable ||
            section.Raw == null)
        {
            return null;
        }

        var checks = section.Raw["Checks"] as JArray;
        var rows = section.Raw["TableConfig"]?["Rows"] as JArray;
        if (checks == null || rows == null || rows.Count == 0) return null;
        // Columns are 1-based against the section's Checks array, so column 1 reads "check_1" with
        // checks[0] as its type definition.
        if (columnIndex <= 0 || columnIndex > checks.Count) return string.Empty;

        // V2 CheckId positions are table-relative: column 1 = template row 0 for first-column tables.
        // Legacy V1 positions are section-log relative: column 1 is rendered row 2 for first-column
        // tables. Non-first-column tables are already table-relative in V1, even when generated from
        // the Table_Check template, so they use the template row position directly.
        int rowIndex = templateRowIndex;
        var firstColumn = checks.Count > 0 ? checks[0] : null;
        bool firstColumnChecks = string.Equals(
            firstColumn?["Type"] != null ? firstColumn["Type"].ToString() : string.Empty,
            "select",
            StringComparison.OrdinalIgnoreCase);
        // When the first column is a select, the row is found by its stored first-column value
        // rather than by position. For example, template row 0 looks for the row whose check_1
        // parses to 1. If no row matches, rowIndex stays -1 and the cell is cleared.
        if (firstColumnChecks)
        {
            rowIndex = -1;
            int v1FirstColumnRows = templateRowIndex + 1;
            for (int i = 0; i < rows.Count; i++)
            {
                var candidateRow = rows[i];
                if (candidateRow == null) continue;
                if (!int.TryParse(candidateRow["check_1"] != null ? candidateRow["check_1"].ToString() : string.Empty, out int storedFirstColumnRow))
                {
                    continue;
                }

                if (storedFirstColumnRow == v1FirstColumnRows)
                {
                    rowIndex = i;
                    break;
                }
            }
        }
        // Example for a non-select first column: Check_4_3_1 reads rows[1]["check_3"] of section 4
        // and formats it with checks[2]'s type and options.
        if (rowIndex < 0 || rowIndex >= rows.Count) return string.Empty;

        var rowData = rows[rowIndex];
        var cellToken = rowData["check_" + columnIndex];
        if (cellToken == null) return string.Empty;
        var columnCheck = checks[columnIndex - 1];
        // Copying the column check and overriding Value lets ResolveCheckValue apply that column's
        // Type and CheckOptions to one cell, without changing the original token.
        var mapped = new JObject(columnCheck as JObject ?? JObject.FromObject(columnCheck))
        {
            ["Value"] = cellToken
        };
        return HtmlEncode(ResolveCheckValue(mapped, userIdNameMap));
    }

    /// <summary>
    /// Expands TableSection_N placeholders with data from ChecksOrdered.
    /// ChecksOrdered is the raw column array from JSON: each element is a column;
    /// only columns whose value is an array contribute rows.
    ///
    /// extraCols from data-extra-cols attribute: prepend N empty td cells per row (with first = S.No).
    /// Rows are placed dynamically based on the maximum array length among all columns.
    /// </summary>
    private static string ExpandTableSections(string html, SectionMap sm, Dictionary<int, string> userIdNameMap)
    {
        // Rebuilds the whole `<tbody id="TableSection_N">` of each table section from the array
        // values in ChecksOrdered. The template's own body rows are discarded; only the first
        // `<td>`'s attributes are reused for every generated cell.
        foreach (var sec in sm.Sections.Values)
        {
            if (!sec.IsSectionTable || sec.ChecksOrdered == null || sec.ChecksOrdered.Count == 0) continue;

            int sid = sec.SectionId;

            string tbodyPattern = @"(<tbody[^>]*\bid\s*=\s*""TableSection_" + sid + @"""[^>]*>)([\s\S]*?)(</tbody\s*>)";
            // Sections whose tbody is absent are skipped, so not every table section needs a
            // dynamic body.
            if (!Regex.IsMatch(html, tbodyPattern, RegexOptions.IgnoreCase)) continue;

            html = Regex.Replace(html, tbodyPattern, match =>
            {
                var openTag = match.Groups[1].Value;
                var innerHtml = match.Groups[2].Value;
                var closeTag = match.Groups[3].Value;

                int extraCols = 0;
                // data-extra-cols adds leading cells, the first holding a 1-based row number.
                // data-trailing-cols adds empty cells at the end. Both default to 0 when absent.
                var extraColsMatch = Regex.Match(openTag, @"data-extra-cols\s*=\s*""(\d+)""", RegexOptions.IgnoreCase);
                if (extraColsMatch.Success)
                    extraCols = int.Parse(extraColsMatch.Groups[1].Value);
                int trailingCols = 0;
                var trailingColsMatch = Regex.Match(openTag, @"data-trailing-cols\s*=\s*""(\d+)""", RegexOptions.IgnoreCase);
                if (trailingColsMatch.Success)
                    trailingCols = int.Parse(trailingColsMatch.Groups[1].Value);

                // Extract template <td> attributes for cloning
                string tdOpenAttrs = "";
                var tdMatch = Regex.Match(innerHtml, @"<td([^>]*)>", RegexOptions.IgnoreCase);
                if (tdMatch.Success)
                    tdOpenAttrs = tdMatch.Groups[1].Value.Trim();

                // Build column data from ChecksOrdered and calculate max rows
                var columns = new List<List<string>>();
                int maxRows = 0;

                foreach (var col in sec.ChecksOrdered)
                {
                    var colValues = new List<string>();
                    var val = col["Value"];
                    // Only array Values produce cells, each item resolved against the column's
                    // type. A non-array column still adds an empty list, so column positions stay
                    // aligned with ChecksOrdered.
                    if (val != null && val.Type == JTokenType.Array)
                    {
                        foreach (var item in (JArray)val)
                        {
                            var clone = new JObject(col as JObject ?? JObject.FromObject(col)) { ["Value"] = item };
                            colValues.Add(HtmlEncode(ResolveCheckValue(clone, userIdNameMap)));
                        }
                    }
                    columns.Add(colValues);
                    if (colValues.Count > maxRows) maxRows = colValues.Count;
                }

                // Row count is the longest column. For example, lengths 3, 1 and 2 give 3 rows,
                // with shorter columns padded by empty cells. If no column has items, the original
                // tbody is kept.
                if (maxRows == 0) return match.Value;

                var sb = new StringBuilder();
                sb.Append(openTag);

                // Build N rows, prepend extraCols empty cells per row
                for (int row = 0; row < maxRows; row++)
                {
                    sb.Append("<tr>");

                    // Prepend extra empty cells (first gets S.No)
                    for (int ec = 0; ec < extraCols; ec++)
                    {
                        sb.Append("<td");
                        if (!string.IsNullOrEmpty(tdOpenAttrs)) sb.Append(" ").Append(tdOpenAttrs);
                        sb.Append(">");
                        sb.Append(ec == 0 ? (row + 1).ToString() : string.Empty);
                        sb.Append("</td>");
                    }

                    foreach (var colData in columns)
                    {
                        string cellVal = row < colData.Count ? colData[row] : "";
                        sb.Append("<td");
                        if (!string.IsNullOrEmpty(tdOpenAttrs)) sb.Append(" ").Append(tdOpenAttrs);
                        sb.Append(">").Append(cellVal).Append("</td>");
                    }

                    for (int trailingCol = 0; trailingCol < trailingCols; trailingCol++)
                    {
                        sb.Append("<td");
                        if (!string.IsNullOrEmpty(tdOpenAttrs)) sb.Append(" ").Append(tdOpenAttrs);
                        sb.Append("></td>");
                    }

                    sb.Append("</tr>");
                }

                sb.Append(closeTag);
                return sb.ToString();

            }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        return html;
    }

    /// <summary>
    /// Swaps in real image sources for `&lt;img data-media-check="Check_{id}"&gt;` tags whose check
    /// has Type static_media and a non-empty Value. A missing MEDIA_SERVER_URL_S3_bucket setting
    /// throws, which aborts the export before any temp file is written.
    /// </summary>
    private static string HydrateStaticMediaImages(string html, SectionMap sm)
    {
        string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL_S3_bucket"];

        if (string.IsNullOrWhiteSpace(mediaServerUrl))
        {
            throw new Exception("Configuration missing: MEDIA_SERVER_URL_S3_bucket is not present or empty.");
        }

        return Regex.Replace(html,
            "<img([^>]*\\bdata-media-check\\s*=\\s*\"(Check_[^\"]+)\"[^>]*?)(\\s*/?)>",
            m =>
            {
                string attrs = m.Groups[1].Value;
                string placeholderId = m.Groups[2].Value;
                string selfClose = m.Groups[3].Value;

                // The regex already requires the "Check_" prefix. Stripping it yields the bare id
                // used in AllChecks.
                string checkId = placeholderId.StartsWith("Check_", StringComparison.OrdinalIgnoreCase)
                    ? placeholderId.Substring("Check_".Length)
                    : placeholderId;

                if (!sm.AllChecks.TryGetValue(checkId, out var chk))
                {
                    return m.Value;
                }

                string type = chk["Type"] != null ? chk["Type"].ToString() : string.Empty;
                if (!string.Equals(type, "static_media", StringComparison.OrdinalIgnoreCase))
                {
                    return m.Value;
                }

                string relativePath = chk["Value"] != null ? chk["Value"].ToString() : string.Empty;
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    return m.Value;
                }

                string src = BuildStaticMediaImageSource(mediaServerUrl, relativePath);

                // Any existing src is removed so the tag ends up with exactly one. A trailing
                // slash is removed because selfClose already carries it.
                string cleanedAttrs = Regex.Replace(attrs, @"\s+src\s*=\s*""[^""]*""", string.Empty, RegexOptions.IgnoreCase);
                cleanedAttrs = Regex.Replace(cleanedAttrs, @"\s*/\s*$", string.Empty, RegexOptions.IgnoreCase);
                // The class token is renamed and data-media-check is dropped, so the rebuilt tag
                // no longer matches this pattern.
                cleanedAttrs = Regex.Replace(cleanedAttrs, @"\bmedia-img\b", "hydrated-media-img", RegexOptions.IgnoreCase);
                cleanedAttrs = Regex.Replace(cleanedAttrs, @"\bdata-media-check\s*=\s*""[^""]*""", string.Empty, RegexOptions.IgnoreCase);

                return "<img" + cleanedAttrs + " src=\"" + src + "\"" + selfClose + ">";
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>
    /// Fills `Check_{id}_box` elements for checkbox checks only: a resolved "Yes" gives a
    /// check-mark entity, anything else clears the content. Unknown ids and other types keep their
    /// template markup.
    /// </summary>
    private static string HydrateCheckboxBoxes(string html, SectionMap sm, Dictionary<int, string> userIdNameMap)
    {
        return Regex.Replace(html,
            "id\\s*=\\s*\"Check_([^\"']+)_box\"[^>]*>(.*?)</",
            m =>
            {
                string checkId = m.Groups[1].Value;
                if (!sm.AllChecks.TryGetValue(checkId, out var check))
                {
                    return m.Value;
                }

                string type = check["Type"] != null ? check["Type"].ToString() : string.Empty;
                if (!string.Equals(type, "checkbox", StringComparison.OrdinalIgnoreCase))
                {
                    return m.Value;
                }

                var resolvedValue = ResolveCheckValue(check, userIdNameMap);
                string symbol = resolvedValue.Equals("Yes", StringComparison.OrdinalIgnoreCase) ? "&#10003;" : string.Empty;

                string innerContent = m.Groups[2].Value;
                if (string.IsNullOrEmpty(innerContent))
                {
                    int insertPos = m.Groups[2].Index - m.Index;
                    string before = m.Value.Substring(0, insertPos);
                    string after = m.Value.Substring(insertPos + m.Groups[2].Length);
                    return before + symbol + after;
                }

                return m.Value.Replace(innerContent, symbol);
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    #endregion

    #region Attachments

    private static string BuildAttachmentsSection(SectionMap sm)
    {
        // The media setting is trimmed of trailing slashes and given exactly one. Each file value
        // is then trimmed of leading slashes, so "base/" plus "/a/b.png" gives "base/a/b.png".
        string mediaServerUrl = (ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty).TrimEnd('/') + "/";

        var sectionSb = new StringBuilder();
        bool hasAnyAttachments = false;

        // Sections are processed in ascending SectionId. In each section, SectionFiles come first,
        // then answers from checks of type "file".
        foreach (var sec in sm.Sections.Values.OrderBy(s => s.SectionId))
        {
            var imageLinks = new List<string>();
            var fileSb = new StringBuilder();

            // Collect SectionFiles
            if (sec.Raw != null && sec.Raw["SectionFiles"] is JArray sFiles)
            {
                foreach (var f in sFiles)
                {
                    string fVal = f["Value"]?.ToString();
                    if (string.IsNullOrWhiteSpace(fVal)) continue;
                    string fullFUrl = HtmlEncode(mediaServerUrl + fVal.TrimStart('/'));

                    string fType = f["FileType"]?.ToString() ?? string.Empty;
                    // A section file counts as an image when its FileType is "Image" or its path
                    // ends in a known image extension. Every other file becomes a link showing its
                    // file name.
                    if (string.Equals(fType, "Image", StringComparison.OrdinalIgnoreCase) ||
                        Regex.IsMatch(fVal, @"\.(jpg|jpeg|png|gif|bmp|webp|heic)$", RegexOptions.IgnoreCase))
                    {
                        imageLinks.Add($"<a href='{fullFUrl}' target='_blank'><img src='{fullFUrl}' style='width:300px;height:300px;object-fit:contain;display:block;margin:0 auto;border:1px solid #ddd;'/></a>");
                    }
                    else
                    {
                        fileSb.Append($"<div style='margin:2px 0;'>")
                              .Append($"<a href='{fullFUrl}' target='_blank'>{HtmlEncode(Path.GetFileName(fVal))}</a>")
                              .Append("</div>");
                    }
                }
            }

            // Collect check file upload answers
            foreach (var chk in sec.ChecksOrdered)
            {
                if (!string.Equals(chk["Type"]?.ToString(), "file", StringComparison.OrdinalIgnoreCase))
                    continue;
                var val = chk["Value"];
                if (val == null || val.Type == JTokenType.Null) continue;

                var raws = new List<string>();
                // A file check's Value may be one path or an array of paths. Nulls and blank
                // entries are skipped either way.
                if (val.Type == JTokenType.Array)
                {
                    foreach (var item in (JArray)val)
                    {
                        if (item != null && item.Type != JTokenType.Null && !string.IsNullOrWhiteSpace(item.ToString()))
                            raws.Add(item.ToString());
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(val.ToString()))
                        raws.Add(val.ToString());
                }

                foreach (var raw in raws)
                {
                    string fullUrl = HtmlEncode(mediaServerUrl + raw.TrimStart('/'));
                    bool isImage = Regex.IsMatch(raw, @"\.(jpg|jpeg|png|gif|bmp|webp|heic)$", RegexOptions.IgnoreCase);

                    if (isImage)
                    {
                        imageLinks.Add($"<a href='{fullUrl}' target='_blank'><img src='{fullUrl}' style='width:300px;height:300px;object-fit:contain;display:block;margin:0 auto;border:1px solid #ddd;'/></a>");
                    }
                    else
                    {
                        fileSb.Append($"<div style='margin:2px 0;'>")
                              .Append($"<a href='{fullUrl}' target='_blank'>{HtmlEncode(Path.GetFileName(raw))}</a>")
                              .Append("</div>");
                    }
                }
            }

            // Render section attachments if they exist
            if (imageLinks.Count > 0 || fileSb.Length > 0)
            {
                hasAnyAttachments = true;

                // Non-image files share a single row
                if (fileSb.Length > 0)
                {
                    sectionSb.Append($"<tr><td colspan='2' style='padding:3px 6px;font-size:9px;border:1px solid #ccc;'>")
                      .Append(fileSb)
                      .Append("</td></tr>");
                }

                // Page-wide image table rows spanning full width
                if (imageLinks.Count > 0)
                {
                    foreach (var img in imageLinks)
                    {
                        sectionSb.Append($"<tr><td colspan='2' style='padding:6px;border:1px solid #ccc;text-align:center;'>")
                          .Append(img)
                          .Append("</td></tr>");
                    }
                }
            }
        }

        // Returns an empty string when no section has attachments, so the caller adds nothing to
        // the body.
        if (!hasAnyAttachments) return string.Empty;

        return "<div style='margin-top:12px;font-family:Arial,sans-serif;page-break-inside:avoid;'>" +
               "<table style='width:100%;border-collapse:collapse;font-size:9px;'>" +
               "<tr><th colspan='2' style='background:#444444;color:#ffffff;padding:4px 6px;text-align:left;font-size:10px;-webkit-print-color-adjust:exact;print-color-adjust:exact;'>Attachments</th></tr>" +
               sectionSb.ToString() +
               "</table></div>";
    }
    #endregion

    #region Checklist table body (for ChecklistTableBody placeholder)

    /// <summary>
    /// Builds four-column rows (running number, area, status, remark) for the ChecklistTableBody
    /// placeholder. Sections are sorted by Rank, with a missing Rank counting as 0 and ties keeping
    /// JSON order. The numbering continues across sections.
    /// </summary>
    private static string BuildChecklistTableBody(JToken root, Dictionary<int, string> userIdNameMap = null, HashSet<string> skipSectionTypes = null)
    {
        if (root == null) return string.Empty;

        var sections = root["Sections"] as JArray;
        if (sections == null) return string.Empty;

        // If no explicit skip filter passed, apply default: skip signature and date sections
        if (skipSectionTypes == null)
        {
            skipSectionTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "signature", "date"
            };
        }

        var trSb = new StringBuilder();
        int sno = 1;

        foreach (var section in sections.OrderBy(s => s["Rank"] != null ? s["Rank"].Value<int>() : 0))
        {
            string sType = section["SectionType"] != null ? section["SectionType"].ToString().ToLower() : string.Empty;

            // Section type filtering — honour skipSectionTypes set
            if (!string.IsNullOrEmpty(sType) && skipSectionTypes.Contains(sType)) continue;

            var checksArray = section["Checks"] as JArray;
            // A section with no checks is skipped completely, including its heading row.
            if (checksArray == null || !checksArray.Any()) continue;

            string secName = section["SectionName"] != null ? section["SectionName"].ToString().Trim() : string.Empty;
            trSb.AppendLine("<tr class=\"section-row\"><td colspan=\"4\">" + HtmlEncode(secName) + "</td></tr>");

            // Checks are grouped by LayoutMetadata.RowNumber and ordered by ColumnOrder; missing
            // values count as 0. Checks labelled exactly "Remarks" are excluded from the answer
            // columns.
            foreach (var rowGroup in checksArray
                .GroupBy(c => c["LayoutMetadata"] != null && c["LayoutMetadata"]["RowNumber"] != null ? c["LayoutMetadata"]["RowNumber"].Value<int>() : 0)
                .OrderBy(g => g.Key))
            {
                var checksInRow = rowGroup.OrderBy(c => c["LayoutMetadata"] != null && c["LayoutMetadata"]["ColumnOrder"] != null ? c["LayoutMetadata"]["ColumnOrder"].Value<int>() : 0).ToList();

                // Exclude remarks checks from section-level mapping
                var filteredChecks = checksInRow.Where(c => !IsRemarksCheck(c)).ToList();

                // Prepare parallel chunking if any check in the layout is an Array
                if (filteredChecks.Any(q => q["Value"]?.Type == JTokenType.Array))
                {
                    // Find array in corresponding filteredChecks list
                    JArray area = null;
                    JArray status = null;
                    JArray remarksArray = null;

                    // In array mode, the first non-remarks check supplies areas and the second
                    // supplies statuses. The area array's length sets the row count, so an array
                    // in the second column alone yields no rows.
                    if (filteredChecks.Count > 0 && filteredChecks[0]["Value"]?.Type == JTokenType.Array)
                        area = (JArray)filteredChecks[0]["Value"];
                    if (filteredChecks.Count > 1 && filteredChecks[1]["Value"]?.Type == JTokenType.Array)
                        status = (JArray)filteredChecks[1]["Value"];

                    // Find remarks independently from the full checksInRow list
                    var remarksCheck = checksInRow.FirstOrDefault(c => IsRemarksCheck(c));
                    if (remarksCheck != null && remarksCheck["Value"]?.Type == JTokenType.Array)
                        remarksArray = (JArray)remarksCheck["Value"];

                    int maxRows = area?.Count ?? 0;

                    for (int i = 0; i < maxRows; i++)
                    {
                        // Array cells are printed as their raw JSON text, without option-text
                        // lookup.
                        string areaVal = area != null && area.Count > i ? area[i].ToString() : "";
                        string statusVal = status != null && status.Count > i ? status[i].ToString() : "";
                        string remarkVal = remarksArray != null && remarksArray.Count > i ? remarksArray[i].ToString() : "";

                        trSb.AppendLine("<tr class=\"check-row\"><td class=\"col-sno\">" + sno + ".</td><td class=\"col-area\">" + HtmlEncode(areaVal) + "</td><td class=\"col-status\">" + HtmlEncode(statusVal) + "</td><td class=\"col-remark\">" + HtmlEncode(remarkVal) + "</td></tr>");
                        sno++;
                    }
                }
                else
                {
                    foreach (var chk in filteredChecks)
                    {
                        int colOrder = chk["LayoutMetadata"] != null && chk["LayoutMetadata"]["ColumnOrder"] != null
                            ? chk["LayoutMetadata"]["ColumnOrder"].Value<int>() : 0;
                        string checkLabel = chk["Check"] != null ? chk["Check"].ToString().Trim() : string.Empty;

                        string statusVal = ResolveCheckValue(chk, userIdNameMap);

                        string remarkVal = "";
                        // The remarks check for this answer sits in the next column
                        var remarksCheck = checksInRow.FirstOrDefault(c => IsRemarksCheck(c) && (c["LayoutMetadata"]?["ColumnOrder"]?.Value<int>() ?? -1) == (colOrder + 1));
                        if (remarksCheck != null)
                        {
                            remarkVal = ResolveCheckValue(remarksCheck, userIdNameMap);
                        }

                        trSb.AppendLine("<tr class=\"check-row\"><td class=\"col-sno\">" + sno + ".</td><td class=\"col-area\">" + HtmlEncode(checkLabel) + "</td><td class=\"col-status\">" + HtmlEncode(statusVal) + "</td><td class=\"col-remark\">" + HtmlEncode(remarkVal) + "</td></tr>");
                        sno++;
                    }
                }
            }
        }
        return trSb.ToString();
    }
    #endregion

    #region Checkbox list body (for CheckboxListBody placeholder)
    /// <summary>
    /// Lists every non-signature check per section as a label with a box. Text checks show "label :
    /// value" with an empty box. Other types show the checked glyph only when the resolved value is
    /// exactly "Yes" (case-sensitive). No user map is passed, so user associations show their raw
    /// values.
    /// </summary>
    private static string BuildCheckboxListBody(JToken root)
    {
        if (root == null) return string.Empty;

        var sections = root["Sections"] as JArray;
        if (sections == null) return string.Empty;

        var sb = new StringBuilder();

        foreach (var section in sections.OrderBy(s => s["Rank"] != null ? s["Rank"].Value<int>() : 0))
        {
            string sType = section["SectionType"] != null ? section["SectionType"].ToString().ToLower() : "";
            if (sType == "signature") continue;

            string sName = section["SectionName"] != null ? section["SectionName"].ToString() : "";
            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<div class='section-title'>" + HtmlEncode(sName) + "</div>");

            var checks = section["Checks"] as JArray;
            if (checks != null)
            {
                foreach (var chk in checks)
                {
                    string cType = chk["Type"] != null ? chk["Type"].ToString().ToLower() : "";
                    if (cType == "signature") continue;

                    string label = chk["Check"] != null ? chk["Check"].ToString() : "";
                    string valueStr = ResolveCheckValue(chk);

                    if (cType == "text")
                    {
                        sb.AppendLine("<table class='check-row'><tr>" +
                                      "<td class='check-text'>" + HtmlEncode(label) + " : <span class='inline-value'>" + HtmlEncode(valueStr) + "</span></td>" +
                                      "<td class='check-box'></td>" +
                                      "</tr></table>");
                    }
                    else
                    {
                        string symbol = (valueStr == "Yes") ? "☑" : "☐";
                        sb.AppendLine("<table class='check-row'><tr>" +
                                      "<td class='check-text'>" + HtmlEncode(label) + "</td>" +
                                      "<td class='check-box'>" + symbol + "</td>" +
                                      "</tr></table>");
                    }
                }
            }
            sb.AppendLine("</div>");
        }
        return sb.ToString();
    }
    #endregion

    #region Availability checklist ({ChecklistTableV2})
    /// <summary>
    /// Builds availability rows for `{ChecklistTableV2}` and skips signature and text sections.
    /// Table sections read TableConfig rows. Other sections read checks in pairs, with the first of
    /// each pair giving label and code and the second giving remarks. One running number spans the
    /// whole table.
    /// </summary>
    private static string BuildChecklistTable(JToken root)
    {
        if (root == null) return string.Empty;

        var sections = root["Sections"] as JArray;
        if (sections == null) return string.Empty;

        var sb = new StringBuilder();
        int sno = 1;

        foreach (var section in sections)
        {
            bool isTable = section["IsSectionTable"] != null && section["IsSectionTable"].Value<bool>();
            string sectionType = section["SectionType"] != null ? section["SectionType"].ToString().ToLower() : "";

            if (sectionType == "signature" || sectionType == "text") continue;

            if (isTable)
            {
                var tableConfig = section["TableConfig"];
                var rows = tableConfig != null ? tableConfig["Rows"] : null;
                if (rows != null)
                {
                    foreach (var row in rows)
                    {
                        string area = row["check_1"] != null ? row["check_1"].ToString() : "";
                        // A row without check_4 reads availability from check_2 (1 = Available, 2
                        // = Not Available) and remarks from check_3. Otherwise status comes from
                        // check_3 (1 = Ok, 2 = Not Ok) and remarks from check_4. Any other code
                        // leaves the status blank.
                        bool is4Checks = row["check_4"] == null;
                        string avail = "";
                        string remarks = "";

                        if (is4Checks)
                        {
                            if (row["check_2"] != null)
                            {
                                string strAvail = row["check_2"].ToString();
                                if (strAvail == "1") avail = "Available";
                                else if (strAvail == "2") avail = "Not Available";
                            }
                            remarks = row["check_3"] != null ? row["check_3"].ToString() : "";
                        }
                        else
                        {
                            if (row["check_3"] != null)
                            {
                                string strStatus = row["check_3"].ToString();
                                if (strStatus == "1") avail = "Ok";
                                else if (strStatus == "2") avail = "Not Ok";
                            }
                            remarks = row["check_4"] != null ? row["check_4"].ToString() : "";
                        }

                        sb.AppendLine("<tr>" +
                                      "<td class='col-sno'>" + sno + ".</td>" +
                                      "<td class='col-area'>" + HtmlEncode(area) + "</td>" +
                                      "<td class='col-status'>" + HtmlEncode(avail) + "</td>" +
                                      "<td class='col-remark'>" + HtmlEncode(remarks) + "</td>" +
                                      "</tr>");
                        sno++;
                    }
                }
            }
            else
            {
                var checksArray = section["Checks"] as JArray;
                if (checksArray != null)
                {
                    // With an odd number of checks, the last pair has no second element, so its
                    // remarks cell is empty.
                    for (int i = 0; i < checksArray.Count; i += 2)
                    {
                        var area = checksArray.Count > i ? checksArray[i] : null;
                        var val = checksArray.Count > i + 1 ? checksArray[i + 1] : null;

                        string areaStr = area?["Check"] != null ? area["Check"].ToString() : "";
                        string statusStr = "";
                        string valStr = area?["Value"] != null ? area["Value"].ToString() : "";

                        // Calc status text if it's standard select or radio
                        if (valStr == "1") statusStr = "Available";
                        else if (valStr == "2") statusStr = "Not Available";

                        string remarks = val?["Value"] != null ? val["Value"].ToString() : "";

                        sb.AppendLine("<tr>" +
                                      "<td class='col-sno'>" + sno + ".</td>" +
                                      "<td class='col-area'>" + HtmlEncode(areaStr) + "</td>" +
                                      "<td class='col-status'>" + HtmlEncode(statusStr) + "</td>" +
                                      "<td class='col-remark'>" + HtmlEncode(remarks) + "</td>" +
                                      "</tr>");
                        sno++;
                    }
                }
            }
        }
        return sb.ToString();
    }
    #endregion

    #region Compliance checklist ({ChecklistTableV3})

    /// <summary>
    /// Builds compliance rows for `{ChecklistTableV3}`, skipping text, signature and comment
    /// sections. Each named section gets a header row spanning 8 columns. Checks are read in groups
    /// of four: question, detail, date and remarks.
    /// </summary>
    private static string BuildChecklistTableV3(JToken root)
    {
        if (root == null) return string.Empty;

        var sections = root["Sections"] as JArray;
        if (sections == null) return string.Empty;

        var sb = new StringBuilder();

        foreach (var section in sections)
        {
            string sectionType = section["SectionType"] != null ? section["SectionType"].ToString().ToLower() : "";
            if (sectionType == "text" || sectionType == "signature" || sectionType == "comment") continue;

            string sectionName = section["SectionName"] != null ? section["SectionName"].ToString() : "";
            if (!string.IsNullOrWhiteSpace(sectionName))
            {
                sb.AppendLine("<tr><td colspan='8' style='font-weight:bold;font-style:italic;'>" + HtmlEncode(sectionName) + "</td></tr>");
            }

            var checksArray = section["Checks"] as JArray;
            if (checksArray != null)
            {
                // Each row spans 4 checks: the question (its value is the status 1/2/3),
                // a free-text value, a date and remarks
                for (int i = 0; i < checksArray.Count; i += 4)
                {
                    var q = checksArray.Count > i ? checksArray[i] : null;
                    var detail = checksArray.Count > i + 1 ? checksArray[i + 1] : null;
                    var dateVal = checksArray.Count > i + 2 ? checksArray[i + 2] : null;
                    var remarks = checksArray.Count > i + 3 ? checksArray[i + 3] : null;

                    string question = q?["Check"] != null ? q["Check"].ToString() : "";
                    string statusStrVal = q?["Value"] != null ? q["Value"].ToString() : "";

                    string comp = "";
                    string nonComp = "";
                    string notApp = "";
                    string checkmarkSvg = "<svg width=\"12\" height=\"12\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"black\" stroke-width=\"4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"20 6 9 17 4 12\"></polyline></svg>";
                    // The question's value decides which of the three columns shows the tick SVG:
                    // 1 goes to compliant, 2 to non-compliant, 3 to not applicable. Any other
                    // value leaves all three empty.
                    if (statusStrVal == "1") comp = checkmarkSvg;
                    else if (statusStrVal == "2") nonComp = checkmarkSvg;
                    else if (statusStrVal == "3") notApp = checkmarkSvg;

                    string detailText = detail?["Value"] != null ? detail["Value"].ToString() : "";

                    string formattedDate = "";
                    // The date is parsed and formatted with the current culture, and no time-zone
                    // conversion is applied. Unparseable dates leave the cell empty.
                    if (dateVal?["Value"] != null && DateTime.TryParse(dateVal["Value"].ToString(), out var parsedDate))
                    {
                        formattedDate = parsedDate.ToString("dd-MMM-yyyy");
                    }

                    string rmks = remarks?["Value"] != null ? remarks["Value"].ToString() : "";

                    sb.AppendLine("<tr>" +
                                  "<td style='text-align:center;'></td>" +
                                  "<td>" + HtmlEncode(question) + "</td>" +
                                  "<td>" + HtmlEncode(detailText) + "</td>" +
                                  "<td>" + HtmlEncode(formattedDate) + "</td>" +
                                  "<td style='text-align:center;'>" + comp + "</td>" +
                                  "<td style='text-align:center;'>" + nonComp + "</td>" +
                                  "<td style='text-align:center;'>" + notApp + "</td>" +
                                  "<td>" + HtmlEncode(rmks) + "</td>" +
                                  "</tr>");
                }
            }
        }
        return sb.ToString();
    }
    #endregion

    #region Physical / PCD register ({ChecklistTableV5})

    /// <summary>
    /// Builds register rows for `{ChecklistTableV5}` from two table sections found by name: one
    /// containing "physical" and one containing "pcd", ignoring case. If several match, the last
    /// wins. A name containing both words counts as physical.
    /// </summary>
    private static string BuildChecklistTableV5(JToken root)
    {
        if (root == null) return string.Empty;

        var sections = root["Sections"] as JArray;
        if (sections == null) return string.Empty;

        JToken physicalSect = null;
        JToken pcdSect = null;

        foreach (var section in sections)
        {
            string name = section["SectionName"] != null ? section["SectionName"].ToString().ToLower() : "";
            if (name.Contains("physical")) physicalSect = section;
            else if (name.Contains("pcd")) pcdSect = section;
        }

        var sb = new StringBuilder();

        var physRows = physicalSect != null ? physicalSect["TableConfig"]?["Rows"] as JArray : null;
        var pcdRows = pcdSect != null ? pcdSect["TableConfig"]?["Rows"] as JArray : null;

        // Rows of the two sections are paired by index, and the longer section sets the count, so
        // a shorter section contributes empty cells.
        int maxRows = Math.Max(physRows != null ? physRows.Count : 0, pcdRows != null ? pcdRows.Count : 0);

        for (int i = 0; i < maxRows; i++)
        {
            var pRow = physRows != null && i < physRows.Count ? physRows[i] : null;
            var prcRow = pcdRows != null && i < pcdRows.Count ? pcdRows[i] : null;

            // FormatDate returns DefaultNaValue for unparseable text, so the date column can show
            // it. A missing check_1 gives an empty cell instead.
            string date = pRow?["check_1"] != null ? FormatDate(pRow["check_1"].ToString()) : "";
            string receivedBy = pRow?["check_2"] != null ? pRow["check_2"].ToString() : "";
            string storedBy = pRow?["check_3"] != null ? pRow["check_3"].ToString() : "";
            string codeExp = pRow?["check_4"] != null ? pRow["check_4"].ToString() : "";
            string codeMy = pRow?["check_5"] != null ? pRow["check_5"].ToString() : "";

            string periodicInspBy = prcRow?["check_3"] != null ? prcRow["check_3"].ToString() : "";
            string periodicRemarks = prcRow?["check_4"] != null ? prcRow["check_4"].ToString() : "";
            string periodicCond = prcRow?["check_5"] != null ? prcRow["check_5"].ToString() : "";

            string sig = "";
            // The signature is taken from the physical row's check_6 when that is a JSON object,
            // otherwise from the PCD row's. The signature date is omitted when it equals
            // DefaultNaValue.
            var sigToken = (pRow?["check_6"] != null && pRow["check_6"].Type == JTokenType.Object) ? pRow["check_6"] :
                           ((prcRow?["check_6"] != null && prcRow["check_6"].Type == JTokenType.Object) ? prcRow["check_6"] : null);

            if (sigToken != null)
            {
                string sName = sigToken["SignedUserName"]?.ToString() ?? "";
                string sDate = sigToken["SignedDateAndTime"]?.ToString() ?? "";
                string formattedSignatureDate = !string.IsNullOrWhiteSpace(sDate) ? FormatDate(sDate) : "";

                sig = HtmlEncode(sName);
                if (!string.IsNullOrWhiteSpace(formattedSignatureDate) && formattedSignatureDate != DefaultNaValue)
                {
                    sig += "<br/>" + HtmlEncode(formattedSignatureDate);
                }
            }

            sb.AppendLine("<tr>" +
                          "<td>" + (i + 1) + "</td>" +
                          "<td>" + HtmlEncode(date) + "</td>" +
                          "<td>" + HtmlEncode(receivedBy) + "</td>" +
                          "<td>" + HtmlEncode(storedBy) + "</td>" +
                          "<td>" + HtmlEncode(codeExp) + "</td>" +
                          "<td>" + HtmlEncode(codeMy) + "</td>" +
                          "<td>" + HtmlEncode(periodicInspBy) + "</td>" +
                          "<td>" + HtmlEncode(periodicRemarks) + "</td>" +
                          "<td>" + HtmlEncode(periodicCond) + "</td>" +
                          "<td>" + sig + "</td>" +
                          "</tr>");
        }

        return sb.ToString();
    }
    #endregion

    #region Signature body (for SignatureBody placeholder)
    /// <summary>
    /// Emits one `&lt;td&gt;` per signature check, with the signer name in the line span and the
    /// check title below it. No `&lt;tr&gt;` is written, so the template must supply the row around
    /// the placeholder.
    /// </summary>
    private static string BuildSignatureBody(JToken root)
    {
        if (root == null) return string.Empty;

        var sections = root["Sections"] as JArray;
        if (sections == null) return string.Empty;

        var sb = new StringBuilder();
        foreach (var section in sections)
        {
            string sType = section["SectionType"] != null ? section["SectionType"].ToString().ToLower() : string.Empty;
            if (sType != "signature") continue;

            var checksArray = section["Checks"] as JArray;
            if (checksArray != null)
            {
                foreach (var chk in checksArray)
                {
                    string cType = chk["Type"] != null ? chk["Type"].ToString().ToLower() : string.Empty;
                    if (cType != "signature") continue;

                    string checkTitle = chk["Check"] != null ? chk["Check"].ToString().Trim() : string.Empty;
                    string sigName = string.Empty;

                    if (chk["SignatureConfiguration"] != null && chk["SignatureConfiguration"]["SignedUserName"] != null)
                    {
                        sigName = chk["SignatureConfiguration"]["SignedUserName"].ToString();
                    }

                    sb.AppendLine("<td><span class=\"sig-line\">" + HtmlEncode(sigName) + "</span><span class=\"sig-name\">" + HtmlEncode(checkTitle) + "</span></td>");
                }
            }
        }
        return sb.ToString();
    }
    #endregion

    #region Approval Signature Body (BaseSection / BoomLift)
    /// <summary>
    /// Writes a four-cell row per check in signature sections, without filtering by check Type. The
    /// third cell is always empty, and the date is the stored text without formatting.
    /// </summary>
    private static string BuildApprovalSignatureBody(JToken root)
    {
        if (root == null) return string.Empty;

        var sections = root["Sections"] as JArray;
        if (sections == null) return string.Empty;

        var sb = new StringBuilder();
        foreach (var section in sections)
        {
            string sType = section["SectionType"] != null ? section["SectionType"].ToString().ToLower() : "";
            if (sType != "signature") continue;

            var checksArray = section["Checks"] as JArray;
            if (checksArray != null)
            {
                foreach (var chk in checksArray)
                {
                    string cCheck = chk["Check"] != null ? chk["Check"].ToString() : "";

                    string sigName = "";
                    string sigDate = "";

                    var sigConfig = chk["SignatureConfiguration"];
                    if (sigConfig != null)
                    {
                        sigName = sigConfig["SignedUserName"] != null ? sigConfig["SignedUserName"].ToString() : "";
                        sigDate = sigConfig["SignedDateAndTime"] != null ? sigConfig["SignedDateAndTime"].ToString() : "";
                    }

                    sb.AppendLine("<tr class='approval-row'><td>" + HtmlEncode(cCheck) + "</td><td>" + HtmlEncode(sigName) + "</td><td></td><td>" + HtmlEncode(sigDate) + "</td></tr>");
                }
            }
        }
        return sb.ToString();
    }
    #endregion

    #region Value resolution

    /// <summary>
    /// Detects "Remarks" check exactly—no fuzzy matching.
    /// </summary>
    private static bool IsRemarksCheck(JToken chk)
    {
        // The label is trimmed and compared with "Remarks" ignoring case. A label such as
        // "Remarks:" or "Remark" is not treated as remarks.
        string checkLabel = chk["Check"] != null
            ? chk["Check"].ToString().Trim()
            : string.Empty;

        // Exact match ignoring case
        return string.Equals(checkLabel, "Remarks", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the Value from a V2 check token.
    ///
    /// Rules:
    ///  - checkbox  : true/false → "Yes" / "No"
    ///  - radio / select (single value):
    ///        value matches an OptionId in CheckOptions → OptionText;
    ///        if not found, return raw string (e.g. already a label)
    ///  - radio / select / multiselect (array):
    ///        each element → OptionText; join with ", "
    ///  - date → dd-MMM-yyyy, or empty when unparseable
    ///  - time → hh:mm tt
    ///  - module-association to Users → user names from userIdNameMap
    ///  - everything else → raw value string
    /// </summary>
    private static string ResolveCheckValue(JToken chk, Dictionary<int, string> userIdNameMap = null)
    {
        var rawVal = chk["Value"];
        // A check with no Value property resolves to an empty string, which every caller treats as
        // unanswered.
        if (rawVal == null) return "";

        string type = chk["Type"] != null ? chk["Type"].ToString().ToLower() : "";

        // --- checkbox ---
        if (type == "checkbox")
        {
            bool isChecked = IsChecked(rawVal);
            return isChecked ? "Yes" : "No";
        }

        // --- radio / select ---
        if (type == "radio" || type == "select")
        {
            var options = chk["CheckOptions"] as JArray;

            // Value might be a number (OptionId) or already the option text
            if (rawVal.Type == JTokenType.Array)
            {
                // Several options stored as array
                var texts = ResolveOptionTextsFromArray(rawVal as JArray, options);
                // An array that yields no texts, such as an empty array, falls back to the array's
                // JSON text.
                return texts.Count > 0 ? string.Join(", ", texts) : rawVal.ToString();
            }

            string rawStr = rawVal.ToString();

            if (options != null)
            {
                foreach (var opt in options)
                {
                    var optId = opt["OptionId"];
                    // OptionIds are compared as strings, so the number 3 and the text "3" both
                    // match option 3. A matched option without OptionText returns the raw value.
                    if (optId != null && optId.ToString() == rawStr)
                    {
                        var text = opt["OptionText"];
                        return text != null ? text.ToString() : rawStr;
                    }
                }
            }

            // No match: return raw (could be a plain text answer)
            return rawStr;
        }

        // --- multiselect ---
        if (type == "multiselect")
        {
            var options = chk["CheckOptions"] as JArray;
            // A multiselect whose Value is not an array falls through the later type tests,
            // matches none of them, and returns its raw string.
            if (rawVal.Type == JTokenType.Array)
            {
                var texts = ResolveOptionTextsFromArray(rawVal as JArray, options);
                return string.Join(", ", texts);
            }
        }

        // --- date ---
        if (type == "date")
        {
            // Dates use current-culture parsing and no time-zone conversion, and unparseable
            // values return an empty string. This differs from FormatTime, which returns
            // DefaultNaValue.
            if (DateTime.TryParse(rawVal.ToString(), out DateTime dt))
            {
                return dt.ToString("dd-MMM-yyyy");
            }
            return "";
        }

        // --- time ---
        if (type == "time")
        {
            return FormatTime(rawVal.ToString());
        }

        // --- module-association with targetModule = Users ---
        if (type == "module-association")
        {
            var moduleAssociationConfig = chk["CheckConfiguration"]?["ModuleAssociationConfiguration"];
            string targetModule = moduleAssociationConfig?["targetModule"]?.ToString() ?? string.Empty;

            bool isUserAssociation = string.Equals(targetModule, "Users", StringComparison.OrdinalIgnoreCase);
            var mappedIds = new List<int>();

            // Only positive integer ids are collected; others are ignored. With a Users target and
            // a map, [4, 9] where only 4 is mapped gives "NAME, 9". Without a Users target, a map
            // or any ids, the raw value text is returned.
            if (rawVal.Type == JTokenType.Array)
            {
                foreach (var item in (JArray)rawVal)
                {
                    if (int.TryParse(item.ToString(), out int uid) && uid > 0)
                    {
                        mappedIds.Add(uid);
                    }
                }
            }
            else
            {
                if (int.TryParse(rawVal.ToString(), out int uid) && uid > 0)
                {
                    mappedIds.Add(uid);
                }
            }

            if (isUserAssociation && userIdNameMap != null && mappedIds.Count > 0)
            {
                var mappedNames = mappedIds.Select(id =>
                {
                    if (userIdNameMap.TryGetValue(id, out string uName)) return uName;
                    return id.ToString(); // Fallback to ID
                }).ToList();

                return string.Join(", ", mappedNames);
            }
        }

        // --- fallback: return string representation ---
        return rawVal.ToString();
    }

    /// <summary>Converts a JArray of option identifiers (numbers or strings) to option texts.</summary>
    private static List<string> ResolveOptionTextsFromArray(JArray valuesArray, JArray options)
    {
        // Keeps input order and duplicates, and skips null items. Object items use their own
        // OptionText. Other items take the text of the first option with an equal OptionId, or
        // stay as their raw string.
        var result = new List<string>();
        if (valuesArray == null) return result;

        foreach (var item in valuesArray)
        {
            if (item == null || item.Type == JTokenType.Null) continue;

            if (item.Type == JTokenType.Object && item["OptionText"] != null)
            {
                result.Add(item["OptionText"].ToString());
                continue;
            }

            string strVal = item.ToString();
            string resolved = strVal; // fallback

            if (options != null)
            {
                foreach (var opt in options)
                {
                    var optId = opt["OptionId"];
                    if (optId != null && optId.ToString() == strVal)
                    {
                        resolved = opt["OptionText"] != null ? opt["OptionText"].ToString() : strVal;
                        break;
                    }
                }
            }

            result.Add(resolved);
        }
        return result;
    }

    /// <summary>
    /// Boolean tokens use their value. Anything else is checked only when its text, ignoring case,
    /// is "1" or "true", so "yes" counts as unchecked.
    /// </summary>
    private static bool IsChecked(JToken val)
    {
        if (val.Type == JTokenType.Boolean) return val.Value<bool>();
        string s = val.ToString().ToLower();
        return s == "1" || s == "true";
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Null-tolerant wrapper: null or empty input gives an empty string, so callers can encode
    /// optional fields without checks.
    /// </summary>
    private static string HtmlEncode(string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            return WebUtility.HtmlEncode(text);
        }
        return string.Empty;
    }

    /// <summary>
    /// Prefers embedding a local copy of the image as a base64 data URI, with the MIME type chosen
    /// from the file extension. An empty file, a read failure or no local path falls back to a URL
    /// built from the media setting.
    /// </summary>
    private static string BuildStaticMediaImageSource(string mediaServerUrl, string relativePath)
    {
        string localFilePath = TryResolveLocalMediaPath(mediaServerUrl, relativePath);
        if (!string.IsNullOrWhiteSpace(localFilePath) && File.Exists(localFilePath))
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(localFilePath);
                if (bytes != null && bytes.Length > 0)
                {
                    string mimeType = GetImageMimeType(localFilePath);
                    return "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);
                }
            }
            catch
            {
                // Fall back to the original URL-based rendering if the local file cannot be read.
            }
        }

        return CombineMediaUrl(mediaServerUrl, relativePath);
    }

    private static string TryResolveLocalMediaPath(string mediaServerUrl, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return string.Empty;
        }

        string normalizedRelativePath = relativePath.TrimStart('/', '\\');

        string apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
        if (!string.IsNullOrWhiteSpace(apiBaseFolder))
        {
            try
            {
                string bucketPath = GetPathWithinBase(apiBaseFolder, normalizedRelativePath);
                if (!string.IsNullOrEmpty(bucketPath) && File.Exists(bucketPath))
                {
                    return bucketPath;
                }
            }
            catch
            {
                // Ignore and continue to remaining candidates.
            }
        }

        try
        {
            string currentDirectoryPath = GetPathWithinBase(AppDomain.CurrentDomain.BaseDirectory, normalizedRelativePath);
            if (!string.IsNullOrEmpty(currentDirectoryPath) && File.Exists(currentDirectoryPath))
            {
                return currentDirectoryPath;
            }
        }
        catch
        {
            // Ignore and continue to remaining candidates.
        }

        if (string.IsNullOrWhiteSpace(mediaServerUrl))
        {
            return string.Empty;
        }

        if (mediaServerUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            mediaServerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (mediaServerUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The trailing slash makes Uri resolution append the relative path to the last
                // folder instead of replacing that folder. Backslashes are turned into slashes
                // first so the path resolves as URI segments.
                var baseUri = new Uri(mediaServerUrl.EndsWith("/") ? mediaServerUrl : mediaServerUrl + "/");
                var combinedUri = new Uri(baseUri, relativePath.Replace("\\", "/"));
                return GetPathWithinBase(baseUri.LocalPath, combinedUri.LocalPath);
            }
            catch
            {
                return string.Empty;
            }
        }

        try
        {
            return GetPathWithinBase(mediaServerUrl, normalizedRelativePath);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the full path only when it stays under the base folder, comparing
    /// case-insensitively. For example, base "C:\app" with "..\x" resolves to "C:\x", which lacks
    /// the "C:\app\" prefix, so an empty string is returned.
    /// </summary>
    private static string GetPathWithinBase(string baseFolder, string relativePath)
    {
        string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(fullBase, relativePath));
        return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) ? fullPath : string.Empty;
    }

    private static string GetImageMimeType(string path)
    {
        // Unknown extensions give application/octet-stream, which still forms a valid data URI.
        switch ((Path.GetExtension(path) ?? string.Empty).ToLowerInvariant())
        {
            case ".png":
                return "image/png";
            case ".jpg":
            case ".jpeg":
                return "image/jpeg";
            case ".gif":
                return "image/gif";
            case ".bmp":
                return "image/bmp";
            case ".webp":
                return "image/webp";
            case ".svg":
                return "image/svg+xml";
            default:
                return "application/octet-stream";
        }
    }

    /// <summary>
    /// An empty media setting returns the relative path with forward slashes, or its absolute form
    /// when it already is a URI. An http, https or file setting is joined with exactly one slash.
    /// Any other value is treated as a folder and turned into a file URI.
    /// </summary>
    private static string CombineMediaUrl(string mediaServerUrl, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(mediaServerUrl))
        {
            var relativeOnlyUrl = relativePath.Replace("\\", "/");
            if (Uri.TryCreate(relativeOnlyUrl, UriKind.Absolute, out Uri absoluteOnlyUri))
            {
                return absoluteOnlyUri.AbsoluteUri;
            }

            return relativeOnlyUrl;
        }

        if (mediaServerUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            mediaServerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            mediaServerUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            return (mediaServerUrl.TrimEnd('/', '\\') + "/" + relativePath.TrimStart('/', '\\')).Replace("\\", "/");
        }

        return new Uri(Path.Combine(mediaServerUrl, relativePath)).AbsoluteUri;
    }
    #endregion

    /// <summary>
    /// Converts through TimeConverter.LocalTime for the given zone and formats with the DATE_FORMAT
    /// setting. A missing setting means ToString(null), which uses the general date format.
    /// </summary>
    private static string FormatNullableDate(DateTime date, string tz, string fallback)
    {
        return IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(date, tz).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
    }

    /// <summary>
    /// Used for register dates: parsed with the current culture and formatted with
    /// PTW_PDF_DATE_FORMAT, or DefaultNaValue when parsing fails.
    /// </summary>
    private static string FormatDate(string value)
    {
        if (DateTime.TryParse(value, out DateTime dt))
        {
            return dt.ToString(ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"]);
        }
        return DefaultNaValue;
    }

    private static string FormatTime(string value)
    {
        if (DateTime.TryParse(value, out DateTime dt))
        {
            // "hh:mm tt" gives 12-hour time with an AM/PM designator from the current culture.
            return dt.ToString("hh:mm tt");
        }
        return DefaultNaValue;
    }

    /// <summary>
    /// SignedDate is stored already formatted, or as raw text when it could not be parsed, so
    /// consumers only HTML-encode it.
    /// </summary>
    private class InspectionSignatureEntry
    {
        public string Label;
        public string SignedUser;
        public string SignedDate;
    }

    /// <summary>
    /// Read once when the class is first used. It falls back to "N/A" when the DEFAULT_NA_VALUE
    /// setting is missing.
    /// </summary>
    private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "N/A";
}
