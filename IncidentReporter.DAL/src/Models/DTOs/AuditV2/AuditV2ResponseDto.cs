/*
 * Extends the base audit response with check data kept both as raw strings and as parsed JSON
 * tokens.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
    public class AuditV2ResponseDto : BaseAuditV2ResponseDto
    {
        /// <summary>
        /// JsonIgnore keeps the string forms out of serialized output, so only the JToken
        /// properties are sent.
        /// </summary>
        [JsonIgnore]
        public string ChecksString { get; set; }
        [JsonIgnore]
        public string ActionChecksString { get; set; }
        [JsonIgnore]
        public string ListPageChecksString { get; set; }

        public JToken Checks { get; set; }
        public JToken ActionChecks { get; set; }
        public JToken ListPageChecks { get; set; }
    }
}
