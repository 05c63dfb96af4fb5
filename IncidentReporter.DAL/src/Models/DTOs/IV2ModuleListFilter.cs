/*
 * Extends the export filter with listing criteria: initiator ids, an optional date range, a search
 * term, separate sort column and sort order lists, association filters, and a pending-with-me
 * switch with its ids.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs
{
    public interface IV2ModuleListFilter : IV2ModuleExportFilter
    {
        List<int> InitiatedBy { get; set; }
        DateTime? FromDate { get; set; }
        DateTime? ToDate { get; set; }
        string SearchTerm { get; set; }
        List<string> SortingColumn { get; set; }
        List<string> SortingOrder { get; set; }
        List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
        bool ShowPendingWithMe { get; set; }
        List<int> PendingWithMeIds { get; set; }
    }
}
