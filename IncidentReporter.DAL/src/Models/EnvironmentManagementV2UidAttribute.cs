/*
 * Numbers the environment management UID parts from 0 to 5. As in AuditUidAttribute, the SSC part
 * is 4 and the serial number is 5.
 */
namespace IncidentReporter.DAL.Models
{
    public enum EnvironmentManagementV2UidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        CategoryShortCode = 2,
        CurrentYear = 3,
        ENVIRONMENT_MANAGEMENT_V2_SSC = 4,
        FiveDigitSerialNumber = 5
    }
}
