/*
 * Request, filter and query-result shapes for sections, which link to both sites and departments.
 * Each link kind has a details row that carries a display name and an audit row that carries
 * creation values.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // ===== Section Request DTOs =====
    public class CreateSectionRequestDto
    {
        /// <summary>
        /// null! only silences the nullable warning; at run time SectionName is still null until
        /// something sets it.
        /// </summary>
        public string SectionName { get; set; } = null!;
        public string? Description { get; set; }
        public List<int>? SiteIds { get; set; }
        public List<int>? DepartmentIds { get; set; }
    }

    public class UpdateSectionRequestDto
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; } = null!;
        public string? Description { get; set; }
        public List<int>? SiteIds { get; set; }
        public List<int>? DepartmentIds { get; set; }
    }

    public class SectionFilterDto
    {
        public List<int>? SiteIds { get; set; }
        public List<int>? DepartmentIds { get; set; }
        public string? SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// PageNumber and PageSize are plain ints with no default, so an omitted value arrives as
        /// 0.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    // ===== Dapper DB Queries =====
    public class SectionListResult
    {
        public List<SectionDetailsDbo> Sections { get; set; }
        /// <summary>
        /// TotalCount is separate from Sections so that a page can report the full match count.
        /// </summary>
        public int TotalCount { get; set; }
    }

    public class SectionSiteDetailsDbo
    {
        public int SectionId { get; set; }
        public int SiteId { get; set; }
        public string? SiteName { get; set; }
    }

    public class SectionDepartmentDetailsDbo
    {
        public int SectionId { get; set; }
        public int DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
    }

    public class SectionSiteDbo
    {
        public int SectionId { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    /// <summary>
    /// Like the site audit row, this has no department id; it carries only section, organisation
    /// and creation values.
    /// </summary>
    public class SectionDepartmentDbo
    {
        public int SectionId { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }
}
