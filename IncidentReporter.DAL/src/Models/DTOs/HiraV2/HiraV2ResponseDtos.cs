using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.HiraV2
{
    /// <summary>
    /// Standard response mapping for the processed HIRA V2 records.
    /// Encapsulates foreign keys for immediate consumption by the presentation layer.
    /// </summary>
    public class HiraV2ResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Nullable here though requests require SiteId, so a record can be returned without a
        /// site.
        /// </summary>
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }

        /// <summary>Current state name (e.g. "Draft", "PendingApproval").</summary>
        public string HiraState { get; set; }

        /// <summary>Integer StateTypeId for UI color mapping.</summary>
        public int? HiraStateTypeId { get; set; }

        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }

        /// <summary>Timeline checks collected so far.</summary>
        public JToken Checks { get; set; }

        /// <summary>Raw JSON of all checks regardless of sensitivity level.</summary>
        [JsonIgnore]
        public string ActionChecksString { get; set; }

        /// <summary>Raw JSON of the visibility-filtered view of Checks.</summary>
        [JsonIgnore]
        public string ListPageChecksString { get; set; }

        /// <summary>
        /// Filled from the two string fields above, which are excluded from JSON.
        /// </summary>
        public JToken ActionChecks { get; set; }
        public JToken ListPageChecks { get; set; }

        /// <summary>
        /// List of associated modules and their records (e.g. Rain, Rod).
        /// Populated only when includeAssociatedModules=true is passed.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }

    /// <summary>
    /// Response wrapper for paginated HIRA V2 list queries.
    /// </summary>
    public class HiraV2ListResultDto
    {
        public List<HiraV2ResponseDto> Hiras { get; set; }
        /// <summary>
        /// Counts all matches, not only Hiras on this page.
        /// </summary>
        public int RecordCount { get; set; }
    }
}
