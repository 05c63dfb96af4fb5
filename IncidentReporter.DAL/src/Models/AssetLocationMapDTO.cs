/*
 * Links one asset id to one location id, both required integers.
 */
namespace IncidentReporter.DAL.Models
{
    public class AssetLocationMapDTO
    {
        public int AssetId { get; set; }
        public int LocationId { get; set; }
    }
}
