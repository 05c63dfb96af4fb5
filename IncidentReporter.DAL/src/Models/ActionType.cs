/*
 * Check-in and check-out action codes, numbered from 1 rather than 0.
 */
namespace IncidentReporter.DAL.Models
{
    public enum ActionType
    {
        CheckIn=1,
        CheckOut=2
    }
}
