/*
 * Holds one incident-to-assignee row; the incident, assignee and status are required ints, while
 * creation and modification times and users are nullable.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class IncidentAssigneeMigrationDbo
    {
        public int Id { get; set; }
        public int IncidentId { get; set; }
        public int AssignedTo { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
    }
}
