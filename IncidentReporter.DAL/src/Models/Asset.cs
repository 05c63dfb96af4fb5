/*
 * Plain property bags for asset categories, asset locations, usage readings, per-asset check forms
 * and the links between maintenance records and roles or users; none of the classes holds logic.
 * The check form nests three levels deep: AssetCheckConfig lists AssetSection items, each section
 * lists AssetCheck items, and each check lists AssetCheckOption choices. The classes ending in DBO
 * share one audit set of creator, modifier, two timestamps and a RecordStatus. The Row classes
 * keep only the two ids that pair a maintenance record with a role or a user.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AssetCategoryResponseDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class AssetLocationResult
    {
        public int AssetId { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
    }

    /// <summary>
    /// Paging only: a page number and a page size, with no search, sort or date range.
    /// </summary>
    public class AssetUsageFilter
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }

    public class AssetsUsageResponseDTO
    {
        public int Id { get; set; }
        public int AssetId { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// decimal keeps the reading exact; UnitId and UnitName say which unit the number is in.
        /// </summary>
        public decimal AssetUsage { get; set; }
        public int UnitId { get; set; }
        public string UnitName { get; set; }
        public DateTime RecordedOn { get; set; }
    }

    public class AssetCheckConfig
    {
        public List<AssetSection> Sections { get; set; }
    }

    public class AssetSection
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public int Rank { get; set; }
        public int OrganisationId { get; set; }
        public bool AllowAttachments { get; set; }
        public bool IsMainSection { get; set; }
        public bool AllowTaskAssociation { get; set; }
        public string TaskNavigationURL { get; set; }
        public FileUploadControl FileUploadControl { get; set; }
        public List<AssetCheck> Checks { get; set; }
        public List<FileDetail> SectionFiles { get; set; }
    }

    public class AssetCheck
    {
        public int Id { get; set; }
        public string Check { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object, so one check can hold text, a number, a chosen option or any other
        /// answer shape; callers must test the runtime type before using it.
        /// </summary>
        public object Value { get; set; }
        /// <summary>
        /// An int flag rather than a bool, so callers compare it with a number.
        /// </summary>
        public int IsMandatory { get; set; }
        public List<AssetCheckOption> CheckOptions { get; set; }
    }

    public class AssetCheckOption
    {
        public int OptionId { get; set; }
        public string OptionText { get; set; }
    }

    public class AssetChecksDBO
    {
        public int Id { get; set; }
        public int AssetId { get; set; }
        /// <summary>
        /// Checks and ListPageChecks are plain strings, so the sectioned AssetCheckConfig structure
        /// is not tied to this row by type.
        /// </summary>
        public string Checks { get; set; }
        public string ListPageChecks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class AssetMaintenanceRolesDBO
    {
        public int Id { get; set; }
        public int AssetMaintenanceId { get; set; }
        public int OrganisationId { get; set; }
        public int RoleId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class AssetMaintenanceUsersDBO
    {
        public int Id { get; set; }
        public int AssetMaintenanceId { get; set; }
        public int OrganisationId { get; set; }
        public int UserId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// A two-id projection of AssetMaintenanceRolesDBO, without the organisation, audit or status
    /// columns.
    /// </summary>
    public class AssetMaintenanceRoleRow
    {
        public int AssetMaintenanceId { get; set; }
        public int RoleId { get; set; }
    }

    public class AssetMaintenanceUserRow
    {
        public int AssetMaintenanceId { get; set; }
        public int UserId { get; set; }
    }
}
