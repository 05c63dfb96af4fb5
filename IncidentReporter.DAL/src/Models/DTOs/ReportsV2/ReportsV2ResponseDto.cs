/*
 * Adds three check payloads typed as object, so each serializes in whatever shape is assigned.
 */
namespace IncidentReporter.DAL.Models.DTOs.ReportsV2
{
    public class ReportsV2ResponseDto : BaseReportsV2ResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
