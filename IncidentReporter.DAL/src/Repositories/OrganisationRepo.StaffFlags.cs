using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The onboarding of a company's staff (UsersBLL.HandleUpdateOnboarding): departments made from
    /// section names, and the user's staff flags to organisation sections with their sign-off forms.
    /// </summary>
    public partial class OrganisationRepo
    {
        /// <summary>Adds the departments of the given names the organisation does not have yet; returns the new ids.</summary>
        public List<int> CreateOrganisationDepartment(List<string> names, int orgId)
        {
            var ids = new List<int>();
            if (names == null || names.Count == 0)
                return ids;

            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var exists = _conn.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM departments WHERE organisation_id = @OrgId AND name = @Name AND status = 1",
                        new { OrgId = orgId, Name = name });
                    if (exists > 0)
                        continue;
                    ids.Add(_conn.ExecuteScalar<int>(
                        @"INSERT INTO departments (name, organisation_id, created_on, modified_on, status)
                          VALUES (@Name, @OrgId, @Now, @Now, 1); SELECT LAST_INSERT_ID();",
                        new { Name = name, OrgId = orgId, Now = DateTime.UtcNow }));
                }
                return ids;
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>Ends the user's staff flags in the organisation.</summary>
        public int DeleteStaffFlagFormBuilderToOrgSectionByUserId(int orgId, int? userId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                return _conn.Execute(
                    "UPDATE staff_flag_form_builder_org_sections SET status = 0 WHERE organisation_id = @OrgId AND user_id = @UserId AND status = 1",
                    new { OrgId = orgId, UserId = userId });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>Flags the user as staff of each given section, with the section's sign-off form.</summary>
        public int InsertStaffFlagFormBuilderToOrgSection(int orgId, List<OrganisationSectionDbo> sections, UserDBO user)
        {
            if (sections == null || sections.Count == 0)
                return 0;

            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                return _conn.Execute(
                    @"INSERT INTO staff_flag_form_builder_org_sections
                        (organisation_id, user_id, organisation_section_id, sign_off_form_id, status, created_on)
                      VALUES (@OrgId, @UserId, @SectionId, @SignOffFormId, 1, @Now)",
                    sections.Select(s => new { OrgId = orgId, UserId = user.Id, SectionId = s.Id, SignOffFormId = s.signOffFormId, Now = DateTime.UtcNow }));
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}
