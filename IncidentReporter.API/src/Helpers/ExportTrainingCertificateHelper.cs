/*
 * Resolves the render executable and certificate template from app settings, with fallbacks to the
 * application base directory. It turns certificate fields into HTML-encoded placeholder content
 * and calls PdfDocumentGenerator. The byte-array variant exports to a temp file inside
 * try/finally, so the file is removed even when rendering or reading fails.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// A participant's training certificate as a PDF, from the TRAINING_CERTIFICATE_PDF_TEMPLATE template: written to a
    /// file (the API's certificate export) or returned as bytes (the notification service's certificate mail).
    /// </summary>
    public static class ExportTrainingCertificateHelper
    {
        public static void ExportCertificate(TrainingCertificateDTO certificateData, string outputPath, int orgId)
        {
            // A missing API_BASE_FOLDER setting falls back to the running application's base
            // directory.
            var apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"] ?? AppDomain.CurrentDomain.BaseDirectory;
            var executable = Path.Combine(apiBaseFolder, ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"] ?? string.Empty);
            // A missing template setting defaults to a relative path; if that file does not exist,
            // the base-directory copy is used without a further existence check.
            var template = Path.Combine(apiBaseFolder, ConfigurationManager.AppSettings["TRAINING_CERTIFICATE_PDF_TEMPLATE"] ?? "Templates/TrainingCertificate.html");
            if (!File.Exists(template))
            {
                template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "TrainingCertificate.html");
            }
            PdfDocumentGenerator.GeneratePdfByTemplate(executable, template, ContentOf(certificateData), outputPath);
        }

        public static byte[] ExportCertificatePDFAsByteArray(TrainingCertificateDTO certificateData, int orgId, int batchId, int userId)
        {
            // Batch and user ids label the temp file and the Guid keeps concurrent exports from
            // colliding.
            var outputPath = Path.Combine(Path.GetTempPath(), $"Certificate_Batch{batchId}_User{userId}_{Guid.NewGuid():N}.pdf");
            try
            {
                ExportCertificate(certificateData, outputPath, orgId);
                return File.ReadAllBytes(outputPath);
            }
            finally
            {
                // The existence check covers a render that failed before any file was written.
                if (File.Exists(outputPath)) File.Delete(outputPath);
            }
        }

        private static List<ContentMetaData> ContentOf(TrainingCertificateDTO c)
        {
            // A null DTO becomes an empty one, so every placeholder renders blank instead of
            // throwing.
            c = c ?? new TrainingCertificateDTO();
            // CourseHrs is converted with ToString, and CompletionDate is shown with full month
            // name, two-digit day and year.
            var values = new Dictionary<string, string>
            {
                { "ParticipantName", c.ParticipantName },
                { "EmpCode", c.EmpCode },
                { "CourseName", c.CourseName },
                { "BatchName", c.BatchName },
                { "CourseHrs", c.CourseHrs.ToString() },
                { "Location", c.Location },
                { "BatchFacultyName", c.BatchFacultyName },
                { "CompletionDate", c.CompletionDate.ToString("MMMM dd, yyyy") },
                { "OrganisationName", c.OrganisationName }
            };
            var content = new List<ContentMetaData>();
            foreach (var v in values)
            {
                // Null values become empty strings before encoding, so every placeholder is always
                // supplied.
                content.Add(new ContentMetaData { Placeholder = v.Key, Content = WebUtility.HtmlEncode(v.Value ?? string.Empty) });
            }
            return content;
        }
    }
}
