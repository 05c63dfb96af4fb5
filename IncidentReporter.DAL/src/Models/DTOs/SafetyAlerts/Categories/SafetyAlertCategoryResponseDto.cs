/*
 * Category read model that adds a list of site ids to the fields of
 * BaseSafetyAlertsCategoryResponseDto. The fields are declared again rather than inherited, so
 * neither type is assignable to the other.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts.Categories
{
    public class SafetyAlertCategoryResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public List<int> SiteIds { get; set; }
    }
}
