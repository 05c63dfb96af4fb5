using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.QualityManagementV2
{
    /// <summary>
    /// Detailed response DTO for a single Quality Management V2 record.
    /// Exposes Checks, ActionChecks and ListPageChecks in addition to the base fields.
    /// </summary>
    public class QualityManagementV2ResponseDto : BaseQualityManagementV2ResponseDto
    {
        /// <summary>
        /// All three are object, so what they serialize to depends on the values assigned; any of
        /// them may be null.
        /// </summary>
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
