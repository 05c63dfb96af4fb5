/*
 * A node in a module hierarchy. It sits on a level, may point to a parent node and a child level,
 * may link to a source record, and carries a path string.
 */
namespace IncidentReporter.DAL.Models
{
    public class ModuleHierarchyNodeDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        public int LevelId { get; set; }
        public int? ParentNodeId { get; set; }
        public int? ChildLevelId { get; set; }
        public string Name { get; set; }
        public int? SourceRecordId { get; set; }
        public string Path { get; set; }
        public RecordStatus Status { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
    }
}
