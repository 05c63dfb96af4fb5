/*
 * Calls an external document-extraction HTTP service for three jobs: running OCR on a JPEG or PNG
 * attendance-sheet image, uploading a template file taken from the current request, and listing
 * templates. Each public method starts from a Fail response and returns early with a Message on
 * any validation, HTTP or parse failure. It switches to Success with the parsed body only at the
 * very end. Exceptions are caught and logged to the exception logger, so callers always get a
 * response object rather than a throw. Base URL, API key and endpoints come from static
 * configuration, and every call creates and disposes its own HttpClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Configuration;
using System.Collections.Generic;
using System.Web;
using System.IO;
using IncidentReporter.API.Models;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.API
{
    using MySql.Data;
    using MySql.Data.MySqlClient;
    using Newtonsoft.Json;
    using NLog;

    public class DocumentExtractorHelper
    {
        MySqlConnection _conn;
        RequestParams _currentUserDetails;
        Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private string _connectionString = string.Empty;

        /// <summary>
        /// The connection string is kept for the organisation lookup in ExtractFromFilePathAsync,
        /// which reads a per-organisation template name.
        /// </summary>
        public DocumentExtractorHelper(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Static readonly values are read once, when the type is first used, and then shared by
        /// all instances; a changed setting is only picked up by a new application domain.
        /// </summary>
        static readonly string BaseUrl = AppConfig.Get("DOCUMENT_EXTRACTOR_API_BASE_URL");
        static readonly string Endpoint = ConfigurationManager.AppSettings["DOCUMENT_EXTRACTOR_API_ENDPOINT"];
        static readonly string ApiKey = AppConfig.Get("DOCUMENT_EXTRACTOR_API_KEY");
        static readonly string TemplateName = ConfigurationManager.AppSettings["DOCUMENT_EXTRACTOR_TEMPLATE_NAME"];

        static readonly string TemplateUploadEndpoint =
            ConfigurationManager.AppSettings["DOCUMENT_EXTRACTOR_TEMPLATE_UPLOAD_ENDPOINT"];
        private static NLog.Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// orgId is optional; only a positive value triggers the database lookup for an
        /// organisation-specific template.
        /// </summary>
        public async Task<DocumentExtractorBaseResponse<DocumentExtractorOcrResponseDTO>>
            ExtractFromFilePathAsync(string absoluteFilePath, int? orgId = null)
        {
            // Starting from Fail means every early return below reports failure without setting
            // Status again.
            DocumentExtractorBaseResponse<DocumentExtractorOcrResponseDTO> response =
                new DocumentExtractorBaseResponse<DocumentExtractorOcrResponseDTO>(ResponseStatus.Fail);

            try
            {
                if (string.IsNullOrWhiteSpace(absoluteFilePath))
                {
                    response.Message = "Attendance sheet file path is empty.";
                    return response;
                }

                bool isRemote = absoluteFilePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                absoluteFilePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

                string pathForFilename = isRemote ? absoluteFilePath.Split('?')[0] : absoluteFilePath;
                // Lower-casing lets ".JPG" pass the check below; a path with no extension yields
                // an empty string and is rejected.
                var extension = Path.GetExtension(pathForFilename).ToLowerInvariant();

                if (extension != ".jpg" &&
                    extension != ".jpeg" &&
                    extension != ".png")
                {
                    response.Message = "Unsupported file type for OCR.";
                    return response;
                }

                var fileName = Path.GetFileName(pathForFilename);
                byte[] fileBytes;

                if (isRemote)
                {
                    _logger.Info($"[OCR-BG] Downloading remote file for OCR: {pathForFilename}");
                    // ServicePointManager.SecurityProtocol is process-wide, so this setting
                    // applies to every later connection in the application, not just this
                    // download.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    using (var downloadClient = new HttpClient())
                    {
                        // After 120 seconds the request is cancelled; the resulting exception is
                        // caught just below like any other download failure.
                        downloadClient.Timeout = TimeSpan.FromSeconds(120);
                        try
                        {
                            // The full URL, query string included, is used for the download, while
                            // the logs only show the stripped path.
                            fileBytes = await downloadClient.GetByteArrayAsync(absoluteFilePath);
                            _logger.Info($"[OCR-BG] Downloaded {fileBytes.Length} bytes successfully.");
                        }
                        catch (Exception dlEx)
                        {
                            response.Message = "Failed to download attendance sheet from storage.";
                            _logger.Error($"[OCR-BG] Download failed | URL={pathForFilename} | Error: {dlEx.Message}");
                            _exceptionLogger.Error($"[OCR-BG] Download failed | URL={pathForFilename} | {dlEx}");
                            return response;
                        }
                    }
                }
                else
                {
                    // A missing local file fails with its own message before any bytes are read.
                    if (!File.Exists(absoluteFilePath))
                    {
                        response.Message = "Attendance sheet file not found.";
                        return response;
                    }
                    _logger.Info($"[OCR-BG] Processing local file: {absoluteFilePath}");
                    // The whole image is held in memory, both here and in the remote branch,
                    // before the upload.
                    fileBytes = File.ReadAllBytes(absoluteFilePath);
                }

                // Force TLS 1.2 for external API communication.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(BaseUrl);
                    // The extraction call allows 300 seconds, longer than the 120 seconds allowed
                    // for the download.
                    client.Timeout = TimeSpan.FromSeconds(300);
                    client.DefaultRequestHeaders.Add("x-api-key", ApiKey);
                    client.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));

                    using (var form = new MultipartFormDataContent())
                    {
                        var fileContent = new ByteArrayContent(fileBytes);

                        // Only ".png" maps to image/png; both ".jpg" and ".jpeg" are sent as
                        // image/jpeg, which matches the extension check above.
                        string contentType =
                            extension == ".png"
                                ? "image/png"
                                : "image/jpeg";

                        fileContent.Headers.ContentType =
                            new MediaTypeHeaderValue(contentType);

                        // The service receives the image under the form field "files" with the
                        // original file name.
                        form.Add(fileContent, "files", fileName);

                        
                        // The configured template is the default; a non-blank template name in the
                        // organisation's additional settings replaces it.
                        string templateToUse = TemplateName;

                       
                        // When orgId is null or not positive, the database lookup is skipped; any
                        // exception thrown by the repository lands in the outer catch.
                        if (orgId.HasValue && orgId.Value > 0)
                        {
                            var orgRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_connectionString);
                            var orgSettings = await orgRepo.GetOrganisationSettingsByOrgId(orgId.Value);
                            if (orgSettings != null && orgSettings.AdditionalSettings != null && !string.IsNullOrWhiteSpace(orgSettings.AdditionalSettings.DocumentExtractorTemplateName))
                            {
                                templateToUse = orgSettings.AdditionalSettings.DocumentExtractorTemplateName;
                            }
                        }

                        _logger.Info($"[OCR-BG] Resolved Template Name: '{templateToUse ?? "NULL"}'");

                        Uri endpointUri = new Uri(client.BaseAddress, $"{Endpoint}?template_name={HttpUtility.UrlEncode(templateToUse)}");
                        _logger.Info($"[OCR-BG] Preparing to POST to Document Extractor API. URL: {endpointUri}");
                        _logger.Info($"[OCR-BG] Executing POST request...");
                        
                        var httpResponse = await client.PostAsync(endpointUri, form);

                        _logger.Info($"[OCR-BG] POST completed. Status Code: {(int)httpResponse.StatusCode} ({httpResponse.StatusCode})");

                        if (!httpResponse.IsSuccessStatusCode)
                        {
                            // On a non-success status the body is read only to be logged; the
                            // caller gets the generic message.
                            var body = await httpResponse.Content.ReadAsStringAsync();

                            response.Message = "Document extraction service failed.";

                          
                            _logger.Error(
                                $"[OCR-BG] Extraction POST failed | Status={httpResponse.StatusCode} | Body={body}");

                            _exceptionLogger.Error(
                                $"[OCR-BG] File={pathForFilename}, Status={httpResponse.StatusCode}, Body={body}");

                            return response;
                        }

                        var json =
                            await httpResponse.Content.ReadAsStringAsync();

                        // A success status with a blank body still counts as failure.
                        if (string.IsNullOrWhiteSpace(json))
                        {
                            response.Message =
                                "Empty OCR response received.";

                            _logger.Error("[OCR-BG] Empty OCR response received from server.");

                            return response;
                        }

                        _logger.Info($"[OCR-BG] Successfully received JSON response. Parsing now...");

                        DocumentExtractorOcrResponseDTO result;

                        // Only JSON errors are handled here, with their own message; any other
                        // exception goes to the outer catch and the generic message.
                        try
                        {
                            result =
                                JsonConvert
                                    .DeserializeObject<DocumentExtractorOcrResponseDTO>(json);
                        }
                        catch (JsonException jsonEx)
                        {
                            response.Message =
                                "Failed to parse OCR response.";

                          
                            _logger.Error(
                                $"[OCR-BG] JSON parse error :: {jsonEx.Message}");

                            _exceptionLogger.Error(
                                $"[OCR-BG] JSON parse error :: {jsonEx}");

                            return response;
                        }

                        _logger.Info($"[OCR-BG] Parsed OCR response successfully. Returning success.");
                        response.Status =
                            ResponseStatus.Success;

                        response.Data =
                            result;

                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled above, including a bad BaseUrl or a timeout on the
                // extraction POST, ends up here as the generic failure.
                response.Message =
                    "An unexpected error occurred.";

               
                _logger.Error(
                    $"[OCR-BG] Unexpected Exception during extraction: {ex.Message}");

                _exceptionLogger.Error(
                    $"[OCR-BG] Exception: {ex}");

                return response;
            }
        }

        /// <summary>
        /// Takes the upload from HttpContext.Current, so it must be called during a request. All
        /// request access happens before the first await, where that context is still available.
        /// </summary>
        public async Task<DocumentExtractorBaseResponse<DocumentExtractorTemplateUploadResponseDTO>>
            UploadTemplateAsync()
        {
            var response = new DocumentExtractorBaseResponse<DocumentExtractorTemplateUploadResponseDTO>(
                ResponseStatus.Fail);

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // Each link is checked in order, so a missing context, request or file collection
                // fails cleanly with the same message.
                if (HttpContext.Current == null ||
                    HttpContext.Current.Request == null ||
                    HttpContext.Current.Request.Files == null ||
                    HttpContext.Current.Request.Files.Count == 0)
                {
                    response.Message = "No template file uploaded.";
                    return response;
                }

                // Only the first uploaded file is forwarded; any others are ignored.
                var file = HttpContext.Current.Request.Files[0];

                // No Timeout is set here, so HttpClient's default of 100 seconds applies.
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(BaseUrl);

                    client.DefaultRequestHeaders.Add("x-api-key", ApiKey);
                    client.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));

                    using (var form = new MultipartFormDataContent())
                    {
                        // The whole upload is buffered into a byte array before the POST.
                        var fileContent =
                            new ByteArrayContent(ReadFully(file.InputStream));

                        // The content type is fixed to application/json whatever the uploaded file
                        // name says.
                        fileContent.Headers.ContentType =
                            new MediaTypeHeaderValue("application/json");

                        // Uploaded under the form field "file", unlike the "files" field used for
                        // OCR.
                        form.Add(fileContent, "file", file.FileName);

                        var uploadUri =
                            new Uri(client.BaseAddress, TemplateUploadEndpoint);

                        var httpResponse =
                            await client.PostAsync(uploadUri, form);

                        if (!httpResponse.IsSuccessStatusCode)
                        {
                            var body =
                                await httpResponse.Content.ReadAsStringAsync();

                            response.Message =
                                "Template upload failed.";

                            _exceptionLogger.Error(
                                $"[TEMPLATE-UPLOAD] FAILED :: Status={httpResponse.StatusCode}, Body={body}");

                            return response;
                        }

                        var json =
                            await httpResponse.Content.ReadAsStringAsync();

                        // There is no separate parse handler here; invalid JSON ends in the outer
                        // catch with the generic message.
                        var result =
                            JsonConvert.DeserializeObject<
                                DocumentExtractorTemplateUploadResponseDTO>(json);

                        response.Status = ResponseStatus.Success;
                        response.Data = result;

                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                response.Message =
                    "An unexpected error occurred.";

                _exceptionLogger.Error(
                    $"[TEMPLATE-UPLOAD] Exception: {ex}");

                return response;
            }
        }

        /// <summary>
        /// Copies from the stream's current position to its end and leaves the input stream open
        /// for its owner to dispose.
        /// </summary>
        private byte[] ReadFully(System.IO.Stream input)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Same pattern as the upload call, but a GET with no body; its endpoint is read from
        /// configuration on every call instead of from a static field.
        /// </summary>
        public async Task<DocumentExtractorBaseResponse<DocumentExtractorTemplateListResponseDTO>>
            GetTemplateListAsync()
        {
            var response = new DocumentExtractorBaseResponse<DocumentExtractorTemplateListResponseDTO>(
                ResponseStatus.Fail);

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(BaseUrl);

                    client.DefaultRequestHeaders.Add("x-api-key", ApiKey);
                    client.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));

                    // A missing endpoint setting makes this Uri constructor throw, which is
                    // reported through the outer catch.
                    var templateListUri = new Uri(
                        client.BaseAddress,
                        ConfigurationManager.AppSettings["DOCUMENT_EXTRACTOR_TEMPLATE_LIST_ENDPOINT"]);

                    var httpResponse = await client.GetAsync(templateListUri);

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        var body =
                            await httpResponse.Content.ReadAsStringAsync();

                        response.Message = "Template list fetch failed.";

                        _exceptionLogger.Error(
                            $"[TEMPLATE-LIST] FAILED :: Status={httpResponse.StatusCode}, Body={body}");

                        return response;
                    }

                    var json =
                        await httpResponse.Content.ReadAsStringAsync();

                    // As with the upload call, a parse failure reaches the outer catch rather than
                    // a dedicated message.
                    var result =
                        JsonConvert
                            .DeserializeObject<DocumentExtractorTemplateListResponseDTO>(json);

                    response.Status = ResponseStatus.Success;
                    response.Data = result;

                    return response;
                }
            }
            catch (Exception ex)
            {
                response.Message =
                    "An unexpected error occurred.";

                _exceptionLogger.Error(
                    $"[TEMPLATE-LIST] Exception: {ex}");

                return response;
            }
        }
    }
}
