/*
 * Extends the base PpeIssuanceV2 record with three check payloads typed as object, so each can
 * hold a value of any type.
 */
namespace IncidentReporter.DAL.Models.DTOs.PpeIssuanceV2
{
    public class PpeIssuanceV2ResponseDto : BasePpeIssuanceV2ResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
