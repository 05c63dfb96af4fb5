/*
 * Flat response shape for one safety alert, with identifiers, audit fields, display names and
 * payloads; it is the element type of the safety alert list.
 */
using System;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts
{
    public class BaseSafetyAlertResponseDto
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int SiteId { get; set; }

        public int CategoryId { get; set; }

        public string Uid { get; set; }

        public string Description { get; set; }

        public string AlertState { get; set; }

        public string ReportedBy { get; set; }

        /// <summary>
        /// Alert time and due date are held as text, unlike the DateTime audit fields below.
        /// </summary>
        public string AlertTimestamp { get; set; }

        public string DueDate { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public RecordStatus Status { get; set; }

        public string LocationName { get; set; }

        public string CategoryName { get; set; }

        /// <summary>
        /// Action data is plain text here, while list-page settings stay untyped.
        /// </summary>
        public string ActionChecks { get; set; }

        public dynamic ListPageChecks { get; set; }
    }
}
