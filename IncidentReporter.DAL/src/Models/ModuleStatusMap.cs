/*
 * Maps a target status id to a table name and column name in a target module.
 */
namespace IncidentReporter.DAL.Models
{
    public class ModuleStatusMap
    {
        public int TargetStatusId { get; set; }
        public string TargetModuleTableName { get; set; }
        public string TargetModuleColumnName { get; set; }
    }
}
