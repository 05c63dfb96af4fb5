/*
 * Collects optional criteria for listing inventory records, including explicit inventory ids and a
 * single asset id alongside the usual initiator, category, status, site, date, paging, search,
 * sort and association filters. Unlike the other modules' filters, it has no pending-with-me
 * switch. It also declares SiteDto, the id-and-name pair that BaseInventoryResponseDto holds a
 * list of.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Inventory
{
    public class InventoryFilterParamDto
    {
        public List<int> InventoryIds { get; set; }
        public int? AssetId { get; set; } // Filter inventory by specific asset
        public List<int> InitiatedBy { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> InventoryStatusId { get; set; }
        public List<int> SiteIds { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
    }
    
    public class SiteDto
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }
}
