using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Pins starts as an empty list, so a marker without pins serialises as [] rather than null. A
    /// payload that gives null explicitly can still replace it with null.
    /// </summary>
    public class SiteMarkerDBO
    {
        /// <summary>
        /// Primary key of the SiteMarker
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Contains Id of the marker's parent Entity (Ptw,Extension,Incident)
        /// </summary>
        public SiteMarkerEntityType EntityType { get; set; }

        /// <summary>
        /// Contains Id of the Marker's parent Entity Type (Ptw/Extension/MngAsset/Incident)
        /// </summary>
        public int EntityId { get; set; }

        /// <summary>
        /// SiteImage Id of the marker
        /// </summary>
        public int SiteImageId { get; set; }

        /// <summary>
        /// created date of marker
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Foreign key of SiteMarkerDBO
        /// </summary>
        public List<Pin> Pins { get; set; } = new List<Pin>();
    }

    /// <summary>
    /// The coordinates are decimals relative to the site image named by SiteImageId; their units
    /// are not fixed here.
    /// </summary>
    public class Pin
    {
        /// <summary>
        /// XCoordinates of pin
        /// </summary>
        public decimal XCoord { get; set; }

        /// <summary>
        /// YCoordinates of pin
        /// </summary>
        public decimal YCoord { get; set; }
    }
}
