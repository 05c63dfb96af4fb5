namespace IncidentReporter.DAL.Models.DTOs.HealthV2
{
    /// <summary>
    /// Response DTO for healths V2
    /// </summary>
    public class HealthV2ResponseDto : BaseHealthV2ResponseDto
    {
        /// <summary>
        /// Typed as object so each check payload serializes in whatever shape it was built.
        /// </summary>
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
