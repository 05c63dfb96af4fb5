/*
 * Renders a batch's participant list as a PDF. It finds a template file, first in the
 * organisation's folder and then in the shared folder, and builds HTML for the participant table
 * and for the contractor and faculty rows. A section with no data is hidden through its style
 * placeholder. The template path, the placeholder list and the output path go to
 * PdfDocumentGenerator together with an executable path read from configuration. Text taken from
 * the export data is HTML-encoded first. On success the output path is returned; on failure the
 * error is logged and rethrown.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using DAL = IncidentReporter.DAL.Models;
using NLog;
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Holds only static members, so calls share nothing but the logger.
    /// </summary>
    public class ExportBatchParticipantsHelper
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fallback written wherever a value is missing.
        /// </summary>
        private static readonly string DefaultNaValue = "";

        /// <summary>
        /// Generates the PDF document for a batch participants list.
        /// </summary>
        public static string GenerateBatchParticipantsPDF(int orgId, DAL.Models.BatchExportDataDTO exportData, string outputFilePath)
        {
            // Details and Participants are read null-safely here, so the start message is logged
            // even for partial data.
            _logger.Info("[BatchParticipantsPDF] Export started for Course: {CourseName}, Batch: {BatchName}, Participants: {Count}",
                exportData.Details?.CourseName, exportData.Details?.TrainingRegisterName, exportData.Participants?.Count ?? 0);

            var APIBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var xmlToPdfExeLocation = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // This is Path.Combine, so a rooted executable setting replaces the base folder.
            var xmlToPdfExe = Path.Combine(APIBaseFolder, xmlToPdfExeLocation);

            // ------- PER-ORGANISATION TEMPLATE PATH CONFIGURATION -------
            var pdfTemplatesRootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            // Only the file name of the configured template is kept: the organisation's own folder
            // is tried first, then the shared templates folder, as the other record PDFs do.
            var pdfTemplateName = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_BATCH_PARTICIPANTS_PDF_TEMPLATE"]);
            // Only the file name of the template setting is used. Example: for organisation 12
            // this looks for base/templates-root/12/name, then base/templates-folder/name, and
            // throws only if neither exists.
            var ouPath = Path.Combine(APIBaseFolder, pdfTemplatesRootFolder, orgId.ToString(), pdfTemplateName);
            if (!File.Exists(ouPath))
                ouPath = Path.Combine(APIBaseFolder, ConfigurationManager.AppSettings["TEMPLATES_FOLDER"], pdfTemplateName);

            if (!File.Exists(ouPath))
            {
                _logger.Error("[BatchParticipantsPDF] Template file not found at path: {Path}", ouPath);
                throw new FileNotFoundException("PDF template not found.", ouPath);
            }

            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            // A missing product logo setting becomes an empty string, so the placeholder is still
            // filled.
            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"] ?? string.Empty;
            var organisationLogo = string.Empty;

            // The banner becomes a media-server URL only when a banner path is set. Slashes are
            // trimmed on both sides of the join so exactly one separator remains: base "m/" and
            // path "/b.png" give "m/b.png".
            if (!string.IsNullOrWhiteSpace(exportData.OrganisationBannerPath))
            {
                organisationLogo = $"{mediaServerUrl.TrimEnd('/', '\\')}/{exportData.OrganisationBannerPath.TrimStart('/', '\\')}";
            }

            // Logs only whether a logo was resolved, not its URL.
            _logger.Debug("[BatchParticipantsPDF] Organisation logo URL resolved: {HasLogo}", !string.IsNullOrWhiteSpace(organisationLogo));

            var participantRowHtml = new StringBuilder();
            string participantTableStyle = "";
            // Unlike the contractor and faculty sections, the participant table is built here in
            // full, with wrapper, column widths, title and header, and goes into the
            // ParticipantTables placeholder whole. The ten widths add up to 100%, and the title
            // spans all ten columns.
            if (exportData.Participants != null && exportData.Participants.Any())
            {
                participantRowHtml.Append("<div class='table-wrapper'>");
                participantRowHtml.Append("<table class='participants-table employees'>");
                participantRowHtml.Append("<colgroup><col style='width:4%;' /><col style='width:7%;' /><col style='width:14%;' /><col style='width:11%;' /><col style='width:10%;' /><col style='width:8%;' /><col style='width:9%;' /><col style='width:10%;' /><col style='width:12%;' /><col style='width:15%;' /></colgroup>");
                participantRowHtml.Append("<thead><tr><td colspan='10' class='participant-table-title'>List of Participants</td></tr><tr><th>S.No.</th><th>Emp Code</th><th>Name</th><th>Designation</th><th>Department</th><th>Section</th><th>Company</th><th>Sign</th><th>Post Evaluation Remarks (Improved/Not Improved)</th><th>Sign of Incharge with Date</th></tr></thead><tbody>");

                // Serial numbers start at 1 and follow the order of the Participants list.
                int sNo = 1;
                foreach (var participant in exportData.Participants)
                {
                    participantRowHtml.Append("<tr>");
                    participantRowHtml.Append($"<td class='center-text'>{sNo++}</td>");
                    participantRowHtml.Append($"<td>{WebUtility.HtmlEncode(participant.EmpCode ?? DefaultNaValue)}</td>");
                    
                    // The marker is fixed markup, so it is appended after the name is encoded, not
                    // encoded with it.
                    var participantNameExtra = participant.IsAdditionalParticipant ? "<br/><small>Additional / Non-Nominated</small>" : string.Empty;
                    participantRowHtml.Append($"<td>{WebUtility.HtmlEncode(participant.ParticipantName ?? DefaultNaValue)}" + $"{participantNameExtra}</td>");
                    
                    participantRowHtml.Append($"<td>{WebUtility.HtmlEncode(participant.Designation ?? DefaultNaValue)}</td>");
                    participantRowHtml.Append($"<td>{WebUtility.HtmlEncode(participant.DepartmentName ?? DefaultNaValue)}</td>");
                    participantRowHtml.Append($"<td>{WebUtility.HtmlEncode(participant.SectionName ?? DefaultNaValue)}</td>");
                    participantRowHtml.Append($"<td>{WebUtility.HtmlEncode(participant.CompanyName ?? DefaultNaValue)}</td>");
                    // The Sign column is left blank in every row.
                    participantRowHtml.Append($"<td></td>");
                    participantRowHtml.Append($"<td>{WebUtility.HtmlEncode(participant.Remarks ?? DefaultNaValue)}</td>");
                    participantRowHtml.Append($"<td class='center-text'>{DefaultNaValue}</td>");
                    participantRowHtml.Append("</tr>");
                }
                participantRowHtml.Append("</tbody></table></div>");
            }
            else
            {
                // A null or empty list leaves the table HTML empty and hides the section with
                // "display: none;".
                participantTableStyle = "display: none;";
            }

            var contractorRowHtml = new StringBuilder();
            string contractorTableStyle = "";
            // Only row markup is built for contractors: seven cells per row, numbered from 1
            // again, with the last cell blank.
            if (exportData.Contractors != null && exportData.Contractors.Any())
            {
                int sNo = 1;
                foreach (var contractor in exportData.Contractors)
                {
                    contractorRowHtml.Append("<tr>");
                    contractorRowHtml.Append($"<td class='center-text'>{sNo++}</td>");
                    contractorRowHtml.Append($"<td>{WebUtility.HtmlEncode(contractor.EmpCode ?? DefaultNaValue)}</td>");
                    contractorRowHtml.Append($"<td>{WebUtility.HtmlEncode(contractor.WorkerName ?? DefaultNaValue)}</td>");
                    contractorRowHtml.Append($"<td>{WebUtility.HtmlEncode(contractor.Role ?? DefaultNaValue)}</td>");
                    contractorRowHtml.Append($"<td>{WebUtility.HtmlEncode(contractor.CompanyName ?? DefaultNaValue)}</td>");
                    contractorRowHtml.Append($"<td>{WebUtility.HtmlEncode(contractor.Remarks ?? DefaultNaValue)}</td>");
                    contractorRowHtml.Append($"<td></td>");
                    contractorRowHtml.Append("</tr>");
                }
            }
            else
            {
                contractorTableStyle = "display: none;";
            }

            var facultyRowHtml = new StringBuilder();
            string facultyTableStyle = "";

            // Internal faculty come from the Faculties list and an external trainer from a
            // non-blank name in Details. When both exist, the internal rows come first, followed
            // by one external row. TypeOfTraining reads "Internal" whenever any internal faculty
            // exists, and "External" only when there is an external trainer alone.
            bool _hasInternal = exportData.Faculties != null && exportData.Faculties.Any();
            bool _hasExternal = !string.IsNullOrWhiteSpace(exportData.Details?.ExternalTrainerName);
            var typeOfTraining = _hasInternal ? "Internal" : _hasExternal ? "External" : DefaultNaValue;
            
            if (_hasInternal || _hasExternal)
            {
                if (_hasInternal)
                {
                    foreach (var faculty in exportData.Faculties)
                    {
                        facultyRowHtml.Append("<tr>");
                        // Each faculty row has six cells, and the last two stay blank.
                        facultyRowHtml.Append($"<td>{WebUtility.HtmlEncode(faculty.EmpCode ?? DefaultNaValue)}</td>");
                        facultyRowHtml.Append($"<td>{WebUtility.HtmlEncode(faculty.FacultyUserName ?? DefaultNaValue)}</td>");
                        facultyRowHtml.Append($"<td>{WebUtility.HtmlEncode(faculty.Designation ?? DefaultNaValue)}</td>");
                        facultyRowHtml.Append($"<td>{WebUtility.HtmlEncode(faculty.DepartmentName ?? DefaultNaValue)}</td>");
                        facultyRowHtml.Append($"<td></td>");
                        facultyRowHtml.Append($"<td></td>");
                        facultyRowHtml.Append("</tr>");
                    }
                }
                if (_hasExternal)
                {
                    // The external row fills only the second cell (name) and the fifth cell
                    // (company). A blank company falls back to the default value.
                    facultyRowHtml.Append("<tr>");
                    facultyRowHtml.Append($"<td></td>");
                    facultyRowHtml.Append($"<td>{WebUtility.HtmlEncode(exportData.Details.ExternalTrainerName)}</td>");
                    facultyRowHtml.Append($"<td></td>");
                    facultyRowHtml.Append($"<td></td>");
                    var externalTrainerCompany = !string.IsNullOrWhiteSpace(exportData.Details.ExternalTrainerCompany) ? exportData.Details.ExternalTrainerCompany : DefaultNaValue;
                    facultyRowHtml.Append($"<td>{WebUtility.HtmlEncode(externalTrainerCompany)}</td>");
                    facultyRowHtml.Append($"<td></td>");
                    facultyRowHtml.Append("</tr>");
                }
            }
            else
            {
                facultyTableStyle = "display: none;";
            }

            // From here on Details is read directly, so it must not be null. Date and time both
            // come from the same nullable StartDate: "hh:mm tt" is 12-hour, so 14:05 shows as
            // 02:05 PM. Month names and the AM/PM text follow the current culture.
            var startDateStr = exportData.Details.StartDate.HasValue ? exportData.Details.StartDate.Value.ToString("dd-MMM-yyyy") : DefaultNaValue;
            var startTimeStr = exportData.Details.StartDate.HasValue ? exportData.Details.StartDate.Value.ToString("hh:mm tt") : DefaultNaValue;
            // "0.##" keeps at most two decimals and drops trailing zeros: 2 shows as "2", 1.5 as
            // "1.5" and 1.256 as "1.26".
            var courseDurationStr = exportData.Details.CourseDurationHrs.HasValue ? exportData.Details.CourseDurationHrs.Value.ToString("0.##") : DefaultNaValue;
            var batchStatusStr = exportData.Details.BatchStatus.ToString();

            // Text fields are HTML-encoded here, while the logo URLs, table markup, style strings,
            // dates and status are passed unencoded.
            var contentMetaData = new List<ContentMetaData>
            {
                new ContentMetaData { Placeholder = "OrganisationLogo", Content = organisationLogo },
                new ContentMetaData { Placeholder = "ProductLogo", Content = productLogo },
                new ContentMetaData { Placeholder = "TypeOfTraining", Content = typeOfTraining },
                new ContentMetaData { Placeholder = "TrainingRegisterName", Content = WebUtility.HtmlEncode(exportData.Details.TrainingRegisterName ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "Sites", Content = WebUtility.HtmlEncode(exportData.Details.Sites ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "Venue", Content = WebUtility.HtmlEncode(exportData.Details.Location ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "StartDate", Content = startDateStr },
                new ContentMetaData { Placeholder = "StartTime", Content = startTimeStr },
                new ContentMetaData { Placeholder = "CourseDuration", Content = courseDurationStr ?? DefaultNaValue },
                new ContentMetaData { Placeholder = "Status", Content = batchStatusStr },
                new ContentMetaData { Placeholder = "ParticipantTables", Content = participantRowHtml.ToString() },
                new ContentMetaData { Placeholder = "ContractorRows", Content = contractorRowHtml.ToString() },
                new ContentMetaData { Placeholder = "FacultyRows", Content = facultyRowHtml.ToString() },
                new ContentMetaData { Placeholder = "ParticipantTableStyle", Content = participantTableStyle },
                new ContentMetaData { Placeholder = "ContractorTableStyle", Content = contractorTableStyle },
                new ContentMetaData { Placeholder = "FacultyTableStyle", Content = facultyTableStyle }
            };

            // The outputFilePath handed to the generator is the one returned. The bare throw keeps
            // the original stack trace after logging.
            try
            {
                PdfDocumentGenerator.GeneratePdfByTemplate(xmlToPdfExe, ouPath, contentMetaData, outputFilePath);
                return outputFilePath;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[BatchParticipantsPDF] HTML-to-PDF generation failed.");
                throw;
            }
        }

        /// <summary>
        /// Formats the incharge signature as "Name" + line break + "dd-MMM-yyyy".
        /// If only one value is available, returns that value without adding an empty line.
        /// </summary>
        private static string BuildInchargeSignature(DAL.Models.BatchExportParticipantDTO participant)
        {
            // The name is encoded before the blank check, so a whitespace-only name counts as
            // absent. Example: name "A & B" with no date returns "A &amp; B".
            if (participant == null) return DefaultNaValue;
            
            var inchargeName = WebUtility.HtmlEncode(participant.InchargeName ?? string.Empty);
            var inchargeDate = participant.InchargeSignedDate.HasValue
                ? participant.InchargeSignedDate.Value.ToString("dd-MMM-yyyy")
                : string.Empty;

            var hasName = !string.IsNullOrWhiteSpace(inchargeName);
            var hasDate = !string.IsNullOrWhiteSpace(inchargeDate);

            if (!hasName && !hasDate) return DefaultNaValue;
            if (!hasName) return inchargeDate;
            if (!hasDate) return inchargeName;

            return $"{inchargeName}<br />{inchargeDate}";
        }
    }
}
