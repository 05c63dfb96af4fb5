using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.InspectionV2
{
    /// <summary>
    /// Base DTO for InspectionV2 responses.
    /// Contains common fields shared across all InspectionV2 API responses (detail, search, bulk).
    /// Mirrors the database schema (IR_inspections JOIN IR_inspectionstatus JOIN IR_categories).
    /// </summary>
    public class BaseInspectionV2ResponseDto
    {
        /// <summary>
        /// Gets or sets the inspection identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier (UUID) for the inspection.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Gets or sets the organisation identifier.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets the site identifier.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the site name.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets the category (template) identifier.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the category name.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets the user ID of the person who initiated the inspection.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets the name of the user who initiated the inspection.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Gets or sets the inspection status identifier.
        /// </summary>
        public int InspectionStatusId { get; set; }

        /// <summary>
        /// Gets or sets the inspection status name.
        /// </summary>
        public string InspectionStatusName { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the inspection was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the inspection was last modified.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the user ID of the person who created the inspection.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the user ID of the person who last modified the inspection.
        /// </summary>
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the record status for the inspection.
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the list of associated modules for the inspection.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }

        /// <summary>
        /// Gets or sets the map containing user details for chain of actors (userId -> firstName + lastName).
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Gets or sets the comma-separated display name(s) of current pending actor(s).
        /// </summary>
        public string PendingWith { get; set; }

        /// <summary>
        /// Gets or sets the due date of the inspection.
        /// </summary>
        public string DueDate { get; set; }

        /// <summary>
        /// Gets or sets the resolved hierarchy node paths for this inspection's site.
        /// Each path is a slash-separated node name (e.g., "ABC Zone/XYZ Division/MNO department").
        /// </summary>
        public List<string> HierarchyPaths { get; set; }
    }
}
