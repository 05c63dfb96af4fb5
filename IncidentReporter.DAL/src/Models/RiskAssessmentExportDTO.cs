/*
 * Extends the risk assessment response with its history records for export.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentExportDTO : RiskAssessmentResponseDTO
    {
        public List<RiskAssessmentHistoryDBO>? RiskAssessmentHistoryDetails { get; set; }
    }
    
}
