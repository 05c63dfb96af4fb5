/*
 * Plain data holders for Kiken Yochi training: an audit entry's checks as a JSON token, the
 * organisation, site and type short codes, and a flat export row.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogKikenYochiTrainingDbo
    {
        public JToken Checks { get; set; }
    }

    public class KikenYochiTrainingShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string KikenYochiTrainingTypeShortCode { get; set; }
    }
    /// <summary>
    /// Flat export row whose Departments field holds every department in one string; the two dates
    /// are not nullable and read as DateTime.MinValue if never set.
    /// </summary>
    public class KikenYochiTrainingExportRow
    {
        public string Uid { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string LocationName { get; set; }
        public string Departments { get; set; }
        public string ReportedByName { get; set; }
        public string CategoryName { get; set; }
        public string KikenYochiTrainingState { get; set; }
    }
}
