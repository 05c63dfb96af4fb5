/*
 * Collects the optional criteria for listing consequence management records: id lists for
 * initiator, category, status and site, a date range, paging, a search term, separate lists of
 * sort columns and sort orders, and filters on associated modules.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ConsequenceManagement
{
    public class ConsequenceManagementFilterParamDto
    {
        public List<int> InitiatedBy { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> ConsequenceManagementStatusId { get; set; }
        public List<int> SiteIds { get; set; }
        /// <summary>
        /// The only member that is not nullable, so it is false when left unset; every other
        /// criterion stays null until assigned.
        /// </summary>
        public bool ShowPendingWithMe { get; set; } = false;
        public List<int> PendingWithMeIds { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
    }
}
