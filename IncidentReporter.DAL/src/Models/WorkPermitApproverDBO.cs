/*
 * Stores one approver on a permit, with order, level, approval flag and audit fields.
 */
using Newtonsoft.Json;
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitApproverDBO
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public int? MimetoRoleId { get; set; }
        public int UserId { get; set; }
        public int WorkPermitStatusId { get; set; }
        public DateTime? ActionDate { get; set; }
        public bool IsApproved { get; set; }
        public int Sequence { get; set; }
        public ApproverLevel ApproverLevel { get; set; }
        /// <summary>
        /// Holds the level as text beside the ApproverLevel enum, and nothing here keeps the two in
        /// step.
        /// </summary>
        public string ApproverLevelString { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Newtonsoft skips IsReAssigned when writing or reading JSON, so it never appears in the
        /// JSON payload.
        /// </summary>
        [JsonIgnore]
        public bool IsReAssigned { get; set; }
    }
}
