/*
 * Response shapes for listing trigger configurations. Each configuration carries its event, action
 * type, transitions, condition rules, target module, reverse association settings, field mappings
 * and status mappings. Transitions, conditions and status mappings reuse the item types from the
 * sync request, so the same shapes are both read and written.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.TriggerConfigs
{
    public class TriggerMappingResponseDto
    {
        /// <summary>
        /// Has the same fields as TriggerMappingDto in the sync request, plus the stored MappingId.
        /// </summary>
        public int MappingId { get; set; }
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

    public class TriggerConfigResponseDto
    {
        public int ConfigId { get; set; }
        public string Name { get; set; }
        public int Status { get; set; }
        public string TriggerEvent { get; set; }
        public string ActionType { get; set; }
        public List<TransitionDto> Transitions { get; set; }
        public List<ConditionRuleDto> Conditions { get; set; }
        public int TargetModuleId { get; set; }
        public int? TargetModuleTypeId { get; set; }
        /// <summary>
        /// An int rather than a bool, paired with the reverse section and check ids below.
        /// </summary>
        public int EnableReverseAssociation { get; set; }
        public int? ReverseSectionId { get; set; }
        public string ReverseCheckId { get; set; }
        public List<TriggerMappingResponseDto> Mappings { get; set; }
        public List<TriggerStatusMappingDto> StatusMappings { get; set; }
    }

    public class GetTriggerConfigsResponseDto
    {
        public List<TriggerConfigResponseDto> Triggers { get; set; }
    }
}
