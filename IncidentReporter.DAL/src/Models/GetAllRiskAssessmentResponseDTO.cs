/*
 * A list of risk assessments returned together with a total record count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class GetAllRiskAssessmentResponseDTO
    {
        public List<RiskAssessmentResponseDTO>? RiskAssessments { get; set; }
        public int TotalRecordCount { get; set; }
    }
}
