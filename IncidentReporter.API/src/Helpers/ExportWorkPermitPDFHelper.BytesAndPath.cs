using IncidentReporter.DAL.Models;
using System.Configuration;
using System.IO;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The work permit PDF as the notification sender attaches it: rendered to a fixed export path
    /// under the API base folder (one file per permit), uploaded under the same relative key, and
    /// read back.
    /// </summary>
    public partial class ExportWorkPermitPDFHelper
    {
        public static byte[] ExportWorkPermitPDFAsByteArray(WorkPermitExportDTO exportData, string organisationBannerRelativePath, string organisationName, string timeZone)
        {
            string outputAbsoluteFilePath = GenerateWorkPermitPDFAbsolutePath(exportData);
            ExportWorkPermitPDF(exportData, organisationBannerRelativePath, organisationName, outputAbsoluteFilePath, timeZone, false);
            byte[] bytes = File.ReadAllBytes(outputAbsoluteFilePath);
            AttachmentsHelper.UploadFileToS3(outputAbsoluteFilePath, WorkPermitPdfKey(exportData));
            return bytes;
        }

        public static string GenerateWorkPermitPDFAbsolutePath(WorkPermitExportDTO exportData)
        {
            return Path.Combine(ConfigurationManager.AppSettings["API_BASE_FOLDER"], WorkPermitPdfKey(exportData));
        }

        private static string WorkPermitPdfKey(WorkPermitExportDTO exportData)
        {
            return Path.Combine("attachments\\workpermits\\exports", "Work_Permit_" + exportData.WorkPermitDetails.Uid.Replace("/", "_") + ".pdf");
        }
    }
}
