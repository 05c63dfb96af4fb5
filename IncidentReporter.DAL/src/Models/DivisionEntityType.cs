/*
 * Division is 1 and DivisionComment is 2, so zero is unnamed.
 */
namespace IncidentReporter.DAL.Models
{
    public enum DivisionEntityType
    {
        Division=1,
        DivisionComment=2
    }
}
