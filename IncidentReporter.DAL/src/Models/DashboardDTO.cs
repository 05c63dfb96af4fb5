/*
 * Carries a dashboard's name together with its stored preference text.
 */
namespace IncidentReporter.DAL.Models
{
   public class DashboardDTO
    {
        public string DashboardName { get; set; }
        public string DashboardPreference { get; set; }
    }
}
