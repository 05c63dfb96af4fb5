namespace IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment
{
    /// <summary>
    /// DTO for Last Minute Risk Assessment detail, search, bulk, and risk-trend response.
    /// Inherits common fields from BaseLastMinuteRiskAssessmentResponseDto.
    /// </summary>
    public class LastMinuteRiskAssessmentResponseDto : BaseLastMinuteRiskAssessmentResponseDto
    {
        /// <summary>
        /// Contains LMRA initiation form and field values as JSON.
        /// </summary>
        public dynamic Checks { get; set; }

        /// <summary>
        /// Contains available actions and section move permissions.
        /// </summary>
        public dynamic ActionChecks { get; set; }

        /// <summary>
        /// Contains visible columns and status configuration for list pages.
        /// </summary>
        public dynamic ListPageChecks { get; set; }
    }
}
