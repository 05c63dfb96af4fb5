/*
 * Clarification records. The stored row links a kaizen, an approver and a user, and holds the
 * question, its answer, a status as both enum and string, and audit fields. The list shape adds
 * display names for the requester and the answerer.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenClarificationDBO
    {
        public int Id {get;set;}
        public int SafetyKaizenId {get;set;}
        public int ApproverId {get;set;}
        public int UserId {get;set;}
        public string Clarification {get;set;}
        public string Answer {get;set;}
        public SafetyKaizenClarificationStatusEnum ClarificationStatus {get;set;}
        public string ClarificationStatusString {get;set;}
        public int? ClarifiedBy {get;set;}
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status {get;set;}
    }

    public class SafetyKaizenClarificationListDTO
    {
        public int Id {get;set;}
        public int RequestedBy {get;set;}
        public string RequestedByName {get;set;}
        public DateTime RequestedOn {get;set;}
        public string Clarification {get;set;}
        public string Answer {get;set;}
        /// <summary>
        /// Non-nullable, so an entry with no answer reports 0 here while AnsweredOn stays null.
        /// </summary>
        public int AnsweredBy {get;set;}
        public string AnsweredByName {get;set;}
        public DateTime? AnsweredOn {get;set;}
    }
}
