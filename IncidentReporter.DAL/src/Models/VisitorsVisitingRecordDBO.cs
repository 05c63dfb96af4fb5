/*
 * Stores one visit request with visitor details, host, approver, status and check-in/out stamps.
 * Data annotations validate the caller-supplied fields and report errors as message keys.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class VisitorsVisitingRecordDBO
    {
        public int Id { get; set; }
        public string VisitUid { get; set; }
        /// <summary>
        /// Required rejects null, empty and whitespace-only names, and StringLength caps the name
        /// at 50, so a 51-character name fails with the max-length key.
        /// </summary>
        [Required(ErrorMessage = "VISITOR_NAME_REQUIRED")]
        [StringLength(50, ErrorMessage = "VISITOR_NAME_MAX_LENGTH_REACHED")]
        public string VisitorName { get; set; }
        [Required(ErrorMessage = "VISITOR_MOBILE_NUMBER_IS_REQUIRED")]
        [StringLength(20, ErrorMessage = "MOBILE_NUMBER_MAX_LENGTH_EXCEEDED")]
        public string VisitorMobileNumber { get; set; }
        public string VisitorPhoto { get; set; }
        [Required(ErrorMessage = "VISIT_TYPE_IS_REQUIRED")]
        public int VisitType { get; set; }
        [Required(ErrorMessage = "SITE_ID_IS_REQUIRED")]
        public int SiteId { get; set; }
        public int OrganisationId { get; set; }
        [Required(ErrorMessage = "PERSON_TO_VISIT_IS_REQUIRED")]
        public int PersonToVisitUserId { get; set; }
        /// <summary>
        /// VisitorCount is a number while OtherVisitorsNames is free text, and nothing here checks
        /// one against the other.
        /// </summary>
        [Required(ErrorMessage = "VISITOR_COUNT_IS_REQUIRED")]
        public int VisitorCount { get; set; }
        public string OtherVisitorsNames { get; set; }
        public DateTime? VisitorEntryTime { get; set; }
        public DateTime? VisitorExpectedExitTime { get; set; }
        /// <summary>
        /// A purpose of 1001 characters fails, and StringLength sets no minimum here.
        /// </summary>
        [Required(ErrorMessage = "PURPOSE_OF_VISIT_IS_REQUIRED")]
        [StringLength(1000, ErrorMessage = "PURPOSE_OF_VISIT_MAX_LIMIT_REACHED")]
        public string PurposeOfVisit { get; set; }
        public bool IsInductionDone { get; set; }
        [Required(ErrorMessage = "VISIT_APPROVED_BY_IS_REQUIRED")]
        public int VisitApprovedBy { get; set; }
        public VisitStatus VisitRequestStatus { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// The check-in and check-out pairs are nullable, so each stays null until it is recorded.
        /// </summary>
        public int? CheckedInBy { get; set; }
        public DateTime? CheckedInAt { get; set; }
        public int? CheckedOutBy { get; set; }
        public DateTime? CheckedOutAt { get; set; }
    }
}
