using System.Net;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.NotificationSender.Helpers
{
    public static class HelperExtensions
    {
        /// <summary>
        /// The organisation's banner as an HTML image tag for the {OrganisationLogo} place of an
        /// e-mail template; empty when the organisation has no banner.
        /// </summary>
        public static string GetOrganisationLogo(int orgId, string connectionString)
        {
            var organisation = new OrganisationRepo(connectionString).GetOrgById(orgId).GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(organisation?.OrganisationBanner))
            {
                return string.Empty;
            }
            return $"<img src=\"{WebUtility.HtmlEncode(organisation.OrganisationBanner)}\" alt=\"{WebUtility.HtmlEncode(organisation.OrganisationName)}\" />";
        }
    }
}
