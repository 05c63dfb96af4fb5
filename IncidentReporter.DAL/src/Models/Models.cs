/*
 * Plain data holders with no methods or logic: every member is a public auto-property, so each
 * value is whatever was last assigned, and nothing checks ranges or ties one field to another.
 * Some types build on others. ExportSitesFilter extends SitesFilterParam and
 * ResolvedIncidentStatDBO extends IncidentDBO. IncidentCountStats and
 * MultiSiteTicketDashboardCountsResponseDTO wrap lists of other types declared here, and
 * FirCreationContext bundles several records into one object. Value-typed members start at their
 * defaults (0, false, DateTime.MinValue, the zero enum value) and nullable members start at null.
 * Reference-typed members also start at null, except the two lists in SafetyAlertEscalationConfig.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class CronDiffDBO
    {
        public int IncidentId { get; set; }
        public int EscalateCronId { get; set; }
        public int EscalatedMasterId { get; set; }
        /// <summary>
        /// NotificationTime is nullable, so a row can exist with no time set. The three int ids
        /// read 0 when unset, which cannot be told apart from a real id of 0.
        /// </summary>
        public DateTime? NotificationTime { get; set; }
        public EscalateType EscalateCronType { get; set; }
    }

    public class CronInfo
    {
        public int UserId { get; set; }
        /// <summary>
        /// UserId holds one user as an int, while UserIds holds a string. The class neither parses
        /// nor reconciles the two, so a reader must know which one its source filled.
        /// </summary>
        public string UserIds { get; set; }
        public PortalNotificationType NotificationType { get; set; }
        public int EscalatedMasterId { get; set; }
        public DateTime? NotificationTime { get; set; }
    }

    public class IncidentLocationDBO
    {
        public int? Id { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public string LocationName { get; set; }
        public int? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? AllowSiteAllUsers { get; set; }
        /// <summary>
        /// IsActive and UsersCount are the only non-nullable members of this class, so they read 0
        /// when unset while every other member reads null.
        /// </summary>
        public int IsActive { get; set; }
        public int? NumberOfDivisions { get; set; }
        public int? NumberOfCompanies { get; set; }
        public int? NumberOfContractorWorkers { get; set; }
        public int UsersCount { get; set; }
        public string LocationAddress { get; set; }
    }
    /// <summary>
    /// Inherits every paging, search, sort and filter member of SitesFilterParam and adds Column, a
    /// list of column names. Nothing here checks those names, and the list stays null unless
    /// assigned.
    /// </summary>
    public class ExportSitesFilter : SitesFilterParam
    {
        public List<string> Column { get; set; }
    }
    public class AssetsInvolvedDetails
    {
        public int Id { get; set; }
        public string UniqueAssetId { get; set; }
        public string Name { get; set; }
    }

    public class IncidentsResolved
    {
        /// <summary>
        /// IncidentId is a long here, while most ids in this file are int, so copying it into an
        /// int member needs an explicit narrowing conversion.
        /// </summary>
        public long IncidentId { get; set; }
        /// <summary>
        /// ResolvedInDays is a plain int and reads 0 when unset, so 0 days cannot be told apart
        /// from a missing value, whereas the two dates can be null.
        /// </summary>
        public int ResolvedInDays { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ResolvedOn { get; set; }
    }

    public class IncidentStatDBO
    {
        public int? AvgResolutionTime { get; set; }
        public int? Id { get; set; }
        public int? Month { get; set; }
        public int? Year { get; set; }
        public int? TotalResolvedIncidents { get; set; }
        public int? TotalResolvedDays { get; set; }
        public int? MaxResolvedDays { get; set; }
        public int? MinResolvedDays { get; set; }
        /// <summary>
        /// The incident ids are carried twice, as the string IncidentsListStr and as the
        /// List&lt;long&gt; IncidentsList. The class holds no conversion between them, so each is
        /// only what its own assignment set.
        /// </summary>
        public string IncidentsListStr { get; set; }
        public List<long> IncidentsList { get; set; }
        public string DivisionName { get; set; }
        public int? DivisionId { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// Unlike the nullable statistics above, these three members are non-nullable, so an unset
        /// CreatedOn reads as DateTime.MinValue and the counts read as 0.
        /// </summary>
        public int TotalIncidentsCount { get; set; }
        public DateTime CreatedOn { get; set; }
        public int OpenIncidentCount { get; set; }
    }

    public class DashboardIncidentDBO
    {
        public string IncidentUid { get; set; }
        public DateTime CreatedOn { get; set; }
        public string LocationName { get; set; }
        public string DivisionName { get; set; }
        public Severity? Severity { get; set; }
        public string ReportedBy { get; set; }
        /// <summary>
        /// ResolvedOn is a non-nullable DateTime, so when unset it reads DateTime.MinValue
        /// (0001-01-01) rather than null. In IncidentResolveDBO, by contrast, ResolvedOn is
        /// nullable.
        /// </summary>
        public DateTime ResolvedOn { get; set; }
        public string AssignedToName { get; set; }
        public IncidentStatus? IncidentStatus { get; set; }
    }

    public class UserIncidentLocationsDBO
    {
        public int Id { get; set; }
        public int IncidentLocationId { get; set; }
        public int UserId { get; set; }
    }

    public class AssignedToUserDBO
    {
        public int? AssignedToUser { get; set; }
        public int? OrganisationId { get; set; }
    }

    public class FieldStaffStats
    {
        public int? Id { get; set; }
        public int? OrganisationId { get; set; }
        public int? UserId { get; set; }
        public int? Month { get; set; }
        public int? Year { get; set; }
        public int? TotalResolvedIncidents { get; set; }
        public int? TotalResolvedDays { get; set; }
        public int? MaxResolvedDays { get; set; }
        public int? MinResolvedDays { get; set; }
        public int? AverageResolvedDays { get; set; }
        /// <summary>
        /// Here the incident list exists only as a string; IncidentStatDBO carries both a string
        /// and a List&lt;long&gt; form.
        /// </summary>
        public string IncidentsList { get; set; }
        public DateTime? CreatedOn { get; set; }
    }

    public class EscalateCronDBO
    {
        public int EscalateCronId { get; set; }
        /// <summary>
        /// RetryCount is a plain int with no range check; it starts at 0 and holds whatever value
        /// is assigned.
        /// </summary>
        public int RetryCount { get; set; }
        public Status Status { get; set; }
        public string Response { get; set; }
        public string UserDetails { get; set; }
    }

    public class UserDetailsDBO
    {
        public string Email { get; set; }
        public string MobileNumber { get; set; }
        public string WhatsappNumber { get; set; }
    }

    public class IncidentResolveDBO
    {
        public DateTime CreatedOn { get; set; }
        public DateTime? ResolvedOn { get; set; }
    }

    public class IncidentCountStats
    {
        public int TotalIncidentCount { get; set; }
        /// <summary>
        /// IncidentStats is null until assigned, so check it before iterating. TotalIncidentCount
        /// is a separate int and is not derived from the list.
        /// </summary>
        public List<IncidentStatDBO> IncidentStats { get; set; }
    }

    public class SiteUserDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public int? SiteId { get; set; }
    }
    /// <summary>
    /// Adds Month and Year to every member of IncidentDBO. Both are plain ints with no range check,
    /// and both read 0 when unset.
    /// </summary>
    public class ResolvedIncidentStatDBO : IncidentDBO
    {
        public int Month { get; set; }
        public int Year { get; set; }
    }

    /// <summary>
    /// SortingColumn and SortingOrder are parallel lists, so entry i of each describes one sort
    /// key. Keep their lengths equal. IsActive, MimetoModuleId and UserId are optional filters, and
    /// null means no filter.
    /// </summary>
    public class SitesFilterParam
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public int? IsActive { get; set; }
        public int? MimetoModuleId { get; set; }
        public int? UserId { get; set; }
    }

    public class TicketShortCodesDTO
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string TicketCategoryShortCode { get; set; }
    }

    public class TicketUIDFormatOptions
    {
        /// <summary>
        /// The four settings are independent. The class enforces no relation between
        /// NumberOfStandardShortCodes and the lengths of Attributes or OptionalAttributes, and
        /// either list may be null.
        /// </summary>
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }

    public class HazardCategoryFilterConfig
    {
        public string ChecklistQuestion { get; set; }
        public long? ChecklistId { get; set; }
    }

    public class HazardCategoryFilterInfo
    {
        /// <summary>
        /// Holds the same two fields as HazardCategoryFilterConfig plus IsEnabled, which reads
        /// false when not set.
        /// </summary>
        public bool IsEnabled { get; set; }
        public string ChecklistQuestion { get; set; }
        public long? ChecklistId { get; set; }
    }

    public class StatusDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class IncidentCommentDTO
    {
        public int IncidentId { get; set; }
        public string Comment { get; set; }
    }

    public class HistoryAttachmentDTO
    {
        public int IncidentId { get; set; }
        public string Path { get; set; }
    }

    public class IncidentAssignedUserDBO
    {
        public int IncidentId { get; set; }
        public string DisplayName { get; set; }
    }

    public class LocationDropdownDTO
    {
        public int Id { get; set; }
        public string LocationName { get; set; }
    }

    public class TicketTaskDBO
    {
        public int TicketId { get; set; }
        public string TicketUid { get; set; }
        public int TaskId { get; set; }
        public int? AssignedBy { get; set; }
    }

    /// <summary>
    /// Generic task link to an entity in any module. MimetoModuleId together with EntityId identifies
    /// the target, and EntityUid is a display copy.
    /// </summary>
    public class EntityTaskDBO
    {
        public int TaskId { get; set; }
        public int MimetoModuleId { get; set; }
        public int EntityId { get; set; }
        public string EntityUid { get; set; }
        public int Status { get; set; }
        public int AssignedBy { get; set; }
        public int? EntityCategoryId { get; set; }
        public int? EntitySectionId { get; set; }
    }

    public class OrganisationIncidentStatusDBO
    {
        public int Id { get; set; }
        public string StatusName { get; set; }
        public int Position { get; set; }
    }

    public class SitesHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public SiteEntityType EntityType { get; set; }
        public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }

        public string CreatedByPicture { get; set; }
        public string CommentedByDisplayName { get; set; }
    }

    public class AuditLogTicketDTO
    {
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Site { get; set; }
        public string UserType { get; set; }
        public string ReportedBy { get; set; }
        public string Category { get; set; }
        public string Department { get; set; }
        public string AssignedTo { get; set; }
        public string Severity { get; set; }
        public string DueDate { get; set; }
        public string UsersInvolved { get; set; }
        public string OthersInvolved { get; set; }
        public string AssetsInvolved { get; set; }
        public string IncidentDateTime { get; set; }
        public string Area { get; set; }
    }

    public class TicketStatusCountDTO
    {
        /// <summary>
        /// Each count is nullable, so null stays distinct from a real count of 0. Adding the counts
        /// therefore needs null handling: with counts of 3, null and 2, GetValueOrDefault gives 5.
        /// </summary>
        public int? OpenStatusCount { get; set; }
        public int? ResolvedStatusCount { get; set; }
        public int? ClosedStatusCount { get; set; }
        public int? AssignedStatusCount { get; set; }
        public int? RejectedStatusCount { get; set; }
        public int? ValidatedStatusCount { get; set; }
    }

    public class TicketDashboardCountsDTO
    {
        public int TotalAlert { get; set; }
        public int AssignedAlert { get; set; }
        public int ClosedAlert { get; set; }
        public int OpenAlert { get; set; }
    }

    public partial class MultiSiteTicketDashboardCountsDTO
    {
        /// <summary>
        /// The class is declared partial, so further members can come from another declaration of
        /// the same class. Counts is a nested object and is null until assigned.
        /// </summary>
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public TicketDashboardCountsDTO Counts { get; set; }
    }

    public class MultiSiteTicketDashboardCountsResponseDTO
    {
        public List<MultiSiteTicketDashboardCountsDTO> Sites { get; set; }
        public int TotalAlertsAggregated { get; set; }
        /// <summary>
        /// Nothing here computes ClosedPercentage or TotalAlertsAggregated from Sites, so the three
        /// agree only if the code that fills them keeps them consistent.
        /// </summary>
        public decimal ClosedPercentage { get; set; }
    }

    public class PendingWithUsersDTO
    {
        public int InformToMimetoRoleId { get; set; }
        public string UserName { get; set; }
        public string StatusName { get; set; }
        public int TaskId { get; set; }
    }

    public class SafetyAlertWeeklyReminderDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public string CreatedByName { get; set; }
        public string Description { get; set; }
        public string DivisionName { get; set; }
        public int Status { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class IncidentStatusCountDTO
    {
        public string Status { get; set; }
        public int Count { get; set; }
        public int StatusPosition { get; set; }
    }

    public class UserSiteSummaryDTO
    {
        public int UserId { get; set; }
        public string LocationNames { get; set; }
    }

    public class EntityTicketExtensionRequestDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public int OrgId { get; set; }
        /// <summary>
        /// CurrentDueDate is nullable, so a request can exist with no current due date.
        /// RequestedExtDate is non-nullable and reads DateTime.MinValue if never set.
        /// </summary>
        public DateTime? CurrentDueDate { get; set; }
        public DateTime RequestedExtDate { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class IncidentOrgStatusDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class SiteModuleAssociationDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int ModuleId { get; set; }
        public int? ModuleTypeId { get; set; }
        /// <summary>
        /// Status is a short here, whereas other classes in this file use an int or an enum, and
        /// the change timestamp is named UpdatedOn rather than ModifiedOn.
        /// </summary>
        public short Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
    }
    public class ShowClosedStatusToRoles
    {
        /// <summary>
        /// The two id lists are independent. The class does not pair their entries by index, does
        /// not check for duplicates, and leaves both null until assigned.
        /// </summary>
        public List<int> MimetoRoleIds { get; set; }
        public List<int> TicketStatusIds { get; set; }
    }
    public class AreaDropDownResponseDto
    {
        public int Id { get; set; }
        public string AreaName { get; set; }
    }

    public class TicketChecklistResponseDto
    {
        public string ColumnName { get; set; }
        public string TicketQuestion { get; set; }
        public string TicketAnswer { get; set; }
        public int TicketId { get; set; }
    }

    public sealed class FirCreationContext
    {
        /// <summary>
        /// Groups the incident, its short codes, category and status, and the organisation and
        /// current-user ids into one sealed object, which cannot be subclassed. Every reference
        /// member starts null and both ids start at 0.
        /// </summary>
        public IncidentDBO Incident { get; set; }

        public TicketShortCodesDTO TicketShortCodes { get; set; }

        public IncidentCategoryDBO FirCategory { get; set; }

        public IncidentStatusDBO FirStatus { get; set; }

        public int OrgId { get; set; }

        public int CurrentUserId { get; set; }
    }
    public sealed class FirMetaData
    {
        /// <summary>
        /// Carries the same two types that FirCreationContext holds in its FirCategory and
        /// FirStatus members.
        /// </summary>
        public IncidentCategoryDBO FirCategory { get; set; }
        public IncidentStatusDBO FirStatus { get; set; }
    }

    public class IncidentEscalationDbo
    {
        public int Id { get; set; }
        public int IncidentId { get; set; }
        public int OrgId { get; set; }
        public int EscalationLevel { get; set; }
        /// <summary>
        /// The user ids and the two times are nullable, so a row can exist before a target user or
        /// a next escalation time is known. EscalationLevel and OrgId are plain ints with no range
        /// check.
        /// </summary>
        public int? EscalatedFromUserId { get; set; }
        public int? EscalatedToUserId { get; set; }
        public DateTime? EscalatedAt { get; set; }
        public DateTime? NextEscalationAt { get; set; }
        public EscalationStatus EscalationStatus { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
    }

    public class IncidentEscalationDto
    {
        /// <summary>
        /// This class is not derived from IncidentEscalationDbo; it repeats most of that class's
        /// fields and adds display data: the incident uid, the two user names, the target's email
        /// and SupervisorId. It has StatusId where the Dbo has Status and drops the modified
        /// fields, so mapping between the two must rename that member by hand.
        /// </summary>
        public int Id { get; set; }
        public int IncidentId { get; set; }
        public string IncidentUid { get; set; }
        public int OrgId { get; set; }
        public int EscalationLevel { get; set; }
        public int? EscalatedFromUserId { get; set; }
        public string EscalatedFromUserName { get; set; }
        public int? EscalatedToUserId { get; set; }
        public string EscalatedToUserName { get; set; }
        public string EscalatedToUserEmail { get; set; }
        public DateTime? EscalatedAt { get; set; }
        public DateTime? NextEscalationAt { get; set; }
        public EscalationStatus EscalationStatus { get; set; }
        public int? SupervisorId { get; set; }
        public int StatusId { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class SafetyAlertEscalationConfig
    {
        public bool Enable { get; set; }
        public int Levels { get; set; }
        /// <summary>
        /// Levels and Hours are plain ints with no range check, so 0 or negative values pass
        /// through unchanged.
        /// </summary>
        public int Hours { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so a caller can iterate them or call Contains
        /// without a null check, unless something later assigns null.
        /// </summary>
        public List<int> StatusIds { get; set; } = new List<int>();
        public List<int> SiteIds { get; set; } = new List<int>();
    }
}
