/*
 * Describes one incident as a map point: coordinates, ids, description, location, status, reporter
 * and assignee details, and organisation and division names.
 */
using Newtonsoft.Json;
using System;

namespace IncidentReporter.DAL.Models
{
    public class Point
    {        
        public double? Lat { get; set; }       
        public double? Lng { get; set; }
        public int? Id { get; set; }
        public string IncidentUid { get; set; }
        public int? OrganisationId { get; set; }
        public string IncidentDescription { get; set; }
        public string LocationName { get; set; }
        public DateTime? CreatedOn { get; set; }
        /// <summary>
        /// Status appears twice, once as this nullable enum and once as the non-nullable id with
        /// its name below, and that id is zero when unset.
        /// </summary>
        public IncidentStatus? IncidentStatus { get; set; }
        public string DivisionName { get; set; }
        public string OrganisationName { get; set; }
        public string MobileNumber { get; set; }
        public bool? AnonymouslyReported { get; set; }
        public string DisplayName { get; set; }
        public string AssignedTo { get; set; }
        public int IncidentStatusId { get; set; }
        public string IncidentStatusName { get; set; }
    }
}
