using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.PmcV2
{
    /// <summary>
    /// Detailed response DTO for a single PMC V2 record.
    /// Exposes Checks, ActionChecks and ListPageChecks (visibility-filtered view) in addition to the base fields.
    /// </summary>
    public class PmcV2ResponseDto : BasePmcV2ResponseDto
    {
        /// <summary>
        /// All three are object and may be null; ListPageChecks holds the visibility-filtered view.
        /// </summary>
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
