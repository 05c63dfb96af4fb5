/*
 * Returns one investigation's full details: ids, category and status names, the incident it
 * belongs to, approvers, check configuration, and who validated and released the report and when.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationResponseDTO
    {
        public int Id { get; set; }
        public string InvestigationUid { get; set; }
        public int IncidentId { get; set; }
        public int OrganisationId { get; set; }
        public int InvestigationCategoryId { get; set; }
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public string StatusPastTenseName { get; set; }
        public string IncidentUid { get; set; }
        public string InvestigationCategoryName { get; set; }
        public string CategoryOfIncident { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// JsonIgnore keeps the raw check string out of Json.NET output, so only ConfigChecksJson
        /// is serialized.
        /// </summary>
        [JsonIgnore]
        public string ConfigChecks { get; set; }
        /// <summary>
        /// A JToken, so the checks keep their JSON shape without a fixed type.
        /// </summary>
        public JToken ConfigChecksJson { get; set; }
        public List<InvestigationApproverDTO> InvestigationApprovers { get; set; }
        /// <summary>
        /// Holds names only, beside the full approver list above. This type does not keep the two
        /// aligned.
        /// </summary>
        public List<string> InvestigationApproverNames { get; set; }
        /// <summary>
        /// The incident's checks stay a plain string and, unlike ConfigChecks, are not excluded
        /// from serialization.
        /// </summary>
        public string IncidentConfigChecks { get; set; }
        public int? InvestigationValidatedBy { get; set; }
        public DateTime? InvestigationValidatedOn { get; set; }
        public int? InvestigationReportReleasedBy { get; set; }
        public DateTime? InvestigationReportReleasedOn { get; set; }
    }
}
