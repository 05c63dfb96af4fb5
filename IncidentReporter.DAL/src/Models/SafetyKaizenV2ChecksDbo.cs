using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>A row of safety_kaizen_v2_checks: the checks, action history and list-page values of one kaizen.</summary>
    public class SafetyKaizenV2ChecksDbo
    {
        public int Id { get; set; }
        public int SafetyKaizenV2Id { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
