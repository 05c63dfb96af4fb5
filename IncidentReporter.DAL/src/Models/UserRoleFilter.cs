/*
 * Holds filter values: an optional company, a list of site ids and an optional Role.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserRoleFilter
    {
        public int? CompanyId { get; set; }
        public List<int> SiteIds { get; set; } 
        public Role? Role { get; set; }
    }
}
