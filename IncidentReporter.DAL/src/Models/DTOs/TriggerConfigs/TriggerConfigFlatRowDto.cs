/*
 * Holds one flattened row of a trigger configuration. Config-level fields, an optional condition,
 * reverse-association settings and one source-to-target field mapping sit side by side.
 */
namespace IncidentReporter.DAL.Models.DTOs.TriggerConfigs
{
    public class TriggerConfigFlatRowDto
    {
        public int ConfigId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Status and EnableReverseAssociation are plain ints rather than bools or enums.
        /// </summary>
        public int Status { get; set; }
        public string TriggerEvent { get; set; }
        public string ActionType { get; set; }

        /// <summary>
        /// Both status ids are held as strings, not ints.
        /// </summary>
        public string TriggerFromStatusId { get; set; }

        public string TriggerToStatusId { get; set; }

        public int? ConditionSectionId { get; set; }

        public string ConditionCheckId { get; set; }

        public string ConditionOperator { get; set; }

        public string ConditionValue { get; set; }

        public int TargetModuleId { get; set; }

        public int? TargetModuleTypeId { get; set; }

        public int EnableReverseAssociation { get; set; }

        public int? ReverseSectionId { get; set; }

        public string ReverseCheckId { get; set; }

        /// <summary>
        /// Nullable, like the other mapping ids and section ids, so a row can carry a config with
        /// no mapping values.
        /// </summary>
        public int? MappingId { get; set; }

        public string SourceType { get; set; }

        public string SourceDbColumn { get; set; }

        public int? SourceSectionId { get; set; }

        public string SourceCheckId { get; set; }

        public string SourceStaticValue { get; set; }

        public string TargetType { get; set; }

        public string TargetDbColumn { get; set; }

        public int? TargetSectionId { get; set; }

        public string TargetCheckId { get; set; }
    }
}
