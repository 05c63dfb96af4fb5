/*
 * Extends the inventory base response with untyped payloads for form values, actions and list-page
 * settings.
 */
namespace IncidentReporter.DAL.Models.DTOs.Inventory
{
    public class InventoryResponseDto : BaseInventoryResponseDto
    {
        public dynamic Checks { get; set; }
        public dynamic ActionChecks { get; set; }
        public dynamic ListPageChecks { get; set; }
    }
}
