/*
 * Extends the base PpeItems record with three check payloads typed as object, so each can hold any
 * value.
 */
namespace IncidentReporter.DAL.Models.DTOs.PpeItems
{
    public class PpeItemsResponseDto : BasePpeItemsResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
