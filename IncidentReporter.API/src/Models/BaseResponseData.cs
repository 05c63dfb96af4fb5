/*
 * Defines the shapes of data the API returns. BaseResponseData is one wide container with a
 * nullable property for each kind of result: single records, lists, keyed maps, counts and flags.
 * A caller fills only the properties its result needs, and the rest stay null. Small companion
 * classes give shape to login, export, heatmap, permit-to-work user and error payloads, and
 * BaseResponseData holds some of them directly. No type here has behaviour beyond holding values;
 * the single constructor only stores the list it is given.
 */
using System.Collections.Generic;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// No constructor or initializer is declared, so every property starts as null, including the
    /// int? counts. Code reading an instance must null-check any property it did not set itself.
    /// Lists and dictionaries must be created before items are added to them. Related single and
    /// plural properties, such as Asset and Assets, are separate slots, so setting one does not
    /// fill the other.
    /// </summary>
    public class BaseResponseData
    {
        public AppVersionDBO AppVersion { get; set; }
        public List<AppVersionDBO> AppVersions { get; set; }
        public AssetTypesDBO AssetType { get; set; }
        public List<UsageUnitDBO> UsageUnits { get; set; }
        /// <summary>
        /// Despite the singular name, this holds a list of InspectionTypeByIdDTO rather than one
        /// item. Anything populating or reading it has to treat it as a collection.
        /// </summary>
        public List<InspectionTypeByIdDTO> InspectionType { get; set; }
        public AssetDBO Asset { get; set; }
        public List<AssetDBO> Assets { get; set; }

        public List<OrganisationCountsDBO> OrgStats { get; set; }

        public LoginResponse Login { get; set; }


        public List<DashBoardDBO> DashboardOrganisations { get; set; }
        public DashBoardDBO DashboardOrganisation { get; set; }
        public OrganisationFieldStaffDBO OrgFieldStaff { get; set; }
        public LocationDBO Location { get; set; }
        public List<LocationDBO> Locations { get; set; }
        public DashBoardLoginResponse DashboardLogin { get; set; }

        public OrganisationDBO Organisation { get; set; }

        public List<OrganisationDBO> Organisations { get; set; }


        public List<OrgCompanyTypesDBO> OrgCompanyTypes { get; set; }

        public DivisionDBO Division { get; set; }

        public List<DivisionDBO> Divisions { get; set; }

        public List<UserDBO> Users { get; set; }

        public UserDBO User { get; set; }

        public UserOrganisationDBO UserOrganisation { get; set; }
        public List<UserOrganisationDBO> UserOrganisations { get; set; }

        public IncidentDBO Incident { get; set; }

        public List<IncidentDBO> Incidents { get; set; }

        /// <summary>
        /// String keys use the default ordinal, case-sensitive comparer. This means "Open" and
        /// "open" would be two separate entries. Adding a key that already exists through Add
        /// throws, while assigning through the indexer replaces the earlier value.
        /// </summary>
        public Dictionary<string, IncidentCountStats> IncidentStatsReport { get; set; }

        /// <summary>
        /// Each string key maps to a whole list of AssetStatsDBO rather than a single record. One
        /// key can therefore group several entries.
        /// </summary>
        public Dictionary<string, List<AssetStatsDBO>> AssetStatsReport { get; set; }

        /// <summary>
        /// The three imported maps, this one and the next two, are keyed by long. Each key can
        /// appear only once per map, so a second record under the same key must overwrite or be
        /// rejected.
        /// </summary>
        public Dictionary<long, IncidentDBO> ListOfIncidentsImported { get; set; }
        public Dictionary<long, AssetDBO> ListOfAssetsImported { get; set; }
        public Dictionary<long, AssetsUsageDBO> ListOfAssetsUsageImported { get; set; }        
        /// <summary>
        /// A list of integer lists. Each inner list is independent and may differ in length from
        /// the others, so readers should not assume a fixed width.
        /// </summary>
        public List<List<int>> ListOfCSVRowNumsWithError { get; set; }

         public UserDeviceDBO UserDevice { get; set; }
         public OtpDBO Otp { get; set; }
        public List<IncidentAttachmentDBO> IncidentAttachments { get; set; }

        /// <summary>
        /// Typed as object, so any value can be placed here. Readers must cast or inspect the
        /// runtime type before using members beyond those of object.
        /// </summary>
        public object Resource { get; set; }
        public ExportResponse ExportResponse { get; set; }
        public Heatmap Heatmap { get; set; }
        public List<UserCountsDBO> UserCounts { get; set; }
        public List<IncidentCountDBO> IncidentCounts { get; set; }
        public UserLoginDBO UserLoginDetails { get; set; }
        /// <summary>
        /// Nullable, so null means no total was supplied, while 0 is a genuine count of zero. These
        /// two cases should not be merged when reading the value.
        /// </summary>
        public int? TotalNumberOfRecords { get; set; }
        public List<CountryDBO> Countries { get; set; }

        public CheckListDBO CheckList { get; set; }
        public List<MocStatusDBO> MocStatuses { get; set; }

        public List<CheckListDBO> CheckLists { get; set; }
        
        public NotificationDBO Notification { get; set; }
        public List<PackagesDBO> Packages { get; set; }
        public List<InvoicesDBO> Invoices { get; set; }
        public PriceDBO PriceDetails { get; set; }

        public CouponsDBO Coupon { get; set; }
        public PackagesDBO Package { get; set; }

        public List<NotificationDBO> Notifications { get; set; }


         public AppointmentSettingDBO AppointmentSetting { get; set; }

         public List<AppointmentSettingDBO> AppointmentSettings { get; set; }

        public AppointmentDBO Appointment { get; set; }

        public List<AppointmentDBO> Appointments { get; set; }
        public List<AvailableSlotsDBO> AvailableSlots { get; set; }

        public List<UserMobileNotificationsDBO> UserNotifications { get; set; }

        public APITokenDBO APIToken { get; set; }
        public List<APITokenDBO> APITokens { get; set; }
        public OrganisationSettings OrganisationSetting { get; set; }
        public List< OrganisationSettings> OrganisationSettings {get;set;}

        public List<FieldStaffDBO> FieldStaff { get; set; }

        public List<IncidentHistoryDBO> IncidentHistory {get;set;}

        public List<IncidentHistoryAttachmentDBO> IncidentHistoryAttachments {get;set; }

        public IntegrationsDBO Integration { get; set; }

        public List<IntegrationsDBO> Integrations { get; set; }
        public IncidentHistoryDBO IncidentHistoryData {get;set;}
        public List<OrganisationInvoiceDBO> OrganisationDetails { get; set; }
        public List<LanguagesDBO> Languages { get; set; }
        public List<ActivityDBO> Activities { get; set; }
        public List<OrganisationInvoicesDBO> OrganisationInvoices {get;set;}
        public OrganisationInvoicesDBO OrganisationInvoice {get;set;}
        /// <summary>
        /// A bare nullable id whose meaning depends on the caller that sets it. It stays null
        /// unless assigned.
        /// </summary>
        public int? Id{ get; set; }
        public List<IncidentSitesDBO> IncidentSites { get; set; }
        /// <summary>
        /// Typed with the fully qualified IncidentReporter.DAL.Models name, which is the same type
        /// the using directive already brings in, as IncidentHistoryAttachments uses.
        /// </summary>
        public List<IncidentReporter.DAL.Models.IncidentHistoryAttachmentDBO> DivisionAttachments { get; set; }
        public List<IncidentReporter.DAL.Models.IncidentLocationDBO> IncidentLocations { get; set; }
        public List<int> UserIds { get; set; }
        public List<string> ErrorsFound { get; set; }
        public SeverityDBO Severity { get; set; }
        public List<SeverityConfig> SeverityConfig { get; set; }
        public List<AssetTypesDBO> AssetTypes { get; set; }
        public FieldStaffStatsDBO FieldStaffStats { get; set; }
        public DivisionStatsDBO DivisionStats { get; set; }
        public List<DashboardIncidentDBO> DashboardIncidents { get; set; }

        public List<CourseBatchesDBO> CourseBatches { get; set; }

        public List<CoursesDBO> CourseDetails { get; set; }
        public List<CourseContentDBO> CourseContents { get; set; }

        public List<CourseBatchesDBO> Batches { get; set; }
        public List<TicketsDBO> Tickets { get; set; }
        /// <summary>
        /// Maps a string key to a list of FieldstaffReportDBO rows, with the same key rules as the
        /// other string-keyed dictionaries here.
        /// </summary>
        public Dictionary<string, List<FieldstaffReportDBO>> FieldStaffStatsReports { get; set; }
        public int? JobTypeId { get; set; }
        public List<SectionDTO> Sections { get; set; }
        public PermitToWorkDBO WorkPermit { get; set; }
        public PermitToWorkHistoryDBO WorkPermitHistory { get; set; }
        /// <summary>
        /// Nullable version number; it stays null when no version applies to the response being
        /// built.
        /// </summary>
        public int? PtwVersion{ get; set; }
        public List<PermitToWorkDBO> PermitToWork { get; set; }
        public List<TertiaryStatusDTO> PermitToWorkTertiaryStatus { get; set; }
        public List<PermitToWorkExtensionChecks> PermitToWorkExtensionChecks { get; set; }
        public List<PermitToWorkStatuses> PermitToWorkStatuses {get;set;}
        public List<TalteTorRole> MIMETORoles { get; set; }
        public List<JobTypeDTO> JobTypeList { get; set; }
        public List<int> JobTypeIds { get; set; }
        public List<JobTypes> JobTypes { get; set; }
        public DivisionsDataDBO DivisionData { get; set; }
        public List<ModulePermissionDTO> ModulePrivileges { get; set; }
        public List<DivisionsDataDBO> DivisionsData { get; set; }
        /// <summary>
        /// The setter is internal, so only code inside this assembly can assign the list. Code
        /// elsewhere can read it, and can still add to or change the list it returns.
        /// </summary>
        public List<PTWListItem> PtwList { get; internal set; }
        public TasksDBO Task { get; set; }
        public List<InspectionAttachmentDBO> InspectionAttachment { get; set; }
        public List<PPEItemDBO> PPEItems { get; set; }
        public List<CreateMocResponseDTO> MocRequests { get; set; }
        public List<LibraryDocumentDetailsDTO> LibraryDocument { get; set; }
        public List<AuditStatusDBO> AuditStatuses { get; set; }
        public List<AuditListDTO> AuditList { get; set; }
        public List<MimetoRoleDropDownDTO> MimetoRoles { get; set; }
        public List<CategoryDropDownDTO> Categories { get; set; }
        public List<StatusDTO> TicketStatuses { get; set; }
        public List<LocationDropdownDTO> Sites { get; set; }
        public List<IncidentManagementInvestigationIncidentCategoriesDBO> IncidentManagementInvestigationIncidentCategories { get; set; }
        public List<IncidentManagementStatusDBO> IncidentManagementIncidentStatuses { get; set; }
        public List<IncidentManagementInjuryDBO> IncidentManagementIncidentInjuries { get; set; }
        public List<InvestigationtStatusDBO> IncidentManagementInvestigationStatuses { get; set; }
        public List<VisitorVisitTypeDBO> VisitorVisitTypes { get; set; }
        public List<VisitorRequestStatusDBO> VisitorRequestStatuses { get; set; }
        public List<VisitorsVisitingRecordDBO> VisitDetails {get;set;}
        public List<IotDeviceTypesResponseDTO> DeviceTypes { get; set; }
        public IotDeviceCredentialResponseDTO DeviceCredentials { get; set; }
        public List<IotDeviceAssetsMappingDTO> Devices { get; set; }
        public List<AssetsUsageResponseDTO> AssetUsage { get; set; }
        public List<HealthTypeDropDownDTO> HealthTypes { get; set; }
        /// <summary>
        /// This count and PendingPtwCount are independent nullable counts. Each one stays null
        /// unless assigned separately.
        /// </summary>
        public int? LivePtwCount { get; set; }
        public int? PendingPtwCount { get; set; }
        public List<TasksDBO> Tasks { get; set; }
        public List<UserModuleNotificationsDTO> UserModuleNotifications { get; set; }
        public List<SafetyKaizenStatusDBO> SafetyKaizenStatuses { get; set; }
        public TicketStatusCountDTO TicketStatusCount { get; set; }
        public InspectionStatusCountSummaryDTO InspectionStatusCount { get; set; }
        public List<IncidentOrgStatusDBO> IncidentOrgStatuses { get; set; }
        public List<PpeStatuses> PPEStatuses { get; set; }
        public List<PpeHistory> PpeHistory { get; set; }
        public List<InspectionTypeDropDownDto> InspectionTypes { get; set; }
        public List<AreaDropDownResponseDto> AreaDropDown { get; set; }
        public List<RiskAssessmentByStatusResponseDto> RiskAssessmentDetails { get; set; }
        /// <summary>
        /// A string-to-string map. Each key can occur only once, and keys are compared
        /// case-sensitively.
        /// </summary>
        public Dictionary<string, string> DynamicColumnNames{ get; set; }
        public HazardCategoryFilterInfo HazardCategoryFilterInfo { get; set; }
        public List<SafetyAlertsDbo> SafetyAlerts { get; set; }
        public List<ActionTrackersDbo> ActionTrackers { get; set; }
        public List<int> ActionTrackerIds { get; set; }
        public List<DashboardDbo> Dashboards { get; set; }
        public List<ZoneDbo> Zones { get; set; }
        public List<EmbedDashboardSummaryDTO> EmbedDashboards { get; set; }
        public List<OrganisationDashboardAccessDTO> OrganisationDashboardAccess { get; set; }
        public MimetoModuleDBO MimetoModule { get; set; }
    }

    /// <summary>
    /// Login payload with a nullable user id alongside the token, name and email strings. All four
    /// stay null until set.
    /// </summary>
    public class DashBoardLoginResponse
    {
        public int? UserId { get; set; }
        public string Token { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// Export result carrying a single file path, a list of paths, or both. Nothing here keeps
    /// FilePath and AllFilePath in step.
    /// </summary>
    public class ExportResponse
    {
        public string FilePath { get; set; }
        public List<string> AllFilePath { get; set; }
    }

    /// <summary>
    /// ZoomLevel is nullable, so a heatmap can carry a centre and points without a zoom level.
    /// Center and every entry in Incidents share the Point type.
    /// </summary>
    public class Heatmap
    {
        public int? ZoomLevel { get; set; }
        public Point Center { get; set; }
        public List<Point> Incidents { get; set; }
    }

    /// <summary>
    /// Wraps a list of permit-to-work users. There is no parameterless constructor, so an instance
    /// can only be created by passing a list, which may be null.
    /// </summary>
    public class PermitToWorkUsersResponse
    {
        /// <summary>
        /// Stores the given reference itself rather than copying it. Later changes to the caller's
        /// list are visible through PtwUsers, and the public setter can replace it afterwards.
        /// </summary>
        public PermitToWorkUsersResponse(List<PermitToWorkUserDTO> ptwUsers)
        {
            PtwUsers = ptwUsers;
        }
        public List<PermitToWorkUserDTO> PtwUsers { get; set; }
    }

    /// <summary>
    /// One error entry made of a code and a message, both plain strings that may be null.
    /// </summary>
    public class Error
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
    /// <summary>
    /// Groups a string key with the list of errors raised against it. ErrorCodes starts null, so it
    /// must be created before entries can be added.
    /// </summary>
    public class ErrorResponse
    {
        public string Key { get; set; }
        public List<Error> ErrorCodes { get; set; }
    }
}
