using System.Collections.Generic;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// An organisation's access-control role as POST/PUT Organisation/{orgId}/AccessControl/Roles send it: its
    /// name and description, its module privileges, and a comment kept in the role's history
    /// (TaltetorBLL.CreateRoleAsync/UpdateRoleAsync).
    /// </summary>
    public class RoleRequest
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<ModulePrivilege> ModulePrivileges { get; set; }
        public string Comment { get; set; }
    }
}
