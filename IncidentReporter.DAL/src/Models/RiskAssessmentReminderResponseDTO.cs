/*
 * Summarises one risk assessment for a reminder: its ids, organisation, creation time, and type,
 * site and creator names.
 */
using System;
namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentReminderResponseDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public string TypeName { get; set; }
        public string SiteName { get; set; }
        public string CreatedByName { get; set; }
    }
}
