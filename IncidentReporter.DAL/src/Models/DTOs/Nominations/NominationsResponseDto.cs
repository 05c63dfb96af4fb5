/*
 * Defines the read models for nominations. A detail shape holds nested site, department, role,
 * course and user lists. A list shape inherits it and adds a nominated count, and two paged
 * wrappers pair data with a total. The Child types are flat rows tagged with NominationId or
 * UserId, holding the same fields as the nested list items. FilterQueryBuilderResult pairs a WHERE
 * fragment with Dapper parameters, and the Tni and scheduling types hold schedule dates,
 * per-course nominee counts and per-user course rows.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Dapper;

namespace IncidentReporter.DAL.Models.DTOs.Nominations
{
    public class NominationsResponseDto
    {
        public int Id { get; set; }

        public string Uid { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public int NominationStatusId { get; set; }
        public string NominationStatus { get; set; }
        public string NominationStatusPastTense { get; set; }

        public int TrainingNeedIdentificationId { get; set; }
        public string TrainingNeedIdentificationUid { get; set; }
        public string TrainingNeedIdentificationName { get; set; }

        public DateTime CreatedOn { get; set; }

        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }

        /// <summary>
        /// SiteIds, DepartmentIds, RoleIds and CourseIds each hold id-and-name objects, not bare
        /// ints, and all four start as empty lists.
        /// </summary>
        public List<NominationSites> SiteIds { get; set; } = new List<NominationSites>();

        public List<NominationDepartments> DepartmentIds { get; set; } = new List<NominationDepartments>();

        public List<NominationRoles> RoleIds { get; set; } = new List<NominationRoles>();

        public List<NominationCourses> CourseIds { get; set; } = new List<NominationCourses>();

        /// <summary>
        /// Reuses the request's NominationUsers type, so each nominated user comes with course ids
        /// and remarks.
        /// </summary>
        public List<NominationUsers> NominatedUsers { get; set; } = new List<NominationUsers>();
    }

    /// <summary>
    /// GET (List) Response Model
    /// </summary>
    public class NominationsListResponseDto : NominationsResponseDto
    {
        /// <summary>
        /// Matches the field on ChildCountDto, which holds one such count per NominationId.
        /// </summary>
        public int TotalNominated { get; set; }
    }

    public class NominationSites
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }

    public class NominationDepartments
    {
        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }
    }

    public class NominationRoles
    {
        public int RoleId { get; set; }
        public string RoleName { get; set; }
    }

    public class NominationCourses
    {
        public int CourseId { get; set; }
        public string CourseName { get; set; }
    }

    public class PagedNominationsResult
    {
        public int TotalCount { get; set; }

        /// <summary>
        /// TotalCount is set apart from Data and is not computed from its length; Data starts
        /// empty.
        /// </summary>
        public List<NominationsListResponseDto> Data { get; set; } = new List<NominationsListResponseDto>();
    }

    /// <summary>
    /// Structured representation of a WHERE clause plus the bound parameters.
    /// </summary>
    public class FilterQueryBuilderResult
    {
        public string WhereSql { get; set; }
        /// <summary>
        /// Dapper binds parameters by name, so every parameter name used in WhereSql needs a
        /// matching entry here when the query runs.
        /// </summary>
        public DynamicParameters Parameters { get; set; }
    }

    /// <summary>
    /// Child-row projection for nominated sites.
    /// </summary>
    public class ChildSiteDto
    {
        /// <summary>
        /// Beyond the fields of NominationSites, NominationId names the nomination the row belongs
        /// to.
        /// </summary>
        public int NominationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }

    public class ChildDepartmentDto
    {
        /// <summary>
        /// Follows the same pattern as ChildSiteDto, with department fields matching
        /// NominationDepartments.
        /// </summary>
        public int NominationId { get; set; }
        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }
    }

    public class ChildCourseDto
    {
        /// <summary>
        /// Follows the same pattern as ChildSiteDto, with course fields matching NominationCourses.
        /// </summary>
        public int NominationId { get; set; }
        public int CourseId { get; set; }
        public string CourseName { get; set; }
    }

    /// <summary>
    /// Per-nomination rollup count of nominated users
    /// (TotalNominated column).
    /// </summary>
    public class ChildCountDto
    {
        public int NominationId { get; set; }
        public int TotalNominated { get; set; }
    }

    public class NominationUserResponseDto
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string EmpCode { get; set; }
        /// <summary>
        /// Departments and Roles start empty and take the same shapes as ChildUserDeptDto and
        /// ChildUserRoleDto, minus their UserId.
        /// </summary>
        public List<NominationDepartments> Departments { get; set; } = new List<NominationDepartments>();
        public List<NominationRoles> Roles { get; set; } = new List<NominationRoles>();
    }

    public class PagedNominationUsersResult
    {
        public int TotalCount { get; set; }

        /// <summary>
        /// Uses the same split as PagedNominationsResult: a separately set TotalCount and a Data
        /// list that starts empty.
        /// </summary>
        public List<NominationUserResponseDto> Data { get; set; } = new List<NominationUserResponseDto>();
    }

    public class TniScheduleDetailsDto
    {
        /// <summary>
        /// Both dates are non-nullable, so an unset date reads as DateTime.MinValue.
        /// </summary>
        public int TniId { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }

    public class TniCourseNomineeCountDto
    {
        public int CourseId { get; set; }

        public string CourseName { get; set; }

        public int TotalNominees { get; set; }
    }

    public class SchedulingUserDto
    {
        /// <summary>
        /// Holds one DepartmentId and one CourseId, so a user tied to several departments or
        /// courses needs several instances.
        /// </summary>
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int DepartmentId { get; set; }
        public int CourseId { get; set; }
        public int CompanyId { get; set; }
    }

    public class ChildUserDeptDto : NominationDepartments
    {
        /// <summary>
        /// Inherits DepartmentId and DepartmentName and adds UserId, so flat rows can be grouped
        /// per user.
        /// </summary>
        public int UserId { get; set; }
    }

    public class ChildUserRoleDto : NominationRoles
    {
        /// <summary>
        /// Inherits RoleId and RoleName and adds UserId, in the same way as ChildUserDeptDto.
        /// </summary>
        public int UserId { get; set; }
    }
}
