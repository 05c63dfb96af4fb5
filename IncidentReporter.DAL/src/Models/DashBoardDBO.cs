/*
 * Extends the organisation model with dashboard figures for each organisation: user, category,
 * incident, permit and appointment counts, the latest activity times, creator details and the
 * package.
 */
using Newtonsoft.Json;
using System;

namespace IncidentReporter.DAL.Models
{
    public class DashBoardDBO : OrganisationDBO
    {
        /// <summary>
        /// Newtonsoft reads and writes this property under the JSON name Package rather than
        /// PackageName.
        /// </summary>
        [JsonProperty("Package")]
        public string PackageName { get; set; }
        /// <summary>
        /// Both the organisation id here and DivisonId below are strings, unlike the int ids other
        /// models such as APITokenDBO use.
        /// </summary>
        public string OrganisationId { get; set; }
        public int? NoOfAppUsers { get; set; }
        public int? NoOfPortalUsers { get; set; }
        public int? NoOfFieldStaffUsers { get; set; }
        public int? NoOfCategories { get; set; }
        public int? NoOfIncidents { get; set; }
        public int? NoOfPTWs { get; set; }
        public int? NoOfAppointments { get; set; }
        public int? NoOfNotifications { get; set; }
        public DateTime? LastIncidentCreatedOn { get; set; }
        public DateTime? LastAppointmentCreatedOn { get; set; }
        public string CreatedByEmail { get; set; }
        public string CreatedByName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string PhoneNumber { get; set; }
        public string DivisonId { get; set; }
    }
}
