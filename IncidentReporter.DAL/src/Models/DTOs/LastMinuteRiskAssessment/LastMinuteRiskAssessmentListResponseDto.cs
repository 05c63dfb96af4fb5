using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment
{
    /// <summary>
    /// DTO for Last Minute Risk Assessment list response.
    /// </summary>
    public class LastMinuteRiskAssessmentListResponseDto
    {
        /// <summary>
        /// Gets or sets the list of Last Minute Risk Assessment records.
        /// </summary>
        public List<LastMinuteRiskAssessmentResponseDto> LastMinuteRiskAssessmentList { get; set; }

        /// <summary>
        /// Gets or sets the total number of Last Minute Risk Assessment records.
        /// </summary>
        public int TotalRecords { get; set; }
    }
}
