/*
 * Returns an extension with its approvers. The checks appear both as a JSON token and as a string,
 * and nothing here keeps the two in sync. Unlike the request, HandoverUserId is nullable here.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitExtensionResponseDTO
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? Duration { get; set; }
        public int? HandoverUserId { get; set; }
        public string JobPerformerName { get; set; }
        public JToken ExtensionChecks { get; set; }
        public string ExtensionChecksString { get; set; }
        public int ExtensionStatus {get;set;}
        
        public List<WorkPermitExtensionApproverResponseDTO> Approvers { get; set; }
    }
}
