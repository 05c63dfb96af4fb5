/*
 * Exposes an investigation approver to callers, with the approval level as a string rather than
 * the enum used in the stored approver model.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationApproverDTO
    {
        public int Id { get; set; }
        public int MimetoRoleId { get; set; }
        public int? UserId { get; set; }
        public bool IsApproved { get; set; }
        public DateTime? ActionDate { get; set; }
        public int Sequence { get; set; }
        public string LevelOfApprover { get; set; }
        public string ApproverName { get; set; }
    }
}
