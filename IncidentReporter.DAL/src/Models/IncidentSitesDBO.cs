/*
 * Describes an incident site: its coordinates, address and name, a geofence as a list of Point
 * values, a centre point, a map zoom level and the linked divisions.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IncidentSitesDBO
    {
        public int Id { get; set; }
        public float Latitude { get; set; }
        public string LocationAddress { get; set; }
        public string LocationName { get; set; }
        public int OrganisationId { get; set; }
        public float Longitude { get; set; }
        /// <summary>
        /// GeoFence and GeoFenceText, like Center and CenterText, are separate properties, and
        /// nothing here converts one into the other.
        /// </summary>
        public List<Point> GeoFence { get; set; }
        public string GeoFenceText { get; set; }
        public Point Center { get; set; }
        public string CenterText { get; set; }
        public int ZoomLevel { get; set; }
        /// <summary>
        /// AllowSiteAllUsers is an int, not a bool.
        /// </summary>
        public int AllowSiteAllUsers { get; set; }
        public List<UserAccessDivisionDBO> IncidentType { get; set; }
        public int? UserId { get; set; }
    }
}
