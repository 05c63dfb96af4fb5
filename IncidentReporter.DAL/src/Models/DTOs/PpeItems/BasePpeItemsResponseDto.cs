/*
 * Describes one PpeItems record as returned to callers: identity, organisation, site, category,
 * initiator, status, audit fields, user names and linked module records.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.PpeItems
{
    public class BasePpeItemsResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int InitiatedBy { get; set; }
        public string InitiatedByName { get; set; }
        public int PpeItemsStatusId { get; set; }
        public string PpeItemsStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so entries can be added without a null check;
        /// AssociatedModules below has no initializer and starts null.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }
}
