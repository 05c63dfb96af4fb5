/*
 * Appointment approval states with explicit values 1 to 4, so 0 matches no state.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AppointmentApprovalStatus
    {
        Pending = 1,
        Approved = 2,
        Rejected = 3,
        Cancelled = 4
    }
}
