/*
 * Returns one Fir record in full, repeating the fields of BaseFirResponseDto rather than
 * inheriting them, and adds three check blocks, each held both as a string and as a JToken.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.Fir
{
    public class FirResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        public string FirState { get; set; }
        public int? FirStateTypeId { get; set; }
        public string ReportedBy { get; set; }
        public DateTime? FirTimestamp { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
        
        /// <summary>
        /// The three string properties carry Newtonsoft JsonIgnore, so Newtonsoft serialization
        /// neither writes them nor fills them from JSON; only the JToken versions below appear in
        /// the output.
        /// </summary>
        [JsonIgnore]
        public string ChecksString { get; set; }
        
        [JsonIgnore]
        public string ActionChecksString { get; set; }
        
        [JsonIgnore]
        public string ListPageChecksString { get; set; }
        
        /// <summary>
        /// Each JToken pairs with one of the string properties above, and nothing in this type
        /// keeps the two in step.
        /// </summary>
        public JToken Checks { get; set; }
        public JToken ActionChecks { get; set; }
        public JToken ListPageChecks { get; set; }
    }
}
