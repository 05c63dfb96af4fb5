/*
 * Reports user counts broken down by location and by division, plus field staff activity totals;
 * the location and division rows carry the same three counts.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class OrganisationLocations
    {
        public string LocationName { get; set; }
        public int PortalUsersCount { get; set; }
        public int FieldStaffUsersCount { get; set; }
        public int AppUsersCount { get; set; }
    }
    public class OrganisationDivisions
    {
        public string DivisionName { get; set; }
        public int PortalUsersCount { get; set; }
        public int FieldStaffUsersCount { get; set; }
        public int AppUsersCount { get; set; }
    }
    public class FieldStaffStatsDBO
    {
        public List<OrganisationLocations> OrganisationLocations { get; set; }
        public List<OrganisationDivisions> OrganisationDivisions { get; set; }
        /// <summary>
        /// These totals are plain ints and the lists have no initializer, so an unfilled result
        /// shows zeros and null lists.
        /// </summary>
        public int FieldStaffsAdded { get; set; }
        public int FieldStaffsEscalated { get; set; }
        public int FieldStaffsAssignedToResolved { get; set; }
        public int FieldStaffsCountAssignedToOpen { get; set; }
    }
}
