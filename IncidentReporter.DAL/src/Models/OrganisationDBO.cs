/*
 * Carries an organisation's settings, owners, packages, geofence and module data in one object,
 * plus MimetoRoleList and ModulePrivileges for per-role module rights. There is no logic here,
 * only auto-properties. Several settings appear twice, once structured and once as text or a
 * Json.NET token: GeoFence and GeoFenceText, Center and CenterText, PageFlags and PageFlagsJson,
 * PtwPreferences and PtwPreferencesJson, and CalendarConfig and CalendarConfigString. Nothing here
 * converts between the members of a pair. Four string members carry StringLength limits, which
 * take effect only when a DataAnnotations validator runs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class OrganisationDBO
    {
        public int? Id { get; set; }

        public string OrganisationUid { get; set; }

        /// <summary>
        /// StringLength checks only the maximum length here, so a null or empty name passes. On
        /// failure the reported message is the fixed text given in ErrorMessage.
        /// </summary>
        [StringLength(200, ErrorMessage = "ORGANISATION_NAME_MAX_LENGTH_EXCEEDED")]
        public string OrganisationName { get; set; }

        [StringLength(255, ErrorMessage = "SUB_DOMAIN_MAX_LENGTH_EXCEEDED")]
        public string SubDomain { get; set; }

        public bool? IsCloseOrganisation { get; set; }

        public RecordStatus? Status { get; set; }

        public DateTime? CreatedOn { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public string OrganisationIcon { get; set; }

        public bool? VerificationStatus { get; set; }

        [StringLength(256, ErrorMessage = "EMAIL_MAX_LENGTH_EXCEEDED")]
        public string Email { get; set; }

        public List<PackageDBO> Packages { get; set; }

        /// <summary>
        /// Package, Packages and DeletedPackages are independent: a single PackageDBO, a list of
        /// them and a list of int ids. The class keeps no link between them.
        /// </summary>
        public PackageDBO Package { get; set; }

        public string PreferredEmails { get; set; }
        public string Division { get; set; }
        public List<Point> GeoFence { get; set; }
        public Point Center { get; set; }
        public int? ZoomLevel { get; set; }

        public int? UserId { get; set; }

        public int? OwnerId { get; set; }

        public bool? FeedStatus { get; set; }
        public DateTime? LastLoginAt { get; set; }
        public bool? CanResolveIncidents { get; set; }
        public bool? IsIncidentClosed { get; set; }
        public int? GeofencingBufferDistanceMeters { get; set; }
        public string GeoFenceText { get; set; }
        public string CenterText { get; set; }

        public string Token { get; set; }

        public bool? Visibility { get; set; }

        public int? InvoiceId { get; set; }

        [StringLength(1000, ErrorMessage = "ADDRESS_MAX_LENGTH_EXCEEDED")]
        public string Address { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Unlike the bool? flags around it, EnablePayments is a plain bool, as are AllowSms and
        /// CallOut, so an unset value reads false rather than null. UserPasswordRetentionDays
        /// likewise reads 0.
        /// </summary>
        public bool EnablePayments { get; set; }
        public string PayPalEmail { get; set; }
        public List<int> DeletedPackages { get; set; }
        public bool? EnableSeverity { get; set; }
        public bool? EnableAssignedTo { get; set; }
        public string SeverityConfig { get; set; }
        public ModuleList PageFlags { get; set; }
        public JArray PageFlagsJson { get; set; }
        public ModuleList PageTitles { get; set; }
        public bool AllowSms { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public OrganisationPreferences OrganisationPreferences { get; set; }
        public List<Modules> Modules { get; set; }
        public int? IndustryTypeId { get; set; }
        public string IndustryType { get; set; }
        public string OrganisationBanner { get; set; }
        public int? TimezoneId { get; set; }
        public TimezoneDBO TimezoneDBO { get; set; }
        public string OrganisationShortCode { get; set; }
        public List<int> MimetoRoleIds { get; set; }
        public List<ModulePrivileges> Privileges { get; set; }
        public PtwPreferences PtwPreferences { get; set; }
        public string PtwPreferencesJson { get; set; }
        public bool? AllowPortalUserCreation { get; set; }
        public int? DefaultCompanyId { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// OwnerId, OwnerIds (whose entries may be null) and Owners hold owner data in three shapes
        /// that this class does not reconcile.
        /// </summary>
        public List<int?> OwnerIds { get; set; }
        public bool CallOut { get; set; }
        public int UserPasswordRetentionDays { get; set; }
        public List<OrganisationOwnerDto> Owners { get; set; }
        public OrganisationSettings OrganisationSettings { get; set; }
        public List<AssetMaintenanceModuleDto> AssetMaintenanceModules { get; set; }
        public List<KpiModuleDto> KpiSupportedModules { get; set; }
        public List<AssetUsageMaintenanceModuleDto> AssetUsageMaintenanceModules { get; set; }
        public string AdditionalSettings { get; set; }
        public NotificationTimeWindow NotificationTimeWindow { get; set; }
        public JToken CalendarConfig { get; set; }
        /// <summary>
        /// JsonIgnore makes Newtonsoft.Json skip CalendarConfigString when serializing and
        /// deserializing, so only CalendarConfig passes through JSON and the string gets a value
        /// only by direct assignment.
        /// </summary>
        [JsonIgnore] public string CalendarConfigString { get; set; }
    }

    public class MimetoRoleList
    {
        public int? MimetoRoleId { get; set; }
        /// <summary>
        /// Pairs one optional role id with that role's list of module privileges. Both start null.
        /// </summary>
        public List<ModulePrivileges> Privileges { get; set; }
    }
    public class ModulePrivileges
    {
        public int? Id { get; set; }
        public int? MimetoModuleId { get; set; }
        public string MimetoModuleName { get; set; }
        /// <summary>
        /// Read, Create and Update are nullable ints rather than bools, so null stays distinct from
        /// 0, and the class sets no allowed range.
        /// </summary>
        public int? Read { get; set; }
        public int? Create { get; set; }
        public int? Update { get; set; }
        public Modules Preferences { get; set; }
        public int? Position { get; set; }
    }
}
