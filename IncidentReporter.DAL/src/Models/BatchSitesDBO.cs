using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>One batch_sites row: a site a course batch is held for.</summary>
    public class BatchSitesDBO
    {
        public int Id { get; set; }
        public int BatchId { get; set; }
        public int SiteId { get; set; }
        public int OrganisationId { get; set; }
        public int Status { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
    }
}
