/*
 * Numbers the breakdown maintenance UID parts from 0 to 5, with the serial number at 4 and BDM_SSC
 * at 5.
 */
namespace IncidentReporter.DAL.Models
{
    public enum BreakdownMaintenanceUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        BreakdownMaintenanceTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        BDM_SSC = 5
    }
}
