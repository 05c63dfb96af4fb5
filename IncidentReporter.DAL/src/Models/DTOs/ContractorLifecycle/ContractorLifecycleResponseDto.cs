/*
 * Extends the base contractor lifecycle record with three object-typed check payloads and
 * contractor detail strings. It also keeps a raw ChecksJson string that Newtonsoft.Json leaves out
 * of serialized output.
 */
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.ContractorLifecycle
{
    public class ContractorLifecycleResponseDto : BaseContractorLifecycleResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
        
        public string ContractorCode { get; set; }
        public string ContractorName { get; set; }
        public string Trade { get; set; }
        public string RiskClassification { get; set; }
        public string ContactPerson { get; set; }
        public string Mobile { get; set; }
        
        /// <summary>
        /// JsonIgnore makes Newtonsoft.Json skip this property both when writing and when reading
        /// JSON.
        /// </summary>
        [JsonIgnore]
        public string ChecksJson { get; set; }
    }
}
