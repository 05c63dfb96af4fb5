/*
 * Summarises a user: name, role and job designation ids, user type, company, contact numbers,
 * visibility flags and departments.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserDetailsDTO
    {
        public int UserId { get; set; }
        public string UserDisplayName { get; set; }
        public List<int> UserOrgRoles { get; set; }
        public List<int> UserOrgJobDesignations { get; set; }
        public string UserType { get; set; }
        public int UserCompanyId { get; set; }
        public string UserCompanyName { get; set; }
        public string CountryId { get; set; }
        public string MobileNumber { get; set; }
        /// <summary>
        /// UserOrgRole and UserJobDesignation are string forms marked JsonIgnore, so
        /// Newtonsoft.Json carries only the matching id lists.
        /// </summary>
        [JsonIgnore]
        public string UserOrgRole { get; set; }
        [JsonIgnore]
        public string UserJobDesignation { get; set; }
        public bool ShowAllIncidents { get; set; }
        public bool SeeAllPtws { get; set; }
        public string WhatsAppNumber { get; set; }
        public List<DepartmentDBO> Departments { get; set; }
    }
}
