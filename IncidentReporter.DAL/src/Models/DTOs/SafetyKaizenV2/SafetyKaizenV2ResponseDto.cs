/*
 * Response shape for a Safety Kaizen V2 record, and the list wrapper that returns a page of them
 * with a total count. Each check view exists both as a raw string hidden from JSON and as a
 * serialized JToken.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2
{
    /// <summary>
    /// Response DTO for a Safety Kaizen V2 record — matches the frontend data contract.
    /// </summary>
    public class SafetyKaizenV2ResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string Uid { get; set; }
        public string StateName { get; set; }
        public int? StateTypeId { get; set; }
        public string InitiatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Newtonsoft's JsonIgnore keeps these three strings out of the response JSON, so clients
        /// see only the JToken properties below.
        /// </summary>
        [JsonIgnore]
        public string ChecksString { get; set; }

        [JsonIgnore]
        public string ActionChecksString { get; set; }

        [JsonIgnore]
        public string ListPageChecksString { get; set; }

        /// <summary>
        /// These JToken members are what the response serializes for the check views. Nothing in
        /// this type fills them from the strings above.
        /// </summary>
        public JToken Checks { get; set; }
        public JToken ActionChecks { get; set; }
        public JToken ListPageChecks { get; set; }

        /// <summary>
        /// No initializer, so this is null unless it is populated.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        public string PendingWith { get; set; }
    }

    /// <summary>
    /// Wrapper returned by the list GET endpoint.
    /// </summary>
    public class SafetyKaizenV2ListResponseDto
    {
        public List<SafetyKaizenV2ResponseDto> SafetyKaizenList { get; set; }
        public int TotalRecords { get; set; }
    }
}
