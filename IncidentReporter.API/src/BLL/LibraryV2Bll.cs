/*
 * Creates, updates, reads, lists and soft-deletes version-two library folders, uploads documents
 * into a folder and stores settings for each document. Folder and document settings are kept as
 * JSON text in a checks record, keyed by an entity id and an entity type of Folder or File, apart
 * from the folder row itself. Each instance holds one MySqlConnection that all its methods share;
 * the methods that open it close it in a finally block, so calls on one instance must not overlap.
 * Writes that touch more than one record run in a transaction on that connection and roll back
 * when an exception is caught. Each public method reports its outcome in a BaseResponse instead of
 * throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business layer for Library V2.
    /// </summary>
    public class LibraryV2Bll : BaseBLL
    {
        /// <summary>
        /// Data access for folders, documents and checks; the write calls that must succeed or fail
        /// together take the transaction begun on _conn.
        /// </summary>
        private readonly LibraryV2Repo _repo;
        /// <summary>
        /// Caller identity; its CurentUserId is stamped into every CreatedBy and ModifiedBy field
        /// this class writes.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// One connection reused by all methods of this instance and opened and closed within each
        /// call, which is why one instance cannot serve two calls at once.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly string _connectionString;

        /// <summary>
        /// Builds the repository and the shared connection from one connection string; the
        /// connection is not opened here.
        /// </summary>
        public LibraryV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new LibraryV2Repo(connectionString);
            _currentUserDetails = currentUserDetails;
        }

        // ──────────────────────────────────────────────────────────────────────
        #region CreateLibrary

        /// <summary>
        /// Creates a new Library record + its FolderConfiguration into libraryv2_checks.
        /// </summary>
        public async Task<BaseResponse> CreateLibraryAsync(CreateLibraryDto dto, int orgId)
        {
            // Starts as Fail, so an early return that sets no status still reports failure.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            // Captured before the awaits below, one of which uses ConfigureAwait(false) and may
            // resume without HttpContext.Current; outside a web request it is null.
            var refererUrl = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Duplicate check — library names must be unique per organisation
                var nameExists = await _repo.LibraryNameExistsAsync(orgId, dto.Name.Trim());
                // The trimmed name is both checked and stored, so "  Reports " and "Reports" are
                // treated as the same name.
                if (nameExists)
                {
                    response.Message = "A library folder with the same name already exists for this organisation.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // 1. Insert Library
                var libraryDbo = new LibraryDbo
                {
                    Name = dto.Name.Trim(),
                    OrganisationId = orgId,
                    SiteId = dto.SiteId,
                    CategoryId = dto.CategoryId,
                    ParentLibraryId = dto.ParentLibraryId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = (int)RecordStatus.Active
                };

                // The insert must come first because its new id becomes the checks record's
                // EntityId and part of the QR link; it runs in the transaction, so an exception in
                // a later step rolls it back.
                int newLibraryId = await _repo.CreateLibraryAsync(libraryDbo, transaction);

                // 3. Serialise FolderConfiguration if provided
                JToken folderChecksToken = dto.FolderConfiguration != null
                    ? JToken.FromObject(dto.FolderConfiguration)
                    : null;

                // The organisation's subdomain goes to the QR code step together with the
                // referrer.
                string subdomain = await new OrganisationRepo(_conn)
                    .GetSubDomainByOrgIdAsync(orgId)
                    .ConfigureAwait(false);

                // 4. Generate folder QR code and update the plain JToken in-place
                new Utils().UpdateQrCodePath(
                    folderChecksToken,
                    "Library",
                    newLibraryId,
                    $"/#/library-v2/edit-library-v2/{newLibraryId}",
                    subdomain,
                    refererUrl
                );

                // 5. Validate the final config (now containing qrCodeLink) before persisting
                var checksJson = folderChecksToken?.ToString(Formatting.None) ?? "{}";
                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(checksJson,true);
                // A failed validation returns the validator's own response instead of this
                // method's, and Commit is never reached.
                if (validationResult.Status != ResponseStatus.Success)
                {
                    return validationResult;
                }

                // 6. Persist into libraryv2_checks
                var checksDbo = new LibraryV2ChecksDBO
                {
                    OrganisationId      = orgId,
                    EntityId            = newLibraryId,
                    EntityType          = LibraryV2EntityType.Folder.ToString(),
                    Checks              = checksJson,
                    CreatedOn           = DateTime.UtcNow,
                    ModifiedOn          = DateTime.UtcNow,
                    CreatedBy           = _currentUserDetails.CurentUserId,
                    ModifiedBy          = _currentUserDetails.CurentUserId,
                    Status              = (int)RecordStatus.Active
                };

                await _repo.CreateLibraryV2ChecksAsync(checksDbo, transaction);

                // Commit runs only after both inserts, so an exception in either leaves neither in
                // place.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Data = new { Id = newLibraryId };
            }
            catch (Exception ex)
            {
                // Null-conditional because the exception may come from Open or BeginTransaction,
                // before any transaction exists.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex);
            }
            finally
            {
                // Runs for the early returns inside try as well, so the shared connection is
                // closed on every path.
                _conn.Close();
            }

            return response;
        }
        #endregion


        /// <summary>
        /// Updates a folder's name, parent and configuration after deleting any attachments the
        /// request lists. The configuration is serialised and validated before the connection is
        /// opened, so a bad payload returns without reaching the database. Attachment deletions run
        /// before the transaction begins, so a later rollback does not restore deleted files or
        /// their soft-deleted rows. Site and category are not part of this update, and no QR code
        /// step runs here.
        /// </summary>
        public async Task<BaseResponse> UpdateLibraryAsync(UpdateLibraryDto dto, int orgId, int libraryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // 1. Prepare and validate the NEW folderChecks string first
                JToken folderChecksToken = dto.FolderConfiguration != null
                    ? JToken.FromObject(dto.FolderConfiguration)
                    : null;

                // An omitted configuration is serialised as "{}", the same default
                // CreateLibraryAsync uses.
                string folderChecksJson = folderChecksToken?.ToString(Formatting.None) ?? "{}";
                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(folderChecksJson, true);

                if (validationResult.Status != ResponseStatus.Success)
                {
                    return validationResult;
                }

                // 2. Open DB Connection only after all setup/validation is complete
                _conn.Open();

                // 3. Fetch existing library
                var existing = await _repo.GetLibraryByIdAsync(orgId, libraryId);
                // Checked before any deletion, so an unknown library id deletes nothing.
                if (existing == null)
                {
                    response.Message = "Library not found.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // 4. Process Attachments (Delete action)
                var attachmentResponse = await this.ProcessAttachmentsAsync(dto, libraryId);
                if (attachmentResponse.Status == ResponseStatus.Fail)
                {
                    return attachmentResponse;
                }

                // 5. Start Transaction and Update Database
                transaction = _conn.BeginTransaction();

                // One object feeds both updates below, so the folder row and its checks receive
                // the same name, configuration, ModifiedOn and ModifiedBy.
                var updateDbo = new UpdateLibraryDbo
                {
                    Id = libraryId,
                    OrganisationId = orgId,
                    Name = dto.Name.Trim(),
                    ParentLibraryId = dto.ParentLibraryId,
                    FolderConfigurationJson = folderChecksJson,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId
                };

                await _repo.UpdateLibraryAsync(updateDbo, transaction);

                // Both updates share the transaction; if the second throws, the first is rolled
                // back as well.
                await _repo.UpdateLibraryV2ChecksAsync(updateDbo, transaction);

                transaction.Commit();
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex);
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        // ──────────────────────────────────────────────────────────────────────
        #region GetLibraryById

        /// <summary>
        /// Gets a single Library with its FolderConfiguration from libraryv2_checks.
        /// </summary>
        public async Task<BaseResponse> GetLibraryByIdAsync(int orgId, int libraryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                _conn.Open();

                // Fetch Library
                var library = await _repo.GetLibraryByIdAsync(orgId, libraryId);
                if (library == null)
                {
                    response.Message = "Library not found.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Fetch FolderConfiguration from libraryv2_checks
                var checksJson = await _repo.GetChecksByEntityIdAsync(libraryId, LibraryV2EntityType.Folder, orgId);
                // A missing or blank stored value yields an empty object, so FolderConfiguration
                // is never null in the response; stored text that is not a JSON object makes Parse
                // throw, and the call reports Error.
                var folderConfiguration = !string.IsNullOrWhiteSpace(checksJson)
                    ? JObject.Parse(checksJson)
                    : new JObject();

                // Fetch child libraries
                var children = await _repo.GetChildLibrariesAsync(orgId, libraryId);

                var result = MapToDetailResponse(library, folderConfiguration, children);

                // Fetch attachments
                result.Attachments = _repo.GetLibraryAttachments(libraryId);

                response.Status = ResponseStatus.Success;
                response.Data = new { library = result };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex);
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }
        #endregion

        // ──────────────────────────────────────────────────────────────────────
        #region GetAllLibraries

        /// <summary>
        /// Gets all Libraries for an organisation with pagination / search / sort / filter.
        /// </summary>
        public async Task<BaseResponse> GetAllLibrariesAsync(int orgId, GetAllLibrariesRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null request becomes a default DTO, so paging and filters take that type's
                // defaults and the echoes below never dereference null.
                if (request == null)
                {
                    request = new GetAllLibrariesRequestDto();
                }
                var mimeto_module_id = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Library V2");
                var result = await _repo.GetAllLibrariesAsync(orgId, request);

                // Each row goes through MapToResponse, so list items carry IsParentFolder but not
                // ParentLibraryId.
                var items = result.Libraries.Select(l => MapToResponse(l)).ToList();

                response.Status = ResponseStatus.Success;
                // CurrentPage and PageSize echo the request as sent; only TotalRecords comes from
                // the repository's count.
                response.Data = new
                {
                    TotalRecords = result.TotalCount,
                    CurrentPage = request.PageNumber,
                    PageSize = request.PageLimit,
                    Libraries = items
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex);
            }

            return response;
        }
        #endregion

        // ──────────────────────────────────────────────────────────────────────
        #region DeleteLibrary

        /// <summary>
        /// Soft-deletes a Library by setting status = 0.
        /// </summary>
        public async Task<BaseResponse> DeleteLibraryAsync(int orgId, int libraryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                _conn.Open();

                var existing = await _repo.GetLibraryByIdAsync(orgId, libraryId);
                // A missing library leaves the status at Fail rather than Error, unlike the other
                // not-found cases in this class.
                if (existing == null)
                {
                    response.Message = "Library not found.";
                    return response;
                }

                transaction = _conn.BeginTransaction();

                // Runs inside a transaction although it is a single call, so an exception rolls it
                // back before the catch reports Error.
                await _repo.SoftDeleteLibraryAsync(libraryId, orgId, _currentUserDetails.CurentUserId, transaction);

                transaction.Commit();
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex);
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }
        #endregion

        // ──────────────────────────────────────────────────────────────────────
        #region Mapping Helpers

        private static LibraryResponseDto MapToResponse(LibraryDbo dbo) => new LibraryResponseDto
        {
            Id = dbo.Id,
            Name = dbo.Name,
            OrganisationId = dbo.OrganisationId,
            SiteId = dbo.SiteId,
            SiteName = dbo.SiteName,
            CategoryId = dbo.CategoryId,
            CategoryName = dbo.CategoryName,
            CreatedOn = dbo.CreatedOn,
            ModifiedOn = dbo.ModifiedOn,
            CreatedBy = dbo.CreatedBy,
            ModifiedBy = dbo.ModifiedBy,
            Status = dbo.Status,
            IsParentFolder = !dbo.ParentLibraryId.HasValue
        };

        /// <summary>
        /// Copies the folder fields plus ParentLibraryId and the configuration token.
        /// IsParentFolder is true only when ParentLibraryId is null: a top-level folder gives true,
        /// a folder under id 7 gives false. A null children list gives null ChildLibraries rather
        /// than an empty list, and each child is mapped with MapToResponse.
        /// </summary>
        private static LibraryDetailResponseDto MapToDetailResponse(LibraryDbo dbo, JToken folderConfiguration, List<LibraryDbo> children) => new LibraryDetailResponseDto
        {
            Id = dbo.Id,
            Name = dbo.Name,
            OrganisationId = dbo.OrganisationId,
            SiteId = dbo.SiteId,
            SiteName = dbo.SiteName,
            CategoryId = dbo.CategoryId,
            CategoryName = dbo.CategoryName,
            CreatedOn = dbo.CreatedOn,
            ModifiedOn = dbo.ModifiedOn,
            CreatedBy = dbo.CreatedBy,
            ModifiedBy = dbo.ModifiedBy,
            Status = dbo.Status,
            ParentLibraryId = dbo.ParentLibraryId,
            IsParentFolder = !dbo.ParentLibraryId.HasValue,
            FolderConfiguration = folderConfiguration,
            ChildLibraries = children?.Select(c => MapToResponse(c)).ToList()
        };

        #endregion

        // ──────────────────────────────────────────────────────────────────────
        #region Add-Libraryv2-documents


        public async Task<BaseResponse> AddLibraryDocumentsAsync(int orgId, int libraryId, bool addDocumentWithoutAttachment)
        {
            // Adds documents to a folder either as one placeholder row with no file or as one row
            // per file uploaded in the current request.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            List<string> filePaths = new List<string>();
            try
            {
                var existing = await _repo.GetLibraryByIdAsync(orgId, libraryId);
                if (existing == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Library not found.";
                    return response;
                }

                // The placeholder branch ignores the request's files and returns id, path and
                // FileName for the one inserted row.
                if (addDocumentWithoutAttachment)
                {
                    // Passing null is valid only with the true flag; CreateLibraryDocumentDbObject
                    // then stores "NA" as both path and type name.
                    var placeholderDocument = CreateLibraryDocumentDbObject(libraryId, null, true);
                    List<LibraryV2AttachmentDBO> insertedDocuments = _repo.InsertLibraryV2Documents(new List<LibraryV2AttachmentDBO> { placeholderDocument });
                    var documentSummaries = insertedDocuments.Select(x => new { id = x.Id, path = x.Path, FileName = x.FileName }).ToList();

                    response.Status = ResponseStatus.Success;
                    response.Data = new { documents = documentSummaries };
                    return response;
                }

                // Files come straight from the current HTTP request, so this branch works only
                // inside one.
                var files = HttpContext.Current.Request.Files;
                // An empty upload returns with status Fail and a message.
                if (files == null || files.Count == 0)
                {
                    response.Message = "No files uploaded";
                    return response;
                }

                var organisationSettings = await new OrganisationRepo(_conn).GetOrganisationSettings(orgId);

                // Gathers what ValidateAndCreateAttachment needs for every file: organisation
                // settings for the size limits, the org id and the base folder from app settings.
                AttachmentContext context = new AttachmentContext
                {
                    Files = files,
                    OrganisationSettings = organisationSettings,
                    OrgId = orgId,
                    BaseFolder = ConfigurationManager.AppSettings["LIBRARY_ATTACHMENTS_FOLDER"]
                };

                List<LibraryV2AttachmentDBO> dboList = new List<LibraryV2AttachmentDBO>();

                // Files are handled in order and each is saved to disk as soon as it passes
                // validation; the first invalid file returns at once, so earlier files stay on
                // disk while no rows are inserted for any of them.
                for (int index = 0; index < files.Count; index++)
                {
                    var attachment = ValidateAndCreateAttachment(files[index], context);

                    if (attachment == null)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }

                    dboList.Add(CreateLibraryDocumentDbObject(libraryId, attachment, false));
                    filePaths.Add(attachment.RelativePath);
                }

                List<LibraryV2AttachmentDBO> result = new List<LibraryV2AttachmentDBO>();
                // One insert covers all files, so rows are written only after every file has been
                // saved.
                if (dboList.Count > 0)
                {
                    result = _repo.InsertLibraryV2Documents(dboList);
                }
                // Returns ids and paths of the inserted rows, without the FileName that the
                // placeholder branch includes.
                var finalResult = result.Select(x => new { id = x.Id, path = x.Path }).ToList();
                response.Status = ResponseStatus.Success;
                response.Data = new { documents = finalResult };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Creates a LibraryDocumentDBO object
        /// </summary>
        /// <param name="libraryId"></param>
        /// <param name="attachment"></param>
        /// <param name="addDocumentWithoutAttachment"></param>
        /// <returns></returns>
        private LibraryV2AttachmentDBO CreateLibraryDocumentDbObject(int libraryId, Attachment attachment, Boolean addDocumentWithoutAttachment)
        {
            // "NA" marks a placeholder document and fills both path and type name when no
            // attachment is given; otherwise attachment must be non-null and supplies both.
            string relativePath = "NA";
            string attachmentTypeName = "NA";
            if (!addDocumentWithoutAttachment)
            {
                relativePath = attachment.RelativePath;
                attachmentTypeName = attachment.AttachmentType.ToString();
            }
            return this.CreateLibraryDocumentDbObject(libraryId, attachmentTypeName, relativePath);
        }

        /// <summary>
        /// Builds an active document row for the folder with the current user and the current UTC
        /// time in both the created and modified fields; the other overload decides the type name
        /// and path.
        /// </summary>
        private LibraryV2AttachmentDBO CreateLibraryDocumentDbObject(int libraryId, string attachmentTypeName, string path)
        {
            return new LibraryV2AttachmentDBO()
            {
                AttachmentTypeName  = attachmentTypeName,
                Path                = path,
                LibraryId           = libraryId,
                CreatedOn           = DateTime.UtcNow,
                CreatedBy           = _currentUserDetails.CurentUserId,
                ModifiedOn          = DateTime.UtcNow,
                ModifiedBy          = _currentUserDetails.CurentUserId,
                Status              = (int)RecordStatus.Active
            };
        }

        /// <summary>
        /// To convert posted file to attachment, validate and save attachment to server.
        /// </summary>
        /// <param name="postedFile"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        private static Attachment ValidateAndCreateAttachment(HttpPostedFile postedFile, AttachmentContext context)
        {
            // Returns null for any of three failures, which the caller treats alike: no
            // recognisable attachment type, a size beyond the organisation's limit for that type,
            // or a save that gives back no path.
            Attachment attachment = AttachmentsHelper.ConvertToAttachment(postedFile);

            if (attachment == null || !attachment.AttachmentType.HasValue)
            {
                return null;
            }

            if (!AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, context.OrganisationSettings))
            {
                return null;
            }

            // Saving comes last, so a rejected file is never written; the returned path is kept as
            // RelativePath and later stored as the document's Path.
            string filepath = AttachmentsHelper.SaveAttachment(attachment, context.BaseFolder, context.OrgId);

            if (string.IsNullOrWhiteSpace(filepath))
            {
                return null;
            }

            attachment.RelativePath = filepath;

            return attachment;
        }

        #endregion

        #region UpdateLibrary Attachment

        /// <summary>
        /// Processes attachment deletions by removing files from disk and marking records as deleted.
        /// </summary>
        /// <param name="updateLibraryRequest">The update request DTO.</param>
        /// <param name="libraryId">The library identifier.</param>
        /// <returns>BaseResponse indicating success or failure.</returns>
        private async Task<BaseResponse> ProcessAttachmentsAsync(UpdateLibraryDto updateLibraryRequest, int libraryId)
        {
            // Starts as Success, so a request with no ids to delete succeeds without reaching the
            // repository.
            var response = new BaseResponse(ResponseStatus.Success);

            try
            {
                if (updateLibraryRequest.DeleteAttachmentsIds != null && updateLibraryRequest.DeleteAttachmentsIds.Any())
                {
                    // Loaded once so each requested id can be checked against this folder's own
                    // attachments.
                    var libraryAttachments = _repo.GetLibraryAttachments(libraryId);

                    foreach (var attachmentId in updateLibraryRequest.DeleteAttachmentsIds)
                    {
                        // Ids not attached to this folder are skipped silently; with requested ids
                        // 3 and 9 and folder attachments 3 and 5, only 3 is deleted.
                        if (libraryAttachments == null || !libraryAttachments.Any(a => a.Id == attachmentId))
                        {
                            continue;
                        }

                        var existing = await _repo.GetLibraryDocumentById(attachmentId);

                        if (existing != null)
                        {
                            // Delete physical file if path exists
                            if (!string.IsNullOrWhiteSpace(existing.Path))
                            {
                                // Resolves the stored relative path under the application root
                                // before checking the disk; a row whose file is already gone is
                                // still soft-deleted.
                                string filepath = HttpContext.Current.Server.MapPath(Path.Combine("~", existing.Path));

                                if (File.Exists(filepath))
                                {
                                    AttachmentsHelper.DeleteAttachment(filepath);
                                }
                            }

                            // Soft delete the record in DB
                            _repo.SoftDeleteLibraryV2Document(attachmentId, libraryId, _currentUserDetails.CurentUserId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as Error with a generic message; files and rows
                // deleted before the exception stay deleted.
                LogError(ex);
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        #endregion

        /// <summary>
        /// Stores checks for one document of a folder as a File checks record keyed by the
        /// attachment id. The request is checked in order: body present, attachment id positive,
        /// checks present, folder found, attachment belongs to the folder; the first failure
        /// returns Error with its own message. The checks object is serialised to JSON and handed
        /// to the repository's upsert inside a transaction, so one call serves both a first save
        /// and a later change.
        /// </summary>
        public async Task<BaseResponse> UpsertLibraryAttachmentChecksAsync(int orgId, int libraryFolderId, LibraryV2AttachmentChecksDTO libraryV2AttachmentChecks)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
          
            MySqlTransaction transaction = null;
            try
            {
                _conn.Open();
                transaction = _conn.BeginTransaction();

                if (libraryV2AttachmentChecks == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Request Body is Required";
                    return response;
                }

                if (libraryV2AttachmentChecks.AttachmentId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid Attachment Id.";
                    return response;
                }
                if (libraryV2AttachmentChecks.Checks == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Checks are Required.";
                    return response;
                }

                var existing = await _repo.GetLibraryByIdAsync(orgId, libraryFolderId);
                if (existing == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Library Folder Not found.";
                    return response;
                }

                // The attachment must belong to libraryFolderId, so an attachment id from another
                // folder is rejected even if it exists.
                var attachmentExists = _repo.GetLibraryAttachments(libraryFolderId)
                                     .Any(a => a.Id == libraryV2AttachmentChecks.AttachmentId);

                if (!attachmentExists)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = $"Attachment not found for Id: {libraryV2AttachmentChecks.AttachmentId}.";
                    return response;
                }


                var checksJson = libraryV2AttachmentChecks.Checks != null ? JsonConvert.SerializeObject(libraryV2AttachmentChecks.Checks) : "{}";

                // EntityType File with the attachment id keeps this row apart from the folder's
                // own Folder row, which is keyed by library id.
                var checksDbo = new LibraryV2ChecksDBO
                {
                    EntityId = libraryV2AttachmentChecks.AttachmentId,
                    EntityType = LibraryV2EntityType.File.ToString(),
                    OrganisationId = orgId,
                    Checks = checksJson,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = (int)RecordStatus.Active
                };

                await _repo.UpsertLibraryV2ChecksAsync(checksDbo, transaction);


                transaction.Commit();

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex);
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }


    }
}
