/*
 * Holds a Safety Kaizen V2 row with its site and category names, the short codes of organisation,
 * site and category, and a list of response DTOs paired with a record count.
 */
using System;
using IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Returns the SafetyKaizen form V2
    /// </summary>
    public class SafetyKaizenV2Dbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Uid { get; set; }
        /// <summary>
        /// State is text and StateTypeId a nullable id, the same split as AlertState and
        /// AlertStateTypeId on SafetyAlertsDbo.
        /// </summary>
        public string State { get; set; }
        public int? StateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string SiteName { get; set; }
        public string CategoryName { get; set; }
    }

    public class SafetyKaizenV2ShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string CategoryShortCode { get; set; }
    }

    public class SafetyKaizenV2ListResult
    {
        /// <summary>
        /// Written with the fully qualified List type because System.Collections.Generic is not
        /// imported in this file.
        /// </summary>
        public System.Collections.Generic.List<SafetyKaizenV2ResponseDto> SafetyKaizenList { get; set; }
        public int RecordCount { get; set; }
    }
}
