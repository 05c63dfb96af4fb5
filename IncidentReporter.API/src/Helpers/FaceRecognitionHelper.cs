/*
 * Sends one photo to a face-recognition HTTP service and returns the service's raw JSON reply.
 * RecognizeFacesAsync loads the image bytes through GetFileBytesAsync, from an http or https URL
 * or from a local path. It labels them with a content type that GetContentType guesses from the
 * file name. It then posts them as the multipart field groupPhoto to the base URL plus /recognize,
 * with the x-api-key header that CreateClient adds. The base URL and key are read once in the
 * constructor, and any failure, including a non-success status, is logged and turned into a null
 * result.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using NLog;

namespace IncidentReporter.API.Helpers
{
    public class FaceRecognitionHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _baseUrl;
        private readonly string _apiKey;

        public FaceRecognitionHelper()
        {
            // Both settings are read once per instance, so a changed configuration takes effect
            // only in a new FaceRecognitionHelper.
            _baseUrl = AppConfig.Get("FACE_RECOGNITION_BASE_URL");
            _apiKey = AppConfig.Get("FACE_RECOGNITION_API_KEY");
        }

        private HttpClient CreateClient()
        {
            var client = new HttpClient();
            // Each call creates a new client that sends the API key header. The caller disposes
            // the client.
            client.DefaultRequestHeaders.Add("x-api-key", _apiKey);
            return client;
        }

        private static string GetContentType(string fileName)
        {
            // Unknown extensions map to application/octet-stream, and so does a name without a
            // dot, because Path.GetExtension returns an empty string for it, which falls into the
            // default case.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                case ".jfif":
                case ".pjpeg":
                case ".pjp": return "image/jpeg";
                case ".png":
                case ".apng": return "image/png";
                case ".webp": return "image/webp";
                case ".gif": return "image/gif";
                case ".heic": return "image/heic";
                case ".avif": return "image/avif";
                case ".bmp": return "image/bmp";
                default: return "application/octet-stream";
            }
        }

        private async Task<byte[]> GetFileBytesAsync(string imagePath)
        {
            if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var normalized = imagePath.Replace("\\", "/");
                _logger.Info($"Downloading remote file: {normalized}");

                // This sets TLS 1.2 for the whole process, not only for this download, because
                // ServicePointManager settings are global.
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var downloadClient = new HttpClient())
                {
                    // Each download uses a fresh client with a 120-second timeout; a non-success
                    // status makes GetByteArrayAsync throw, and RecognizeFacesAsync catches it.
                    downloadClient.Timeout = TimeSpan.FromSeconds(120);
                    var bytes = await downloadClient.GetByteArrayAsync(normalized);
                    _logger.Info($"Downloaded {bytes.Length} bytes successfully from remote URL.");
                    return bytes;
                }
            }

            _logger.Info($"Reading local file: {imagePath}");
            return File.ReadAllBytes(imagePath);
        }

        public async Task<string> RecognizeFacesAsync(string imagePath)
        {
            try
            {
                _logger.Info($"RecognizeFacesAsync called with imagePath: {imagePath}");

                var bytes = await GetFileBytesAsync(imagePath);
                // The query string is cut off before the file name is taken, so "photos\a.jpg?v=2"
                // becomes "photos/a.jpg" and then "a.jpg", which maps to image/jpeg.
                var fileName = Path.GetFileName(
                    imagePath.Split('?')[0].Replace("\\", "/"));

                using (var content = new MultipartFormDataContent())
                {
                    var fileContent = new ByteArrayContent(bytes);
                    fileContent.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue(GetContentType(fileName));
                    content.Add(fileContent, "groupPhoto", fileName);

                    using (var client = CreateClient())
                    {
                        _logger.Info($"Calling POST {_baseUrl}/recognize with groupPhoto: {fileName}");
                        var response = await client.PostAsync($"{_baseUrl}/recognize", content);

                        _logger.Info($"Response StatusCode: {response.StatusCode}");
                        // A non-success status throws here, so the catch below logs it and returns
                        // null.
                        response.EnsureSuccessStatusCode();

                        if (response.IsSuccessStatusCode)
                        {
                            var resultJson = await response.Content.ReadAsStringAsync();
                            _logger.Info($"Recognize Faces Success Response Content: {resultJson}");
                            return resultJson;
                        }

                        var resultError = await response.Content.ReadAsStringAsync();
                        _logger.Error($"Cannot recognize face from photo. Error Response: {resultError}, StatusCode: {response.StatusCode}");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to recognize faces for imagePath: {imagePath}");
                return null;
            }
        }
    }
}
