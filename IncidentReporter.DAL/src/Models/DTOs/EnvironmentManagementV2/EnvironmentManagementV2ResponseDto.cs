using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.EnvironmentManagementV2
{
    /// <summary>
    /// Detailed response DTO for a single Environment Management V2 record.
    /// Exposes Checks in addition to the base fields.
    /// </summary>
    public class EnvironmentManagementV2ResponseDto : BaseEnvironmentManagementV2ResponseDto
    {
        /// <summary>
        /// Typed as object, not JToken, so what it serializes to depends on whatever object is
        /// assigned.
        /// </summary>
        public object Checks { get; set; }
    }
}
