/*
 * Collects optional criteria for listing ToolboxTalk records: initiator, category, status and site
 * id lists, a date range, paging, a search term, separate sort column and sort order lists, and
 * filters on associated modules.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ToolboxTalk
{
    public class ToolboxTalkFilterParamDto
    {
        public List<int> InitiatedBy { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> ToolboxTalkStatusId { get; set; }
        public List<int> SiteIds { get; set; }
        /// <summary>
        /// A plain bool defaulting to false; every other criterion stays null until set.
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
