/*
 * Tells a User source (1) from a System source (2). Zero is unnamed.
 */
namespace IncidentReporter.DAL.Models
{
    public enum CreatedSource
    {
        User = 1,
        System = 2
    }
}
