/*
 * Record row for a PMC V2 item: uid, organisation, site and category ids, an optional due date, a
 * state string beside a state type id, audit stamps and status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class PmcV2Dbo
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        /// <summary>
        /// Nullable, so a record can exist without any due date.
        /// </summary>
        public Nullable<DateTime> DueDate { get; set; }
        public string PmcState { get; set; }
        public int PmcStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
