using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.HealthV2
{
    /// <summary>
    /// The columns of a version two health request shared by its list and detail responses.
    /// </summary>
    public class BaseHealthV2ResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string HealthStateName { get; set; }
        public int? HealthStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int CreatedById { get; set; }
        public string CreatedByName { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Filled only when the associated modules are asked for.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }
}
