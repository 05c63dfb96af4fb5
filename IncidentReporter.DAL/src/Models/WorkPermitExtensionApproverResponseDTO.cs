/*
 * Returns an extension approver to callers, with the user's name added and ApproverLevel given as
 * a string rather than an enum. ApprovedOn is nullable and may be empty.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitExtensionApproverResponseDTO
    {
        public int Id { get; set; }
        public int ExtensionId { get; set; }
        public int WorkPermitId { get; set; }
        public int? MimetoRoleId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public bool IsApproved { get; set; }
        public int Sequence { get; set; }
        public string ApproverLevel { get; set; }
        public DateTime? ApprovedOn { get; set; }
    }
}
