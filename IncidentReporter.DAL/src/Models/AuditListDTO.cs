/*
 * One set of audits together with a separate total record count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditListDTO
    {
        public List<AuditDTO> Audits { get; set; }
        public int TotalRecords { get; set; }
    }
}
