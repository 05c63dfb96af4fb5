using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // Answer shapes that only the API names (BaseResponseData and the BLLs that fill it), in the
    // DAL's models namespace. No repository reads them, so they carry no members.

    public class AuditStatusDBO { }

    public class IncidentManagementInjuryDBO { }

    public class IncidentManagementInvestigationIncidentCategoriesDBO { }

    public class IncidentManagementStatusDBO { }

    public class InspectionStatusCountSummaryDTO { }

    public class PermitToWorkUserDTO { }

    /// <summary>Fixed lookups the BLLs and access attributes read.</summary>
    public static partial class ConstantsDBO
    {
        /// <summary>
        /// App module names whose portal module is not the name without its "app-" prefix (app name
        /// to portal name). None is listed, so every app module maps by the prefix rule.
        /// </summary>
        public static readonly Dictionary<string, string> AppToPortalModuleExceptions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Column headers by which the certification reminder (RenewalReminder) recognises, in an asset's table
        /// section, the certificate name column and the due date column.
        /// </summary>
        public static readonly List<string> ExpectedCertificateNameKeys = new List<string>
        {
            "Certificate Name", "Certificate", "Certification Name", "Certification", "Certificate Type"
        };

        public static readonly List<string> ExpectedAssetsDueDateKeys = new List<string>
        {
            "Due Date", "Expiry Date", "Expiry", "Valid Till", "Valid Until", "Validity", "Next Due Date"
        };

        /// <summary>
        /// Operators a trigger condition can test a check value with (stored value to label),
        /// offered by GET Trigger-Configs/Dropdowns.
        /// </summary>
        public static readonly Dictionary<string, string> TriggerConditionOperators = new Dictionary<string, string>
        {
            { "equals", "Equals" },
            { "not_equals", "Not equals" },
            { "contains", "Contains" },
            { "not_contains", "Does not contain" },
            { "greater_than", "Greater than" },
            { "less_than", "Less than" },
            { "is_empty", "Is empty" },
            { "is_not_empty", "Is not empty" }
        };

        /// <summary>
        /// Where a trigger field mapping takes its value from: a column of the source record, a
        /// check of one of its sections, or a fixed value (SourceDbColumn, SourceSectionId and
        /// SourceCheckId, SourceStaticValue of TriggerMappingDto).
        /// </summary>
        public static readonly Dictionary<string, string> TriggerSourceTypes = new Dictionary<string, string>
        {
            { "db_column", "Record field" },
            { "check", "Checklist field" },
            { "static", "Fixed value" }
        };

        /// <summary>
        /// Labels under which a record's list-page checks carry the expected due date that an action
        /// tracker takes when it has none of its own (compared trimmed and without regard to case, or
        /// as letters and digits only).
        /// </summary>
        public static readonly string[] ExpectedDueDateKeys = { "ExpectedDueDate" };

        /// <summary>
        /// Data properties that JsonSanitizationHelper.CompareJsonSchema lets through without a
        /// counterpart in the setup JSON. None is listed, so every data property must stand in the
        /// setup.
        /// </summary>
        public static readonly HashSet<string> IgnoredJsonSchemaProperties = new HashSet<string>(StringComparer.Ordinal);
    }
}
