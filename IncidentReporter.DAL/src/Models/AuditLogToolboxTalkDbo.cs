/*
 * Plain data holders for toolbox talks: an audit entry's checks as a JSON token, the organisation,
 * site and type short codes, and a flat export row.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogToolboxTalkDbo
    {
        public JToken Checks { get; set; }
    }

    public class ToolboxTalkShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string ToolboxTalkTypeShortCode { get; set; }
    }
    /// <summary>
    /// Flat export row with one string per column apart from the dates, which are not nullable and
    /// read as DateTime.MinValue if never set.
    /// </summary>
    public class ToolboxTalkExportRow
    {
        public string Uid { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string LocationName { get; set; }
        public string Departments { get; set; }
        public string ReportedByName { get; set; }
        public string CategoryName { get; set; }
        public string ToolboxTalkState { get; set; }
    }
}
