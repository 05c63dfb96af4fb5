using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Record of one validation round on a permit. It keeps the permit data before and after an
    /// edit as strings, plus who requested, issued, approved or rejected it and when. The
    /// Validation* name, mobile and coordinate fields are copies that travel with the row, so they
    /// stay readable without joining to the user table. Every actor and time field is nullable
    /// because a row can exist before any of those steps has happened.
    /// </summary>
    public class PtwValidationDBO
    {
        /// <summary>
        /// Primary key of PtwValidationDBO
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// PTW id from IRPermitToWork table
        /// </summary>
        public int PtwId { get; set; }

        /// <summary>
        /// Issue requested user id from core.User table
        /// </summary>
        public int? RequestedBy { get; set; }

        /// <summary>
        /// Issue requested time
        /// </summary>
        public DateTime? RequestedOn { get; set; }

        /// <summary>
        /// Ptw data before edit
        /// </summary>
        public string PtwPreviousData { get; set; }

        /// <summary>
        /// New ptw data
        /// </summary>
        public string PtwData { get; set; }

        /// <summary>
        /// Created Time
        /// </summary>
        public DateTime? CreatedOn { get; set; }

        /// <summary>
        /// Created By User Id
        /// </summary>
        public int? CreatedBy { get; set; }

        /// <summary>
        /// Issued by user Id
        /// </summary>
        public int? IssuedBy { get; set; }

        /// <summary>
        /// Issued on time
        /// </summary>
        public DateTime? IssuedOn { get; set; }

        /// <summary>
        /// Approved by user Id
        /// </summary>
        public int? ApprovedBy { get; set; }

        /// <summary>
        /// Approved on time
        /// </summary>
        public DateTime? ApprovedOn { get; set; }

        /// <summary>
        /// Rejected by user Id
        /// </summary>
        public int? RejectedBy { get; set; }

        /// <summary>
        /// Rejected on time
        /// </summary>
        public DateTime? RejectedOn { get; set; }

        /// <summary>
        /// Last updated time
        /// </summary>
        public DateTime? UpdatedOn { get; set; }

        /// <summary>
        /// Last updated by user Id
        /// </summary>
        public int? UpdatedBy { get; set; }

        /// <summary>
        /// PTW validation status (reanable only for approved or rejected one)
        /// </summary>
        public WorkPermitStatus? ValidationStatus { get; set; }

        /// <summary>
        /// PTW rejected reason
        /// </summary>
        [StringLength(1000, ErrorMessage = "REJECTION_REASON_MAX_LENGTH_EXCEEDED")]
        public string RejectionReason { get; set; }

        /// <summary>
        /// PTW validation requested by
        /// </summary>
        public int? ValidationRequestedBy { get; set; }

        /// <summary>
        /// PTW validation requested time
        /// </summary>
        public DateTime? ValidationRequestedOn { get; set; }

        /// <summary>
        /// PTW validation requested by user name
        /// </summary>
        public string ValidationRequestedByName { get; set; }

        /// <summary>
        /// PTW validation requested by user mobile number
        /// </summary>
        public string ValidationRequestedByMobileNumber { get; set; }

        /// <summary>
        /// PTW validation issued by user
        /// </summary>
        public int? ValidationIssuedBy { get; set; }

        /// <summary>
        /// PTW validation issued time
        /// </summary>
        public DateTime? ValidationIssuedOn { get; set; }

        /// <summary>
        /// PTW validation issued by user name
        /// </summary>
        public string ValidationIssuedByName { get; set; }

        /// <summary>
        /// PTW validation issued by user mobile number
        /// </summary>
        public string ValidationIssuedByMobileNumber { get; set; }

        /// <summary>
        /// PTW validation approved by user id
        /// </summary>
        public int? ValidationApprovedBy { get; set; }

        /// <summary>
        /// PTW validation approved time
        /// </summary>
        public DateTime? ValidationApprovedOn { get; set; }

        /// <summary>
        /// PTW validation approved by user name
        /// </summary>
        public string ValidationApprovedByName { get; set; }

        /// <summary>
        /// PTW validation approved by user mobile number
        /// </summary>
        public string ValidationApprovedByMobileNumber { get; set; }

        /// <summary>
        ///PTW validation rejected by user id
        /// </summary>
        public int? ValidationRejectedBy { get; set; }

        /// <summary>
        /// PTW validation rejected time
        /// </summary>
        public DateTime? ValidationRejectedOn { get; set; }

        /// <summary>
        /// PTW validation rejected by user name
        /// </summary>
        public string ValidationRejectedByName { get; set; }

        /// <summary>
        /// PTW validation rejected by user mobile number
        /// </summary>
        public string ValidationRejectedByMobileNumber { get; set; }

        /// <summary>
        /// Assigned issuer user id
        /// </summary>
        public int? IssuerAssignedTo { get; set; }

        /// <summary>
        /// Assigned approver user id
        /// </summary>
        public int? ApproverAssignedTo { get; set; }

        /// <summary>
        /// other users involved
        /// </summary>
        public List<PtwUsersInvolved> CurrentOtherUsersInvolved { get; set; }

        /// <summary>
        /// All users involved current value
        /// </summary>
        public List<PtwUsersInvolved> CurrentUsersInvolved { get; set; }

        /// <summary>
        /// PTW validation requested by lat
        /// </summary>
        public decimal? ValidationRequestedLatitude { get; set; }

        /// <summary>
        /// PTW validation requested by long
        /// </summary>
        public decimal? ValidationRequestedLongitude { get; set; }

        /// <summary>
        /// PTW validation issued by lat
        /// </summary>
        public decimal? ValidationIssuedLatitude { get; set; }

        /// <summary>
        /// PTW validation issued by long
        /// </summary>
        public decimal? ValidationIssuedLongitude { get; set; }

        /// <summary>
        /// PTW validation approved by lat
        /// </summary>
        public decimal? ValidationApprovedLatitude { get; set; }

        /// <summary>
        /// PTW validation approved by long
        /// </summary>
        public decimal? ValidationApprovedLongitude { get; set; }
    }
}
