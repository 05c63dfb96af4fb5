/*
 * Numbers the hierarchy sources from 1, so zero matches no member.
 */
namespace IncidentReporter.DAL.Models
{
    public enum HierarchySourceType
    {
        Custom = 1,
        OrgMaster = 2,
        ModuleType = 3
    }
}
