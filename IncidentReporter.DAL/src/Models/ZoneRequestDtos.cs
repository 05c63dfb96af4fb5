using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // Request bodies of the zone routes, as ZonesController and ZonesBll read them
    // (the zone counterparts of the project request DTOs).
    public class CreateZoneRequestDto
    {
        public string ZoneName { get; set; }
        public string Description { get; set; }
        public List<int> SiteIds { get; set; }
    }

    public class UpdateZoneRequestDto
    {
        public int ZoneId { get; set; }
        public string ZoneName { get; set; }
        public string Description { get; set; }
        public List<int> SiteIds { get; set; }
    }

    public class ZoneSitesRequestDbo
    {
        public List<int> ZoneIds { get; set; }
    }
}
