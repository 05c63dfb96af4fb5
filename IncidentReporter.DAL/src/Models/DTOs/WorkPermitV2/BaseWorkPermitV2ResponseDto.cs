using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// Base DTO for WorkPermit V2 responses.
    /// </summary>
    public class BaseWorkPermitV2ResponseDto
    {
        /// <summary>Gets or sets the entity identifier.</summary>
        public int Id { get; set; }

        /// <summary>Gets or sets the unique identifier (UUID).</summary>
        public string Uid { get; set; }

        /// <summary>Gets or sets the organisation identifier.</summary>
        public int OrganisationId { get; set; }

        /// <summary>Gets or sets the site identifier.</summary>
        public int SiteId { get; set; }

        /// <summary>Gets or sets the site name.</summary>
        public string SiteName { get; set; }

        /// <summary>Gets or sets the user ID of the initiator.</summary>
        public int InitiatedBy { get; set; }

        /// <summary>Gets or sets the initiator name.</summary>
        public string InitiatedByName { get; set; }

        /// <summary>Gets or sets the due date.</summary>
        public DateTime? DueDate { get; set; }

        /// <summary>Gets or sets the permit start date.</summary>
        public DateTime StartDate { get; set; }

        /// <summary>Gets or sets the permit end date.</summary>
        public DateTime EndDate { get; set; }

        /// <summary>Gets or sets the current status identifier.</summary>
        public int WorkPermitStatusId { get; set; }

        /// <summary>Gets or sets the current status name.</summary>
        public string WorkPermitStatusName { get; set; }

        /// <summary>Gets or sets the creation date time.</summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>Gets or sets the last modified date time.</summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>Gets or sets the creator user ID.</summary>
        public int CreatedBy { get; set; }

        /// <summary>Gets or sets the modifier user ID.</summary>
        public int ModifiedBy { get; set; }

        /// <summary>Gets or sets the record status.</summary>
        public RecordStatus Status { get; set; }

        /// <summary>Gets or sets the parent entity ID in the renewal chain.</summary>
        public int? ParentEntityId { get; set; }

        /// <summary>Gets or sets the root entity ID in the renewal chain.</summary>
        public int? RootEntityId { get; set; }

        /// <summary>Gets or sets the renewal count within the chain.</summary>
        public int RenewalCount { get; set; }

        /// <summary>Gets or sets a value indicating whether this permit has been renewed.</summary>
        public bool IsRenewed { get; set; }

        /// <summary>Gets or sets the ID of the renewed entity, if any.</summary>
        public int? RenewedEntityId { get; set; }

        /// <summary>Gets or sets the closed on date time, if the permit is closed.</summary>
        public DateTime? ClosedOn { get; set; }

        /// <summary>Gets or sets the display text of the closed on date time.</summary>
        public string ClosedOnDisplay { get; set; }

        /// <summary>Gets or sets the renewal deadline, if applicable.</summary>
        public DateTime? RenewalDeadline { get; set; }

        /// <summary>Gets or sets a value indicating whether a renewal can be initiated.</summary>
        public bool CanRenew { get; set; }

        /// <summary>Gets or sets the list of category IDs associated with this permit.</summary>
        public List<int> CategoryIds { get; set; }

        /// <summary>Gets or sets the list of category names.</summary>
        public List<string> CategoryNames { get; set; }

        /// <summary>Gets or sets the concatenated category name string.</summary>
        public string CategoryNameString { get; set; }

        /// <summary>Gets or sets the department name, if determined.</summary>
        public string DepartmentName { get; set; }

        /// <summary>Gets or sets the list of associated modules for this permit.</summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }

        /// <summary>Gets or sets the comma-separated display name of user(s) who are pending with/need to take action.</summary>
        public string PendingWith { get; set; }

        /// <summary>Gets or sets the display name of the next stage status.</summary>
        public string NextStatus { get; set; }
    }
}
