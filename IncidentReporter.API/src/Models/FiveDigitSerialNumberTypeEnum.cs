namespace IncidentReporter.API.Models
{
    /// <summary>
    /// The attributes an activity UID format may list (ActivitiesUIDFormatOptions of the page flags), by the
    /// names ActivitiesBll compares them with: the serial, the organisation/site/activity type short codes,
    /// the two-digit year and the fixed module code.
    /// </summary>
    public enum FiveDigitSerialNumberTypeEnum
    {
        FiveDigitSerialNumber,
        OrganisationShortCode,
        SiteShortCode,
        ActivitiesTypeShortCode,
        CurrentYear,
        Activities_SSC
    }
}
