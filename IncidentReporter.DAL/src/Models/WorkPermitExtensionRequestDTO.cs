/*
 * Carries a request to extend a work permit, with dates, a duration, the handover user, JSON
 * checks, an extension status and the approvers. HandoverUserId is a plain int, so if it is
 * omitted it arrives as 0.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitExtensionRequestDTO
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? Duration { get; set; }
        public int HandoverUserId { get; set; }
        public string JobPerformerName { get; set; }
        public JToken ExtensionChecks { get; set; }
        public int ExtensionStatus {get;set;}
        public List<WorkPermitApproverRequestDTO> Approvers { get; set; }
    }
}
