/*
 * Role and module access shapes: app modules, module rows with optional app-module links, a role's
 * privilege levels per module, a role-to-organisation link, and a request that carries a role's
 * module privileges for a user.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AppModules
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class MimetoModuleDBO
    {
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationModuleId { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// AppModuleId and AppModuleLookupId are nullable, so a module row need not link to either.
        /// </summary>
        public int? AppModuleId { get; set; }
        public int? AppModuleLookupId { get; set; }
    }

    /// <summary>A role's access level on a module (0 none, 2 all; the INT columns of mimeto_module_privileges).</summary>
    public class ModulePrivilege
    {
        public int MimetoModuleId { get; set; }
        public int Read { get; set; }
        public int Create { get; set; }
        public int Update { get; set; }
    }

    public class OrganisationMimetoRole
    {
        public int Id { get; set; }
        public int MimetoRoleId { get; set; }
        public int OrganisationId { get; set; }
    }

    public class RoleModulePrivilegeDTO
    {
        public int Id { get; set; }
        public int MimetoRoleId { get; set; }
        public int OrgId { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// The list's element type is ModulePrivileges, a different type from ModulePrivilege
        /// above.
        /// </summary>
        public List<ModulePrivileges> ModulesPrivileges { get; set; }
    }
}
