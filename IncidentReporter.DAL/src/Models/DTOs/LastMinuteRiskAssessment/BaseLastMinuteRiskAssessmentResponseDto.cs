using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment
{
    /// <summary>
    /// Base DTO for Last Minute Risk Assessment responses.
    /// Contains common fields shared across all LMRA API responses (detail, search, bulk, risk-trend).
    /// Mirrors the database schema (IR_lastminuteriskassessment JOIN IR_lastminuteriskassessmentstatus JOIN IR_categories).
    /// </summary>
    public class BaseLastMinuteRiskAssessmentResponseDto
    {
        /// <summary>
        /// Gets or sets the LMRA identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier (UUID) for the LMRA.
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
        /// Gets or sets the user ID of the person who initiated the LMRA.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets the name of the user who initiated the LMRA.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Gets or sets the LMRA status identifier.
        /// </summary>
        public int LastMinuteRiskAssessmentStatusId { get; set; }

        /// <summary>
        /// Gets or sets the LMRA status name.
        /// </summary>
        public string LastMinuteRiskAssessmentStatusName { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the LMRA was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the LMRA was last modified.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the user ID of the person who created the LMRA.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the user ID of the person who last modified the LMRA.
        /// </summary>
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the record status for the LMRA.
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the map containing user details for chain of actors (userId -> firstName + lastName).
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Gets or sets the list of associated modules for the LMRA.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }
}
