/*
 * Pairs a list of Mimeto role ids with one risk assessment status id.
 */
namespace IncidentReporter.DAL.Models
{
    using System.Collections.Generic;

    public class RiskAssessmentSubmitNotificationDto
    {
        public List<int> MimetoRoleIds { get; set; }
        public int RiskAssessmentStatusId { get; set; }
    }
}
