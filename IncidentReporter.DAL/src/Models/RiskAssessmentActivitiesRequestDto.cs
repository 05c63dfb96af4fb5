/*
 * Request body naming an activity and a sub-activity, with activity and department ids that may be
 * left null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentActivitiesRequestDTO
    {
        public int? ActivityId { get; set; }
        public string ActivityName { get; set; }
        public int? DepartmentId { get; set; }
        public string SubactivityName { get; set; }
    }

}
