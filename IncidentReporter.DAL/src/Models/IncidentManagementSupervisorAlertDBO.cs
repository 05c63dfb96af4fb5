/*
 * Identifies the user, organisation and incident for one supervisor alert.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class IncidentManagementSupervisorAlertDBO
    {
        public int UserId { get; set; }
        public int OrgId { get; set; }
        public int IncidentId { get; set; }
    }
}
