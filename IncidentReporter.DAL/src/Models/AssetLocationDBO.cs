namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One site an asset is placed at.
    /// </summary>
    public class AssetLocationDBO
    {
        public int AssetId { get; set; }
        public int LocationId { get; set; }
    }
}
