/*
 * Maps one inspection with its organisation, site and category, an optional due date, a state
 * given both as text and as a type id, audit fields and a record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class InspectionV2Dbo
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// InspectionState and InspectionStateTypeId are separate fields, and nothing here keeps
        /// them in step.
        /// </summary>
        public string InspectionState { get; set; }
        public int InspectionStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
