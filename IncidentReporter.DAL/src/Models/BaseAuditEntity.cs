using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Id, audit columns and row status shared by the rows that derive from it.
    /// </summary>
    public class BaseAuditEntity
    {
        public int Id { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
    }
}
