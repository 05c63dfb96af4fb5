/*
 * Describes a shift with a name, an end time as text and a start hour as an integer.
 */
namespace IncidentReporter.DAL.Models
{
    public class WorkPermitShiftTiming
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string EndTime { get; set; }
        public int StartTimeHours { get; set; }
    }
}
