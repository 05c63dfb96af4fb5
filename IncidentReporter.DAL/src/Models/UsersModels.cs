/*
 * Request, response, filter and row shapes for users and the data linked to them: designations,
 * KPI module lists, grid and notification preferences, sections, reporting managers, role module
 * privileges, asset types, module-type mappings, history and name lookups. All are property bags
 * with no behaviour, so every rule lives in whatever fills them. List properties have no
 * initializers and stay null until assigned. The filters use nullable values wherever a missing
 * criterion must differ from 0 or false. Status is a plain int in some types and a RecordStatus in
 * others.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class DesignationRequest
    {
        /// <summary>
        /// The request carries only Name and Description; ids, organisation, status and audit
        /// fields appear only on DesignationResponse.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class DesignationResponse
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int Status { get; set; }
    }

    public class KPIMimetoModuleResponseDTO
    {
        /// <summary>
        /// TotalRecordCount is set independently of KPIModules, so it need not equal
        /// KPIModules.Count.
        /// </summary>
        public List<KPIMimetoModuleDBO> KPIModules { get; set; }
        public int TotalRecordCount { get; set; }
    }

    public class KpiCategoryResponse
    {
        public int Id { get; set; }
        public int ModuleType { get; set; }
        public string Name { get; set; }
    }

    public class ModuleAssignedToPreferenceSortFilter
    {
        /// <summary>
        /// SortingColumn and SortingOrder are separate lists, and nothing here ties their lengths
        /// or positions together.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    public class ModuleTypePair
    {
        /// <summary>
        /// A plain pair of ints in a class with no equality override, so two instances holding the
        /// same values are still unequal by reference.
        /// </summary>
        public int ModuleId { get; set; }
        public int ModuleTypeId { get; set; }
    }

    public class NotificationPreferenceDBO
    {
        public int CreatedBy { get; set; }
        /// <summary>
        /// IsNotificationAllowed defaults to false when it is not set.
        /// </summary>
        public bool IsNotificationAllowed { get; set; }
        public int MimetoModuleId { get; set; }
        public int ModifiedBy { get; set; }
        public int OrgId { get; set; }
        public int UserId { get; set; }
    }

    public class OrgGridPreferencesDTO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int MimetoModuleId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// Carries both an OrgGridPreferenceId and a lookup id plus a PreferenceUId string.
        /// PreferencesJson is raw text and is not parsed here.
        /// </summary>
        public int OrgGridPreferenceId { get; set; }
        public int OrgGridPreferenceLookupId { get; set; }
        public string PreferenceName { get; set; }
        public string PreferenceUId { get; set; }
        public string PreferencesJson { get; set; }
        public int Status { get; set; }
    }

    public class OrganisationSectionDbo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// signOffFormId is nullable, so a section need not have a sign-off form id.
        /// </summary>
        public int? signOffFormId { get; set; }
    }

    public class ReportingManagersDBO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int OrgId { get; set; }
        public int ReportingManagerUserId { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// This row tracks changes in UpdatedBy and UpdatedOn rather than in ModifiedBy and
        /// ModifiedOn.
        /// </summary>
        public int UpdatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
        public int UserId { get; set; }
    }

    public class ReportingManagersDTO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// The DTO has no UserId or OrgId and adds ManagerDisplayName beside the manager's user id.
        /// </summary>
        public string ManagerDisplayName { get; set; }
        public int ReportingManagerUserId { get; set; }
        public int Status { get; set; }
        public int UpdatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
    }

    public class RoleModulePrivilegesDTO
    {
        /// <summary>
        /// Create, Read and Update are nullable ints here, unlike the non-null ints of
        /// ModulePrivilege, so a missing level reads as null rather than 0.
        /// </summary>
        public int? Create { get; set; }
        public int MimetoModuleId { get; set; }
        public string MimetoModuleName { get; set; }
        public int? Read { get; set; }
        public int? Update { get; set; }
    }

    public class UserAssetTypesDBO
    {
        public int AssetTypeId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int Status { get; set; }
        public int UserId { get; set; }
    }

    public class UserAssetTypesDTO
    {
        public int AssetTypeId { get; set; }
        public string AssetTypeName { get; set; }
    }

    public class UserDropDownFilter
    {
        /// <summary>
        /// The three filters are lists with no initializers, so an omitted filter is null while a
        /// sent but empty one is an empty list; these are distinct values.
        /// </summary>
        public List<int> FacultyAllowedRoleIds { get; set; }
        public List<int> SiteId { get; set; }
        public List<int> RoleId { get; set; }
    }

    public class UserDropDownModuleFilter
    {
        public List<int> ExcludedRoleId { get; set; }
        public List<int> SiteId { get; set; }
        public List<int> DepartmentId { get; set; }
        public List<int> CompanyId { get; set; }
        public List<int> AssetTypeId { get; set; }
        public List<int> UserType { get; set; }
        public List<int> ZoneId { get; set; }
        public List<int> AreaId { get; set; }
        public List<int> SectionId { get; set; }
        /// <summary>
        /// MimetoModuleId is nullable and ModuleName is a string; both may be set at once, and
        /// nothing here decides which one applies.
        /// </summary>
        public int? MimetoModuleId { get; set; }
        public List<int> CategoryIds { get; set; }
        public string ModuleName { get; set; }
        public List<int> RoleId { get; set; }
        /// <summary>
        /// ExcludeDailyCourseParticipants defaults to false when it is not set.
        /// </summary>
        public bool ExcludeDailyCourseParticipants { get; set; }
    }

    public class UserGridPreferenceDBO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public string PreferenceUId { get; set; }
        /// <summary>
        /// Status here is a RecordStatus, unlike the int Status on UserGridPreferencesDTO.
        /// </summary>
        public RecordStatus Status { get; set; }
        public int UserId { get; set; }
        public int Id { get; set; }
    }

    public class UserGridPreferenceFilterParams
    {
        public int? MimetoModuleId { get; set; }
        public string PreferenceName { get; set; }
    }

    public class UserGridPreferenceLookupDBO
    {
        public string PreferenceName { get; set; }
        public string PreferencesJson { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int Id { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int MimetoModuleId { get; set; }
        /// <summary>
        /// OrganisationFilterPreferencesLookupId is a non-null int here but nullable on
        /// UserGridPreferencesDTO, so copying a value from the DTO needs a substitute for null.
        /// </summary>
        public int OrganisationFilterPreferencesLookupId { get; set; }
        public RecordStatus Status { get; set; }
        public int UserFilterPreferenceId { get; set; }
    }

    public class UserGridPreferencesDTO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int MimetoModuleId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int? OrganisationFilterPreferencesLookupId { get; set; }
        public string PreferenceName { get; set; }
        public string PreferenceUId { get; set; }
        public string PreferencesJson { get; set; }
        public int Status { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// The DTO holds four separate ids (Id, PreferenceId, UserGridPreferenceId and
        /// UserGridPreferenceLookupId), and nothing here makes any of them equal.
        /// </summary>
        public int PreferenceId { get; set; }
        public int UserGridPreferenceId { get; set; }
        public int UserGridPreferenceLookupId { get; set; }
    }

    public class UserKpiDBO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// ExpectedNumbers is a single string, whereas the KPI item types hold one nullable decimal
        /// per line; its format is not checked here.
        /// </summary>
        public string ExpectedNumbers { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public DateTime StartDate { get; set; }
        public int Status { get; set; }
        public int UserId { get; set; }
        public int UserKpiMasterConfigId { get; set; }
        public int UserKpiMasterLookupId { get; set; }
    }

    public partial class UserKpiFlatDTO
    {
        /// <summary>
        /// UserKpiFlatDTO is partial, so other declarations may add members. Each row carries
        /// KpiMasterName and the date range next to one line's values, so those values repeat on
        /// every row for the same user and period.
        /// </summary>
        public decimal? AchievedNumber { get; set; }
        public string Description { get; set; }
        public DateTime EndDate { get; set; }
        public decimal? ExpectedNumber { get; set; }
        public string KpiMasterName { get; set; }
        public int LookupId { get; set; }
        public decimal? Rating { get; set; }
        public DateTime StartDate { get; set; }
        public string Unit { get; set; }
        public int UserId { get; set; }
    }

    public class UserModuleConfiguredCategoryDto
    {
        public int Id { get; set; }
        public int ModuleId { get; set; }
        public string Name { get; set; }
    }

    public class UserModuleMappingFlat
    {
        public int ModuleId { get; set; }
        /// <summary>
        /// UserModuleMappingFlat has the ModuleId and ModuleTypeId of ModuleTypePair with an int
        /// Status added.
        /// </summary>
        public int ModuleTypeId { get; set; }
        public int Status { get; set; }
    }

    public class UserModuleTypeCategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class UserModuleTypeFilterDto
    {
        /// <summary>
        /// SiteIds is null until assigned, while UserId defaults to 0.
        /// </summary>
        public List<int> SiteIds { get; set; }
        public int UserId { get; set; }
    }

    public class UserModuleTypeMappingDbo
    {
        public int OrganisationId { get; set; }
        public int UserId { get; set; }
        public int MimetoRoleId { get; set; }
        public int ModuleId { get; set; }
        public int ModuleTypeId { get; set; }
        /// <summary>
        /// IsActive and Status are both typed RecordStatus and are stored independently, and
        /// nothing here keeps them in step.
        /// </summary>
        public RecordStatus IsActive { get; set; }
        public RecordStatus Status { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class UsersFilter
    {
        /// <summary>
        /// PageNumber and PageLimit default to 0 when they are not sent.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<int> CompanyId { get; set; }
        public List<int> LocationId { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<int> OrgId { get; set; }
        public bool IncludeSectionDetails { get; set; }
        /// <summary>
        /// IsActive, IsFetchAllAppUsers and IsFetchAllPortalUsers are nullable bools, so each has
        /// three states: true, false and unset.
        /// </summary>
        public bool? IsActive { get; set; }
        public int? DivisionId { get; set; }
        public int? RoleId { get; set; }
        public int? Status { get; set; }
        /// <summary>
        /// The contract expiry bounds are strings, not DateTimes, so this type does not check their
        /// format.
        /// </summary>
        public string FromDateForContractExpiry { get; set; }
        public string ToDateForContractExpiry { get; set; }
        public List<int> DepartmentId { get; set; }
        public List<int> SectionId { get; set; }
        public bool? IsFetchAllAppUsers { get; set; }
        public bool? IsFetchAllPortalUsers { get; set; }
        /// <summary>
        /// Role is a nullable value type here, so null stays distinct from every Role value.
        /// </summary>
        public Role? Role { get; set; }
        /// <summary>
        /// Column is a list of strings with no initializer, so it is null until assigned.
        /// </summary>
        public List<string> Column { get; set; }
    }

    public class UsersHistoryDBO
    {
        public string Comments { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int EntityId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// The history row carries CommentedByDisplayName and CreatedByPicture alongside the int
        /// CreatedBy.
        /// </summary>
        public string CommentedByDisplayName { get; set; }
        public string CreatedByPicture { get; set; }
        public int Id { get; set; }
    }

    public class UsersInvolvedFilter
    {
        public List<int> OrgId { get; set; }
        /// <summary>
        /// UsersInvolvedFilter takes lists of organisation and location ids but only a single
        /// nullable DivisionId and a single nullable Role.
        /// </summary>
        public List<int> LocationId { get; set; }
        public Role? Role { get; set; }
        public int? DivisionId { get; set; }
    }


    public class UserNameMapping
    {
        /// <summary>
        /// UserNameMapping pairs a UserId with a UserName, and nothing here stops two mappings
        /// sharing an id.
        /// </summary>
        public int UserId { get; set; }
        public string UserName { get; set; }
    }

    public class KPIMimetoModuleDBO
    {
        public int Id { get; set; }
        public int MimetoModuleId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// ModifiedOn and ModifiedBy are nullable while the created fields are not, so a row can
        /// carry nulls in the modified fields.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string ModuleName { get; set; }
    }
}
