/*
 * Pairs an investigation UID with its check sections so that the content of a report can be
 * recorded in the audit log.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogInvestigationReportDTO
    {
        public string InvestigationUid { get; set; }
        public List<InvestigationSection> Sections { get; set; }
    }
}
