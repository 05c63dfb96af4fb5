/*
 * Asset entity type with a single member, Asset, valued 1.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AssetEntityType
    {
        Asset = 1
    }
}
