/*
 * Tells a checklist (1) from an investigation (2). Zero is unnamed.
 */
namespace IncidentReporter.DAL.Models
{
    public enum CheckListType
    {
        Checklist = 1,
        Investigation = 2
    }
}
