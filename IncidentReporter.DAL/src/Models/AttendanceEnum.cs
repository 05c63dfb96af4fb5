/*
 * Attendance states start at 1, so zero matches no named state.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AttendanceEnum
    {
        Present = 1,
        Absent = 2,
        INCOMING = 3
    }


}
