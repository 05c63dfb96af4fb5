/*
 * Plain data holders for breakdown maintenance: an audit entry's checks as a JSON token with an
 * optional due date, and the organisation, site and type short codes.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogBreakdownMaintenanceDbo
    {
        public JToken Checks { get; set; }
        public DateTime? DueDate { get; set; }
    }

    public class BreakdownMaintenanceShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string BreakdownMaintenanceTypeShortCode { get; set; }
    }
}
