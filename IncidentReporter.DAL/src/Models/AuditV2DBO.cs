/*
 * Holds a checks-and-state snapshot, a page of V2 audits with its record count, and a validation
 * result. That result carries a success flag and message together with an organisation, site,
 * category and module id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogAuditV2Dbo
    {
        public JToken Checks { get; set; }
        public string State { get; set; }
    }

    public class AuditV2ListResult
    {
        public List<AuditV2Dbo> Audits { get; set; }
        public int RecordCount { get; set; }
    }

    public class AuditV2ValidationContext
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public OrganisationDBO Organisation { get; set; }
        public LocationDBO Site { get; set; }
        public CategoryConfigurationsDbo Category { get; set; }
        public int ModuleId { get; set; }
    }

}
