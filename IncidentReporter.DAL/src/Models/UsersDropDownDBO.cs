/*
 * Describes one user entry with contact number, employee code, designation, section, organisation,
 * user type and company details.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UsersDropDownDBO
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public string EmpCode { get; set; }
        public string Designation { get; set; }
        public string SectionName { get; set; }
        public int? OrganisationId { get; set; }
        /// <summary>
        /// DepartmentName, RoleName and Sections start as empty lists, so they are never null
        /// unless explicitly set to null.
        /// </summary>
        public List<string> DepartmentName { get; set; } = new List<string>();
        public List<string> RoleName { get; set; } = new List<string>();
        public int? MimetoRoleId { get; set; }
        public UserType? UserType { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// This is a plain bool, so it reads false unless set.
        /// </summary>
        public bool IsExcludedDailyCourseParticipant { get; set; }

        public List<UserSectionIdName> Sections { get; set; } = new List<UserSectionIdName>();
    }
}
