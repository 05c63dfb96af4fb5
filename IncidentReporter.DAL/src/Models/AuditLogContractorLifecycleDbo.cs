/*
 * Plain data holders for contractor lifecycle records: an audit entry's checks as a JSON token,
 * the organisation, site and type short codes, and a flat export row. The export row carries
 * contractor details as plain strings next to the shared record columns.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogContractorLifecycleDbo
    {
        public JToken Checks { get; set; }
    }

    public class ContractorLifecycleShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string ContractorLifecycleTypeShortCode { get; set; }
    }
    /// <summary>
    /// One flat row per record, with every column but the two dates as a string; CreatedOn and
    /// ModifiedOn are not nullable, so an unset date reads as DateTime.MinValue rather than null.
    /// </summary>
    public class ContractorLifecycleExportRow
    {
        public string Uid { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string LocationName { get; set; }
        public string Departments { get; set; }
        public string ReportedByName { get; set; }
        public string CategoryName { get; set; }
        public string ContractorLifecycleState { get; set; }
        public string ContractorCode { get; set; }
        public string ContractorName { get; set; }
        public string Trade { get; set; }
        public string RiskClassification { get; set; }
        public string ContactPerson { get; set; }
        public string Mobile { get; set; }
    }
}
