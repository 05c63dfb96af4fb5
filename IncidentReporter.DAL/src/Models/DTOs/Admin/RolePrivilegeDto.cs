/*
 * One module's read, create, update and delete rights as given for a role, without an id or a
 * module name.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class RolePrivilegeDto
    {
        public int ModuleId { get; set; }
        public bool CanRead { get; set; }
        public bool CanCreate { get; set; }
        public bool CanUpdate { get; set; }
        public bool CanDelete { get; set; }
    }
}
