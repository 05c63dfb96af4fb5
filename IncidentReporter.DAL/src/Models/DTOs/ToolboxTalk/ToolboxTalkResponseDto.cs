/*
 * Adds three check payloads typed as object, so each serializes in whatever shape is assigned to
 * it.
 */
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.ToolboxTalk
{
    public class ToolboxTalkResponseDto : BaseToolboxTalkResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
