/*
 * Stores uploaded files and sorts them by extension. A file arrives as a multipart HttpPostedFile,
 * an Attachment wrapper or a base64 data URI in a form field. It is written to a folder under the
 * application root, or to a given physical folder, with a unique name. HEIC images are first
 * converted to PNG, and files with a configured extension get a date stamp. Each saved file is
 * then uploaded to an S3 bucket by S3Integration, keyed by its relative path, and the local copy
 * may be removed. Upload errors are logged rather than thrown, so the callers still receive the
 * relative path they store.
 */
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using ImageMagick;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    public class AttachmentsHelper
    {
        /// <summary>
        /// Saves an attachment to the specified base folder.
        /// </summary>
        /// <returns>The relative path of the saved attachment.</returns>
        public static string SaveAttachment(string baseFolder)
        {
            // Stays empty when the request has no files, and callers receive this empty string as
            // the sign that nothing was saved.
            string relativeDbPath = string.Empty;

            // Check if any files were uploaded
            if (HttpContext.Current.Request.Files.Count == 0)
            {
                return relativeDbPath;
            }

            // Only the first posted file is handled here; any further files in the same request
            // are ignored by this overload.
            HttpPostedFile uploadedfile = HttpContext.Current.Request.Files[0];

            // Format the filename and combine with base folder
            string uploadedfileFilename = FormatFileName(uploadedfile.FileName);
            // Build the relative path
            relativeDbPath = Path.Combine(baseFolder, uploadedfileFilename);

            // Special handling for HEIC images
            // Note: DateStamper is not applied here
            if (string.Equals(Path.GetExtension(relativeDbPath), ".heic", StringComparison.OrdinalIgnoreCase))
            {
                // The HEIC branch returns early with a path ending in .png, so callers must store
                // the returned path rather than the name they built.
                return SaveHeicAsPng(uploadedfile, relativeDbPath);
            }

            // Map relative path to absolute physical path for saving
            CreateDirectory(baseFolder);
            string localAbsolutePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativeDbPath));
            // The file must be on disk before the S3 call, because the upload reads it from this
            // local path.
            uploadedfile.SaveAs(localAbsolutePath);

            // S3 Upload
            AttachmentsHelper.S3Integration.UploadAndDeleteLocal(localAbsolutePath, relativeDbPath);

            // Returned even when the S3 upload failed, since UploadAndDeleteLocal logs and
            // swallows its errors.
            return relativeDbPath;
        }

        /// <summary>
        /// Saves an attachment to the specified base folder with organization-based subdirectories
        /// </summary>
        /// <returns>The relative path of the saved attachment.</returns>
        public static string SaveAttachment(Attachment attachment, string baseFolder, int orgId)
        {
            // baseFolder is a format string with {0} for the organisation, e.g. "uploads\{0}" with
            // orgId 7 gives "uploads\7".
            string uploadFolderPath = string.Format(baseFolder, orgId);
            // The same formatted folder mapped to a physical path; MapPath does not need the
            // folder to exist yet.
            string uploadFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", string.Format(baseFolder, orgId)));

            // Must run before SaveAs, which fails when the target folder is missing.
            CreateDirectory(uploadFolderPath);

            // When the Attachment came from ConvertToAttachment, FileUniqueName is the sanitised
            // name with a GUID, so two uploads of the same file do not overwrite each other.
            string relativeDbPath = Path.Combine(uploadFolderPath, attachment.FileUniqueName);

            // Special handling for HEIC images
            if (string.Equals(Path.GetExtension(relativeDbPath), ".heic", StringComparison.OrdinalIgnoreCase))
            {
                return SaveHeicAsPng(attachment.File, relativeDbPath);
            }

            // Process standard images/files
            string localAbsolutePath = Path.Combine(uploadFilePath, attachment.FileUniqueName);
            attachment.File.SaveAs(localAbsolutePath);

            // attachment.Extension keeps its leading dot and original case, and is matched against
            // the DATESTAMPER_EXTENSIONS setting.
            if (IsDateStamperExtension(attachment.Extension))
            {
                // The stamp is drawn into the local file before the upload, so the stored S3 copy
                // carries it.
                DateStamperHelper.AddTimestampToImage(localAbsolutePath);
            }

            // S3 Upload
            AttachmentsHelper.S3Integration.UploadAndDeleteLocal(localAbsolutePath, relativeDbPath);

            return relativeDbPath;
        }

        /// <summary>
        /// Takes a path relative to the application root; Directory.CreateDirectory also creates
        /// every missing parent level.
        /// </summary>
        public static void CreateDirectory(string relativePath)
        {
            string path = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// The extension is taken from the last dot of the name onwards, dot included, and the
        /// result is null when no configured list contains it.
        /// </summary>
        public static AttachmentType? UrlExtension(String fileName)
        {
            var extension = GetExtension(fileName);
            return GetAttachmentType(extension);
        }

        /// <summary>
        /// Saves an attachment to the specified base folder.
        /// </summary>
        /// <returns>The relative path of the saved attachment.</returns>
        public static string SaveAttachment(Attachment attachment, string baseFolder)
        {
            // Unlike the organisation overload, baseFolder is used as it stands, with no
            // placeholder formatting.
            string relativeDbPath = Path.Combine(baseFolder, attachment.FileUniqueName);

            // Special handling for HEIC images
            if (string.Equals(Path.GetExtension(relativeDbPath), ".heic", StringComparison.OrdinalIgnoreCase))
            {
                return SaveHeicAsPng(attachment.File, relativeDbPath);
            }

            // Creates the folder only on the non-HEIC path, right before the file is written.
            CreateDirectory(baseFolder);
            string localAbsolutePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativeDbPath));

            attachment.File.SaveAs(localAbsolutePath);

            // Apply DateStamper if enabled
            if (IsDateStamperExtension(attachment.Extension))
            {
                DateStamperHelper.AddTimestampToImage(localAbsolutePath);
            }

            // S3 Upload
            AttachmentsHelper.S3Integration.UploadAndDeleteLocal(localAbsolutePath, relativeDbPath);

            return relativeDbPath;
        }

        /// <summary>
        /// Converts through Magick.NET, which picks the output format from the .png extension.
        /// Given "x\photo_&lt;guid&gt;.heic" it writes and returns "x\photo_&lt;guid&gt;.png"; the
        /// HEIC original is never written to disk, and no date stamp is applied.
        /// </summary>
        public static string SaveHeicAsPng(HttpPostedFile file, string relativeInputFilePath)
        {
            // ChangeExtension works fine on relative paths too
            var relativeOutputFilePath = Path.ChangeExtension(relativeInputFilePath, ".png");
            string localAbsolutePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativeOutputFilePath));

            // Decodes straight from the posted stream; the using block releases the image's native
            // memory once the PNG is written.
            using (MagickImage image = new MagickImage(file.InputStream))
            {
                image.Write(localAbsolutePath);
            }

            AttachmentsHelper.S3Integration.UploadAndDeleteLocal(localAbsolutePath, relativeOutputFilePath);

            return relativeOutputFilePath;
        }

        /// <summary>
        /// Builds the Attachment that the two Attachment overloads of SaveAttachment expect.
        /// AttachmentType stays null for an extension no list contains, and FileSize is the byte
        /// count the client sent.
        /// </summary>
        public static Attachment ConvertToAttachment(HttpPostedFile file)
        {
            var attachment = new Attachment
            {
                File = file,
                FileName = file.FileName,
                Extension = GetExtension(file.FileName),
                FileUniqueName = FormatFileName(file.FileName),
                FileSize = file.ContentLength
            };
            attachment.AttachmentType = GetAttachmentType(attachment.Extension);

            return attachment;
        }

        /// <summary>
        /// TrimEnd takes the extension as a set of characters and strips any of them from the end,
        /// e.g. "photo.jpg" loses "gpj." to become "photo". The regex then drops every
        /// non-alphanumeric character, so "my photo.jpg" gives "myphoto_&lt;guid&gt;.jpg", keeping
        /// the extension's original case.
        /// </summary>
        private static string FormatFileName(string fileName)
        {
            var extension = GetExtension(fileName);
            fileName = fileName.TrimEnd(extension.ToCharArray());
            fileName = Regex.Replace(fileName, "[^0-9A-Za-z]", "");
            return $"{fileName}_{Guid.NewGuid()}{extension}";
        }

        /// <summary>
        /// Returns the part from the last dot, dot included, e.g. "archive.tar.gz" gives ".gz"; a
        /// name with no dot gives an empty string.
        /// </summary>
        private static string GetExtension(string fileName)
        {
            var lastIndex = fileName.LastIndexOf('.');
            if (lastIndex < 0)
            {
                return string.Empty;
            }
            return fileName.Substring(lastIndex);
        }

        /// <summary>
        /// A case-sensitive substring search in the comma-separated setting, which must be present
        /// in configuration for the call to succeed.
        /// </summary>
        private static bool IsDateStamperExtension(string extension)
        {
            var extensions = ConfigurationManager.AppSettings["DATESTAMPER_EXTENSIONS"];
            return extensions.IndexOf(extension) != -1;
        }

        /// <summary>
        /// Lowercases first, then tries the image, audio, video and file lists in that order, and
        /// the first list whose text contains the extension wins. An empty extension is found at
        /// index 0 of any list, so it returns Image, and null comes back only for a non-empty
        /// extension that no list contains.
        /// </summary>
        public static AttachmentType? GetAttachmentType(string extension)
        {
            extension = extension.ToLower();
            var imageExtensions = ConfigurationManager.AppSettings["ATTACHMENTS_IMAGE_EXTENSIONS"];
            var videoExtensions = ConfigurationManager.AppSettings["ATTACHMENTS_VIDEO_EXTENSIONS"];
            var audioExtensions = ConfigurationManager.AppSettings["ATTACHMENTS_AUDIO_EXTENSIONS"];
            var fileExtensions = ConfigurationManager.AppSettings["ATTACHMENTS_FILE_EXTENSIONS"];

            if (imageExtensions.IndexOf(extension) != -1)
            {
                return AttachmentType.Image;
            }

            if (audioExtensions.IndexOf(extension) != -1)
            {
                return AttachmentType.Audio;
            }

            if (videoExtensions.IndexOf(extension) != -1)
            {
                return AttachmentType.Video;
            }

            if (fileExtensions.IndexOf(extension) != -1)
            {
                return AttachmentType.File;
            }

            return null;
        }

        /// <summary>
        /// Chooses the limit for the type from the organisation's settings when that value is set,
        /// otherwise from the *_SIZE_DEFAULT setting; Audio, Video and Image have their own limits
        /// and every other type uses the file limit.
        /// </summary>
        public static bool ValidateFileSize(AttachmentType type, int fileSize, OrganisationSettings organisationSettings)
        {
            Double size;
            int byteSize;

            switch (type)
            {
                case AttachmentType.Audio:
                    size = organisationSettings?.AudioSize ?? Convert.ToDouble(ConfigurationManager.AppSettings["AUDIO_SIZE_DEFAULT"]);
                    break;
                case AttachmentType.Video:
                    size = organisationSettings?.VideoSize ?? Convert.ToDouble(ConfigurationManager.AppSettings["VIDEO_SIZE_DEFAULT"]);
                    break;
                case AttachmentType.Image:
                    size = organisationSettings?.ImageSize ?? Convert.ToDouble(ConfigurationManager.AppSettings["IMAGE_SIZE_DEFAULT"]);
                    break;
                default:
                    size = organisationSettings?.FileSize ?? Convert.ToDouble(ConfigurationManager.AppSettings["FILE_SIZE_DEFAULT"]);
                    break;
            }

            // The configured size is scaled by 1024 and compared with a byte count, e.g. a limit
            // of 2048 allows up to 2,097,152 bytes, so a file of 2,000,000 bytes passes.
            byteSize = (int)(size * 1024);

            return fileSize <= byteSize;
        }

        /// <summary>
        /// Unlike GetExtension this returns no dot and is lowercased, e.g. "Report.PDF" gives
        /// "pdf"; a name without a dot comes back whole, lowercased.
        /// </summary>
        public static string GetFileExtension(string fileName)
        {
            var index = 0;
            var parts = fileName.Split('.');
            index = parts.GetUpperBound(0);
            return parts[index].ToLower();
        }

        /// <summary>
        /// Never returns null despite the nullable type: anything outside the image, audio and
        /// video lists falls back to File.
        /// </summary>
        public static AttachmentTypeDBO? GetFileAttachmentType(string extension)
        {
            extension = extension.ToLower();
            var imageExtensions = ConfigurationManager.AppSettings["ATTACHMENTS_IMAGE_EXTENSIONS"];
            var videoExtensions = ConfigurationManager.AppSettings["ATTACHMENTS_VIDEO_EXTENSIONS"];
            var audioExtensions = ConfigurationManager.AppSettings["ATTACHMENTS_AUDIO_EXTENSIONS"];

            if (imageExtensions.IndexOf(extension) != -1)
            {
                return AttachmentTypeDBO.Image;
            }

            if (audioExtensions.IndexOf(extension) != -1)
            {
                return AttachmentTypeDBO.Audio;
            }

            if (videoExtensions.IndexOf(extension) != -1)
            {
                return AttachmentTypeDBO.Video;
            }
            return AttachmentTypeDBO.File;
        }

        /// <summary>
        /// Builds the setting key from the type, e.g. Image gives
        /// "INCIDENTS_ATTACHMENTS_IMAGE_FOLDER"; the result is null when that setting is absent.
        /// </summary>
        public static string GetAttachmentFolderPath(AttachmentTypeDBO attachmentType)
        {
            var attachmentTypeFile = string.Format("INCIDENTS_ATTACHMENTS_{0}_FOLDER", attachmentType.ToString().ToUpper());
            return ConfigurationManager.AppSettings[attachmentTypeFile];
        }

        /// <summary>
        /// For each posted file, saves it under the physical baseTargetFolder and uploads it under
        /// basePath with a timestamped name. It then appends an anonymous { FilePath, FileType }
        /// entry to uploadedFiles. When safeFileName is given it is indexed by file position, so it
        /// needs at least as many entries as there are files.
        /// </summary>
        public static void ProcessUploadedFiles(HttpRequest request, string baseTargetFolder, string basePath, List<object> uploadedFiles, List<string> safeFileName = null)
        {
            for (int i = 0; i < request.Files.Count; i++)
            {
                HttpPostedFile file = request.Files[i];
                string fileName = string.Empty;

                if (safeFileName != null)
                    fileName = GenerateFileNameWithTimestamp(safeFileName[i]);
                else
                    fileName = GenerateFileNameWithTimestamp(file.FileName);

                // SaveFile also applies the date stamp, so the stamp is in place before the upload
                // that follows.
                string localAbsolutePath = SaveFile(file, baseTargetFolder, fileName);

                // Construct relative DB path for S3
                string relativeDbPath = Path.Combine(basePath, fileName);

                // S3 Upload
                AttachmentsHelper.S3Integration.UploadAndDeleteLocal(localAbsolutePath, relativeDbPath);

                // The type comes from the client's original file name, not from safeFileName, and
                // an unlisted extension is recorded as "Unknown".
                var attachmentType = GetAttachmentType(Path.GetExtension(file.FileName).ToLower());
                // Store relative path in DB
                uploadedFiles.Add(new { FilePath = relativeDbPath, FileType = attachmentType?.ToString() ?? "Unknown" });
            }
        }

        /// <summary>
        /// Scans every value of every form field and saves each one that is a data URI. Other
        /// values are skipped, and an invalid base64 payload throws a FormatException from
        /// Convert.FromBase64String that is not caught here. ValidateBase64Files applies the type
        /// and size checks to the same values.
        /// </summary>
        public static void ProcessBase64Files(HttpRequest request, string baseTargetFolder, string basePath, List<object> uploadedFiles)
        {
            foreach (string key in request.Form.AllKeys)
            {
                string[] values = request.Form.GetValues(key);
                if (values != null)
                {
                    foreach (string base64String in values)
                    {
                        if (base64String.StartsWith("data:") && base64String.Contains("base64,"))
                        {
                            // Extract the base64 data
                            int startIndex = base64String.IndexOf("base64,") + 7;
                            // 7 is the length of "base64,", so the decoded text starts right after
                            // that marker.
                            byte[] fileBytes = Convert.FromBase64String(base64String.Substring(startIndex));

                            // Extract the file type
                            string fileType = base64String.Substring(5, base64String.IndexOf(";") - 5).Split('/')[1];
                            // The subtype of the media type names the file, e.g.
                            // "data:image/png;base64,..." yields "png" and a name like
                            // "file_<timestamp>_<guid>.png".
                            string fileName = GenerateFileNameWithTimestamp($"file.{fileType}");
                            string localAbsolutePath = SaveFile(fileBytes, baseTargetFolder, fileName);
                            string relativeDbPath = Path.Combine(basePath, fileName);

                            // S3 Upload
                            AttachmentsHelper.S3Integration.UploadAndDeleteLocal(localAbsolutePath, relativeDbPath);

                            var attachmentType = GetAttachmentType(Path.GetExtension(fileName).ToLower());
                            uploadedFiles.Add(new { FilePath = relativeDbPath, FileType = attachmentType?.ToString() ?? "Unknown" });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The type and size checks of the multipart files, for the base64 files (data URIs) of the form that
        /// ProcessBase64Files writes: the message for the first file that fails them, or null when all pass.
        /// </summary>
        public static string ValidateBase64Files(HttpRequest request, OrganisationSettings organisationSettings)
        {
            // Parses the data URIs the same way as ProcessBase64Files, so calling it first rejects
            // a bad file before anything is written; a field with no values is treated as empty.
            foreach (string key in request.Form.AllKeys)
            {
                foreach (string base64String in request.Form.GetValues(key) ?? new string[0])
                {
                    if (base64String.StartsWith("data:") && base64String.Contains("base64,"))
                    {
                        // e.g. "data:video/mp4;base64,..." gives "mp4", which is looked up as
                        // ".mp4" to match the dotted form GetAttachmentType receives elsewhere.
                        string fileType = base64String.Substring(5, base64String.IndexOf(";") - 5).Split('/')[1];
                        var attachmentType = GetAttachmentType("." + fileType);
                        if (!attachmentType.HasValue)
                        {
                            return "Upload request contains invalid attachment.";
                        }

                        // The payload is fully decoded to count its bytes, which is the unit
                        // ValidateFileSize compares against.
                        int fileSize = Convert.FromBase64String(base64String.Substring(base64String.IndexOf("base64,") + 7)).Length;
                        if (!ValidateFileSize(attachmentType.Value, fileSize, organisationSettings))
                        {
                            return "File size exceeds the allowed limit";
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces "#" with "_" and puts the timestamp and a GUID between the name and its
        /// extension, e.g. "site plan.pdf" becomes "site plan_&lt;stamp&gt;_&lt;guid&gt;.pdf".
        /// Spaces are kept here, unlike in FormatFileName, and any directory part of the original
        /// name is dropped.
        /// </summary>
        private static string GenerateFileNameWithTimestamp(string originalFileName)
        {
            if (originalFileName != null)
                originalFileName = originalFileName.Replace("#", "_");
            // PTW_FILE_DATE_FORMAT is passed to DateTime.ToString, so it controls how the
            // timestamp part of the name looks.
            var timestampFormat = ConfigurationManager.AppSettings["PTW_FILE_DATE_FORMAT"];
            string timestamp = DateTime.Now.ToString(timestampFormat) + "_" + Guid.NewGuid().ToString();
            return $"{Path.GetFileNameWithoutExtension(originalFileName)}_{timestamp}{Path.GetExtension(originalFileName)}";
        }

        /// <summary>
        /// Writes either a posted file or a byte array to the physical targetFolder, applies the
        /// date stamp when the lowercased extension is configured for it, and returns the full
        /// local path for the upload.
        /// </summary>
        private static string SaveFile(object fileData, string targetFolder, string fileName)
        {
            string fullPath = Path.Combine(targetFolder, fileName);

            if (fileData is HttpPostedFile)
            {
                ((HttpPostedFile)fileData).SaveAs(fullPath);
            }
            else if (fileData is byte[])
            {
                byte[] data = (byte[])fileData;
                File.WriteAllBytes(fullPath, data);
            }

            // Apply date stamp if required
            if (IsDateStamperExtension(Path.GetExtension(fullPath).ToLower()))
            {
                DateStamperHelper.AddTimestampToImage(fullPath);
            }
            return fullPath;
        }

        /// <summary>
        /// Explicitly triggers S3 upload for a locally saved file (Public Utility)
        /// </summary>
        public static void UploadFileToS3(string localFilePath, string relativeDbPath)
        {
            // Same upload and optional local delete, for callers that already saved the file
            // themselves; errors are logged, not thrown.
            AttachmentsHelper.S3Integration.UploadAndDeleteLocal(localFilePath, relativeDbPath);
        }

        public static System.Threading.Tasks.Task UploadFileToS3Async(string localFilePath, string relativeDbPath)
        {
            // The async form of the same upload; the returned task completes normally even when
            // the upload failed, since errors are logged inside.
            return AttachmentsHelper.S3Integration.UploadAndDeleteLocalAsync(localFilePath, relativeDbPath);
        }

        /// <summary>
        /// Utility to delete an attachment from S3 and Local (Public Utility)
        /// </summary>
        public static void DeleteAttachment(string localFilePath)
        {
            // The argument is a local path, and DeleteMedia derives the S3 key from it.
            AttachmentsHelper.S3Integration.DeleteMedia(localFilePath);
        }

        /// <summary>
        /// Shared by the nested S3Integration class, which reaches this private field of its outer
        /// class.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Its settings are read once, when the class is first used, so a configuration change only
        /// takes effect after the application restarts. A missing region setting falls back to
        /// "ap-south-2", and a missing DELETE_LOCAL_FILE converts to false, so local files are
        /// kept.
        /// </summary>
        public static class S3Integration
        {
            // S3 Configuration Variables
            private static readonly string _accessKey = AppConfig.Get("S3_AWS_ACCESS_KEY");
            private static readonly string _secretKey = AppConfig.Get("S3_AWS_SECRET_KEY");
            private static readonly string _regionString = AppConfig.Get("S3_AWS_REGION") ?? "ap-south-2";
            private static readonly string _bucketName = AppConfig.Get("S3_BUCKET_NAME");
            private static readonly bool _isDeleteLocalFile = Convert.ToBoolean(AppConfig.Get("DELETE_LOCAL_FILE"));

            public static void UploadAndDeleteLocal(string localFilePath, string relativeDbPath)
            {
                try
                {
                    // Use AWS SDK to upload
                    // Ensure consistent key format (relative path forward slashes)
                    var s3Key = relativeDbPath.Replace("\\", "/");
                    // A new client is built on each call from the S3_AWS_* settings and disposed
                    // at the end of the using block.
                    var credentials = new Amazon.Runtime.BasicAWSCredentials(_accessKey, _secretKey);
                    var region = Amazon.RegionEndpoint.GetBySystemName(_regionString);

                    using (var client = new Amazon.S3.AmazonS3Client(credentials, region))
                    using (var fileTransferUtility = new Amazon.S3.Transfer.TransferUtility(client))
                    {
                        // The key is the relative path with forward slashes, e.g.
                        // "attachments\12\a.png" becomes "attachments/12/a.png", the same form
                        // FileExistsInS3 looks up.
                        fileTransferUtility.Upload(localFilePath, _bucketName, s3Key);
                    }


                    // Reached only after Upload returns; if the upload throws, control jumps to
                    // the outer catch and the local copy stays on disk.
                    if (_isDeleteLocalFile)
                    {
                        if (File.Exists(localFilePath))
                        {
                            // Best-effort delete of local file. Log errors for audit/diagnostics.
                            try
                            {
                                File.Delete(localFilePath);
                            }
                            catch (Exception delEx)
                            {
                                // Log but do not rethrow - deletion of local temp file failure shouldn't block
                                // the overall success of media handling.
                                _logger.Error(delEx, "Local File Delete Failed");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Log error but don't crash the request
                    _logger.Error(ex, "S3 Upload Failed");
                }
            }


            /// <summary>
            /// ConfigureAwait(false) lets the rest of the method run without the request context,
            /// which is fine because nothing after the await touches HttpContext.
            /// </summary>
            public static async Task UploadAndDeleteLocalAsync(string localFilePath, string relativeDbPath)
            {
                try
                {
                    // Use AWS SDK to upload (Async)
                    var s3Key = relativeDbPath.Replace("\\", "/");
                    var credentials = new Amazon.Runtime.BasicAWSCredentials(_accessKey, _secretKey);
                    var region = Amazon.RegionEndpoint.GetBySystemName(_regionString);

                    using (var client = new Amazon.S3.AmazonS3Client(credentials, region))
                    using (var fileTransferUtility = new Amazon.S3.Transfer.TransferUtility(client))
                    {
                        // Use async upload
                        await fileTransferUtility.UploadAsync(localFilePath, _bucketName, s3Key).ConfigureAwait(false);
                    }

                    // Delete local file after successful upload
                    if (_isDeleteLocalFile)
                    {
                        if (File.Exists(localFilePath))
                        {
                            try
                            {
                                File.Delete(localFilePath);
                            }
                            catch (Exception delEx)
                            {
                                _logger.Error(delEx, "Local File Delete Failed");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "S3 Upload Failed");
                }
            }

            /// <summary>
            /// Removes a file by its local path: first the local copy (only when DELETE_LOCAL_FILE
            /// is on), then the S3 object. The second step runs whether or not the first succeeded.
            /// </summary>
            public static void DeleteMedia(string localFilePath)
            {
                if (string.IsNullOrWhiteSpace(localFilePath))
                    return;

                // 1. Delete Local File (if it exists)
                if (_isDeleteLocalFile && File.Exists(localFilePath))
                {
                    try
                    {
                        File.Delete(localFilePath);
                    }
                    catch (Exception delEx)
                    {
                        // Log but do not rethrow - deletion of local temp file failure shouldn't block
                        // the overall success of media handling.
                        _logger.Error(delEx, "Local File Delete Failed");
                    }
                }

                // 2. Calculate S3 Key
                // Heuristic: Extract relative path after "attachments\"
                string relativeS3Key = string.Empty;
                // The key starts at the first "attachments\" in the path, e.g.
                // "C:\site\attachments\12\a.png" gives "attachments/12/a.png"; the match needs a
                // backslash, so a path written with forward slashes is logged and nothing is
                // deleted from S3.
                int index = localFilePath.IndexOf("attachments\\", StringComparison.OrdinalIgnoreCase);

                if (index >= 0)
                {
                    relativeS3Key = localFilePath.Substring(index).Replace("\\", "/");
                }
                else
                {
                    _logger.Error($"Could not extract S3 Key from path: {localFilePath}");
                    return;
                }

                // 3. Delete from S3
                try
                {
                    using (var client = new AmazonS3Client())
                    {
                        var request = new DeleteObjectRequest
                        {
                            BucketName = _bucketName,
                            Key = relativeS3Key
                        };

                        client.DeleteObject(request);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "S3 Delete Failed");
                }
            }

            /// <summary>
            /// Asks S3 for the object's metadata rather than downloading it. It returns false both
            /// for a 404 and for any other failure, which is logged, so false can also mean that
            /// the check could not be made.
            /// </summary>
            public static bool FileExistsInS3(string relativeDbPath)
            {
                try
                {
                    var s3Key = relativeDbPath.Replace("\\", "/");

                    var credentials = new Amazon.Runtime.BasicAWSCredentials(_accessKey, _secretKey);
                    var region = Amazon.RegionEndpoint.GetBySystemName(_regionString);

                    using (var client = new Amazon.S3.AmazonS3Client(credentials, region))
                    {
                        var request = new GetObjectMetadataRequest
                        {
                            BucketName = _bucketName,
                            Key = s3Key
                        };

                        // This call throws an exception if the object doesn't exist (404)
                        client.GetObjectMetadata(request);
                        return true;
                    }
                }
                catch (Amazon.S3.AmazonS3Exception ex)
                {
                    if (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return false;

                    _logger.Error(ex, "Error checking S3 object.");
                    return false;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error checking S3 object.");
                    return false;
                }
            }
        }
    }
}
