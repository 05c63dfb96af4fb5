/*
 * Reads the render executable, template and media URL from app settings. It builds HTML paragraph
 * runs for approvers, section checks, extensions, closure checks and history, then maps them with
 * permit fields to placeholder content. PdfDocumentGenerator receives that content and writes the
 * PDF to the given path. Text passes through Encode, and the runs are assembled from
 * already-encoded pieces and inserted raw. Optional lists default to empty, so their placeholders
 * become empty strings.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Builds the work permit (V1) PDF of WorkPermitBLL.ExportWorkPermitPdfAsync by filling the
    /// EXPORT_WORK_PERMIT_PDF_TEMPLATE template's placeholders and rendering it. Dates are shown
    /// in the organisation's time zone.
    /// </summary>
    public partial class ExportWorkPermitPDFHelper
    {
        public static void ExportWorkPermitPDF(WorkPermitExportDTO exportData, string organisationBannerRelativePath, string organisationName,
            string outputAbsoluteFilePath, string timeZone, bool enableRemarksInPermitDetails)
        {
            var apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var executablePath = Path.Combine(apiBaseFolder, ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"]);
            var templateFile = Path.Combine(apiBaseFolder, ConfigurationManager.AppSettings["EXPORT_WORK_PERMIT_PDF_TEMPLATE"]);
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            var permit = exportData.WorkPermitDetails;

            // With no banner path the organisation name is shown as a heading; otherwise the media
            // URL and relative path are joined with no separator added and encoded for the
            // attribute.
            string organisationBanner = string.IsNullOrWhiteSpace(organisationBannerRelativePath)
                ? $"<h2>{Encode(organisationName)}</h2>"
                : $"<img src='{Encode(mediaServerUrl + organisationBannerRelativePath)}' alt='Organisation Banner'>";

            // Converts a UTC value to the organisation time zone; a null value gives an empty
            // string.
            string Local(DateTime? utc) => utc.HasValue ? TimeConverter.LocalTime(utc.Value, timeZone).ToString("dd-MMM-yyyy hh:mm tt") : "";

            // Each approver line has level, sequence, user name (or role name when absent), then
            // "Approved" with local time or the approver status.
            var approvers = (permit.Approvers ?? new List<WorkPermitApproverResponseDTO>())
                .Select(a => $"<p>{Encode(a.ApproverLevel.ToString())} {a.Sequence}: {Encode(a.UserName ?? a.MimetoRoleName)} - "
                    + (a.IsApproved ? $"Approved {Local(a.ApprovedOn)}" : a.ApproverStatus.ToString()) + "</p>");

            // Each section gives a heading paragraph followed by one "- check: value" paragraph
            // per check; Convert.ToString turns a null value into an empty string.
            var checks = (permit.ChecksConfig?.Sections ?? new List<WorkPermitSection>())
                .Select(s => $"<p>{Encode(s.SectionName)}</p>" + string.Concat((s.Checks ?? new List<WorkPermitSectionCheck>())
                    .Select(c => $"<p>- {Encode(c.Check)}: {Encode(Convert.ToString(c.Value))}</p>")));

            // Extension start and end dates go through the same time-zone conversion as CreatedOn.
            var extensions = (exportData.WorkPermitExtensionDetails ?? new List<WorkPermitExtensionDetailsDTO>())
                .Select(e => $"<p>{Local(e.StartDate)} to {Local(e.EndDate)}; performer {Encode(e.JobPerformerName)}; handover {Encode(e.HandoverUserName)}</p>");

            var closureChecks = (exportData.ClosureChecks ?? new List<WorkPermitSectionCheck>())
                .Select(c => $"<p>{Encode(c.Check)}: {Encode(Convert.ToString(c.Value))}</p>");

            // The comment text falls back from Comment to Comments.
            var history = (exportData.WorkPermitHistoryDetails ?? new List<WorkPermitHistoryDBO>())
                .Select(h => $"<p>{Local(h.CreatedOn)} {Encode(h.CreatedByName)}: {Encode(h.Comment ?? h.Comments)}</p>");

            // Start and End join the date part with the stored time values, with no time-zone
            // conversion; Remarks receives a whole table row when enabled and an empty string
            // otherwise.
            var contents = new Dictionary<string, string>
            {
                { "OrganisationBanner", organisationBanner },
                { "OrganisationName", Encode(organisationName) },
                { "WorkPermitUid", Encode(permit.Uid) },
                { "SiteName", Encode(permit.SiteName) },
                { "DepartmentName", Encode(permit.DepartmentName) },
                { "Categories", Encode(string.Join(", ", (exportData.WorkPermitCategoryDetails ?? new List<WorkPermitCategoryDBO>()).Select(c => c.CategoryName))) },
                { "Status", Encode(permit.WorkPermitStatusName) },
                { "Location", Encode(permit.Location) },
                { "Start", Encode($"{permit.StartDate:dd-MMM-yyyy} {permit.StartTime}") },
                { "End", Encode($"{permit.EndDate:dd-MMM-yyyy} {permit.EndTime}") },
                { "ShiftName", Encode(permit.ShiftName) },
                { "Contractor", Encode(permit.Contractor) },
                { "InitiatedBy", Encode(permit.InitiatedByName) },
                { "CreatedOn", Local(permit.CreatedOn) },
                { "Remarks", enableRemarksInPermitDetails ? $"<tr><th>Remarks</th><td>{Encode(permit.Description)}</td></tr>" : "" },
                { "Approvers", string.Concat(approvers) },
                { "Checks", string.Concat(checks) },
                { "Extensions", string.Concat(extensions) },
                { "ClosureChecks", string.Concat(closureChecks) },
                { "History", string.Concat(history) },
            };

            // Each dictionary entry becomes one placeholder, and null content is replaced by an
            // empty string.
            PdfDocumentGenerator.GeneratePdfByTemplate(executablePath, templateFile,
                contents.Select(c => new ContentMetaData { Placeholder = c.Key, Content = c.Value ?? "" }).ToList(),
                outputAbsoluteFilePath);
        }

        private static string Encode(string value)
        {
            // Null becomes an empty string before encoding, so absent fields render blank.
            return WebUtility.HtmlEncode(value ?? "");
        }
    }
}
