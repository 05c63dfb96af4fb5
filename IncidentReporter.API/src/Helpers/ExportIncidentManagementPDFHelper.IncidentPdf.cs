/*
 * Builds an incident PDF. It reads the generator executable and the HTML template from app
 * settings, using an organisation-specific template when that file exists and a shared default
 * when it does not. It then gathers placeholder values into a list of ContentMetaData: encoded
 * incident fields, local-time dates, a banner or heading, rendered config sections, injured
 * persons, the investigation team and history rows. When allowDynamicConfig is false, the template
 * path and that list go straight to PdfDocumentGenerator. Otherwise the placeholders are
 * substituted here, HydrateIncidentSkeleton fills the text further, and the generator renders a
 * temporary HTML file with an empty placeholder list.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    public partial class ExportIncidentManagementPDFHelper
    {
        /// <summary>
        /// Export the Incident data in PDF
        /// </summary>
        /// <param name="incident">input data for PDF creation</param>
        /// <param name="outputAbsoluteFilePath">output full path</param>
        /// <param name="timeZone">user time zone to do conversion</param>
        public static void ExportIncidentPDF(IncidentManagementExportDBO incident, string organisationBannerRelativePath, string organisationName, string outputAbsoluteFilePath, string timeZone, bool isTwoColumnQaEnabled, bool allowDynamicConfig)
        {
            var apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var generatorExecutableFilePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // Path.Combine returns the second part alone when it is a rooted path, so an absolute
            // EXPORT_PDF_EXECUTABLE_FILEPATH ignores API_BASE_FOLDER.
            var generatorExecutableAbsoluteFilePath = Path.Combine(apiBaseFolder, generatorExecutableFilePath);

            var templateRootForlder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            var exportIncidentManagementPdfTemplateFilename = ConfigurationManager.AppSettings["EXPORT_INCIDENT_MANAGEMENT_PDF_TEMPLATE"];
            // The organisation-specific candidate is base folder, template root, organisation id,
            // then file name; for organisation 42 that is base/root/42/filename. It is used only
            // if the existence check below finds it.
            var templateFilePath = Path.Combine(apiBaseFolder, templateRootForlder, incident.IncidentDetails.OrganisationId.ToString(), exportIncidentManagementPdfTemplateFilename);
            var productLogoPath = ConfigurationManager.AppSettings["PRODUCT_LOGO"];

            // For the banner, this base is joined to the relative path by plain concatenation with
            // no separator added, so any slash between them must come from one of the two values.
            var mediaServerBaseUri = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];           

            #region PDF Bronding

            // The shared folder is only consulted when the organisation-specific template file is
            // missing; its file name is the same setting as the preferred one.
            var templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

            // Check if DB path has template 
            if (!File.Exists(templateFilePath))
            {
                // Load Default Template 
                templateFilePath = Path.Combine(apiBaseFolder, templatesFolder, exportIncidentManagementPdfTemplateFilename);
            }

            #endregion

            #region Workflow Section

            // Ends up holding either a linked banner image or an h2 heading, never both.
            string hyperLink = string.Empty;

            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                // The URL is attribute-encoded once and the same encoded value is used for both
                // href and src.
                string bannerURL = HttpUtility.HtmlAttributeEncode(string.Format("{0}{1}", mediaServerBaseUri, organisationBannerRelativePath));
                hyperLink =
                    String.Concat("<a href='", bannerURL, "' target='_blank'><img src='", bannerURL, "' alt='Organisation Banner'></a>");

            }
            else {
                // A null, empty or whitespace banner path falls back to showing the organisation
                // name as a heading.
                hyperLink = string.Format("<h2>{0}</h2>", HttpUtility.HtmlEncode(organisationName));
            }

            // Build dynamic content sections
            var sectionContent = new StringBuilder();
            // When this yields null or has no Sections, the loop is skipped and DynamicSections is
            // filled with an empty string.
            var modifyConfigDO = incident.IncidentDetails.ConfigChecksJson.ToObject<IncidentReporter.DAL.Models.IncidentCheckConfig>();

            if (modifyConfigDO != null && modifyConfigDO.Sections != null)
            {

                // Sort StandAlone sections first
                modifyConfigDO.Sections = modifyConfigDO.Sections
                    .OrderByDescending(s => s.SectionName?.IndexOf("StandAlone", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                // The reordering above is a stable sort on a true/false key, so sections keep
                // their relative order within each group; for A, StandAlone X, B the loop sees
                // StandAlone X, A, B.
                foreach (var section in modifyConfigDO.Sections)
                {
                    // A null name becomes empty, so it matches neither keyword and takes the
                    // headed branch; the heading itself still encodes the original, untrimmed
                    // SectionName.
                    var sectionType = section.SectionName?.Trim() ?? string.Empty;

                    // Any section whose name contains Signature in any letter case is dropped
                    // completely, heading included.
                    if (sectionType.IndexOf("Signature", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;

                    var formattedSectionContent = string.Empty;

                    // StandAlone sections are written with no h4 heading, only their formatted
                    // checks.
                    if (sectionType.IndexOf("StandAlone", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        formattedSectionContent = FormatStandAloneChecks(section, incident.UserIdNameMap);
                    }
                    else
                    {
                        // The row-wise layout is used only when the two-column flag is on and the
                        // section is not a table; table sections, or any section when the flag is
                        // off, go through FormatStandAloneChecks. Both branches emit the same
                        // heading.
                        if (isTwoColumnQaEnabled && !section.IsSectionTable)
                        {
                            sectionContent.AppendFormat("<h4>{0}</h4>", HttpUtility.HtmlEncode(section.SectionName));
                            formattedSectionContent = RenderRowWiseLayout(section, incident.UserIdNameMap);
                        }
                        else {
                            sectionContent.AppendFormat("<h4>{0}</h4>", HttpUtility.HtmlEncode(section.SectionName));
                            formattedSectionContent = FormatStandAloneChecks(section, incident.UserIdNameMap);
                        }

                    }

                    // The heading is appended inside the branch before this, so each section body
                    // follows its own heading.
                    sectionContent.Append(formattedSectionContent);
                }
            }

            StringBuilder areaRowHtml = new StringBuilder();
            string areaRow = string.Empty;

            // With no area name, areaRow stays empty and the AreaRow placeholder removes the whole
            // table row from the output.
            if (!string.IsNullOrWhiteSpace(incident.IncidentDetails.AreaName))
            {
                areaRowHtml.Append("<tr>");
                areaRowHtml.Append("<th>Area</th>");
                areaRowHtml.Append(string.Format("<td>{0}</td>", HttpUtility.HtmlEncode(incident.IncidentDetails.AreaName)));
                areaRowHtml.Append("</tr>");
                areaRow = areaRowHtml.ToString();
            }

            // Text fields are HTML-encoded and replaced with DefaultNaValue only when null; an
            // empty string is kept as empty, and only IncidentDescription treats blank text as
            // missing. Banner, DynamicSections and AreaRow already hold markup and are inserted
            // without further encoding. IncidentDate and IncidentTime use fixed formats instead of
            // DATE_FORMAT; a local time of 14:05 gives 02:05 PM under an English culture.
            var placeholders = new List<ContentMetaData>             
            {
                new ContentMetaData{Placeholder ="IncidentUID", Content = HttpUtility.HtmlEncode(incident.IncidentDetails.Uid??DefaultNaValue)},                
                new ContentMetaData{Placeholder ="CategoryName", Content = HttpUtility.HtmlEncode(incident.IncidentDetails.CategoryName??DefaultNaValue)},
                new ContentMetaData{Placeholder ="StatusName", Content = HttpUtility.HtmlEncode(incident.IncidentDetails.PastTenseStatusName??DefaultNaValue)},
                new ContentMetaData{Placeholder ="CreatedOn", Content = TimeConverter.LocalTime(incident.IncidentDetails.CreatedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"])},
                new ContentMetaData{Placeholder ="ModifiedOn", Content = TimeConverter.LocalTime(incident.IncidentDetails.ModifiedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"])},
                new ContentMetaData{Placeholder ="OrganisationBanner", Content = hyperLink??""},
                new ContentMetaData{Placeholder ="ProductLogo", Content = productLogoPath??""},
                new ContentMetaData{Placeholder ="IncidentDateTime", Content = TimeConverter.LocalTime(incident.IncidentDetails.IncidentDateTime, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"])},
                new ContentMetaData{Placeholder ="DynamicSections", Content = sectionContent.ToString()},
                new ContentMetaData{Placeholder ="SiteName", Content = HttpUtility.HtmlEncode(incident.IncidentDetails.SiteName??DefaultNaValue)},
                new ContentMetaData{Placeholder ="DepartmentName", Content = HttpUtility.HtmlEncode(incident.IncidentDetails.DepartmentName??DefaultNaValue)},
                new ContentMetaData{Placeholder ="TreatmentOfInjuryName", Content = HttpUtility.HtmlEncode(incident.IncidentDetails.TreatmentOfInjury??DefaultNaValue)},
                new ContentMetaData{Placeholder ="ReportedByName", Content = HttpUtility.HtmlEncode(incident.IncidentDetails.ReportedByName??DefaultNaValue)},
                new ContentMetaData{Placeholder ="IncidentDate", Content = TimeConverter.LocalTime(incident.IncidentDetails.IncidentDateTime, timeZone).ToString("dd-MMM-yyyy")},
                new ContentMetaData{Placeholder ="IncidentTime", Content = TimeConverter.LocalTime(incident.IncidentDetails.IncidentDateTime, timeZone).ToString("hh:mm tt")},
                new ContentMetaData{Placeholder ="AreaRow", Content = areaRow??""},
                new ContentMetaData{Placeholder ="IncidentDescription", Content = string.IsNullOrWhiteSpace(incident.IncidentDetails.IncidentDescription)?DefaultNaValue:HttpUtility.HtmlEncode(incident.IncidentDetails.IncidentDescription) },
            };

            // Build injured persons HTML
            string injuredPersonsHtml = incident.IncidentDetails?.InjuredPersons != null &&
                                       incident.IncidentDetails.InjuredPersons.Any()               
                ? "<table class='section-table' style='width:100%'><tr><th>Name</th><th>Gender</th><th>Age</th><th>Experience (Yrs)</th></tr>" +
                    string.Join("", incident.IncidentDetails.InjuredPersons.Select(p =>
                    "<tr>" +
                    $"<td>{(!string.IsNullOrWhiteSpace(p.PersonName) ? HttpUtility.HtmlEncode(p.PersonName) : DefaultNaValue)}</td>" +
                    $"<td>{(!string.IsNullOrWhiteSpace(p.Gender) ? HttpUtility.HtmlEncode(p.Gender) : DefaultNaValue)}</td>" +
                    $"<td>{(p.Age.HasValue ? p.Age.Value.ToString() : DefaultNaValue)}</td>" +
                    $"<td>{(p.YearsOfExperience.HasValue ? p.YearsOfExperience.Value.ToString() : DefaultNaValue)}</td>" +
                    "</tr>")) +
                    "</table>"
                : DefaultNaValue;
            // A null or empty list gives DefaultNaValue alone; otherwise a header row plus one row
            // per person, with each missing name, gender, age or experience shown as
            // DefaultNaValue.
            placeholders.Add(new ContentMetaData { Placeholder = "InjuredPersons", Content = injuredPersonsHtml });

            // Keeps every LevelOne approver and only LevelTwo approvers whose Sequence is above 3,
            // so a LevelTwo approver at sequence 3 is dropped and one at 4 is kept. The result is
            // ordered by Sequence and is an empty list when the chain is null.
            var approverList = incident.IncidentDetails?
                .IncidentApprovers?
                .Where(a => (a.LevelOfApprover == IncidentApproverLevel.LevelTwo && a.Sequence > 3) ||
                            (a.LevelOfApprover == IncidentApproverLevel.LevelOne)
                )
                .OrderBy(a => a.Sequence)
                .ToList()
                ?? new List<IncidentManagementIncidentResponseApproverDTO>();


            var firApprovers = approverList;

            // Build FIR Team Details HTML: single-row comma-separated names (distinct)
            string firTeamDetailHtml = string.Empty;
            // With no approvers, FIRTeamDetails is an empty string, so neither the heading nor the
            // table appears.
            if (firApprovers != null && firApprovers.Any())
            {
                // Names are trimmed before Distinct, which compares case-sensitively and keeps
                // first-seen order; approvers X with a trailing space, Y and X produce X, Y.
                var names = firApprovers
                    .Where(a => !string.IsNullOrWhiteSpace(a.ApproverName))
                    .Select(a => a.ApproverName.Trim())
                    .Distinct()
                    .ToList();

                // When every approver name is blank, the single cell shows DefaultNaValue instead
                // of a list.
                string joined = names.Any() ? string.Join(", ", names) : DefaultNaValue;

                var html = new StringBuilder();
                html.AppendLine("<h4>Investigation Team</h4>");
                html.AppendLine("<table class='section-table' style='width:100%'>");
                html.AppendLine($"<tr><td style='padding:6px;'>{HttpUtility.HtmlEncode(joined)}</td></tr>");
                html.AppendLine("</table>");
                firTeamDetailHtml = html.ToString();
            }

            placeholders.Add(new ContentMetaData { Placeholder = "FIRTeamDetails", Content = firTeamDetailHtml });

            // Similar to InjuredPersons hydration: prepare detailed incident history HTML and pass to template
            string incidentHistoryCommentHtml = string.Empty;

            var historyHtml = new StringBuilder();
            // Each entry with a comment opens a row with date, author and comment, then opens a
            // fourth cell that receives the attachments and is closed afterwards. Entries without
            // a comment have their attachments appended with no surrounding row or cell.
            if (incident.IncidentHistoryDetails != null && incident.IncidentHistoryDetails.Any())
            {
                foreach (var item in incident.IncidentHistoryDetails)
                {
                    bool processedComment = false;
                    // Format date using the exporter's time zone, include time
                    var formattedDate = TimeConverter.LocalTime(item.CreatedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
                    if (!string.IsNullOrWhiteSpace(item.Comments))
                    {
                        processedComment = true;
                        historyHtml.Append("<tr>");
                        historyHtml.Append($"<td>{HttpUtility.HtmlEncode(formattedDate)}</td><td>{HttpUtility.HtmlEncode(item.CommentedByName)}</td><td>{HttpUtility.HtmlEncode(item.Comments)}</td><td>");
                    }

                    // Called for every history item, whether or not it had a comment.
                    AppendHistoryAttachments(historyHtml, item.Attachments, mediaServerBaseUri, PdfUnsupportedImageTypes);


                    if (processedComment)
                    {
                        historyHtml.Append("</td></tr>");
                    }
                }
                // Only set when history items exist; otherwise it stays empty.
                incidentHistoryCommentHtml = historyHtml.ToString();

            }

            // A literal NA is used here rather than DefaultNaValue, and it also applies when items
            // existed but produced only whitespace.
            placeholders.Add(new ContentMetaData { Placeholder = "IncidentHistory", Content = string.IsNullOrWhiteSpace(incidentHistoryCommentHtml) ? "NA" : incidentHistoryCommentHtml });

            #endregion

            // The dynamic path substitutes and hydrates the template text itself; the other path
            // leaves placeholder substitution to the generator.
            if (allowDynamicConfig)
            {
                // Read the entire template to preserve styles, tables, and attributes
                var templateText = File.ReadAllText(templateFilePath, Encoding.UTF8);

                // Apply placeholder replacements
                foreach (var pair in placeholders)
                {
                    // Pairs are applied in list order across the whole text, so text inserted by
                    // an earlier pair is also searched by later ones.
                    templateText = templateText.Replace("{" + pair.Placeholder + "}", pair.Content ?? string.Empty);
                }

                // Hydrate static sections and tables based on incident data
                var sectionMap = BuildIncidentSectionMap(incident.IncidentDetails?.ConfigChecksJson != null
                    ? JsonConvert.SerializeObject(incident.IncidentDetails.ConfigChecksJson)
                    : null);
                // HydrateIncidentSkeleton works on text that already has placeholders replaced.
                // The section map comes from the config JSON serialized back to a string, or null
                // when there is none.
                var hydratedTemplateText = HydrateIncidentSkeleton(templateText, sectionMap, new InvestigationExportDBO { IncidentDetails = incident.IncidentDetails, UserIdNameMap = incident.UserIdNameMap }, timeZone);

                // Write hydrated template to a temp file and generate PDF from it
                var tempHydratedHtmlPath = Path.Combine(Path.GetTempPath(), $"inc_{Guid.NewGuid():N}.html");
                // The GUID in N format makes the temp file name unique for each export within the
                // system temp folder.
                File.WriteAllText(tempHydratedHtmlPath, hydratedTemplateText, Encoding.UTF8);

                // Write debug payload
                var debugData = new
                {
                    allowDynamicConfig,
                    templateFilePath,
                    templateExists = File.Exists(templateFilePath),
                    sectionsCount = modifyConfigDO?.Sections?.Count ?? 0,
                    placeholdersCount = placeholders.Count,
                    placeholders
                };
                // The payload carries the full placeholder list with its contents. templateExists
                // is checked again after the default-template fallback, so it reflects the path
                // actually used.
                var debugJson = JsonConvert.SerializeObject(debugData, Formatting.Indented);
                // The debug file name comes from the output path with only its file extension
                // replaced by "_DEBUG.json", so it never coincides with the output path itself.
                var debugFilePath = Path.ChangeExtension(outputAbsoluteFilePath, null) + "_DEBUG.json";
                File.WriteAllText(debugFilePath, debugJson);

                try
                {
                    // The hydrated file is passed as the template with an empty placeholder list
                    // because substitution is already done; the generator's return value is
                    // discarded.
                    _ = PdfDocumentGenerator.GeneratePdfByTemplate(
                        generatorExecutableAbsoluteFilePath,
                        tempHydratedHtmlPath,
                        new List<ContentMetaData>(),
                        outputAbsoluteFilePath);
                }
                finally
                {
                    // The temp HTML and the debug file are removed even when generation throws, so
                    // exports leave no such files behind.
                    if (File.Exists(tempHydratedHtmlPath)) File.Delete(tempHydratedHtmlPath);
                    if (File.Exists(debugFilePath)) File.Delete(debugFilePath);
                }
            }
            else
            {
                // Generaye and write PDF with default dynamic loader
                _ = PdfDocumentGenerator.GeneratePdfByTemplate(generatorExecutableAbsoluteFilePath, templateFilePath, placeholders, outputAbsoluteFilePath);
            }           
        }
        
    }

}
