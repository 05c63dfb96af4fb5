/*
 * One link row that pairs an action tracker id with a department id and carries the department's
 * name.
 */
namespace IncidentReporter.DAL.Models
{
    public class ActionTrackerDepartmentDbo
    {
        public int ActionTrackerId { get; set; }
        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }
    }
}
