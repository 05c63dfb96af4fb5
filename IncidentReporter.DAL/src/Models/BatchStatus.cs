/*
 * A two-state flag. NotCompleted is 0 and is therefore the default.
 */
namespace IncidentReporter.DAL.Models
{
    public enum BatchStatus
    {
        NotCompleted = 0,
        Completed = 1
    }
}
