/*
 * Serves the document library of an organisation: categories, documents with their stored files
 * and category links, a comment history on both, and an Excel export. Each public method builds a
 * BaseResponse that starts as Fail and becomes Success only at its end, or Error with the
 * exception passed to LogError. The organisation id comes from each caller, and the acting user
 * comes from the RequestParams given at construction. Document create and update read a JSON
 * "Request" form field and the files of the current HTTP request, validate them, save the files to
 * disk and then write the rows in one transaction on the shared connection. Category and document
 * changes go through LogAuditAsync, which records an audit entry and copies its readable text into
 * the same history that GetLibraryHistory lists and AddLibraryCommentAsync adds to.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic of the document library: categories, documents with their files and
    /// categories, the comment history of both (with files on a comment) and the document export,
    /// over LibraryRepo.
    /// </summary>
    public class LibraryBLL : BaseBLL
    {
        /// <summary>
        /// _repo is built on _conn, so a transaction begun on _conn here can be handed to the
        /// repository calls that take one.
        /// </summary>
        private readonly LibraryRepo _repo;
        private readonly RequestParams _currentUserDetails;
        private readonly MySqlConnection _conn;
        /// <summary>
        /// The connection string is kept beside _conn because UsersRepo in LogAuditAsync is built
        /// from the string rather than from a connection.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// No connection is opened here; this class opens _conn only around the two document
        /// transactions and closes it in their finally blocks.
        /// </summary>
        public LibraryBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new LibraryRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        #region Categories

        public async Task<BaseResponse> CreateLibraryCategory(LibraryCategoryDTO libraryCategory, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null body and a blank name both answer 400 before any lookup, so Name is never
                // null when it is trimmed below.
                if (libraryCategory == null || string.IsNullOrWhiteSpace(libraryCategory.Name))
                {
                    response.Message = "Library category name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The duplicate check uses the trimmed name, the same form that is stored, so
                // "Manuals " and "Manuals" are seen as the same name.
                if (_repo.GetLibraryCategoryByName(orgId, libraryCategory.Name.Trim()) != null)
                {
                    response.Message = ErrorConstants.DuplicateLibraryCategoryName;
                    response.HttpStatusCode = 400;
                    return response;
                }

                // A blank ShortCode is generated from the name, so "safety manuals" becomes "SMM".
                // ConfigChecks is stored as JSON text, or null when the request sends none.
                var category = new LibraryCategoryDBO
                {
                    Name = libraryCategory.Name.Trim(),
                    Description = libraryCategory.Description,
                    AllowMultipleUpload = libraryCategory.AllowMultipleUpload,
                    ShortCode = string.IsNullOrWhiteSpace(libraryCategory.ShortCode) ? GenerateShortCode(libraryCategory.Name) : libraryCategory.ShortCode.Trim(),
                    ConfigChecks = libraryCategory.ConfigChecks != null ? JsonConvert.SerializeObject(libraryCategory.ConfigChecks) : null,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    Status = (int)RecordStatus.Active
                };
                // The repository returns the new id; zero or less is taken as a failed insert,
                // which answers Fail with no audit entry.
                int id = await _repo.CreateLibraryCategoryAsync(category, orgId);
                if (id <= 0)
                {
                    response.Message = ErrorConstants.LibraryCategoryCreationFailed;
                    return response;
                }
                category.Id = id;

                // Creation is audited with no old value. The audit runs after the insert, so an
                // exception from it reaches the catch and answers Error while the category row is
                // already written.
                await LogAuditAsync(id, AuditLogEntityType.LibraryCategory, LibraryCommentEntityType.LibraryCategory, AuditLogChangeType.Created, null, CategoryAuditValue(category));

                response.Status = ResponseStatus.Success;
                response.Message = "Library category created successfully.";
                response.Data = new { Id = id, category.Name, category.ShortCode };
            }
            catch (Exception ex)
            {
                // Any exception, whether from a lookup, the insert or the audit, gives
                // ResponseStatus.Error with a fixed message; the details go only to LogError.
                response.Status = ResponseStatus.Error;
                response.Message = ErrorConstants.LibraryCategoryCreationError;
                LogError(ex, null, nameof(CreateLibraryCategory));
            }
            return response;
        }

        public async Task<BaseResponse> GetAllLibraryCategoriesAsync(LibraryCategoryFilterParams filterParams, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is replaced by defaults, so the repository always receives an
                // object.
                filterParams = filterParams ?? new LibraryCategoryFilterParams();
                var result = await _repo.GetAllLibraryCategoriesAsync(filterParams, orgId);
                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllLibraryCategoriesAsync));
            }
            return response;
        }

        public async Task<BaseResponse> UpdateLibraryCategoryAsync(LibraryCategoryDTO categoryDTO, int categoryId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The body is validated before the category is loaded, so a bad body answers 400
                // even for an id that does not exist.
                if (categoryDTO == null || string.IsNullOrWhiteSpace(categoryDTO.Name))
                {
                    response.Message = "Library category name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                var existing = await _repo.GetLibraryCategoryByIdAsync(categoryId, orgId);
                if (existing == null)
                {
                    response.Message = ErrorConstants.LibraryCategoryNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }
                // A same-named category is a clash only when it is another row, so saving a
                // category without renaming it passes.
                var sameName = _repo.GetLibraryCategoryByName(orgId, categoryDTO.Name.Trim());
                if (sameName != null && sameName.Id != categoryId)
                {
                    response.Message = ErrorConstants.DuplicateLibraryCategoryName;
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The update object is built fresh rather than from the loaded row. A blank
                // ShortCode and an absent ConfigChecks keep the stored values. Description and
                // AllowMultipleUpload are always taken from the request as sent.
                var updated = new LibraryCategoryDBO
                {
                    Id = categoryId,
                    Name = categoryDTO.Name.Trim(),
                    Description = categoryDTO.Description,
                    AllowMultipleUpload = categoryDTO.AllowMultipleUpload,
                    ShortCode = string.IsNullOrWhiteSpace(categoryDTO.ShortCode) ? existing.ShortCode : categoryDTO.ShortCode.Trim(),
                    ConfigChecks = categoryDTO.ConfigChecks != null ? JsonConvert.SerializeObject(categoryDTO.ConfigChecks) : existing.ConfigChecks,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow
                };
                // A false result from the repository answers Fail, and no audit entry is written.
                if (!await _repo.UpdateLibraryCategoryAsync(updated, orgId))
                {
                    response.Message = ErrorConstants.LibraryCategoryUpdateFailed;
                    return response;
                }

                // The old audit value comes from the row read before the update, so the audit
                // compares the stored fields with the new ones.
                await LogAuditAsync(categoryId, AuditLogEntityType.LibraryCategory, LibraryCommentEntityType.LibraryCategory, AuditLogChangeType.Updated, CategoryAuditValue(existing), CategoryAuditValue(updated));

                response.Status = ResponseStatus.Success;
                response.Message = "Library category updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateLibraryCategoryAsync));
            }
            return response;
        }

        public async Task<BaseResponse> GetLibraryCategoryByIdAsync(int categoryId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var category = await _repo.GetLibraryCategoryByIdAsync(categoryId, orgId);
                if (category == null)
                {
                    response.Message = ErrorConstants.LibraryCategoryNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }
                response.Status = ResponseStatus.Success;
                // Data is the repository object as returned, with no mapping.
                response.Data = category;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetLibraryCategoryByIdAsync));
            }
            return response;
        }

        public async Task<BaseResponse> DeleteLibraryCategory(int orgId, int categoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Existence is checked first so an unknown id answers 404. The row is then
                // soft-deleted, with no audit entry or history comment.
                if (!_repo.LibraryCategoryExists(categoryId, orgId))
                {
                    response.Message = ErrorConstants.LibraryCategoryNotFoundById;
                    response.HttpStatusCode = 404;
                    return response;
                }
                await _repo.SoftDeleteLibraryCategory(orgId, categoryId);
                response.Status = ResponseStatus.Success;
                response.Message = "Library category deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteLibraryCategory));
            }
            return response;
        }

        #endregion

        #region Documents

        public async Task<BaseResponse> GetDocumentsForCategory(int categoryId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The category is checked against orgId, so an id that does not pass the check
                // answers 404 instead of an empty list.
                if (!_repo.LibraryCategoryExists(categoryId, orgId))
                {
                    response.Message = ErrorConstants.LibraryCategoryNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }
                response.Status = ResponseStatus.Success;
                // The answer repeats CategoryId next to the documents.
                response.Data = new { CategoryId = categoryId, Documents = await _repo.GetDocumentsForCategory(categoryId, orgId) };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetDocumentsForCategory));
            }
            return response;
        }

        /// <summary>
        /// Creates a document from the form: its fields as JSON in "Request", its files beside them.
        /// The document, its files and its category links are written in one transaction; the UID
        /// follows the organisation's LibraryUIDFormatOptions.
        /// </summary>
        public async Task<BaseResponse> CreateLibraryDocumentAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The form is read from HttpContext.Current, so this method needs an ASP.NET
                // request in progress.
                var httpRequest = HttpContext.Current.Request;
                // ReadDocumentRequest returns null for a missing or blank Request field, and
                // ValidateDocumentRequestAsync refuses that with 400.
                var request = ReadDocumentRequest(httpRequest);
                // A null document id selects the create-time duplicate-name check. Validation also
                // de-duplicates CategoryIds in place, and the UID and category links below rely on
                // that.
                var invalid = await ValidateDocumentRequestAsync(orgId, request, null);
                if (invalid != null)
                {
                    return invalid;
                }
                // Files are checked after the fields, so a request with a blank name and no files
                // reports the name.
                if (httpRequest.Files.Count == 0)
                {
                    response.Message = "At least one file is required for a library document.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Files are written to disk before any database row. A null result means one file
                // was rejected, and the whole request then answers 400.
                var files = await SaveFilesAsync(orgId, httpRequest.Files);
                if (files == null)
                {
                    response.Message = "Upload request contains invalid attachment.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The UID uses the first category after de-duplication, so with CategoryIds [4, 2,
                // 4] the short code of category 4 is used. Keywords are trimmed and joined with
                // commas: [" fire ", "exit"] becomes "fire,exit".
                var document = new LibraryDocumentDTO
                {
                    Uid = await GenerateLibraryUidAsync(orgId, request.CategoryIds.First()),
                    Name = request.Name.Trim(),
                    Keywords = request.Keywords != null ? string.Join(",", request.Keywords.Select(k => k.Trim())) : null,
                    ConfigChecksJson = request.ConfigChecks,
                    EnableTemporaryBlock = request.EnableTemporaryBlock,
                    UploadedBy = _currentUserDetails.CurentUserId,
                    OrganisationId = orgId
                };

                // documentId is assigned inside the transaction and read after it; the code that
                // follows runs only once Commit has returned.
                int documentId;
                // A transaction can only be begun on an open connection. The finally below closes
                // the connection whether the writes succeed or throw.
                _conn.Open();
                try
                {
                    // If any insert throws, the using block disposes the transaction without
                    // Commit, so the document, its files and its links are rolled back together.
                    using (var transaction = _conn.BeginTransaction())
                    {
                        documentId = await _repo.CreateLibraryDocumentAsync(document, transaction);
                        // Each file row takes the new document id, which exists only after the
                        // document insert above.
                        files.ForEach(f => f.LibraryDocumentId = documentId);
                        await _repo.InsertDocumentFilesAsync(files, transaction);
                        await _repo.InsertLibraryCategoryDocumentsAsync(request.CategoryIds.Select(c => new LibraryCategoryDocumentDBO { LibraryCategoryId = c, DocumentId = documentId }).ToList(), transaction);
                        transaction.Commit();
                    }
                }
                finally
                {
                    _conn.Close();
                }

                // Category names are read after the commit and are used only for the audit text.
                var categoryNames = await _repo.GetCategoryNamesByIdsAsync(request.CategoryIds);
                // The audit records the trimmed name, the joined keywords, the category names and
                // the file names. Its readable comment is also stored as history of the document.
                await LogAuditAsync(documentId, AuditLogEntityType.LibraryDocument, LibraryCommentEntityType.LibraryDocument, AuditLogChangeType.Created, null,
                    DocumentAuditValue(document.Name, document.Keywords, categoryNames, files.Select(f => f.FileName)));

                response.Status = ResponseStatus.Success;
                response.Message = "Library document created successfully.";
                // Data lists each saved file with its stored path and kind.
                response.Data = new { Id = documentId, document.Uid, Files = files.Select(f => new { f.FileName, f.Path, f.AttachmentType }) };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // InvalidOperationException messages, such as those GenerateLibraryUidAsync throws
                // for a missing or invalid UID format, are passed back to the caller; every other
                // error gets a fixed message.
                response.Message = ex is InvalidOperationException ? ex.Message : "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateLibraryDocumentAsync));
            }
            return response;
        }

        public async Task<BaseResponse> GetLibraryDocumentDetailsAsync(int documentId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Null from the repository means no document with this id in the organisation.
                var document = await _repo.GetLibraryDocumentByIdAsync(documentId, orgId);
                if (document == null)
                {
                    response.Message = ErrorConstants.LibraryDocumentNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }
                // A temporarily blocked document is shown to its uploader only.
                if (document.EnableTemporaryBlock && document.UploadedById != _currentUserDetails.CurentUserId)
                {
                    response.Message = ErrorConstants.TemporaryBlockedDocument;
                    response.HttpStatusCode = 403;
                    return response;
                }
                response.Status = ResponseStatus.Success;
                // The document goes out as the repository returned it.
                response.Data = document;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetLibraryDocumentDetailsAsync));
            }
            return response;
        }

        public async Task<BaseResponse> GetAllDocuments(LibraryDocumentFilterParam filterParams, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter becomes the defaults.
                filterParams = filterParams ?? new LibraryDocumentFilterParam();
                int maxLimit;
                // MAX_PAGE_LIMIT caps the page size only when the setting parses as an integer.
                // With it at 100, a request for 500 rows is cut to 100; a missing setting leaves
                // the limit as sent.
                if (int.TryParse(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"], out maxLimit) && filterParams.PageLimit > maxLimit)
                {
                    filterParams.PageLimit = maxLimit;
                }
                // The repository takes the row offset in PageNumber.
                if (filterParams.PageNumber > 0 && filterParams.PageLimit > 0)
                {
                    // Page 3 with a limit of 20 gives offset 40. A page number or limit of zero or
                    // less leaves PageNumber unchanged.
                    filterParams.PageNumber = (filterParams.PageNumber - 1) * filterParams.PageLimit;
                }
                int recordCount;
                // recordCount comes back through the out parameter and is returned as
                // TotalRecords; the current user id is passed along with the filter.
                var documents = _repo.GetAllDocumentsAsync(filterParams, out recordCount, orgId, _currentUserDetails.CurentUserId);
                response.Status = ResponseStatus.Success;
                // Awaiting Task.FromResult yields the object at once; no further asynchronous work
                // happens here.
                response.Data = await Task.FromResult(new { Documents = documents, TotalRecords = recordCount });
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllDocuments));
            }
            return response;
        }

        /// <summary>
        /// Updates a document from the form ("Request" JSON and any new files): its fields, its
        /// categories (linked anew) and files (the named ones dropped, new ones added), in one
        /// transaction.
        /// </summary>
        public async Task<BaseResponse> UpdateLibraryDocumentByIdAsync(int orgId, int documentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The document is loaded before the form is read, so an unknown id answers 404
                // whatever the body holds. The loaded row supplies the old name and keywords for
                // the audit and the ConfigChecks kept when none is sent.
                var existing = await _repo.GetExistingDocumentById(orgId, documentId);
                if (existing == null)
                {
                    response.Message = ErrorConstants.LibraryDocumentNotFoundById;
                    response.HttpStatusCode = 404;
                    return response;
                }
                var httpRequest = HttpContext.Current.Request;
                var request = ReadDocumentRequest(httpRequest);
                // Passing documentId selects the update-time duplicate check, which does not count
                // the document's own name as a clash.
                var invalid = await ValidateDocumentRequestAsync(orgId, request, documentId);
                if (invalid != null)
                {
                    return invalid;
                }
                // New files are optional on update. An empty list stands for none so the insert
                // below can be skipped, while null still means a rejected file.
                var newFiles = httpRequest.Files.Count > 0 ? await SaveFilesAsync(orgId, httpRequest.Files) : new List<LibraryDocumentFileDBO>();
                if (newFiles == null)
                {
                    response.Message = "Upload request contains invalid attachment.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Old category names are read before the transaction replaces the links, to give
                // the audit its old value.
                var oldCategories = await _repo.GetCategoryNamesByDocumentId(documentId);

                // ConfigChecks is serialized to JSON text here, or keeps the stored value when the
                // request has none. Keywords are rebuilt from the request, so a request with no
                // keywords stores null.
                var document = new UpdateLibraryDocumentDTO
                {
                    Id = documentId,
                    Name = request.Name.Trim(),
                    Keywords = request.Keywords != null ? string.Join(",", request.Keywords.Select(k => k.Trim())) : null,
                    ConfigChecks = request.ConfigChecks != null ? JsonConvert.SerializeObject(request.ConfigChecks) : existing.ConfigChecks,
                    EnableTemporaryBlock = request.EnableTemporaryBlock,
                    IsActive = request.IsActive,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow
                };

                _conn.Open();
                try
                {
                    using (var transaction = _conn.BeginTransaction())
                    {
                        // Every write below uses the one transaction, so a failure in any step
                        // leaves the fields, files and links as they were.
                        await _repo.UpdateLibraryDocuments(document, transaction);
                        if (request.DeletedAttachmentIds != null && request.DeletedAttachmentIds.Any())
                        {
                            // Only files of this document are dropped.
                            var owned = (await _repo.GetDocumentsByIdsAsync(request.DeletedAttachmentIds, transaction))
                                .Where(f => f.LibraryDocumentId == documentId).Select(f => f.Id).ToList();
                            // With DeletedAttachmentIds [7, 9] where only 7 belongs to this
                            // document, only 7 is deleted and 9 is ignored without an error.
                            if (owned.Any())
                            {
                                await _repo.DeleteDocumentsByIdsAsync(owned, transaction);
                            }
                        }
                        // New file rows receive the document id only now, inside the transaction.
                        if (newFiles.Any())
                        {
                            newFiles.ForEach(f => f.LibraryDocumentId = documentId);
                            await _repo.InsertDocumentFilesAsync(newFiles, transaction);
                        }
                        // Category links are replaced as a whole. Every link is deleted and the
                        // validated CategoryIds are inserted, so a category left out of the
                        // request is unlinked.
                        await _repo.DeleteDocumentCategoriesAsync(documentId, transaction);
                        await _repo.InsertLibraryCategoryDocumentsAsync(request.CategoryIds.Select(c => new LibraryCategoryDocumentDBO { LibraryCategoryId = c, DocumentId = documentId }).ToList(), transaction);
                        transaction.Commit();
                    }
                }
                finally
                {
                    _conn.Close();
                }

                // Both audit values pass null for files, so added or dropped files do not appear
                // in the logged change.
                var newCategories = await _repo.GetCategoryNamesByIdsAsync(request.CategoryIds);
                await LogAuditAsync(documentId, AuditLogEntityType.LibraryDocument, LibraryCommentEntityType.LibraryDocument, AuditLogChangeType.Updated,
                    DocumentAuditValue(existing.Name, existing.KeyWords, oldCategories, null),
                    DocumentAuditValue(document.Name, document.Keywords, newCategories, null));

                response.Status = ResponseStatus.Success;
                response.Message = "Library document updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateLibraryDocumentByIdAsync));
            }
            return response;
        }

        public async Task<BaseResponse> DeleteLibraryDocument(int orgId, int documentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // ValidateLibraryDocumentById decides the 404. The soft delete then runs with no
                // audit entry or history comment.
                if (!await _repo.ValidateLibraryDocumentById(orgId, documentId))
                {
                    response.Message = ErrorConstants.LibraryDocumentNotFoundById;
                    response.HttpStatusCode = 404;
                    return response;
                }
                await _repo.SoftDeleteLibraryDocument(orgId, documentId);
                response.Status = ResponseStatus.Success;
                response.Message = "Library document deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteLibraryDocument));
            }
            return response;
        }

        #endregion

        #region History

        public async Task<BaseResponse> GetLibraryHistory(int orgId, int entityId, LibraryHistoryFilterDTO filter, LibraryCommentEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The entity type chooses where the id is checked, and any type other than
                // LibraryDocument is checked as a category.
                bool exists = entityType == LibraryCommentEntityType.LibraryDocument
                    ? _repo.LibraryDocumentExists(entityId, orgId)
                    : _repo.LibraryCategoryExists(entityId, orgId);
                if (!exists)
                {
                    response.Message = entityType == LibraryCommentEntityType.LibraryDocument ? ErrorConstants.LibraryDocumentNotFoundById : ErrorConstants.LibraryCategoryNotFoundById;
                    response.HttpStatusCode = 404;
                    return response;
                }
                filter = filter ?? new LibraryHistoryFilterDTO();
                int recordCount;
                // recordCount comes back through the out parameter.
                var history = _repo.GetLibraryHistoryByEntityAndType(filter, entityId, entityType, out recordCount);
                var comments = new List<object>();
                // Attachments are fetched one comment at a time, so a page of 20 comments makes 20
                // more repository calls.
                foreach (var item in history)
                {
                    comments.Add(new
                    {
                        item.Id,
                        item.Comments,
                        item.CreatedOn,
                        item.CommentedBy,
                        item.CommentedByDisplayName,
                        item.CommentedByPicture,
                        Attachments = await _repo.GetAttachmentsByEntityIdAndType(item.Id, EntityType.LibraryHistory)
                    });
                }
                response.Status = ResponseStatus.Success;
                // TotalCount falls back to the number of returned rows when the repository reports
                // zero or less.
                response.Data = new { Id = entityId, History = comments, TotalCount = recordCount > 0 ? recordCount : history.Count };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetLibraryHistory));
            }
            return response;
        }

        public async Task<BaseResponse> AddLibraryCommentAsync(int orgId, int documentId, string comment)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A blank comment is refused before the document is looked up.
                if (string.IsNullOrWhiteSpace(comment))
                {
                    response.Message = "Comment is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (!_repo.LibraryDocumentExists(documentId, orgId))
                {
                    response.Message = ErrorConstants.LibraryDocumentNotFoundById;
                    response.HttpStatusCode = 404;
                    return response;
                }
                // The history row is written synchronously and the comment is stored trimmed; the
                // returned id becomes the answer's Id.
                int historyId = InsertHistory(documentId, LibraryCommentEntityType.LibraryDocument, comment.Trim());
                response.Status = ResponseStatus.Success;
                response.Message = "Comment added successfully.";
                response.Data = await Task.FromResult(new { Id = historyId });
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(AddLibraryCommentAsync));
            }
            return response;
        }

        /// <summary>
        /// Stores the request's files against a comment of the document's history.
        /// </summary>
        public async Task<BaseResponse> UploadLibraryHistoryAttachments(int orgId, int libraryDocumentId, int commentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The document is checked within the organisation. The comment must then belong to
                // that document as a document comment, so a comment id of another document answers
                // 404.
                if (!_repo.LibraryDocumentExists(libraryDocumentId, orgId))
                {
                    response.Message = ErrorConstants.LibraryDocumentNotFoundById;
                    response.HttpStatusCode = 404;
                    return response;
                }
                if (_repo.GetLibraryHistoryCommentById(libraryDocumentId, commentId, LibraryCommentEntityType.LibraryDocument) == null)
                {
                    response.Message = "No comment found for the given Id.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var httpFiles = HttpContext.Current.Request.Files;
                if (httpFiles.Count == 0)
                {
                    response.Message = "No files uploaded";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Files pass through the same checks and saving as document files; a rejected one
                // answers 400 and no attachment row is written.
                var files = await SaveFilesAsync(orgId, httpFiles);
                if (files == null)
                {
                    response.Message = "Upload request contains invalid attachment.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Each saved file becomes an attachment row keyed by the comment id under
                // EntityType.LibraryHistory, the same key GetLibraryHistory reads attachments by.
                var attachments = files.Select(f => new LibraryHistoryAttachmentDBO
                {
                    EntityType = EntityType.LibraryHistory,
                    EntityId = commentId,
                    AttachmentTypeName = f.AttachmentType,
                    Path = f.Path,
                    FileName = f.FileName,
                    Created = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId
                }).ToList();
                _repo.InsertLibraryHistoryAttachments(attachments);
                response.Status = ResponseStatus.Success;
                // Data repeats the rows as built here rather than reading them back.
                response.Data = attachments.Select(a => new { a.FileName, a.Path, a.AttachmentTypeName });
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UploadLibraryHistoryAttachments));
            }
            return response;
        }

        #endregion

        #region Export

        /// <summary>
        /// Writes the documents the filter selects (all of them, unpaged) to an Excel file in the
        /// exports folder and answers with its path.
        /// </summary>
        public async Task<BaseResponse> ExportLibraryRequests(int orgId, LibraryExportFilter filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Any paging the caller sent is overwritten with zeros, and the MAX_PAGE_LIMIT cap
                // of GetAllDocuments is not applied on this path.
                filters = filters ?? new LibraryExportFilter();
                filters.PageNumber = 0;
                filters.PageLimit = 0;
                int recordCount;
                var documents = _repo.GetAllDocumentsAsync(filters, out recordCount, orgId, _currentUserDetails.CurentUserId);

                // Rows are added by position, so this column order must match the order of values
                // in table.Rows.Add below.
                var table = new DataTable("Library");
                foreach (var column in new[] { "UID", "Document Name", "Keywords", "Categories", "Uploaded By", "Uploaded On" })
                {
                    table.Columns.Add(column);
                }
                // The organisation's time zone turns each UTC UploadedOn into local time, written
                // as day, short month name, four-digit year and 24-hour time.
                var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                foreach (var d in documents)
                {
                    table.Rows.Add(d.Uid, d.Name, d.Keywords, d.CategoryName, d.UploadedBy,
                        TimeConverter.LocalTime(d.UploadedOn, timeZone).ToString("dd-MMM-yyyy HH:mm"));
                }

                var exportsFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                var fileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var localTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                // The file name is "Library_" plus the local time in EXPORTED_FILE_DATE_FORMAT
                // plus ".xls", inside EXPORTS_FOLDER.
                var targetFile = Path.Combine(exportsFolder, string.Format("{0}{1}{2}", "Library_", localTime.ToString(fileDateFormat), ".xls"));
                // targetFile stays relative and serves as the upload key and the returned path;
                // MapPath turns "~" plus it into the disk path the workbook is written to.
                var targetFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", targetFile));
                // CreateDirectory does nothing when the folder exists, so only the first export
                // creates it.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
                ExcelHelper.WriteDataToFile(table, targetFilePath, "Library");
                AttachmentsHelper.UploadFileToS3(targetFilePath, targetFile);

                response.Status = ResponseStatus.Success;
                // The answer carries the relative path, not the disk path.
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = targetFile } };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ExportLibraryRequests));
            }
            return response;
        }

        #endregion

        #region Helpers

        private static LibraryDocumentRequest ReadDocumentRequest(HttpRequest httpRequest)
        {
            // Only the Request form field is read here; callers take the files from the same
            // HttpRequest.
            string json = httpRequest.Form["Request"];
            return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<LibraryDocumentRequest>(json);
        }

        /// <summary>
        /// Null when the request may be stored; else the answer refusing it (no name, no or
        /// unknown categories, a name another active document of the organisation has).
        /// </summary>
        private async Task<BaseResponse> ValidateDocumentRequestAsync(int orgId, LibraryDocumentRequest request, int? documentId)
        {
            // One refusal object carrying 400 serves every check, and the first check that fails
            // decides the message.
            var refused = new BaseResponse(ResponseStatus.Fail) { HttpStatusCode = 400 };
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                refused.Message = "Library document name is required.";
                return refused;
            }
            if (request.CategoryIds == null || !request.CategoryIds.Any())
            {
                refused.Message = "At least one library category is required.";
                return refused;
            }
            // CategoryIds is de-duplicated in place on the request, so callers see the cleaned
            // list: [3, 3, 5] becomes [3, 5].
            request.CategoryIds = request.CategoryIds.Distinct().ToList();
            // Each category is looked up separately within the organisation, and one unknown id
            // refuses the whole request.
            if (request.CategoryIds.Any(c => !_repo.LibraryCategoryExists(c, orgId)))
            {
                refused.Message = ErrorConstants.LibraryCategoryNotFound;
                return refused;
            }
            // The update variant takes the document id so that the document's own name is not
            // counted as a duplicate.
            bool duplicate = documentId.HasValue
                ? await _repo.IsDuplicateDocumentNameForUpdateDocument(request.Name.Trim(), orgId, documentId.Value)
                : await _repo.IsDuplicateDocumentName(request.Name.Trim(), orgId);
            if (duplicate)
            {
                refused.Message = "A library document with the same name already exists.";
                return refused;
            }
            return null;
        }

        /// <summary>
        /// Saves each file under LIBRARY_ATTACHMENTS_FOLDER; null when one of them is of an unknown
        /// kind, over the organisation's size limit or not saved.
        /// </summary>
        private async Task<List<LibraryDocumentFileDBO>> SaveFilesAsync(int orgId, HttpFileCollection httpFiles)
        {
            // Settings are read once for all files and supply the per-organisation size limits
            // that ValidateFileSize checks.
            var organisationSettings = await new OrganisationRepo(_conn).GetOrganisationSettings(orgId);
            var baseFolder = ConfigurationManager.AppSettings["LIBRARY_ATTACHMENTS_FOLDER"];
            var files = new List<LibraryDocumentFileDBO>();
            // Files are handled in order, and the method returns null at the first rejected or
            // unsaved one, so no list is returned when any file fails.
            for (int i = 0; i < httpFiles.Count; i++)
            {
                // A file that ConvertToAttachment cannot convert, or whose kind has no
                // AttachmentType, is refused the same way as one that is too large.
                var attachment = AttachmentsHelper.ConvertToAttachment(httpFiles[i]);
                if (attachment == null || !attachment.AttachmentType.HasValue ||
                    !AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, organisationSettings))
                {
                    return null;
                }
                var path = AttachmentsHelper.SaveAttachment(attachment, baseFolder, orgId);
                // An empty path from SaveAttachment counts as a failed save.
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }
                // The attachment kind is stored as the text of the enum member's name.
                files.Add(new LibraryDocumentFileDBO
                {
                    AttachmentType = attachment.AttachmentType.Value.ToString(),
                    Path = path,
                    FileName = attachment.FileName,
                    UploadedBy = _currentUserDetails.CurentUserId,
                    UploadedOn = DateTime.UtcNow
                });
            }
            return files;
        }

        /// <summary>
        /// Builds a document UID from the organisation's LibraryUIDFormatOptions (page flags), the
        /// first category's short code and the next five-digit serial under the same prefix.
        /// </summary>
        private async Task<string> GenerateLibraryUidAsync(int orgId, int categoryId)
        {
            // Preferences are read on every call. PageFlags is a JSON array of objects, and the
            // first object with a LibraryUIDFormatOptions key is used.
            var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            var pageFlags = string.IsNullOrWhiteSpace(preferences?.PageFlags) ? null : JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var entry = pageFlags?.FirstOrDefault(p => p.ContainsKey("LibraryUIDFormatOptions"));
            if (entry == null)
            {
                throw new InvalidOperationException(ErrorConstants.LibraryUIDFormatOptionsNotFound);
            }
            // Json.NET leaves the nested value as a JObject in the dictionary, so it is converted
            // again to LibraryUIDFormatOptions; any other shape gives null and the invalid-format
            // error.
            var options = (entry["LibraryUIDFormatOptions"] as JObject)?.ToObject<LibraryUIDFormatOptions>();
            if (options == null || options.Attributes == null || !options.Attributes.Any())
            {
                throw new InvalidOperationException(ErrorConstants.InvalidLibraryUIDFormat);
            }

            // The separator is "/" when the options give none.
            var separator = options.Separator ?? "/";
            var optionalAttributes = options.OptionalAttributes ?? new List<string>();
            var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
            var parts = new List<string>();
            // Attributes are applied in their configured order, each adding at most one part. The
            // serial is always appended last, wherever it appears in the list.
            foreach (var attribute in options.Attributes)
            {
                LibraryUidAttribute kind;
                // Enum.TryParse is case-sensitive here, so an attribute must match an enum member
                // name exactly; an unknown name stops UID creation with an error.
                if (!Enum.TryParse(attribute, out kind))
                {
                    throw new InvalidOperationException(string.Format(ErrorConstants.UnknownLibraryUidAttribute, attribute));
                }
                switch (kind)
                {
                    // The serial depends on the prefix built from the other parts, so it is
                    // skipped here and added after the loop.
                    case LibraryUidAttribute.FiveDigitSerialNumber:
                        break;
                    case LibraryUidAttribute.OrganisationShortCode:
                        // A missing organisation adds a null part, which string.Join writes as
                        // empty text.
                        parts.Add(org?.OrganisationShortCode);
                        break;
                    case LibraryUidAttribute.SiteShortCode:
                        // A library document belongs to no site: the part is left out when optional.
                        if (!optionalAttributes.Contains(attribute))
                        {
                            // When the part is required, an empty part keeps its place, so with
                            // "/" the UID has two separators in a row.
                            parts.Add(string.Empty);
                        }
                        break;
                    case LibraryUidAttribute.LibraryCategoryShortCode:
                        // The first category's short code is required, and a blank one stops UID
                        // creation.
                        var shortCode = await _repo.GetLibraryCategoryShortCodeById(orgId, categoryId);
                        if (string.IsNullOrWhiteSpace(shortCode))
                        {
                            throw new InvalidOperationException(ErrorConstants.LibraryCategoryShortCodeNotFound);
                        }
                        parts.Add(shortCode);
                        break;
                    case LibraryUidAttribute.CurrentYear:
                        // Adds the last two digits of the current UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case LibraryUidAttribute.L_SSC:
                        // Adds the fixed text "L".
                        parts.Add("L");
                        break;
                }
            }

            // basePrefix is the UID without its serial: parts "ABC" and "HR" with separator "/"
            // give "ABC/HR".
            var basePrefix = string.Join(separator, parts);
            var usedSerials = new List<int>();
            // Only UIDs that start with the prefix plus the separator and end in a whole number
            // count, so "ABC/HR/00007" gives 7 while "ABC/HR/X/00001" and "ABC/HRX/00002" are
            // ignored.
            foreach (var uid in await _repo.GetExistingLibraryUids(orgId))
            {
                int serial;
                if (uid != null && uid.StartsWith(basePrefix + separator) &&
                    int.TryParse(uid.Substring(basePrefix.Length + separator.Length), out serial))
                {
                    usedSerials.Add(serial);
                }
            }
            // The next serial is the highest in use plus one, padded to five digits: with 3 and 7
            // in use it is "00008", and with none it is "00001". Gaps are not filled, and past
            // 99999 the serial grows to six digits.
            parts.Add((usedSerials.Any() ? usedSerials.Max() + 1 : 1).ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Up to three capitals from the first letters of the name's words, the last repeated to
        /// make three ("Safety Manuals" gives "SMM").
        /// </summary>
        private static string GenerateShortCode(string input)
        {
            // Words are split only on spaces and empty entries are dropped, so "Fire  Safety"
            // gives two words.
            var words = input.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            // Only the first three words count: "Health and Safety Manual" gives "HAS".
            for (int i = 0; i < Math.Min(3, words.Length); i++)
            {
                sb.Append(char.ToUpperInvariant(words[i][0]));
            }
            // Padding repeats the last letter, so one word "Audits" gives "AAA". A blank input
            // yields an empty code, because padding needs at least one letter.
            while (sb.Length < 3 && sb.Length > 0)
            {
                sb.Append(sb[sb.Length - 1]);
            }
            return sb.ToString();
        }

        private static object CategoryAuditValue(LibraryCategoryDBO category)
        {
            // These four fields make up the category value the audit compares.
            return new { CategoryName = category.Name, category.Description, category.ShortCode, category.AllowMultipleUpload };
        }

        private static object DocumentAuditValue(string name, string keywords, IEnumerable<string> categories, IEnumerable<string> files)
        {
            // Category and file names are joined with ", "; a null list leaves its field null, as
            // the document update does for files.
            return new { DocumentName = name, Keywords = keywords, Categories = categories != null ? string.Join(", ", categories) : null, Files = files != null ? string.Join(", ", files) : null };
        }

        private int InsertHistory(int entityId, LibraryCommentEntityType entityType, string comment)
        {
            // The current user is recorded as creator, modifier and commenter of the history row,
            // and both times are taken in UTC.
            var userId = _currentUserDetails.CurentUserId;
            // Returns the repository's id for the new row. EntityType is stored as the text of the
            // enum name, which history reads are keyed by.
            return _repo.InsertLibraryHistory(new LibraryHistoryDBO
            {
                EntityId = entityId,
                EntityType = entityType.ToString(),
                Comments = comment,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                CreatedBy = userId,
                ModifiedBy = userId,
                CommentedBy = userId,
                Status = (int)RecordStatus.Active
            });
        }

        /// <summary>
        /// Records the change through AuditLogHelper and keeps its readable comment in the library
        /// history of the category or document.
        /// </summary>
        private async Task LogAuditAsync(int entityId, AuditLogEntityType auditType, LibraryCommentEntityType historyType, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            var userId = _currentUserDetails.CurentUserId;
            // UsersRepo is built from the connection string rather than _conn and supplies the
            // user name stored with the audit entry.
            var user = new AuditLogUser(userId, new UsersRepo(_connectionString).GetUserNameById(userId));
            var helper = new AuditLogHelper();
            var result = await helper.LogAuditAsync(entityId, auditType, changeType, oldValue, newValue, user);
            // The readable comment is derived from the audit result, and an empty comment adds no
            // history row.
            var comment = helper.GenerateAuditComment(result);
            if (!string.IsNullOrWhiteSpace(comment))
            {
                // The history row lets GetLibraryHistory show recorded changes alongside user
                // comments for the same category or document.
                InsertHistory(entityId, historyType, comment);
            }
        }

        #endregion
    }
}
