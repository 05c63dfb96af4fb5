/*
 * Request shapes for creating and updating a role. The two classes hold identical fields: a name,
 * a description and a list of privileges.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class CreateRoleDto
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<RolePrivilegeDto> Privileges { get; set; }
    }

    public class UpdateRoleDto
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<RolePrivilegeDto> Privileges { get; set; }
    }
}
