/*
 * One audit's checks row, with Checks held as a parsed JToken rather than JSON text, plus audit
 * fields and record status.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditCheckDTO
    {
        public int Id { get; set; }
        public int AuditId { get; set; }
        public JToken Checks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
