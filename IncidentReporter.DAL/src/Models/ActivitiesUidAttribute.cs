/*
 * Attribute names for activity unique ids; the values are implicit, 0 to 5 in declared order.
 */
namespace IncidentReporter.DAL.Models
{
    public enum ActivitiesUidAttribute
    {
            OrganisationShortCode,
            SiteShortCode,
            ActivitiesTypeShortCode,
            CurrentYear,
            FiveDigitSerialNumber,
            Activities_SSC
        }
}
