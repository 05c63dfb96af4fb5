/*
 * Sends user text, image files, or a JSON payload with an optional logo to a
 * presentation-generation service at a configured base URL, and returns the local path of the PPTX
 * it sends back. Each public method makes its own HttpClient through CreateHttpClient and posts
 * JSON or multipart content. A non-success status becomes an exception that carries the response
 * body. On success, the bytes and the response go to SavePptxToFile, which names the file, writes
 * it under the attachments folder and hands it to AttachmentsHelper.UploadFileToS3. Failures are
 * logged to the "ExceptionLogger" logger and rethrown, and saving needs a live HttpContext.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;

public class OsmodocApiHelper
{
    /// <summary>
    /// Read once when the type is first used; each method trims a trailing '/' before adding its
    /// route, so a base ending in a slash does not produce a double slash.
    /// </summary>
    private static readonly string BaseUrl = AppConfig.Get("TELMEVO_PPT_API_BASE_URL");

    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

    private static readonly string BaseFolder = AppConfig.Get("API_BASE_FOLDER");
    /// <summary>
    /// Used twice: as a virtual path under the application root when mapping the save folder, and
    /// as the prefix of the relative path given to the upload.
    /// </summary>
    private static readonly string OsmodocAttachmentsFolder =
        ConfigurationManager.AppSettings["TELMEVO_PPT_ATTACHMENTS_FOLDER"];

    public OsmodocApiHelper()
    {
    }

    public async Task<string> GeneratePresentationAsync(
        string userText,
        CancellationToken ct)
    {
        try
        {
            var url = $"{BaseUrl.TrimEnd('/')}/api/presentations/generate";

            using (var client = CreateHttpClient())
            using (var content = new StringContent(
                       JsonConvert.SerializeObject(new { userText }),
                       Encoding.UTF8,
                       "application/json"))
            using (var response = await client.PostAsync(url, content, ct))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The error body goes into the exception message, and the catch below logs it
                    // before rethrowing.
                    var error = await response.Content.ReadAsStringAsync();
                    throw new Exception(
                        $"Osmodoc generate failed. Status: {response.StatusCode}, Response: {error}");
                }

                var pptxBytes = await response.Content.ReadAsByteArrayAsync();
                return SavePptxToFile(pptxBytes, response);
            }
        }
        catch (Exception ex)
        {
            _exceptionLogger.Error(ex, "Error while generating PPTX from text");
            // A bare throw rethrows the same exception and keeps its original stack trace for the
            // caller.
            throw;
        }
    }

    public async Task<string> GeneratePresentationWithImagesAsync(
        string userText,
        IEnumerable<string> imageFilePaths,
        CancellationToken ct)
    {
        try
        {
            var url = $"{BaseUrl.TrimEnd('/')}/api/presentations/generate-with-images";

            using (var client = CreateHttpClient())
            using (var form = new MultipartFormDataContent())
            {
                // A null text is sent as an empty string, so the UserText field is always present
                // in the form.
                form.Add(new StringContent(userText ?? string.Empty), "UserText");

                if (imageFilePaths != null)
                {
                    foreach (var filePath in imageFilePaths)
                    {
                        // Paths that do not exist are skipped without error, so the request can
                        // reach the service with no images at all.
                        if (!File.Exists(filePath))
                            continue;

                        // The stream belongs to the StreamContent added to the form, and disposing
                        // the form at the end of its using block also disposes that content and
                        // its stream.
                        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                        var fileContent = new StreamContent(stream);
                        fileContent.Headers.ContentType =
                            MediaTypeHeaderValue.Parse(GetImageContentType(filePath));
                        fileContent.Headers.ContentDisposition =
                            new ContentDispositionHeaderValue("form-data")
                            {
                                Name = "\"Images\"",
                                FileName = "\"" + Path.GetFileName(filePath) + "\""
                            };

                        form.Add(fileContent);
                    }
                }

                using (var response = await client.PostAsync(url, form, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        throw new Exception(
                            $"Osmodoc generate-with-images failed. Status: {response.StatusCode}, Response: {error}");
                    }

                    var pptxBytes = await response.Content.ReadAsByteArrayAsync();
                    return SavePptxToFile(pptxBytes, response);
                }
            }
        }
        catch (Exception ex)
        {
            _exceptionLogger.Error(ex, "Error while generating PPTX with images");
            throw;
        }
    }
    
    /// <summary>
    /// Calls external service: POST {BaseUrl}/generate-report
    ///
    /// Body: multipart/form-data
    ///   - data: JSON payload sent as text/plain
    ///   - logo: image/png (single image)
    ///
    /// Receives PPTX bytes, saves them to the configured attachments folder,
    /// then uploads the file to S3.
    /// </summary>
    /// <param name="jsonPayload">Raw JSON string sent as the data field.</param>
    /// <param name="logoBytes">Logo image bytes (PNG). Can be null/empty if you don't want to send a logo.</param>
    /// <param name="logoFileName">File name for the logo (for example "logo.png").</param>
    /// <returns>Full physical path of generated PPTX file.</returns>
    public async Task<string> GeneratePresentationReportAsync(
        string jsonPayload,
        byte[] logoBytes,
        string logoFileName,
        CancellationToken ct)
    {
        try
        {
            // FORCE TLS 1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // This route sits directly under the base URL, without the /api/presentations prefix
            // used by the other two methods.
            var url = $"{BaseUrl.TrimEnd('/')}/generate-report";

            using (var client = CreateHttpClient())
            using (var form = new MultipartFormDataContent())
            {
                // data = JSON payload as text/plain
                var dataContent = new StringContent(jsonPayload, Encoding.UTF8, "text/plain");
                form.Add(dataContent, "data");

                // logo = single PNG file
                if (logoBytes != null && logoBytes.Length > 0)
                {
                    var logoContent = new ByteArrayContent(logoBytes);
                    logoContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    // The logo part is added only when there are bytes; a null file name falls
                    // back to logo.png.
                    form.Add(logoContent, "logo", logoFileName ?? "logo.png");
                }

                using (var response = await client.PostAsync(url, form, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        throw new Exception(
                            $"Telmevo PPT generate-report failed. Status: {response.StatusCode}, Response: {error}");
                    }

                    var pptxBytes = await response.Content.ReadAsByteArrayAsync();
                    return SavePptxToFile(pptxBytes, response);
                }
            }
        }
        catch (Exception ex)
        {
            _exceptionLogger.Error(ex, "Error while generating safety report from JSON payload");
            throw;
        }
    }


    private HttpClient CreateHttpClient()
    {
        var client = new HttpClient();
        // A generation that runs past five minutes cancels the request, and the calling method's
        // catch logs that exception and rethrows it.
        client.Timeout = TimeSpan.FromMinutes(5);

        return client;
    }

    private static string GetImageContentType(string filePath)
    {
        // The extension is lowercased, so ".PNG" and ".JPEG" match; any other extension is sent as
        // application/octet-stream.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext == ".png")
            return "image/png";
        if (ext == ".jpg" || ext == ".jpeg")
            return "image/jpeg";
        return "application/octet-stream";
    }

    private string SavePptxToFile(byte[] pptxBytes, HttpResponseMessage response)
    {
        var contentDisposition = response.Content.Headers.ContentDisposition;
        // The timestamp has millisecond precision and is used only to build the fallback file
        // name.
        var ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");

        var rawFileName = contentDisposition != null && !string.IsNullOrWhiteSpace(contentDisposition.FileName)
            ? contentDisposition.FileName.Trim('"')
            : $"osmodoc_presentation_{ts}.pptx";

        // GetFileName drops any directory part of the name the server supplied, so "../x.pptx"
        // becomes "x.pptx". An empty name, ".", or ".." falls back to the timestamped name.
        rawFileName = Path.GetFileName(rawFileName);
        if (string.IsNullOrWhiteSpace(rawFileName) || rawFileName == "." || rawFileName == "..")
            rawFileName = $"osmodoc_presentation_{ts}.pptx";

        // HttpContext.Current is null outside a request, so calling this from a background thread
        // without a request context throws here.
        var root = HttpContext.Current.Server.MapPath("~/" + OsmodocAttachmentsFolder);
        if (!Directory.Exists(root))
            Directory.CreateDirectory(root);

        var relativeFilePath = Path.Combine(OsmodocAttachmentsFolder, rawFileName);
        var physicalPath = Path.Combine(root, rawFileName);

        // WriteAllBytes replaces any existing file of the same name, so two responses carrying the
        // same server-supplied name overwrite each other.
        File.WriteAllBytes(physicalPath, pptxBytes);
        // The upload receives both the physical file and a path relative to the application; for
        // example, with folder "Attachments" and name "x.pptx", the relative path is
        // Path.Combine's "Attachments\x.pptx" on Windows.
        AttachmentsHelper.UploadFileToS3(physicalPath, relativeFilePath);

        // The caller gets the physical path on this server, not the relative path used for the
        // upload.
        return physicalPath;
    }
}
