/*
 * Holds one incident row with its organisation, owner, dates, resolution, assignment and division,
 * where most ids and dates are nullable.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class IncidentMigrationDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string IncidentUid { get; set; }
        public string IncidentDescription { get; set; }
        public int? OwnerId { get; set; }
        public DateTime? IncidentCreatedOn { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? ResolvedOn { get; set; }
        public int? ResolvedBy { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Modified { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// Status is a plain int kept apart from IncidentStatus and IncidentStatusId, which hold a
        /// status name and a nullable id side by side.
        /// </summary>
        public int Status { get; set; }
        public string IncidentStatus { get; set; }
        public int? IncidentStatusId { get; set; }
        /// <summary>
        /// Nullable here, whereas IncidentAssigneeMigrationDbo requires an assignee id.
        /// </summary>
        public int? AssignedTo { get; set; }
        public int DivisionId { get; set; }
    }
}
