/*
 * Holds three filter shapes for division and site queries. DivisionsFilter takes lists of
 * organisation, division and site ids, a user, a user type and a search term. SitesFilter takes
 * one organisation and an optional user. DivisionDropdownFilter takes only site ids.
 */
using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class DivisionsFilter
    {
        /// <summary>
        /// List properties have no initializer, so they stay null unless a caller sets them.
        /// </summary>
        public List<int> OrgId { get; set; }
        public List<int> DivisionId { get; set; }
        public List<int> SiteId { get; set; }
        public int UserId { get; set; }
        public int UserTypeId { get; set; }
        public string SearchTerm { get; set; }
    }

    public class SitesFilter
    {
        public int OrgId { get; set; }
        /// <summary>
        /// Nullable, so a missing user id is null rather than 0; OrgId in the same class is a plain
        /// int and defaults to 0.
        /// </summary>
        public int? UserId { get; set; }
    }

    public class DivisionDropdownFilter
    {
        public List<int> SiteId { get; set; }
    }
}
