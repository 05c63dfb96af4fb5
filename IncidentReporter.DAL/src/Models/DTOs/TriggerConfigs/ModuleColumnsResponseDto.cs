/*
 * Lists a module's database columns with their display labels, and the modules that can be
 * targeted, each flagged for whether it supports status updates.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.TriggerConfigs
{
    public class ColumnDisplayDto
    {
        public string DbColumn { get; set; }
        public string DisplayLabel { get; set; }
    }

    public class TargetModuleDto
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
        public bool SupportsStatusUpdate { get; set; }
    }

    public class ModuleColumnsResponseDto
    {
        public int ModuleId { get; set; }
        public List<ColumnDisplayDto> Columns { get; set; }
        public List<TargetModuleDto> TargetModules { get; set; }
    }
}
