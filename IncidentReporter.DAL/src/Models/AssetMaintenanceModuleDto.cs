namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Pairs an MIMETO module id with its name.
    /// </summary>
    public class AssetMaintenanceModuleDto
    {
        public int MimetoModuleId { get; set; }

        public string Name { get; set; }
    }
}
