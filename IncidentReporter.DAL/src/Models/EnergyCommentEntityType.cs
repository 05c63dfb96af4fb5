/*
 * Two comment targets: EsgPurchase (1) and EnergyType (2).
 */
namespace IncidentReporter.DAL.Models
{
    public enum EnergyCommentEntityType
    {
        EsgPurchase = 1,
        EnergyType = 2
    }
}
