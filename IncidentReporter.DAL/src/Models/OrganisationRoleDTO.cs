using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// An access-control role of an organisation as the access-control routes answer it: the role, the number
    /// of the organisation's users who hold it, and its module privileges (TaltetorRepo.GetOrganisationRolesAsync,
    /// GetOrganisationRoleAsync).
    /// </summary>
    public class OrganisationRoleDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? Status { get; set; }
        public int UserCount { get; set; }
        public List<ModulePrivileges> ModulesPrivileges { get; set; }
    }
}
