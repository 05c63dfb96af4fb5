/*
 * Numbers the AssetsV2 UID parts from 0 to 5, with AssetsV2_SSC last.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AssetsV2UidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        AssetsV2TypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        AssetsV2_SSC = 5
    }
}
