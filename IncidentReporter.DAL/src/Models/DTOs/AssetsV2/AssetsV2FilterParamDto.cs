/*
 * Carries the options for listing or exporting AssetsV2 records: filter id lists, a date window,
 * paging, free-text search and sorting. It implements both module filter interfaces, so one
 * instance can be passed to list and export calls alike.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AssetsV2
{
    public class AssetsV2FilterParamDto : IV2ModuleListFilter, IV2ModuleExportFilter
    {
        public List<int> InitiatedBy { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> AssetsV2StatusId { get; set; }
        public List<int> SiteIds { get; set; }
        /// <summary>
        /// Both date bounds are nullable, so an unset bound stays null rather than
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
        public bool ShowPendingWithMe { get; set; }
        public List<int> PendingWithMeIds { get; set; }
    }
}
