/*
 * Carries the admin area's dashboard users and roles: a user row with its role and organisation
 * ids, the sort, search and page filters for the user and role lists, and a role in full or
 * summary form. A full role nests RolePrivilegeResponseDto entries, so one answer holds the role's
 * rights per module.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class DashboardUserResponseDto
    {
        public string CountryCode { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Email { get; set; }
        public string MobileNumber { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// RoleIds and OrganisationIds are lists, while RoleNames is one string, so several roles
        /// come back as a list of ids but as a single text value.
        /// </summary>
        public List<int> RoleIds { get; set; }
        public List<int> OrganisationIds { get; set; }
        public string RoleNames { get; set; }
    }

    public class GetAllDashboardUsersFilterDto
    {
        public string SortBy { get; set; }
        public string SortOrder { get; set; }
        public string SearchTerm { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// PageNumber and PageSize have no initialisers, so a request that omits them leaves both
        /// at 0.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class GetAllRolesFilterDto
    {
        public string SortBy { get; set; }
        public string SortOrder { get; set; }
        public string SearchTerm { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class RoleResponseDto
    {
        public List<RolePrivilegeResponseDto> Privileges { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class RoleSummaryDto
    {
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class RolePrivilegeResponseDto
    {
        public int Id { get; set; }
        public int ModuleId { get; set; }
        public bool CanRead { get; set; }
        public bool CanCreate { get; set; }
        public bool CanUpdate { get; set; }
        public bool CanDelete { get; set; }
        public string ModuleName { get; set; }
    }
}
