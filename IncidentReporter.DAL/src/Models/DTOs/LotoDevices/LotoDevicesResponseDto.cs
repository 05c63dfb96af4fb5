/*
 * Extends the base LotoDevices record with three check payloads typed as object, so each can hold
 * a value of any type.
 */
namespace IncidentReporter.DAL.Models.DTOs.LotoDevices
{
    public class LotoDevicesResponseDto : BaseLotoDevicesResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
