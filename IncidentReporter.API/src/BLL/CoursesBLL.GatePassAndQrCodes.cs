/*
 * Produces visitor gate passes and batch QR documents as files and returns where they were stored.
 * Each public method builds a relative path from a folder pattern in the app settings, maps it to
 * a disk path under the web root through the current HTTP context, writes the file there, uploads
 * it to S3 under the relative path and returns that relative path. The PNG gate pass is rendered
 * through a jsReport template, using a JSON payload put together by the private helpers below. The
 * QR PNG and the two PDFs are drawn locally by QRCoder and by the export helpers. Several calls
 * block on async repository methods with GetAwaiter().GetResult(), and every path needs
 * HttpContext.Current, so these methods must run inside a web request.
 */
using AutoMapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {

        /// <summary>
        /// Returns the relative path of the rendered PNG, or null. Null comes back when the org has
        /// no active "gate_pass_image" template for the visitor's category, when that template is
        /// not a PNG, when rendering fails, or when anything throws. A null visitor also ends up
        /// here, because the exception is caught and logged.
        /// </summary>
        public string TryGenerateVisitorGatePassImage(
            int visitorManagementId,
            int orgId,
            VisitorManagementResponseDto visitor,
            string otp)
        {
            try
            {
                var mimetoRepo = new TaltetorRepo(_connectionString);
                // The module id found by this name selects the template and is passed again to the
                // renderer, so both lookups use the same module.
                int visitorModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("Visitor Management");
                var template = new OrgModuleJsReportTemplateRepo(_connectionString).GetActiveTemplateByOrgModuleAndCategoryAsync(
                        orgId,
                        visitorModuleId,
                        visitor.CategoryId,
                        null,
                        "gate_pass_image").GetAwaiter().GetResult();
                var templateExtension = template?.FileExtension;
                // Surrounding spaces and a leading dot are ignored and case does not matter, so "
                // .PNG" passes. This check runs before any organisation or site lookups, so a
                // non-PNG template costs only the template query.
                if (string.IsNullOrWhiteSpace(templateExtension) ||
                    !string.Equals(templateExtension.Trim().TrimStart('.'), "png", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                var organisationRepo = new OrganisationRepo(_conn);
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                string organisationName = organisationRepo.GetOrganisationName(orgId);
                string siteAddress = new VisitorManagementRepo(_conn).GetSiteAddressAsync(orgId, visitor.SiteId).GetAwaiter().GetResult();

                // Slashes become underscores so the UID stays a single path segment, e.g. "A/12"
                // becomes "A_12". A null UID stays null, and string.Format renders it as empty.
                var uid = visitor.Uid?.Replace('/', '_');
                var baseFolder = string.Format(ConfigurationManager.AppSettings["VISITOR_MANAGEMENT_QR_CODE_FOLDER"], orgId, uid);
                // The filename helper receives the org time zone, so the generated name depends on
                // the organisation's zone.
                var fileName = JsReportPdfExportHelper.BuildExportFileName("TELMEVO_Visitor_Gate_QR_", uid, visitor.CategoryName, ".png", timeZone);
                var jsReportRelativeImagePath = Path.Combine(baseFolder, fileName);
                var jsReportAbsoluteImagePath = HttpContext.Current.Server.MapPath(Path.Combine("~", jsReportRelativeImagePath));


                // The payload is passed as a factory, and the already loaded template is passed
                // too. The helper writes straight to the absolute path. A false result stops the
                // method before the upload.
                bool rendered = PdfExportSwitchHelper.TryRenderImageViaJsReportAsync(
                    _connectionString,
                    orgId,
                    visitorModuleId,
                    visitor.CategoryId,
                    "gate_pass_image",
                    () => Task.FromResult(BuildVisitorGatePassPayload(
                        visitorManagementId,
                        orgId,
                        visitor,
                        otp,
                        organisationName,
                        siteAddress,
                        timeZone)),
                    jsReportAbsoluteImagePath,
                    message => LogInfo(message, callerName: "TryGenerateVisitorGatePassImage"),
                    ex => LogError(ex, callerName: "TryGenerateVisitorGatePassImage"),
                    template).GetAwaiter().GetResult();
                if (!rendered)
                {
                    return null;
                }

                // Only a successfully rendered file is uploaded. The S3 key equals the relative
                // path that is returned.
                AttachmentsHelper.UploadFileToS3(jsReportAbsoluteImagePath, jsReportRelativeImagePath);
                return jsReportRelativeImagePath;
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: "TryGenerateVisitorGatePassImage");
                return null;
            }
        }

        /// <summary>
        /// Builds the JSON that the gate pass template consumes. Null host, site and organisation
        /// names become empty strings. The validFrom and validTo keys are added only when the
        /// visitor's expected checkout lies in the future, so an expired or missing checkout yields
        /// a pass with no validity window.
        /// </summary>
        private JObject BuildVisitorGatePassPayload(
            int visitorManagementId,
            int orgId,
            VisitorManagementResponseDto visitor,
            string otp,
            string organisationName,
            string siteAddress,
            string timeZone)
        {
            var payload = new JObject
            {
                ["hostName"] = visitor.PersonToVisitName ?? string.Empty,
                ["otp"] = otp,
                ["qrPayload"] = BuildVisitorGateCheckInQrUrl(visitorManagementId, orgId, otp),
                ["timeZone"] = "UTC",
                ["unit"] = visitor.SiteName ?? string.Empty,
                ["addressLines"] = new JArray(BuildGatePassAddressLines(siteAddress, visitor.SiteName)),
                ["brandName"] = organisationName ?? string.Empty
            };

            DateTime nowUtc = DateTime.UtcNow;
            DateTime? checkoutUtc = GetExpectedCheckoutUtc(visitor.Checks);
            // With a checkout of now plus two hours, the window runs from now to that checkout.
            // With a checkout one minute in the past, both keys are left out.
            if (checkoutUtc.HasValue && checkoutUtc.Value > nowUtc)
            {
                payload["validFrom"] = ToGatePassWallClock(nowUtc, timeZone);
                payload["validTo"] = ToGatePassWallClock(checkoutUtc.Value, timeZone);
            }

            return payload;
        }

        /// <summary>
        /// Sets the UTC kind before calling TimeConverter.LocalTime. The converted wall-clock time
        /// is printed as "yyyy-MM-ddTHH:mm:ss" with a literal "Z" appended. If the zone is blank,
        /// the UTC value is printed unchanged.
        /// </summary>
        private static string ToGatePassWallClock(DateTime utc, string timeZone)
        {
            return (string.IsNullOrWhiteSpace(timeZone)
                ? utc
                : TimeConverter.LocalTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc), timeZone))
                .ToString("yyyy-MM-dd'T'HH:mm:ss") + "Z";
        }

        /// <summary>
        /// Only accepts a JToken, so any other object, including a JSON string, gives null. It
        /// walks Sections[*].Checks[*] and returns the first "Expected Checkout Time" entry whose
        /// value is usable. Entries whose values are missing or unparseable are skipped and the
        /// search goes on.
        /// </summary>
        private static DateTime? GetExpectedCheckoutUtc(object checks)
        {
            JToken checksToken = checks as JToken;
            JToken sections = checksToken?["Sections"];
            if (sections == null)
            {
                return null;
            }

            foreach (var section in sections)
            {
                // A section without "Checks" is treated as empty rather than failing.
                foreach (var check in section["Checks"] ?? new JArray())
                {
                    if (!string.Equals((string)check["Check"], "Expected Checkout Time", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    JToken valueToken = check["Value"];
                    // JSON date tokens are converted with ToUniversalTime. A value of Unspecified
                    // kind is therefore treated as local server time.
                    if (valueToken != null && valueToken.Type == JTokenType.Date)
                    {
                        return ((DateTime)valueToken).ToUniversalTime();
                    }

                    string raw = valueToken != null && valueToken.Type == JTokenType.String
                        ? (string)valueToken
                        : null;
                    // String values parse with the invariant culture. Text with no offset is taken
                    // as UTC, and text with an offset such as "+02:00" is shifted to UTC.
                    if (!string.IsNullOrWhiteSpace(raw) &&
                        DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                            out DateTime parsed))
                    {
                        return parsed;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Splits the address on CR, LF and commas, trims each part, and drops blanks and any part
        /// equal to the site name. For "Main Hall, 1 High St, Springfield, 12345" with site "Main
        /// Hall", the parts are "1 High St", "Springfield" and "12345". Those become two lines: "1
        /// High St" and "Springfield, 12345".
        /// </summary>
        private static List<string> BuildGatePassAddressLines(string address, string siteName)
        {
            List<string> lines = (address ?? string.Empty)
                .Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0 && !string.Equals(s, siteName?.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A null address gives an empty list here. One or two parts are returned as they are.
            if (lines.Count <= 2)
            {
                return lines;
            }

            // Keep the first line and join the rest.
            return new List<string> { lines[0], string.Join(", ", lines.Skip(1)) };
        }

        /// <summary>
        /// Encodes the check-in URL at error-correction level Q, with 20 pixels per module. The
        /// GUID in the filename makes every call write a new file instead of overwriting. Unlike
        /// the other methods, visitorUid goes into the folder pattern without slash replacement.
        /// </summary>
        public string GenerateVisitorGateCheckInQrPng(int visitorManagementId, int orgId, string visitorUid, string otp)
        {
            var qrPayload = BuildVisitorGateCheckInQrUrl(visitorManagementId, orgId, otp);
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrPayload, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            Bitmap qrCodeImage = qrCode.GetGraphic(20);

            var baseFolder = string.Format(ConfigurationManager.AppSettings["VISITOR_MANAGEMENT_QR_CODE_FOLDER"], orgId, visitorUid);
            var fileName = $"VisitorGateCheckInQrCode_{visitorManagementId}_{Guid.NewGuid()}.png";
            var relativePath = Path.Combine(baseFolder, fileName);
            var absolutePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));

            // The folder is created first because Bitmap.Save cannot create missing directories.
            var directory = Path.GetDirectoryName(absolutePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            qrCodeImage.Save(absolutePath, ImageFormat.Png);
            AttachmentsHelper.UploadFileToS3(absolutePath, relativePath);
            return relativePath;
        }

        /// <summary>
        /// Builds a PDF around an existing QR image, given by its relative path, and returns the
        /// PDF's relative path. A null visitor or visitor user leaves the matching fields null or
        /// empty rather than throwing at these lines.
        /// </summary>
        public string GenerateVisitorGateCheckInQrPdf(
            int visitorManagementId,
            int orgId,
            VisitorManagementResponseDto visitor,
            UserDBO visitorUser,
            string qrCodeRelativeImagePath,
            string otp)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var organisation = organisationRepo.GetOrgById(orgId).GetAwaiter().GetResult();
            string organisationBanner = organisation != null ? organisation.OrganisationBanner : string.Empty;
            string organisationName = organisationRepo.GetOrganisationName(orgId);

            // DisplayName wins when it is not blank. Otherwise the first and last names are joined
            // and trimmed, so FirstName "Ana" with a null LastName gives "Ana".
            string visitorName = visitorUser != null
                ? (!string.IsNullOrWhiteSpace(visitorUser.DisplayName)
                    ? visitorUser.DisplayName
                    : $"{visitorUser.FirstName} {visitorUser.LastName}".Trim())
                : string.Empty;

            string mobileNumber = visitorUser?.MobileNumber ?? string.Empty;

            string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
            string format = ConfigurationManager.AppSettings["BATCH_START_DATE_FORMAT"];
            // The submission stamp is the current time in the organisation's zone, formatted with
            // the BATCH_START_DATE_FORMAT setting.
            string dateSubmitted = TimeConverter.LocalTime(DateTime.UtcNow, timeZone).ToString(format);

            var pdfBaseFolder = string.Format(ConfigurationManager.AppSettings["VISITOR_MANAGEMENT_QR_CODE_FOLDER"], orgId, visitor?.Uid?.Replace('/', '_'));
            var outputFileName = JsReportPdfExportHelper.BuildExportFileName("TELMEVO_Visitor_Gate_QR_", visitor?.Uid?.Replace('/', '_'), visitor?.CategoryName, ".pdf", timeZone);
            var outputRelativePath = Path.Combine(pdfBaseFolder, outputFileName);
            var outputAbsolutePath = HttpContext.Current.Server.MapPath(Path.Combine("~", outputRelativePath));

            var directory = Path.GetDirectoryName(outputAbsolutePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string templatePath = ConfigurationManager.AppSettings["EXPORT_VISITOR_GATE_CHECKIN_QR_PDF_TEMPLATE"];
            ExportVisitorGateCheckInQrPDFHelper.ExportVisitorGateCheckInQrPDF(
                qrCodeRelativeImagePath,
                organisationBanner,
                organisationName,
                visitor?.SiteName,
                visitorName,
                mobileNumber,
                visitor?.PersonToVisitName,
                visitor?.CategoryName,
                dateSubmitted,
                otp,
                outputAbsolutePath,
                templatePath);

            AttachmentsHelper.UploadFileToS3(outputAbsolutePath, outputRelativePath);
            return outputRelativePath;
        }

        /// <summary>
        /// Rebuilds the batch QR PDF on every call, then stores its path on the batch and returns
        /// it. Response starts as Fail. A batch outside the org, or a batch without a stored QR
        /// image, returns 404. An exception returns Error with a generic message.
        /// </summary>
        public async Task<BaseResponse> GetBatchQrCodePDF(int orgId, int batchId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // 1. Validate batch existence and org ownership
                var batch = _repo.GetBatchByIdAndOrgId(batchId, orgId);
                if (batch == null)
                {
                    response.Message = "Invalid input Request";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // 2. Get existing QR relative image path
                var relativeQrImagePath = await _repo.GetBatchQrCodeImagePath(batchId);
                if (string.IsNullOrWhiteSpace(relativeQrImagePath))
                {
                    response.Message = "Qr Code not found";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // 3. Get organisation details
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId);
                var organisationBanner = organisation != null ? organisation.OrganisationBanner : string.Empty;
                var organisationName = organisationRepo.GetOrganisationName(orgId);

                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                string folderPath = ConfigurationManager.AppSettings["BATCH_ATTACHMENTS_FOLDER"];
                // Batch id plus an org-zone timestamp gives each export its own filename, so
                // earlier PDFs are not overwritten.
                string userFileName = $"TELMEVO_Batch_{batchId}_{JsReportPdfExportHelper.GetExportTimestamp(timeZone)}.pdf";
                string userFileRelativePath = Path.Combine(folderPath, userFileName);
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", userFileRelativePath));

                string templatePath = ConfigurationManager.AppSettings["EXPORT_BATCH_PDF_TEMPLATE"];
                ExportBatchPDFHelper.ExportBatchPDF(relativeQrImagePath, organisationBanner, organisationName, filePath, templatePath, batch);

                AttachmentsHelper.UploadFileToS3(filePath, userFileRelativePath);

                // The returned count does not affect the response. Success is reported once the
                // upload has finished.
                int result = await _repo.UpdateBatchQrPdfPath(batchId, orgId, userFileRelativePath);
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = userFileRelativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, callerName: "GetBatchQrCodePDF");
            }

            return response;
        }
    }
}
