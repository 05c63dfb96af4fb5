/*
 * Carries an investigation's id, UID, creator, category, site, department and incident description
 * for building notifications.
 */
namespace IncidentReporter.DAL.Models
{
    public class InvestigationNotificationDetailsDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int CreatedBy { get; set; }
        public string CreatorName { get; set; }
        public string InvestigationCategoryName { get; set; }
        public string SiteName { get; set; }
        public string IncidentDescription { get; set; }
        public string DepartmentName { get; set; }
    }
}
