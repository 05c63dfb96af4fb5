/*
 * Data shapes for checklist answers, duplicate links, sites with geofence, attachments and
 * calendar settings, and the module and role settings tied to a site. LocationDBO is the largest,
 * nesting attachments, site images and per-module category dictionaries. SiteModuleMappingResult
 * builds its list in the constructor and LocationDBO starts MimetoRoleIds as an empty list, so
 * both lists are non-null on a fresh object.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class CheckListDetails
    {
        public int CheckListId { get; set; }

        /// <summary>
        /// Validation caps Answer at 2048 characters with ANSWERS_MAX_LENGTH_EXCEEDED; a null
        /// Answer passes, and the ChecklistAnswers list gets no length check.
        /// </summary>
        [StringLength(2048, ErrorMessage = "ANSWERS_MAX_LENGTH_EXCEEDED")]
        public string Answer { get; set; }
        public long? IncidentId { get; set; }

        public string Question { get; set; }
        public CheckListType CheckListType { get; set; }
        public List<string> ChecklistAnswers { get; set; }
    }

    public class DuplicateIncidentDBO
    {
        public int Id { get; set; }
        public long IncidentId { get; set; }
        /// <summary>
        /// IncidentId and DuplicateIncidentId are both 64-bit ids, matching the long Id of
        /// IncidentDBO, so one row pairs two incidents.
        /// </summary>
        public long DuplicateIncidentId { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class LocationDBO
    {
        public int? Id { get; set; }
        public int? OrganisationId { get; set; }

        [StringLength(100, ErrorMessage = "LOCATION_NAME_LENGTH_EXCEEDED")]
        public string LocationName { get; set; }

        public string SiteShortCode { get; set; }
        public int? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// LocationAddress and Address carry the same 1000-character limit and error key, but each
        /// is checked on its own and they can hold different values.
        /// </summary>
        [StringLength(1000, ErrorMessage = "ADDRESS_MAX_LENGTH_EXCEEDED")]
        public string LocationAddress { get; set; }
        /// <summary>
        /// Latitude and Longitude are non-nullable decimals, so a location built without
        /// coordinates holds 0 and 0 rather than null, unlike IncidentDBO, whose coordinates can be
        /// null.
        /// </summary>
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public int UsersCount { get; set; }

        [StringLength(1000, ErrorMessage = "ADDRESS_MAX_LENGTH_EXCEEDED")]
        public string Address { get; set; }
        public List<Point> GeoFence { get; set; }
        public string GeoFenceText { get; set; }
        public Point Center { get; set; }
        public string CenterText { get; set; }
        public int? ZoomLevel { get; set; }
        /// <summary>
        /// AllowSiteAllUsers and AllowSiteAllCompanies are nullable ints, not bools, so they take
        /// any integer as well as null.
        /// </summary>
        public int? AllowSiteAllUsers { get; set; }
        public int? AllowSiteAllCompanies { get; set; }
        public List<IncidentHistoryAttachmentDBO> Attachments { get; set; }
        public List<IncidentHistoryAttachmentDBO> SitesAssociatedDocuments { get; set; }
        public string DeleteAttachments { get; set; }
        public string DeleteAssociatedAttachments { get; set; }
        public string UserIds { get; set; }
        public string UserDetails { get; set; }
        public PortalNotificationType NotificationType { get; set; }
        public string QrCodeImage { get; set; }
        public string QrCodePdf { get; set; }
        public string AttendanceQrCodeImage { get; set; }
        public string AttendanceQrCodePdf { get; set; }
        public List<SiteImageDBO> SiteImages { get; set; }
        public int? PPEReturnExpectedByInDays { get; set; }
        /// <summary>
        /// CalendarConfig holds arbitrary JSON as a Newtonsoft token; CalendarConfigString is
        /// marked JsonIgnore, so Newtonsoft neither writes nor reads it.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken CalendarConfig { get; set; }

        [JsonIgnore]
        public string CalendarConfigString { get; set; }
        public int? NumberOfDivisions { get; set; }
        public int? NumberOfCompanies { get; set; }
        public int? NumberOfContractorWorkers { get; set; }
        public string OrganisationName { get; set; }
        public int IsActive { get; set; }
        /// <summary>
        /// Both dictionaries are keyed by int; ModuleCategoryMappings maps to bare ids while
        /// ModuleCategorySelections maps to Id and Name pairs, and nothing here keeps their keys
        /// alike.
        /// </summary>
        public Dictionary<int, List<int>> ModuleCategoryMappings { get; set; }
        /// <summary>
        /// Starts as an empty list so callers can add to it without a null check, though assigning
        /// null is still allowed.
        /// </summary>
        public List<int> MimetoRoleIds { get; set; } = new List<int>();
        public Dictionary<int, List<SiteModuleTypeCategoryDto> > ModuleCategorySelections { get; set; }
    }

    public class SiteModuleTypeCategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
    public class ModulePreferenceDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
    public class SiteModuleMappingResult
    {
        public bool HasAnyMapping { get; set; }
        public List<int> ActiveTypeIds { get; set; }

        public SiteModuleMappingResult()
        {
            ActiveTypeIds = new List<int>();
        }
    }

    public class PreferenceModuleJson
    {
        public int Id { get; set; }
        public string ModuleName { get; set; }
        /// <summary>
        /// IsVisible and IsMandatory are ints, not bools, so any integer is accepted.
        /// </summary>
        public int IsVisible { get; set; }
        public int IsMandatory { get; set; }
        public List<int> AppModuleIds { get; set; }
        public int Position { get; set; }
    }

    public class ModuleMetaConfig
    {
        public string Table { get; set; } 
        public string IdCol { get; set; }
        public string NameCol { get; set; }
        public string OrgCol { get; set; }
    }

    public class SiteRoleAssignmentDBO
    {
        public int? Id { get; set; }
        public int SiteId { get; set; }
        public int MimetoRoleId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus? Status { get; set; }
    }
}
