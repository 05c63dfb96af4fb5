using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.VisitorManagement
{
    /// <summary>
    /// Base DTO for Visitor Management responses.
    /// Contains common fields shared across all Visitor Management API responses (detail, search, bulk).
    /// Mirrors the database schema (IR_visitormanagement JOIN IR_visitorstatus JOIN IR_categories).
    /// </summary>
    public class BaseVisitorManagementResponseDto
    {
        /// <summary>
        /// Gets or sets the visitor management identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier (UUID) for the visitor management record.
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
        /// Gets or sets the user ID of the person who initiated the visitor management record.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets the name of the user who initiated the visitor management record.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Gets or sets the visitor management status identifier.
        /// </summary>
        public int VisitorStatusId { get; set; }

        /// <summary>
        /// Gets or sets the visitor management status name.
        /// </summary>
        public string VisitorStatusName { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was last modified.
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
        /// Gets or sets the record status for the visitor management record.
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the list of associated modules for the visitor management record.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }

        /// <summary>
        /// User ID of the visitor.
        /// </summary>
        public int? VisitorUserId { get; set; }

        /// <summary>
        /// User ID of the person to visit.
        /// </summary>
        public int? PersonToVisitUserId { get; set; }

        /// <summary>
        /// Full name of the person to visit.
        /// </summary>
        public string PersonToVisitName { get; set; }

        /// <summary>
        /// Induction score percentage.
        /// </summary>
        public decimal? InductionScore { get; set; }

        /// <summary>
        /// Induction result string (e.g. "55.00, Pass").
        /// </summary>
        public string InductionResult { get; set; }

        /// <summary>
        /// Induction status (e.g. "Passed", "Failed").
        /// </summary>
        public string InductionStatus { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the gate OTP has been verified.
        /// </summary>
        public bool IsGateOtpVerified { get; set; }
    }
}
