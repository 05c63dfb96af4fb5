using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Request context describing the resource path and the current user's organisation scope.
    /// </summary>
    public class RequestParams
    {
        public string Resource { get; set; }
        public string FullPath { get; set; }
        public string SubResource { get; set; }
        public int ResourceId { get; set; }
        public int CurentUserId { get; set; }
        public int OrgId { get; set; }
        public List<int> OwnedOrgs { get; set; }
        public List<int> ConnectedOrgs { get; set; }
        public int CurentUserMimetoRoleId { get; set; }
        /// <summary>
        /// Nullable, so null stands for "no subdomain organisation" rather than 0.
        /// </summary>
        public int? SubdomainOrgId { get; set; }
        public bool IsPortalUser { get; set; }
        /// <summary>The bearer token the request came with (set by Authorise), passed on to the notification gateway.</summary>
        public string AuthToken { get; set; }
        /// <summary>The time zone the user's notifications are timed in; null leaves it to the gateway.</summary>
        public string UserTimeZone { get; set; }
    }
}
