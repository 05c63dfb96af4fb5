using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Represents the rule-definition table (tbl_org_module_association_config).
    /// </summary>
    public class OrgModuleAssociationConfigDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SourceModuleId { get; set; }
        public int TargetModuleId { get; set; }
        /// <summary>
        /// Nullable, so a rule can be stored without a category.
        /// </summary>
        public int? CategoryId { get; set; }
        public string Label { get; set; }
        public int? SectionId { get; set; }
        /// <summary>
        /// A string, not a number; pairings copy the same value, and matching compares it across
        /// modules.
        /// </summary>
        public string CheckId { get; set; }
        public int Status { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
    }
    /// <summary>
    /// Represents a materialised pairing between a record in the source module and a
    /// record in the target module (tbl_module_record_association).
    /// </summary>
    public class ModuleRecordAssociationDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Points back to the OrgModuleAssociationConfigDbo rule that produced this pairing.
        /// </summary>
        public int AssociationConfigId { get; set; }
        public int SourceModuleId { get; set; }
        public int SourceRecordId { get; set; }
        public int TargetModuleId { get; set; }
        public int TargetRecordId { get; set; }
        public int? SectionId { get; set; }
        public string CheckId { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Only set on the pairing row; the rule row carries no such flag, so each pairing holds
        /// its own visibility choice.
        /// </summary>
        public bool AllowCrossSiteVisibility { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
    }
    /// <summary>
    /// Minimal projection returned by the query that extracts rows from
    /// tbl_org_module_association_config.
    /// </summary>
    public class ModuleAssociationConfigExtractDto
    {
        /// <summary>The unique check identifier produced during config extraction.</summary>
        public string CheckId { get; set; }
        /// <summary>Database table section ID linked to this check.</summary>
        public int SectionId { get; set; }
        /// <summary>The target module ID.</summary>
        public int TargetModuleId { get; set; }
    }
    /// <summary>
    /// Combines a CheckId string with the target record IDs whose layout
    /// contained that CheckId.
    /// </summary>
    public class ModuleAssociationCheckDto
    {
        /// <summary>
        /// The unique check identifier from the module's layout JSON.
        /// Used to match records from different modules that share the same check.
        /// </summary>
        public string CheckId { get; set; }
        /// <summary>
        /// Database table section ID associated with this check.
        /// </summary>
        public int SectionId { get; set; }
        /// <summary>
        /// Target record IDs whose layout contained this check.
        /// </summary>
        public List<int> TargetRecordIds { get; set; }

        /// <summary>
        /// The constructor starts the list empty, so code that adds matches never meets a null list
        /// and an unmatched check serialises as an empty array.
        /// </summary>
        public ModuleAssociationCheckDto()
        {
            TargetRecordIds = new List<int>();
        }
    }

    /// <summary>
    /// Represents a record that was resolved from a check-id match, ready to be returned
    /// by the read-path API.
    /// </summary>
    public class AssociatedModuleRecordDto
    {
        /// <summary>
        /// The module that owns this record.
        /// </summary>
        public int ModuleId { get; set; }
        /// <summary>
        /// Human-readable module name.
        /// </summary>
        public string ModuleName { get; set; }
        /// <summary>
        /// The matched record's primary key in its own table.
        /// </summary>
        public int RecordId { get; set; }
        /// <summary>
        /// Human-readable record name.
        /// </summary>
        public string RecordName { get; set; }
        /// <summary>
        /// Database table section ID carried from the check array.
        /// </summary>
        public int? SectionId { get; set; }
        /// <summary>
        /// The check identifier used to match this record.
        /// </summary>
        public string CheckId { get; set; }
    }

    /// <summary>
    /// Represents a directly linked record used for prefills from another module/record screen.
    /// </summary>
    public class PrimaryAssociationDto
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
        public int RecordId { get; set; }
        public string RecordName { get; set; }
        /// <summary>
        /// Copied from the parent link or the main check config; true means the linked record is
        /// opened when this one is edited.
        /// </summary>
        public bool OpenOnEdit { get; set; }
    }


    /// <summary>
    /// Represents a row from the tbl_org_module_config_json table
    /// which stores per-module configuration as a JSON blob.
    /// </summary>
    public class CategoryConfigurationJsonDbo
    {
        public int CategoryId { get; set; }
        public string Configuration { get; set; }
    }
    /// <summary>
    /// Primary parent link of a record.
    /// </summary>
    public class PrimaryParentLinkDbo
    {
        public int RecordId { get; set; }
        public string CheckId { get; set; }
        public int ParentModuleId { get; set; }
        public int ParentRecordId { get; set; }
        public bool OpenOnEdit { get; set; }
    }

    /// <summary>
    /// Configuration of the main check of a module.
    /// </summary>
    public class MainAssociationCheckDbo
    {
        public string CheckId { get; set; }
        public int ModuleId { get; set; }
        /// <summary>
        /// Separate from OpenParentOnEdit, so prefilling on create and opening on edit are set
        /// apart for each module.
        /// </summary>
        public bool PrefillParentOnCreate { get; set; }

        public bool OpenParentOnEdit { get; set; }
    }

    /// <summary>
    /// Lightweight link row persisted for each record-to-record association pair.
    /// </summary>
    public class AssociationLinkRow
    {
        public int SourceRecordId { get; set; }
        public int TargetModuleId { get; set; }
        public int TargetRecordId { get; set; }
        public int? SectionId { get; set; }
        public string CheckId { get; set; }
    }

    /// <summary>
    /// A record that has been resolved using the best-available naming rule.
    /// </summary>
    public class ResolvedRecord
    {
        /// <summary>Module name of the record.</summary>
        public string ModuleName { get; set; }

        /// <summary>Best available name for the record.</summary>
        public string RecordName { get; set; }
    }

    /// <summary>
    /// Holds a table and column names per module; values read from here name tables and columns
    /// rather than data, so they must match the schema exactly.
    /// </summary>
    public class ModuleTableConfigDbo
    {
        public int Id { get; set; }
        public int MimetoModuleId { get; set; }
        public string TableName { get; set; }
        public string NameColumn { get; set; }
        public string ModuleDisplayName { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// The three Checks properties name where a record's check JSON lives, which may be a table
        /// other than TableName.
        /// </summary>
        public string ChecksTable { get; set; }
        public string ChecksIdColumn { get; set; }
        public string ChecksJsonColumn { get; set; }
    }
    /// <summary>
    /// Dependency Rules: minimal projection of tbl_mimeto_module used to
    /// build the module display-name lookup map.
    /// </summary>
    public class DependencyRuleMimetoModuleRow
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class DependencyRuleRecordChecksRow
    {
        public string ChecksJson { get; set; }
    }

    public class DependencyRuleLinkRow
    {
        /// <summary>
        /// Single-letter codes; the Direction values compared against these must match case and
        /// length exactly.
        /// </summary>
        public const string Forward = "F";
        public const string Reverse = "R";

        public string Direction { get; set; }
        public int ModuleId { get; set; }
        public int RecordId { get; set; }
        public int? SectionId { get; set; }
    }

    public class DependencyRuleRecordStateRow
    {
        public int RecordId { get; set; }
        /// <summary>
        /// Nullable, so a record with no state type still yields a row.
        /// </summary>
        public int? StateTypeId { get; set; }
    }
    /// <summary>
    /// Maps an MimetoModule Id to its actual MySQL table name.
    /// </summary>
    public class ModuleIdTableMappingDbo
    {
        public int Id { get; set; }

        /// <summary>MimetoModule Id (FK → tbl_mimeto_module)</summary>
        public int ModuleId { get; set; }

        /// <summary>Actual MySQL table name (e.g. "tbl_mimeto_item", "tbl_contractor")</summary>
        public string TableName { get; set; }

        /// <summary>MySQL column name for the primary key (e.g. "MimetoItemId")</summary>
        public string EntityIdColumnName { get; set; }

        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        /// <summary>
        /// Uses the RecordStatus enum, while the rule and pairing rows above keep Status as a plain
        /// int.
        /// </summary>
        public RecordStatus Status { get; set; }
    }
}
