/*
 * Abstract base for audited DTOs: an id that defaults to 0, creation and modification times with
 * display names rather than user ids, and an integer status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public abstract class BaseAuditDto
    {   
        public int Id { get; set; } = 0;
        public DateTime CreatedOn { get; set; }
        public string CreatedByName { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string ModifiedByName { get; set; }
        public int Status { get; set; }
    }
}
