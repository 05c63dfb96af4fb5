/*
 * Two small transfer shapes: a user's Uid with an optional status, and an organisation's access to
 * a master dashboard, with its name, a nullable status and a grant time.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class UserEmbedIdentityDTO
    {
        public string UserUid { get; set; }

        public RecordStatus? Status { get; set; }
    }

    public class OrganisationDashboardAccessDTO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int MasterDashboardId { get; set; }
        public string DashboardName { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? GrantedOn { get; set; }
    }
}
