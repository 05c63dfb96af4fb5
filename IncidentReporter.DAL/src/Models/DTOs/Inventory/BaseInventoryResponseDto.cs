/*
 * Carries one inventory record back to callers: a name, a list of SiteDto entries in place of a
 * single site, category, initiator and status ids with display names, plus audit stamps, a
 * RecordStatus value and linked module records.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Inventory
{
    public class BaseInventoryResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string InventoryName { get; set; }
        public int OrganisationId { get; set; }
        public List<SiteDto> Sites { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int InitiatedBy { get; set; }
        public string InitiatedByName { get; set; }
        public int InventoryStatusId { get; set; }
        public string InventoryStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        /// <summary>
        /// Initialised to an empty map, so code can add or read user names without a null check.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
    }
}
