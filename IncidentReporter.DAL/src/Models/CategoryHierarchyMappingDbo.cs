/*
 * Links a category to a hierarchy node, with a pending flag and a path string.
 */
namespace IncidentReporter.DAL.Models
{
    public class CategoryHierarchyMappingDbo
    {
        public int CategoryId { get; set; }
        public int NodeId { get; set; }
        public bool IsPending { get; set; }
        public string Path { get; set; }
    }
}
