/*
 * Models ESG purchase records and the requests and responses built around them. EsgPurchasesDBO is
 * the stored purchase, and EsgPurchaseAssigneeDBO links it to users through EsgPurchaseId. The
 * create and update DTOs carry the same fields as nullables, plus user ids to assign and a JSON
 * token of checks. EsgPurchaseResponseDTO extends the stored record with names, assignees,
 * attachments and checks, while the list, filter and pagination DTOs shape a paged search. Two
 * further classes hold short codes and Uid format settings as strings and lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    // ENTITY
    public class EsgPurchasesDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Uid { get; set; }
        public int LocationId { get; set; } // Site ID
        public int MaterialType { get; set; } // ESG Category ID

        public string ObtainedFrom { get; set; }
        public DateTime PurchaseDate { get; set; }
        public int PurchaseMonth { get; set; }
        public int PurchaseYear { get; set; }
        /// <summary>
        /// Quantities are decimal, so values such as 0.1 are held exactly rather than as binary
        /// fractions.
        /// </summary>
        public decimal UnitPurchased { get; set; }
        public decimal TotalGhGEmission { get; set; }
        public string State { get; set; }

        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        /// <summary>
        /// Status uses the RecordStatus enum here, while EsgMaterialType keeps its status as a
        /// plain int.
        /// </summary>
        public RecordStatus Status { get; set; }
    }

    public class EsgPurchaseAssigneeDBO
    {
        public int Id { get; set; }
        /// <summary>
        /// Each row holds a single user id in AssignedTo for the purchase named by EsgPurchaseId,
        /// so several assignees take several rows.
        /// </summary>
        public int EsgPurchaseId { get; set; }
        public int AssignedTo { get; set; }

        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Flattened for an audit entry: Location, MaterialType, PurchaseDate and AssignedTo are
    /// strings here, not the ids and date of the stored record.
    /// </summary>
    public class AuditLogEsgPurchasesDTO
    {
        public string Location { get; set; }
        public string MaterialType { get; set; }
        public string ObtainedFrom { get; set; }
        public string PurchaseDate { get; set; }
        public int PurchaseMonth { get; set; }
        public int PurchaseYear { get; set; }
        public decimal UnitPurchased { get; set; }
        public decimal TotalGhGEmission { get; set; }
        public String AssignedTo { get; set; }
    }
    //DTO
    public class CreateEsgPurchaseDTO
    {
        /// <summary>
        /// Every field is nullable, so a missing value stays null instead of becoming 0 or
        /// DateTime.MinValue.
        /// </summary>
        public int? SiteId { get; set; }
        public int? MaterialTypeId { get; set; }
        public string ObtainedFrom { get; set; }
        public DateTime? PurchaseDate { get; set; }
        public int? PurchaseMonth { get; set; }
        public int? PurchaseYear { get; set; }
        public decimal? UnitPurchased { get; set; }
        public decimal? TotalGhGEmission { get; set; }
        public List<int> AssignedTo { get; set; } // List of User IDs
        public Newtonsoft.Json.Linq.JToken EsgChecks { get; set; }
        /// <summary>
        /// Model validation fails with this message when StartTrigger is null, empty or only white
        /// space, since Required rejects all three by default.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }

    public class EsgPurchaseShortCodesDTO
    {
        public string OrganisationShortCode {  get; set; }
        public string SiteShortCode { get; set; }
    }

    public class EsgPurchaseUIDFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        /// <summary>
        /// SerialNumberMin is a string, so leading zeros written in it, as in 0001, are kept.
        /// </summary>
        public string SerialNumberMin { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }
    /// <summary>
    /// Inherits every stored field of EsgPurchasesDBO and adds display names, assignee and
    /// attachment lists, and the checks both as a raw string and as a JSON token.
    /// </summary>
    public class EsgPurchaseResponseDTO : EsgPurchasesDBO
    {
        public string LocationName { get; set; }
        public string MaterialTypeName { get; set; }
        /// <summary>
        /// AssignedTo here is a list of assignee objects, not the list of user ids used by the
        /// create and update requests.
        /// </summary>
        public List<EsgPurchaseAssigneeDTO> AssignedTo { get; set; }
        public List<EsgPurchaseAttachmentDTO> Attachments { get; set; }
        public string Checks { get; set; }
        public Newtonsoft.Json.Linq.JToken EsgChecks { get; set; }
    }

    public class EsgPurchaseAssigneeDTO
    {
        public int EsgPurchaseId { get; set; }
        public int UserId { get; set; } // AssignedTo
        public string UserName { get; set; }
    }

    public class EsgPurchaseAttachmentDTO
    {
        public int? Id { get; set; }
        public EntityType? EntityType { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        /// <summary>
        /// Validation fails with the ATTACHMENT_URL_MAX_LENGTH_EXCEEDED key once Path passes 500
        /// characters; a null Path passes this check.
        /// </summary>
        [StringLength(500, ErrorMessage = "ATTACHMENT_URL_MAX_LENGTH_EXCEEDED")]
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
    }

    public class UpdateEsgPurchaseDTO
    {
        public int? SiteId { get; set; }
        public int? MaterialTypeId { get; set; }
        public string ObtainedFrom { get; set; }
        public DateTime? PurchaseDate { get; set; }
        public int? PurchaseMonth { get; set; }
        public int? PurchaseYear { get; set; }
        public decimal? UnitPurchased { get; set; }
        public decimal? TotalGhGEmission { get; set; }
        public List<int> AssignedTo { get; set; }
        public Newtonsoft.Json.Linq.JToken EsgChecks { get; set; }
        public string Trigger { get; set; }
        public string Comments { get; set; }
    }

    public class GetAllEsgPurchasesListResponseDTO
    {
        public List<EsgPurchasesListResponseDTO> EsgPurchases { get; set; }
        public int TotalRecordCount { get; set; }
    }

    public class EsgPurchasesListResponseDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public int MaterialType { get; set; }
        public string MaterialTypeName { get; set; }
        public DateTime PurchaseDate { get; set; }
        public decimal UnitPurchased { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class EsgPurchasesFilterDTO
    {
        /// <summary>
        /// SiteId and MaterialTypeId are lists of nullable ints, so a list may hold null entries as
        /// well as ids.
        /// </summary>
        public List<int?> SiteId { get; set; }
        public List<int?> MaterialTypeId { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// PageNumber and PageLimit are plain ints and read 0 when left out, unlike
        /// GlobalPaginationFilterDto, where they stay null.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    public class GlobalPaginationFilterDto
    {
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }
}
