/*
 * A source record reduced to an integer Id and a Name.
 */
namespace IncidentReporter.DAL.Models
{
    public class HierarchySourceRecordDbo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
