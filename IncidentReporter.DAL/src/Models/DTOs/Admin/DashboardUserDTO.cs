using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    /// <summary>
    /// A dashboard (admin portal) user as POST Admin/Users asks for it: the sign-in e-mail, name and
    /// phone, and the admin roles and organisations it gets (AdminBll.CreateDashboardUserAsync).
    /// </summary>
    public class CreateDashboardUserDto
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public List<int> RoleIds { get; set; }
        public List<int> OrganisationIds { get; set; }
    }

    /// <summary>
    /// PUT Admin/Users/{userId}: the same fields; a null RoleIds or OrganisationIds leaves that list as it is
    /// (AdminBll.UpdateDashboardUserAsync).
    /// </summary>
    public class UpdateDashboardUserDto
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public List<int> RoleIds { get; set; }
        public List<int> OrganisationIds { get; set; }
    }
}
