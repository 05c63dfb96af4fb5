/*
 * Numbers the audit UID parts from 0 to 5. Here A_SSC is 4 and the serial number is 5.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AuditUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        AuditTypeShortCode = 2,
        CurrentYear = 3,
        A_SSC = 4,
        FiveDigitSerialNumber = 5
    }
}
