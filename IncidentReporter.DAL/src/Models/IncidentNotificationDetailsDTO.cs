/*
 * Carries the incident details a notification needs: ids and names for the reporter, category,
 * site and department, plus description, treatment, injured count, status ids and the raw check
 * configuration.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class IncidentNotificationDetailsDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int ReportedById { get; set; }
        public string ReportedByName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public DateTime IncidentDateTime { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public string IncidentDescription { get; set; }
        public string TreatmentOfInjury { get; set; }
        public int InjuredCount { get; set; }
        /// <summary>
        /// A non-nullable int, so an incident with no investigation reads as 0 when the field is
        /// not set.
        /// </summary>
        public int InvestigationId { get; set; }
        /// <summary>
        /// Held as a string, so any parsing into JSON is left to the reader.
        /// </summary>
        public string ConfigChecks { get; set; }
        public DateTime CreatedOn { get; set; }
        public int StatusId { get; set; }
        public int InvestigationStatusId { get; set; }
    }
}
