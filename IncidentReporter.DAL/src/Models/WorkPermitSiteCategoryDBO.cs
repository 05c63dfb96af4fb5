/*
 * Maps a row linking a category to a site, with creation fields, optional modification fields and
 * a record status. It has no Id of its own.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitSiteCategoryDBO
    {
        public int CategoryId { get; set; }
        public int SiteId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
