/*
 * Numbers the contractor lifecycle UID parts from 0 to 5, with the serial number at 4 and
 * ContractorLifecycle_SSC last.
 */
namespace IncidentReporter.DAL.Models
{
    public enum ContractorLifecycleUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        ContractorLifecycleTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        ContractorLifecycle_SSC = 5
    }
}
