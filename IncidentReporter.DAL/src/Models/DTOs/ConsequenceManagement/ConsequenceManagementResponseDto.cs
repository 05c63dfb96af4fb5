/*
 * Adds three check payloads typed as object, so each serializes in whatever shape is assigned to
 * it.
 */
namespace IncidentReporter.DAL.Models.DTOs.ConsequenceManagement
{
    public class ConsequenceManagementResponseDto : BaseConsequenceManagementResponseDto
    {
        public object Checks { get; set; }
public object ActionChecks { get; set; }
public object ListPageChecks { get; set; }
    }
}
