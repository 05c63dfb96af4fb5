using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.BreakdownMaintenance
{
    /// <summary>
    /// Base DTO for Breakdown/Maintenance responses.
    /// Contains common fields shared across all Breakdown/Maintenance API responses (detail, search, bulk).
    /// Mirrors the database schema (IR_breakdownmaintenance JOIN IR_breakdownmaintenancestatus JOIN IR_categories).
    /// </summary>
    public class BaseBreakdownMaintenanceResponseDto
    {
        /// <summary>
        /// Gets or sets the breakdown/maintenance identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier (UUID) for the breakdown/maintenance.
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
        /// Gets or sets the user ID of the person who initiated the breakdown/maintenance.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets the name of the user who initiated the breakdown/maintenance.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Due date of the breakdown/maintenance record. It is nullable, so a record with no due
        /// date reads as null rather than DateTime.MinValue. Unlike InspectionV2 and safety alerts,
        /// which carry the due date as a string, this stays a DateTime, so any display formatting
        /// must happen where the DTO is consumed.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets the breakdown/maintenance status identifier.
        /// </summary>
        public int BreakdownMaintenanceStatusId { get; set; }

        /// <summary>
        /// Gets or sets the breakdown/maintenance status name.
        /// </summary>
        public string BreakdownMaintenanceStatusName { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the breakdown/maintenance was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the breakdown/maintenance was last modified.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the user ID of the person who created the record.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the user ID of the person who last modified the record.
        /// </summary>
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the record status for the breakdown/maintenance.
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the map containing user details for chain of actors (userId -> firstName + lastName).
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Gets or sets the list of associated modules for the breakdown/maintenance record.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }
}
