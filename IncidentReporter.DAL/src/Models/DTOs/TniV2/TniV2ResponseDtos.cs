/*
 * Response shapes for TNI V2 records. A base class holds the shared fields, and TniV2ResponseDto
 * extends it with Checks. A list wrapper carries those derived items with a total count.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.TniV2
{
    // Core response fields shared by all TNI V2 list items.
    public class BaseTniV2ResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// An int id paired with its display name in TniStatusName.
        /// </summary>
        public int TniStatusId { get; set; }
        public string TniStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// No initializer, so this is null unless it is set.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }

    /// <summary>
    /// Wrapper returned by the list GET endpoint.
    /// </summary>
    public class TniV2ListResponseDto
    {
        /// <summary>
        /// Typed as the derived DTO so each list item can include Checks.
        /// </summary>
        public List<TniV2ResponseDto> Tnis { get; set; }
        public int TotalRecords { get; set; }
    }
}
