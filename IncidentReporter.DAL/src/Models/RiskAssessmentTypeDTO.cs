/*
 * Request, response, configuration and filter shapes for risk assessment types. The request
 * carries the configuration as a JSON token along with SiteIds and DeleteSiteIds lists.
 * RiskAssessmentConfiguration holds a name and a list of sections, and the response returns the
 * configuration both as a token and as a string. A paged wrapper pairs responses with a total
 * count.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentTypeRequestDto
    {
        public string Name { get; set; }
        public JToken Configuration { get; set; }
        public int OrganisationId { get; set; }
        public int RiskScoreMaxLimit { get; set; }
        public List<int>? SiteIds { get; set; }
        public List<int>? DeleteSiteIds { get; set; }

    }
    
    public class RiskAssessmentConfiguration
    {
        public string? Name { get; set; }
        public List<RiskAssessmentSection> Sections { get; set; }

    }

    public class RiskAssessMentTypeResponse
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public JToken Configuration { get; set; }

        /// <summary>
        /// ConfigurationJson and SiteIdsString sit beside Configuration and SiteIds as string
        /// forms, and nothing here keeps each pair in step.
        /// </summary>
        public string? ConfigurationJson { get; set; }

        public List<int> SiteIds { get; set; }
        public int OrganisationId { get; set; }

        public int CreatedBy { get; set; }

        public int UpdatedBy { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int Status { get; set; }

        /// <summary>
        /// RiskScoreMaxLimit is nullable here but a plain int in the request.
        /// </summary>
        public int? RiskScoreMaxLimit { get; set; }
        public string? SiteIdsString { get; set; }
        public string? ShortCode { get; set; }
        public List<int> RiskAssessmentTypeActivityIds { get; set; }

    }

    public class RiskAssessmentTypeFilterParams
    {
        public string? SearchTerm { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        /// <summary>
        /// Unlike in the risk assessment filter, these lists are non-nullable types with no
        /// initialiser, so they are null when omitted.
        /// </summary>
        public List<int> SiteId { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public int? UserId { get; set; }
    }

    public class GetAllRiskAssessmentTypeResponseDTO
    {
        public List<RiskAssessMentTypeResponse>? RiskAssessmentTypes { get; set; }
        public int TotalRecordCount { get; set; }
    }
}
