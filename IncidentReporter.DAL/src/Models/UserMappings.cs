/*
 * Groups users found through roles and users found through sites; each site-based row adds a site
 * id to the shared user fields.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserMappings
    {
        /// <summary>
        /// Both lists start empty, so callers can add to them without a null check unless a list is
        /// later set to null.
        /// </summary>
        public List<UserInfo> RoleBasedUsers { get; set; } = new List<UserInfo>();
        public List<UserSiteInfo> SiteBasedUsers { get; set; } = new List<UserSiteInfo>();
    }

    public partial class UserInfo
    {
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }
    public class UserSiteInfo : UserInfo
    {
        public int SiteId { get; set; }
    }
}
