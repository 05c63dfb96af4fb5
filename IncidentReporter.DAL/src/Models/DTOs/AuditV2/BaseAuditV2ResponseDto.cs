using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
    /// <summary>
    /// The columns of a version two audit shared by its list and detail responses.
    /// </summary>
    public class BaseAuditV2ResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string AuditState { get; set; }
        public int? AuditStateTypeId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Filled only when the associated modules are asked for.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }
}
