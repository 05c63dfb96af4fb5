/*
 * Has one member, Department, at 1, so zero is unnamed.
 */
namespace IncidentReporter.DAL.Models
{
    public enum DepartmentEntityType
    {
        Department = 1
    }
}
