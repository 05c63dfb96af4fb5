/*
 * Link row assigning a risk assessment type to a site, with creator, modifier and record status.
 */
namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentTypeSiteDBO
    {
        public int RiskAssessmentTypeId { get; set; }
        public int SiteId { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
