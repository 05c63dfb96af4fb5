using System;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Values a form-data action takes from the request itself because it binds no parameters (AssetsBLL.CreateAssets).
    /// </summary>
    public static class RequestParamsHelper
    {
        /// <summary>
        /// The organisation id of the request: the segment after "Organisations" in the route, else the form or query
        /// value orgId / OrganisationId; 0 when none is given.
        /// </summary>
        public static int GetOrganisationIdFromRequest(HttpRequest request)
        {
            string[] segments = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < segments.Length - 1; i++)
            {
                if (segments[i].Equals("Organisations", StringComparison.OrdinalIgnoreCase) && int.TryParse(segments[i + 1], out int fromRoute))
                    return fromRoute;
            }

            string value = request.Form["orgId"] ?? request.Form["OrganisationId"] ?? request.QueryString["orgId"] ?? request.QueryString["OrganisationId"];
            return int.TryParse(value, out int orgId) ? orgId : 0;
        }
    }
}
