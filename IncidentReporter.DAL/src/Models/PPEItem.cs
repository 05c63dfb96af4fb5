/*
 * Describes protective equipment catalogue items: the stored item row, its per-site assignment
 * rows, the create request, a paged response and a list filter. An item belongs to an organisation
 * and is tied to sites through PPEItemSiteDBO, one row per item and site. The item row also
 * carries site and organisation names, site lists and attachments beside its own columns. The
 * return period is split into separate year, month and day counts.
 */
using IncidentReporter.DAL;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class PPEItemDBO
    {
        //properties
        public int Id { get; set; }
        public int OrganisationId { get; set; }

        /// <summary>
        /// ItemName must be present and at most 255 characters, with an uppercase key as the error
        /// message; CreatePPEItemDTO repeats the same two rules.
        /// </summary>
        [Required]
        [StringLength(255, ErrorMessage = "PPE_ITEM_NAME_MAX_LENGTH_EXCEEDED")]
        public string ItemName { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }

        //enum
        public RecordStatus? Status { get; set; }

        //entities
        public string SiteName { get; set; }
        public string OrganisationName { get; set; }

        public List<PPEIssueAttachmentDBO> PPEItemAttachment { get; set; }

        public string PPEItemDescription { get; set; }
        public List<int> SiteIds { get; set; }
        public List<PPEItemSiteDTO> Sites { get; set; }

        /// <summary>
        /// Three nullable parts, matching Years, Months and Days on the ReturnPeriod request
        /// object.
        /// </summary>
        public int? ReturnPeriodYears { get; set; }
        public int? ReturnPeriodMonths { get; set; }
        public int? ReturnPeriodDays { get; set; }
    }

    public class PPEItemSiteDBO
    {
        public int Id { get; set; }
        public int PPEItemId { get; set; }
        public int SiteId { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Both timestamps default from the UTC clock when the object is built, so a new site row
        /// carries its creation time unless overwritten, and ModifiedOn starts set rather than
        /// null.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
    }


    public class PPEItemSiteDTO
    {
        public int PPEItemId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }

    }

    public class CreatePPEItemDTO
    {

        [Required]
        [StringLength(255, ErrorMessage = "PPE_ITEM_NAME_MAX_LENGTH_EXCEEDED")]
        public string ItemName { get; set; }

        public string PPEItemDescription { get; set; }
        public ReturnPeriod ReturnPeriod { get; set; }
        /// <summary>
        /// Required rejects a null site list but accepts an empty one.
        /// </summary>
        [Required]
        public List<int> SiteIds { get; set; }
        public List<int> DeleteItemAttachmentIds { get; set; }
        public string PpeVariant { get; set; }
    }

    public class ReturnPeriod
    {
        public int? Years { get; set; }
        public int? Months { get; set; }
        public int? Days { get; set; }
    }
    public class PPEItemResponseDTO
    {
        /// <summary>
        /// RecordCount sits beside the page of items so a caller gets one page plus a total.
        /// </summary>
        public List<PPEItemDBO> PPEItems { get; set; }
        public int RecordCount { get; set; }
    }

    public class PPEItemFilter
    {
        public List<int> SiteId { get; set; }
        public string SearchTerm { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

}
