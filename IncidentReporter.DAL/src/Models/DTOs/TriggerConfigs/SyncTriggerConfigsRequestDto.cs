/*
 * Request for syncing the trigger configurations of one trigger event as a list of items. Each
 * item carries transitions, condition rules, an action type, a target module, optional reverse
 * association settings, field mappings from a source to a target, and mappings from source to
 * target state types.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.TriggerConfigs
{
    public class TriggerMappingDto
    {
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

    public class TransitionDto
    {
        /// <summary>
        /// From and To are lists of ints, so one transition can name several values on each side.
        /// </summary>
        public List<int> From { get; set; }
        public List<int> To { get; set; }
    }

    public class TriggerStatusMappingDto
    {
        /// <summary>
        /// MappingId is nullable here, while the row type below always has one and also records its
        /// trigger config id.
        /// </summary>
        public int? MappingId { get; set; }
        public int SourceStateTypeId { get; set; }
        public int TargetStateTypeId { get; set; }
    }

    public class TriggerStatusMappingRowDto
    {
        public int MappingId { get; set; }
        public int TriggerConfigId { get; set; }
        public int SourceStateTypeId { get; set; }
        public int TargetStateTypeId { get; set; }
    }

    public class ConditionRuleDto
    {
        public int? SectionId { get; set; }
        public string CheckId { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Operator, value and connector are free strings; nothing here limits them to a fixed set.
        /// </summary>
        public string Connector { get; set; }
    }

    public class SyncTriggerItemDto
    {
        public int? ConfigId { get; set; }

        [Required(ErrorMessage = "TRIGGER_NAME_REQUIRED")]
        public string Name { get; set; }
        public int Status { get; set; }

        public List<TransitionDto> Transitions { get; set; }
        public List<ConditionRuleDto> Conditions { get; set; }
        public string ActionType { get; set; }

        /// <summary>
        /// Required on a nullable int rejects a missing or null value; ConfigId above has no such
        /// rule and may be null.
        /// </summary>
        [Required(ErrorMessage = "TARGET_MODULE_ID_REQUIRED")]
        public int? TargetModuleId { get; set; }

        public int? TargetModuleTypeId { get; set; }

        public int EnableReverseAssociation { get; set; }
        public int? ReverseSectionId { get; set; }
        public string ReverseCheckId { get; set; }

        public List<TriggerMappingDto> Mappings { get; set; }
        public List<TriggerStatusMappingDto> StatusMappings { get; set; }
    }

    public class SyncTriggerConfigsRequestDto
    {
        public string TriggerEvent { get; set; }

        /// <summary>
        /// Required only rejects a null list; an empty list passes this check.
        /// </summary>
        [Required(ErrorMessage = "TRIGGERS_LIST_REQUIRED")]
        public List<SyncTriggerItemDto> Triggers { get; set; }
    }
}
