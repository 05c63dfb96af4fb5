/*
 * Request, filter and query-result shapes for projects and their site links. None of them carries
 * validation attributes, so binding alone rejects none of the values.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // ===== Project Request DTOs =====
    public class CreateProjectRequestDto
    {
        public string ProjectName { get; set; }
        public string? Description { get; set; }
        public List<int>? SiteIds { get; set; }
    }

    public class ProjectSitesRequestDto
    {
        public List<int>? SiteIds { get; set; }
    }

    public class UpdateProjectRequestDto
    {
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string? Description { get; set; }
        public List<int>? SiteIds { get; set; }
    }

    public class ProjectFilterDto
    {
        public List<int>? SiteIds { get; set; }
        public string? SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// PageNumber and PageSize are plain ints, so an omitted value arrives as 0.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    // ===== Dapper DB Queries =====
    public class ProjectListResult
    {
        public List<ProjectDetailsDbo> Projects { get; set; }
        /// <summary>
        /// TotalCount is kept apart from Projects so that one page can report the full number of
        /// matches.
        /// </summary>
        public int TotalCount { get; set; }
    }

    public class ProjectSiteDetailsDbo
    {
        public int ProjectId { get; set; }
        public int SiteId { get; set; }
        public string? SiteName { get; set; }
    }

    public class ProjectDropdownDto
    {
        public int Id { get; set; }
        public string? ProjectName { get; set; }
    }

    /// <summary>
    /// This link row has no SiteId; it carries only the project, organisation and creation audit
    /// values.
    /// </summary>
    public class ProjectSiteDbo
    {
        public int ProjectId { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }
}
