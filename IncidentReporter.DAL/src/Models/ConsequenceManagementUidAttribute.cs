/*
 * Numbers the consequence management UID parts from 0 to 5, with the serial number at 4 and
 * ConsequenceManagement_SSC last.
 */
namespace IncidentReporter.DAL.Models
{
    public enum ConsequenceManagementUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        ConsequenceManagementTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        ConsequenceManagement_SSC = 5
    }
}
