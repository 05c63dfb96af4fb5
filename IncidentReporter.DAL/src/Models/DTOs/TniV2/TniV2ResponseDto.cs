using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.TniV2
{
    /// <summary>
    /// Detailed response DTO for a single TNI V2 record.
    /// Exposes Checks in addition to the base fields.
    /// </summary>
    public class TniV2ResponseDto : BaseTniV2ResponseDto
    {
        /// <summary>
        /// Typed as object, so what it serializes to depends on the value assigned.
        /// </summary>
        public object Checks { get; set; }
    }
}
