/*
 * A second investigation status record. Unlike InvestigationStatusDBO, its creation and
 * modification times and users are all non-nullable.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationtStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Since the dates are not nullable, unset values read as DateTime.MinValue.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
    }
}
