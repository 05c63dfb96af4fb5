/*
 * Carries admin roles, a role's per-module privileges and admin user details between the data
 * layer and its callers.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AdminRoleDbo
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string RoleName { get; set; }
    }

    public class AdminRolePrivilegeDbo
    {
        /// <summary>
        /// Each row gives one role, RoleId, the four create, read, update and delete flags on one
        /// module, ModuleId. A role with access to several modules has one row per module.
        /// </summary>
        public bool CanCreate { get; set; }
        public bool CanDelete { get; set; }
        public bool CanRead { get; set; }
        public bool CanUpdate { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModuleId { get; set; }
        public int RoleId { get; set; }
    }

    public class AdminUserDbo
    {
        public string Password { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        /// <summary>
        /// UserId identifies the user. Unlike the role classes, this class has no Id property.
        /// </summary>
        public int UserId { get; set; }
    }

}
