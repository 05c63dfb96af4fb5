/*
 * Describes one level of an organisation's hierarchy for a module. It records where the level's
 * entries come from, through SourceType, SourceKey and an optional SourceModuleId, and whether it
 * is the root level.
 */
namespace IncidentReporter.DAL.Models
{
    public class ModuleHierarchyLevelDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        public string Name { get; set; }
        public HierarchySourceType SourceType { get; set; }
        public string SourceKey { get; set; }
        public int? SourceModuleId { get; set; }
        public bool IsRoot { get; set; }
        public RecordStatus Status { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
    }
}
