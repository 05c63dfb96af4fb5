/*
 * Shapes for the document library: categories and their document links, documents with their files
 * and details, history entries and attachments, the filters and paged lists for each, an update
 * request, and the UID-format options read from organisation settings. Row classes (DBO) mostly
 * keep text fields as raw strings, while DTOs reshape some of them. Keywords is one string on the
 * rows but a list on the details DTO, and ConfigChecks is a string on the rows but an object on
 * the category and document DTOs. Paging uses PageNumber and PageLimit, and the list results carry
 * a separate total.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class LibraryCategoryDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This is a per-category flag, false by default.
        /// </summary>
        public bool AllowMultipleUpload { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public string ShortCode { get; set; }
        /// <summary>
        /// This holds the category's check configuration as an unparsed string. The create shape,
        /// LibraryCategoryDTO, carries it as an object.
        /// </summary>
        public string ConfigChecks { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// This is nullable here, unlike most CreatedOn fields in these models.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// This is a display name joined in for the row, next to the numeric CreatedBy.
        /// </summary>
        public string CreatedByName { get; set; }
        public int OrganisationId { get; set; }
    }

    public class LibraryCategoryDocumentDBO
    {
        public int LibraryCategoryId { get; set; }
        public int DocumentId { get; set; }
    }

    public class LibraryCategoryFilterParams
    {
        public int PageNumber { get; set; }
        /// <summary>
        /// Both paging values default to 0 and are not checked here.
        /// </summary>
        public int PageLimit { get; set; }
        /// <summary>
        /// This is nullable so that a missing value can stand for "any status" rather than status
        /// 0.
        /// </summary>
        public int? Status { get; set; }
        public string SearchTerm { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// These are two separate lists, and nothing keeps their lengths in step.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    public class LibraryCategoryListDTO
    {
        public List<LibraryCategoryDBO> Categories { get; set; }
        /// <summary>
        /// This is the total over all matches, not over the Categories page returned with it.
        /// </summary>
        public int TotalRecords { get; set; }
    }

    public class LibraryDocumentDBO
    {
        public string ConfigChecks { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// This is spelled KeyWords here but Keywords on the DTOs, so mapping by exact name does
        /// not carry it across.
        /// </summary>
        public string KeyWords { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int Status { get; set; }
        public int UploadedBy { get; set; }
        public DateTime UploadedOn { get; set; }
    }

    public class LibraryDocumentDTO
    {
        public DateTime UploadedOn { get; set; }
        public int Status { get; set; }
        public string ConfigChecks { get; set; }
        /// <summary>
        /// This is an object, held next to the string ConfigChecks, so a document can carry both
        /// the raw text and a parsed form.
        /// </summary>
        public object ConfigChecksJson { get; set; }
        public string Uid { get; set; }
        public int UploadedBy { get; set; }
        public int OrganisationId { get; set; }
        public bool EnableTemporaryBlock { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public int Id { get; set; }
        public string Keywords { get; set; }
        public string Name { get; set; }
    }

    public class LibraryDocumentDetailsDBO
    {
        /// <summary>
        /// Keywords here is one string, while LibraryDocumentDetailsDTO.Keywords is a list, so a
        /// mapping step has to split it.
        /// </summary>
        public string Keywords { get; set; }
        public string CategoryName { get; set; }
        public int AttachmentId { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string Uid { get; set; }
        public int DocumentId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// On this row and on the details DTO, UploadedBy is a display string and UploadedById is
        /// the user id. On the other document shapes, UploadedBy is the int id.
        /// </summary>
        public string UploadedBy { get; set; }
        public int UploadedById { get; set; }
        public DateTime UploadedOn { get; set; }
        public string ConfigChecks { get; set; }
        public bool EnableTemporaryBlock { get; set; }
        public int Id { get; set; }
    }

    public class LibraryDocumentDetailsDTO
    {
        public string Uid { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public List<string> Keywords { get; set; }
        /// <summary>
        /// This is a list, while the details row has a single CategoryName.
        /// </summary>
        public List<string> Categories { get; set; }
        /// <summary>
        /// The flat attachment fields of the details row (AttachmentId, FilePath, FileName,
        /// FileType) appear here as one nested object.
        /// </summary>
        public AttachmentDTO Attachment { get; set; }
        public string UploadedBy { get; set; }
        public int UploadedById { get; set; }
        public DateTime UploadedOn { get; set; }
        public string ConfigChecks { get; set; }
        public bool EnableTemporaryBlock { get; set; }
    }

    public class LibraryDocumentFileDBO
    {
        public string AttachmentType { get; set; }
        public string FileName { get; set; }
        public int Id { get; set; }
        public int LibraryDocumentId { get; set; }
        public string Path { get; set; }
        public int UploadedBy { get; set; }
        public DateTime UploadedOn { get; set; }
    }

    public class LibraryDocumentFilterParam
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public string SearchTerm { get; set; }
        public List<int> CategoryIds { get; set; }
        /// <summary>
        /// On this filter, UploadedBy is a list of user ids to match, not one user.
        /// </summary>
        public List<int> UploadedBy { get; set; }
        /// <summary>
        /// Both bounds are nullable, so either end of the date range can be left open.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int? Status { get; set; }
    }

    public class LibraryDocumentsDTO
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int UploadedBy { get; set; }
        public string UploadedByName { get; set; }
        public DateTime UploadedOn { get; set; }
    }

    public class LibraryHistoryAttachmentDBO
    {
        /// <summary>
        /// This is a nullable EntityType enum here, while LibraryHistoryDBO.EntityType is a string.
        /// </summary>
        public EntityType? EntityType { get; set; }
        public int EntityId { get; set; }
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
        public DateTime Created { get; set; }
        public int CreatedBy { get; set; }
        public string FileName { get; set; }
        public string AttachmentType { get; set; }
        public int Id { get; set; }
    }

    public class LibraryHistoryDBO
    {
        /// <summary>
        /// CommentedBy is the numeric user, with its display name and picture joined in beside it.
        /// </summary>
        public int CommentedBy { get; set; }
        public string CommentedByDisplayName { get; set; }
        public string CommentedByPicture { get; set; }
        public string Comments { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public string ModifiedByName { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int Status { get; set; }
    }

    public class LibraryHistoryFilterDTO
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }

    public class UpdateLibraryDocumentDTO
    {
        public string ConfigChecks { get; set; }
        public bool EnableTemporaryBlock { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// This is a boolean, while the row's Status is an int, so the update has to be translated
        /// into a status value.
        /// </summary>
        public bool IsActive { get; set; }
        public string Keywords { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The file of a library document.
    /// </summary>
    public class LibraryCategoryDTO
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool AllowMultipleUpload { get; set; }
        public string ShortCode { get; set; }
        /// <summary>
        /// This is an object, while the stored category row keeps ConfigChecks as a string, so it
        /// has to be serialised before it is saved.
        /// </summary>
        public object ConfigChecks { get; set; }
    }

    /// <summary>
    /// This adds nothing to LibraryDocumentFilterParam, so an export takes exactly the same
    /// criteria and paging fields as the document list.
    /// </summary>
    public class LibraryExportFilter : LibraryDocumentFilterParam
    {
    }

    public class AttachmentDTO
    {
        /// <summary>
        /// This is nullable, so the DTO can describe a file that has no attachment id.
        /// </summary>
        public int? AttachmentId { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
    }

    /// <summary>
    /// UID format of the Library module, kept in the organisation's page flags.
    /// </summary>
    public class LibraryUIDFormatOptions
    {
        /// <summary>
        /// Attributes and OptionalAttributes are separate lists, and Separator is the string placed
        /// between parts. Nothing here limits or checks any of them.
        /// </summary>
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public List<string> OptionalAttributes { get; set; }
        /// <summary>
        /// This is a plain int, 0 when it is absent from the stored settings.
        /// </summary>
        public int NumberOfStandardShortCodes { get; set; }
    }
}
