/*
 * Holds a work permit row with its state, and the rows that link a permit to job categories, each
 * with audit ids, timestamps and a RecordStatus.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitV2Dbo
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// DueDate is nullable while StartDate and EndDate are always set; the WorkPermitState text
        /// sits beside its WorkPermitStateTypeId.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public DateTime StartDate { get; set; }
        public RecordStatus Status { get; set; }
        public string Uid { get; set; }
        public string WorkPermitState { get; set; }
        public int WorkPermitStateTypeId { get; set; }
    }

    public class WorkPermitV2JobTypeDbo
    {
        /// <summary>
        /// One row per permit and category pair, with no id of its own.
        /// </summary>
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public RecordStatus Status { get; set; }
        public int WorkPermitId { get; set; }
    }
}
