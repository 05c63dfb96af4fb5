using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.PmcV2
{
    // Core response fields shared by all V2 list items. Uses int foreign keys as requested.
    public class BasePmcV2ResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// InitiatedBy is an int separate from CreatedBy, and its name is resolved into
        /// InitiatedByName.
        /// </summary>
        public int InitiatedBy { get; set; }
        public string InitiatedByName { get; set; }
        /// <summary>
        /// Null when no due date was given at creation.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public int PmcStatusId { get; set; }
        public string PmcStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Maps individual UserIds to their corresponding first names to resolve all state actors.
        /// Includes both initiators and multiple approvers (primary and alternates).
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
        public RecordStatus Status { get; set; }
        /// <summary>
        /// May be null when not loaded.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }

    /// <summary>
    /// Wrapper returned by the list GET endpoint.
    /// </summary>
    public class PmcV2ListResponseDto
    {
        public List<PmcV2ResponseDto> PmcList { get; set; }
        /// <summary>
        /// Count across all pages.
        /// </summary>
        public int TotalRecords { get; set; }
    }
}
