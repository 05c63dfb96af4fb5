/*
 * Risk assessment list filter plus an optional list of column names for export.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentExportFilter: RiskAssessmentFilterDTO
    {
        public List<string>? Column { get; set; }
    }
}
