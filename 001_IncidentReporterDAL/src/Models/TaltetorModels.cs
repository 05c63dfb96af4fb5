using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AppModules
    {
    }

    public class MimetoModuleDBO
    {
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationModuleId { get; set; }
        public int Status { get; set; }
    }

    public class ModulePrivilege
    {
        public int MimetoModuleId { get; set; }
        public bool Read { get; set; }
        public bool Create { get; set; }
        public bool Update { get; set; }
    }

    public class OrganisationMimetoRole
    {
    }

    public class RoleModulePrivilegeDTO
    {
    }
}
