/*
 * Read model for a safety alert category with audit fields and record status; it has the same
 * fields as SafetyAlertCategoryResponseDto except the site id list.
 */
using System;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts.Categories
{
    public class BaseSafetyAlertsCategoryResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
