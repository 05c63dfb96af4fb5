using IncidentReporter.DAL.Helpers;
using System;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo
    {
        /// <summary>The current date and time in the organisation's time zone (UTC when it has none).</summary>
        public DateTime GetOrganisationDateTimeByOrgId(int orgId)
        {
            var timeZone = GetTimeZoneByOrgId(orgId);
            return string.IsNullOrWhiteSpace(timeZone) ? DateTime.UtcNow : TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
        }
    }
}
