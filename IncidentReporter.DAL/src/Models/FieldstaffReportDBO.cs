/*
 * Holds per-user resolution statistics for a month and year within an organisation, along with
 * total and open incident counts.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
 public   class FieldstaffReportDBO
    {
        public int? AvgResolutionTime { get; set; }
        public int? Id { get; set; }
        public int? Month { get; set; }
        public int? Year { get; set; }
        public int? TotalResolvedIncidents { get; set; }
        public int? TotalResolvedDays { get; set; }
        public int? MaxResolvedDays { get; set; }
        public int? MinResolvedDays { get; set; }
        /// <summary>
        /// The incident list is held both as a string and as a List&lt;int&gt;, and this class does
        /// not convert between the two.
        /// </summary>
        public string IncidentsListStr { get; set; }
        public List<int> IncidentsList { get; set; }
        public string UserName { get; set; }
        public int? UserId { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// Unlike the nullable statistics above, these two counts read zero until they are set.
        /// </summary>
        public int TotalIncidentsCount { get; set; }
        public int OpenIncidentCount { get; set; }
    }
}
