/*
 * Data shapes for the asset module: asset records with their incidents, tasks, inspections,
 * attachments and maintenance schedules, usage readings and units, maintenance logs, list and
 * export filters, and monthly incident statistics. The classes hold no behaviour and link only
 * through list properties, such as AssetDBO holding lists of AssetMaintenanceDBO and
 * UsageMaintenanceDBO. Several classes keep a string property beside a JToken or List<int> of
 * matching name, and nothing here converts one into the other. Text limits apply only when
 * DataAnnotations validation runs, and AssetDBO is partial, so it may have members declared
 * elsewhere.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// ChecksJson holds the checks as plain text, unlike AssetDBO.Checks, which is a JToken. The
    /// non-nullable ints read as zero when a source omits them.
    /// </summary>
    public class AssetCheckRaw
    {
        public int AssetId
        {
            get; set;
        }
        public int OrganisationId
        {
            get; set;
        }
        public string UniqueAssetId
        {
            get; set;
        }
        public string AssetName
        {
            get; set;
        }
        public int AssetCheckId
        {
            get; set;
        }
        public string ChecksJson
        {
            get; set;
        }
    }

    /// <summary>
    /// DueDate is not nullable, so an unset due date reads as DateTime.MinValue rather than null.
    /// </summary>
    public class CertificationReminderDetails
    {
        public int AssetId
        {
            get; set;
        }
        public string UniqueAssetId
        {
            get; set;
        }
        public string AssetName
        {
            get; set;
        }
        public int OrganisationId
        {
            get; set;
        }
        public string CertificateName
        {
            get; set;
        }
        public DateTime DueDate
        {
            get; set;
        }
    }

    public partial class AssetDBO
    {
        public int? Id
        {
            get; set;
        }
        public int? OrganisationId
        {
            get; set;
        }
        public int? LocationId
        {
            get; set;
        }
        /// <summary>
        /// LocationIds and ProjectIds let one asset carry several values beside the single
        /// LocationId. They are not initialised here, so a reader must expect null as well as an
        /// empty list.
        /// </summary>
        public List<int> LocationIds
        {
            get; set;
        }
        public List<int> ProjectIds
        {
            get; set;
        }

        public List<ProjectDropdownDto> Projects
        {
            get; set;
        }

        /// <summary>
        /// These limits count characters, and null or empty values pass StringLength, so this
        /// attribute alone does not make a field required.
        /// </summary>
        [StringLength(50, ErrorMessage = "ASSET_UID_MAX_LENGTH_EXCEEDED")]
        public string UniqueAssetId
        {
            get; set;
        }
        [StringLength(50, ErrorMessage = "NAME_MAX_LENGTH_EXCEEDED")]
        public string Name
        {
            get; set;
        }
        [StringLength(50, ErrorMessage = "BRAND_MAX_LENGTH_EXCEEDED")] 
        public string Brand
        {
            get; set;
        }
        [StringLength(50, ErrorMessage = "MODEL_MAX_LENGTH_EXCEEDED")] 
        public string Model
        {
            get; set;
        }
        [StringLength(1000, ErrorMessage = "DESCRIPTION_MAX_LENGTH_EXCEEDED")]
        public string Description
        {
            get; set;
        }
        public RecordStatus? Status
        {
            get; set;
        }
        public DateTime? CreatedOn
        {
            get; set;
        }
        public DateTime? ModifiedOn
        {
            get; set;
        }

        public List<IncidentDBO> Incidents
        {
            get; set;
        }
        public List<TaskDTO> Tasks { get; set; }
        public List<AssetInspectionDTO> Inspections { get; set; }
        public List<IncidentDBO> IncidentHistory
        {
            get; set;
        }
        public List<IncidentHistoryAttachmentDBO> Attachments
        {
            get; set;
        }
        public List<IncidentHistoryAttachmentDBO> AssociatedAttachments
        {
            get; set;
        }
        /// <summary>
        /// The two delete fields are single strings, not lists like DeleteAssetMaintenanceIds and
        /// DeleteAssetUsageIds below, so any set of items they name has to be carried inside the
        /// text.
        /// </summary>
        public string DeleteAttachments
        {
            get; set;
        }
        public string DeleteAssociatedAttachments
        {
            get; set;
        }

        public int? AssetTypeId
        {
            get; set;
        }

        [StringLength(50, ErrorMessage = "ASSET_TYPE_NAME_MAX_LENGTH_EXCEEDED")]
        public string AssetType
        {
            get; set;
        }

        public string QrCodeImage { get; set; }

        /// <summary>
        /// AssetsEnabled is a plain int here but int? on AssetMaintenanceDBO and
        /// AssetMaintenanceDTO. An unset value therefore reads as 0 on this class and as null on
        /// those.
        /// </summary>
        public int AssetsEnabled { get; set; }

        // Fields for maitenance
        public List<AssetMaintenanceDBO> AssetMaintenance
        {
            get; set;
        }
        public List<UsageMaintenanceDBO> UsageMaintenance
        {
            get; set;
        }

        public List<int> DeleteAssetMaintenanceIds
        {
            get; set;
        }

        public List<int> DeleteAssetUsageIds
        {
            get; set;
        }

        /// <summary>
        /// Nullable, so an asset with no coordinates keeps null rather than 0,0, which is a real
        /// point on the map.
        /// </summary>
        public double? Latitude
        {
            get; set;
        }
        public double? Longitude
        {
            get; set;
        }
        public string Location
        {
            get; set;
        }

        /// <summary>
        /// These counts are separate ints from the Tasks, Incidents and Inspections lists. Nothing
        /// here keeps them equal to the list sizes, so a count can be set while its list is null.
        /// </summary>
        public int TaskCount
        {
            get; set;
        }

        public int IncidentCount
        {
            get; set;
        }

        public int InspectionCount
        {
            get; set;
        }

        public bool? IsActive
        {
            get; set;
        }

        public int? MimetoRoleId { get; set; }

        public int? UserId { get; set; }

        public List<string> SiteNames { get; set; }

        public List<AssociateIotDeviceRequestDTO> AssociateIotDevices { get; set; }

        public List<IotSingleDeviceResponseDTO> AssociatedIotDevices { get; set; }

        /// <summary>
        /// These Newtonsoft JTokens can hold any JSON shape: object, array or single value.
        /// ListPageChecksString sits beside ListPageChecks with no conversion between them in this
        /// class.
        /// </summary>
        public JToken Checks { get; set; }
        public string ListPageChecksString { get; set; }
        public JToken ListPageChecks { get; set; }    

        public int? CompanyId { get; set; }
        public string CompanyName { get; set; }

    }

    public class AssetsUsageDBO
    {

        public int AssetId
        {
            get; set;
        }
        public int OrganisationId
        {
            get; set;
        }
        /// <summary>
        /// Decimal keeps fractional usage readings exact in base 10. UnitId is a bare int with no
        /// unit object attached.
        /// </summary>
        public decimal AssetUsage
        {
            get; set;
        }
        public int UnitId
        {
            get; set;
        }
        public DateTime RecordedOn
        {
            get; set;
        }
    }

    public class UsageUnitDBO
    {
        public int Id
        {
            get; set;
        }
        public string Unit
        {
            get; set;
        }

        public int OrganisationId
        {
            get; set;
        }

        public int Status
        {
            get; set;
        }
        public DateTime CreatedOn
        {
            get; set;
        }
        public DateTime? ModifiedOn
        {
            get; set;
        }
    }

    public class UsageMaintenanceDBO
    {
        public int Id
        {
            get; set;
        }
        public int? AssetId
        {
            get; set;
        }
        public decimal UsageLimit
        {
            get; set;
        }
        public int UnitId
        {
            get; set;
        }
        /// <summary>
        /// LastServicedAt and ReminderAlertBefore are nullable, so a missing reading stays null
        /// instead of being taken as zero usage.
        /// </summary>
        public decimal? LastServicedAt
        {
            get; set;
        }
        public decimal? ReminderAlertBefore
        {
            get; set;
        }
        /// <summary>
        /// A plain bool, so a newly built instance starts with false.
        /// </summary>
        public bool IsReminderAlertSent { get; set; }
        public int OrganisationId
        {
            get; set;
        }
        public int MimetoModuleId
        {
            get; set;
        }
        public int ModuleCategoryId
        {
            get; set;
        }
        public string Comments
        {
            get; set;
        }

        public DateTime CreatedOn
        {
            get; set;
        }

        public DateTime ModifiedOn
        {
            get; set;
        }
    }

    public class AssetMaintenanceDBO
    {
        public int Id
        {
            get; set;
        }
        public int? AssetId
        {
            get; set;
        }
        public int? OrganisationId
        {
            get; set;
        }
        public DateTime? StartDate
        {
            get; set;
        }
        /// <summary>
        /// Frequency is a non-nullable enum, so an unset schedule takes the enum's zero member
        /// rather than null.
        /// </summary>
        public Frequency Frequency
        {
            get; set;
        }
        public int ModuleCategoryId
        {
            get; set;
        }
        /// <summary>
        /// Comment reuses the description error key and its 1000-character cap; null passes.
        /// </summary>
        [StringLength(1000, ErrorMessage = "DESCRIPTION_MAX_LENGTH_EXCEEDED")]
        public string Comment
        {
            get; set;
        }
        public DateTime? CreatedOn
        {
            get; set;
        }
        public DateTime? ModifiedOn
        {
            get; set;
        }
        /// <summary>
        /// Status is a plain int here, while AssetDBO uses the nullable RecordStatus enum for its
        /// status.
        /// </summary>
        public int Status
        {
            get; set;
        }

        public int? AssetsEnabled { get; set; }

        // Added for maintanence filter
        public int MimetoModuleId { get; set; }

        public int? MimetoRoleId { get; set; }

        public int? UserId { get; set; }

        /// <summary>
        /// RoleIds and AssignedToUsers are not initialised, so they are null until something
        /// assigns them.
        /// </summary>
        public List<int> RoleIds { get; set; }

        public List<int> AssignedToUsers { get; set; }
    }

    /// <summary>
    /// The update and create shapes are identical. Configuration accepts any JSON value as a
    /// JToken.
    /// </summary>
    public class UpdateAssetTypeDTO
    {
        public string AssetType { get; set; }
        public JToken Configuration { get; set; }
    }

    public class CreateAssetTypeDTO
    {
        public string AssetType { get; set; }
        public JToken Configuration { get; set; }
    }

    /// <summary>
    /// Same schedule fields as AssetMaintenanceDBO, plus asset details such as Name, Brand,
    /// UniqueAssetId, AssetType and ScheduledOn. It has no StringLength on Comment, so validating
    /// this class does not cap the comment's length.
    /// </summary>
    public class AssetMaintenanceDTO
    {
        public int Id
        {
            get; set;
        }
        public int? AssetId
        {
            get; set;
        }

        // Added for maintanence overview
        public string AssetType
        {
            get; set;
        }

        public int? OrganisationId
        {
            get; set;
        }
        public DateTime? StartDate
        {
            get; set;
        }
        public Frequency Frequency
        {
            get; set;
        }
        public int ModuleCategoryId
        {
            get; set;
        }
        public string Comment
        {
            get; set;
        }
        public DateTime? CreatedOn
        {
            get; set;
        }
        public DateTime? ModifiedOn
        {
            get; set;
        }
        public int Status
        {
            get; set;
        }

        public int? AssetsEnabled { get; set; }

        public string Name { get; set; }

        public string Brand { get; set; }

        public string UniqueAssetId { get; set; }

        public DateTime? ScheduledOn { get; set; }

        public int? MimetoRoleId { get; set; }

        public int? UserId { get; set; }
    }

    public class AssetMaintenanceLogDBO
    {
        public int Id
        {
            get; set;
        }
        public int? AssetMaintenanceId
        {
            get; set;
        }
        public DateTime? ScheduledOn
        {
            get; set;
        }
        /// <summary>
        /// EntityIds is one string, not a list, so several ids have to be encoded in the text.
        /// </summary>
        public string EntityIds
        {
            get; set;
        }
        public int MimetoModuleId
        {
            get; set;
        }

        public DateTime? CreatedOn
        {
            get; set;
        }

        public DateTime? ModifiedOn
        {
            get; set;
        }
        public int Status
        {
            get; set;
        }
    }

    public class IncidentAssetsDBO
    {
        public int? Id
        {
            get; set;
        }
        public int? IncidentId
        {
            get; set;
        }

        public int? AssetId
        {
            get; set;
        }
    }

    public class ExportAssetsFiltler
    {
        public List<int> OrgId { get; set; }
        public List<string> Column { get; set; }
    }
    public class AssetTypeFilters
    {
        /// <summary>
        /// List&lt;int?&gt; allows null entries, unlike the List&lt;int&gt; in ExportAssetsFiltler.
        /// </summary>
        public List<int?> OrgId
        {
            get; set;
        }
        /// <summary>
        /// PageNumber and PageLimit are not nullable, so an omitted value arrives as zero.
        /// </summary>
        public int PageNumber
        {
            get; set;
        }
        public int PageLimit
        {
            get; set;
        }
        public int? UserId { get; set; }
        public string SortingColumn
        {
            get; set;
        }
        public string SortingOrder
        {
            get; set;
        }
        public string SearchTerm
        {
            get; set;
        }

        /// <summary>
        /// Newtonsoft skips this property in both directions, so a JSON body cannot set it and it
        /// is never written out. Any value it holds is assigned in code after deserialisation.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int MimetoModuleId { get; set; }
    }

    public class AssetStatsDBO
    {
        public int? AvgResolveDays { get; set; }
        public int? Id { get; set; }
        public int? Month { get; set; }
        public int? Year { get; set; }
        public int? TotalResolvedIncidents { get; set; }
        public int? TotalResolvedDays { get; set; }
        public int? MaxResolvedDays { get; set; }
        public int? MinResolvedDays { get; set; }
        /// <summary>
        /// The Str properties sit beside List&lt;int&gt; properties of matching name, and no
        /// conversion between them exists in this class.
        /// </summary>
        public string IncidentsListStr { get; set; }
        public string ResolvedIncidentsListStr { get; set; }

        public List<int> IncidentsList { get; set; }
        public List<int> ResolvedIncidentList { get; set; }

        public int? AssetTypeId { get; set; }
        public int? AssetId { get; set; }
        public string AssetName { get; set; }
        public string UniqueAssetId { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public DateTime? CreatedOn { get; set; }

        public int? TotalIncidentsCount { get; set; }
        public int? OpenIncidentCount { get; set; }
        public int? AvgResolutionTime { get; set; }
    }

    public class AssetOrganisationDBO
    {
        public int? AssetId { get; set; }
        public int? OrganisationId { get; set; }
    }

    public class AssetMaintenanceMimetoModule
    {
        public int Id
        {
            get; set;
        }
        public string ModuleName
        {
            get; set;
        }
        public string Description
        {
            get; set;
        }
        /// <summary>
        /// Status is a Byte here, limited to 0 to 255, while other classes in this file use int for
        /// their status.
        /// </summary>
        public Byte Status
        {
            get; set;
        }

        public int MimetoModuleId
        {
            get; set;
        }
        public DateTime CreatedOn
        {
            get; set;
        }

        public DateTime ModifiedOn
        {
            get; set;
        }
    }
}
