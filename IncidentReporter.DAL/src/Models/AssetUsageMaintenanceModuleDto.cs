namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Pairs an MIMETO module id with its name, for asset usage maintenance.
    /// </summary>
    public class AssetUsageMaintenanceModuleDto
    {
        public int MimetoModuleId { get; set; }

        public string Name { get; set; }
    }
}
