/*
 * Returns one risk assessment with its uid and both the id and the display name of its type and of
 * its status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentByStatusResponseDto
    {
        public int RiskAssessmentId { get; set; }
        public string RiskAssessmentUid { get; set; }
        public int RiskAssessmentTypeId { get; set; }
        public string RiskAssessmentTypeName { get; set; }
        public int RiskAssessmentStatusId { get; set; }
        public string RiskAssessmentStatusName { get; set; }
    }
}
