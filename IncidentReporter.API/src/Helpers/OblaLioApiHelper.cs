using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    public class OblaLioApiHelper
    {
        private static readonly string[] AllowedExtensions = { ".jpg", ".jpeg", ".png", ".webp" };
        private static readonly char[] RejectedPathCharacters = { '%', '?', '#' };
        /// <summary>
        /// Lookup ignores case, so "EN" and "en" both give English.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "en", "English" },
            { "ar", "Arabic" },
            { "hi", "Hindi" },
            { "ur", "Urdu" },
            { "fr", "French" },
            { "es", "Spanish" },
            { "pt", "Portuguese" },
            { "de", "German" },
            { "id", "Indonesian" },
            { "ms", "Malay" },
            { "bn", "Bengali" },
            { "ta", "Tamil" },
            { "te", "Telugu" },
            { "ml", "Malayalam" },
            { "ne", "Nepali" },
            { "si", "Sinhala" },
            { "tl", "Filipino" },
            { "th", "Thai" },
            { "vi", "Vietnamese" },
            { "zh", "Chinese" },
            { "ja", "Japanese" },
            { "ko", "Korean" },
            { "ru", "Russian" },
            { "tr", "Turkish" },
            { "fa", "Persian" }
        };
        /// <summary>
        /// Commas, semicolons and both line-break characters all split a single path entry into
        /// several paths.
        /// </summary>
        private static readonly char[] PathSeparators = { ',', ';', '\n', '\r' };

        private const string AttachmentsRoot = "attachments";
        private const string ModuleRecordFolder = "module_record_attachments";
        private const int DefaultTimeoutSeconds = 90;
        private const int DefaultMaxImages = 5;
        private const int ImageDownloadTimeoutSeconds = 120;
        /// <summary>
        /// 25 MB is 26,214,400 bytes, shared by uploads and downloads in one call.
        /// </summary>
        private const int MaxTotalBytes = 25 * 1024 * 1024;
        /// <summary>
        /// 80 KB is 81,920 bytes per read. It is also the largest amount a download can overshoot
        /// the budget before it is dropped.
        /// </summary>
        private const int DownloadChunkBytes = 80 * 1024;

        private const string DescribePrompt =
            "Describe the attached workplace image(s) for a safety alert: what is shown, any visible hazards or " +
            "unsafe conditions, PPE in use or missing, and equipment involved. Be factual and concise, and do not " +
            "speculate beyond what is visible. Combine all images into one description. " +
            "Return JSON in this format: {\"description\": \"string\"}. Respond in ";

        private RequestParams _currentUserDetails;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        private static readonly string BaseUrl = AppConfig.Get("OBLALIO_API_BASE_URL");
        private static readonly string Endpoint = AppConfig.Get("OBLALIO_API_ENDPOINT");
        private static readonly string ApiKey = AppConfig.Get("OBLALIO_API_KEY");

        public OblaLioApiHelper(RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Describes one or more in-form images with the OblaLio vision model. Existing alert
        /// images arrive as attachment paths and are read through the media server; images added
        /// in the open form are sent straight from the upload. The two mix freely.
        /// </summary>
        public async Task<BaseResponse> DescribeImagesAsync(int orgId, DescribeImageRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The configuration check comes first so that an unset URL or a placeholder key
                // fails before the request is inspected.
                if (string.IsNullOrWhiteSpace(BaseUrl) || !IsConfiguredApiKey(ApiKey))
                {
                    response.Message = "The AI description service is not configured.";
                    _logger.Error("[OBLALIO] OBLALIO_API_BASE_URL or OBLALIO_API_KEY is not set.");
                    return response;
                }

                if (request == null)
                {
                    response.Message = "The request could not be read.";
                    response.HttpStatusCode = 400;
                    _logger.Warn($"[OBLALIO] No readable form on the request | OrgId={orgId}");
                    return response;
                }

                List<string> rawPaths = ResolveImagePaths(request.Paths);
                List<HttpPostedFile> files = ResolveUploadedFiles(request.Files);
                if (rawPaths.Count == 0 && files.Count == 0)
                {
                    response.Message = "Add at least one image before describing it.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // A missing, non-numeric or non-positive setting falls back to 5.
                int maxImages = GetIntSetting("OBLALIO_MAX_IMAGES", DefaultMaxImages);
                // The limit counts split paths plus non-empty uploads together. It is checked
                // before any path is validated or any byte is read.
                if (rawPaths.Count + files.Count > maxImages)
                {
                    response.Message = $"Only {maxImages} images can be described at a time.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                List<string> normalisedPaths = new List<string>();
                foreach (string path in rawPaths)
                {
                    // Every path is validated before anything is downloaded, so one bad path stops
                    // the call before any network request.
                    string normalised = NormaliseOrgAttachmentPath(path, orgId);
                    if (normalised == null)
                    {
                        // Reject the whole batch rather than describe a partial set, so the response
                        // always corresponds to exactly what the AC selected.
                        response.Message = "One or more images could not be read.";
                        response.HttpStatusCode = 400;
                        _logger.Warn($"[OBLALIO] Rejected attachment path | OrgId={orgId} " +
                            $"| UserId={_currentUserDetails?.CurentUserId} | Path={path}");
                        return response;
                    }
                    normalisedPaths.Add(normalised);
                }

                long totalBytes;
                List<OblaLioImage> uploadedImages = ReadUploadedImages(orgId, files, out totalBytes);
                if (uploadedImages == null)
                {
                    response.Message = "One or more images could not be read.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Downloads start from the bytes already charged by the uploads, so the 25 MB cap
                // covers the whole batch and not each source on its own.
                List<OblaLioImage> images = await DownloadImagesAsync(normalisedPaths, totalBytes);
                if (images == null)
                {
                    response.Message = "One or more images could not be read.";
                    return response;
                }

                // Downloaded images come first and uploads after them, so the multipart parts
                // follow that order, not the order of the form.
                images.AddRange(uploadedImages);
                return await SendToOblaLioAsync(orgId, images, request);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions return Error status instead of Fail, and they are logged
                // to both loggers.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                _logger.Error(ex, "[OBLALIO] Describe images failed.");
                _exceptionLogger.Error(ex);
                return response;
            }
        }

        /// <summary>
        /// Returns a safe S3 object name for an image, or null when the path is not one the
        /// AC could legitimately have selected. The check runs before any download, so a
        /// crafted path is rejected without a request ever leaving IncidentReporter.
        ///
        /// Documents cannot be described, so a document is rejected as a consequence of the
        /// extension check rather than by a separate rule.
        /// </summary>
        public static string NormaliseOrgAttachmentPath(string rawPath, int orgId)
        {
            if (string.IsNullOrWhiteSpace(rawPath) || orgId <= 0)
            {
                return null;
            }

            string p = rawPath.Trim();

            // A ".." anywhere, even inside a file name, is rejected, along with any ':', so the
            // path cannot climb out of the folder or carry a scheme or drive.
            if (p.Contains("..") || p.Contains(":"))
            {
                return null;
            }

            if (p.IndexOfAny(RejectedPathCharacters) >= 0)
            {
                // '%', '?' and '#' would decode into a different object key once the path is
                // escaped and embedded in a URL.
                return null;
            }

            foreach (char character in p)
            {
                if (char.IsControl(character))
                {
                    return null;
                }
            }

            // Backslashes become forward slashes and runs of slashes collapse into one before the
            // segments are compared. For example, "\\attachments\\\\12\\a.png" becomes
            // "attachments/12/a.png".
            p = p.Replace('\\', '/');
            while (p.Contains("//"))
            {
                p = p.Replace("//", "/");
            }
            p = p.TrimStart('/');

            if (p.Length == 0)
            {
                return null;
            }

            // The extension is everything after the last dot, lower-cased. A path with no dot gets
            // an empty extension and is rejected.
            string extension = GetExtension(p);
            if (!AllowedExtensions.Contains(extension))
            {
                return null;
            }

            // Needs at least root/org/file. The org segment is compared ordinally against
            // orgId.ToString(), so "012" does not match org 12.
            string[] segments = p.Split('/');
            if (segments.Length < 3 || !segments[0].Equals(AttachmentsRoot, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string orgSegment = orgId.ToString();
            if (segments[1].Equals(ModuleRecordFolder, StringComparison.OrdinalIgnoreCase))
            {
                // module_record_attachments/{orgId}/{moduleId}/{file} - the org sits one level deeper.
                if (segments.Length < 4 || !segments[2].Equals(orgSegment, StringComparison.Ordinal))
                {
                    return null;
                }
            }
            else if (!segments[1].Equals(orgSegment, StringComparison.Ordinal))
            {
                return null;
            }

            // An empty segment can only remain from a trailing slash at this point, because
            // doubled and leading slashes were removed above.
            if (segments.Any(segment => segment.Length == 0))
            {
                return null;
            }

            return p;
        }

        /// <summary>
        /// Splits the raw path list. Each entry may itself hold several paths separated by
        /// commas, semicolons or line breaks.
        /// </summary>
        public static List<string> ResolveImagePaths(List<string> rawPaths)
        {
            List<string> paths = new List<string>();
            if (rawPaths == null)
            {
                return paths;
            }

            foreach (string candidate in rawPaths)
            {
                AddResolvedPaths(paths, candidate);
            }

            return paths;
        }

        private static void AddResolvedPaths(List<string> paths, string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }

            // A single entry such as "a.png;b.png\nc.png" yields three paths. Blank pieces between
            // separators are dropped, and each piece is trimmed.
            foreach (string part in candidate.Split(PathSeparators))
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    paths.Add(part.Trim());
                }
            }
        }

        /// <summary>
        /// Extracts the module id from a normalised module_record_attachments path. Returns null
        /// for any other root.
        /// </summary>
        public static int? GetModuleIdFromPath(string normalisedPath)
        {
            if (string.IsNullOrWhiteSpace(normalisedPath))
            {
                return null;
            }

            string[] segments = normalisedPath.Split('/');
            // Expects attachments/module_record_attachments/{orgId}/{moduleId}/{file}, so the
            // module id is segment 3 and at least five segments are required.
            if (segments.Length < 5 || !segments[1].Equals(ModuleRecordFolder, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            int moduleId;
            // Zero, negative or non-numeric module segments give null instead of an id.
            if (!int.TryParse(segments[3], out moduleId) || moduleId <= 0)
            {
                return null;
            }

            return moduleId;
        }

        /// <summary>
        /// Builds the description prompt in the requested language. An unrecognised code is
        /// passed through as given.
        /// </summary>
        public static string BuildPrompt(string language)
        {
            return DescribePrompt + ResolveLanguageName(language) + ".";
        }

        public static string ResolveLanguageName(string language)
        {
            // A blank or missing language defaults to English.
            if (string.IsNullOrWhiteSpace(language))
            {
                return "English";
            }

            string code = language.Trim();
            string name;
            if (LanguageNames.TryGetValue(code, out name))
            {
                return name;
            }

            // Tolerate a region suffix such as "en-GB".
            int dash = code.IndexOfAny(new[] { '-', '_' });
            // Only a separator after the first character is used. For example, "pt_BR" resolves to
            // Portuguese, while "-pt" falls through and is returned as given.
            if (dash > 0 && LanguageNames.TryGetValue(code.Substring(0, dash), out name))
            {
                return name;
            }

            // The trimmed input goes into the prompt unchanged when no name matches.
            return code;
        }

        /// <summary>
        /// Pulls the description out of the OblaLio data envelope, which may be a string, an
        /// object or an array of either. Array entries are joined by a blank line.
        /// </summary>
        public static string ExtractDescriptionText(Newtonsoft.Json.Linq.JToken data)
        {
            if (data == null || data.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return null;
            }

            if (data.Type == Newtonsoft.Json.Linq.JTokenType.String)
            {
                return NullIfBlank(data.Value<string>());
            }

            if (data.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                return NullIfBlank(ReadDescription((Newtonsoft.Json.Linq.JObject)data));
            }

            if (data.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                List<string> parts = new List<string>();
                foreach (Newtonsoft.Json.Linq.JToken item in (Newtonsoft.Json.Linq.JArray)data)
                {
                    // Array entries that are neither strings nor objects, or objects without a
                    // string description, are skipped without failing the batch.
                    string part = item.Type == Newtonsoft.Json.Linq.JTokenType.String
                        ? item.Value<string>()
                        : item.Type == Newtonsoft.Json.Linq.JTokenType.Object
                            ? ReadDescription((Newtonsoft.Json.Linq.JObject)item)
                            : null;
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        parts.Add(part.Trim());
                    }
                }

                if (!parts.Any())
                {
                    return null;
                }

                // Entries are joined with two platform newlines, which on Windows is "\r\n\r\n".
                return string.Join(Environment.NewLine + Environment.NewLine, parts);
            }

            return null;
        }

        /// <summary>
        /// The envelope reports success as the string "success" in its status field.
        /// </summary>
        public static bool IsSuccessStatus(Newtonsoft.Json.Linq.JObject body)
        {
            if (body == null)
            {
                return false;
            }

            Newtonsoft.Json.Linq.JToken status = body["status"];
            // A status that is missing or not a string counts as failure. The match ignores case.
            return status != null
                && status.Type == Newtonsoft.Json.Linq.JTokenType.String
                && status.Value<string>().Equals("success", StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadDescription(Newtonsoft.Json.Linq.JObject item)
        {
            // Only the two exact casings "description" and "Description" are looked up.
            Newtonsoft.Json.Linq.JToken description = item["description"] ?? item["Description"];
            if (description == null || description.Type != Newtonsoft.Json.Linq.JTokenType.String)
            {
                return null;
            }
            return description.Value<string>();
        }

        private static string NullIfBlank(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string GetExtension(string path)
        {
            int dot = path.LastIndexOf('.');
            if (dot < 0)
            {
                return string.Empty;
            }
            return path.Substring(dot).ToLowerInvariant();
        }

        /// <summary>
        /// Percent-encodes each segment on its own so the path separators are kept.
        /// </summary>
        private static string EscapePathSegments(string path)
        {
            string[] segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                // EscapeDataString would also encode '/', which is why the path is split before
                // escaping and joined again afterwards.
                segments[i] = Uri.EscapeDataString(segments[i]);
            }
            return string.Join("/", segments);
        }

        private static string ResolveContentType(string extension)
        {
            switch (extension)
            {
                case ".png":
                    return "image/png";
                case ".webp":
                    return "image/webp";
                default:
                    // Extensions other than .png and .webp, which here can only be .jpg or .jpeg,
                    // are sent as image/jpeg.
                    return "image/jpeg";
            }
        }

        /// <summary>
        /// A key made only of X characters is a placeholder rather than a real credential, so the
        /// call is skipped instead of paying for a download that would only come back 401.
        /// </summary>
        public static bool IsConfiguredApiKey(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return false;
            }

            // Only a key made wholly of 'X' or 'x' after trimming is treated as unset. "XXXX"
            // fails, while "XXXa" passes.
            return !apiKey.Trim().All(character => character == 'X' || character == 'x');
        }

        private static int GetIntSetting(string key, int fallback)
        {
            int value;
            return int.TryParse(AppConfig.Get(key), out value) && value > 0 ? value : fallback;
        }

        /// <summary>
        /// Keeps only the present, non-empty files.
        /// </summary>
        public static List<HttpPostedFile> ResolveUploadedFiles(List<HttpPostedFile> files)
        {
            List<HttpPostedFile> resolved = new List<HttpPostedFile>();
            if (files == null)
            {
                return resolved;
            }

            foreach (HttpPostedFile file in files)
            {
                // An entry with no bytes or no file name is dropped quietly and does not count
                // toward the image limit.
                if (file != null && file.ContentLength > 0 && !string.IsNullOrWhiteSpace(file.FileName))
                {
                    resolved.Add(file);
                }
            }

            return resolved;
        }

        /// <summary>
        /// Classifies an upload by extension. Rejecting before the bytes are read avoids buffering
        /// a document the AC selected by mistake.
        /// </summary>
        public static bool IsAcceptedUpload(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }
            return AllowedExtensions.Contains(GetExtension(fileName.Trim()));
        }

        /// <summary>
        /// Reads the added images off the request. Null on the first one that is unreadable or
        /// rejected, so the call fails whole rather than describing a partial set. totalBytes is
        /// what the S3 download budget is charged against, so uploads and downloads share 25 MB.
        /// </summary>
        private List<OblaLioImage> ReadUploadedImages(int orgId, List<HttpPostedFile> files, out long totalBytes)
        {
            List<OblaLioImage> images = new List<OblaLioImage>();
            totalBytes = 0;

            foreach (HttpPostedFile file in files)
            {
                if (!IsAcceptedUpload(file.FileName))
                {
                    _logger.Warn($"[OBLALIO] Rejected upload extension | OrgId={orgId} " +
                        $"| UserId={_currentUserDetails?.CurentUserId}");
                    return null;
                }

                // The budget is charged from ContentLength before any bytes are read, so an
                // oversized upload is rejected without being buffered.
                totalBytes += file.ContentLength;
                if (totalBytes > MaxTotalBytes)
                {
                    _logger.Warn($"[OBLALIO] Upload budget exceeded | OrgId={orgId} | TotalBytes={totalBytes}");
                    return null;
                }

                byte[] bytes = new byte[file.ContentLength];
                int read = 0;
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends early.
                while (read < bytes.Length)
                {
                    int count = file.InputStream.Read(bytes, read, bytes.Length - read);
                    if (count == 0)
                    {
                        break;
                    }
                    read += count;
                }

                // A short read means the stream ended before the declared length. The upload then
                // counts as unreadable and the batch fails.
                if (read != bytes.Length)
                {
                    _logger.Warn($"[OBLALIO] Upload truncated | OrgId={orgId}");
                    return null;
                }

                // The extension is taken again from the untrimmed name for the content type. Only
                // the acceptance check above trimmed first.
                string extension = GetExtension(file.FileName);
                images.Add(new OblaLioImage
                {
                    Bytes = bytes,
                    FileName = SafeUploadName(file.FileName, extension),
                    ContentType = ResolveContentType(extension)
                });
            }

            return images;
        }

        /// <summary>
        /// Some browsers send the client's full path. Strip it down to a last segment that is
        /// safe to send on as a multipart file name.
        /// </summary>
        private static string SafeUploadName(string fileName, string extension)
        {
            // Both separators are treated alike, so "C:\\pics\\a.png" reduces to "a.png".
            string name = (fileName ?? string.Empty).Replace('\\', '/');
            int slash = name.LastIndexOf('/');
            if (slash >= 0)
            {
                name = name.Substring(slash + 1);
            }

            name = name.Trim();
            // A name that is empty after stripping becomes "upload" plus the extension, for
            // example "upload.png".
            return string.IsNullOrWhiteSpace(name) ? "upload" + extension : name;
        }

        /// <summary>
        /// Downloads one image, and rejects it when it would take the batch over the combined size
        /// budget. Content-Length is checked before the body is read so an oversized image never
        /// lands in memory. Returns null on a body that blows the budget; a non-success status throws.
        /// </summary>
        private async Task<byte[]> DownloadWithinBudgetAsync(HttpClient downloadClient, string url, long remainingBudget)
        {
            if (remainingBudget <= 0)
            {
                _logger.Warn("[OBLALIO] Image download budget exhausted.");
                return null;
            }

            using (HttpResponseMessage response = await downloadClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws here, and the caller's catch turns it into a null
                // result that fails the whole batch.
                response.EnsureSuccessStatusCode();

                long? declaredLength = response.Content.Headers.ContentLength;
                // A missing Content-Length does not reject the image. The streamed read below
                // enforces the budget in that case.
                if (declaredLength.HasValue && declaredLength.Value > remainingBudget)
                {
                    _logger.Warn($"[OBLALIO] Image rejected on Content-Length | Declared={declaredLength.Value} " +
                        $"| Remaining={remainingBudget}");
                    return null;
                }

                using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[DownloadChunkBytes];
                    long read = 0;
                    while (true)
                    {
                        int count = await contentStream.ReadAsync(chunk, 0, chunk.Length);
                        if (count == 0)
                        {
                            break;
                        }

                        read += count;
                        // The check runs before the chunk is buffered, so at most one extra chunk
                        // (80 KB) is read past the budget before the download is dropped.
                        if (read > remainingBudget)
                        {
                            _logger.Warn("[OBLALIO] Image download budget exceeded mid-stream " +
                                $"| Remaining={remainingBudget}");
                            return null;
                        }

                        buffer.Write(chunk, 0, count);
                    }

                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// Pulls the selected images off the media server. Any image that fails aborts the whole
        /// call, so the AC never gets a description built from a partial set.
        /// </summary>
        private async Task<List<OblaLioImage>> DownloadImagesAsync(
            List<string> normalisedPaths, long alreadyUsedBytes)
        {
            string mediaBaseUrl = AppConfig.Get("MEDIA_SERVER_URL_S3_bucket");
            if (string.IsNullOrWhiteSpace(mediaBaseUrl))
            {
                _logger.Error("[OBLALIO] MEDIA_SERVER_URL_S3_bucket is not set.");
                return null;
            }

            List<OblaLioImage> images = new List<OblaLioImage>();
            long totalBytes = alreadyUsedBytes;

            // This is a process-wide setting, and SendToOblaLioAsync sets the same value again.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (HttpClient downloadClient = new HttpClient())
            {
                downloadClient.Timeout = TimeSpan.FromSeconds(ImageDownloadTimeoutSeconds);

                foreach (string path in normalisedPaths)
                {
                    // Exactly one slash joins the base URL and the escaped path. Segments are
                    // escaped one by one, so the '/' separators survive.
                    string url = mediaBaseUrl.TrimEnd('/') + "/" + EscapePathSegments(path);

                    try
                    {
                        byte[] bytes = await DownloadWithinBudgetAsync(
                            downloadClient, url, MaxTotalBytes - totalBytes);
                        if (bytes == null)
                        {
                            return null;
                        }

                        totalBytes += bytes.Length;
                        images.Add(new OblaLioImage
                        {
                            Bytes = bytes,
                            FileName = path.Substring(path.LastIndexOf('/') + 1),
                            ContentType = ResolveContentType(GetExtension(path))
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"[OBLALIO] Image download failed | Url={url} | {ex.Message}");
                        _exceptionLogger.Error(ex);
                        return null;
                    }
                }
            }

            return images;
        }

        /// <summary>
        /// One call covers the whole batch. The description is one shared descriptor, so every
        /// image is sent under the same "images" field and the response describes them as a set.
        /// </summary>
        private async Task<BaseResponse> SendToOblaLioAsync(
            int orgId, List<OblaLioImage> images, DescribeImageRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            // Exactly one slash joins base and endpoint. A null endpoint posts to the base URL
            // plus a trailing slash.
            string url = BaseUrl.TrimEnd('/') + "/" + (Endpoint ?? string.Empty).TrimStart('/');
            // A missing or non-positive timeout setting falls back to 90 seconds.
            int timeoutSeconds = GetIntSetting("OBLALIO_API_TIMEOUT_SECONDS", DefaultTimeoutSeconds);

            _logger.Info($"[OBLALIO] Describing {images.Count} image(s) | OrgId={orgId} " +
                $"| ModuleKey={request.ModuleKey} | UserId={_currentUserDetails?.CurentUserId}");

            // This assignment changes the protocol for every connection in the process, not only
            // this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                client.DefaultRequestHeaders.Add("X-API-Key", ApiKey);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    // The prompt travels in the "description" form field, and the language is
                    // appended as the closing words of the prompt.
                    form.Add(new StringContent(BuildPrompt(request.Language), Encoding.UTF8), "description");

                    foreach (OblaLioImage image in images)
                    {
                        ByteArrayContent part = new ByteArrayContent(image.Bytes);
                        part.Headers.ContentType = new MediaTypeHeaderValue(image.ContentType);
                        form.Add(part, "images", image.FileName);
                    }

                    HttpResponseMessage httpResponse;
                    try
                    {
                        httpResponse = await client.PostAsync(url, form);
                    }
                    catch (TaskCanceledException)
                    {
                        response.Message = "The AI service took too long to respond. Please try again.";
                        _logger.Error($"[OBLALIO] Request timed out after {timeoutSeconds}s | Url={url}");
                        return response;
                    }

                    // The body is read before the status check so that it can be logged on failure
                    // as well as parsed on success.
                    string body = await httpResponse.Content.ReadAsStringAsync();

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        response.Message = MapHttpFailureMessage(httpResponse.StatusCode);
                        _logger.Error($"[OBLALIO] Call failed | Status={(int)httpResponse.StatusCode} | Body={body}");
                        return response;
                    }

                    return BuildResponseFromBody(body, response);
                }
            }
        }

        /// <summary>
        /// Maps the OblaLio envelope onto the app response. The envelope status is checked as
        /// well as the HTTP status.
        /// </summary>
        private BaseResponse BuildResponseFromBody(string body, BaseResponse response)
        {
            Newtonsoft.Json.Linq.JObject json;
            try
            {
                json = Newtonsoft.Json.Linq.JObject.Parse(body);
            }
            catch (Exception ex)
            {
                response.Message = "The AI service returned an unexpected response.";
                _logger.Error($"[OBLALIO] Unparseable response body | {ex.Message} | Body={body}");
                return response;
            }

            if (!IsSuccessStatus(json))
            {
                response.Message = "The AI service could not describe these images. Please try again.";
                _logger.Error($"[OBLALIO] Reported failure | Body={body}");
                return response;
            }

            // A success status with a blank or missing description is still reported as a failure.
            string description = ExtractDescriptionText(json["data"]);
            if (string.IsNullOrWhiteSpace(description))
            {
                response.Message = "The AI service returned an empty description.";
                _logger.Error($"[OBLALIO] Empty description | Body={body}");
                return response;
            }

            response.Status = ResponseStatus.Success;
            response.Data = new DescribeImageResponseDTO
            {
                Text = description
            };
            return response;
        }

        private static string MapHttpFailureMessage(HttpStatusCode statusCode)
        {
            // Both 401 and 403 are reported as a configuration problem rather than as a user
            // error.
            if (statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden)
            {
                return "The AI description service is not configured correctly.";
            }

            // 429 has no named HttpStatusCode value on this framework, so it is cast from the
            // number.
            if (statusCode == (HttpStatusCode)429)
            {
                return "The AI service is busy right now. Please try again shortly.";
            }

            return "The AI description service is unavailable. Please try again.";
        }

        /// <summary>
        /// An image lifted off S3, or one the AC added themselves.
        /// </summary>
        private class OblaLioImage
        {
            public byte[] Bytes { get; set; }
            public string FileName { get; set; }
            public string ContentType { get; set; }
        }
    }
}
