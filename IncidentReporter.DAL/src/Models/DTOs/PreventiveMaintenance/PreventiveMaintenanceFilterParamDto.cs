/*
 * Filter, search, paging and sorting options for listing preventive maintenance records; every
 * list and nullable value can be left null.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance
{
    public class PreventiveMaintenanceFilterParamDto
    {
        public List<int> InitiatedBy { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> SiteIds { get; set; }
        public List<string> States { get; set; }
        public List<int> MaintenanceStatusId { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }
        /// <summary>
        /// Page number and size are nullable, so a request that omits them leaves both null rather
        /// than zero.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? PageSize { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }        
        /// <summary>
        /// Defaults to false when omitted.
        /// </summary>
        public bool ShowPendingWithMe { get; set; }
        public List<int> PendingWithMeIds { get; set; }
    }
}
