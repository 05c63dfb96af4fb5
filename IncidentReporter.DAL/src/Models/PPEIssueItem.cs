/*
 * Describes protective equipment issues: an issue header row, the lines issued under it,
 * attachments, and the request and filter shapes around them. A create request carries header
 * fields plus new item lines. An update request addresses an existing issue by id and combines
 * edits to existing lines, new lines in the create item shape, and id lists of lines and
 * attachments to drop. Attachments name their owner through an entity type and id pair rather than
 * a fixed foreign key.
 */
using IncidentReporter.DAL;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class PPEIssueDBO
    {
        public int Id { get; set; }
        public string PPEUid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int IssuedBy { get; set; }

        /// <summary>
        /// IssuedTo and CollectedBy are nullable while IssuedBy and ReturnedBy are not, so
        /// ReturnedBy holds a value, zero by default, whether or not a return has happened.
        /// </summary>
        public int? IssuedTo { get; set; } 
        public int ReturnedBy { get; set; }

        public int? CollectedBy { get; set; }



        public int? PtwId { get; set; } 
        /// <summary>
        /// IssueStatus is an enum, and PpeIssuanceStatusId below is a separate integer status id;
        /// the row carries both.
        /// </summary>
        [Required]
        public PPEIssueStatus IssueStatus { get; set; } 

        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? ReturnedOn { get; set; }
        public DateTime? IssuedOn { get; set; }
        public int PpeIssuanceStatusId { get; set; }
        public string IssuedToEmployeeCode { get; set; }

    }

    public class PPEIssuedItemDBO
    {
        public int Id { get; set; }
        /// <summary>
        /// PPEIssueId links each issued line to its PPEIssueDBO header, and PPEItemId names the
        /// catalogue item that was issued.
        /// </summary>
        public int PPEIssueId { get; set; }
        public int PPEItemId { get; set; }
        public string PPEItemComments { get; set; }
        public DateTime PPEItemIssuedAt { get; set; }
        /// <summary>
        /// Nullable here but non-nullable on UpdatePPEIssueItemDTO, so every update line carries a
        /// value, the enum's default if the caller omits it.
        /// </summary>
        public ReturnedStatus? ReturnedStatus { get; set; }
        public string PpeVariant { get; set; }
        public DateTime? ReturnedOn { get; set; }
        public DateTime? PpeDueDate { get; set; }
    }

    public class CreatePPEIssueDTO
    {
        public int SiteId { get; set; }
        public int? IssuedTo { get; set; } 

        public int? PtwId { get; set; }
        public int PpeIssuanceStatusId { get; set; }

        /// <summary>
        /// Required rejects a null list but not an empty one, so a create request with zero items
        /// still passes this check.
        /// </summary>
        [Required]
        public List<CreatePPEIssueItemDTO> PPEItems { get; set; } 


    }
    public class CreatePPEIssueItemDTO
    {
        public int PPEItemId { get; set; }
        /// <summary>
        /// Named in the singular here, unlike PPEItemComments on the stored line and the update
        /// line.
        /// </summary>
        public string PPEItemComment { get; set; }

        public string PpeVariant { get; set; }
        public DateTime? PpeDueDate { get; set; }
    }


    public class UpdatePPEIssueDTO
    {
        public int PPEIssueId { get; set; }
        public int? CollectedBy { get; set; }   // filled when worker stows them back
        public int ReturnedBy { get; set; }     // supervisor who processes the return

        public DateTime? ReturnedOn { get; set; }
        public DateTime? ReturnExpectedBy { get; set; }

        public List<int> DeleteAttachmentIds { get; set; }

        [Required]
        public List<UpdatePPEIssueItemDTO> PPEItems { get; set; }
        /// <summary>
        /// NewPPEItems uses the create item shape, which has no issued-item id, while PPEItems
        /// entries address existing lines through PPEIssuedItemId.
        /// </summary>
        public List<CreatePPEIssueItemDTO> NewPPEItems { get; set; }
        public List<int> DeleteIssuedItemIds { get; set; }
        /// <summary>
        /// The error message is given as an uppercase key, like the item-name length messages on
        /// the PPE item models.
        /// </summary>
        [Required(ErrorMessage = "PPE_ISSUANCE_STATUS_ID_REQUIRED")]
        public int PpeIssuanceStatusId { get; set; }
        public int? IssuedTo { get; set; }
    }


    public class UpdatePPEIssueItemDTO
    {
        public int PPEIssuedItemId { get; set; }
        public int PPEIssueId { get; set; }
        public int PPEItemId { get; set; }
        public string PPEItemComments { get; set; }
        public ReturnedStatus ReturnedStatus { get; set; }
        public string PpeVariant { get; set; }
        public DateTime? ReturnedOn { get; set; }
        public DateTime? PpeDueDate { get; set; }
    }

    public class PPEIssueAttachmentDBO
    {
        public int Id { get; set; }
        /// <summary>
        /// EntityType together with EntityId identifies the owner; the same attachment type also
        /// appears on PPEItemDBO through PPEItemAttachment.
        /// </summary>
        public PPEEntityType EntityType { get; set; }
        public int EntityId { get; set; }
        public string AttachmentType { get; set; }
        public string FilePath { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus? Status { get; set; }
    }
    /// <summary>
    /// Most criteria are lists so several values can be matched at once; the user id lists hold
    /// nullable ints, and paging, sorting and a date range sit beside them.
    /// </summary>
    public class PPEIssueFilter
    {
        public List<int?> IssuedTo { get; set; }
        public List<int?> IssuedBy { get; set; }
        public List<int?> CollectedBy { get; set; }
        
        public List<int?> ReturnedBy { get; set; }

        public List<int> SiteId { get; set; }
        public int? PtwId { get; set; }
        public int OrganisationId { get; set; }

        public DateTime? IssuedTime { get; set; }
        public DateTime? ReturnedTime { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string SearchTerm { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }

        public List<PPEIssueStatus> PPEIssueStatus { get; set; }
        public List<int> PpeIssuanceStatusIds { get; set; }
        public List<int> PpeItemIds { get; set; }
        public int? UserId { get; set; }
        public List<string> Column { get; set; }
        public List<int> CreatedBy { get; set; }
    }
}
