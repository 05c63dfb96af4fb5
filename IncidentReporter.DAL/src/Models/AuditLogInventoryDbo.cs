using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogInventoryDbo
    {
        public JToken Checks { get; set; }
    }

    /// <summary>
    /// Short codes for the organisation, site and type used in an inventory Uid.
    /// </summary>
    public class InventoryShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string InventoryTypeShortCode { get; set; }
    }
}
