/*
 * Carries the options for listing or exporting SafetyCommitteeMeeting records: filter id lists, a
 * date window, paging, free-text search and sorting. It implements only the export filter
 * interface, not the list one.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyCommitteeMeeting
{
    public class SafetyCommitteeMeetingFilterParamDto : IV2ModuleExportFilter
    {
        public List<int> InitiatedBy { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> SafetyCommitteeMeetingStatusId { get; set; }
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
