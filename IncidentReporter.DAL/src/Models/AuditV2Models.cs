/*
 * Holds one audit v2 record: its state, category, site, optional start and end dates, and its
 * allocation settings.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditV2Dbo
    {
        public int Id { get; set; }
        /// <summary>
        /// AllocationAvailabilityChecks and AllocationBookedStateIds are kept as raw strings, not
        /// lists. AllocationOneAuditPerDay is a plain flag.
        /// </summary>
        public string AllocationAvailabilityChecks { get; set; }
        public string AllocationBookedStateIds { get; set; }
        public bool AllocationOneAuditPerDay { get; set; }
        public string AuditState { get; set; }
        public int AuditStateTypeId { get; set; }
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// EndDate and StartDate are nullable, so an audit can have no scheduled window.
        /// </summary>
        public DateTime? EndDate { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public DateTime? StartDate { get; set; }
        public RecordStatus Status { get; set; }
        public string Uid { get; set; }
    }
}
