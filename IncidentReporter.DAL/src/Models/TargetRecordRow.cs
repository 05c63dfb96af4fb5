/*
 * A compact record row with id, uid, name and status text, plus an optional creation date and site
 * id.
 */
namespace IncidentReporter.DAL.Models
{
    using System;
    public class TargetRecordRow
    {
        public int RecordId { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? SiteId { get; set; }
    }
}
