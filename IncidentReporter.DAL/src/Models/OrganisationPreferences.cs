/*
 * Holds an organisation's stored preferences and page flags as strings, plus its password
 * retention period in days.
 */
namespace IncidentReporter.DAL.Models
{
    public class OrganisationPreferences
    {
        public int Id { get; set; }
        public string Preferences { get; set; }
        public int OrgId { get; set; }
        public string PageFlags { get; set; }
        public int UserPasswordRetentionDays { get; set; }
    }
}
