/*
 * Collects the creator, category, state-type, site, date, paging, search, sorting, column and
 * association filters for listing audits. Every member is nullable or a reference type, so any
 * filter left out arrives as null.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  public class AuditV2FilterParamDto
  {
    public List<int> CreatedBy { get; set; }
    public List<int> CategoryIds { get; set; }
    public List<int> AuditStateTypeIds { get; set; }
    public List<int> SiteIds { get; set; }
    public DateTime? ToDate { get; set; }
    public DateTime? FromDate { get; set; }
    /// <summary>
    /// PageNumber and PageLimit are nullable, so a request may omit paging altogether.
    /// </summary>
    public int? PageNumber { get; set; }
    public int? PageLimit { get; set; }
    public string SearchTerm { get; set; }
    public List<string> SortingColumn { get; set; }
    public List<string> SortingOrder { get; set; }
    public List<string> Columns { get; set; }

    /// <summary>Module-association filters.</summary>
    public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
  }
}
