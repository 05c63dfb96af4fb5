/*
 * Two plain data classes, each pairing an integer Id with a status number or faculty name.
 */
namespace IncidentReporter.DAL.Models
{
    public class BatchParticipantId
    {
        public int Id { get; set; }
        public int BatchStatus { get; set; }
    }

    public class BatchFacultiesId
    {
        public int Id { get; set; }
        public string FacultyName { get; set; }
    }
}
