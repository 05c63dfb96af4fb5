/*
 * Defines the numbered priority levels of an action tracker and the parts a UID attribute can
 * name.
 */
namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums
{
    /// <summary>
    /// Values start at 1, so a zero or default priority matches no named member.
    /// </summary>
    public enum ActionTrackerPriority
    {
        Low = 1,
        Medium = 2,
        High = 3
    }
    public enum ActionTrackerUidAttribute
    {
        OrganisationShortCode,
        SiteShortCode,
        ActionTrackerCategoryShortCode,
        CurrentYear,
        At_SSC,
        FiveDigitSerialNumber
    }
}
