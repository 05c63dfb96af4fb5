/*
 * Holds dropdown choices as label-value string pairs, grouped into condition-operator and
 * source-type lists for one response.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.TriggerConfigs
{
    public class DropdownOptionDto
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }

    public class TriggerConfigsDropdownsResponseDto
    {
        public List<DropdownOptionDto> ConditionOperators { get; set; }
        public List<DropdownOptionDto> SourceTypes { get; set; }
    }
}
